// Stand-in for UnityEngine.SceneManagement.SceneManager: loads the scenes the host registered, on the next frame.
using System;
using System.Linq;
using UnityEngine;
using UnityStandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return World.ToScene(World.Active); }

        public static bool SetActiveScene(Scene scene)
        {
            World.SceneData s = World.SceneOf(scene.handle);
            if (s == null || !s.isLoaded) return false;
            Scene previous = GetActiveScene();
            World.Active = s;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            // Only an exact name match counts here; Unity also accepts a scene's path.
            return World.ToScene(World.LoadedScenes.FirstOrDefault(s => s.name == name));
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!Check(sceneName)) return;
            Engine.QueueSceneLoad(sceneName, mode, null);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Check(sceneName)) return null;
            var op = new AsyncOperation();
            Engine.QueueSceneLoad(sceneName, mode, op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) { return UnloadSceneAsync(scene, UnloadSceneOptions.None); }
        /// <summary>
        /// options is not passed on, so UnloadAllEmbeddedSceneObjects changes nothing here; in
        /// Unity it also unloads every object loaded from the scene's file.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            World.SceneData s = World.SceneOf(scene.handle);
            if (s == null || !s.isLoaded)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            var op = new AsyncOperation();
            Engine.QueueSceneUnload(s, op);
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            World.SceneData s = World.SceneOf(scene.handle);
            // An invalid scene or a child object is skipped silently here; Unity reports an error
            // for either.
            if (s == null || go.transform.parent != null) return;
            World.MoveRoot(go.transform, s);
        }

        private static bool Check(string sceneName)
        {
            if (Engine.HasScene(sceneName)) return true;
            Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return false;
        }

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) { sceneLoaded?.Invoke(scene, mode); }
        internal static void RaiseUnloaded(Scene scene) { sceneUnloaded?.Invoke(scene); }

        internal static void Reset()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
