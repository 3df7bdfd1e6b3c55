// Stand-in for UnityEngine.Timeline.TimelineAsset: a timeline of tracks; played by a PlayableDirector through a TimelinePlayable.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    public class TimelineAsset : PlayableAsset
    {
        [SerializeField] private List<TrackAsset> m_Tracks = new List<TrackAsset>();

        public T CreateTrack<T>(TrackAsset parent, string trackName) where T : TrackAsset, new()
        {
            T track = ScriptableObject.CreateInstance<T>();
            track.name = string.IsNullOrEmpty(trackName) ? typeof(T).Name : trackName;
            if (parent != null)
            {
                track.parent = parent;
                parent.children.Add(track);
            }
            else
            {
                track.parent = this;
                m_Tracks.Add(track);
            }
            return track;
        }

        public T CreateTrack<T>(string trackName) where T : TrackAsset, new()
        {
            return CreateTrack<T>(null, trackName);
        }

        /// <summary>Every track, sub-tracks after their parent, in order.</summary>
        public IEnumerable<TrackAsset> GetOutputTracks()
        {
            var all = new List<TrackAsset>();
            foreach (TrackAsset t in m_Tracks) Collect(t, all);
            return all;
        }

        private static void Collect(TrackAsset track, List<TrackAsset> all)
        {
            if (track == null) return;
            all.Add(track);
            foreach (TrackAsset child in track.children) Collect(child, all);
        }

        /// <summary>The end of the last clip on any track.</summary>
        public override double duration
        {
            get
            {
                // Always the end of the last clip here; Unity's TimelineAsset can instead use a
                // fixed length, chosen through durationMode.
                double d = 0d;
                foreach (TrackAsset t in GetOutputTracks()) d = Math.Max(d, t.duration);
                return d;
            }
        }

        public override IEnumerable<PlayableBinding> outputs
        {
            get
            {
                foreach (TrackAsset t in GetOutputTracks())
                {
                    foreach (PlayableBinding b in t.outputs) yield return b;
                }
            }
        }

        public override Playable CreatePlayable(PlayableGraph graph, GameObject go)
        {
            return TimelinePlayable.Create(graph, (List<TrackAsset>)GetOutputTracks(), go, duration);
        }
    }
}
