/*
 * Listens to game events over one play session and writes single-line balance reports to the Unity
 * log. It writes a start line with the stage multipliers, upgrades and save stats, a line for each
 * cleared wave, a final summary, the score result, and per-unit purchase tallies. Per-wave
 * counters reset when a wave enters the combat phase, while session totals and the per-unit
 * dictionaries build up until the game ends. Counting still happens with enableLog off, since only
 * the output is suppressed, and once the game has ended deaths and purchases are no longer
 * counted.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// バランス調整の記録係(`[バランス]` の印で始まる一行記録を出す)
///
/// 一回のテストから終わり・進み具合・強化の状態・占領・味方の戦死・配置・撃破・資金を書き出す。
/// 画面には出さない。記録に出すだけ。
/// </summary>
public class BalanceLogger : MonoBehaviour
{
    [Tooltip("オフにすると、ログを出さない(バランス調整が終わったら、オフにする)")]
    [SerializeField] private bool enableLog = true;

    private float gameStartTime;
    private float combatStartTime;
    private float bossStartTime;
    private int currentWave;
    private int totalWaves;
    private string stageId = "(なし)";
    private bool isEnded;

    /// <summary>
    /// These reset at the start of each combat phase. waveOccupiedAtStart holds the base count at
    /// that moment and is used to report how many bases the wave gained.
    /// </summary>
    private int waveAllyDeaths;
    private int waveAlliesPlaced;
    private int waveEnemyKills;
    private int waveOccupiedAtStart;

    private int totalAllyDeaths;
    private int totalAlliesPlaced;
    private int totalEnemyKills;
    private int totalFundsSpent;
    /// <summary>
    /// All three are keyed by unit data Id and filled only in HandleUnitPurchased.
    /// </summary>
    private readonly Dictionary<string, int> purchasedCountByType = new Dictionary<string, int>();
    private readonly Dictionary<string, int> paidFundsByType = new Dictionary<string, int>();
    private readonly Dictionary<string, int> peakOnFieldByType = new Dictionary<string, int>();

    private void OnEnable()
    {
        // Every handler subscribed here is removed in OnDisable, so the two lists must stay in
        // step.
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnWaveCleared += HandleWaveCleared;
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnUnitPurchased += HandleUnitPurchased;
        GameEvents.OnBossSpawned += HandleBossSpawned;
        GameEvents.OnBossDefeated += HandleBossDefeated;
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnGameResultReady += HandleGameResultReady;
        GameEvents.OnRetreatPointReached += HandleRetreatPointReached;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnWaveCleared -= HandleWaveCleared;
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnUnitPurchased -= HandleUnitPurchased;
        GameEvents.OnBossSpawned -= HandleBossSpawned;
        GameEvents.OnBossDefeated -= HandleBossDefeated;
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnGameResultReady -= HandleGameResultReady;
        GameEvents.OnRetreatPointReached -= HandleRetreatPointReached;
    }

    private void Start()
    {
        gameStartTime = Time.time;
        // 前の一回の技の集計を消してから始める
        SkillTally.Reset();
        StageData current = StageSelection.Current;
        // stageId keeps "(なし)" when no stage is selected.
        if (current != null) stageId = current.Id;
        if (!enableLog) return;

        SaveData save = SaveManager.Data;
        StringBuilder upgrades = new StringBuilder();
        foreach (UnitUpgradeEntry entry in save.UnitUpgrades)
        {
            if (entry == null) continue;
            if (upgrades.Length > 0) upgrades.Append(" / ");
            // Each non-null upgrade entry becomes "Id 攻n・速n・射n", joined by " / ". With no entries,
            // the line shows なし.
            upgrades.Append($"{entry.UnitId} 攻{entry.AttackLevel}・速{entry.AttackSpeedLevel}・射{entry.RangeLevel}");
        }
        string diff = current != null
            ? $"HP x{current.EnemyHpMultiplier:F2}・攻撃 x{current.EnemyAttackMultiplier:F2}"
            : "(ステージなし)";
        string progress = StageProgress.IsCleared(current) ? "遊び直し" : "初めて";
        Debug.Log($"[バランス] {stageId} 開始({progress}) / 敵の倍率 {diff} / 強化 {(upgrades.Length > 0 ? upgrades.ToString() : "なし")}" +
                  $" / 仲間のボス {save.UnlockedBossIds.Count}体 / 所持ポイント {save.MetaPoints}", this);
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int total)
    {
        currentWave = waveNumber;
        totalWaves = total;
        // Wave numbers update on every phase change, but the counters and the base snapshot reset
        // only when combat begins.
        if (phase == WavePhase.Combat)
        {
            combatStartTime = Time.time;
            waveAllyDeaths = 0;
            waveAlliesPlaced = 0;
            waveEnemyKills = 0;
            waveOccupiedAtStart = CountOccupiedBases();
        }
    }

    private void HandleUnitSpawned(Unit unit)
    {
        // Only ally-form spawns count as placements. Other forms are not counted.
        if (unit != null && unit.Form == UnitForm.Ally)
        {
            waveAlliesPlaced++;
            totalAlliesPlaced++;
        }
    }

    private void HandleUnitPurchased(Unit unit, int cost)
    {
        // Purchases after the game has ended are ignored, and so is a missing unit or missing
        // data.
        if (unit == null || unit.Data == null || isEnded) return;

        string unitId = unit.Data.Id;
        totalFundsSpent += cost;
        purchasedCountByType[unitId] = GetValue(purchasedCountByType, unitId) + 1;
        paidFundsByType[unitId] = GetValue(paidFundsByType, unitId) + cost;

        // 同時に出ている数の最大は、配置の後に戦場にいる数で数える
        int currentOnField = UnitRegistry.CountOnField(unit.Data);
        if (currentOnField > GetValue(peakOnFieldByType, unitId)) peakOnFieldByType[unitId] = currentOnField;
    }

    /// <summary>終了・撤退ポイント到達時の、ユニット別の配置集計を記録する</summary>
    private void LogPurchaseTally(string label)
    {
        // With no purchases, a single 配置なし line is written instead of a table.
        if (purchasedCountByType.Count == 0)
        {
            Debug.Log($"[配置集計] {label}:配置なし", this);
            return;
        }

        System.Text.StringBuilder table = new System.Text.StringBuilder();
        foreach (var pair in purchasedCountByType)
        {
            if (table.Length > 0) table.Append(" / ");
            // Example: a unit bought 3 times at 100 each, with at most 2 on the field, prints "Id
            // 3体 300資金(同時に最大 2体)".
            table.Append($"{pair.Key} {pair.Value}体 {GetValue(paidFundsByType, pair.Key)}資金(同時に最大 {GetValue(peakOnFieldByType, pair.Key)}体)");
        }
        Debug.Log($"[配置集計] {label}:{purchasedCountByType.Count}種類 / {table}", this);
    }

    private static int GetValue(Dictionary<string, int> table, string key)
    {
        // Missing keys read as 0, so first purchases start counting from zero.
        return table.TryGetValue(key, out int value) ? value : 0;
    }

    private void HandleUnitDied(Unit unit)
    {
        // Deaths after the end are ignored. Every non-Ally faction death counts as a kill.
        if (unit == null || isEnded) return;
        if (unit.Faction == Faction.Ally)
        {
            waveAllyDeaths++;
            totalAllyDeaths++;
        }
        else
        {
            waveEnemyKills++;
            totalEnemyKills++;
        }
    }

    private void HandleBossSpawned(Unit boss)
    {
        // Each spawn overwrites this, so with more than one boss the defeat time is measured from
        // the latest spawn.
        bossStartTime = Time.time;
    }

    private void HandleBossDefeated(BossData boss)
    {
        if (!enableLog) return;
        Debug.Log($"[バランス] {stageId} ボス {(boss != null ? boss.Id : "?")} を {Time.time - bossStartTime:F0}秒で撃破", this);
    }

    private void HandleWaveCleared(int waveNumber, int reward)
    {
        if (!enableLog) return;
        // Example: 3 bases occupied when combat began and 5 now prints 占領 +2(合計 5/9). The 9 is
        // fixed text and is not read from the grid.
        int occupied = CountOccupiedBases();
        Debug.Log($"[バランス] {stageId} ウェーブ{waveNumber}/{totalWaves} クリア:戦闘 {Time.time - combatStartTime:F0}秒" +
                  $" / 占領 +{occupied - waveOccupiedAtStart}(合計 {occupied}/9) / 味方の戦死 {waveAllyDeaths}体" +
                  $" / 配置 {waveAlliesPlaced}体 / 撃破 {waveEnemyKills}体 / 資金 {GetFunds()}(報酬 +{reward} 込み)" +
                  $" / HQ {GetHeadquartersText()}", this);
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Only the first end event is handled. isEnded is set before the enableLog check, so later
        // deaths and purchases stop being counted even with logging off.
        if (isEnded) return;
        isEnded = true;
        if (!enableLog) return;

        // On a loss, the report names the wave that was in progress.
        string reachedText = isVictory ? "全ウェーブ" : $"ウェーブ{currentWave}/{totalWaves} の途中";
        Debug.Log($"[バランス] {stageId} 終了:{(isVictory ? "勝ち" : "負け")}({reachedText}) / 全体 {Time.time - gameStartTime:F0}秒" +
                  $" / 占領 {CountOccupiedBases()}/9 / 味方の戦死 {totalAllyDeaths}体 / 配置 {totalAlliesPlaced}体(払った資金 {totalFundsSpent})" +
                  $" / 撃破 {totalEnemyKills}体 / 資金 {GetFunds()} / HQ {GetHeadquartersText()}", this);

        // 技と配置の集計も出す
        SkillTally.Log($"{stageId} 終了(ウェーブ{currentWave})");
        LogPurchaseTally($"{stageId} 終了(ウェーブ{currentWave})");
    }

    /// <summary>
    /// Writes the skill and purchase tallies so far without ending the session, and counting
    /// continues afterwards.
    /// </summary>
    private void HandleRetreatPointReached(int waveNumber, int maxWaves)
    {
        if (!enableLog) return;
        SkillTally.Log($"{stageId} 撤退ポイント(ウェーブ{waveNumber}まで)");
        LogPurchaseTally($"{stageId} 撤退ポイント(ウェーブ{waveNumber}まで)");
    }

    private void HandleGameResultReady(GameResult result)
    {
        // Null results are skipped, and the replay mark appears only when the result is flagged as
        // a replay.
        if (!enableLog || result == null) return;
        Debug.Log($"[バランス] {stageId} スコア {result.TotalScore}(撃破 {result.KillScore} + ライン {result.LineBonus})" +
                  $" → ポイント +{result.EarnedMetaPoints}{(result.IsReplay ? "(遊び直し)" : "")}(累計 {result.TotalMetaPoints})", this);
    }

    private static int CountOccupiedBases()
    {
        // Returns 0 when there is no map or grid. Otherwise it sums OccupiedCount over every
        // non-null line.
        if (MapContext.Current == null || MapContext.Current.Grid == null) return 0;
        int total = 0;
        IReadOnlyList<DefenseLine> lines = MapContext.Current.Grid.Lines;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i] != null) total += lines[i].OccupiedCount;
        }
        return total;
    }

    private static int GetFunds()
    {
        // A missing manager shows as 0 funds, and missing headquarters show as "?", so the report
        // still prints in a scene without them.
        return EconomyManager.Instance != null ? EconomyManager.Instance.Funds : 0;
    }

    private static string GetHeadquartersText()
    {
        Headquarters headquarters = MapContext.Current != null ? MapContext.Current.Headquarters : null;
        return headquarters != null ? $"{headquarters.CurrentDurability}/{headquarters.MaxDurability}" : "?";
    }
}
