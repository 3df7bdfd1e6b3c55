/*
 * Timeline clip asset that picks one mark index on EndingSquadChart. The chart track passes the
 * clip's timeline start and end through SetTiming, and CreatePlayable bakes the index and times
 * into a new EndingChartBehaviour.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 大写しの図(EndingSquadChart)で出す印を選ぶクリップ
/// </summary>
public class EndingChartClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("どの印か(EndingSquadChart の何番目。0 から)")]
    [SerializeField, Min(0)] private int markIndex;

    /// <summary>
    /// These are not serialized and hold values only after SetTiming during graph building.
    /// </summary>
    private double start;
    private double end;

    public ClipCaps clipCaps => ClipCaps.None;
    public int MarkIndex => markIndex;

    /// <summary>選んだ印を贈る</summary>
    public void Setup(int newMarkIndex)
    {
        markIndex = newMarkIndex;
    }

    public void SetTiming(double newStart, double newEnd)
    {
        start = newStart;
        end = newEnd;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<EndingChartBehaviour>.Create(graph);
        playable.GetBehaviour().Init(markIndex, start, end);
        return playable;
    }
}
