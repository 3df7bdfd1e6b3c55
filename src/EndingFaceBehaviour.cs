/*
 * Sends one face change per clip play to the bound EndingActorSlot. OnBehaviourPlay clears the
 * flag, the first frame with a slot binding calls SetFace, and later frames do nothing.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>EndingFace(役の表情・バインド型)の Playable 本体。</summary>
public class EndingFaceBehaviour : PlayableBehaviour
{
    private FinisherFace face;
    private float fadeTime;
    private bool applied;

    public void Init(FinisherFace newFace, float newFadeTime)
    {
        face = newFace;
        fadeTime = newFadeTime;
    }

    public override void OnBehaviourPlay(Playable playable, FrameData info)
    {
        applied = false;
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        // Without this flag, SetFace would be called again on every frame the clip is active.
        if (applied) return;
        if (!(playerData is EndingActorSlot slot)) return;
        slot.SetFace(face, fadeTime);
        applied = true;
    }
}
