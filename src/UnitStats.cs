/*
 * Holds one unit's base combat stats as serialized inspector fields with read-only properties, and
 * builds scaled variants. ScaledCopy creates a new instance that scales HP and attack, while
 * interval, range and speed are carried over unchanged.
 */
using System;
using UnityEngine;

/// <summary>
/// キャラ1体の能力値。
/// </summary>
[Serializable]
public class UnitStats
{
    [Tooltip("最大HP")]
    [SerializeField, Min(1f)]
    private float maxHp = 100f;

    [Tooltip("1回の攻撃のダメージ")]
    [SerializeField, Min(0f)]
    private float attack = 10f;

    [Tooltip("攻撃の間隔(秒)")]
    [SerializeField, Min(0.01f)]
    private float attackInterval = 0.5f;

    [Tooltip("射程(m)")]
    [SerializeField, Min(0f)]
    private float range = 8f;

    [Tooltip("移動速度(m/秒)")]
    [SerializeField, Min(0f)]
    private float moveSpeed = 3f;

    public float MaxHp => maxHp;
    public float Attack => attack;
    public float AttackInterval => attackInterval;
    public float Range => range;
    public float MoveSpeed => moveSpeed;

    /// <summary>
    /// HP と攻撃力を倍率で変えた写しを返す(元の値は変えない)。
    /// </summary>
    public UnitStats ScaledCopy(float hpMultiplier, float attackMultiplier)
    {
        // HP is clamped to at least 1 to match the Min(1) field rule; for example, 100 × 0.005 =
        // 0.5 becomes 1. Attack is not clamped, so a negative multiplier gives negative attack.
        return new UnitStats
        {
            maxHp = Mathf.Max(1f, maxHp * hpMultiplier),
            attack = attack * attackMultiplier,
            attackInterval = attackInterval,
            range = range,
            moveSpeed = moveSpeed,
        };
    }

    /// <summary>HP と攻撃力を同じ倍率で変えた写しを返す。</summary>
    public UnitStats ScaledCopy(float multiplier)
    {
        // Uses the same multiplier for both HP and attack.
        return ScaledCopy(multiplier, multiplier);
    }
}
