/*
 * Timeline clip asset for the rotor track. It stores the start and end multipliers and the ease,
 * and hands them to a new EndingRotorBehaviour whenever the graph is built.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 倍率の行のクリップ。<br/>
/// 区間の間、回転する物の回転速度を始めの倍率から終わりの倍率へ動かす。
/// </summary>
public class EndingRotorClip : PlayableAsset, ITimelineClipAsset
{
    /// <summary>
    /// Min(0) limits only the inspector; Setup does not clamp, but SetMultiplier floors negative
    /// values at 0.
    /// </summary>
    [SerializeField, Min(0)] private float from = 1f;
    [SerializeField, Min(0)] private float to = 1f;
    [SerializeField] private EndingEase ease = EndingEase.EaseIn;

    public ClipCaps clipCaps => ClipCaps.None;

    public void Setup(float newFrom, float newTo, EndingEase newEase)
    {
        from = newFrom;
        to = newTo;
        ease = newEase;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<EndingRotorBehaviour>.Create(graph, 0);
        playable.GetBehaviour().Init(from, to, ease);
        return playable;
    }
}
