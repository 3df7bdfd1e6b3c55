/*
 * Decides each wave's content in two stages. Plan settles the boss, modifier, enemy budget and
 * stat, loot and funds multipliers; Build then draws enemy counts against that budget and packages
 * them into a runtime WaveData. Every random draw comes from a fresh generator seeded by run seed,
 * a number and a per-purpose salt. Plan can therefore be called repeatedly, for example by the
 * forecast HUD, without shifting later results. Boss waves sit at jittered multiples of the boss
 * interval, and Discard destroys a built wave that goes unused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 1 ウェーブの敵構成を予算から組み立てる。
/// ウェーブ n に出る敵は序盤と終盤で違う、という挙動の正体。
///
/// 結果は seed とウェーブ番号だけから決まる。
/// 乱数は毎回 (seed, ウェーブ番号, 用途の種) から作り直し、
/// 敵の「生成時刻」は作らない。作るのは何体ずつ出るかだけ。
/// </summary>
public static class WaveGenerator
{
    // 乱数の性格が違う箇所を別々の種で切る定数。値そのものに意味はない
    private const int SaltBossWave = 1;
    /// <summary>
    /// Separate salts keep the boss, modifier and enemy rolls independent, so one pool's contents
    /// do not change the others' outcomes.
    /// </summary>
    private const int SaltBossPick = 2;
    private const int SaltModifier = 3;
    private const int SaltEnemies  = 4;

    /// <summary>ウェーブの「何が出る」を確定する(ボス・モディファイアの抽選と予算・倍率まで。顔ぶれは引かない)。
    /// 次の戦いの予告パネル(WaveForecastHud)も同じ値を読む</summary>
    public static WavePlan Plan(RunConfig config, int seed, int waveNumber)
    {
        EnemyPoolData pool = config.EnemyPool;

        // A boss forced by TrialMode wins; only without one does the seeded boss-wave check and
        // boss draw run.
        BossData boss = TrialMode.GetForcedBoss(config, waveNumber);   // 決め打ちのボスがなければ従来の抽選
        if (boss == null && IsBossWave(config, seed, waveNumber))
            boss = PickBoss(pool, waveNumber, CreateRandom(seed, waveNumber, SaltBossPick));

        WaveModifierData modifier = PickModifier(pool, waveNumber, CreateRandom(seed, waveNumber, SaltModifier));

        // Wave 1 has index 0. For example, BaseBudget 100 with growth 0.1 gives 150 at wave 6; a
        // CountMultiplier of 1.2 makes it 180, and a BossWaveEscortRate of 0.5 would cut that to
        // 90.
        float waveIndex = Mathf.Max(0f, waveNumber - 1);
        float budget = config.BaseBudget * (1f + config.BudgetGrowthPerWave * waveIndex);
        if (modifier != null) budget *= modifier.CountMultiplier;
        if (boss != null) budget *= config.BossWaveEscortRate;

        float hpMultiplier     = (1f + config.StatGrowthPerWave * waveIndex) * config.GetTierHpMultiplier(waveNumber) * (modifier != null ? modifier.HpMultiplier : 1f);
        // Attack grows at half the HP rate. With StatGrowthPerWave 0.1 at wave 11, HP scales by
        // 2.0 and attack by 1.5 before the tier and modifier factors.
        float attackMultiplier = (1f + config.StatGrowthPerWave * 0.5f * waveIndex) * config.GetTierAttackMultiplier(waveNumber) * (modifier != null ? modifier.AttackMultiplier : 1f);
        float lootMultiplier  = modifier != null ? modifier.LootMultiplier  : 1f;
        float fundsMultiplier = modifier != null ? modifier.FundsMultiplier : 1f;
        float maxEnemiesMultiplier = 1f;

        // The flag after the wave number is false here and true in PlanRetreatBattle.
        return new WavePlan(waveNumber, false, modifier, boss,
            budget, hpMultiplier, attackMultiplier, lootMultiplier, fundsMultiplier, maxEnemiesMultiplier);
    }

    /// <summary>引き返し戦の計画 — ボスもモディファイアも引かない</summary>
    public static WavePlan PlanRetreatBattle(RunConfig config, int waveNumber)
    {
        // Uses the same growth formulas as Plan but draws no boss or modifier and does not use the
        // seed.
        float waveIndex = Mathf.Max(0f, waveNumber - 1);
        float budget = config.BaseBudget * (1f + config.BudgetGrowthPerWave * waveIndex);
        float hpMultiplier     = (1f + config.StatGrowthPerWave * waveIndex) * config.GetTierHpMultiplier(waveNumber);
        float attackMultiplier = (1f + config.StatGrowthPerWave * 0.5f * waveIndex) * config.GetTierAttackMultiplier(waveNumber);
        return new WavePlan(waveNumber, true, null, null, budget, hpMultiplier, attackMultiplier, 1f, 1f, 1f);
    }

    /// <summary>顔ぶれを引いて 1 ウェーブ作る。seed と plan が決まれば結果も決まる。</summary>
    public static WaveData Build(RunConfig config, int seed, WavePlan plan, int firstWave = 1)
    {
        EnemyPoolData pool = config.EnemyPool;
        System.Random random = CreateRandom(seed, plan.WaveNumber, SaltEnemies);

        // その波に出られる敵(FirstWave を満たすもの)で組み立てる → たまたま空なら、
        // 全員で作る形へ落とす(波の取りこぼしを起こさないため)
        List<EnemyPoolData.EnemyEntry> eligible = new List<EnemyPoolData.EnemyEntry>();
        foreach (EnemyPoolData.EnemyEntry entry in pool.Enemies)
        {
            // Null entries, entries without an enemy, and entries with non-positive weight are
            // excluded here, as are enemies whose FirstWave is later than this wave.
            if (entry == null || entry.Enemy == null || entry.Weight <= 0f) continue;
            if (entry.FirstWave > plan.WaveNumber) continue;
            eligible.Add(entry);
        }
        // The fallback admits every entry with an enemy, ignoring weight and FirstWave.
        if (eligible.Count == 0)
        {
            foreach (EnemyPoolData.EnemyEntry entry in pool.Enemies)
                if (entry != null && entry.Enemy != null) eligible.Add(entry);
        }

        float[] weights = new float[eligible.Count];
        for (int i = 0; i < eligible.Count; i++)
        {
            // モディファイアで「出やすい敵」を指定したとき専用に倍率を掛ける
            float favored = plan.Modifier != null ? plan.Modifier.GetWeightMultiplier(eligible[i].Enemy) : 1f;
            // The 0.0001 floor keeps zero-weight fallback entries drawable.
            weights[i] = Mathf.Max(0.0001f, eligible[i].Weight) * favored;
        }

        // 敵の抽選 → 編成。天井に達するか残り予算で買える敵がいなくなったら終わる
        int[] counts = new int[eligible.Count];
        int spawned = 0;
        float remaining = plan.Budget;
        // At least one enemy is allowed. For example, MaxEnemiesPerWave 12 times the multiplier 1
        // gives a cap of 12.
        int maxEnemies = Mathf.Max(1, Mathf.RoundToInt(config.MaxEnemiesPerWave * plan.MaxEnemiesMultiplier));

        // Ends at the cap, or when PickEnemyIndex returns -1 because nothing fits the remaining
        // budget.
        while (spawned < maxEnemies && eligible.Count > 0)
        {
            int index = PickEnemyIndex(eligible, weights, remaining, random);
            if (index < 0) break;

            counts[index]++;
            spawned++;
            remaining -= eligible[index].Cost;
        }

        // ごく少ない予算で 1 体も買えなかったとき、戦わせない選択肢は取らない
        if (spawned == 0 && eligible.Count > 0)
        {
            int cheapestIndex = 0;
            for (int i = 1; i < eligible.Count; i++)
                if (eligible[i].Cost < eligible[cheapestIndex].Cost) cheapestIndex = i;
            counts[cheapestIndex] = 1;
        }

        var groups = new List<EnemyGroup>();
        for (int i = 0; i < eligible.Count; i++)
            if (counts[i] > 0) groups.Add(new EnemyGroup(eligible[i].Enemy, counts[i], eligible[i].SpawnInterval));

        float waveIndex = Mathf.Max(0f, plan.WaveNumber - 1);
        // For example, BaseClearFunds 50 plus 10 per wave at wave 4 is 80, and a FundsMultiplier
        // of 1.5 gives 120.
        int clearFunds = Mathf.RoundToInt((config.BaseClearFunds + config.ClearFundsPerWave * waveIndex) * plan.FundsMultiplier);

        SpawnRandomness spawnRandomness = config.SpawnRandomnessTemplate != null
            ? config.SpawnRandomnessTemplate.SpawnRandomness
            : new SpawnRandomness();

        // 最初に見る波は準備期間を置かない
        bool allowPrepare = plan.WaveNumber > Mathf.Max(1, firstWave);
        return WaveData.CreateRuntime(groups.ToArray(), spawnRandomness, plan.Boss, clearFunds, allowPrepare, config.PrepareDuration);
    }

    /// <summary>この波数にボスが出るか（等間隔 + ジッター）</summary>
    public static bool IsBossWave(RunConfig config, int seed, int waveNumber)
    {
        if (TrialMode.GetForcedBoss(config, waveNumber) != null) return true;   // 決め打ちのボスの波
        if (TrialMode.IsLimitedRun(config)) return false;   // 限られた遠征ではボスの波はすべて決まり済み

        // Integer division sets the slot count. For example, MaxWaves 20 with BossInterval 5 gives
        // 4 slots.
        int bossCount = config.MaxWaves / config.BossInterval;
        for (int slot = 1; slot <= bossCount; slot++)
        {
            if (GetBossWave(config, seed, slot) == waveNumber) return true;
        }
        return false;
    }

    /// <summary>種(seed)が決めたボスの出現波（外から引ける）</summary>
    public static int GetBossWave(RunConfig config, int seed, int slot)
    {
        // Slot 2 with interval 5 is based at wave 10. A jitter of 2 picks from 8 to 12, and the
        // result is clamped between 2 and MaxWaves.
        int baseNumber = slot * config.BossInterval;
        // Seeded by slot, not wave number, so each slot's jittered wave is fixed per seed.
        System.Random random = CreateRandom(seed, slot, SaltBossWave);
        int jitter = config.BossWaveJitter > 0
            ? random.Next(-config.BossWaveJitter, config.BossWaveJitter + 1)
            : 0;
        return Mathf.Clamp(baseNumber + jitter, 2, config.MaxWaves);
    }

    private static BossData PickBoss(EnemyPoolData pool, int waveNumber, System.Random random)
    {
        // Two-pass weighted draw. First sum the eligible weights, then subtract them in the same
        // order until the roll reaches zero. If no weight is positive, there is no boss.
        float totalWeight = 0f;
        foreach (EnemyPoolData.BossEntry entry in pool.Bosses)
        {
            if (entry == null || entry.Boss == null) continue;
            if (entry.FirstWave > waveNumber) continue;
            totalWeight += GetBossWeight(entry);
        }
        if (totalWeight <= 0f) return null;

        double roll = random.NextDouble() * totalWeight;
        foreach (EnemyPoolData.BossEntry entry in pool.Bosses)
        {
            if (entry == null || entry.Boss == null || entry.FirstWave > waveNumber) continue;
            roll -= GetBossWeight(entry);
            if (roll <= 0d) return entry.Boss;
        }
        return null;
    }

    private static float GetBossWeight(EnemyPoolData.BossEntry entry)
    {
        // The weight depends on saved unlock progress, so the boss pick also depends on save data,
        // not only on the seed.
        return SaveManager.Data.IsBossUnlocked(entry.Boss.Id)
            ? entry.WeightAfterUnlock
            : entry.Weight;
    }

    private static WaveModifierData PickModifier(EnemyPoolData pool, int waveNumber, System.Random random)
    {
        float totalWeight = 0f;
        foreach (EnemyPoolData.ModifierEntry entry in pool.Modifiers)
        {
            if (entry == null || entry.Modifier == null) continue;
            if (entry.FirstWave > waveNumber) continue;
            totalWeight += entry.Weight;
        }
        if (totalWeight <= 0f) return null;

        double roll = random.NextDouble() * totalWeight;
        foreach (EnemyPoolData.ModifierEntry entry in pool.Modifiers)
        {
            if (entry == null || entry.Modifier == null || entry.FirstWave > waveNumber) continue;
            roll -= entry.Weight;
            if (roll <= 0d) return entry.Modifier;
        }
        return null;
    }

    /// <summary>残り予算で買える敵の中から重みで 1 体選ぶ</summary>
    private static int PickEnemyIndex(List<EnemyPoolData.EnemyEntry> eligible, float[] weights, float remaining, System.Random random)
    {
        float totalWeight = 0f;
        // Only enemies the remaining budget can afford take part in the draw.
        for (int i = 0; i < eligible.Count; i++)
            if (eligible[i].Cost <= remaining) totalWeight += weights[i];
        if (totalWeight <= 0f) return -1;

        double roll = random.NextDouble() * totalWeight;
        int lastBuyable = -1;
        for (int i = 0; i < eligible.Count; i++)
        {
            if (eligible[i].Cost > remaining) continue;
            lastBuyable = i;
            roll -= weights[i];
            if (roll <= 0d) return i;
        }
        // If rounding leaves the roll above zero, the last affordable entry is returned.
        return lastBuyable;
    }

    private static System.Random CreateRandom(int seed, int number, int salt)
    {
        // The seed, number and salt are each multiplied by a constant and combined with XOR, so
        // each combination yields its own reproducible stream.
        return new System.Random(seed * 73856093 ^ number * 19349663 ^ salt * 83492791);
    }

    /// <summary>生成だけして使わなかったウェーブを捨てる</summary>
    public static void Discard(WaveData wave)
    {
        // A null wave is ignored; otherwise the WaveData object is destroyed through Unity.
        if (wave != null) UnityEngine.Object.Destroy(wave);
    }
}
