/*
 * Drives one actor slot's look, gaze, firing and voice cues from timeline clips. When the graph is
 * built, the track copies each clip's timeline start and end into its asset, so every behaviour
 * carries its own absolute window. Each frame the mixer reads the whole timeline's time and picks
 * the latest-started clip that has begun. It pushes that clip's eased values into the slot. Voice
 * cues fire once per clip and rearm whenever time moves back before that clip's start, and when no
 * clip has begun the slot is returned to its default look.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 役の見た目を、時刻で切り替えるトラック。束縛するのは EndingActorSlot
///
/// 外見を動かす所は EndingActorSlot が持つ。ここはクリップの値を渡すだけ。
/// </summary>
[TrackColor(0.7f, 0.25f, 0.85f)]
[TrackClipType(typeof(EndingActorStateClip))]
[TrackBindingType(typeof(EndingActorSlot))]
public class EndingActorStateTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        foreach (var clip in GetClips())
        {
            if (clip.asset is EndingActorStateClip state)
            {
                // clip.start and clip.end are timeline seconds, and the clip's CreatePlayable
                // copies them into its behaviour, so the mixer can compare them directly against
                // the root time.
                state.SetTiming(clip.start, clip.end);
            }
        }
        return ScriptPlayable<EndingActorStateMixer>.Create(graph, inputCount);
    }
}

/// <summary>
/// 見た目を切り替える土台。持ち主は EndingActorSlot。
///
/// 始まったクリップのうち、いちばん後に始まった物の見た目を取る。
/// どのクリップも始まっていない時は、ふだんの見た目に戻す。
///
/// 声はクリップの始まりで1回だけ鳴らす。始まる前に戻った時は覚えを消すので、
/// もう一度そこを通れば、また鳴る。
/// </summary>
public class EndingActorStateMixer : PlayableBehaviour
{
    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        var slot = playerData as EndingActorSlot;
        if (slot is null || !slot.HasModel)
        {
            return;
        }

        // The root playable's time is the timeline's own time, which matches the absolute Start
        // and End held by each behaviour; the mixer's local time would not.
        var time = playable.GetGraph().GetRootPlayable(0).GetTime();
        int count = playable.GetInputCount();

        // 見た目は、始まったクリップのうち、いちばん後に始まる物から取る。
        // 始まる前のクリップは、声を鳴らした覚えを消す
        EndingActorStateBehaviour first = null;
        for (int i = 0; i < count; i++)
        {
            var input = (ScriptPlayable<EndingActorStateBehaviour>)playable.GetInput(i);
            var behaviour = input.GetBehaviour();
            if (behaviour == null)
            {
                continue;
            }
            // Clearing Voiced here rearms the cue. Scrubbing or looping back before the clip and
            // playing through again plays the voice again.
            if (time < behaviour.Start)
            {
                behaviour.Voiced = false;
            }
            else
            {
                // Because of the >= test, a tie goes to the later input. For example, clips at
                // inputs 1 and 3 that both start at 4.0 resolve to input 3. A clip that has
                // already ended stays chosen until a later one starts, so its final values hold.
                if (first == null || behaviour.Start >= first.Start)
                {
                    // 同じ時刻に始まるクリップは、後ろに並んだ方がまさる
                    first = behaviour;
                }
                // All three cues share one Voiced flag, so if a clip enables several, only the
                // first in this order runs: battle voice, then story voice, then stop. The time <
                // End check means jumping past the clip's end never plays the cue late.
                if (behaviour.PlayVoice && !behaviour.Voiced && time < behaviour.End)
                {
                    behaviour.Voiced = true;
                    slot.PlayVoice(behaviour.VoiceCategory, behaviour.VoiceVolume);
                }
                if (behaviour.PlayStoryVoice && !behaviour.Voiced && time < behaviour.End)
                {
                    // その子の会話のひとことの声(この表情の物)
                    behaviour.Voiced = true;
                    slot.PlayStoryVoice(behaviour.StoryVoiceFace, behaviour.VoiceVolume);
                }
                if (behaviour.StopVoice && !behaviour.Voiced && time < behaviour.End)
                {
                    // 鳴っている声を止める(悲鳴をぷつりと切る)
                    behaviour.Voiced = true;
                    slot.StopVoice();
                }
            }
        }

        // No clip has started yet. The slot gets both arms, zero weights, no reach target, weapons
        // and model shown, firing off, no stare and no look target.
        if (first == null)
        {
            slot.SetReachArm(EndingReachArm.Both);
            slot.SetState(0f, 0f, 0f, null, true, true);
            slot.SetFiring(0f, null, 0f);
            slot.SetGaze(false, 0f);
            slot.SetLookTarget(null);
            return;
        }

        // Progress is clamped, so after the chosen clip ends Evaluate keeps returning its To
        // values.
        first.Evaluate(time, out float defect, out float eyes, out float reach);
        // 見つめ方(まばたきを止めるか・カメラを見つめる強さ)
        slot.SetGaze(first.FreezeBlink, first.StareAt(time));
        // 首と目を向ける先の目印(自分の手・話す相手など)
        slot.SetLookTarget(first.LookTarget(slot));
        // 伸ばす腕(手をつなぐ時は片手だけ)
        slot.SetReachArm(first.ReachArm);
        slot.SetState(defect, eyes, reach, first.ReachTarget(slot), first.ShowWeapons, first.ShowModel);

        // 撃つクリップの間だけ、撃つ間隔を渡す(0 で止める)
        bool firing = time < first.End && first.FireInterval > 0f;
        slot.SetFiring(firing ? first.FireInterval : 0f, first.FireClip, first.FireVolume);
    }
}
