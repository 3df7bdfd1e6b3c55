// Stand-in for UnityEngine.Application: paths, version, quitting and scene checks, set by the host.
using System;
using UnityStandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isBatchMode { get { return false; } }
        /// <summary>
        /// Always true here; in Unity it follows whether the player window has focus.
        /// </summary>
        public static bool isFocused { get { return true; } }
        public static string persistentDataPath { get { return Engine.DataPath; } }
        public static string version { get { return Engine.Version; } }
        public static string productName { get { return Engine.ProductName; } }
        public static SystemLanguage systemLanguage { get { return Engine.SystemLanguage; } }
        public static int targetFrameRate { get; set; } = -1;

        public static event Action quitting;

        public static bool CanStreamedLevelBeLoaded(string levelName) { return Engine.HasScene(levelName); }

        /// <summary>
        /// Only logs the URL, where Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("[Application] OpenURL " + url); }

        public static void Quit() { Quit(0); }
        public static void Quit(int exitCode)
        {
            if (Engine.QuitRequested) return;
            Engine.QuitRequested = true;
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                World.CallIfDefined(mb, "OnApplicationQuit");
            }
            quitting?.Invoke();
        }

        internal static void Reset()
        {
            quitting = null;
            targetFrameRate = -1;
        }
    }
}
