/*
 * Defines per-rarity strength ranges and builds random weapon instances from them. Roll looks up
 * the entry for the requested rarity with Find and draws a main value in that entry's range. It
 * then draws AffixCount extra effects, each with a stat picked from a fixed list of three and a
 * value from the affix range. Every value is rounded to two decimals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 武器を作る時の、レアリティごとの強さの範囲。
///
/// 武器の種類ごとの数字は武器のデータ(WeaponData)にある。ここにあるのは、
/// 武器の種類ごとに違わない「つくりの共通ルール」だけ。
///
/// 数値はすべて【仮置き】。
/// </summary>
[Serializable]
public class WeaponRollEntry
{
    [SerializeField] private ItemRarity rarity;

    [Tooltip("主な効果の強さの下限・上限(この間で乱数)【仮置き】")]
    [SerializeField, Min(0)] private float mainMin;
    /// <summary>
    /// Min(0) limits inspector input only. Nothing here keeps mainMin at or below mainMax, and Roll
    /// handles that case with Mathf.Max.
    /// </summary>
    [SerializeField, Min(0)] private float mainMax;

    [Tooltip("追加効果の数【仮置き】")]
    [SerializeField, Min(0)] private int affixCount;

    [Tooltip("追加効果1つの強さの下限・上限【仮置き】")]
    [SerializeField, Min(0)] private float affixMin;
    [SerializeField, Min(0)] private float affixMax;

    public ItemRarity Rarity
    {
        get { return rarity; }
    }

    public float MainMin
    {
        get { return mainMin; }
    }

    public float MainMax
    {
        get { return mainMax; }
    }

    public int AffixCount
    {
        get { return affixCount; }
    }

    public float AffixMin
    {
        get { return affixMin; }
    }

    public float AffixMax
    {
        get { return affixMax; }
    }

    public WeaponRollEntry(ItemRarity rarity, float mainMin, float mainMax,
                           int affixCount, float affixMin, float affixMax)
    {
        this.rarity = rarity;
        this.mainMin = mainMin;
        this.mainMax = mainMax;
        this.affixCount = affixCount;
        this.affixMin = affixMin;
        this.affixMax = affixMax;
    }
}

[CreateAssetMenu(menuName = "Defense/Weapon Roll Table", fileName = "WeaponRolls")]
public class WeaponRollTable : ScriptableObject
{
    /// <summary>
    /// These initial values apply to a newly created asset, and values saved in the asset replace
    /// them.
    /// </summary>
    [Tooltip("レアリティごとの強さ。数値はすべて【仮置き】")]
    [SerializeField]
    private WeaponRollEntry[] entries =
    {
        new WeaponRollEntry(ItemRarity.Common, 0.04f, 0.06f, 0, 0f, 0f),
        new WeaponRollEntry(ItemRarity.Uncommon, 0.08f, 0.12f, 1, 0.02f, 0.04f),
        new WeaponRollEntry(ItemRarity.Rare, 0.13f, 0.17f, 1, 0.04f, 0.06f),
        new WeaponRollEntry(ItemRarity.Epic, 0.20f, 0.24f, 2, 0.05f, 0.08f),
        new WeaponRollEntry(ItemRarity.Legendary, 0.27f, 0.33f, 3, 0.07f, 0.10f),
    };

    /// <summary>追加効果として選ばれうる種類。</summary>
    private static readonly UpgradeType[] AffixStats =
    {
        UpgradeType.Attack,
        UpgradeType.AttackSpeed,
        UpgradeType.Range,
    };

    /// <summary>
    /// Exposes the serialized array through a read-only interface without copying it.
    /// </summary>
    public IReadOnlyList<WeaponRollEntry> Entries
    {
        get { return entries; }
    }

    /// <summary>指定したレアリティの範囲表(なければ null)。</summary>
    public WeaponRollEntry Find(ItemRarity rarity)
    {
        if (entries == null)
        {
            return null;
        }

        // Returns the first entry with a matching rarity and skips null entries, so a later
        // duplicate rarity is never reached.
        foreach (var entry in entries)
        {
            if (entry != null && entry.Rarity == rarity)
            {
                return entry;
            }
        }

        return null;
    }

    public WeaponInstance Roll(WeaponData weapon, ItemRarity rarity)
    {
        var entry = Find(rarity);
        if (weapon == null || entry == null)
        {
            return null;
        }

        // Float Random.Range includes both ends. Mathf.Max keeps the range from inverting when max
        // is below min, and the result is then just min. A Rare roll of 0.1534 rounds to 0.15.
        var mainValue = RoundPercent(UnityEngine.Random.Range(entry.MainMin,
            Mathf.Max(entry.MainMin, entry.MainMax)));

        var affixes = new List<WeaponAffix>();
        for (var i = 0; i < entry.AffixCount; i++)
        {
            // The integer overload excludes the upper bound, so the index is 0 to 2. Each draw is
            // independent, so the same stat can appear more than once.
            var stat = AffixStats[UnityEngine.Random.Range(0, AffixStats.Length)];
            var value = RoundPercent(UnityEngine.Random.Range(entry.AffixMin,
                Mathf.Max(entry.AffixMin, entry.AffixMax)));
            affixes.Add(new WeaponAffix(stat, value));
        }

        return new WeaponInstance(weapon.Id, rarity, mainValue, affixes);
    }

    /// <summary>小数第2位で丸める(表示がきれいになる)。</summary>
    private static float RoundPercent(float value)
    {
        // Example: 0.0763 × 100 = 7.63, which rounds to 8 and divides back to 0.08.
        return Mathf.Round(value * 100f) / 100f;
    }
}
