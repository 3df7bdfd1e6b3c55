// Stand-in for UnityEngine.Timeline.TrackBindingTypeAttribute: the type of object a track is bound to (its output's target type).
using System;

namespace UnityEngine.Timeline
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TrackBindingTypeAttribute : Attribute
    {
        public readonly Type type;

        public TrackBindingTypeAttribute(Type type)
        {
            this.type = type;
        }
    }
}
