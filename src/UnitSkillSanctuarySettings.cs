/*
 * Holds Sanctuary's tunable values as serialized private fields behind read-only properties. Min
 * and Range bound them in the Inspector, e.g. healInterval is at least 0.1 s, and hurtThreshold
 * and both alpha values stay between 0 and 1.
 */
using System;
using UnityEngine;

/// <summary>
/// 禁域(Sanctuary)の設計値。スキルデータの中に入り、それぞれに Tooltip が付いている。
/// </summary>
[Serializable]
public class UnitSkillSanctuarySettings
{
    /// <summary>ドームの中の味方に張るバリアの量 = リディアの最大 HP × この倍率(1人につき1回だけ張る)</summary>
    public float BarrierMaxHpRatio => barrierMaxHpRatio;
    /// <summary>回復する間隔(秒)</summary>
    public float HealInterval => healInterval;
    /// <summary>ドームの中に、HP がこの割合より減った味方がいれば、敵が少なくても張る</summary>
    public float HurtThreshold => hurtThreshold;

    // --- ドームの見た目 ---

    /// <summary>広がる秒数と、割れて消える秒数</summary>
    public float ExpandTime => expandTime;
    /// <summary>
    /// The shatter half of the time pair described above.
    /// </summary>
    public float ShatterTime => shatterTime;
    /// <summary>ドームの濃さ(加算なので明るさ)。ふだんと、中の味方が攻撃を受けた瞬間</summary>
    public float DomeAlpha => domeAlpha;
    /// <summary>
    /// The hit-flash half of the alpha pair described above.
    /// </summary>
    public float HitFlashAlpha => hitFlashAlpha;
    /// <summary>ドームと光の柱の色</summary>
    public Color DomeColor => domeColor;

    [Tooltip("ドームの中の味方に張るバリアの量 = リディアの最大 HP × この倍率(1人につき1回だけ張る)")]
    [SerializeField, Min(0f)] private float barrierMaxHpRatio = 0.2f;
    [Tooltip("回復する間隔(秒)")]
    [SerializeField, Min(0.1f)] private float healInterval = 1f;
    [Tooltip("ドームの中に、HP がこの割合より減った味方がいれば、敵が少なくても張る")]
    [SerializeField, Range(0f, 1f)] private float hurtThreshold = 0.7f;
    [Tooltip("広がる秒数と、割れて消える秒数")]
    [SerializeField, Min(0.05f)] private float expandTime = 0.45f;
    /// <summary>
    /// Shares the Tooltip on expandTime.
    /// </summary>
    [SerializeField, Min(0.05f)] private float shatterTime = 0.35f;
    [Tooltip("ドームの濃さ(加算なので明るさ)。ふだんと、中の味方が攻撃を受けた瞬間")]
    [SerializeField, Range(0f, 1f)] private float domeAlpha = 0.10f;
    /// <summary>
    /// Shares the Tooltip on domeAlpha.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float hitFlashAlpha = 0.28f;
    [Tooltip("ドームと光の柱の色")]
    [SerializeField] private Color domeColor = new Color(1f, 0.90f, 0.55f, 1f);
}
