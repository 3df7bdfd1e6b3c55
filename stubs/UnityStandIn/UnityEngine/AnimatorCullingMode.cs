// Stand-in for UnityEngine.AnimatorCullingMode: whether an Animator keeps animating off screen (kept, nothing culled).
namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
    }
}
