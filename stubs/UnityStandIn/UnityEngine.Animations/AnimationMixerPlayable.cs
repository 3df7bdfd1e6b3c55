// Stand-in for UnityEngine.Animations.AnimationMixerPlayable: a playable that blends animation inputs by weight (inert: keeps the inputs and weights).
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable : IPlayable, IEquatable<AnimationMixerPlayable>
    {
        private PlayableHandle handle;

        internal AnimationMixerPlayable(PlayableHandle handle) { this.handle = handle; }

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new AnimationMixerPlayable(new PlayableHandle(PlayableNode.Create(graph, inputCount, null)));
        }

        public PlayableHandle GetHandle() { return handle; }

        public bool Equals(AnimationMixerPlayable other) { return handle.node == other.handle.node; }
        public override bool Equals(object obj) { return obj is AnimationMixerPlayable p && Equals(p); }
        public override int GetHashCode() { return handle.node != null ? handle.node.GetHashCode() : 0; }
    }
}
