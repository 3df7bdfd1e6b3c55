/*
 * Timeline clip asset for the move track. It stores the two marker names and the ease, and passes
 * them into a new EndingMoveBehaviour each time the graph is built. Setup lets code fill the same
 * fields as the inspector.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 移動の行のクリップ。<br/>
/// 区間の間、トラックの対象の位置と向きを、
/// 始めの目印から終わりの目印へ動かす。
/// </summary>
/// <remarks>
/// トラックの対象は Transform(その親に<see cref="EndingCinematicRig"/>があること)。
/// 区間の外では動かさない(付けたままの位置に置く)。
/// </remarks>
public class EndingMoveClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("始めの位置と向きの目印")]
    [SerializeField] private string fromMarker;
    [Tooltip("終わりの位置と向きの目印(空なら From に置いたまま)")]
    [SerializeField] private string toMarker;
    [Tooltip("動き方")]
    [SerializeField] private EndingEase ease;

    /// <summary>
    /// No clip capabilities such as blending or extrapolation are offered.
    /// </summary>
    public ClipCaps clipCaps => ClipCaps.None;
    public string FromMarker => fromMarker;
    public string ToMarker => toMarker;

    public void Setup(string from, string to, EndingEase newEase)
    {
        fromMarker = from;
        toMarker = to;
        ease = newEase;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        // The values are copied into the behaviour at graph build time, so a later Setup reaches
        // playback only after the graph is rebuilt.
        var playable = ScriptPlayable<EndingMoveBehaviour>.Create(graph, 0);
        playable.GetBehaviour().Init(fromMarker, toMarker, ease);
        return playable;
    }
}
