// Stand-in for UnityEngine.Timeline.ClipCaps: what a clip asset lets the timeline do with it (the game's clips allow none of it).
using System;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps
    {
        None = 0,
    }
}
