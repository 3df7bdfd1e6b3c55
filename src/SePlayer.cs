/*
 * Plays sound effects from two fixed pools of AudioSources on this object: 2D sources for sounds
 * requested by SoundId, and 3D sources for unit attack sounds placed at the attacker. Game
 * milestone events map to SoundIds and go through Play. Play throttles each id by its library
 * minimum interval and, when every 2D source is busy, steals the next one in round-robin order.
 * Attack sounds are instead checked against listener distance, a per-clip interval and a per-clip
 * instance cap, and they are dropped when no shot source is free. All throttling uses unscaled
 * time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// SE(効果音)を鳴らす。
///
/// OnSoundRequested とゲームの節目の通知を受けて、音を鳴らすだけ。
/// 射撃音は撃った場所から 3D で、それ以外は 2D で鳴らす。
/// </summary>
public class SePlayer : MonoBehaviour
{
    [Tooltip("SE の一覧")]
    [SerializeField] private SoundLibrary library;

    [Tooltip("音の出力先。MainMixer の SE グループを入れる")]
    [SerializeField] private AudioMixerGroup outputGroup;

    [Tooltip("同時に鳴らせる音の数(使い回す AudioSource の数)。射撃音以外の、2D の音に使う")]
    [SerializeField, Min(1)] private int poolSize = 16;

    [Tooltip("【11-0s】同時に鳴らせる射撃音の数。射撃音は3D(撃った場所から鳴る)なので、別に用意する")]
    [SerializeField, Min(1)] private int shotPoolSize = 12;

    /// <summary>
    /// The last play time for each id, written only when a clip actually plays.
    /// </summary>
    private readonly Dictionary<SoundId, float> lastPlayedById = new Dictionary<SoundId, float>();
    /// <summary>
    /// Keyed by clip rather than by unit, so units that share an attack clip share one interval.
    /// </summary>
    private readonly Dictionary<AudioClip, float> lastPlayedShot = new Dictionary<AudioClip, float>();
    private AudioSource[] pool;
    /// <summary>
    /// The round-robin cursor. It is both where the search for a free source starts and the source
    /// chosen when stealing.
    /// </summary>
    private int nextIndex;
    private AudioSource[] shotPool;
    private int nextShotIndex;
    /// <summary>
    /// Looked up once in Start; attack sounds measure their distance from it.
    /// </summary>
    private Transform listener;

    private void Awake()
    {
        if (library == null)
        {
            Debug.LogWarning("[SE] Library が未設定のため、SE を鳴らしません。", this);
        }

        // Both pools are created once, so changing their sizes after Awake has no effect.
        pool = new AudioSource[poolSize];
        for (int i = 0; i < poolSize; i++)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.outputAudioMixerGroup = outputGroup;
            pool[i] = source;
        }

        // 射撃音は3D。SpatialAudio で作る
        shotPool = new AudioSource[shotPoolSize];
        for (int i = 0; i < shotPoolSize; i++)
        {
            shotPool[i] = SpatialAudio.CreateSource(transform,
                $"Shot{i}", outputGroup);
        }
    }

    private void Start()
    {
        // 聞く位置を探しておく
        listener = SpatialAudio.FindListener();
    }

    private void OnEnable()
    {
        GameEvents.OnSoundRequested += Play;
        GameEvents.OnUnitAttacked += HandleUnitAttacked;
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnWaveCleared += HandleWaveCleared;
        GameEvents.OnBossSpawned += HandleBossSpawned;
        GameEvents.OnBossDefeated += HandleBossDefeated;
        GameEvents.OnLineBreached += HandleLineBreached;
        GameEvents.OnBaseOccupied += HandleBaseOccupied;
        GameEvents.OnHeadquartersDestroyed += HandleHeadquartersDestroyed;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnSoundRequested -= Play;
        GameEvents.OnUnitAttacked -= HandleUnitAttacked;
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnWaveCleared -= HandleWaveCleared;
        GameEvents.OnBossSpawned -= HandleBossSpawned;
        GameEvents.OnBossDefeated -= HandleBossDefeated;
        GameEvents.OnLineBreached -= HandleLineBreached;
        GameEvents.OnBaseOccupied -= HandleBaseOccupied;
        GameEvents.OnHeadquartersDestroyed -= HandleHeadquartersDestroyed;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    // ---------------------------------------------------------------- 再生

    /// <summary>種類(SoundId)で鳴らす。</summary>
    private void Play(SoundId id)
    {
        // A missing library or an unknown id stays silent.
        if (library == null || !library.TryGet(id, out var entry)) return;

        float now = Time.unscaledTime;
        // Example: with a MinInterval of 0.1, a second request 0.05 seconds later is dropped; one
        // at 0.1 seconds or later plays.
        if (lastPlayedById.TryGetValue(id, out float last) && now - last < entry.MinInterval)
            return;
        AudioClip clip = entry.PickClip();
        // If no clip is picked, nothing plays and the time is not recorded, so the next request is
        // not throttled.
        if (clip == null) return;

        lastPlayedById[id] = now;
        PlayClip(clip, entry.Volume, true, entry.Pitch);
    }

    private void HandleUnitAttacked(Unit unit)
    {
        if (library == null || unit == null || unit.Data == null) return;
        AudioClip clip = unit.Data.AttackSound;
        if (clip == null) return;

        // 艦の側が持っている AttackSound を受け取って、撃つ場所から鳴らす
        Vector3 origin = unit.transform.position;
        // Checked first, so out-of-range shots use no interval and no pool slot.
        if (!SpatialAudio.IsAudible(listener, origin, library.ShotMaxDistance)) return;

        float now = Time.unscaledTime;
        if (lastPlayedShot.TryGetValue(clip, out float last) && now - last < library.ShotMinInterval)
            return;

        // 同じ音の同時再生の数。いっぱいなら鳴らさない
        if (CountPlaying(clip) >= library.ShotMaxInstances) return;

        AudioSource source = FindFreeShotSource();
        if (source == null) return;

        lastPlayedShot[clip] = now;
        source.transform.position = origin;
        // The 3D settings are applied on every use, with the library's current distances.
        SpatialAudio.Make3D(source, library.ShotMinDistance, library.ShotMaxDistance);
        source.clip = clip;
        source.volume = library.ShotVolume;
        source.Play();
    }

    /// <summary>いま鳴っていない射撃音の場所を探す。全部鳴っていたら null(この 1 発は鳴らさない)</summary>
    private AudioSource FindFreeShotSource()
    {
        for (int i = 0; i < shotPool.Length; i++)
        {
            // The scan starts at the cursor and wraps around: with 12 sources and the cursor at
            // 10, the order is 10, 11, 0 … 9. The cursor then moves past the source returned.
            int index = (nextShotIndex + i) % shotPool.Length;
            if (!shotPool[index].isPlaying)
            {
                nextShotIndex = (index + 1) % shotPool.Length;
                return shotPool[index];
            }
        }
        return null;
    }

    // ----------------------------------------------- 節目の通知を受ける
    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        if (phase == WavePhase.Combat)
        {
            Play(SoundId.WaveStart);
        }
    }

    private void HandleWaveCleared(int waveNumber, int reward)
    {
        Play(SoundId.WaveClear);
    }

    private void HandleBossSpawned(Unit boss)
    {
        Play(SoundId.BossAppear);
    }

    private void HandleBossDefeated(BossData boss)
    {
        Play(SoundId.BossDefeated);
    }

    private void HandleLineBreached(DefenseLine line)
    {
        Play(SoundId.LineBreached);
    }

    private void HandleBaseOccupied(DefenseBase defenseBase)
    {
        Play(SoundId.BaseOccupied);
    }

    private void HandleHeadquartersDestroyed()
    {
        Play(SoundId.HeadquartersDestroyed);
    }

    // 勝った時は、勝利の音と引き上げの音を鳴らす
    private void HandleGameEnded(bool isVictory)
    {
        // A victory plays both the win sound and the extraction sound. They have different ids, so
        // each has its own interval and takes its own 2D source.
        if (isVictory)
        {
            Play(SoundId.Victory);
        }

        if (isVictory)
        {
            Play(SoundId.HelicopterExtract);
        }
    }

    private void PlayClip(AudioClip clip, float volume, bool canSteal, float pitch = 1f)
    {
        AudioSource source = FindFreeSource();
        if (source == null)
        {
            if (!canSteal) return;
            // 空いている場所が無いので、いま鳴っている音を止めて、その場所を使う
            source = pool[nextIndex];
            nextIndex = (nextIndex + 1) % pool.Length;
        }
        source.Stop();
        source.clip = clip;
        source.volume = volume;
        // The pitch is set every time, because a reused source may still hold the pitch of an
        // earlier sound.
        source.pitch = pitch;
        source.Play();
    }

    /// <summary>いま鳴っていない音の場所を探す。全部鳴っていたら null</summary>
    private AudioSource FindFreeSource()
    {
        for (int i = 0; i < pool.Length; i++)
        {
            int index = (nextIndex + i) % pool.Length;
            if (!pool[index].isPlaying)
            {
                nextIndex = (index + 1) % pool.Length;
                return pool[index];
            }
        }
        return null;
    }

    /// <summary>
    /// 同じクリップが鳴っている射撃音の場所の数
    /// </summary>
    private int CountPlaying(AudioClip clip)
    {
        int count = 0;
        for (int i = 0; i < shotPool.Length; i++)
            if (shotPool[i].isPlaying && shotPool[i].clip == clip) count++;
        return count;
    }
}
