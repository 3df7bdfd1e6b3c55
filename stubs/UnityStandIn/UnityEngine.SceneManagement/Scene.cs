// Stand-in for UnityEngine.SceneManagement.Scene: a handle on a loaded scene of the stand-in.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int handleValue;
        internal Scene(int handle) { handleValue = handle; }

        public int handle { get { return handleValue; } }
        private World.SceneData Data { get { return World.SceneOf(handleValue); } }
        public string name { get { return Data?.name; } }
        public string path { get { return Data == null ? null : "Assets/Scenes/" + Data.name + ".unity"; } }
        public int buildIndex { get { return Data?.buildIndex ?? -1; } }
        public bool isLoaded { get { return Data != null && Data.isLoaded; } }
        public int rootCount { get { return Data?.roots.Count(r => !r.destroyed) ?? 0; } }
        public bool IsValid() { return Data != null; }

        public GameObject[] GetRootGameObjects()
        {
            return Data == null ? new GameObject[0] : Data.roots.Where(r => !r.destroyed).Select(r => r.gameObject).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene a, Scene b) { return a.handleValue == b.handleValue; }
        public static bool operator !=(Scene a, Scene b) { return a.handleValue != b.handleValue; }
        public override bool Equals(object other) { return other is Scene s && s.handleValue == handleValue; }
        public override int GetHashCode() { return handleValue; }
    }
}
