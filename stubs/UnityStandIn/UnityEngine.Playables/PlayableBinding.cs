// Stand-in for UnityEngine.Playables.PlayableBinding: one output a playable asset declares (for a timeline: one per track, the track as sourceObject).
using System;

namespace UnityEngine.Playables
{
    public struct PlayableBinding
    {
        public static readonly PlayableBinding[] None = new PlayableBinding[0];
        public static readonly double DefaultDuration = double.PositiveInfinity;

        internal PlayableBinding(Object sourceObject, string streamName, Type outputTargetType)
        {
            this.sourceObject = sourceObject;
            this.streamName = streamName;
            this.outputTargetType = outputTargetType;
        }

        public Object sourceObject { get; set; }
        public string streamName { get; set; }
        public Type outputTargetType { get; }
    }
}
