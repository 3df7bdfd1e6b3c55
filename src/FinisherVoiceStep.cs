/*
 * Holds one voice step: a start time, candidate clips that may include empty slots, and whether
 * the step repeats. HasVoice and Pick both skip null slots, so a step whose slots are all empty
 * reports no voice and picks null.
 */
using System;
using UnityEngine;

/// <summary>
/// 味方の声の段階 1 つ分。
/// 始める時間になったら、この段階の候補からランダムに選んだ声に切り替わる。
/// </summary>
[Serializable]
public class FinisherVoiceStep
{
    [Tooltip("演出が始まってから、この段階の声に切り替えるまでの時間(秒)。表情の変わり目に合わせる")]
    [SerializeField, Min(0f)] private float startTime;

    [Tooltip("この段階で鳴らす声の候補。鳴らすたびに、ランダムで1つ選ぶ")]
    [SerializeField] private AudioClip[] voices;

    [Tooltip("オンにすると、次の段階が始まるまで、この段階の声を続けて鳴らす。オフなら1回だけ鳴らす")]
    [SerializeField] private bool repeat = true;

    public float StartTime => startTime;
    public AudioClip[] Voices => voices;
    public bool Repeat => repeat;

    /// <summary>鳴らせる声が1つでも入っているか。</summary>
    public bool HasVoice
    {
        get
        {
            if (voices == null) return false;
            foreach (AudioClip clip in voices)
            {
                if (clip != null) return true;
            }
            return false;
        }
    }

    /// <summary>候補から、空でない声を1つランダムに選ぶ(無ければ null)。</summary>
    public AudioClip Pick()
    {
        if (voices == null) return null;
        // Counting first lets Random.Range(0, count), whose upper bound is excluded, give an index
        // over the clips that are set.
        int count = 0;
        foreach (AudioClip clip in voices)
        {
            if (clip != null) count++;
        }
        if (count == 0) return null;

        // Empty slots are skipped, so [a, null, b] picks a or b evenly.
        int selected = UnityEngine.Random.Range(0, count);
        foreach (AudioClip clip in voices)
        {
            if (clip == null) continue;
            // selected counts down over the clips that are set. With two clips and selected 1, the
            // first clip takes it to 0 and the second is returned.
            if (selected-- == 0) return clip;
        }
        return null;
    }
}
