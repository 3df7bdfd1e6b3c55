// Stand-in for UnityEngine.Playables.PlayableDirector: plays a playable asset (a timeline) through its own graph, with bindings, time, wrap mode and update mode.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour
    {
        [Serializable]
        private sealed class Binding
        {
            public Object key;
            public Object value;
        }

        /// <summary>What is not saved with the component (a copy made by Instantiate starts without a graph).</summary>
        private sealed class Runtime
        {
            public PlayableDirector owner;
            public PlayableGraph graph;
            public PlayableNode root;
            public double time;
        }

        [SerializeField] private PlayableAsset asset;
        [SerializeField] private DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        [SerializeField] private DirectorWrapMode wrapMode = DirectorWrapMode.Hold;
        [SerializeField] private bool playOnAwakeValue = true;
        [SerializeField] private List<Binding> bindings = new List<Binding>();
        private Runtime runtime;

        private Runtime State
        {
            get
            {
                if (runtime == null || runtime.owner != this) runtime = new Runtime { owner = this };
                return runtime;
            }
        }

        public PlayableAsset playableAsset
        {
            get { return asset; }
            set
            {
                if (ReferenceEquals(asset, value)) return;
                DestroyGraph();
                asset = value;
            }
        }

        public bool playOnAwake
        {
            get { return playOnAwakeValue; }
            set { playOnAwakeValue = value; }
        }

        public DirectorUpdateMode timeUpdateMode
        {
            get { return updateMode; }
            set
            {
                updateMode = value;
                if (State.graph.IsValid()) State.graph.SetTimeUpdateMode(value);
            }
        }

        public DirectorWrapMode extrapolationMode
        {
            get { return wrapMode; }
            set { wrapMode = value; }
        }

        public PlayableGraph playableGraph { get { return State.graph.IsValid() ? State.graph : default; } }

        public PlayState state { get { return State.graph.IsValid() && State.graph.IsPlaying() ? PlayState.Playing : PlayState.Paused; } }

        public double duration { get { return asset != null ? asset.duration : 0d; } }

        public double time
        {
            get
            {
                Runtime rt = State;
                return rt.graph.IsValid() && PlayableNode.Alive(rt.root) ? rt.root.time : rt.time;
            }
            set
            {
                Runtime rt = State;
                rt.time = value;
                if (rt.graph.IsValid() && PlayableNode.Alive(rt.root))
                {
                    rt.root.time = value;
                    rt.root.previousTime = value;
                }
            }
        }

        public void SetGenericBinding(Object key, Object value)
        {
            if (ReferenceEquals(key, null)) return;
            Binding entry = bindings.Find(b => ReferenceEquals(b.key, key));
            if (entry == null)
            {
                entry = new Binding { key = key };
                bindings.Add(entry);
            }
            entry.value = value;
            if (State.graph.IsValid())
            {
                foreach (OutputNode o in State.graph.data.outputs)
                {
                    if (ReferenceEquals(o.referenceObject, key)) o.userData = value == null ? null : value;
                }
            }
        }

        public Object GetGenericBinding(Object key)
        {
            if (ReferenceEquals(key, null)) return null;
            Binding entry = bindings.Find(b => ReferenceEquals(b.key, key));
            return entry != null ? entry.value : null;
        }

        /// <summary>Builds the graph if there is none and starts playing from the current time.</summary>
        public void Play()
        {
            if (asset == null) return;
            Runtime rt = State;
            if (!rt.graph.IsValid()) BuildGraph();
            if (rt.graph.IsPlaying()) return;
            rt.graph.Play();
        }

        /// <summary>Stops, destroys the graph and puts the time back to the start.</summary>
        public void Stop()
        {
            Runtime rt = State;
            DestroyGraph();
            rt.time = 0d;
        }

        /// <summary>Throws the graph away and builds it again from the asset (bindings and clip values as they are now), keeping time and play state.</summary>
        public void RebuildGraph()
        {
            Runtime rt = State;
            bool wasPlaying = state == PlayState.Playing;
            double t = time;
            DestroyGraph();
            if (asset == null) return;
            BuildGraph();
            time = t;
            if (wasPlaying) rt.graph.Play();
        }

        private void BuildGraph()
        {
            Runtime rt = State;
            PlayableGraph graph = PlayableGraph.Create(name);
            graph.SetTimeUpdateMode(updateMode);
            rt.graph = graph;
            Playable root = asset.CreatePlayable(graph, gameObject);
            rt.root = root.GetHandle().node;
            int port = 0;
            foreach (PlayableBinding binding in asset.outputs)
            {
                OutputNode o = OutputNode.Create(graph, binding.streamName);
                o.source = rt.root;
                o.sourcePort = port++;
                o.referenceObject = binding.sourceObject;
                Object bound = GetGenericBinding(binding.sourceObject);
                o.userData = bound == null ? null : bound;
            }
            if (port == 0 && rt.root != null)
            {
                OutputNode o = OutputNode.Create(graph, name);
                o.source = rt.root;
            }
            time = rt.time;
        }

        private void DestroyGraph()
        {
            Runtime rt = State;
            if (rt.graph.IsValid())
            {
                rt.time = time;
                rt.graph.Destroy();
            }
            rt.graph = default;
            rt.root = null;
        }

        /// <summary>
        /// One frame of playback: time moves by deltaTime; past the duration it loops, holds at the end, or
        /// (None) evaluates the end and stops.
        /// </summary>
        private void Advance(float deltaTime)
        {
            Runtime rt = State;
            double d = duration;
            double t = time + deltaTime;
            bool end = false;
            if (t >= d)
            {
                switch (wrapMode)
                {
                    case DirectorWrapMode.Loop:
                        t = d > 0d ? t % d : 0d;
                        break;
                    case DirectorWrapMode.Hold:
                        t = d;
                        break;
                    default:
                        t = d;
                        end = true;
                        break;
                }
            }
            time = t;
            rt.graph.data.Evaluate(deltaTime, FrameData.EvaluationType.Playback, false);
            if (end && rt.graph.IsValid()) Stop();
        }

        protected virtual void Awake()
        {
            if (playOnAwakeValue && asset != null) Play();
        }

        protected virtual void Update()
        {
            Runtime rt = State;
            if (updateMode == DirectorUpdateMode.Manual || !rt.graph.IsValid() || !rt.graph.IsPlaying()) return;
            // In this stub DSPClock falls to the unscaled frame delta like UnscaledGameTime,
            // unlike Unity, where a director in DSPClock mode follows the audio DSP clock.
            Advance(updateMode == DirectorUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime);
        }

        protected virtual void OnDestroy()
        {
            DestroyGraph();
        }
    }
}
