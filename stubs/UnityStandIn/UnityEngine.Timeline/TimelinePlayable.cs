// Stand-in for UnityEngine.Timeline.TimelinePlayable: the root of a played timeline; each frame it turns the timeline time into each clip's weight, play state and local time.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    public class TimelinePlayable : PlayableBehaviour
    {
        private sealed class TrackEntry
        {
            public PlayableNode mixer;
            public readonly List<TimelineClip> clips = new List<TimelineClip>();
            public readonly List<PlayableNode> playables = new List<PlayableNode>();
        }

        private readonly List<TrackEntry> entries = new List<TrackEntry>();
        private double timelineDuration;

        /// <summary>
        /// Builds the timeline into the graph: a root with one input per track; for each track not muted, its
        /// mixer (CreateTrackMixer, called before the clips' CreatePlayable) with one input per clip, each
        /// clip's playable paused and weighted 0 until the time enters the clip.
        /// </summary>
        internal static ScriptPlayable<TimelinePlayable> Create(PlayableGraph graph, IList<TrackAsset> tracks, GameObject go, double duration)
        {
            ScriptPlayable<TimelinePlayable> root = ScriptPlayable<TimelinePlayable>.Create(graph, tracks.Count);
            PlayableNode rootNode = root.GetHandle().node;
            rootNode.passthrough = true;
            TimelinePlayable timeline = root.GetBehaviour();
            timeline.timelineDuration = duration;
            for (int i = 0; i < tracks.Count; i++)
            {
                TrackAsset track = tracks[i];
                if (track == null || track.muted) continue;
                var entry = new TrackEntry();
                entry.clips.AddRange(track.GetClips());
                Playable mixer = track.CreateTrackMixer(graph, go, entry.clips.Count);
                if (!mixer.IsValid()) mixer = Playable.Create(graph, entry.clips.Count);
                entry.mixer = mixer.GetHandle().node;
                entry.mixer.EnsureInputs(entry.clips.Count);
                for (int c = 0; c < entry.clips.Count; c++)
                {
                    TimelineClip clip = entry.clips[c];
                    var clipAsset = clip.asset as IPlayableAsset;
                    Playable p = clipAsset != null ? clipAsset.CreatePlayable(graph, go) : Playable.Null;
                    if (!p.IsValid()) p = Playable.Create(graph);
                    PlayableNode n = p.GetHandle().node;
                    graph.Connect(p, 0, mixer, c);
                    entry.mixer.weights[c] = 0f;
                    n.duration = clip.duration;
                    n.state = PlayState.Paused;
                    entry.playables.Add(n);
                }
                graph.Connect(mixer, 0, root, i);
                rootNode.weights[i] = 1f;
                timeline.entries.Add(entry);
            }
            return root;
        }

        /// <summary>
        /// A clip is active from its start up to (not including) its end; a clip that ends with the timeline is
        /// still active at that last instant. Active: weight 1, playing (OnBehaviourPlay on entering), local time
        /// = timeline time - clip start. Otherwise: weight 0, paused (OnBehaviourPause on leaving).
        /// </summary>
        public override void PrepareFrame(Playable playable, FrameData info)
        {
            double t = playable.GetTime();
            foreach (TrackEntry entry in entries)
            {
                if (!PlayableNode.Alive(entry.mixer)) continue;
                entry.mixer.time = t;
                for (int c = 0; c < entry.clips.Count; c++)
                {
                    TimelineClip clip = entry.clips[c];
                    PlayableNode n = entry.playables[c];
                    bool active = t >= clip.start && (t < clip.end || (t <= clip.end && clip.end >= timelineDuration));
                    if (c < entry.mixer.weights.Count) entry.mixer.weights[c] = active ? 1f : 0f;
                    if (!PlayableNode.Alive(n)) continue;
                    if (active)
                    {
                        n.time = t - clip.start;
                        n.Play();
                    }
                    else if (n.state == PlayState.Playing)
                    {
                        n.time = Math.Max(0d, Math.Min(t - clip.start, clip.duration));
                        n.Pause();
                    }
                }
            }
        }
    }
}
