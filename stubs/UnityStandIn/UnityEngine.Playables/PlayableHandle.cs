// Stand-in for UnityEngine.Playables.PlayableHandle: the handle of one playable in a graph (its inputs, weights, time, speed, state and behaviour).
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public struct PlayableHandle
    {
        internal PlayableNode node;

        internal PlayableHandle(PlayableNode node) { this.node = node; }
    }

    /// <summary>The state of one playable.</summary>
    internal sealed class PlayableNode
    {
        internal GraphData graph;
        internal IPlayableBehaviour behaviour;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal readonly List<PlayableNode> outputs = new List<PlayableNode>();
        internal double time;
        internal double previousTime;
        internal double duration = double.MaxValue;
        internal double speed = 1.0;
        internal PlayState state = PlayState.Playing;
        internal bool destroyed;
        /// <summary>Reached from an output, only the input of the output's port is followed (the timeline's root).</summary>
        internal bool passthrough;
        internal ulong preparedFrame = ulong.MaxValue;
        /// <summary>The clip of an AnimationClipPlayable.</summary>
        internal AnimationClip clip;
        internal bool applyFootIK = true;

        internal static bool Alive(PlayableNode n) { return n != null && !n.destroyed && n.graph != null && !n.graph.destroyed; }

        internal static PlayableNode Create(PlayableGraph graph, int inputCount, IPlayableBehaviour behaviour)
        {
            if (!graph.IsValid()) throw new System.ArgumentException("Cannot create a playable in an invalid PlayableGraph.");
            var n = new PlayableNode { graph = graph.data, behaviour = behaviour };
            n.EnsureInputs(inputCount);
            n.outputs.Add(null);
            graph.data.nodes.Add(n);
            return n;
        }

        internal Playable AsPlayable() { return new Playable(new PlayableHandle(this)); }

        internal void EnsureInputs(int count)
        {
            while (inputs.Count < count)
            {
                inputs.Add(null);
                weights.Add(0f);
            }
        }

        internal void Play()
        {
            if (state == PlayState.Playing) return;
            state = PlayState.Playing;
            if (graph.playing && behaviour != null) behaviour.OnBehaviourPlay(AsPlayable(), graph.current);
        }

        internal void Pause()
        {
            if (state == PlayState.Paused) return;
            state = PlayState.Paused;
            if (graph.playing && behaviour != null) behaviour.OnBehaviourPause(AsPlayable(), graph.current);
        }
    }
}
