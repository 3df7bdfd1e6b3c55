// Stand-in for UnityEngine.Animations.AnimationPlayableOutput: a graph output that feeds an Animator (inert: keeps the target).
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private PlayableOutputHandle handle;

        internal AnimationPlayableOutput(PlayableOutputHandle handle) { this.handle = handle; }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            OutputNode o = OutputNode.Create(graph, name);
            o.target = target;
            return new AnimationPlayableOutput(new PlayableOutputHandle(o));
        }

        public PlayableOutputHandle GetHandle() { return handle; }
    }
}
