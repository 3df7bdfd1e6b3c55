/*
 * Timeline track that binds an EndingSquadChart. Before creating the mixer, it stamps each chart
 * clip with its timeline start and end, so the behaviours compare against absolute time.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// EndingSquadChart を束縛するトラック
/// </summary>
[TrackColor(0.3f, 0.6f, 1f)]
[TrackClipType(typeof(EndingChartClip))]
[TrackBindingType(typeof(EndingSquadChart))]
public class EndingChartTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        foreach (var clip in GetClips())
        {
            if (clip.asset is EndingChartClip chart)
            {
                // Clips of any other asset type fail the type test and are left alone.
                chart.SetTiming(clip.start, clip.end);
            }
        }
        return ScriptPlayable<EndingChartMixer>.Create(graph, inputCount);
    }
}
