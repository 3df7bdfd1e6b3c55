// Stand-in for UnityEngine.GUI (IMGUI): immediate-mode drawing; inert (the matrix is kept, nothing is drawn).
namespace UnityEngine
{
    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.Scale(Vector3.one);

        public static void Box(Rect position, GUIContent content)
        {
        }

        internal static void ResetForBoot()
        {
            matrix = Matrix4x4.Scale(Vector3.one);
        }
    }
}
