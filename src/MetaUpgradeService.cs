/*
 * Reads and writes each unit's three upgrade levels in the save data and performs purchases.
 * TryUpgrade checks the cap, parts and points, spends them, raises the level, saves, and raises
 * the points-changed event. CanUpgradeNow runs the same checks without spending anything, and also
 * requires the unit to be unlocked. ReturnLevelsOverCap lowers stored levels above the current cap
 * and refunds what those levels cost.
 */
using UnityEngine;

/// <summary>
/// ユニットの強化(攻撃・攻撃速度・射程)の段階を読み書きし、ポイントとパーツを払って段階を上げる。
/// 上限を超えていた段階は上限に戻し、その分のポイントを返す。
/// </summary>
public static class MetaUpgradeService
{
    public static int GetLevel(string unitId, UpgradeType type)
    {
        // A unit with no stored entry reads as level 0 for every type.
        UnitUpgradeEntry entry = SaveManager.Data.FindUpgrade(unitId);
        if (entry != null)
        {
            return GetLevel(entry, type);
        }
        return 0;
    }

    public static int GetLevel(UnitUpgradeEntry entry, UpgradeType type)
    {
        switch (type)
        {
            case UpgradeType.Attack:
                return entry.AttackLevel;
            case UpgradeType.AttackSpeed:
                return entry.AttackSpeedLevel;
            // Any type other than Attack and AttackSpeed maps to RangeLevel; SetLevel uses the
            // same mapping.
            default:
                return entry.RangeLevel;
        }
    }

    /// <summary>ポイント(と必要ならパーツ)を払って 1 段階上げる。上げられなければ false</summary>
    public static bool TryUpgrade(string unitId, UpgradeType type, MetaUpgradeData data)
    {
        if (data == null || string.IsNullOrEmpty(unitId))
        {
            return false;
        }
        SaveData save = SaveManager.Data;
        UnitUpgradeEntry entry = save.GetOrCreateUpgrade(unitId);
        int level = GetLevel(entry, type);
        if (level >= data.GetMaxLevel(unitId))
        {
            return false;
        }
        int cost = data.GetCost(level);
        // The part requirement is based on the level stored now, so the part returned is the one
        // needed to reach level + 1.
        bool needsPart = TryGetRequiredPart(unitId, type, data, out UpgradePartData part, out int partCount);
        // Parts are checked before points are spent, so a part shortage returns false without
        // taking any points.
        if (needsPart && save.GetItemCount(part.Id) < partCount)
        {
            return false;
        }
        if (!save.TrySpendMetaPoints(cost))
        {
            return false;
        }
        if (needsPart)
        {
            save.TrySpendItem(part.Id, partCount);
        }
        // The save is written only after the level is set, and the event carries the new balance
        // so displays can redraw.
        SetLevel(entry, type, level + 1);
        SaveManager.Save();
        string partText = needsPart ? $"、{part.Id} -{partCount}(残り {save.GetItemCount(part.Id)})" : "";
        Debug.Log($"[強化] {unitId} の {type} を Lv{level + 1} にしました(-{cost}pt、残り {save.MetaPoints}pt{partText})");
        GameEvents.RaiseMetaPointsChanged(save.MetaPoints);
        return true;
    }

    /// <summary>今すぐ 1 段階上げられるか(解放済み・上限未満・ポイントとパーツが足りる)</summary>
    public static bool CanUpgradeNow(UnitData unit, UpgradeType type, MetaUpgradeData data)
    {
        if (data == null || unit == null || string.IsNullOrEmpty(unit.Id) || !IsUnlocked(unit))
        {
            return false;
        }
        SaveData save = SaveManager.Data;
        int level = GetLevel(unit.Id, type);
        if (level >= data.GetMaxLevel(unit.Id) || save.MetaPoints < data.GetCost(level))
        {
            return false;
        }
        // True when no part is needed, or when the stored count covers the required count.
        return !TryGetRequiredPart(unit.Id, type, data, out UpgradePartData part, out int partCount)
            || save.GetItemCount(part.Id) >= partCount;
    }

    /// <summary>次の段階へ上げるのにパーツが要るなら、そのパーツと数を返す</summary>
    public static bool TryGetRequiredPart(string unitId, UpgradeType type, MetaUpgradeData data, out UpgradePartData part, out int count)
    {
        part = null;
        count = 0;
        if (data == null || data.PartRequirements == null || string.IsNullOrEmpty(unitId))
        {
            return false;
        }
        int level = GetLevel(unitId, type);
        int maxLevel = data.GetMaxLevel(unitId);
        if (level >= maxLevel)
        {
            return false;
        }
        // The table gets the target level (level + 1) together with the cap.
        return data.PartRequirements.TryGetRequirement(type, level + 1, maxLevel, out part, out count);
    }

    /// <summary>ボスは解放済みの時だけ強化できる。ボス以外はいつでも強化できる</summary>
    public static bool IsUnlocked(UnitData unit)
    {
        if (unit == null)
        {
            return false;
        }
        // Only BossData units depend on the unlock record; any other unit type is always
        // upgradable.
        return !(unit is BossData) || SaveManager.Data.IsBossUnlocked(unit.Id);
    }

    /// <summary>上限を超えている段階を上限に戻し、超えていた分の費用をポイントで返す</summary>
    public static void ReturnLevelsOverCap(MetaUpgradeData data)
    {
        // A cap of 0 or less returns early, so a missing balance config does not strip every
        // stored level.
        if (data == null || data.MaxLevel <= 0)
        {
            return;
        }
        SaveData save = SaveManager.Data;
        int maxLevel = data.MaxLevel;
        int totalRefund = 0;
        foreach (UnitUpgradeEntry entry in save.UnitUpgrades)
        {
            foreach (UpgradeType type in new[] { UpgradeType.Attack, UpgradeType.AttackSpeed, UpgradeType.Range })
            {
                int level = GetLevel(entry, type);
                if (level > maxLevel)
                {
                    int refund = 0;
                    // The refund sums the cost of each removed step. Example: cap 10, stored level
                    // 12, an empty table and 100 per level give GetCost(10) + GetCost(11) = 1100 +
                    // 1200 = 2300.
                    for (int i = maxLevel; i < level; i++)
                    {
                        refund += data.GetCost(i);
                    }
                    SetLevel(entry, type, maxLevel);
                    totalRefund += refund;
                    Debug.Log($"[強化] {entry.UnitId} の {type} を Lv{level} から上限の Lv{maxLevel} に戻しました(+{refund}pt を返します)");
                }
            }
        }
        // Nothing is saved or announced when no level was over the cap.
        if (totalRefund <= 0)
        {
            return;
        }
        save.AddMetaPoints(totalRefund);
        SaveManager.Save();
        Debug.Log($"[強化] 上限を超えていた強化の分として、合計 {totalRefund}pt を返しました(残り {save.MetaPoints}pt)");
        GameEvents.RaiseMetaPointsChanged(save.MetaPoints);
    }

    private static void SetLevel(UnitUpgradeEntry entry, UpgradeType type, int level)
    {
        switch (type)
        {
            case UpgradeType.Attack:
                entry.AttackLevel = level;
                return;
            case UpgradeType.AttackSpeed:
                entry.AttackSpeedLevel = level;
                return;
            default:
                entry.RangeLevel = level;
                return;
        }
    }
}
