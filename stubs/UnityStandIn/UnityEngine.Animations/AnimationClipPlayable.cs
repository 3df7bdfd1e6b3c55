// Stand-in for UnityEngine.Animations.AnimationClipPlayable: a playable that plays an AnimationClip (inert: keeps the clip, time, speed and foot IK; poses nothing).
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable, IEquatable<AnimationClipPlayable>
    {
        private PlayableHandle handle;

        internal AnimationClipPlayable(PlayableHandle handle) { this.handle = handle; }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            PlayableNode n = PlayableNode.Create(graph, 0, null);
            n.clip = clip;
            return new AnimationClipPlayable(new PlayableHandle(n));
        }

        public PlayableHandle GetHandle() { return handle; }

        public void SetApplyFootIK(bool value)
        {
            if (PlayableNode.Alive(handle.node)) handle.node.applyFootIK = value;
        }

        public bool Equals(AnimationClipPlayable other) { return handle.node == other.handle.node; }
        public override bool Equals(object obj) { return obj is AnimationClipPlayable p && Equals(p); }
        public override int GetHashCode() { return handle.node != null ? handle.node.GetHashCode() : 0; }
    }
}
