// Stand-in for UnityEngine.GUILayoutOption (IMGUI): a size option of an immediate-mode layout control; inert.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }
}
