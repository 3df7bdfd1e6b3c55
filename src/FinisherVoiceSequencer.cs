using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 味方の声の段階を、演出の時刻に合わせて 1 本ずつ続けて鳴らす。
/// 前の声が鳴り終わってから、決めた間をあけて次の声を鳴らす(声は重ねない)。
/// 時刻が戻った時(くりかえし・巻き戻し)は、最初の段階からやり直す。
/// </summary>
public class FinisherVoiceSequencer
{
    /// <summary>声の入った段階だけを、始める時間の順に並べたもの。</summary>
    private readonly FinisherVoiceStep[] steps;
    private readonly float volume;
    private readonly float pitch;
    private readonly float gap;
    private readonly Vector3 position;

    /// <summary>空でなければ、声はここへ渡す(無ければ GameEvents で鳴らす)。</summary>
    private Action<AudioClip, float, float> sink;

    /// <summary>最後に声を鳴らした段階の番号(-1 = まだ鳴らしていない)。</summary>
    private int playedStep = -1;

    /// <summary>次の声を鳴らしてよい時刻(前の声の終わり+間)。</summary>
    private float nextAllowed;

    /// <summary>
    /// PositiveInfinity makes the first call look like a rewind, which starts from the first step.
    /// </summary>
    private float lastTime = float.PositiveInfinity;

    private FinisherVoiceSequencer(FinisherVoiceStep[] steps, float volume, float pitch, float gap, Vector3 position)
    {
        this.steps = steps;
        this.volume = volume;
        this.pitch = pitch;
        this.gap = gap;
        this.position = position;
    }

    /// <summary>
    /// 声の段階の組を作る。声の入った段階が1つも無ければ null(その時は、ふつうの「味方のボイス」を使う)。
    /// </summary>
    public static FinisherVoiceSequencer Create(FinisherVoiceStep[] steps, float volume, float pitch, float gap, Vector3 position)
    {
        if (steps == null) return null;

        var list = new List<FinisherVoiceStep>(steps.Length);
        foreach (FinisherVoiceStep step in steps)
        {
            if (step != null && step.HasVoice) list.Add(step);
        }
        if (list.Count == 0) return null;

        // Insertion sort is stable, so steps with equal start times keep their authored order.
        for (int i = 1; i < list.Count; i++)
        {
            FinisherVoiceStep current = list[i];
            int j = i - 1;
            while (j >= 0 && list[j].StartTime > current.StartTime)
            {
                list[j + 1] = list[j];
                j--;
            }
            list[j + 1] = current;
        }

        // A pitch of zero or less counts as 1, and a negative gap as none.
        return new FinisherVoiceSequencer(list.ToArray(), volume, pitch > 0f ? pitch : 1f, Mathf.Max(0f, gap), position);
    }

    /// <summary>声を、GameEvents ではなくこの受け口へ渡す(clip, 音量, 高さ)。</summary>
    public void SetSink(Action<AudioClip, float, float> onVoice)
    {
        sink = onVoice;
    }

    /// <summary>演出の時刻(秒)まで進め、鳴らす時なら次の声を鳴らす(毎フレーム呼ぶ)。</summary>
    public void Update(float time)
    {
        // 時刻が戻ったら、最初の段階から言い直す
        if (time < lastTime)
        {
            playedStep = -1;
            nextAllowed = time;
        }
        lastTime = time;

        // The previous voice is still playing, or the gap after it has not passed yet.
        if (time < nextAllowed) return;

        // The active step is the last one that has started. Steps passed over while a voice was
        // still playing are skipped, so the voice follows the current face.
        int active = -1;
        for (int i = 0; i < steps.Length; i++)
        {
            if (steps[i].StartTime > time) break;
            active = i;
        }
        if (active < 0) return;
        if (active == playedStep && !steps[active].Repeat) return;

        AudioClip clip = steps[active].Pick();
        if (clip == null) return;
        playedStep = active;
        // A clip at a higher pitch ends sooner. Example: 2 s at pitch 1.25 lasts 1.6 s, and with a
        // gap of 0.4 the next voice may start 2.0 s later.
        nextAllowed = time + clip.length / pitch + gap;

        if (sink != null)
        {
            sink(clip, volume, pitch);
        }
        else
        {
            GameEvents.RaiseFinisherVoiceRequested(clip, position, volume, pitch);
        }
    }
}
