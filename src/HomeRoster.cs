/*
 * Builds the list of units: base units first, in their given order, then the catalog's bosses. It
 * skips nulls and any unit already added, and skips a null source altogether. BuildUnlocked takes
 * that same list and removes every unit that MetaUpgradeService reports as not unlocked.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ホームとラボが、口上を出す相手に使う顔ぶれ。
/// 基本隊員とボスを、重ならないように並べる。
/// </summary>
public static class HomeRoster
{
    /// <summary>全員。基本隊員に続けて、カタログのボスを並べる。</summary>
    public static List<UnitData> BuildAll(IEnumerable<UnitData> baseUnits, StageCatalog catalog)
    {
        var roster = new List<UnitData>();
        if (baseUnits != null)
        {
            foreach (var unit in baseUnits)
            {
                // Contains scans the list, so a unit in both sources stays once at its first
                // position.
                if (unit != null && !roster.Contains(unit))
                {
                    roster.Add(unit);
                }
            }
        }
        if (catalog != null)
        {
            foreach (var boss in catalog.GetAllBosses())
            {
                if (boss != null && !roster.Contains(boss))
                {
                    roster.Add(boss);
                }
            }
        }
        return roster;
    }

    /// <summary>解禁済みの全員。</summary>
    public static List<UnitData> BuildUnlocked(IEnumerable<UnitData> baseUnits, StageCatalog catalog)
    {
        var roster = BuildAll(baseUnits, catalog);
        roster.RemoveAll(unit => !MetaUpgradeService.IsUnlocked(unit));
        return roster;
    }
}
