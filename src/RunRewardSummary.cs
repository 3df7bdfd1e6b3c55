/*
 * Holds a read-only snapshot of what a finished raid paid out and what was lost, built once when
 * the run settles.
 */
using System.Collections.Generic;

/// <summary>
/// レイド終了時に確定した報酬（リザルト画面で使用する）。
/// 後から追加した引数はすべて既定値が付いているので、古い呼び出し方もそのまま通る。
/// </summary>
public class RunRewardSummary
{
    public int Carried { get; }
    public int Secured { get; }
    public int CompletionBonus { get; }
    /// <summary>
    /// Lost is reported separately and never subtracted here; carried 28, secured 40 and bonus 50
    /// total 118.
    /// </summary>
    public int TotalGained => Carried + Secured + CompletionBonus;
    public int Lost { get; }
    /// <summary>
    /// Passed straight through; the settlement fills it from the retreat-battle enemy multiplier,
    /// which stays 1 unless a retreat battle set it.
    /// </summary>
    public float RetreatBattleMultiplier { get; }
    public bool IsVictory { get; }

    public IReadOnlyList<BossShardGain> ShardGains { get; }
    public int LostShards { get; }
    /// <summary>
    /// -1 by default, which is also what the settlement passes when no new difficulty opened.
    /// </summary>
    public int UnlockedDifficulty { get; }
    public IReadOnlyList<ItemGain> ItemGains { get; }
    public int LostParts { get; }
    public IReadOnlyList<ItemGain> SecuredParts { get; }
    public IReadOnlyList<WeaponInstance> WeaponGains { get; }
    public IReadOnlyList<WeaponInstance> SecuredWeapons { get; }
    public int LostWeapons { get; }

    public RunRewardSummary(
        int carried,
        int secured,
        int lost,
        float retreatBattleMultiplier,
        bool isVictory,
        IReadOnlyList<BossShardGain> shardGains = null,
        int lostShards = 0,
        int unlockedDifficulty = -1,
        IReadOnlyList<ItemGain> itemGains = null,
        int lostParts = 0,
        IReadOnlyList<ItemGain> securedParts = null,
        IReadOnlyList<WeaponInstance> weaponGains = null,
        IReadOnlyList<WeaponInstance> securedWeapons = null,
        int lostWeapons = 0,
        int completionBonus = 0)
    {
        CompletionBonus = completionBonus;
        // Null lists become empty arrays, so every list property can be iterated without a null
        // check.
        WeaponGains = weaponGains ?? new WeaponInstance[0];
        SecuredWeapons = securedWeapons ?? new WeaponInstance[0];
        LostWeapons = lostWeapons;
        ItemGains = itemGains ?? new ItemGain[0];
        LostParts = lostParts;
        SecuredParts = securedParts ?? new ItemGain[0];
        UnlockedDifficulty = unlockedDifficulty;
        ShardGains = shardGains ?? new BossShardGain[0];
        LostShards = lostShards;
        Carried = carried;
        Secured = secured;
        Lost = lost;
        RetreatBattleMultiplier = retreatBattleMultiplier;
        IsVictory = isVictory;
    }
}
