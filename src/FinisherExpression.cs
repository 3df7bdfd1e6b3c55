/*
 * Serializable data for one facial expression in a finisher: which face, its weight, when it
 * starts, its fade length, whether it stacks, and an optional end time. FinisherFacePlayer reads
 * these fields to compute weights every frame.
 */
using System;
using UnityEngine;

// フィニッシャー演出の中で出す表情 1 つ分。
[Serializable]
public class FinisherExpression
{
    [Tooltip("出す表情(VRM の標準の表情)")]
    [SerializeField] private FinisherFace face;

    [Tooltip("表情の強さ(0〜1。1 でいっぱいに出る)")]
    [SerializeField, Range(0f, 1f)] private float weight = 1f;

    [Tooltip("演出が始まってから、この表情を出し始めるまでの時間(秒)")]
    [SerializeField, Min(0f)] private float startTime;

    /// <summary>
    /// Used for this expression's fade-in and for its fade-out after endTime. When a later
    /// unlayered expression replaces it, that later entry's own fade time is used instead.
    /// </summary>
    [Tooltip("前の表情から、この表情に切り替えるのにかける時間(秒)。0 ならパッと変わる。仮置き:0.2 秒")]
    [SerializeField, Min(0f)] private float fadeTime = 0.2f;

    [Tooltip("【DS-1】オンにすると、次の表情が始まっても消えずに、上に重なって残る(悲しみの顔に、口の形を足す時など)。オフの表情は、次の「オフの表情」が始まると消えていく")]
    [SerializeField] private bool layered;

    /// <summary>
    /// Example: with endTime 3 and fadeTime 0.5, the weight is halved at 3.25 s and reaches zero at
    /// 3.5 s.
    /// </summary>
    [Tooltip("【BE-2】この時間(演出が始まってから、秒)になったら、「切り替えの時間」をかけて消していく。0 なら消さない(今までどおり)。笑って、また元の顔に戻る、のように、一時だけ出したい時に使う")]
    [SerializeField, Min(0f)] private float endTime;

    public FinisherFace Face => face;
    public float Weight => weight;
    public float StartTime => startTime;
    public float FadeTime => fadeTime;
    public bool Layered => layered;
    public float EndTime => endTime;
}
