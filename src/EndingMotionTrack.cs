/*
 * Timeline track that binds to an EndingMotionScene, holds EndingMotionClip clips and leaves
 * blending them to an EndingMotionMixer built with one input per clip.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>エンドの映像の「場面」トラック。</summary>
[TrackColorAttribute(0.85f, 0.35f, 0.55f)]
[TrackClipTypeAttribute(typeof(EndingMotionClip))]
[TrackBindingTypeAttribute(typeof(EndingMotionScene))]
public class EndingMotionTrack : TrackAsset
{
    /// <summary>適用は<see cref="EndingMotionMixer"/>が書く。</summary>
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        return ScriptPlayable<EndingMotionMixer>.Create(graph, inputCount);
    }
}
