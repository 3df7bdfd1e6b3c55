// Stand-in for UnityEngine.Debug: logs to standard output (warnings and errors prefixed); debug lines draw nothing.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write(null, message);
        /// <summary>
        /// The context is ignored here, while Unity uses it to link the Console entry to that
        /// object.
        /// </summary>
        public static void Log(object message, Object context) => Write(null, message);

        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);

        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);

        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);

        /// <summary>
        /// Both DrawLine overloads draw nothing, unlike Unity, which draws the line in the Scene
        /// view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }

        static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(prefix == null ? text : prefix + text);
        }
    }
}
