/*
 * Holds the serialized face tuning for bond motions and turns it into time-based weights. Each
 * feature has a gate: HasGaze and HasBlush check the value that switches them on, and HasAnything
 * ORs every gate, so an instance left at its defaults reports false. GetGazeWeight and
 * GetBlushWeight scale a strength by Envelope, which multiplies a rise ramp after the start time
 * by an optional fall ramp after the end time. Both are pure functions of the time passed in, so a
 * caller that jumps back in time gets the weight for that earlier moment.
 */
using System;
using UnityEngine;

/// <summary>
/// 絆モーションだけで使う、キャラの顔の設定
/// (表情のゆらぎ・ループの戻り・目線・頬の赤み)。
/// フィニッシャーでは空(既定値)のままにする。空なら <see cref="HasAnything"/> が false になり、何も足さない。
/// </summary>
[Serializable]
public class BondFaceSettings
{
    [Header("表情のゆらぎ")]
    [Tooltip("出ている表情と顔の形の強さを、ゆっくり揺らす幅(0 = 揺らさない。0.1 で ±10% くらい)")]
    [SerializeField, Range(0f, 0.5f)] float swayAmount;

    [Tooltip("揺らぎのゆっくりさ(秒)。大きいほど、ゆっくり変わる")]
    [SerializeField, Min(0.1f)] float swayPeriod = 4f;

    [Header("ループの戻り")]
    [Tooltip("くりかえしで最初に戻った時に、直前の顔からにじませて戻す時間(秒)。0 ならパッと戻る")]
    [SerializeField, Min(0f)] float loopBlendTime;

    [Header("目線")]
    [Tooltip("相手役の顔を見る強さ(0 = 見ない、1 = まっすぐ見る)。相手役がいない時は、カメラ(見ている人)を見る")]
    [SerializeField, Range(0f, 1f)] float gazeWeight;

    [Tooltip("演出が始まってから、目線を向け始めるまでの時間(秒)")]
    [SerializeField, Min(0f)] float gazeStartTime;

    /// <summary>
    /// The same fade length drives both the rise after gazeStartTime and the fall after
    /// gazeEndTime, because Envelope is given one fade for both.
    /// </summary>
    [Tooltip("目線を向けきるまで(外す時も同じ)の時間(秒)")]
    [SerializeField, Min(0f)] float gazeFadeTime = 0.5f;

    [Tooltip("この時間(演出が始まってから、秒)になったら、目線を外していく。0 なら外さない")]
    [SerializeField, Min(0f)] float gazeEndTime;

    /// <summary>
    /// BondGazePlayer turns the head by weight × this share, capped at the max head angle. It then
    /// turns the eyes with the full weight from wherever the head now points.
    /// </summary>
    [Tooltip("向く分のうち、首で向く割合(0 = 目だけ、1 = 首だけ)")]
    [SerializeField, Range(0f, 1f)] float gazeHeadShare = 0.35f;

    [Tooltip("首を回す一番大きな角度(度)。相手がこれより横にいる時は、目で補う")]
    [SerializeField, Range(0f, 80f)] float gazeMaxHeadAngle = 35f;

    [Header("頬の赤み")]
    [Tooltip("頬に重ねる赤みのマテリアル(半透明。色は _BaseColor で変える)。空なら赤みは出さない")]
    [SerializeField] Material blushMaterial;

    /// <summary>
    /// BondBlushPlayer multiplies this alpha by the blush weight, so the colour is only reached
    /// when strength and envelope are both 1.
    /// </summary>
    [Tooltip("赤みの色(透明度が、いちばん濃い時の濃さ)")]
    [SerializeField] Color blushColor = new Color(1f, 0.45f, 0.5f, 0.6f);

    [Tooltip("赤みの強さ(0 = 出さない、1 = 上の色のまま)")]
    [SerializeField, Range(0f, 1f)] float blushStrength;

    [Tooltip("演出が始まってから、赤みが差し始めるまでの時間(秒)")]
    [SerializeField, Min(0f)] float blushStartTime;

    [Tooltip("赤みがいっぱいになるまで(消える時も同じ)の時間(秒)")]
    [SerializeField, Min(0f)] float blushFadeTime = 1.5f;

    [Tooltip("この時間(演出が始まってから、秒)になったら、赤みを消していく。0 なら消さない")]
    [SerializeField, Min(0f)] float blushEndTime;

    /// <summary>
    /// This is used as the uniform scale of a unit quad, so the value is the side length of each
    /// cheek in metres.
    /// </summary>
    [Tooltip("赤みの大きさ(メートル)")]
    [SerializeField, Min(0.001f)] float blushSize = 0.035f;

    [Tooltip("頭の骨から頬までのずらし(左の頬の位置。右の頬は左右を反対にする。モデルの向きで、メートル)")]
    [SerializeField] Vector3 cheekFromHead = new Vector3(0.035f, 0.03f, 0.075f);

    /// <summary>
    /// Only strengths and shapes are exposed. The start, fade and end times can only be reached
    /// through GetGazeWeight and GetBlushWeight.
    /// </summary>
    public float SwayAmount { get { return swayAmount; } }
    public float SwayPeriod { get { return swayPeriod; } }
    public float LoopBlendTime { get { return loopBlendTime; } }

    public float GazeWeight { get { return gazeWeight; } }
    public float GazeHeadShare { get { return gazeHeadShare; } }
    public float GazeMaxHeadAngle { get { return gazeMaxHeadAngle; } }

    public Material BlushMaterial { get { return blushMaterial; } }
    public Color BlushColor { get { return blushColor; } }
    public float BlushStrength { get { return blushStrength; } }
    public float BlushSize { get { return blushSize; } }
    public Vector3 CheekFromHead { get { return cheekFromHead; } }

    /// <summary>目線を使うか。</summary>
    public bool HasGaze { get { return gazeWeight > 0f; } }

    /// <summary>赤みを使うか(強さとマテリアルの両方が要る)。</summary>
    public bool HasBlush { get { return blushStrength > 0f && blushMaterial != null; } }

    /// <summary>何か1つでも設定があるか(無ければ、絆モーション用の顔は何もしない)。</summary>
    public bool HasAnything
    {
        // Sway and loop blend have no gate of their own; a positive value alone counts.
        get { return swayAmount > 0f || loopBlendTime > 0f || HasGaze || HasBlush; }
    }

    /// <summary>演出の time 秒での、目線の強さ(0〜1)。</summary>
    public float GetGazeWeight(float time)
    {
        // With the default start 0, fade 0.5 and end 0, gaze reaches gazeWeight at 0.5 s and never
        // falls.
        return gazeWeight * Envelope(time, gazeStartTime, gazeFadeTime, gazeEndTime);
    }

    /// <summary>演出の time 秒での、赤みの強さ(0〜1)。</summary>
    public float GetBlushWeight(float time)
    {
        // The material is not checked here, so this can be above 0 while HasBlush is false.
        return blushStrength * Envelope(time, blushStartTime, blushFadeTime, blushEndTime);
    }

    /// <summary>
    /// Rises from start over fade, and falls from end over the same fade (an end of 0 never
    /// falls). For example, start 1, fade 0.5, end 4: 0.5 at 1.25, 1 from 1.5, 0 from 4.5.
    /// </summary>
    static float Envelope(float time, float start, float fade, float end)
    {
        float rise = Ramp(time - start, fade);
        // An end that falls inside the rise lets both ramps overlap. For example, start 0, fade 1,
        // end 0.5 gives 0.75 × 0.75 = 0.5625 at 0.75 s.
        return end > 0f ? rise * (1f - Ramp(time - end, fade)) : rise;
    }

    static float Ramp(float t, float fade)
    {
        if (t < 0f) return 0f;
        // A fade of zero makes the ramp a step: 0 before the moment, and 1 from it on, since t ==
        // 0 passes the first check.
        if (fade <= 0f) return 1f;
        return Mathf.Clamp01(t / fade);
    }
}
