// Stand-in for UnityEngine.Playables.PlayableGraph: a graph of playables and outputs that plays, evaluates (time, PrepareFrame, ProcessFrame) and is destroyed.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        internal GraphData data;

        internal PlayableGraph(GraphData data) { this.data = data; }

        public static PlayableGraph Create(string name)
        {
            var g = new GraphData { name = name ?? "" };
            GraphData.live.Add(g);
            return new PlayableGraph(g);
        }

        public bool IsValid() { return data != null && !data.destroyed; }

        public bool IsPlaying() { return IsValid() && data.playing; }

        public void Play() { Check(); data.Play(); }

        public void Stop() { Check(); data.Stop(); }

        public void Destroy() { Check(); data.Destroy(); }

        /// <summary>Advances the playing playables by <paramref name="deltaTime"/> and evaluates the outputs (as playback).</summary>
        public void Evaluate(float deltaTime = 0f)
        {
            Check();
            data.Evaluate(deltaTime, FrameData.EvaluationType.Playback, true);
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value) { Check(); data.updateMode = value; }

        public Playable GetRootPlayable(int index)
        {
            Check();
            List<PlayableNode> roots = data.Roots();
            if (index < 0 || index >= roots.Count) return Playable.Null;
            return new Playable(new PlayableHandle(roots[index]));
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            Check();
            PlayableNode src = source.GetHandle().node;
            PlayableNode dst = destination.GetHandle().node;
            if (!PlayableNode.Alive(src) || !PlayableNode.Alive(dst) || src.graph != data || dst.graph != data) return false;
            if (sourceOutputPort < 0 || destinationInputPort < 0) return false;
            while (src.outputs.Count <= sourceOutputPort) src.outputs.Add(null);
            dst.EnsureInputs(destinationInputPort + 1);
            if (src.outputs[sourceOutputPort] != null || dst.inputs[destinationInputPort] != null) return false;
            src.outputs[sourceOutputPort] = dst;
            dst.inputs[destinationInputPort] = src;
            return true;
        }

        private void Check()
        {
            if (!IsValid()) throw new ArgumentException("The PlayableGraph is invalid or has been destroyed.");
        }
    }

    /// <summary>The state of one graph.</summary>
    internal sealed class GraphData
    {
        internal static readonly List<GraphData> live = new List<GraphData>();

        internal string name;
        internal bool destroyed;
        internal bool playing;
        internal DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
        internal readonly List<OutputNode> outputs = new List<OutputNode>();
        internal ulong frameId;
        /// <summary>The frame being evaluated, handed to OnBehaviourPlay/Pause raised inside an evaluation.</summary>
        internal FrameData current;

        internal List<PlayableNode> Roots()
        {
            var roots = new List<PlayableNode>();
            foreach (PlayableNode n in nodes)
            {
                if (n.destroyed) continue;
                bool connected = false;
                foreach (PlayableNode o in n.outputs) if (o != null) { connected = true; break; }
                if (!connected) roots.Add(n);
            }
            return roots;
        }

        internal void Play()
        {
            if (playing) return;
            playing = true;
            foreach (PlayableNode n in nodes.ToArray())
            {
                if (!n.destroyed && n.behaviour != null) n.behaviour.OnGraphStart(n.AsPlayable());
            }
            foreach (PlayableNode n in nodes.ToArray())
            {
                if (!n.destroyed && n.behaviour != null && n.state == PlayState.Playing) n.behaviour.OnBehaviourPlay(n.AsPlayable(), current);
            }
        }

        internal void Stop()
        {
            if (!playing) return;
            foreach (PlayableNode n in nodes.ToArray())
            {
                if (!n.destroyed && n.behaviour != null && n.state == PlayState.Playing) n.behaviour.OnBehaviourPause(n.AsPlayable(), current);
            }
            foreach (PlayableNode n in nodes.ToArray())
            {
                if (!n.destroyed && n.behaviour != null) n.behaviour.OnGraphStop(n.AsPlayable());
            }
            playing = false;
        }

        internal void Destroy()
        {
            if (destroyed) return;
            Stop();
            foreach (PlayableNode n in nodes.ToArray())
            {
                if (!n.destroyed && n.behaviour != null) n.behaviour.OnPlayableDestroy(n.AsPlayable());
                n.destroyed = true;
            }
            nodes.Clear();
            outputs.Clear();
            destroyed = true;
            live.Remove(this);
        }

        /// <summary>
        /// One evaluation: playing playables reached from an output move on by deltaTime times their speed (when
        /// <paramref name="advance"/>), then every reached playing playable gets PrepareFrame once (from the output
        /// towards the leaves), then ProcessFrame with the output's user data as playerData (inputs before the
        /// playable that mixes them). A paused playable and what feeds it are skipped.
        /// </summary>
        internal void Evaluate(float deltaTime, FrameData.EvaluationType type, bool advance)
        {
            frameId++;
            if (advance)
            {
                var moved = new HashSet<PlayableNode>();
                foreach (OutputNode o in outputs.ToArray()) Advance(o.source, o.sourcePort, true, deltaTime, 1.0, moved);
            }
            foreach (OutputNode o in outputs.ToArray())
            {
                var info = Frame(deltaTime, type, o, o.weight, o.weight, 1f);
                Prepare(o.source, o.sourcePort, true, info, o);
            }
            foreach (OutputNode o in outputs.ToArray())
            {
                var info = Frame(deltaTime, type, o, o.weight, o.weight, 1f);
                Process(o.source, o.sourcePort, true, info, o);
            }
            current = default;
        }

        private FrameData Frame(float deltaTime, FrameData.EvaluationType type, OutputNode o, float weight, float effectiveWeight, float speed)
        {
            return new FrameData
            {
                frameId = frameId,
                deltaTime = deltaTime,
                weight = weight,
                effectiveWeight = effectiveWeight,
                effectiveSpeed = speed,
                evaluationType = type,
                output = new PlayableOutput(new PlayableOutputHandle(o)),
            };
        }

        private static IEnumerable<int> InputsToVisit(PlayableNode n, int port, bool fromOutput)
        {
            if (fromOutput && n.passthrough)
            {
                if (port >= 0 && port < n.inputs.Count) yield return port;
                yield break;
            }
            for (int i = 0; i < n.inputs.Count; i++) yield return i;
        }

        private void Advance(PlayableNode n, int port, bool fromOutput, float deltaTime, double parentSpeed, HashSet<PlayableNode> moved)
        {
            if (!PlayableNode.Alive(n) || n.state != PlayState.Playing) return;
            double speed = parentSpeed * n.speed;
            if (moved.Add(n))
            {
                n.previousTime = n.time;
                n.time += deltaTime * speed;
            }
            foreach (int i in InputsToVisit(n, port, fromOutput)) Advance(n.inputs[i], 0, false, deltaTime, speed, moved);
        }

        private void Prepare(PlayableNode n, int port, bool fromOutput, FrameData info, OutputNode o)
        {
            if (!PlayableNode.Alive(n) || n.state != PlayState.Playing) return;
            if (n.preparedFrame != frameId)
            {
                n.preparedFrame = frameId;
                current = info;
                n.behaviour?.PrepareFrame(n.AsPlayable(), info);
            }
            foreach (int i in InputsToVisit(n, port, fromOutput))
            {
                if (i >= n.inputs.Count) continue;
                float w = n.weights[i];
                Prepare(n.inputs[i], 0, false, Frame(info.deltaTime, info.evaluationType, o, w, info.effectiveWeight * w, info.effectiveSpeed * (float)n.speed), o);
            }
        }

        private void Process(PlayableNode n, int port, bool fromOutput, FrameData info, OutputNode o)
        {
            if (!PlayableNode.Alive(n) || n.state != PlayState.Playing) return;
            foreach (int i in InputsToVisit(n, port, fromOutput))
            {
                if (i >= n.inputs.Count) continue;
                float w = n.weights[i];
                Process(n.inputs[i], 0, false, Frame(info.deltaTime, info.evaluationType, o, w, info.effectiveWeight * w, info.effectiveSpeed * (float)n.speed), o);
            }
            if (n.behaviour != null && PlayableNode.Alive(n) && n.state == PlayState.Playing)
            {
                current = info;
                n.behaviour.ProcessFrame(n.AsPlayable(), info, o.userData ?? o.target);
            }
        }

        /// <summary>Drops every graph without callbacks (Engine.Boot).</summary>
        internal static void ResetAll()
        {
            foreach (GraphData g in live.ToArray())
            {
                foreach (PlayableNode n in g.nodes) n.destroyed = true;
                g.nodes.Clear();
                g.outputs.Clear();
                g.destroyed = true;
            }
            live.Clear();
        }
    }
}
