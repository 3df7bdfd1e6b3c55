/*
 * Reads and writes per-unit deployment counts held in SaveManager.Data, and derives the squad
 * figures from them. Every derived method loops over config.BuildOwnedRoster() and reads counts
 * through GetCount, so locked units count as 0 and stored values are clamped to the per-type
 * limit. Until the save holds a squad, counts come from the config defaults, and the first
 * SetCount writes those defaults for every owned unit. GetBattleLimit and UsesSquad let battle
 * code cap spawns by the count only in a non-tutorial run.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// 出撃部隊の集計の窓口(再計算のルール)。
///
/// 部隊の状態の根っこは「配備数」(味方1種類ごとに出撃に何人入れるか。0以上の整数)、
/// それを読むだけの計算が「使用戦力の小計」(配備数 × 戦力コスト)。
///
/// 配備数はセーブ(SaveData)に持つ。入口は SetCount だけで、読むだけの計算である
/// 小計(使用戦力)・Describe は保持先を知らない(GetCount が SaveData から引く)。
/// 配備数を変えたあと SetCount が SaveManager.Save を呼んで保持する。
/// </summary>
public static class SquadService
{
    // ------------------------------------------------------------------
    // 部隊の状態の根っこ(配備数)と、保持(SaveData)
    //
    // 配備数の入口は SetCount だけ。GetUsed/GetCapacity/IsValid/Describe/
    // GetMembers は根っこ(保持されている数)を読むだけの計算である。
    // ------------------------------------------------------------------

    /// <summary>
    /// 配備数を読む。メタ成長で解放されていない味方は 0 を返す。
    ///
    /// 部隊がまだ保持されていない時(セーブが無い・初めて)は
    /// ForceConfig の Default Count を使う。どちらも1種類の上限に収める。
    /// </summary>
    public static int GetCount(ForceConfig config, UnitData unit)
    {
        if (config == null || unit == null || !MetaUpgradeService.IsUnlocked(unit))
        {
            return 0;
        }

        SaveData data = SaveManager.Data;
        int count = data.HasSquad
            ? data.GetSquadCount(unit.Id)
            : config.GetDefaultCount(unit);

        // Example: a saved 15 with a per-type limit of 12 reads as 12, and a negative saved value
        // reads as 0.
        return Mathf.Clamp(count, 0, config.GetMaxPerType(unit));
    }

    /// <summary>
    /// 配備数を書く。1種類の上限に収める。
    /// メタ成長で解放されていない味方に書くと落とす(保持には足さない)。
    /// 部隊がまだ保持されていない時は、先に全種類の既定の数を書いておく。
    /// </summary>
    public static void SetCount(ForceConfig config, UnitData unit, int count)
    {
        if (config == null || unit == null || !MetaUpgradeService.IsUnlocked(unit))
        {
            return;
        }

        SaveData data = SaveManager.Data;
        if (!data.HasSquad)
        {
            // Writes each owned unit's clamped default first, the same value GetCount showed
            // before any squad was saved, so the first edit to one unit does not leave the others
            // unwritten.
            foreach (UnitData unitWork in config.BuildOwnedRoster())
            {
                data.SetSquadCount(unitWork.Id, Mathf.Clamp(config.GetDefaultCount(unitWork), 0, config.GetMaxPerType(unitWork)));
            }
        }

        // メタ成長のレベルでその種類の最大配備数が決まる(GetMaxPerType)。
        data.SetSquadCount(unit.Id, Mathf.Clamp(count, 0, config.GetMaxPerType(unit)));
        // Every write that gets this far is saved at once. A null config or unit, or a locked
        // unit, returns before saving.
        SaveManager.Save();
    }

    /// <summary>
    /// 使用戦力: 全種類の配備数×戦力コストの合計。
    /// </summary>
    public static int GetUsed(ForceConfig config)
    {
        if (config == null)
        {
            return 0;
        }

        int used = 0;
        foreach (UnitData unit in config.BuildOwnedRoster())
        {
            // Example: costs 3 and 2 with counts 4 and 5 give 3×4 + 2×5 = 22.
            used += config.GetCost(unit) * GetCount(config, unit);
        }
        return used;
    }

    /// <summary>
    /// 部隊の上限。基本の上限に、設備の「部隊の上限」の効果(FacilityEffect.ForceCapacity)を足した値。
    /// </summary>
    public static int GetCapacity(ForceConfig config)
    {
        if (config == null)
        {
            return 0;
        }
        // Example: a base of 20 plus a facility bonus of 5 gives 25.
        return config.BaseCapacity + FacilityService.GetBonus(config.FacilityCatalog, FacilityEffect.ForceCapacity);
    }

    /// <summary>
    /// いま配備している数の合計(配備数を全部足した値。「味方N人」の N)。
    /// GetUsed(戦力コスト × 数の合計)とは別物。
    /// </summary>
    public static int GetTotalCount(ForceConfig config)
    {
        if (config == null)
        {
            return 0;
        }

        int total = 0;
        foreach (UnitData unit in config.BuildOwnedRoster())
        {
            total += GetCount(config, unit);
        }
        return total;
    }

    /// <summary>
    /// 空っぽでは出撃させない。戦力の使用量が部隊の上限を超えていても
    /// 出撃させない(「上限を超えた配置では出撃させず、画面に知らせる」)。
    /// </summary>
    public static bool IsValid(ForceConfig config)
    {
        // A null config is invalid, and an empty squad is rejected before used and capacity are
        // computed. Used exactly equal to capacity is still valid.
        return config != null && GetTotalCount(config) > 0 && GetUsed(config) <= GetCapacity(config);
    }

    /// <summary>
    /// この味方を一度に戦場に出せる数の上限。
    ///
    /// 一般モードでは、1種類の上限と配備数の低い方(配備数が 0 の味方はマップ上に出ない)。
    /// 部隊を使わない時(チュートリアル等。UsesSquad が false)は
    /// 配備数を見ず、1種類の上限をそのまま返す。
    /// </summary>
    public static int GetBattleLimit(UnitData unit, GameBalanceConfig balance)
    {
        // Without a balance config the per-type limit falls back to 12 and ForceConfig is null, so
        // UsesSquad is false and 12 is returned.
        int maxPerType = balance != null ? balance.GetMaxPerType(unit) : 12;

        ForceConfig config = balance != null ? balance.ForceConfig : null;
        if (!UsesSquad(config))
        {
            return maxPerType;
        }

        // Example: a limit of 12 with 7 deployed allows 7 at once, and a unit with 0 deployed
        // allows none.
        return Mathf.Min(maxPerType, GetCount(config, unit));
    }

    /// <summary>配備数を見てマップ側が出撃させる数を決めるか(レイド中で、チュートリアルでない時)。</summary>
    public static bool UsesSquad(ForceConfig config)
    {
        return config != null && RunState.IsActive && RunState.Config != null && !RunState.Config.IsTutorial;
    }

    /// <summary>
    /// デバッグ表示(誰が何人か、と使用戦力/上限)を 1 行で返す。
    /// </summary>
    public static string Describe(ForceConfig config)
    {
        if (config == null)
        {
            return "(ForceConfig なし)";
        }

        StringBuilder builder = new StringBuilder();
        foreach (UnitData unit in config.BuildOwnedRoster())
        {
            int count = GetCount(config, unit);
            // Units with 0 are skipped, and the separator goes only between listed entries; for
            // example, idA×3、idB×2, followed by the usage.
            if (count > 0)
            {
                if (builder.Length > 0)
                {
                    builder.Append("、");
                }
                builder.Append(unit.Id).Append('×').Append(count);
            }
        }
        // The usage suffix is always added, so an empty squad still shows used and capacity.
        builder.Append($"(使用 {GetUsed(config)} / {GetCapacity(config)})");
        return builder.ToString();
    }

    /// <summary>
    /// 部隊に入っている味方(1人以上)の一覧。
    /// </summary>
    public static List<UnitData> GetMembers(ForceConfig config)
    {
        List<UnitData> members = new List<UnitData>();
        if (config == null)
        {
            return members;
        }

        foreach (UnitData unit in config.BuildOwnedRoster())
        {
            if (GetCount(config, unit) > 0)
            {
                members.Add(unit);
            }
        }
        return members;
    }
}
