// Stand-in for UnityEngine.Playables.IPlayableOutput: what every output struct (PlayableOutput, AnimationPlayableOutput, ...) implements.
namespace UnityEngine.Playables
{
    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }
}
