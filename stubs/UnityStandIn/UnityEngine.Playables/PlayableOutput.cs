// Stand-in for UnityEngine.Playables.PlayableOutput: an output of a graph (its source playable and the object it feeds), the handle every output type wraps.
namespace UnityEngine.Playables
{
    public struct PlayableOutput : IPlayableOutput
    {
        private PlayableOutputHandle handle;

        internal PlayableOutput(PlayableOutputHandle handle) { this.handle = handle; }

        public PlayableOutputHandle GetHandle() { return handle; }
    }
}
