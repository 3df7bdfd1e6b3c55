// Stand-in for UnityEngine.EventType (IMGUI): the kind of an immediate-mode GUI event.
namespace UnityEngine
{
    public enum EventType
    {
        Repaint = 7,
        Layout = 8,
    }
}
