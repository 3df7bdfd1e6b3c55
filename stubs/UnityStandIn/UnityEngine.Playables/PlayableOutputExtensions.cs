// Stand-in for UnityEngine.Playables.PlayableOutputExtensions: connecting an output to the playable it plays.
using System;

namespace UnityEngine.Playables
{
    public static class PlayableOutputExtensions
    {
        private static OutputNode Node<U>(U output) where U : struct, IPlayableOutput
        {
            OutputNode o = output.GetHandle().node;
            if (!OutputNode.Alive(o)) throw new ArgumentException("The output is null or its graph has been destroyed.");
            return o;
        }

        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            SetSourcePlayable(output, value, 0);
        }

        public static void SetSourcePlayable<U, V>(this U output, V value, int port) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            OutputNode o = Node(output);
            o.source = value.GetHandle().node;
            o.sourcePort = port;
        }
    }
}
