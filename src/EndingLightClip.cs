/*
 * Timeline clip asset storing a from/to range and an ease for the bound light group, copied into a
 * fresh EndingLightBehaviour each time the graph creates the playable.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>明かりの末端の Clip(一つ。灯りの明るさの割合)。</summary>
public class EndingLightClip : PlayableAsset, ITimelineClipAsset
{
    /// <summary>
    /// The 0–1 range applies only in the inspector; Setup stores whatever values it is given.
    /// </summary>
    [Range(0f, 1f)]
    [SerializeField] private float from;
    /// <summary>
    /// Left at the enum's default value, unlike the dawn clip, which starts at EaseInOut.
    /// </summary>
    [SerializeField] private EndingEase ease;
    [Range(0f, 1f)]
    [SerializeField] private float to = 1f;

    public ClipCaps clipCaps => ClipCaps.None;

    public void Setup(float newFrom, float newTo, EndingEase newEase)
    {
        from = newFrom;
        to = newTo;
        ease = newEase;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        ScriptPlayable<EndingLightBehaviour> playable = ScriptPlayable<EndingLightBehaviour>.Create(graph);
        playable.GetBehaviour().Init(from, to, ease);
        return playable;
    }
}
