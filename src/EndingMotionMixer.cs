/*
 * Track mixer that poses the bound EndingMotionScene from the first input with positive weight,
 * converting clip-local time into scene time. It hides the scene when no input has any weight.
 */
using UnityEngine.Playables;

/// <summary>
/// モーショントラック上にあるクリップのうち、今効いているものを見つけ、
/// そのクリップ区間内の時刻(演出シーン全体の時刻)で場面の形を決める。
/// 効いているクリップが無ければ場面を隠す。
/// </summary>
public class EndingMotionMixer : PlayableBehaviour
{
    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        if (playerData is not EndingMotionScene scene) return;

        int count = playable.GetInputCount();
        for (int i = 0; i < count; i++)
        {
            if (playable.GetInputWeight(i) <= 0f) continue;

            var input = (ScriptPlayable<EndingMotionBehaviour>)playable.GetInput(i);
            var behaviour = input.GetBehaviour();
            if (behaviour == null) continue;

            // A start of 10, 2 s into the clip, at speed 1.5 gives scene time 13.
            float sceneTime = behaviour.StartTime + (float)input.GetTime() * behaviour.Speed;
            scene.Pose(sceneTime,
                info.evaluationType == FrameData.EvaluationType.Playback,
                behaviour.HidePartnerHead, behaviour.VoiceVolume, behaviour.BondVoice);
            return;
        }

        scene.Hide();
    }
}
