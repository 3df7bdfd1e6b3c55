// Stand-in for UnityEngine.FullScreenMode: how the player window covers the display.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3,
    }
}
