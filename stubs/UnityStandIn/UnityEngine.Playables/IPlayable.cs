// Stand-in for UnityEngine.Playables.IPlayable: what every playable struct (Playable, ScriptPlayable<T>, AnimationClipPlayable, ...) implements.
namespace UnityEngine.Playables
{
    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }
}
