/*
 * Timeline behaviour that sets an EndingRotorSpin's multiplier each frame during its clip. It
 * eases the clip's normalized time and interpolates linearly from the start multiplier to the end
 * multiplier.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 倍率の行の中身。<see cref="EndingRotorClip"/>の区間ごとに倍率を動かす。
/// </summary>
public class EndingRotorBehaviour : PlayableBehaviour
{
    private float from;
    private float to;
    private EndingEase ease;

    public void Init(float newFrom, float newTo, EndingEase newEase)
    {
        from = newFrom;
        to = newTo;
        ease = newEase;
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        // Frames with no EndingRotorSpin bound are ignored.
        if (playerData is not EndingRotorSpin spin)
        {
            return;
        }

        double duration = playable.GetDuration();
        // A zero-length clip evaluates at 1, so it applies the end multiplier at once.
        float normalized = duration > 0 ? (float)(playable.GetTime() / duration) : 1f;
        float t = EndingEasing.Evaluate(ease, normalized);
        // Example: from 1 to 3 with an eased t of 0.5 gives a multiplier of 2.
        spin.SetMultiplier(Mathf.Lerp(from, to, t));
    }
}
