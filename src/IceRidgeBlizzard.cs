/*
 * Runs at most one random blizzard per combat wave. Entering the Combat phase rolls against the
 * data's chance. A successful roll waits a random delay, shows a warning at partial intensity,
 * ramps to full strength, holds, then fades out. A single 0–1 intensity value drives fog density,
 * wind volume and pitch, and snow emission through ApplyIntensity. The separate strong flag lowers
 * ally range through WeatherRangeModifier each Update unless the radar is active. Leaving combat
 * or ending the game stops the run, raises the ended event and fades back to calm, and OnDisable
 * restores the fog and the range multiplier.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// ④吹雪:味方の射程が<see cref="IceRidgeGimmickData.BlizzardAllyRangeMultiplier"/>倍になる嵐。
///
/// 決まったウェーブ以降、戦闘が始まるたびに<see cref="IceRidgeGimmickData.BlizzardChance"/>の確率で起こる。
/// 予告を出してから数秒後に強まり、強まっている間だけ射程が落ちる。弱い間は何も起きない。
///
/// ③レーダーが動いている間は吹雪で射程が落ちない。見た目は霧(<see cref="RenderSettings"/>)と
/// 雪のパーティクルで、音はサイレン・突風・風のループで出す。
/// </summary>
[DisallowMultipleComponent]
public class IceRidgeBlizzard : MonoBehaviour
{
    [Tooltip("ギミックの数値(Assets/Data/IceRidgeGimmickData)")]
    [SerializeField] private IceRidgeGimmickData data;
    [Tooltip("③レーダー。動いている間は、吹雪で射程が下がらない")]
    [SerializeField] private IceRidgeRadar radar;
    [Tooltip("吹雪の間だけ出す、横なぐりの雪(遊ぶ所の上の箱から出す)")]
    [SerializeField] private ParticleSystem blizzardSnow;
    [Tooltip("予告の音(サイレン)")]
    [SerializeField] private AudioClip warningClip;

    [Header("【FN-3】風の音")]
    [Tooltip("山の風(つなぎ目の無いループ)。ずっと小さく鳴らし、吹雪の強さに合わせて大きくする")]
    [SerializeField] private AudioClip windClip;
    [Tooltip("吹雪が強まる時に1回鳴らす、突風の音")]
    [SerializeField] private AudioClip gustClip;
    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private AudioMixerGroup output;

    /// <summary>
    /// This starts as the enum's default value, so the first wasCombat check compares against that
    /// value.
    /// </summary>
    private WavePhase currentPhase;
    private int currentWave;
    /// <summary>
    /// This flag is never reset, so no blizzard can start again after the game has ended.
    /// </summary>
    private bool isGameEnded;
    /// <summary>
    /// While any Run or fade-out coroutine is active this is non-null, and TryStart refuses to
    /// start a new blizzard, so even a fade-out in progress blocks one.
    /// </summary>
    private Coroutine running;
    private float intensity; // 0〜1。0 = 平常、1 = 吹雪
    private bool isStrong;
    private float baseFogDensity;
    private AudioSource source;
    private AudioSource windSource;

    /// <summary>いま吹雪の中か(強まっている間)。予告している間はまだ false。</summary>
    public bool IsStrong => isStrong;

    private void Awake()
    {
        if (data == null)
        {
            Debug.LogWarning("[吹雪] 数値(IceRidgeGimmickData)が付いていないので、吹雪は起きません。", this);
            // Disabling here stops Update and ApplyIntensity, which both read data, from running.
            enabled = false;
            return;
        }
        // This value is the fog density at intensity 0, and OnDisable restores it.
        baseFogDensity = RenderSettings.fogDensity;

        source = SpatialAudio.CreateSource(transform, "BlizzardSiren", output);
        SpatialAudio.Make2D(source);

        if (windClip != null)
        {
            windSource = SpatialAudio.CreateSource(transform, "MountainWind", output);
            SpatialAudio.Make2D(windSource);
            windSource.clip = windClip;
            windSource.loop = true;
            // The wind loops all the time at calm volume. If no clip is assigned, windSource stays
            // null and the wind adjustments are skipped.
            windSource.volume = data.WindCalmVolume;
            windSource.Play();
        }

        // Intensity 0 sets the fog to its base value and keeps the snow stopped.
        ApplyIntensity(0f);
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
        // Without data the base fog was never captured, so the fog is left alone.
        if (data != null)
        {
            RenderSettings.fogDensity = baseFogDensity;
        }
        // This clears the shared range multiplier, so a disabled blizzard cannot leave allies with
        // shortened range.
        WeatherRangeModifier.Set(1f);
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // This must be computed before currentPhase is overwritten below.
        bool wasCombat = currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss;
        currentPhase = phase;
        currentWave = waveNumber;

        if (phase == WavePhase.Combat)
        {
            // Only Combat rolls a new blizzard; Boss starts none but lets a running one continue.
            TryStart(waveNumber);
            return;
        }

        // 戦闘が終わったら吹雪を止める(ボスに移る時は続ける)
        if (wasCombat && phase != WavePhase.Boss)
        {
            // Stopping happens only when leaving Combat or Boss for another phase; changes between
            // non-combat phases do nothing.
            StopBlizzard();
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;
        StopBlizzard();
    }

    private void TryStart(int waveNumber)
    {
        if (isGameEnded || running != null || waveNumber < data.BlizzardFirstWave)
        {
            return;
        }

        float roll = Random.value;
        // Chance 0.3 starts a blizzard only on rolls below 0.3; chance 0 never does.
        if (roll >= data.BlizzardChance)
        {
            Debug.Log($"[吹雪] ウェーブ{waveNumber}:吹雪なし(抽選 {roll:0.00} ≥ {data.BlizzardChance:0.00})", this);
            return;
        }

        // The Max guards against a reversed range: (5, 3) becomes Range(5, 5), which gives 5.
        float delay = Random.Range(data.BlizzardDelayRange.x, Mathf.Max(data.BlizzardDelayRange.x, data.BlizzardDelayRange.y));
        Debug.Log($"[吹雪] ウェーブ{waveNumber}:吹雪あり。{delay:0.#}秒後に予告を出す。", this);
        running = StartCoroutine(Run(delay, waveNumber));
    }

    [ContextMenu("吹雪を今すぐ起こす")]
    private void StartNowForTest()
    {
        if (!Application.isPlaying || data == null)
        {
            return;
        }
        if (running != null)
        {
            StopCoroutine(running);
        }
        // The test path uses zero delay, so it skips the phase recheck and uses whatever wave was
        // last seen.
        running = StartCoroutine(Run(0f, currentWave));
    }

    private System.Collections.IEnumerator Run(float delay, int waveNumber)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
            // After the wait, the run gives up if the game ended, the wave changed, or combat was
            // left without StopBlizzard cancelling this coroutine.
            if (isGameEnded || currentWave != waveNumber || (currentPhase != WavePhase.Combat && currentPhase != WavePhase.Boss))
            {
                running = null;
                yield break;
            }
        }

        // 予告:強まる前に知らせる(音・合図・画面の雪を弱く出す)
        GameEvents.RaiseBlizzardWarned(data.BlizzardWarningSeconds, RangePenaltyPercent());
        if (source != null && warningClip != null)
        {
            source.PlayOneShot(warningClip);
        }
        // Each fade starts from the current intensity, so a run started during an earlier fade
        // continues smoothly from where that fade had reached.
        yield return Fade(intensity, WarningIntensity, data.BlizzardWarningSeconds);

        // 吹雪が強まる
        isStrong = true;
        // For example, a multiplier of 0.7 gives 30, and a multiplier above 1 would give a
        // negative value.
        int historicalPenalty = RangePenaltyPercent();
        GameEvents.RaisePlacementMessage(Loc.Get("gimmick.blizzard.started", historicalPenalty));
        GameEvents.RaiseBlizzardStarted(data.BlizzardDurationSeconds, historicalPenalty); // 戦闘中バナー
        if (source != null && gustClip != null)
        {
            source.PlayOneShot(gustClip, data.GustVolume);
        }
        Debug.Log($"[吹雪] 吹雪が強まった。{data.BlizzardDurationSeconds:0.#}秒、味方の射程 x{data.BlizzardAllyRangeMultiplier:0.##}", this);
        // isStrong is already true, so the range penalty applies from the start of this ramp, not
        // only once fog is at full density.
        yield return Fade(intensity, 1f, data.BlizzardFadeSeconds);

        // The ramp counts toward the duration. With duration 20 and fade 3, this waits 17 s; if
        // the fade is longer than the duration, it waits 0.
        yield return new WaitForSeconds(Mathf.Max(0f, data.BlizzardDurationSeconds - data.BlizzardFadeSeconds));

        // 吹雪がやむ
        isStrong = false;
        GameEvents.RaisePlacementMessage(Loc.Get("gimmick.blizzard.ended"));
        GameEvents.RaiseBlizzardEnded();
        Debug.Log("[吹雪] 吹雪がやんだ。", this);
        yield return Fade(intensity, 0f, data.BlizzardFadeSeconds);
        running = null;
    }

    private int RangePenaltyPercent()
    {
        return Mathf.RoundToInt((1f - data.BlizzardAllyRangeMultiplier) * 100f);
    }

    /// <summary>霧と音と雪の強さを from から to へ seconds 秒かけて変える(0=平常、1=吹雪)。</summary>
    private System.Collections.IEnumerator Fade(float from, float to, float seconds)
    {
        float time = 0f;
        while (time < seconds)
        {
            // Scaled time is used, so the fade freezes while the game is paused.
            time += Time.deltaTime;
            // The Max avoids dividing by zero. With seconds of 0 the loop never runs, and the
            // final call below jumps straight to the target.
            ApplyIntensity(Mathf.Lerp(from, to, Mathf.Clamp01(time / Mathf.Max(0.01f, seconds))));
            yield return null;
        }
        ApplyIntensity(to);
    }

    private void StopBlizzard()
    {
        // With nothing running and intensity already at 0, nothing is raised. A warning-only run
        // still raises BlizzardEnded below, which closes the banner.
        if (running == null && intensity <= 0f)
        {
            return;
        }
        if (running != null)
        {
            StopCoroutine(running);
        }
        bool wasStrong = isStrong;
        isStrong = false;
        // 強まっていた時だけ、やんだ知らせを出す(バナーを閉じる合図はいつも出す)
        if (wasStrong)
        {
            GameEvents.RaisePlacementMessage(Loc.Get("gimmick.blizzard.ended"));
        }
        GameEvents.RaiseBlizzardEnded();
        // running now holds the fade-out, so no new blizzard can start until the fade has
        // finished.
        running = StartCoroutine(FadeOutThenClear());
    }

    private System.Collections.IEnumerator FadeOutThenClear()
    {
        yield return Fade(intensity, 0f, data.BlizzardFadeSeconds);
        running = null;
    }

    /// <summary>霧の濃さの基準を差し替える。吹雪がやむと、ここに渡した値に戻る。</summary>
    public void SetBaseFogDensity(float density)
    {
        baseFogDensity = density;
        // The current intensity is reapplied so a mid-blizzard fog level is recalculated against
        // the new base at once.
        ApplyIntensity(intensity);
    }

    private void Update()
    {
        // 吹雪の中で味方の射程を落とす(③レーダーが動いている間は落とさない)
        bool isJammed = radar != null && radar.IsActive;
        // This is written every frame, overwriting the shared multiplier.
        WeatherRangeModifier.Set(isStrong && !isJammed ? data.BlizzardAllyRangeMultiplier : 1f);
    }

    private void ApplyIntensity(float value)
    {
        intensity = value;
        // At the warning intensity of 0.3, the fog sits 30% of the way from the base density to
        // the blizzard density.
        RenderSettings.fogDensity = Mathf.Lerp(baseFogDensity, data.BlizzardFogDensity, value);

        // 山の風は吹雪の強さで変わる(弱い間は静かな風音、吹雪の間は強い風音)
        if (windSource != null)
        {
            windSource.volume = Mathf.Lerp(data.WindCalmVolume, data.WindBlizzardVolume, value);
            windSource.pitch = Mathf.Lerp(1f, WindStrongPitch, value);
        }

        if (blizzardSnow == null)
        {
            return;
        }
        var emission = blizzardSnow.emission;
        emission.rateOverTime = data.BlizzardSnowRate * value;
        // The snow plays above 0 and is stopped and cleared at exactly 0, so no flakes linger
        // after a full fade.
        if (value > 0f && !blizzardSnow.isPlaying)
        {
            blizzardSnow.Play(true);
        }
        else if (value <= 0f && blizzardSnow.isPlaying)
        {
            blizzardSnow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    // 予告の間は吹雪の手前ぐらいまで見せる(0=平常、1=吹雪)
    private const float WarningIntensity = 0.3f;
    // 吹雪の間の風音の調子(少し高く)
    private const float WindStrongPitch = 1.15f;
}
