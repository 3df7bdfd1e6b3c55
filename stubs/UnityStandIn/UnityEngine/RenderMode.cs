// Stand-in for UnityEngine.RenderMode (Unity UI module): how a Canvas is placed on screen.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }
}
