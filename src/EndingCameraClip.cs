/*
 * Timeline clip asset for one camera move. It stores marker names, the start and end field of
 * view, the ease and the shake, set in the Inspector or through Setup. CreatePlayable copies them
 * into a new EndingCameraBehaviour, which resolves the names on the rig at playback.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// カメラの動きを作る(終わり方の場面)
///
/// 動かす目印は EndingCinematicRig から取る。
/// </summary>
public class EndingCameraClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("始めの位置と向きの目印")]
    [SerializeField] private string fromMarker;

    [Tooltip("終わりの位置と向きの目印(空なら From のまま動かない)")]
    [SerializeField] private string toMarker;

    [Tooltip("向く先の目印(空なら、目印の向きを使う)")]
    [SerializeField] private string lookAtMarker;

    /// <summary>
    /// Both values default to 35, so the field of view stays fixed unless one of them is changed.
    /// </summary>
    [Tooltip("始めと終わりの画角(度)")]
    [SerializeField] private float fovFrom = 35f;
    [SerializeField] private float fovTo = 35f;

    [Tooltip("動き方")]
    [SerializeField] private EndingEase ease = EndingEase.EaseInOut;

    [Tooltip("手持ちのような、わずかな揺れ(度)。0 なら揺れない")]
    [SerializeField, Range(0f, 2f)] private float shake;

    /// <summary>
    /// With no clip caps there is no blending, so overlapping camera clips do not crossfade.
    /// </summary>
    public ClipCaps clipCaps => ClipCaps.None;
    public string FromMarker => fromMarker;
    public string ToMarker => toMarker;
    public string LookAtMarker => lookAtMarker;

    /// <summary>カメラの動きを贈る(置いた後に呼ぶ)</summary>
    public void Setup(string from, string to, string lookAt,
        float fovStart, float fovEnd, EndingEase newEase, float newShake)
    {
        fromMarker = from;
        toMarker = to;
        lookAtMarker = lookAt;
        fovFrom = fovStart;
        fovTo = fovEnd;
        ease = newEase;
        shake = newShake;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<EndingCameraBehaviour>.Create(graph);
        playable.GetBehaviour().Init(fromMarker, toMarker, lookAtMarker,
            fovFrom, fovTo, ease, shake);
        return playable;
    }
}
