/*
 * Holds the current raid as static state: mission config, difficulty, wave progress, outcome, seed
 * and the multipliers derived from them. Begin fills it and resets the run pools and buffs, Clear
 * empties it, and the setters move progress forward during the run. RarityDepth and the enemy and
 * loot multipliers are computed on every read, so they follow the current plan, buffs and
 * difficulty without caching.
 */
using UnityEngine;

/// <summary>
/// 現在のレイドの状態。
/// </summary>
public static class RunState
{
    /// <summary>
    /// Used only when no raid config supplies a drop table; Clear keeps it, while ResetState also
    /// drops it.
    /// </summary>
    private static ItemCatalog outsideRaidCatalog;

    public static bool IsActive { get; private set; }
    public static RunConfig Config { get; private set; }

    /// <summary>
    /// このレイドの難易度(0〜<see cref="RunConfig.DifficultyCount"/>-1)。
    /// </summary>
    public static int Difficulty { get; private set; }

    /// <summary>現在の難易度の設定。</summary>
    private static RunDifficultyData DifficultyData =>
        Config != null ? Config.GetDifficulty(Difficulty) : null;

    /// <summary>
    /// Without difficulty data both factors fall back to 1, so they leave the products unchanged.
    /// </summary>
    private static float DifficultyEnemy => DifficultyData != null ? DifficultyData.EnemyMultiplier : 1f;
    private static float DifficultyLoot => DifficultyData != null ? DifficultyData.LootMultiplier : 1f;

    /// <summary>
    /// アイテムの深さ。どこで拾ったかではなく、どこまで来たか
    /// </summary>
    public static int RarityDepth =>
        PassedRetreatPoints + (DifficultyData != null ? DifficultyData.RarityDepthBonus : 0) + EventRarityBonus;

    /// <summary>
    /// レイドイベントでもらった、拾得物のレア度の上乗せ。
    /// </summary>
    public static int EventRarityBonus { get; private set; }

    /// <summary>
    /// 拾得物のレア度の上乗せを設定する。
    /// </summary>
    public static void SetEventRarityBonus(int bonus)
    {
        // Negative values become 0. The bonus adds straight into RarityDepth: 2 passed points, a
        // difficulty bonus of 1 and an event bonus of 1 give depth 4.
        EventRarityBonus = Mathf.Max(0, bonus);
    }

    /// <summary>
    /// 拾得物の表。
    /// </summary>
    public static ItemDropTable ItemDropTable => Config != null ? Config.ItemDropTable : null;

    /// <summary>
    /// 図鑑に並べる武器とパーツ。
    /// </summary>
    /// <remarks>
    /// レイドの外ではドロップ表が無いので、外から渡された図鑑を使う。
    /// </remarks>
    public static ItemCatalog ItemCatalog =>
        ItemDropTable != null ? ItemDropTable.Catalog : outsideRaidCatalog;

    public static void SetOutsideRaidCatalog(ItemCatalog catalog)
    {
        outsideRaidCatalog = catalog;
    }

    public static int CurrentWave { get; private set; }

    /// <summary>
    /// 通過した撤退ポイントの数。開始地点にいるとき 0、最初の撤退ポイントを通ると 1 になる。
    /// </summary>
    public static int PassedRetreatPoints { get; private set; }

    public static RunOutcome Outcome { get; private set; }

    /// <summary>
    /// このレイドを始めたウェーブ。
    /// </summary>
    public static int StartWave { get; private set; } = 1;

    public static bool IsRetreatBattle { get; private set; }

    /// <summary>
    /// このレイドの乱数シード。
    /// </summary>
    public static int Seed { get; private set; }

    /// <summary>いま挑んでいるウェーブの中身を決めた要綱。</summary>
    public static WavePlan CurrentPlan { get; private set; }

    public static void SetPlan(WavePlan plan)
    {
        CurrentPlan = plan;
    }
    /// <summary>
    /// 撤退戦で敵に掛かる倍率
    /// </summary>
    public static float ExtraEnemyMultiplier { get; private set; } = 1f;

    /// <summary>
    /// All factors multiply: retreat 1.5, difficulty 1.2, buffs 1 and plan 1 give 1.8.
    /// </summary>
    public static float ExtraEnemyHpMultiplier =>
        ExtraEnemyMultiplier * DifficultyEnemy * RunBuffs.EnemyStatMultiplier
        * (CurrentPlan != null ? CurrentPlan.HpMultiplier : 1f);

    public static float ExtraEnemyAttackMultiplier =>
        ExtraEnemyMultiplier * DifficultyEnemy * RunBuffs.EnemyStatMultiplier
        * (CurrentPlan != null ? CurrentPlan.AttackMultiplier : 1f);

    /// <summary>
    /// 物資（ウェーブクリア報酬）に掛かる倍率。
    /// </summary>
    public static float CurrentLootMultiplier =>
        (CurrentPlan != null ? CurrentPlan.LootMultiplier : 1f) * RunBuffs.LootMultiplier * DifficultyLoot;

    /// <summary>
    /// Runs when Unity registers subsystems, before the first scene loads, so static values from an
    /// earlier play session in the editor do not carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        Clear();
        outsideRaidCatalog = null;
    }
    
    public static void Begin(RunConfig config, bool isTest = false, int difficulty = 0, int startWave = 1)
    {
        Config = config;
        // Difficulty and start wave are clamped into the config's ranges. StartWave must be set
        // before PassedRetreatPoints, which is derived from it.
        Difficulty = config != null ? Mathf.Clamp(difficulty, 0, config.DifficultyCount - 1) : 0;
        IsActive = config != null;
        CurrentWave = 0;
        StartWave = config != null ? Mathf.Clamp(startWave, 1, config.MaxWaves) : 1;
        // 開始地点で飛ばしたウェーブの分だけ、撤退ポイントを通過済みにしておく。
        PassedRetreatPoints = RunStartWave.GetPassedRetreatPoints(config, StartWave);
        Outcome = RunOutcome.None;
        ResetRetreatBattle();
        RunLoot.Reset();
        RunBossShards.Reset();
        RunItems.Reset();
        RunBuffs.Reset();
        EventRarityBonus = 0;
        CurrentPlan = null;

        // 設定に固定シードがあればそれを使う
        if (IsActive)
        {
            // A FixedSeed of 0 means none. Random.Range with int bounds excludes the upper one, so
            // a rolled seed lies from 1 to int.MaxValue - 1 and is never 0.
            Seed = config.FixedSeed != 0 ? config.FixedSeed : Random.Range(1, int.MaxValue);
            Debug.Log($"[レイド] シード値 {Seed}" + (StartWave > 1 ? $"(ウェーブ{StartWave}から・通過済みの撤退ポイント {PassedRetreatPoints})" : ""));
            StageSelection.Select(config.BaseStage, isTest);
        }
    }

    /// <summary>
    /// レイドの状態をすべて消す。
    /// </summary>
    public static void Clear()
    {
        // Unlike Begin, this does not touch Seed or the outside catalog.
        IsActive = false;
        Config = null;
        Difficulty = 0;
        CurrentWave = 0;
        StartWave = 1;
        PassedRetreatPoints = 0;
        Outcome = RunOutcome.None;
        ResetRetreatBattle();
        RunLoot.Reset();
        RunBossShards.Reset();
        RunItems.Reset();
        RunBuffs.Reset();
        EventRarityBonus = 0;
    }

    public static void SetWave(int waveNumber)
    {
        CurrentWave = waveNumber;
    }

    public static void MarkRetreatPointPassed()
    {
        PassedRetreatPoints++;
    }

    /// <summary>
    /// 撤退戦を始める。
    /// </summary>
    public static void BeginRetreatBattle(float multiplier)
    {
        // Stays on until Begin or Clear resets it; nothing here ends a retreat battle earlier.
        IsRetreatBattle = true;
        ExtraEnemyMultiplier = multiplier;
    }

    private static void ResetRetreatBattle()
    {
        // Clearing the plan here means every reset also drops the wave plan.
        CurrentPlan = null;
        IsRetreatBattle = false;
        ExtraEnemyMultiplier = 1f;
    }

    /// <summary>
    /// レイドの結果は一度だけ記録する。何度呼ばれても、
    /// 一度目の結果を上書きしない。
    /// </summary>
    public static void SetOutcome(RunOutcome outcome)
    {
        // Begin and Clear put the outcome back to None, so the first outcome of each raid wins.
        if (Outcome != RunOutcome.None)
        {
            return;
        }

        Outcome = outcome;
    }
}
