// Stand-in for UnityEngine.Playables.PlayableAsset: the ScriptableObject base of timelines, tracks and the game's clip assets.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public abstract class PlayableAsset : ScriptableObject, IPlayableAsset
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);

        /// <summary>Unbounded unless the asset says otherwise.</summary>
        public virtual double duration { get { return PlayableBinding.DefaultDuration; } }

        public virtual IEnumerable<PlayableBinding> outputs { get { return PlayableBinding.None; } }
    }
}
