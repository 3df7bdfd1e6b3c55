/*
 * Holds one Inspector-editable step of an ability's level table: the level it starts at, how many
 * objects are fired or placed, how many heavy missiles follow, and multipliers for screen shake
 * and explosion strength.
 */
using System;
using UnityEngine;

/// <summary>
/// レベルごとの段階。ミサイルの本数・大型ミサイルの数・画面のゆれ・爆発の倍率を持つ。
/// </summary>
[Serializable]
public class AbilityStageEntry {
    [Tooltip("この段階になるレベル")]
    [SerializeField]
    [Min(1f)]
    private int level = 1;

    [Tooltip("ミサイルの本数(地雷なら一度に置く数)")]
    [SerializeField]
    [Min(1f)]
    private int count = 1;

    [Tooltip("最後に撃つ大型ミサイルの数(砲撃だけ)")]
    [SerializeField]
    [Min(0f)]
    private int heavyCount;

    [Tooltip("着弾の画面のゆれの倍率")]
    [SerializeField]
    [Min(0f)]
    private float shakeScale = 1f;

    [Tooltip("爆発の粒と光の倍率(地雷)")]
    [SerializeField]
    [Min(0.1f)]
    private float explosionPower = 1f;

    public int Level => level;
    public int Count => count;
    public int HeavyCount => heavyCount;
    public float ShakeScale => shakeScale;
    public float ExplosionPower => explosionPower;

    /// <summary>
    /// Arguments are stored unchanged, because the Min limits apply only in the Inspector;
    /// AbilityStats floors count at 1 and heavyCount at 0 when it reads them.
    /// </summary>
    public AbilityStageEntry(int level, int count, int heavyCount, float shakeScale, float explosionPower = 1f) {
        this.level = level;
        this.count = count;
        this.heavyCount = heavyCount;
        this.shakeScale = shakeScale;
        this.explosionPower = explosionPower;
    }
}
