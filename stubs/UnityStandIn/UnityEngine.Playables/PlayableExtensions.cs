// Stand-in for UnityEngine.Playables.PlayableExtensions: reading and setting a playable's inputs, weights, time, duration, speed and state.
using System;

namespace UnityEngine.Playables
{
    public static class PlayableExtensions
    {
        private static PlayableNode Node<U>(U playable) where U : struct, IPlayable
        {
            PlayableNode n = playable.GetHandle().node;
            if (!PlayableNode.Alive(n)) throw new ArgumentException("The playable is null or has been destroyed.");
            return n;
        }

        public static bool IsValid<U>(this U playable) where U : struct, IPlayable { return PlayableNode.Alive(playable.GetHandle().node); }

        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable { return new PlayableGraph(Node(playable).graph); }

        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable { return Node(playable).inputs.Count; }

        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            PlayableNode n = Node(playable);
            if (inputPort < 0 || inputPort >= n.inputs.Count || n.inputs[inputPort] == null) return Playable.Null;
            return n.inputs[inputPort].AsPlayable();
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            PlayableNode n = Node(playable);
            return inputIndex >= 0 && inputIndex < n.weights.Count ? n.weights[inputIndex] : 0f;
        }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            PlayableNode n = Node(playable);
            if (inputIndex >= 0 && inputIndex < n.weights.Count) n.weights[inputIndex] = weight;
        }

        public static double GetTime<U>(this U playable) where U : struct, IPlayable { return Node(playable).time; }

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
            PlayableNode n = Node(playable);
            n.time = value;
            n.previousTime = value;
        }

        public static double GetDuration<U>(this U playable) where U : struct, IPlayable { return Node(playable).duration; }

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { Node(playable).speed = value; }
    }
}
