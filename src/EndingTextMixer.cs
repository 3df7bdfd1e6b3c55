/*
 * Timeline mixer that each frame takes the first clip input with weight above zero. It asks that
 * clip's EndingTextBehaviour for reveal and alpha at the clip's local time, then passes them with
 * the clip's line index to the bound EndingWorldText. With no weighted clip, it hides the text.
 */
using UnityEngine.Playables;

/// <summary>
/// エンディングの文字のトラックのミキサー（方針 16）。今の時刻で入っているクリップの文を
/// EndingWorldText に渡す。
/// </summary>
public class EndingTextMixer : PlayableBehaviour
{
    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        EndingWorldText text = playerData as EndingWorldText;
        if (text == null)
        {
            return;
        }

        int count = playable.GetInputCount();
        for (int i = 0; i < count; i++)
        {
            // Only the first weighted input is used, so overlapping clips never blend; the lower
            // input index wins.
            if (playable.GetInputWeight(i) <= 0f)
            {
                continue;
            }

            ScriptPlayable<EndingTextBehaviour> clip = (ScriptPlayable<EndingTextBehaviour>)playable.GetInput(i);
            EndingTextBehaviour behaviour = clip.GetBehaviour();
            behaviour.Evaluate(clip.GetTime(), clip.GetDuration(), out float reveal, out float alpha);
            text.Apply(behaviour.LineIndex, reveal, alpha);
            return;
        }

        // クリップが入っていない時（まだ始まっていない・終わった後）は、文を消して隠す
        text.Apply(-1, 0f, 0f);
    }
}
