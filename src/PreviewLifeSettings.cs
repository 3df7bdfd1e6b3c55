/*
 * Groups the tuning values for a previewed unit's idle life: blink timing, turning the head toward
 * a look target, breathing, dozing and a nod on selection. It holds only serialized fields with
 * defaults, and because it is Serializable, a copy can sit in any component's inspector with its
 * own values.
 */
using System;
using UnityEngine;

/// <summary>
/// 生きている感じの演出(<see cref="UnitPreviewLife"/>)の決め事。
/// まばたき・見る先へ首を向ける動き・呼吸・居眠り・選んだ時のうなずき(仮置きの値)。
/// 首を向ける強さ(headWeight)は、使う画面ごとに変える(強化画面・会話・ハブ・エンドの映像)。
/// </summary>
[Serializable]
public class PreviewLifeSettings
{
    /// <summary>
    /// Min and Range only limit what the inspector accepts; values set from code are not clamped by
    /// them.
    /// </summary>
    [Header("まばたき")]
    [Tooltip("まばたきの間隔の最小(秒)。毎回この範囲でランダムにする")]
    [Min(0.5f)]
    public float blinkIntervalMin = 2.5f;

    [Tooltip("まばたきの間隔の最大(秒)")]
    [Min(0.5f)]
    public float blinkIntervalMax = 6f;

    [Tooltip("まばたき1回の長さ(閉じて開けるまで・秒)")]
    [Min(0.02f)]
    public float blinkTime = 0.16f;

    [Header("首")]
    [Tooltip("見る先へ首を向ける強さ(0 で向けない・1 で見る先へまっすぐ)")]
    [Range(0f, 1f)]
    public float headWeight = 0.6f;

    [Tooltip("左右に首を向ける角度の上限(度。体の正面から)")]
    [Range(0f, 90f)]
    public float headMaxYaw = 45f;

    [Tooltip("上下に首を向ける角度の上限(度)")]
    [Range(0f, 60f)]
    public float headMaxPitch = 20f;

    [Tooltip("見る先に追いつく速さ(大きいほど早い)")]
    [Min(0.1f)]
    public float headSpeed = 4f;

    [Header("呼吸")]
    [Tooltip("息で胸が動く角度(度)。0 なら動かさない")]
    [Min(0f)]
    public float breathAngle = 0.8f;

    [Tooltip("息の1回の長さ(秒)")]
    [Min(0.5f)]
    public float breathPeriod = 4f;

    [Header("居眠り")]
    [Tooltip("居眠りの時に首を垂れる角度(度)")]
    [Range(0f, 60f)]
    public float dozeAngle = 22f;

    [Header("【UQ-5】選んだ時")]
    [Tooltip("選んだ時にうなずく角度(度)。0 ならうなずかない")]
    [Range(0f, 30f)]
    public float selectNodAngle = 8f;

    [Tooltip("うなずいて戻るまでの時間(秒)")]
    [Min(0.1f)]
    public float selectNodTime = 0.5f;
}
