// Stand-in for UnityEngine.SceneManagement.Scene: a handle on a loaded scene of the stand-in.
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
        public bool isLoaded { get { return Data != null && Data.isLoaded; } }
        public bool IsValid() { return Data != null; }

        public GameObject[] GetRootGameObjects()
        {
            // An invalid scene gives an empty array here, and an unloaded one is not checked;
            // Unity throws an ArgumentException for either.
            return Data == null ? new GameObject[0] : Data.roots.Where(r => !r.destroyed).Select(r => r.gameObject).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.handleValue == b.handleValue; }
        public static bool operator !=(Scene a, Scene b) { return a.handleValue != b.handleValue; }
        public override bool Equals(object other) { return other is Scene s && s.handleValue == handleValue; }
        public override int GetHashCode() { return handleValue; }
    }
}
