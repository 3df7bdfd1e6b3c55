/*
 * Holds one stat bonus as a stat kind and a fraction, in private serialized fields that the
 * constructor sets and read-only properties expose.
 */
using System;
using UnityEngine;

/// <summary>
/// 武器に付いた追加の効果の1つ(例:攻撃速度 +10%)。武器と一緒にセーブに書く。
/// </summary>
[Serializable]
public class WeaponAffix
{
    [SerializeField] private UpgradeType stat;

    // 上がる割合(0.1 = +10%)
    [SerializeField] private float value;

    public UpgradeType Stat => stat;

    public float Value => value;

    public WeaponAffix(UpgradeType stat, float value)
    {
        this.stat = stat;
        this.value = value;
    }
}
