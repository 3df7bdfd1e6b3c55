// Stand-in for UnityEngine.GUIContent (IMGUI): the text of an immediate-mode control; inert.
namespace UnityEngine
{
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }
}
