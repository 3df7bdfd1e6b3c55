// Stand-in for UnityEngine.UI.LayoutRebuilder (Unity UI package): layout rebuild requests; layouts are data here, so a rebuild changes nothing.
namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        /// <summary>Unity recomputes the layout under the rect here; the stand-in lays nothing out.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
