// Stand-in for UnityEngine.Screen: the player window's size and full-screen state, kept as data (nothing is shown).
namespace UnityEngine
{
    /// <summary>
    /// The window. It starts at 1920x1080, full screen, on a 1920x1080 display whose work area leaves 40 pixels
    /// for a taskbar at the bottom. SetResolution changes the size at once; MoveMainWindowTo only records the position
    /// and gives back a finished operation.
    /// </summary>
    public static class Screen
    {
        private const int DisplayWidth = 1920;
        private const int DisplayHeight = 1080;
        private const int TaskbarHeight = 40;

        private static FullScreenMode mode;
        private static Vector2Int windowPosition;

        public static int width { get; private set; }
        public static int height { get; private set; }

        public static bool fullScreen
        {
            get => mode != FullScreenMode.Windowed;
            set => mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo
        {
            width = DisplayWidth,
            height = DisplayHeight,
            workArea = new RectInt(0, 0, DisplayWidth, DisplayHeight - TaskbarHeight),
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            mode = fullscreenMode;
        }

        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            windowPosition = position;
            var move = new AsyncOperation();
            move.Finish();
            return move;
        }

        internal static void ResetForBoot()
        {
            width = DisplayWidth;
            height = DisplayHeight;
            mode = FullScreenMode.FullScreenWindow;
            windowPosition = Vector2Int.zero;
        }
    }
}
