// Stand-in for what the Unity editor and player do around the game: the host's controls of the stand-in engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    /// <summary>
    /// The engine's own controls for the host (a test or the start): Boot, scenes, resources, frames.
    /// Other parts of the stand-in add their controls in partial files (Engine.Input.cs, Engine.UI.cs, ...)
    /// and their reset in the partial methods below, which Boot calls.
    /// </summary>
    public static partial class Engine
    {
        static partial void ResetCore();
        static partial void ResetMath();
        static partial void ResetUI();
        static partial void ResetInput();
        static partial void ResetPhysics();
        static partial void ResetRendering();
        static partial void ResetAudio();
        static partial void ResetPlayables();
        static partial void ResetLocalization();
        static partial void ResetMisc();
        /// <summary>Called at the start of each frame, before any Update (input edges).</summary>
        static partial void InputFrameStart();
        /// <summary>Called at the end of each frame, after LateUpdate and end-of-frame destruction.</summary>
        static partial void InputFrameEnd();

        private sealed class SceneLoad
        {
            public string name;
            public LoadSceneMode mode;
            public AsyncOperation op;
            public World.SceneData unload;
        }

        private static readonly Dictionary<string, Action> sceneBuilds = new Dictionary<string, Action>();
        private static readonly List<string> sceneOrder = new List<string>();
        private static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        private static readonly List<SceneLoad> sceneQueue = new List<SceneLoad>();
        private static List<MethodInfo> initializers;

        /// <summary>Application.persistentDataPath: a fresh temporary folder at each Boot unless the host names one
        /// to Boot (so the game's start-up code already reads it) or sets another later.</summary>
        public static string DataPath { get; set; }
        private static string bootDataPath;
        private static string tempDataPath;
        private static bool exitHooked;
        public static string Version { get; set; } = "1.0.0";
        public static string ProductName { get; set; } = "Game";
        public static SystemLanguage SystemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; set; }

        /// <summary>Resets every object, the clock, prefs, input, scenes and resources, sets persistentDataPath
        /// (dataPath, or a fresh folder), then runs every [RuntimeInitializeOnLoadMethod] in load-type order.
        /// project registers what the build holds (AddResource, AddScene) before those run, so start-up code finds it.</summary>
        public static void Boot(string dataPath = null, Action project = null)
        {
            bootDataPath = dataPath;
            foreach (GameObject root in World.RootObjects().ToArray())
            {
                try { World.DestroyNow(root); }
                catch (Exception e) { Console.WriteLine("[Engine] " + e.Message); }
            }
            ResetCore();
            ResetMath();
            ResetUI();
            ResetInput();
            ResetPhysics();
            ResetRendering();
            ResetAudio();
            ResetPlayables();
            ResetLocalization();
            ResetMisc();
            project?.Invoke();
            RunInitializers();
        }

        static partial void ResetCore()
        {
            World.Reset();
            Time.Reset();
            Application.Reset();
            SceneManager.Reset();
            sceneBuilds.Clear();
            sceneOrder.Clear();
            resources.Clear();
            sceneQueue.Clear();
            QuitRequested = false;
            // The fresh folder of the Boot before goes, so that runs leave no folders behind.
            if (tempDataPath != bootDataPath) RemoveTempDataPath();
            if (!exitHooked)
            {
                exitHooked = true;
                AppDomain.CurrentDomain.ProcessExit += (s, e) => RemoveTempDataPath();
            }
            // A relaunch in the same fresh folder keeps it as the one to remove.
            if (bootDataPath == null) tempDataPath = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            else if (bootDataPath != tempDataPath) tempDataPath = null;
            DataPath = bootDataPath ?? tempDataPath;
            Directory.CreateDirectory(DataPath);
        }

        private static void RemoveTempDataPath()
        {
            if (tempDataPath == null || !Directory.Exists(tempDataPath)) return;
            try { Directory.Delete(tempDataPath, true); }
            catch (IOException) { }
        }

        private static void RunInitializers()
        {
            if (initializers == null)
            {
                var found = new List<(int order, MethodInfo m)>();
                foreach (Assembly asm in GameAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in types)
                    {
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            object a = m.GetCustomAttributes(false).FirstOrDefault(x => x.GetType().Name == "RuntimeInitializeOnLoadMethodAttribute");
                            if (a == null || m.GetParameters().Length != 0) continue;
                            int loadType = Convert.ToInt32(a.GetType().GetProperty("loadType")?.GetValue(a) ?? 0);
                            found.Add((LoadOrder(loadType), m));
                        }
                    }
                }
                initializers = found.OrderBy(f => f.order).Select(f => f.m).ToList();
            }
            foreach (MethodInfo m in initializers)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // Unity's RuntimeInitializeLoadType values: AfterSceneLoad 0, BeforeSceneLoad 1, AfterAssembliesLoaded 2,
        // BeforeSplashScreen 3, SubsystemRegistration 4; they run from SubsystemRegistration to AfterSceneLoad.
        private static int LoadOrder(int loadType)
        {
            switch (loadType)
            {
                case 4: return 0;
                case 2: return 1;
                case 3: return 2;
                case 1: return 3;
                default: return 4;
            }
        }

        /// <summary>The loaded assemblies that use the stand-in, with the ones they reference.</summary>
        private static IEnumerable<Assembly> GameAssemblies()
        {
            string me = typeof(Engine).Assembly.GetName().Name;
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                Assembly asm = queue.Dequeue();
                if (asm.IsDynamic || !seen.Add(asm.GetName().Name)) continue;
                AssemblyName[] refs = asm.GetReferencedAssemblies();
                bool uses = refs.Any(r => r.Name == me);
                if (uses) yield return asm;
                foreach (AssemblyName r in refs)
                {
                    if (seen.Contains(r.Name) || r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || r.Name.StartsWith("xunit") || r.Name == "netstandard" || r.Name == "mscorlib") continue;
                    try { queue.Enqueue(Assembly.Load(r)); }
                    catch (Exception) { }
                }
            }
        }

        // ---- scenes ----
        /// <summary>Registers what a scene holds: build makes its objects (their Awake/OnEnable run once it ends).</summary>
        public static void AddScene(string name, Action build)
        {
            if (!sceneBuilds.ContainsKey(name)) sceneOrder.Add(name);
            sceneBuilds[name] = build;
        }

        public static bool HasScene(string name) { return name != null && sceneBuilds.ContainsKey(name); }

        internal static void QueueSceneLoad(string name, LoadSceneMode mode, AsyncOperation op)
        {
            sceneQueue.Add(new SceneLoad { name = name, mode = mode, op = op });
            if (op != null) op.progress = 0f;
        }

        internal static void QueueSceneUnload(World.SceneData scene, AsyncOperation op)
        {
            sceneQueue.Add(new SceneLoad { unload = scene, op = op });
        }

        private static void ProcessScenes()
        {
            while (sceneQueue.Count > 0)
            {
                SceneLoad next = sceneQueue[0];
                if (next.op != null && !next.op.allowSceneActivation)
                {
                    next.op.progress = 0.9f;
                    return;
                }
                sceneQueue.RemoveAt(0);
                if (next.unload != null)
                {
                    Scene gone = World.ToScene(next.unload);
                    World.UnloadScene(next.unload);
                    SceneManager.RaiseUnloaded(gone);
                    next.op?.Finish();
                    continue;
                }
                if (next.mode == LoadSceneMode.Single)
                {
                    foreach (World.SceneData s in World.LoadedScenes.ToArray())
                    {
                        Scene gone = World.ToScene(s);
                        World.UnloadScene(s);
                        SceneManager.RaiseUnloaded(gone);
                    }
                }
                World.SceneData scene = World.NewScene(next.name, sceneOrder.IndexOf(next.name));
                if (next.mode == LoadSceneMode.Single || World.Active == null) World.Active = scene;
                World.BuildScene(scene, sceneBuilds[next.name]);
                SceneManager.RaiseLoaded(World.ToScene(scene), next.mode);
                next.op?.Finish();
            }
        }

        // ---- resources ----
        /// <summary>Registers an asset that Resources.Load(path) returns.</summary>
        public static void AddResource(string path, Object asset) { resources[path] = asset; }
        internal static Object FindResource(string path) { return resources.TryGetValue(path, out Object o) ? o : null; }

        // ---- frames ----
        /// <summary>Runs one frame: scene loads, Start, Update, coroutines, LateUpdate, end-of-frame destruction.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            InputFrameStart();
            ProcessScenes();
            World.RunFrame();
            InputFrameEnd();
        }

        public static void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++) Frame(dt);
        }

        /// <summary>Runs frames until the condition holds or the frames run out; returns whether it held.</summary>
        public static bool FramesUntil(Func<bool> condition, int maxFrames = 600, float dt = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Frame(dt);
            }
            return condition();
        }
    }
}
