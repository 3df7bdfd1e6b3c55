/*
 * Plays unit voice lines and finisher voices through a fixed pool of AudioSource slots created in
 * Awake. Game events arrive through handlers subscribed in OnEnable. Unit lines go through
 * SpeakAt, which looks up the unit's VoiceLine and then checks audibility, a cooldown shared per
 * voice set, a chance roll, the enemy-side cap and free slots before playing. Finisher voices take
 * a slot even when all are busy and are tracked by position, so a later stop request can fade out
 * the matching slot in Update. Parallel arrays indexed by slot hold each slot's enemy flag,
 * finisher mark, position and fade state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// ひとつの場面のセリフと、それを鳴らす確率・間隔。
/// 何の時にどのくらいの率で喋るかを、デザイナーが調整できるようにする。
/// </summary>
[System.Serializable]
public class VoiceLine
{
    [Tooltip("場面")]
    [SerializeField] private VoiceCategory category;

    [Tooltip("セリフの音源。複数入れると、ランダムに1つ選ぶ")]
    [SerializeField] private AudioClip[] clips = System.Array.Empty<AudioClip>();

    [Tooltip("その場面になった時に喋る確率(0〜1)。攻撃や被弾は回数が多いので、低めにしておく")]
    [SerializeField, Range(0f, 1f)] private float chance = 1f;

    [Tooltip("同じキャラの同じ場面のセリフを、次に喋れるまでの時間(秒)。同じ種類のキャラが何人いても共通")]
    [SerializeField, Min(0f)] private float cooldown = 0f;

    [Tooltip("オンなら、ほかのセリフで声の枠が埋まっていても、割り込んで喋る(配置・戦死など、大事なセリフ用)")]
    [SerializeField] private bool canInterrupt = false;

    [Tooltip("【11-0s】オンなら3Dの音(喋ったキャラの位置から鳴り、カメラが近いほど大きく、遠いと聞こえない)。"
           + "オフなら2Dの音(カメラの位置に関係なく、いつも同じ大きさ。どこで起きても知っておきたいセリフ用)")]
    [SerializeField] private bool is3D = false;

    public VoiceCategory Category => category;
    public float Chance => chance;
    public float Cooldown => cooldown;
    public bool CanInterrupt => canInterrupt;
    public bool Is3D => is3D;

    public VoiceLine()
    {
    }

    /// <summary>中身を指定して作る。</summary>
    public VoiceLine(VoiceCategory category, AudioClip[] clips, float chance, float cooldown, bool canInterrupt, bool is3D)
    {
        this.category = category;
        this.clips = clips ?? System.Array.Empty<AudioClip>();  // 外から null を渡されても空にする
        this.chance = chance;
        this.cooldown = cooldown;
        this.canInterrupt = canInterrupt;
        this.is3D = is3D;
    }

    public AudioClip PickClip()
    {
        if (clips == null || clips.Length == 0) return null;
        // The integer overload of Random.Range excludes its maximum, so any index from 0 to
        // Length-1 can be picked.
        return clips[Random.Range(0, clips.Length)];
    }
}

/// <summary>
/// ゲーム内のセリフの再生と、フィニッシャーの声。
/// 声の枠をいくつか持ち、ゲームのイベントに合わせて鳴らす。
/// </summary>
public class VoicePlayer : MonoBehaviour
{
    [Tooltip("同時に喋れる人数")]
    [SerializeField, Min(1)] private int maxVoices = 2;   // ゲーム内のセリフの同時再生上限(30-3)

    [Tooltip("【VC-3】そのうち、敵の側(ゾンビ・敵化した子)が同時に喋れる人数。"
           + "割り込めるセリフ(ボス登場など、VoiceLine の Can Interrupt がオン)は、この数に関係なく喋る")]
    [SerializeField, Min(0)] private int maxEnemyVoices = 1;

    [Tooltip("声の出力先。MainMixer の SE グループを入れる")]
    [SerializeField] private AudioMixerGroup outputGroup;

    [Tooltip("ボスが出てきてから、味方が反応するまでの時間(秒)。ボスのセリフと重ならないように")]
    [SerializeField, Min(0f)] private float bossReactionDelay = 2.5f;

    // 開始と止めの位置がこの距離以内なら、同じ演出の声とみなす
    private const float FinisherMatchDistance = 0.05f;

    [Header("3Dの声(【11-0s】VoiceLine の Is 3D がオンのセリフ)")]
    [Tooltip("喋ったキャラから、この距離(m)までは、一番大きく聞こえる")]
    [SerializeField, Min(0f)] private float minDistance = 10f;
    [Tooltip("喋ったキャラから、この距離(m)で、聞こえなくなる(その間は、距離に合わせてだんだん小さくなる)")]
    [SerializeField, Min(0.1f)] private float maxDistance = 40f;

    private AudioSource[] voices;   // 声の枠(複数人が重なって喋れるように)
    /// <summary>
    /// Round-robin cursor: FindFreeVoice starts searching here and the interrupt paths take this
    /// slot, so successive picks rotate through the slots.
    /// </summary>
    private int nextIndex;

    [Header("フィニッシャーの声の止め方【FS-1】")]
    [Tooltip("フィニッシャー演出が途中で終わった時(撤去など)、鳴っている演出の声を、この秒数で小さくしてから止める。"
        + "いきなり止めると「ブツッ」と音が出やすいため(仮置き)")]
    [SerializeField, Min(0f)] private float finisherStopFade = 0.15f;

    /// <summary>
    /// True while a slot was last filled by HandleFinisherVoice; only such slots respond to a stop
    /// request.
    /// </summary>
    private bool[] finisherSlots;
    private Vector3[] finisherPositions;
    private float[] fadeLeft;       // 止める途中の枠(残り秒。0なら止めない)
    /// <summary>
    /// Volume when the fade began; Update scales from it and restores it after stopping.
    /// </summary>
    private float[] fadeStartVolume;
    private bool[] enemySlots;      // 敵の側が喋っている枠(フィニッシャーは含まない)
    private readonly Dictionary<(VoiceSet set, VoiceCategory category), float> lastSpoken
        = new Dictionary<(VoiceSet, VoiceCategory), float>();   // 同じセリフの最近の再生時刻(クールダウン用)
    private readonly List<UnitData> candidates = new List<UnitData>();   // セリフを持つ味方(戦死者を除く)
    private Transform listener;

    private void Awake()
    {
        voices = new AudioSource[maxVoices];
        enemySlots = new bool[maxVoices];
        finisherSlots = new bool[maxVoices];
        finisherPositions = new Vector3[maxVoices];
        fadeLeft = new float[maxVoices];
        fadeStartVolume = new float[maxVoices];

        for (int i = 0; i < maxVoices; i++)
        {
            voices[i] = SpatialAudio.CreateSource(transform, $"Voice{i}", outputGroup);
        }
    }

    private void Start()
    {
        // Looked up once in Start; every audibility check measures from this transform.
        listener = SpatialAudio.FindListener();
    }

    private void OnEnable()
    {
        // Each subscription is paired with a removal in OnDisable, so a disabled player ignores
        // all voice events.
        GameEvents.OnVoiceRequested += Speak;
        GameEvents.OnFinisherVoiceRequested += HandleFinisherVoice;
        GameEvents.OnFinisherVoiceStopRequested += HandleFinisherVoiceStop;
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        GameEvents.OnUnitAttacked += HandleUnitAttacked;
        GameEvents.OnUnitDamaged += HandleUnitDamaged;
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnBossSpawned += HandleBossSpawned;
        GameEvents.OnBossDefeated += HandleBossDefeated;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnVoiceRequested -= Speak;
        GameEvents.OnFinisherVoiceRequested -= HandleFinisherVoice;
        GameEvents.OnFinisherVoiceStopRequested -= HandleFinisherVoiceStop;
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        GameEvents.OnUnitAttacked -= HandleUnitAttacked;
        GameEvents.OnUnitDamaged -= HandleUnitDamaged;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnBossSpawned -= HandleBossSpawned;
        GameEvents.OnBossDefeated -= HandleBossDefeated;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleUnitSpawned(Unit unit)
    {
        // Only allied spawns speak, and without a position, so the placement line plays in 2D
        // whatever its Is3D setting.
        if (unit != null && unit.Form == UnitForm.Ally)
        {
            Speak(unit.Data, VoiceCategory.Place);
        }
    }

    // 攻撃・被弾のセリフ(喋ったユニットの位置から)
    private void HandleUnitAttacked(Unit unit) => SpeakAs(unit, VoiceCategory.Attack);
    private void HandleUnitDamaged(Unit unit) => SpeakAs(unit, VoiceCategory.Damaged);

    // 31-5: 敵になった子が倒れた時は、戦死のセリフを鳴らさない
    private void HandleUnitDied(Unit unit)
    {
        if (unit != null && unit.Form == UnitForm.DefectedAlly)
        {
            return;
        }
        SpeakAs(unit, VoiceCategory.Death);
    }

    private void HandleBossDefeated(BossData boss) => Speak(boss, VoiceCategory.BossDefeated);

    // 戦闘が始まった時、味方の誰かが喋る
    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        if (phase == WavePhase.Combat)
        {
            SpeakAsRandomAlly(VoiceCategory.WaveStart);
        }
    }

    private void HandleBossSpawned(Unit boss)
    {
        SpeakAs(boss, VoiceCategory.BossAppear);
        // The boss line plays now and the allies react after bossReactionDelay seconds; if no
        // living ally has a BossReaction line, nothing follows.
        StartCoroutine(BossReactionAfterDelay());
    }

    private IEnumerator BossReactionAfterDelay()
    {
        yield return new WaitForSeconds(bossReactionDelay);
        SpeakAsRandomAlly(VoiceCategory.BossReaction);
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Only a loss triggers a line; a victory plays nothing here.
        if (!isVictory)
        {
            SpeakAsRandomAlly(VoiceCategory.Defeat);
        }
    }

    // ---------- セリフ ----------
    /// <summary>
    /// ユニットとして喋らせる(喋った位置と、味方以外なら敵の側であることを添える)。
    /// </summary>
    private void SpeakAs(Unit unit, VoiceCategory category)
    {
        if (unit != null)
        {
            // Any form other than Ally counts as enemy side, so the enemy cap applies to it.
            SpeakAt(unit.Data, category, unit.transform.position, unit.Form != UnitForm.Ally);
        }
    }

    /// <summary>戦場にいる味方から1人選んで喋らせる(その場面のセリフを持つ子だけ)。</summary>
    private void SpeakAsRandomAlly(VoiceCategory category)
    {
        // The candidates list is reused between calls. Dead allies and allies without a line for
        // this category are left out, so a pick never lands on a unit with nothing to say.
        candidates.Clear();
        IReadOnlyList<Unit> allies = UnitRegistry.Allies;
        for (int i = 0; i < allies.Count; i++)
        {
            Unit ally = allies[i];
            if (ally != null && !ally.IsDead && ally.Data != null && ally.Data.VoiceSet != null
                && ally.Data.VoiceSet.Has(category))
            {
                candidates.Add(ally.Data);
            }
        }

        if (candidates.Count > 0)
        {
            Speak(candidates[Random.Range(0, candidates.Count)], category);
        }
    }

    private void Speak(UnitData data, VoiceCategory category)
    {
        // No position and not enemy side: such lines always play in 2D and never count toward the
        // enemy cap.
        SpeakAt(data, category, null, false);
    }

    private void SpeakAt(UnitData data, VoiceCategory category, Vector3? position, bool isEnemySide)
    {
        if (data == null) return;
        var voiceSet = data.VoiceSet;
        if (voiceSet == null) return;
        if (!voiceSet.TryGet(category, out var line)) return;   // このユニットはその場面のセリフを持たない

        // 3Dの声は、カメラから遠くて聞こえない時は鳴らさない
        bool is3D = line.Is3D && position.HasValue;
        // A 3D line out of range returns before the cooldown check, so it does not start a
        // cooldown.
        if (is3D && !SpatialAudio.IsAudible(listener, position.Value, maxDistance)) return;

        // クールダウン: 同じキャラクターと同じ場面で続けて鳴らさない
        float now = Time.unscaledTime;
        var key = (voiceSet, category);
        // Example: cooldown 3 s, last play at 10.0, now 12.5; 2.5 < 3, so the line is skipped. The
        // time is stored only when a line actually plays, so skips by chance or full slots leave
        // the cooldown free.
        if (lastSpoken.TryGetValue(key, out float last) && now - last < line.Cooldown)
        {
            return;
        }

        if (Random.value >= line.Chance) return;           // 確率でスキップ

        // 敵の側が同時に喋れる人数の上限(割り込めるセリフは除く)
        if (isEnemySide && !line.CanInterrupt && CountEnemyVoices() >= maxEnemyVoices) return;

        var clip = line.PickClip();
        if (clip == null) return;

        int slot = FindFreeVoice();
        if (slot < 0)
        {
            if (!line.CanInterrupt) return;                // 枠が空いていない時は、重ねて鳴らさない
            // Only interrupting lines reach here; they take the cursor slot and cut off whatever
            // plays there, finisher voices included.
            slot = nextIndex;                              // 大事なセリフは割り込む
            nextIndex = (nextIndex + 1) % voices.Length;
        }

        var source = voices[slot];
        // The slot's state is rewritten for the new line. Clearing the finisher mark also cancels
        // any fade in progress, so Update does not fade out or stop the new line.
        enemySlots[slot] = isEnemySide;
        ClearFinisherMark(slot);

        lastSpoken[key] = now;
        source.Stop();

        if (is3D)
        {
            source.transform.position = position.Value;
            SpatialAudio.Make3D(source, minDistance, maxDistance);
        }
        else
        {
            SpatialAudio.Make2D(source);
        }

        source.clip = clip;
        // Volume and pitch come from the VoiceSet, so all lines of one character share them.
        source.volume = voiceSet.Volume;                   // キャラクター単位(30-1)
        source.pitch = voiceSet.Pitch;
        source.Play();
    }

    // ---------- フィニッシャーの声 ----------
    // 演出の位置から3Dで鳴らす。枠が足りない時は、次の枠を止めてでも鳴らす。
    private void HandleFinisherVoice(AudioClip clip, Vector3 position, float volume, float pitch)
    {
        // カメラから遠くて聞こえない時は鳴らさない
        if (clip == null || !SpatialAudio.IsAudible(listener, position, maxDistance)) return;

        // Unlike SpeakAt, a finisher voice takes the cursor slot when none is free, with no
        // interrupt flag needed.
        int slot = FindFreeVoice();
        if (slot < 0)
        {
            slot = nextIndex;
            nextIndex = (nextIndex + 1) % voices.Length;
        }

        var source = voices[slot];
        enemySlots[slot] = false;
        ClearFinisherMark(slot);

        // Stored with its start position so HandleFinisherVoiceStop can find it; the enemy flag
        // was cleared above, so it never counts toward the enemy cap.
        finisherSlots[slot] = true;
        finisherPositions[slot] = position;
        source.Stop();
        source.transform.position = position;
        SpatialAudio.Make3D(source, minDistance, maxDistance);
        source.clip = clip;
        source.volume = volume;
        source.pitch = pitch;
        source.Play();
    }

    // ---------- フィニッシャーのセリフの止め方 ----------
    private void HandleFinisherVoiceStop(Vector3 position)
    {
        // Comparing squared distances avoids a square root: 0.05 becomes 0.0025.
        const float matchSqrDistance = FinisherMatchDistance * FinisherMatchDistance;

        for (int slot = 0; slot < voices.Length; slot++)
        {
            if (!finisherSlots[slot]) continue;
            var source = voices[slot];
            // Slots that finished playing or were taken by another line are skipped: taking a slot
            // clears its mark, and a finished source is not playing.
            if (!source.isPlaying) continue;
            if (fadeLeft[slot] > 0f) continue;   // もう止める途中
            if ((finisherPositions[slot] - position).sqrMagnitude > matchSqrDistance) continue;

            // A fade time of 0 stops the voice at once; otherwise the slot is handed to Update,
            // which fades it linearly.
            if (finisherStopFade <= 0f)
            {
                source.Stop();
                ClearFinisherMark(slot);
            }
            else
            {
                fadeLeft[slot] = finisherStopFade;
                fadeStartVolume[slot] = source.volume;
            }
        }
    }

    private void Update()
    {
        for (int i = 0; i < voices.Length; i++)
        {
            if (fadeLeft[i] <= 0f) continue;
            // Unscaled delta time lets the fade finish even when Time.timeScale is zero.
            fadeLeft[i] -= Time.unscaledDeltaTime;
            if (fadeLeft[i] <= 0f)
            {
                voices[i].Stop();
                // Volume is put back to its level before the fade once the source has stopped.
                voices[i].volume = fadeStartVolume[i];
                ClearFinisherMark(i);
            }
            else
            {
                // Linear fade: with 0.15 s in total and 0.05 s left, the volume is one third of
                // the start value.
                voices[i].volume = fadeStartVolume[i] * (fadeLeft[i] / finisherStopFade);
            }
        }
    }

    private void ClearFinisherMark(int slot)
    {
        finisherSlots[slot] = false;
        fadeLeft[slot] = 0f;
    }

    private int FindFreeVoice()
    {
        for (int i = 0; i < voices.Length; i++)
        {
            // Example with 2 slots and nextIndex 1: slot 1 is checked first; if it is busy and
            // slot 0 is free, 0 is returned and nextIndex becomes 1.
            int index = (nextIndex + i) % voices.Length;
            if (!voices[index].isPlaying)
            {
                nextIndex = (index + 1) % voices.Length;
                return index;
            }
        }
        // -1 means every slot is playing; each caller then decides whether to interrupt.
        return -1;
    }

    // 敵の側の声で、いま鳴っている枠の数
    private int CountEnemyVoices()
    {
        int count = 0;
        for (int i = 0; i < voices.Length; i++)
        {
            // Only slots still playing count, so an enemy flag left on a finished slot has no
            // effect.
            if (enemySlots[i] && voices[i].isPlaying)
            {
                count++;
            }
        }
        return count;
    }
}
