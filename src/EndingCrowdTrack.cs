/*
 * Timeline track bound to an EndingCrowd that accepts only crowd clips. Before creating its mixer,
 * it copies each clip's timeline start and end into the clip asset, since those assets don't store
 * timing themselves.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 遠くにいる人たちの トラック。
///
/// ミキサーを 作る前に、置いた クリップへ 始まりと 終わりを 渡す。
/// 1 体ずつの 選び方は <see cref="EndingCrowdMixer.ProcessFrame"/>。
/// </summary>
[TrackClipType(typeof(EndingCrowdClip))]
[TrackBindingType(typeof(EndingCrowd))]
[TrackColor(0.55f, 0.15f, 0.15f)]
public class EndingCrowdTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        foreach (TimelineClip clip in GetClips())
        {
            if (clip.asset is EndingCrowdClip crowdClip)
            {
                crowdClip.SetTiming(clip.start, clip.end);
            }
        }

        return ScriptPlayable<EndingCrowdMixer>.Create(graph, inputCount);
    }
}
