// Stand-in for UnityEngine.Event (IMGUI): the immediate-mode GUI event; inert, as no OnGUI pass ever runs.
namespace UnityEngine
{
    /// <summary>The engine runs no OnGUI pass, so the current event is a layout event with the mouse at (0, 0).</summary>
    public class Event
    {
        private static Event currentEvent = new Event();

        public static Event current => currentEvent;

        public EventType type { get; set; } = EventType.Layout;
        public Vector2 mousePosition { get; set; }

        internal static void ResetForBoot()
        {
            currentEvent = new Event();
        }
    }
}
