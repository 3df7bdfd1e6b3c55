/*
 * Decides, once per combat phase, whether a lift reinforcement happens and what it contains. When
 * a wave enters Combat, it rolls against the chance in CarrierGimmickData and, on success, starts
 * a delayed coroutine. Meanwhile it tracks the highest remaining-enemy count seen in that phase as
 * the wave's size. When the delay ends, it rechecks the game state and picks a random idle child
 * lift. It sizes the group as wave size × ratio, clamped to min and max, fills it from normal
 * enemies now on deck, and hands the list to that lift.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 格納庫のエレベーターからの増援。
///
/// ウェーブの戦闘が始まると、確率で、警告の後にエレベーターが上がって敵が出てくる。
/// 普段は足場で守られて届かない場所から来るので、奇襲になる。
///
/// - 確率・何ウェーブから・警告の時間・増援の数:数値(Assets/Data/CarrierGimmickData)
/// - 増援の数 = そのウェーブの敵の数 × 割合(数値)。ウェーブの敵とは別に出る
/// - ボス(Bounty)は出ない。普通の敵だけ
/// </summary>
public class CarrierElevatorDirector : MonoBehaviour
{
    [Tooltip("ギミックの数値(Assets/Data/CarrierGimmickData)")]
    [SerializeField] private CarrierGimmickData data;

    /// <summary>
    /// Gathered once in Awake, including inactive children.
    /// </summary>
    private CarrierElevator[] elevators;
    /// <summary>
    /// These buffers are reused between calls; the lift copies picked, so refilling it later is
    /// harmless.
    /// </summary>
    private readonly List<UnitData> candidates = new List<UnitData>();
    private readonly List<UnitData> picked = new List<UnitData>();
    private readonly List<CarrierElevator> free = new List<CarrierElevator>();
    private WavePhase currentPhase;
    private int currentWave;
    /// <summary>
    /// The peak remaining count during the current combat, used as the wave's enemy number.
    /// </summary>
    private int waveEnemyTotal;
    private bool isGameEnded;
    private Coroutine pending;

    private void Awake()
    {
        elevators = GetComponentsInChildren<CarrierElevator>(true);
        if (data == null || elevators.Length == 0)
        {
            Debug.LogWarning($"[エレベーター] 数値(CarrierGimmickData)か、エレベーター(子の CarrierElevator)が無いので、増援は出しません。", this);
            // Turns the director off, so no reinforcement is ever scheduled.
            enabled = false;
        }
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnEnemyRemainingChanged += HandleEnemyRemainingChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnEnemyRemainingChanged -= HandleEnemyRemainingChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        currentPhase = phase;
        currentWave = waveNumber;
        // Phase and wave are stored for every phase, so SendAfter can tell later whether the wave
        // has moved on.
        if (phase != WavePhase.Combat) return;

        waveEnemyTotal = 0;
        // A new combat drops any request still waiting from the previous wave.
        if (pending != null) { StopCoroutine(pending); pending = null; }

        if (isGameEnded || waveNumber < data.ElevatorFirstWave) return;
        float roll = Random.value;
        // With chance 0.3, a roll of 0.30 or more means no reinforcement; a chance of 0 never
        // sends.
        if (roll >= data.ElevatorChance)
        {
            Debug.Log($"[エレベーター] ウェーブ{waveNumber}:増援なし(抽選 {roll:0.00} ≥ {data.ElevatorChance:0.00})", this);
            return;
        }
        // If the range is entered backwards, the upper bound is raised to the lower one. So (10,
        // 25) gives 10–25 s, and (25, 10) always gives 25 s.
        float delay = Random.Range(data.ElevatorDelayRange.x, Mathf.Max(data.ElevatorDelayRange.x, data.ElevatorDelayRange.y));
        Debug.Log($"[エレベーター] ウェーブ{waveNumber}:増援あり。{delay:0.#}秒後に警告を出す。", this);
        pending = StartCoroutine(SendAfter(delay, waveNumber));
    }

    private void HandleEnemyRemainingChanged(int remaining)
    {
        // Taking the peak means early kills do not shrink the count; it starts from zero at each
        // combat.
        if (currentPhase == WavePhase.Combat && remaining > waveEnemyTotal)
            waveEnemyTotal = remaining;
    }

    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;
        if (pending != null) { StopCoroutine(pending); pending = null; }
    }

    private System.Collections.IEnumerator SendAfter(float delay, int waveNumber)
    {
        yield return new WaitForSeconds(delay);
        // Cleared first, so a later StopCoroutine does not target a finished routine.
        pending = null;

        // 警告の前に戦闘が終わった・別のウェーブになった・敵がいない時は、出さない。
        if (isGameEnded || currentPhase != WavePhase.Combat || currentWave != waveNumber
            || UnitRegistry.Enemies.Count == 0)
        {
            Debug.Log($"[エレベーター] ウェーブ{waveNumber}:警告の前に戦闘が終わったので、増援は出さない。", this);
            yield break;
        }

        var elevator = PickFreeElevator();
        // When every lift is busy, the reinforcement is dropped, not retried.
        if (elevator == null) yield break;

        // 37 wave enemies × 0.1 = 3.7, which rounds to 4 and stays within 2–8. 10 enemies gives 1,
        // which is raised to 2. A max set below min is lifted to min.
        int count = Mathf.Clamp(
            Mathf.RoundToInt(waveEnemyTotal * data.ElevatorReinforcementRatio),
            data.ElevatorMinCount, Mathf.Max(data.ElevatorMinCount, data.ElevatorMaxCount));
        if (!PickEnemies(count))
        {
            Debug.Log($"[エレベーター] ウェーブ{waveNumber}:甲板にふつうの敵がいないので、増援は出さない。", this);
            yield break;
        }
        Debug.Log($"[エレベーター] ウェーブ{waveNumber}:{elevator.name} から増援 {picked.Count}体(ウェーブの敵 {waveEnemyTotal}体 × {data.ElevatorReinforcementRatio:0.##})", this);
        elevator.BeginReinforcement(picked);
    }

    private CarrierElevator PickFreeElevator()
    {
        free.Clear();
        foreach (var e in elevators)
            if (e != null && !e.IsBusy) free.Add(e);
        // Each idle lift is equally likely.
        return free.Count > 0 ? free[Random.Range(0, free.Count)] : null;
    }

    private bool PickEnemies(int count)
    {
        candidates.Clear();
        picked.Clear();
        var live = UnitRegistry.Enemies;
        for (int i = 0; i < live.Count; i++)
        {
            var unit = live[i];
            // ボス・ふつうの敵でないもの・モデルが無いものは出さない。
            if (unit == null || unit.IsDead || unit.Form != UnitForm.NormalEnemy) continue;
            if (unit.Bounty != null || unit.Data == null || !unit.Data.HasModel) continue;
            candidates.Add(unit.Data);
        }
        if (candidates.Count == 0) return false;
        for (int i = 0; i < count; i++)
            picked.Add(candidates[Random.Range(0, candidates.Count)]);
        return true;
    }
}
