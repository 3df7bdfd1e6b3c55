/*
 * Holds Hunt Mark's tunable values as serialized private fields behind read-only properties. The
 * Range and Min attributes bound them in the Inspector, e.g. maxMarks from 1 to 8 and
 * vulnerability from 1 to 3.
 */
using System;
using UnityEngine;

/// <summary>
/// 獣狩り(Hunt Mark)の設計値。スキルデータの中に入り、それぞれに Tooltip が付いている。
/// </summary>
[Serializable]
public class UnitSkillHuntSettings
{
    /// <summary>印を付ける敵の数の上限(HP の多い順に選ぶ)</summary>
    public int MaxMarks => maxMarks;
    /// <summary>印の付いた敵が受けるダメージの倍率</summary>
    public float Vulnerability => vulnerability;

    // --- 狙撃(印を付けてから攻撃が通るまで) ---

    /// <summary>印を付けてから、狙撃を始めるまでの秒数</summary>
    public float FirstShotDelay => firstShotDelay;
    /// <summary>1発ごとの間隔(秒)</summary>
    public float ShotInterval => shotInterval;

    // --- 印の見た目 ---

    /// <summary>頭の上の照準の、足元からの高さ(m)と大きさ(m)</summary>
    public float MarkHeight => markHeight;
    /// <summary>
    /// The size half of the height and size pair described above.
    /// </summary>
    public float MarkSize => markSize;
    /// <summary>照準と弾の光の色</summary>
    public Color MarkColor => markColor;

    [Tooltip("印を付ける敵の数の上限(HP の多い順に選ぶ)")]
    [SerializeField, Range(1, 8)] private int maxMarks = 5;
    [Tooltip("印の付いた敵が受けるダメージの倍率")]
    [SerializeField, Range(1f, 3f)] private float vulnerability = 1.5f;
    [Tooltip("印を付けてから、狙撃を始めるまでの秒数と、1発ごとの間隔(秒)")]
    [SerializeField, Min(0f)] private float firstShotDelay = 0.3f;
    /// <summary>
    /// Shares the Tooltip above; the interval cannot be set below 0.05 seconds in the Inspector.
    /// </summary>
    [SerializeField, Min(0.05f)] private float shotInterval = 0.35f;
    [Tooltip("頭の上の照準の、足元からの高さ(m)と大きさ(m)")]
    [SerializeField, Min(0.5f)] private float markHeight = 2.6f;
    /// <summary>
    /// Shares the Tooltip above with markHeight.
    /// </summary>
    [SerializeField, Min(0.1f)] private float markSize = 0.9f;
    [Tooltip("照準と弾の光の色")]
    [SerializeField] private Color markColor = new Color(1f, 0.15f, 0.12f, 1f);
}
