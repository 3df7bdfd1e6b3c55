/*
 * Keeps each unit's limit break stage in the save data and lets an unlocked boss rise one stage by
 * spending shards left over after its unlock cost and earlier breaks. TryBreak asks CanBreak
 * first, then raises the stage, saves and raises an event.
 */
using UnityEngine;

/// <summary>
/// 限界突破を管理する。
///
/// 限界突破は「余っているかけら」を消費して、そのボスだけを強くする
/// （スキルの効果・クールタイム・スキルの数）。
///
/// 余りかけらというのは「いま持っているかけら数から、そのボスの「解放に必要なかけら数」
/// を引き、さらに限界突破で使った分を引いたもの」だ。
/// </summary>
public static class LimitBreakService
{
    /// <summary>突破の段階。記録の無いユニットは 0。</summary>
    public static int GetBreakCount(string unitId)
    {
        var entry = SaveManager.Data.FindUpgrade(unitId);
        return entry != null ? entry.LimitBreakCount : 0;
    }

    /// <summary>使ってよい余りかけら。</summary>
    public static int GetSurplusShards(BossData boss, LimitBreakConfig config)
    {
        if (boss == null || config == null) return 0;

        int owned = SaveManager.Data.GetBossShards(boss.Id);
        // Spent shards come only from the stage count, so raising the stage is what uses up
        // shards; the owned total is never lowered.
        int spent = config.GetSpentShards(GetBreakCount(boss.Id));
        // Example: 30 owned, 20 required, 5 spent gives 5; the result is never below 0.
        return Mathf.Max(0, owned - boss.ShardsRequired - spent);
    }

    /// <summary>突破できるか。</summary>
    public static bool CanBreak(BossData boss, LimitBreakConfig config)
    {
        if (boss == null || config == null) return false;
        if (!SaveManager.Data.IsBossUnlocked(boss.Id)) return false;

        int current = GetBreakCount(boss.Id);
        if (current >= config.MaxBreaks) return false;
        // The cost is looked up with the stage before this break.
        if (GetSurplusShards(boss, config) < config.GetNextCost(current)) return false;
        return true;
    }

    public static bool TryBreak(BossData boss, LimitBreakConfig config)
    {
        if (!CanBreak(boss, config)) return false;

        var entry = SaveManager.Data.GetOrCreateUpgrade(boss.Id);
        entry.LimitBreakCount++;
        // The new stage is saved before the log and the event.
        SaveManager.Save();

        int now = entry.LimitBreakCount;
        Debug.Log($"[限界突破] {boss.Id} が {now} 段階になりました(スキルの効果 x{config.GetSkillPowerMultiplier(now):F2}、" +
                  $"クールタイム x{config.GetSkillCooldownMultiplier(now):F2}、数 +{config.GetSkillExtraCount(now)})");

        GameEvents.RaiseMetaPointsChanged(SaveManager.Data.MetaPoints);
        return true;
    }
}
