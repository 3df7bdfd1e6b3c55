// Stand-in for UnityEngine.Timeline.TrackAsset: a track of a timeline holding clips; builds its mixer (CreateTrackMixer) when the timeline is played.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    public abstract class TrackAsset : PlayableAsset
    {
        [SerializeField] private bool m_Muted;
        [SerializeField] private PlayableAsset m_Parent;
        [SerializeField] private List<TimelineClip> m_Clips = new List<TimelineClip>();
        [SerializeField] private List<TrackAsset> m_Children = new List<TrackAsset>();

        public bool muted
        {
            get { return m_Muted; }
            set { m_Muted = value; }
        }

        /// <summary>The timeline, or the track this one sits under.</summary>
        public PlayableAsset parent
        {
            get { return m_Parent; }
            internal set { m_Parent = value; }
        }

        internal List<TrackAsset> children { get { return m_Children; } }

        /// <summary>The end of the last clip.</summary>
        public override double duration
        {
            get
            {
                double d = 0d;
                foreach (TimelineClip c in m_Clips) d = Math.Max(d, c.end);
                return d;
            }
        }

        public override IEnumerable<PlayableBinding> outputs
        {
            get { yield return new PlayableBinding(this, name, BindingType(GetType())); }
        }

        internal static Type BindingType(Type trackType)
        {
            var attr = trackType.GetCustomAttribute<TrackBindingTypeAttribute>(true);
            return attr != null ? attr.type : null;
        }

        public IEnumerable<TimelineClip> GetClips() { return m_Clips.ToArray(); }

        /// <summary>A clip of asset type <typeparamref name="T"/>, after the last clip.</summary>
        public TimelineClip CreateClip<T>() where T : ScriptableObject, IPlayableAsset
        {
            return AddClip(ScriptableObject.CreateInstance<T>());
        }

        private TimelineClip AddClip(ScriptableObject clipAsset)
        {
            var playable = (IPlayableAsset)clipAsset;
            double length = playable.duration;
            var clip = new TimelineClip(this)
            {
                asset = clipAsset,
                displayName = clipAsset.GetType().Name,
                start = duration,
                duration = length > 0d && !double.IsInfinity(length) && !double.IsNaN(length) ? length : TimelineClip.kDefaultClipDurationInSeconds,
            };
            m_Clips.Add(clip);
            return clip;
        }

        /// <summary>The mixer the clips' playables are connected to (one input per clip); a plain playable unless the track makes its own.</summary>
        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
        {
            return Playable.Create(graph, inputCount);
        }

        /// <summary>The properties an editor preview drives; nothing to gather outside the editor.</summary>
        public virtual void GatherProperties(PlayableDirector director, IPropertyCollector driver)
        {
        }

        /// <summary>A track plays only through its timeline.</summary>
        public sealed override Playable CreatePlayable(PlayableGraph graph, GameObject go)
        {
            return Playable.Null;
        }
    }
}
