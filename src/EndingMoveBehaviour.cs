/*
 * Timeline behaviour that moves the bound Transform between two rig markers over its clip. On the
 * first frame with a binding, it finds the EndingCinematicRig among the binding's parents and
 * looks up both markers by name. After that, each frame it eases the clip's normalized time and
 * interpolates position linearly and rotation spherically.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 移動の行の中身。<see cref="EndingMoveClip"/>の区間で、位置と向きを目印の間で動かす。<br/>
/// 目印は、トラックの対象の親にある<see cref="EndingCinematicRig"/>から<b>名前で</b>探す。
/// </summary>
public class EndingMoveBehaviour : PlayableBehaviour
{
    private string fromMarker;
    private string toMarker;
    private EndingEase ease;

    private bool resolved;
    private Transform from;
    private Transform to;

    public void Init(string from, string to, EndingEase newEase)
    {
        fromMarker = from;
        toMarker = to;
        ease = newEase;
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        var rigRoot = playerData as Transform;
        if (rigRoot == null)
        {
            return;
        }

        // Resolution runs once. If no rig is found, resolved stays false and the lookup is retried
        // on the next frame.
        if (!resolved)
        {
            // 対象の親にあるリグ(EndingCinematicRig)の目印を使う。
            var rig = rigRoot.GetComponentInParent<EndingCinematicRig>();
            if (rig == null)
            {
                return;
            }

            from = rig.FindMarker(fromMarker);
            to = rig.FindMarker(toMarker);
            // From here the lookup is not repeated, so the warning prints at most once per
            // playable and a missing From marker keeps this clip idle.
            resolved = true;
            if (from == null)
            {
                Debug.LogWarning($"[エンドの映像] 移動の目印「{fromMarker}」がリグにありません。", rigRoot);
            }
        }

        if (from == null)
        {
            return;
        }

        double duration = playable.GetDuration();
        // Example: 0.5 s into a 2 s clip gives 0.25 before easing. A zero-length clip stays at the
        // From marker.
        float normalized = duration > 0 ? (float)(playable.GetTime() / duration) : 0f;
        float t = EndingEasing.Evaluate(ease, normalized);
        // An empty or missing To marker makes the target equal to From, so the object holds at
        // From.
        var target = to != null ? to : from;
        rigRoot.SetPositionAndRotation(
            Vector3.Lerp(from.position, target.position, t),
            Quaternion.Slerp(from.rotation, target.rotation, t));
    }
}
