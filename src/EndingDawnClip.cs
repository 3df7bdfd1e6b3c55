/*
 * Timeline clip asset holding a dawn progress range and an ease. Each time the graph is built, it
 * creates an EndingDawnBehaviour and copies these values into it, so changes reach playback on the
 * next build.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>景色の朝日の Clip(一つ。進み具合 0 → 1)。</summary>
public class EndingDawnClip : PlayableAsset, ITimelineClipAsset
{
    [Range(0f, 1f)]
    [SerializeField] private float from;
    [Range(0f, 1f)]
    [SerializeField] private float to = 1f;
    [SerializeField] private EndingEase ease = EndingEase.EaseInOut;

    /// <summary>
    /// No blending or extrapolation is declared, so overlapping clips on the track do not
    /// cross-fade.
    /// </summary>
    public ClipCaps clipCaps => ClipCaps.None;

    public void Setup(float newFrom, float newTo, EndingEase newEase)
    {
        from = newFrom;
        to = newTo;
        ease = newEase;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        ScriptPlayable<EndingDawnBehaviour> playable = ScriptPlayable<EndingDawnBehaviour>.Create(graph);
        playable.GetBehaviour().Init(from, to, ease);
        return playable;
    }
}
