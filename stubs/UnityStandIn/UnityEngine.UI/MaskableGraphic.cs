// Stand-in for UnityEngine.UI.MaskableGraphic (Unity UI package): a Graphic that masks may clip (nothing is clipped here).
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
