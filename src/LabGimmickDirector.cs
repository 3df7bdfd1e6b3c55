/*
 * Starts the culture tank rampage on listed waves. It tracks wave phase and game end from
 * GameEvents. When combat begins on a rampage wave with a capsule left, it schedules a coroutine
 * after a random delay. The coroutine rechecks that the same wave is still in combat before
 * calling rampage.Begin. At most one scheduled rampage exists, since each new combat start and the
 * game's end cancel it.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// 研究所のギミックのうち、②培養槽の暴走をウェーブに合わせて起こす。
/// 暴走のウェーブの戦闘が始まってからしばらくして、[LabRampage] に BOSS を出させる。
/// </summary>
public class LabGimmickDirector : MonoBehaviour
{
    [Tooltip("ギミックの数値(Assets/Data/LabGimmickData)")]
    [SerializeField] private LabGimmickData data;
    [Tooltip("②培養槽の暴走")]
    [SerializeField] private LabRampage rampage;

    private WavePhase currentPhase;
    private int currentWave;
    private bool isGameEnded;
    private Coroutine pending;

    private void Awake()
    {
        if (data == null)
        {
            Debug.LogWarning("[工場のギミック] 数値(LabGimmickData)が無いので、暴走は起こしません。", this);
            // Turning the component off in Awake keeps OnEnable from running, so it never
            // subscribes and the unguarded data reads below are never reached.
            enabled = false;
        }
    }

    private void OnEnable()
    {
        // Event handlers exist only while the component is enabled and are removed in OnDisable,
        // so a disabled or destroyed director stops receiving these static events.
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleGameEnded(bool isVictory)
    {
        // This flag is never reset, so after the game ends no rampage is started again.
        isGameEnded = true;
        StopPending();
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Phase and wave are stored before the early return so the delayed coroutine can compare
        // them later.
        currentPhase = phase;
        currentWave = waveNumber;
        if (phase != WavePhase.Combat || isGameEnded) return;

        // Each new combat start cancels any earlier pending rampage first.
        StopPending();
        // 暴走のウェーブなら、戦闘が始まってからしばらくして鳴らす(目の前にいきなり出さない)。
        // 暴走の仕掛けが無いか、割れるカプセルが残っていなければ何もしない。
        if (data.IsRampageWave(waveNumber) && rampage != null && rampage.HasCapsuleLeft)
        {
            // With the default range of 6 to 12, the delay is anywhere from 6 to 12 seconds.
            float delay = Random.Range(data.RampageDelayRange.x, Mathf.Max(data.RampageDelayRange.x, data.RampageDelayRange.y));
            Debug.Log($"[工場のギミック] ウェーブ{waveNumber}:培養槽の暴走のウェーブ。{delay:0.#}秒後に警報。", this);
            pending = StartCoroutine(After(delay, waveNumber));
        }
    }

    private IEnumerator After(float delay, int waveNumber)
    {
        yield return new WaitForSeconds(delay);
        // The handle is cleared first so a later StopPending does not try to stop a finished
        // coroutine.
        pending = null;
        // 始める前に戦闘が終わっていた(このウェーブで倒し切った等)なら、出さない。
        if (isGameEnded || currentPhase != WavePhase.Combat || currentWave != waveNumber || UnitRegistry.Enemies.Count == 0)
        {
            Debug.Log($"[工場のギミック] ウェーブ{waveNumber}:始める前に戦闘が終わったので、暴走は起こさない。", this);
            yield break;
        }
        // This is reached only when the game is still running, the same wave is still in combat
        // and at least one enemy remains.
        rampage.Begin(waveNumber);
    }

    private void StopPending()
    {
        if (pending == null) return;
        // StopCoroutine must receive the stored handle; clearing it afterwards marks that nothing
        // is pending.
        StopCoroutine(pending);
        pending = null;
    }
}
