/*
 * A saved weapon someone owns: a unique uid, its kind id, its rarity, a main value as a fraction,
 * and extra affixes. Which unit wears it is kept separately in the equip entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>所持している武器の1件。uidで1つだけ見分ける。</summary>
/// <remarks>
/// 装備しているユニットは持たない(取りつけは WeaponEquipEntry の一覧で持つ)。
/// </remarks>
[Serializable]
public class WeaponInstance
{
    [SerializeField] private string uid;

    [SerializeField] private string weaponId;

    [SerializeField] private ItemRarity rarity;

    [SerializeField] private float mainValue;

    [SerializeField] private List<WeaponAffix> affixes = new List<WeaponAffix>();

    public string Uid => uid;

    public string WeaponId => weaponId;

    public ItemRarity Rarity => rarity;

    public float MainValue => mainValue;

    public IReadOnlyList<WeaponAffix> Affixes => affixes;

    public WeaponInstance(string weaponId, ItemRarity rarity, float mainValue, List<WeaponAffix> affixes)
    {
        // The "N" format gives 32 hex digits with no hyphens. Each constructed instance gets a
        // fresh uid.
        uid = Guid.NewGuid().ToString("N");
        this.weaponId = weaponId;
        this.rarity = rarity;
        this.mainValue = mainValue;
        // A null affix list is replaced with an empty one, so code that loops over Affixes never
        // meets null from this constructor.
        this.affixes = affixes ?? new List<WeaponAffix>();
    }

    public string ToLogString()
    {
        // Fractions are printed as whole percents. For example, a mainValue of 0.15 prints as
        // "15%".
        List<string> parts = new List<string> { $"{weaponId} {rarity} 主+{mainValue * 100f:F0}%" };
        foreach (WeaponAffix affix in affixes)
        {
            if (affix != null)
            {
                parts.Add($"{affix.Stat}+{affix.Value * 100f:F0}%");
            }
        }

        return string.Join(" / ", parts);
    }
}
