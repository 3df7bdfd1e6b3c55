// Stand-in for UnityEngine.Playables.IPlayableAsset: an asset that builds playables into a graph (a timeline, a track's clip).

namespace UnityEngine.Playables
{
    public interface IPlayableAsset
    {
        Playable CreatePlayable(PlayableGraph graph, GameObject owner);
        double duration { get; }
    }
}
