// Stand-in for UnityEngine.Timeline.TrackColorAttribute: the colour of a track in the editor (kept, nothing drawn).
using System;

namespace UnityEngine.Timeline
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        private readonly Color color;

        public TrackColorAttribute(float r, float g, float b)
        {
            color = new Color(r, g, b);
        }
    }
}
