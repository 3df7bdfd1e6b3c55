// Stand-in for UnityEngine.Timeline.TimelineClip: one clip on a track, placing its asset from start for duration seconds.
using System;

namespace UnityEngine.Timeline
{
    [Serializable]
    public class TimelineClip
    {
        /// <summary>The length a clip gets when its asset does not state one.</summary>
        public static readonly double kDefaultClipDurationInSeconds = 5.0;

        [SerializeField] private double m_Start;
        [SerializeField] private double m_Duration;
        [SerializeField] private Object m_Asset;
        [SerializeField] private string m_DisplayName;
        [SerializeField] private TrackAsset m_ParentTrack;

        internal TimelineClip(TrackAsset parent)
        {
            m_ParentTrack = parent;
        }

        public double start
        {
            get { return m_Start; }
            set { m_Start = Math.Max(0d, value); }
        }

        public double duration
        {
            get { return m_Duration; }
            set { m_Duration = Math.Max(0d, value); }
        }

        public double end { get { return m_Start + m_Duration; } }

        public Object asset
        {
            get { return m_Asset; }
            set { m_Asset = value; }
        }

        public string displayName
        {
            get { return m_DisplayName; }
            set { m_DisplayName = value; }
        }
    }
}
