/*
 * Turns an ability's saved upgrade level into an AbilityStats object, and spends meta points and
 * parts to raise that level. GetStats keeps one cached AbilityStats per ability and rebuilds it
 * when the saved level no longer matches, while the two-argument overload always builds a new one.
 * CanUpgrade checks max level, points and the part for the next level; TryUpgrade repeats those
 * checks, spends, writes the new level, saves and then raises change events. The cache is cleared
 * at subsystem registration so entries do not survive between play sessions when statics are not
 * reset by a domain reload.
 */
using System.Collections.Generic;
using UnityEngine;

// アビリティの強化状況(セーブ)を、実際の性能に直して渡す窓口。
// 攻撃する側はこれを通して値を引く
//
// セーブに無いアビリティ(以前のセーブを読んだとき)は Lv1 として扱い、
// 無かったものにはしない(持ち物で手に入れたものが消えると困る)
public static class AbilityLevelService
{
    /// <summary>
    /// Keyed by AbilityData reference; an entry is replaced when its Level differs from the saved
    /// one.
    /// </summary>
    private static readonly Dictionary<AbilityData, AbilityStats> cache = new Dictionary<AbilityData, AbilityStats>();

    // 今の強化段階
    public static int GetLevel(AbilityData ability)
    {
        // A null ability reads as level 1; otherwise the level comes from the save by Id.
        return ability != null ? SaveManager.Data.GetAbilityLevel(ability.Id) : 1;
    }

    // 今の強化段階の性能
    public static AbilityStats GetStats(AbilityData ability)
    {
        if (ability == null)
        {
            return null;
        }

        int level = GetLevel(ability);

        // 毎フレーム引かれるので、段階が変わったときだけ作り直す
        if (cache.TryGetValue(ability, out AbilityStats cached) && cached.Level == level)
        {
            return cached;
        }

        var stats = new AbilityStats(ability, level);
        cache[ability] = stats;
        return stats;
    }

    // 指定した段階での性能(強化画面の比較用。今の段階の値には使わない)
    public static AbilityStats GetStats(AbilityData ability, int level)
    {
        // Builds a fresh object that never goes into the cache, so previewing other levels cannot
        // evict the current one.
        return ability != null ? new AbilityStats(ability, level) : null;
    }

    // これ以上は上げられないか(最大段階だと上がるところが決められないので止める)
    public static bool IsMaxLevel(AbilityData ability, AbilityUpgradeTable table)
    {
        // A null table counts as max level, so nothing can be upgraded without a table.
        return table == null || GetLevel(ability) >= table.MaxLevel;
    }

    // 次の段階に上げるのに要るパーツ
    public static bool TryGetRequiredPart(AbilityData ability, AbilityUpgradeTable table, out UpgradePartData part, out int count)
    {
        part = null;
        count = 0;

        if (ability == null || table == null || table.Catalog == null || ability.Upgrade == null
            || IsMaxLevel(ability, table))
        {
            return false;
        }

        // The requirement is looked up for the target level, e.g. an ability at Lv2 asks for the
        // row for Lv3.
        AbilityPartRequirement req = table.FindRequirement(GetLevel(ability) + 1);
        if (req == null)
        {
            return false;
        }

        part = table.Catalog.FindPart(ability.Upgrade.PartLine, req.Rarity);
        count = req.Count;
        // Also false when the catalog has no part for this line and rarity, even though a
        // requirement exists.
        return part != null;
    }

    // 今、上げられるか(お金が足りるか、パーツが足りるか)
    public static bool CanUpgrade(AbilityData ability, AbilityUpgradeTable table)
    {
        if (ability == null || IsMaxLevel(ability, table))
        {
            return false;
        }

        SaveData save = SaveManager.Data;
        // The cost is read for the current level; table is non-null here because IsMaxLevel
        // returned false.
        if (save.MetaPoints < table.GetCost(GetLevel(ability)))
        {
            return false;
        }

        // When no part is required the points alone are enough; when one is, part is non-null and
        // the held count must reach count.
        return !TryGetRequiredPart(ability, table, out UpgradePartData part, out int count)
            || save.GetItemCount(part.Id) >= count;
    }

    // 上げる。足りないものがあれば何もしない
    public static bool TryUpgrade(AbilityData ability, AbilityUpgradeTable table)
    {
        if (!CanUpgrade(ability, table))
        {
            return false;
        }

        SaveData save = SaveManager.Data;
        int level = GetLevel(ability);
        int cost = table.GetCost(level);

        // 消費の成否は上の CanUpgrade で確かめてある。結果で分岐しない
        bool needsPart = TryGetRequiredPart(ability, table, out UpgradePartData part, out int partCount);
        // Spending, the new level and the save all happen before the events below, so listeners
        // read the updated values.
        _ = save.TrySpendMetaPoints(cost);
        if (needsPart)
        {
            _ = save.TrySpendItem(part.Id, partCount);
        }

        save.SetAbilityLevel(ability.Id, level + 1);
        SaveManager.Save();

        string partText = needsPart ? $"、{part.Id} -{partCount}(残り {save.GetItemCount(part.Id)})" : "";
        Debug.Log($"[アビリティ強化] {ability.Id} を Lv{level + 1} にしました(-{cost}pt、残り {save.MetaPoints}pt{partText})");

        GameEvents.RaiseMetaPointsChanged(save.MetaPoints);
        if (needsPart)
        {
            GameEvents.RaiseInventoryChanged();
        }
        GameEvents.RaiseAbilityUpgraded(ability);
        return true;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        cache.Clear();
    }
}
