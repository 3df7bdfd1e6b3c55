/*
 * Holds the Guillotine's tunable values as serialized private fields behind read-only properties.
 * Min and Range bound them in the Inspector; for example, width cannot go below 0.2 m and
 * explosionCount stays between 0 and 6.
 */
using System;
using UnityEngine;

/// <summary>
/// 断頭(Guillotine)の設計値。スキルデータの中に入り、それぞれに Tooltip が付いている。
/// </summary>
[Serializable]
public class UnitSkillGuillotineSettings
{
    /// <summary>断頭の線の長さ(m)。自分の足元から、狙った敵の方へまっすぐ伸びる</summary>
    public float Length => length;
    /// <summary>断頭の線の幅(m)。この幅の中にいる敵に当たる</summary>
    public float Width => width;

    // --- 光の刃とキルゾーン ---

    /// <summary>光の刃が、空から地面まで落ちる秒数</summary>
    public float DropTime => dropTime;
    /// <summary>刃を落とし始める高さ(m)</summary>
    public float DropHeight => dropHeight;
    /// <summary>刃の縦の大きさ(m)</summary>
    public float BladeHeight => bladeHeight;
    /// <summary>落ちたあと、地面に裂け目が残る秒数</summary>
    public float ScarSeconds => scarSeconds;
    /// <summary>線に沿って出す爆発の数(見た目だけ。多いほど派手だが重い)</summary>
    public int ExplosionCount => explosionCount;

    /// <summary>落ちた瞬間の、画面の揺れの強さと秒数</summary>
    public float ShakeStrength => shakeStrength;
    /// <summary>
    /// The duration half of the shake pair described above.
    /// </summary>
    public float ShakeSeconds => shakeSeconds;

    /// <summary>
    /// Each Tooltip repeats its property's summary text, so a wording change in one belongs in the
    /// other too.
    /// </summary>
    [Tooltip("断頭の線の長さ(m)。自分の足元から、狙った敵の方へまっすぐ伸びる")]
    [SerializeField, Min(1f)] private float length = 40f;
    [Tooltip("断頭の線の幅(m)。この幅の中にいる敵に当たる")]
    [SerializeField, Min(0.2f)] private float width = 3f;

    [Tooltip("光の刃が、空から地面まで落ちる秒数")]
    [SerializeField, Min(0.02f)] private float dropTime = 0.18f;
    [Tooltip("刃を落とし始める高さ(m)")]
    [SerializeField, Min(1f)] private float dropHeight = 14f;
    [Tooltip("刃の縦の大きさ(m)")]
    [SerializeField, Min(0.2f)] private float bladeHeight = 3f;
    [Tooltip("落ちたあと、地面に裂け目が残る秒数")]
    [SerializeField, Min(0f)] private float scarSeconds = 2f;
    [Tooltip("線に沿って出す爆発の数(見た目だけ。多いほど派手だが重い)")]
    [SerializeField, Range(0, 6)] private int explosionCount = 3;
    [Tooltip("落ちた瞬間の、画面の揺れの強さと秒数")]
    [SerializeField, Min(0f)] private float shakeStrength = 0.45f;
    /// <summary>
    /// Has no Tooltip of its own; the one on shakeStrength describes both values.
    /// </summary>
    [SerializeField, Min(0f)] private float shakeSeconds = 0.4f;
}
