/*
 * Turns owned weapons into upgrade parts in save data. TryGetResultPart finds the weapon's kind in
 * the catalog, then the part that matches the kind's main stat and the weapon's rarity. Both the
 * single and the bulk path need it to succeed. Each dismantle removes the weapon by uid, adds
 * catalog.DismantlePartAmount of that part, saves, and raises the inventory-changed event.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>武器を分解して、その武器に割り当てられた強化素材にする。</summary>
/// <remarks>
/// 武器を1つ消し、主な効果と同じ種類・レア度の強化素材にする。
/// 付けていた武器を分解したときは、そのユニットに装備が変わったことを知らせる。
/// </remarks>
public static class WeaponDismantleService
{
    /// <summary>分解で手に入る素材。見つからなければ false。</summary>
    /// <remarks>
    /// 1つずつの分解と一括分解で同じものを使う。
    /// </remarks>
    /// <param name="weapon">分解する武器。</param>
    /// <param name="catalog">品の表。</param>
    /// <param name="part">手に入る素材。</param>
    public static bool TryGetResultPart(WeaponInstance weapon, ItemCatalog catalog, out UpgradePartData part)
    {
        // The out value is set first, so it is null on every false return.
        part = null;
        if (weapon == null || catalog == null)
        {
            return false;
        }

        WeaponData data = catalog.FindWeapon(weapon.WeaponId);
        if (data == null)
        {
            return false;
        }

        // The part is keyed by main stat and rarity. For example, an attack-stat weapon yields the
        // attack part of that same rarity.
        part = catalog.FindPart(data.MainStat, weapon.Rarity);
        return part != null;
    }

    /// <summary>一括分解の対象。装備していない武器のうち、素材にできるもの。</summary>
    /// <param name="catalog">品の表。</param>
    public static List<WeaponInstance> FindBulkTargets(ItemCatalog catalog)
    {
        List<WeaponInstance> targets = new List<WeaponInstance>();

        foreach (WeaponInstance weapon in SaveManager.Data.Weapons)
        {
            // Equipped weapons are skipped, so the bulk path never dismantles a weapon that a unit
            // is wearing.
            if (weapon == null || WeaponEquipService.FindEquippedUnitId(weapon) != null)
            {
                continue;
            }

            // Weapons with no matching part are skipped as well and stay in the inventory.
            if (TryGetResultPart(weapon, catalog, out _))
            {
                targets.Add(weapon);
            }
        }

        return targets;
    }

    /// <summary>一括分解。渡せば、手に入れた素材の数を入れて返す。</summary>
    public static int DismantleAllUnequipped(ItemCatalog catalog, Dictionary<UpgradePartData, int> gained)
    {
        // Targets are collected into a separate list first. The loop below can then remove weapons
        // from save data without iterating the collection it changes.
        List<WeaponInstance> targets = FindBulkTargets(catalog);
        if (targets.Count == 0)
        {
            // With nothing to do, the method returns without saving or raising events.
            return 0;
        }

        SaveData data = SaveManager.Data;
        int dismantled = 0;
        foreach (WeaponInstance weapon in targets)
        {
            if (!TryGetResultPart(weapon, catalog, out UpgradePartData part))
            {
                continue;
            }

            data.RemoveWeapon(weapon.Uid);
            int amount = catalog.DismantlePartAmount;
            data.AddItem(part.Id, amount);
            // null なら数えない
            if (gained != null)
            {
                // TryGetValue leaves the count at 0 for a new key. For example, two weapons that
                // yield the same part with an amount of 1 total 2.
                gained.TryGetValue(part, out int so);
                gained[part] = so + amount;
            }
            dismantled++;
        }

        // The whole batch gets one save and one event. No equip-changed event is raised because
        // the targets were unequipped.
        SaveManager.Save();
        Debug.Log($"[一括分解] 装備していない武器を {dismantled}本 分解しました");
        GameEvents.RaiseInventoryChanged();
        return dismantled;
    }

    /// <summary>分解して、素材を持つ。</summary>
    /// <param name="weapon">分解する武器。</param>
    /// <param name="catalog">品の表。</param>
    /// <param name="part">どの素材を手に入れたか。</param>
    /// <param name="amount">手に入れた数。</param>
    public static bool TryDismantle(WeaponInstance weapon, ItemCatalog catalog, out UpgradePartData part, out int amount)
    {
        amount = 0;
        // The weapon must still exist in save data under its uid. A stale reference fails here and
        // nothing changes.
        if (!TryGetResultPart(weapon, catalog, out part) || SaveManager.Data.FindWeapon(weapon.Uid) == null)
        {
            return false;
        }

        // 消すと装備の記録から辿れなくなるので、消す前に聞く
        string equippedUnit = WeaponEquipService.FindEquippedUnitId(weapon);

        SaveData data = SaveManager.Data;
        data.RemoveWeapon(weapon.Uid);
        amount = catalog.DismantlePartAmount;
        // count is the total held after the add. It is used only in the log line.
        int count = data.AddItem(part.Id, amount);

        SaveManager.Save();
        Debug.Log($"[分解] {weapon.ToLogString()} → {part.Id} +{amount}(持っている数 {count})" + (equippedUnit != null ? $"。{equippedUnit} の装備から外しました" : string.Empty));
        GameEvents.RaiseInventoryChanged();
        // Only a weapon that was equipped notifies its former unit. This comes after the inventory
        // event.
        if (equippedUnit != null)
        {
            GameEvents.RaiseWeaponEquipChanged(equippedUnit);
        }

        return true;
    }
}
