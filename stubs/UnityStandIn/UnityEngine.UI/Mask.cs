// Stand-in for UnityEngine.UI.Mask (Unity UI package): clips children to its graphic; kept as data, nothing is clipped.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }

        public RectTransform rectTransform => transform as RectTransform;

        public Graphic graphic => GetComponent<Graphic>();
    }
}
