// Stand-in for UnityEngine.Playables.PlayableOutputHandle: the handle of one output of a graph.
namespace UnityEngine.Playables
{
    public struct PlayableOutputHandle
    {
        internal OutputNode node;

        internal PlayableOutputHandle(OutputNode node) { this.node = node; }
    }

    /// <summary>The state of one output: its source playable and port, and what it hands the behaviours as playerData.</summary>
    internal sealed class OutputNode
    {
        internal GraphData graph;
        internal string name;
        internal PlayableNode source;
        internal int sourcePort;
        internal float weight = 1f;
        /// <summary>A script output's user data (for a timeline track: the track's binding).</summary>
        internal object userData;
        /// <summary>An animation output's Animator.</summary>
        internal Object target;
        /// <summary>For a timeline output: the track it plays.</summary>
        internal Object referenceObject;

        internal static bool Alive(OutputNode o) { return o != null && o.graph != null && !o.graph.destroyed; }

        internal static OutputNode Create(PlayableGraph graph, string name)
        {
            if (!graph.IsValid()) throw new System.ArgumentException("Cannot create an output in an invalid PlayableGraph.");
            var o = new OutputNode { graph = graph.data, name = name ?? "" };
            graph.data.outputs.Add(o);
            return o;
        }
    }
}
