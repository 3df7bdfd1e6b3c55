// Stand-in for UnityEngine.Playables.Playable: the plain playable (a mixer with no behaviour of its own) and the handle every playable type wraps.
using System;

namespace UnityEngine.Playables
{
    public struct Playable : IPlayable, IEquatable<Playable>
    {
        private PlayableHandle handle;

        internal Playable(PlayableHandle handle) { this.handle = handle; }

        public static Playable Null { get { return default; } }

        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new Playable(new PlayableHandle(PlayableNode.Create(graph, inputCount, null)));
        }

        public PlayableHandle GetHandle() { return handle; }

        public bool Equals(Playable other) { return handle.node == other.handle.node; }
        public override bool Equals(object obj) { return obj is Playable p && Equals(p); }
        public override int GetHashCode() { return handle.node != null ? handle.node.GetHashCode() : 0; }
    }
}
