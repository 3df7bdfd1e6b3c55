/*
 * Runs a training scene that puts up to four allies in front of a goal headquarters, spawns target
 * enemies that walk toward it, and tallies the fight. Each frame, Update does three things in
 * order: it respawns fallen allies, removes or spawns enemies for the current spawn mode, and
 * writes periodic progress to the log. Button handlers for lineup, spawn mode, attack level and
 * reset first close the running measurement through FinishMeasurement, then clear or rebuild the
 * field so the numbers of two setups are never mixed. The per-slot arrays are indexed in parallel
 * by slot number. GameEvents and DamageTaken subscriptions feed the TrainingRangeMeter, which
 * exists only once Start has succeeded.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// 練習場の指揮(このシーンを ▶ すると動く、いちばん上の係)。
///
/// ① 練習場の枠に並べた仲間を、前に4人まで出す(倒れたら決まった秒数で出し直す)。
/// ② 「的の敵」を決まった位置から出し、キャラの後ろの HQ へ歩かせる。
///    キャラが2人以上なら、敵はそれぞれのキャラの正面に順に出て、枠ごとの HQ へ向かう。
///    ゴールまで来た敵は、消して「突破」に数える。
/// 出し方(単体・集団・大群)、敵の攻撃の強さ、時間の速さはボタンで切り替える。
/// 与えたダメージ・受けたダメージ・回復・スキル・倒した数は TrainingRangeMeter で数え、Console にまとめて出す。
/// 倒れた子のフィニッシャー演出の最中は、演出が終わるまで出し直さない(FinisherDirector)。
/// </summary>
public class TrainingRangeDirector : MonoBehaviour
{
    [Header("キャラ")]
    [SerializeField, Tooltip("強化画面を通さずに、このシーンを直接 ▶ した時に出すキャラ(テスト用)")]
    private UnitData fallbackUnit;
    [SerializeField, Tooltip("キャラを立たせる位置。向きは、この物の前(青い矢印)が敵の来る方")]
    private Transform allyPoint;
    /// <summary>
    /// Entry i is the sideways offset of slot i, measured along allyPoint.right. When slots 0 and 2
    /// are filled, they stand at -4.5 m and +1.5 m. A slot with no entry stands at allyPoint and is
    /// never chosen as a lane.
    /// </summary>
    [SerializeField, Tooltip("【RX-1】2人以上の時の、枠ごとの立ち位置(Ally Point から横へ何 m か。左の枠から順)。1人だけの時は Ally Point に立つ。仮置き")]
    private float[] slotOffsets = { -4.5f, -1.5f, 1.5f, 4.5f };
    [SerializeField, Min(0f), Tooltip("キャラが倒れてから出し直すまでの秒数")]
    private float allyRespawnSeconds = 3f;

    [Header("的の敵(仮置き)")]
    [SerializeField, Tooltip("的として出す敵")]
    private UnitData enemyData;
    [SerializeField, Tooltip("敵が出てくる位置(横一列の真ん中)")]
    private Transform enemySpawnPoint;
    [SerializeField, Min(0f), Tooltip("敵が出てくる横の幅(m)。この幅の中で、ばらばらの位置から出る")]
    private float spawnWidth = 10f;
    [SerializeField, Tooltip("敵が歩いて向かうゴール(キャラの後ろに置いた HQ の部品)")]
    private Headquarters goal;
    [SerializeField, Min(0.01f), Tooltip("敵の HP の倍率")]
    private float enemyHpMultiplier = 1f;
    /// <summary>
    /// Indexed by attackLevel. CurrentAttackMultiplier falls back to 0 when the array is null or
    /// the level is past its end.
    /// </summary>
    [SerializeField, Tooltip("【TR-2】敵の攻撃力の倍率。上から「なし・弱い・本番並み」のボタンの順。0 ならキャラは減らない")]
    private float[] attackMultipliers = { 0f, 0.3f, 1f };
    [SerializeField, Min(0f), Tooltip("【RX-5】2人以上の時、敵がキャラの真正面の、横にどれだけばらけて出るか(m。±この値)。的の敵は射程 1m なので、キャラの通り道から外れすぎない値にする。仮置き")]
    private float laneSpawnSpread = 1.5f;
    [SerializeField, Min(0.5f), Tooltip("ゴールからこの距離(m)まで来た敵は、消して「突破」に数える")]
    private float breachDistance = 3f;

    [Header("【TR-2】出し方(仮置き)")]
    [SerializeField, Tooltip("最初の出し方")]
    private TrainingSpawnMode spawnMode;
    [SerializeField, Min(0f), Tooltip("単体:前の敵がいなくなってから、次を出すまでの秒数")]
    private float singleDelay = 1f;
    [SerializeField, Min(1f), Tooltip("集団:1回に出す数")]
    private int groupSize = 5;
    [SerializeField, Min(0f), Tooltip("集団:まとまりの半径(m)。範囲スキルにまとめて当たるくらいに固める")]
    private float groupRadius = 1.5f;
    [SerializeField, Min(0f), Tooltip("集団:全部いなくなってから、次のまとまりを出すまでの秒数")]
    private float groupDelay = 2f;
    [SerializeField, Min(0.05f), Tooltip("大群:出す間隔(秒)")]
    private float hordeInterval = 0.5f;
    [SerializeField, Min(1f), Tooltip("大群:同時に出しておく最大数")]
    private int hordeMax = 20;

    [Header("【TR-S】速さ(仮置き)")]
    [SerializeField, Tooltip("時間の速さ。上から「×1・×2・×4」のボタンの順。最初は一番上")]
    private float[] speedLevels = { 1f, 2f, 4f };

    [Header("【TR-3】計測(仮置き)")]
    [SerializeField, Min(0.5f), Tooltip("「直近の DPS」を数える秒数")]
    private float recentDpsWindow = 5f;
    [SerializeField, Min(0f), Tooltip("計測の途中経過を Console に出す間隔(秒)。0 なら出さない")]
    private float logInterval = 10f;

    [SerializeField, Tooltip("【RX-2】仲間の名簿と部隊の設定(Assets/Data/ForceConfig)。入れ替えの一覧と、初めて来た時の子(部隊の先頭)に使う")]
    private ForceConfig forceConfig;

    [SerializeField, Tooltip("【RX-3】フィニッシャー演出の係(同じシーンの FinisherDirector)。空なら演出は出ない")]
    private FinisherDirector finisherDirector;

    [Header("画面")]
    [SerializeField] private Button backButton;
    [SerializeField, Tooltip("上に出す、キャラの名前(選んでいる枠の子)")]
    private TMP_Text unitNameText;
    [SerializeField, Tooltip("戻る先のシーンの名前")]
    private string homeSceneName = "HomeScene";
    [SerializeField, Tooltip("装備した武器を効かせるためのカタログ(Assets/Data/Items/ItemCatalog)。空なら、武器なしの強さになる")]
    private ItemCatalog weaponCatalog;

    /// <summary>
    /// Fixes the length of every per-slot array, so valid slot indices are 0 to 3.
    /// </summary>
    private const int SlotCount = 4;

    // キャラ・的の敵
    private readonly List<Unit> enemies = new List<Unit>();
    /// <summary>
    /// Filled lazily by GetLaneGoal the first time a lane is used, then reused for every later
    /// enemy on that lane.
    /// </summary>
    private readonly Headquarters[] laneGoals = new Headquarters[SlotCount];    // 枠ごとの HQ(goal を枠の横へずらした複製)
    /// <summary>
    /// Only enemies bound for a lane goal are entered here. A missing key means the enemy is
    /// checked against goal.
    /// </summary>
    private readonly Dictionary<Unit, Headquarters> enemyGoals = new Dictionary<Unit, Headquarters>(); // 枠ごとの HQ に向かう敵のゴール。無いのは goal に向かう敵
    // 前に並んだキャラ。枠ごとに1人(空の枠もある)
    private readonly UnitData[] slotData = new UnitData[SlotCount];
    private readonly Unit[] slotUnits = new Unit[SlotCount];
    /// <summary>
    /// A value of 0 means no countdown is running. UpdateAllies loads allyRespawnSeconds on the
    /// first frame after a death and counts it down.
    /// </summary>
    private readonly float[] respawnTimers = new float[SlotCount];
    /// <summary>
    /// Written by HandleUnitDied and reset to EntityId.None whenever the slot is respawned or
    /// cleared.
    /// </summary>
    private readonly EntityId[] fallenIds = new EntityId[SlotCount];    // 倒れた子の Id。演出中は出し直さない
    private readonly bool[] waitingFinisher = new bool[SlotCount];       // 演出のために取り下げた
    /// <summary>
    /// Starting point of NextLane's round-robin search. It is set to the slot after the lane just
    /// used.
    /// </summary>
    private int nextLane;                      // 次に出す的の敵の道(枠を順に回る)
    private int focusedSlot;                   // 上に出している子の枠
    /// <summary>
    /// In Single and Group mode it is held at the delay while any enemy remains. In Horde mode it
    /// counts the interval between spawns.
    /// </summary>
    private float spawnTimer;                  // 次を出すまでの秒数
    /// <summary>
    /// Only used to give each spawned enemy a unique object name.
    /// </summary>
    private int spawnCount;
    private float logTimer;

    // 計測
    private TrainingRangeMeter meter;
    private int attackLevel;
    private int speedLevel;       // 今の速さの番号
    public TrainingRangeMeter Meter => meter;
    /// <summary>
    /// Stays the fallen unit until SpawnAlly replaces it, so callers should check IsDead. It is
    /// null if the focused slot has never spawned.
    /// </summary>
    public Unit Ally => slotUnits[focusedSlot];   // 上に出している子(入れ替えで変わる)
    public UnitData CurrentUnitData => slotData[focusedSlot];
    public TrainingSpawnMode SpawnMode => spawnMode;
    public int AttackLevel => attackLevel;

    // 計測の番号。計測をまとめるたびに進む
    public int MeasurementId { get; private set; }
    public int FocusedSlot => focusedSlot;
    /// <summary>
    /// Drives the layout: one filled slot stands at allyPoint and enemies use the spawn band, while
    /// two or more use offsets and lanes.
    /// </summary>
    public int FilledCount
    {
        get
        {
            int count = 0;
            for (int i = 0; i < SlotCount; i++)
                if (slotData[i] != null) count++;
            return count;
        }
    }

    /// <summary>構成の番号。キャラの構成を変えたら進む</summary>
    public int LineupVersion { get; private set; }

    /// <summary>枠の中身(空なら null)</summary>
    public UnitData GetSlotData(int index) => (index >= 0 && index < SlotCount) ? slotData[index] : null;
    public Unit GetSlotUnit(int index) => (index >= 0 && index < SlotCount) ? slotUnits[index] : null;
    public bool IsSlotInFinisher(int index) => index >= 0 && index < SlotCount && waitingFinisher[index];

    /// <summary>演出を出すか(トレーニングタブのボタン)</summary>
    public bool FinishersEnabled => finisherDirector != null && finisherDirector.PlaysFinishers;
    public bool HasFinisherDirector => finisherDirector != null;
    public bool IsFinisherPlaying => finisherDirector != null && finisherDirector.IsPlaying;

    /// <summary>
    /// 入れ替えの一覧(持っている子のうちモデルのある子。毎回つくり直す)。使えるものが無ければ仮置きの子だけ。
    /// </summary>
    public List<UnitData> BuildRoster()
    {
        // Rebuilt on every call. Null and model-less entries are dropped, and fallbackUnit is
        // added only when nothing usable remains.
        List<UnitData> roster = forceConfig != null ? forceConfig.BuildOwnedRoster() : new List<UnitData>();
        roster.RemoveAll(unit => unit == null || !unit.HasModel);
        if (roster.Count == 0 && fallbackUnit != null) roster.Add(fallbackUnit);
        return roster;
    }

    /// <summary>この枠の子を上に出す(選んだ写真・左右のボタン)</summary>
    public void FocusSlot(int index)
    {
        // Ignores empty slots and the slot already in focus. Only the shown name changes; nothing
        // respawns.
        if (index < 0 || index >= SlotCount || slotData[index] == null || index == focusedSlot) return;
        focusedSlot = index;
        RefreshName();
    }

    /// <summary>
    /// 枠に出す子を置く。null はその枠を空にする(練習場から外す)。
    /// 計測をまとめてから、全員を出し直す。
    /// </summary>
    public void SetSlotUnit(int index, UnitData unit)
    {
        // Setting a slot to the unit it already holds does nothing, and no measurement is closed.
        if (index < 0 || index >= SlotCount || slotData[index] == unit) return;
        // Keeps at least one filled slot, so the range never runs with no allies.
        if (unit == null && FilledCount <= 1)
        {
            Debug.Log("[練習場] 最後の1人は外せません。", this);
            return;
        }
        // The same check that LoadLineup applies to saved slots: the unit needs a model and must
        // be unlocked.
        if (unit != null && (!unit.HasModel || !MetaUpgradeService.IsUnlocked(unit)))
        {
            Debug.LogWarning($"[練習場] {unit.Id} はまだ仲間になっていないので、並べられません。", this);
            return;
        }
        // Runs before slotData changes, so the summary's LineupLabel still names the lineup that
        // was measured.
        FinishMeasurement("キャラの入れ替え");
        slotData[index] = unit;
        // Saved so that LoadLineup restores this lineup the next time the scene starts.
        TrainingRangeSelection.SetSlot(index, unit);
        if (unit != null) focusedSlot = index;
        else if (focusedSlot == index) focusedSlot = FirstFilledSlot();
        // Every ally is respawned, not just this slot, because SlotPosition depends on
        // FilledCount. Going from one ally to two moves the first from allyPoint to its offset.
        RestartAll();
        LineupVersion++;
        Debug.Log($"[練習場] 枠{index + 1}を{(unit != null ? unit.Id : "空")}にしました(並び {LineupLabel})。", this);
    }

    /// <summary>演出を出すかを置く。切ったら出ていた演出を止める</summary>
    public void SetFinishersEnabled(bool value)
    {
        if (finisherDirector == null) return;
        finisherDirector.PlaysFinishers = value;
        // Stopping running finishers lets slots held in UpdateAllies continue to their respawn
        // countdown once IsPlayingFor no longer reports them.
        if (!value) SkipFinishers();
        Debug.Log($"[練習場] フィニッシャー演出を{(value ? "出す" : "出さない")}ようにしました。", this);
    }

    /// <summary>
    /// 演出を飛ばす(出ていたものを止める)。
    /// </summary>
    public void SkipFinishers()
    {
        if (finisherDirector != null) finisherDirector.StopAll();
    }

    private float CurrentAttackMultiplier =>
        attackMultipliers != null && attackLevel < attackMultipliers.Length ? attackMultipliers[attackLevel] : 0f;

    /// <summary>出し方を切り替える(ボタン)。計測をまとめてから新しい方へ</summary>
    public void SetSpawnMode(TrainingSpawnMode mode)
    {
        // Selecting the current mode does nothing and keeps the measurement going.
        if (mode == spawnMode) return;
        FinishMeasurement("出し方の切り替え");
        spawnMode = mode;
        // Allies stay in place. Only enemies are cleared, so the new mode starts from an empty
        // field after ClearEnemies' short delay.
        ClearEnemies();
        Debug.Log($"[練習場] 出し方を {mode} にしました。", this);
    }

    public void SetAttackLevel(int level)
    {
        // With three multipliers, a level of 5 clamps to 2. With a null or empty array, Max(0, …)
        // clamps every level to 0.
        int maxLevel = attackMultipliers != null ? attackMultipliers.Length - 1 : 0;
        level = Mathf.Clamp(level, 0, Mathf.Max(0, maxLevel));
        if (level == attackLevel) return;
        FinishMeasurement("敵の攻撃の切り替え");
        attackLevel = level;
        // Existing enemies got their attack multiplier at spawn through MakeTrainingTarget, so
        // they are cleared to put every enemy on the new value.
        ClearEnemies();
        Debug.Log($"[練習場] 敵の攻撃を ×{CurrentAttackMultiplier:F2} にしました。", this);
    }

    /// <summary>速さを番号で変える(ボタン)。計測・戦いはそのまま続く</summary>
    public int SpeedLevel => speedLevel;

    public void SetSpeedLevel(int level)
    {
        // With no speed levels the call is ignored and the time scale is left alone.
        if (speedLevels == null || speedLevels.Length == 0) return;
        speedLevel = Mathf.Clamp(level, 0, speedLevels.Length - 1);
        // The 0.01 floor keeps timeScale above zero. Level 2 with the defaults gives ×4, and every
        // deltaTime-based timer here runs four times faster in real time.
        Time.timeScale = Mathf.Max(0.01f, speedLevels[speedLevel]);
        Debug.Log($"[練習場] 速さを ×{Time.timeScale:0.##} にしました。", this);
    }

    // ボタン
    public void ResetRange()
    {
        FinishMeasurement("リセット");
        RestartAll();
        Debug.Log("[練習場] リセットしました。", this);
    }

    /// <summary>いま出ている全員を片付けて、枠の並びから出し直す(リセット・入れ替え)</summary>
    private void RestartAll()
    {
        SkipFinishers();    // 演出は飛ばす(倒れた子を消す前に演出を片付ける)
        SkillSummonRegistry.DespawnAll();   // 場に出した召喚体をすべて片付ける
        // Enemies go before allies are removed, and allies are spawned last, so the new lineup
        // starts against an empty field.
        ClearEnemies();
        RemoveAllAllies();
        SpawnAllAllies();
    }

    /// <summary>
    /// Removes only living enemies, since dead ones are already handled by their own death path.
    /// The list and goal map are emptied either way.
    /// </summary>
    private void ClearEnemies()
    {
        foreach (Unit enemy in enemies)
            if (enemy != null && !enemy.IsDead) enemy.Remove();
        enemies.Clear();
        enemyGoals.Clear();
        // Gives a 0.5 s pause before the next spawn in every mode, because the empty list lets the
        // countdown run.
        spawnTimer = 0.5f;
    }

    private void OnDestroy()
    {
        // Undoes the catalog set in Start, so equipped-weapon effects stop applying once this
        // scene is gone.
        RunState.SetOutsideRaidCatalog(null);
    }

    // ------------------------------------------------------------
    // 進行
    // ------------------------------------------------------------

    private void OnEnable()
    {
        if (backButton != null) backButton.onClick.AddListener(GoBack);
        // Each subscription here is undone in OnDisable, so a disabled director stops counting
        // events.
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnUnitSkillActivated += HandleUnitSkillActivated;
        GameEvents.OnDamageDealt += HandleDamageDealt;
    }

    private void OnDisable()
    {
        if (backButton != null) backButton.onClick.RemoveListener(GoBack);
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnUnitSkillActivated -= HandleUnitSkillActivated;
        GameEvents.OnDamageDealt -= HandleDamageDealt;
    }

    // アプリを閉じる時もまとめておく(練習場はシーンごと片付けるので、戻るボタンだけでは出ない)
    private void OnApplicationQuit() => FinishMeasurement("終了");

    private void Start()
    {
        Time.timeScale = 1f;   // 戻ると ×1 に(前のシーンで速くしていても)
        speedLevel = 0;
        // 体験版では、演出を見せるだけにする
        if (finisherDirector != null && TrialMode.IsTrial) finisherDirector.ViewableOnly = true;

        // These four references are used without null checks by the spawn code. Disabling the
        // component here stops Update from ever running.
        if (allyPoint == null || enemyData == null || enemySpawnPoint == null || goal == null)
        {
            Debug.LogError("[練習場] Ally Point・Enemy Data・Enemy Spawn Point・Goal のどれかが未設定です。", this);
            enabled = false;
            return;
        }

        // Must run before the FilledCount check, because that check reads the slots LoadLineup
        // fills.
        LoadLineup();
        if (FilledCount == 0)
        {
            Debug.LogError("[練習場] 出せるキャラがいません(Fallback Unit・Force Config を確かめてください)。", this);
            enabled = false;
            return;
        }

        // 装備した武器を、出るキャラの強さに効かせる(この練習場だけ。ラン中の値は変えない)
        RunState.SetOutsideRaidCatalog(weaponCatalog);

        // The meter is created only after the checks pass. Handlers and FinishMeasurement skip
        // work while it is still null.
        meter = new TrainingRangeMeter(recentDpsWindow);
        SkillTally.Reset();
        // The first progress log comes one full interval after start.
        logTimer = logInterval;
        SpawnAllAllies();
        spawnTimer = 0.5f;
        // 練習場にウェーブはないが、戦闘の段階にしておく
        GameEvents.RaiseWavePhaseChanged(WavePhase.Combat, 1, 1);
    }

    private void Update()
    {
        UpdateAllies();
        UpdateEnemies();
        UpdateLog();
    }

    // ------------------------------------------------------------
    // キャラの構成(練習場の編成を入れて始める)
    // ------------------------------------------------------------

    /// <summary>
    /// 練習場の枠から仲間を並べ直す(使えない子は外す。誰もいなければ部隊の先頭、
    /// それも無ければ仮置きの子)。
    /// </summary>
    private void LoadLineup()
    {
        // Every saved slot is checked again. Entries that are no longer usable are written back as
        // null, so the stored selection matches what is shown.
        for (int i = 0; i < SlotCount; i++)
        {
            UnitData saved = TrainingRangeSelection.GetSlot(i);
            bool usable = saved != null && saved.HasModel && MetaUpgradeService.IsUnlocked(saved);
            slotData[i] = usable ? saved : null;
            TrainingRangeSelection.SetSlot(i, slotData[i]);
        }
        // If PickDefaultUnit also returns null, FilledCount stays 0 and Start reports the error
        // and disables the director.
        if (FilledCount == 0)
        {
            UnitData first = PickDefaultUnit();
            slotData[0] = first;
            TrainingRangeSelection.SetSlot(0, first);
        }
        focusedSlot = FirstFilledSlot();
        LineupVersion++;
    }

    /// <summary>最初に置く子(部隊の中でモデルのある最初の子、無ければ入れ替えの一覧の先頭、それも無ければ仮置きの子)</summary>
    private UnitData PickDefaultUnit()
    {
        // Squad members are taken if they have a model. Unlock state is not checked on this path.
        if (forceConfig != null)
            foreach (UnitData member in SquadService.GetMembers(forceConfig))
                if (member != null && member.HasModel) return member;
        List<UnitData> roster = BuildRoster();
        return roster.Count > 0 ? roster[0] : fallbackUnit;
    }

    /// <summary>
    /// Returns 0 when every slot is empty, so focusedSlot always stays a valid index.
    /// </summary>
    private int FirstFilledSlot()
    {
        for (int i = 0; i < SlotCount; i++)
            if (slotData[i] != null) return i;
        return 0;
    }

    /// <summary>いまの並びの名前(ログ・計測のラベル用。枠の順に Id を + でつなぐ)</summary>
    private string LineupLabel
    {
        get
        {
            // Empty slots are skipped, so filled slots holding X and Z give "X+Z" no matter where
            // the gap is.
            List<string> ids = new List<string>();
            foreach (UnitData unit in slotData)
                if (unit != null) ids.Add(unit.Id);
            return string.Join("+", ids);
        }
    }

    /// <summary>上に出す名前を、選んでいる枠の子に合わせる</summary>
    private void RefreshName()
    {
        if (unitNameText != null)
        {
            UnitData unit = CurrentUnitData;
            unitNameText.text = unit != null ? Loc.GetDisplayName(unit) : string.Empty;
        }
    }

    /// <summary>枠の立ち位置(1人だけならその場、2人以上は allyPoint から横へ離す)</summary>
    private Vector3 SlotPosition(int index)
    {
        // With three filled slots, index 3 lands at allyPoint.position + right × 4.5. With one
        // filled slot, every index stands at allyPoint.
        if (FilledCount <= 1 || slotOffsets == null || index >= slotOffsets.Length) return allyPoint.position;
        return allyPoint.position + allyPoint.right * slotOffsets[index];
    }

    private void SpawnAllAllies()
    {
        for (int i = 0; i < SlotCount; i++)
            if (slotData[i] != null) SpawnAlly(i);
        RefreshName();
    }

    private void RemoveAllAllies()
    {
        // Each DamageTaken handler is removed first, so cleared allies stop reporting damage to
        // the meter.
        for (int i = 0; i < SlotCount; i++)
        {
            Unit ally = slotUnits[i];
            if (ally != null)
            {
                ally.DamageTaken -= HandleAllyDamaged;
                if (!ally.IsDead) ally.Remove();
                else ally.ClearBody();      // 並びを作り直す時に見えている体はその場で片付ける
            }
            // Timers, fallen ids and finisher flags are reset too, so a later SpawnAllAllies
            // starts every slot fresh.
            slotUnits[i] = null;
            respawnTimers[i] = 0f;
            fallenIds[i] = EntityId.None;
            waitingFinisher[i] = false;
        }
    }

    /// <summary>
    /// 倒れた子を、決まった秒数のあとに出し直す(枠ぶん)。
    /// **演出の最中の子は、終わるまで出し直さない。**
    /// </summary>
    private void UpdateAllies()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            // Empty slots have nothing to respawn. A live ally needs no work.
            if (slotData[i] == null) continue;
            Unit ally = slotUnits[i];
            if (ally != null && !ally.IsDead) continue;

            // Waits only while the finisher is playing for this slot's recorded fallen unit.
            // Holding the timer at 0 makes a full countdown start after the finisher ends.
            if (finisherDirector != null && fallenIds[i] != EntityId.None
                && finisherDirector.IsPlayingFor(fallenIds[i]))
            {
                // The flag limits the log to once per wait instead of once per frame.
                if (!waitingFinisher[i])
                {
                    waitingFinisher[i] = true;
                    Debug.Log($"[練習場] {slotData[i].Id} のフィニッシャー演出が終わるまで、出し直しを待ちます。", this);
                }
                respawnTimers[i] = 0f;
                continue;
            }
            waitingFinisher[i] = false;

            // A timer at or below 0 here means the death has just been seen, so the countdown
            // starts. Three seconds at ×2 speed pass in 1.5 real seconds, because deltaTime is
            // scaled.
            if (respawnTimers[i] <= 0f)
            {
                respawnTimers[i] = allyRespawnSeconds;
                Debug.Log($"[練習場] {slotData[i].Id} が倒れました。{allyRespawnSeconds:F0}秒後に出し直します。", this);
            }
            respawnTimers[i] -= Time.deltaTime;
            if (respawnTimers[i] <= 0f) SpawnAlly(i);
        }
    }

    private void SpawnAlly(int index)
    {
        // A fallen ally stays in slotUnits until this point. Its handler is removed and its body
        // cleared before the replacement is created.
        if (slotUnits[index] != null)
        {
            slotUnits[index].DamageTaken -= HandleAllyDamaged;
            slotUnits[index].ClearBody();       // 演出を済ませた体を、置き換え先が出る前に片付ける
        }
        slotUnits[index] = null;
        respawnTimers[index] = 0f;
        fallenIds[index] = EntityId.None;
        waitingFinisher[index] = false;
        UnitData unit = slotData[index];
        Unit prefab = unit.GetSelectedPrefab();
        // Emptying the slot stops UpdateAllies from retrying the spawn every frame.
        if (prefab == null)
        {
            // プレハブが無い子は枠から外す
            Debug.LogError($"[練習場] {unit.Id} のプレハブがありません。", this);
            slotData[index] = null;
            return;
        }
        Unit ally = Instantiate(prefab, SlotPosition(index), allyPoint.rotation);
        ally.name = $"{unit.Id}_Range{index + 1}";
        // If Initialize fails, the new object is destroyed and the slot is emptied, the same as
        // when no prefab exists.
        if (!ally.Initialize(unit, UnitForm.Ally))
        {
            Destroy(ally.gameObject);
            slotData[index] = null;
            return;
        }
        // Subscribed only after a successful Initialize, so only slot allies feed the taken-damage
        // figure.
        ally.DamageTaken += HandleAllyDamaged;
        slotUnits[index] = ally;
        Debug.Log($"[練習場] {unit.Id} を枠{index + 1}に出しました。", this);
    }

    /// <summary>今のキャラの枠の番号を返す(ない時は -1)</summary>
    private int SlotOf(Unit unit)
    {
        // A linear search over the slots. Enemies and allies that were already replaced return -1.
        if (unit == null) return -1;
        for (int i = 0; i < SlotCount; i++)
            if (slotUnits[i] == unit) return i;
        return -1;
    }

    private void UpdateEnemies()
    {
        // ゴールに着いた敵は「突破」に数えて消す。いなくなった敵はゴールの表からも外す
        for (int i = enemies.Count - 1; i >= 0; i--)
        {
            Unit enemy = enemies[i];
            if (enemy == null || enemy.IsDead)
            {
                enemyGoals.Remove(enemy);
                enemies.RemoveAt(i);
                continue;
            }
            // Enemies with no entry in the map, or whose lane goal is gone, are measured against
            // goal.
            Headquarters target = enemyGoals.TryGetValue(enemy, out Headquarters hq) && hq != null ? hq : goal;
            Vector3 diff = enemy.transform.position - target.AttackPoint;
            // Height is ignored. An enemy at (0, 2, 3) with a target point at (0, 0, 0) is 3 m
            // away and breaches at the default breachDistance.
            diff.y = 0f;
            if (diff.magnitude <= breachDistance)
            {
                // A breach is counted separately from a kill. The enemy is removed without going
                // through HandleUnitDied's kill count.
                meter.AddBreach();
                Debug.Log($"[練習場] 敵がゴールまで来ました(突破 {meter.Breaches}体目)。", this);
                enemy.Remove();
                enemyGoals.Remove(enemy);
                enemies.RemoveAt(i);
            }
        }

        // 出し方ごとの置き方(仮置き)
        if (spawnMode == TrainingSpawnMode.Horde)
        {
            spawnTimer -= Time.deltaTime;
            if (spawnTimer > 0f || enemies.Count >= hordeMax) return;
            spawnTimer = hordeInterval;
            SpawnEnemy(RandomLanePosition(out Headquarters laneGoal), laneGoal);
            return;
        }
        if (enemies.Count > 0)   // 単体・集団は全部いなくなってから
        {
            // While any enemy is alive, the timer is pinned at the delay, so the countdown begins
            // only once the last enemy is gone.
            spawnTimer = spawnMode == TrainingSpawnMode.Single ? singleDelay : groupDelay;
            return;
        }
        spawnTimer -= Time.deltaTime;
        if (spawnTimer > 0f) return;

        if (spawnMode == TrainingSpawnMode.Single)
        {
            SpawnEnemy(RandomLanePosition(out Headquarters laneGoal), laneGoal);
            return;
        }
        // 集団:同じ道に固めて出す
        Vector3 center = RandomLanePosition(out Headquarters goalForLane);
        for (int i = 0; i < groupSize; i++)
        {
            Vector2 offset = Random.insideUnitCircle * groupRadius;
            SpawnEnemy(center + new Vector3(offset.x, 0f, offset.y), goalForLane);
        }
    }

    /// <summary>
    /// 敵の置き場所と、向かうゴールを決める。キャラが2人以上なら、出るたびに枠を順に回して、
    /// その子の正面に出し、枠ごとの HQ に向かわせる。キャラが1人の時は
    /// Spawn Point の帯から出し、ゴールは goal。
    /// </summary>
    private Vector3 RandomLanePosition(out Headquarters target)
    {
        // Lanes are used only with two or more allies. A result of -1, from a single ally or no
        // usable lane, falls back to the spawn band.
        int lane = FilledCount > 1 ? NextLane() : -1;
        if (lane < 0)
        {
            target = goal;
            // Uniform across the band along enemySpawnPoint.right. A width of 10 gives -5 m to +5
            // m from the spawn point.
            return enemySpawnPoint.position + enemySpawnPoint.right * Random.Range(-spawnWidth * 0.5f, spawnWidth * 0.5f);
        }
        target = GetLaneGoal(lane);
        // 道の真上ではなく、少し横にばらけて出す
        float offset = slotOffsets[lane] + Random.Range(-laneSpawnSpread, laneSpawnSpread);
        return enemySpawnPoint.position + allyPoint.right * offset;
    }

    /// <summary>次に出す道(枠を順に回る。生きている子を先に選び、いなければ並んでいる子。どちらも無ければ -1)</summary>
    private int NextLane()
    {
        // Pass 0 accepts only filled lanes with a living ally. Pass 1 accepts any filled lane.
        // With nextLane at 1, slots 0 and 2 filled and slot 2 dead, pass 0 returns 0 and sets
        // nextLane to 1.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int step = 0; step < SlotCount; step++)
            {
                int lane = (nextLane + step) % SlotCount;
                bool hasSlot = slotData[lane] != null && slotOffsets != null && lane < slotOffsets.Length;
                bool alive = slotUnits[lane] != null && !slotUnits[lane].IsDead;
                if (!hasSlot || (pass == 0 && !alive)) continue;
                nextLane = (lane + 1) % SlotCount;
                return lane;
            }
        }
        return -1;
    }

    /// <summary>枠の子のゴール(無ければ goal を枠の横へずらして複製する)</summary>
    private Headquarters GetLaneGoal(int lane)
    {
        // The lane goal is a copy of goal, shifted by the same offset as its slot and placed under
        // the same parent.
        if (laneGoals[lane] == null)
        {
            Vector3 position = goal.transform.position + allyPoint.right * slotOffsets[lane];
            laneGoals[lane] = Instantiate(goal, position, goal.transform.rotation, goal.transform.parent);
            laneGoals[lane].name = $"{goal.name}_Lane{lane + 1}";
        }
        return laneGoals[lane];
    }

    private void SpawnEnemy(Vector3 position, Headquarters target)
    {
        // Uses enemyData.Prefab directly. Allies go through GetSelectedPrefab instead.
        Unit enemy = Instantiate(enemyData.Prefab, position, enemySpawnPoint.rotation);
        spawnCount++;
        enemy.name = $"RangeTarget_{spawnCount}";
        if (!enemy.Initialize(enemyData, UnitForm.NormalEnemy))
        {
            Destroy(enemy.gameObject);
            return;
        }
        // 的の敵にする(体力・攻撃の倍率をかける)
        enemy.MakeTrainingTarget(enemyHpMultiplier, CurrentAttackMultiplier);
        Headquarters destination = target != null ? target : goal;
        enemy.SetTarget(destination);
        enemy.DamageTaken += HandleEnemyDamaged;
        enemies.Add(enemy);
        // Enemies bound for goal are left out of the map, and the lookup in UpdateEnemies falls
        // back to goal for them.
        if (destination != goal) enemyGoals[enemy] = destination;   // goal 以外に向かう敵は、そのゴールで突破を見る
    }

    // ------------------------------------------------------------
    // 計測の入力(広く聞くだけ。動く側には何も返さない)
    // ------------------------------------------------------------

    private void HandleEnemyDamaged(float amount, Unit attacker)
    {
        // Damage is marked as the allies' only when the attacker is in the Ally faction. Damage
        // with a null attacker counts as not theirs.
        if (meter != null) meter.AddEnemyDamage(amount, attacker != null && attacker.Faction == Faction.Ally);
    }

    private void HandleAllyDamaged(float amount, Unit attacker)
    {
        if (meter != null) meter.AddDamageTaken(amount);
    }

    private void HandleUnitDied(Unit unit)
    {
        // A kill is counted only for enemies still tracked, so enemies already removed by a breach
        // are not counted. Any other death is checked against the slots.
        if (meter != null && enemies.Contains(unit)) meter.AddKill();
        else
        {
            // 倒れた子の Id を残しておく(次の Update で演出中かを見る)
            int slot = SlotOf(unit);
            if (slot >= 0) fallenIds[slot] = unit.GetEntityId();
        }
    }

    private void HandleUnitSkillActivated(Unit unit, UnitSkillData skill, Vector3 point)
    {
        // Units that are no longer in a slot, or that belong to no slot, are not counted.
        if (meter != null && SlotOf(unit) >= 0) meter.AddSkillCast();   // 出している間だけ数える(片付けた子を足さない)
    }

    private void HandleDamageDealt(Vector3 position, float amount, DamageTargetKind kind)
    {
        // Only Heal events are counted, and the source of the heal is not checked.
        if (meter != null && kind == DamageTargetKind.Heal) meter.AddHeal(amount);
    }

    // ------------------------------------------------------------
    // 計測のまとめ
    // ------------------------------------------------------------

    /// <summary>計測の途中経過を、決まった間隔で Console に出す</summary>
    private void UpdateLog()
    {
        // Until some damage has been dealt, nothing is logged and the timer does not count down.
        if (meter == null || logInterval <= 0f || meter.TotalDamage <= 0f) return;
        logTimer -= Time.deltaTime;
        if (logTimer > 0f) return;
        logTimer = logInterval;
        Debug.Log($"[練習場] {LineupLabel} 途中経過 {meter.ToLogString()}", this);
    }

    /// <summary>この計測のまとめ(出し方と敵の攻撃の強さをそえて1行で出し、数えたものを戻す)。キャラが変わる前に出す</summary>
    private void FinishMeasurement(string reason)
    {
        if (meter == null) return;
        // The summary line is written only when something happened. Skill totals are logged and
        // every counter is reset either way.
        if (meter.TotalDamage > 0f || meter.DamageTaken > 0f)
            Debug.Log($"[練習場] {LineupLabel} まとめ({reason}・出し方 {spawnMode}・敵の攻撃 ×{CurrentAttackMultiplier:F2}){meter.ToLogString()}", this);
        SkillTally.Log($"練習場 {LineupLabel}・{reason}");     // 使ったスキルの合計もここで1行に
        SkillTally.Reset();
        meter.Reset();
        logTimer = logInterval;
        // Advances once for every closed measurement, so observers can tell the numbers were
        // reset.
        MeasurementId++;
    }

    private void GoBack()
    {
        FinishMeasurement("戻る");
        // The selection's unit is preferred, and the focused slot's unit is used when there is
        // none.
        if (TrainingRangeSelection.FromUpgradeScreen)
            TrainingRangeSelection.MarkReturn(TrainingRangeSelection.Unit != null ? TrainingRangeSelection.Unit : CurrentUnitData);   // 戻った強化画面で選ぶキャラ

        // 家のシーンを残したまま来ていたなら、このシーンを閉じてそこへ戻る
        if (HomeSceneKeeper.IsHoldingHome)
        {
            HomeSceneKeeper.CloseOver(gameObject.scene);
            return;
        }

        // 強化画面から来たならそこへ、でなければハブへ戻る
        if (!Application.CanStreamedLevelBeLoaded(homeSceneName))
        {
            Debug.LogError($"[練習場] シーン「{homeSceneName}」を読み込めません。Build Profiles の Scene List を確認してください。", this);
            return;
        }
        Time.timeScale = 1f;   // 速さの ×2/×4 を解除してから戻る
        // Tells the home scene which screen to open, based on where the player came from.
        HomeEntry.Request(TrainingRangeSelection.FromUpgradeScreen ? HomeScreenId.UnitUpgrade : HomeScreenId.Hub);
        SceneManager.LoadScene(homeSceneName, LoadSceneMode.Single);
    }
}
