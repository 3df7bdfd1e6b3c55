// Stand-in for UnityEngine.DisplayInfo: the size and work area of the display the player window is on.
namespace UnityEngine
{
    public struct DisplayInfo
    {
        public int width;
        public int height;
        /// <summary>The part of the display not taken by the desktop's own bars.</summary>
        public RectInt workArea;
    }
}
