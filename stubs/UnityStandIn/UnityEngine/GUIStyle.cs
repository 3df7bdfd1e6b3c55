// Stand-in for UnityEngine.GUIStyle (IMGUI): the look of an immediate-mode control, named by string; inert.
namespace UnityEngine
{
    public class GUIStyle
    {
        public string name { get; set; } = string.Empty;

        /// <summary>A style named as in the skin ("Button", "Box", ...); the stand-in keeps only the name.</summary>
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }
}
