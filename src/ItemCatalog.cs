/*
 * Holds the serialized lists of upgrade parts and weapons plus a rarity table, and answers lookups
 * against them: weapons and parts by id, or parts by line and rarity. Each lookup is a linear scan
 * that skips null slots and returns the first match, so duplicate ids or duplicate line/rarity
 * pairs resolve to the earliest entry, and a miss returns null. The name and color helpers fall
 * back to the enum's ToString and to white when no rarity table is assigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ゲーム中に出ることがあるアイテムの種類を一覧するデータ(ScriptableObject。
/// Assets/Data/Items/ItemCatalog.asset)。
///
/// パーツも武器も、ここの id で引く。
/// </summary>
[CreateAssetMenu(menuName = "Defense/Item Catalog", fileName = "ItemCatalog")]
public class ItemCatalog : ScriptableObject
{
    [Tooltip("強化パーツの一覧(系統×レアリティ)")]
    [SerializeField] private UpgradePartData[] parts = Array.Empty<UpgradePartData>();

    [Tooltip("【I-3a】武器の一覧(AR・SMG の元の武器)")]
    [SerializeField] private WeaponData[] weapons = Array.Empty<WeaponData>();

    [Tooltip("【I-3c】武器を1本分解した時にもらえるパーツの数" +
             "(武器と同じレアリティ・主な効果と同じ系統。仮置き)")]
    [Min(1)]
    [SerializeField] private int dismantlePartAmount = 1;

    [SerializeField] private RarityTable rarityTable;

    public RarityTable RarityTable => rarityTable;

    public IReadOnlyList<UpgradePartData> Parts => parts;
    public IReadOnlyList<WeaponData> Weapons => weapons;

    /// <summary>
    /// Clamped again on read, so a serialized 0 or negative value still yields 1.
    /// </summary>
    public int DismantlePartAmount => Mathf.Max(1, dismantlePartAmount);

    // 武器 -----------------------------------------------------------

    public WeaponData FindWeapon(string id)
    {
        // A null or empty id returns null without scanning.
        if (string.IsNullOrEmpty(id) || weapons == null)
            return null;
        foreach (WeaponData weapon in weapons)
        {
            if (weapon != null && weapon.Id == id)
                return weapon;
        }
        return null;
    }

    public string GetWeaponDisplayName(WeaponInstance instance)
    {
        if (instance == null)
            return string.Empty;
        // A weapon id missing from the list still gets a name, because the raw WeaponId stands in
        // for the localized name.
        WeaponData data = FindWeapon(instance.WeaponId);
        string rarityName = rarityTable != null
            ? rarityTable.GetDisplayName(instance.Rarity)
            : instance.Rarity.ToString();
        string weaponName = data != null
            ? Loc.Get(data.NameKey)
            : instance.WeaponId;
        // Rarity name and weapon name are passed as the two arguments of the "item.weapon.name"
        // format key.
        return Loc.Get("item.weapon.name", rarityName, weaponName);
    }

    // パーツ ---------------------------------------------------------

    public UpgradePartData FindPart(string id)
    {
        if (string.IsNullOrEmpty(id) || parts == null)
            return null;
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] != null && parts[i].Id == id)
                return parts[i];
        }
        return null;
    }

    /// <summary>
    /// Matches on both line and rarity; if several entries share the pair, the earliest one wins.
    /// </summary>
    public UpgradePartData FindPart(UpgradeType line, ItemRarity rarity)
    {
        if (parts == null)
            return null;
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] != null && parts[i].Line == line && parts[i].Rarity == rarity)
                return parts[i];
        }
        return null;
    }

    public string GetDisplayName(UpgradePartData part)
    {
        if (part == null)
            return string.Empty;
        string rarityName = rarityTable != null
            ? rarityTable.GetDisplayName(part.Rarity)
            : part.Rarity.ToString();
        // Built the same way as weapon names, but the second argument is the localized line name.
        return Loc.Get("item.part.name", rarityName, Loc.Get(part.LineNameKey));
    }

    public string GetRarityName(ItemRarity rarity)
    {
        return rarityTable != null ? rarityTable.GetDisplayName(rarity) : rarity.ToString();
    }

    public Color GetRarityColor(ItemRarity rarity)
    {
        return rarityTable != null ? rarityTable.GetColor(rarity) : Color.white;
    }
}
