// Stand-in for UnityEngine.UI.MaskableGraphic (Unity UI package): a Graphic that masks may clip; maskable is kept as data.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] private bool m_Maskable = true;

        public bool maskable
        {
            get => m_Maskable;
            set => m_Maskable = value;
        }
    }
}
