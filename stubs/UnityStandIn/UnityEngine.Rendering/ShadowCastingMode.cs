// Stand-in for UnityEngine.Rendering.ShadowCastingMode: how a renderer casts shadows (kept on the renderer).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
