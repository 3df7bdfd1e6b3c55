/*
 * Turns clip-local time into an eased value each frame and hands it to the bound EndingLightGroup.
 * The range and ease come from Init, called by the clip when it builds the playable.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>EndingLight(明かりの末端・バインド型)の Playable 本体。灯りの明るさの割合を渡す。</summary>
public class EndingLightBehaviour : PlayableBehaviour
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
        if (!(playerData is EndingLightGroup group)) return;
        double duration = playable.GetDuration();
        // For example, from 0.2 to 1 with a linear ease at half the clip's length gives 0.6.
        float t = duration > 0d ? (float)(playable.GetTime() / duration) : 1f;
        group.SetProgress(Mathf.Lerp(from, to, EndingEasing.Evaluate(ease, t)));
    }
}
