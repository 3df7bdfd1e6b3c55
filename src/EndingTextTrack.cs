/*
 * Declares a Timeline track that binds to an EndingWorldText, holds EndingTextClip clips, and
 * builds an EndingTextMixer playable sized to the input count Timeline passes.
 */
using UnityEngine.Timeline;

/// <summary>
/// エンディングの文字を出す時間の帯（シネマティック機能計画・方針 16、案 C）。
///
/// 板の上の文字（EndingWorldText）に、クリップの文を出させる。
/// </summary>
[TrackColor(0.95f, 0.65f, 0.25f)]
[TrackClipType(typeof(EndingTextClip))]
[TrackBindingType(typeof(EndingWorldText))]
public class EndingTextTrack : TrackAsset
{
    public override UnityEngine.Playables.Playable CreateTrackMixer(UnityEngine.Playables.PlayableGraph graph, UnityEngine.GameObject go, int inputCount)
    {
        return UnityEngine.Playables.ScriptPlayable<EndingTextMixer>.Create(graph, inputCount);
    }
}
