// Stand-in for UnityEngine.Playables.ScriptPlayable<T>: a playable that carries a PlayableBehaviour the graph calls back.
using System;

namespace UnityEngine.Playables
{
    public struct ScriptPlayable<T> : IPlayable, IEquatable<ScriptPlayable<T>> where T : class, IPlayableBehaviour, new()
    {
        private PlayableHandle handle;

        internal ScriptPlayable(PlayableHandle handle)
        {
            if (handle.node != null && !(handle.node.behaviour is T))
            {
                throw new InvalidCastException("This playable does not carry a behaviour of type " + typeof(T).Name + ".");
            }
            this.handle = handle;
        }

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0)
        {
            var behaviour = new T();
            PlayableNode n = PlayableNode.Create(graph, inputCount, behaviour);
            behaviour.OnPlayableCreate(n.AsPlayable());
            return new ScriptPlayable<T>(new PlayableHandle(n));
        }

        public PlayableHandle GetHandle() { return handle; }

        public T GetBehaviour() { return PlayableNode.Alive(handle.node) ? (T)handle.node.behaviour : null; }

        public static implicit operator Playable(ScriptPlayable<T> playable) { return new Playable(playable.handle); }

        public static explicit operator ScriptPlayable<T>(Playable playable) { return new ScriptPlayable<T>(playable.GetHandle()); }

        public bool Equals(ScriptPlayable<T> other) { return handle.node == other.handle.node; }
        public override bool Equals(object obj) { return obj is ScriptPlayable<T> p && Equals(p); }
        public override int GetHashCode() { return handle.node != null ? handle.node.GetHashCode() : 0; }
    }
}
