/*
 * Runs the defense game's wave loop and spawns its enemies, in one of two modes: a stage mode that
 * plays a fixed list of waves, and a raid mode that builds each wave from a configuration and
 * pauses between waves for cards, events, retreat points and a final choice. Both modes drive the
 * same phase coroutines (prepare, combat, boss, result), which share the spawn-lane state and the
 * remaining-enemy counter. Raid-mode pauses work by clearing a flag, raising a GameEvents request,
 * and polling each frame until the matching handler sets the flag. The run only starts after a map
 * scene publishes its context, and ends through EndGame or when another GameEvents listener
 * reports the game over.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ゲームの進行(ウェーブ制)を管理する。
///   準備 → 戦闘 → ボス戦 → 結果 を Wave ごとに回す。
///   敵が湧く地面・敵の入口は Map シーンの MapContext が持っている。
///   Inspector の参照・敵の出現の欄は、空なら MapContext から受け取る。
///   State: Prepare → Combat → [Boss] → Result → ... → Ended
///   ステージ制は StageData のウェーブを順に、レイド制は RunConfig からウェーブを 1 枚ずつ作って実行する。
///   進行を伝えるイベントは GameEvents。
/// </summary>
public class WaveManager : MonoBehaviour
{
    /// <summary>
    /// Filled from the map context after loading only when left empty here, so a value set in the
    /// Inspector takes priority over the map's grid.
    /// </summary>
    [Header("参照")]
    [Tooltip("【S-0】空なら、マップのシーンの MapContext から受け取る(マップは別のシーンにあるため、ふだんは空)")]
    [SerializeField] private DefenseGrid grid;

    /// <summary>
    /// Unlike grid and spawn point, this has no map fallback; when it is missing, the run stops
    /// with an error before any wave begins.
    /// </summary>
    [SerializeField] private DefectionSystem defectionSystem;

    /// <summary>
    /// Also filled from the map context when empty. It remains the spawn origin whenever the map
    /// provides no entry points or none were chosen for the wave.
    /// </summary>
    [Header("敵の出現")]
    [Tooltip("敵が出てくる位置。【S-0】空なら、マップのシーンの MapContext から受け取る")]
    [SerializeField] private Transform enemySpawnPoint;

    /// <summary>
    /// Counted in unscaled time, so the timeout still runs out even when the time scale is zero.
    /// </summary>
    [Tooltip("【S-0】マップのシーンの読み込みを待つ最大の時間(秒)。過ぎたらエラーを出す")]
    [SerializeField, Min(1f)] private float mapWaitTimeout = 10f;

    /// <summary>
    /// Lanes are computed once, on first need, and then reused for the rest of this component's
    /// life, so moving bases later in the run does not move the lanes.
    /// </summary>
    [Tooltip("【フェーズ11-0e】オンなら、出現のレーンを「最前線(1番目のライン)の基地の X」に自動で合わせる。マップや基地の位置を変えても、レーンが基地とずれないようにするため。オフなら Lane Offsets X を使う")]
    [SerializeField] private bool alignLanesToFrontBases = true;

    /// <summary>
    /// Each offset is added to the spawn point's X. Example: spawn point at X 10 with the defaults
    /// gives lanes at 4, 10 and 16.
    /// </summary>
    [Tooltip("【フェーズ11-0d】出現のレーン。Enemy Spawn Point から左右にずらす量(m)。Align Lanes To Front Bases がオフの時だけ使う。通常の敵は、レーンの順番に1体ずつ振り分ける(偏りが出ないように)")]
    [SerializeField] private float[] laneOffsetsX = new float[] { -6f, 0f, 6f };

    /// <summary>
    /// Applied as a uniform offset in the range minus this value to plus this value, only to
    /// enemies placed in lane round-robin order, not to entry-point spawns.
    /// </summary>
    [Tooltip("【フェーズ11-0d】レーンの中で、左右にランダムにずらす幅(m)。同じ場所に重なって出ないようにするため")]
    [SerializeField, Min(0f)] private float laneJitterX = 1f;

    [Header("【R-6b】レイド制のUI")]
    [Tooltip("撤退ポイント・カード選択・物資表示の色とフォントを借りる UiTheme(Assets/UI/UiTheme)")]
    [SerializeField] private UiTheme uiTheme;

    /// <summary>
    /// The Y part of this offset is added to the base's deck height instead of to the base's own Y.
    /// </summary>
    [Header("占領スポーン")]
    [Tooltip("占領された基地の位置から、出現位置をずらす量(基地の手前に出すため)")]
    [SerializeField] private Vector3 occupiedSpawnOffset = new Vector3(0f, 0f, -3f);

    [Tooltip("占領スポーンの出現位置を、左右にランダムにずらす幅(m)")]
    [SerializeField, Min(0f)] private float occupiedSpawnSpreadX = 1.5f;

    /// <summary>
    /// Handed to the event presenter and the defense-line effect when they are created in Start.
    /// </summary>
    [Header("【EV-1】イベント演出")]
    [Tooltip("ボス戦・撤退戦・大群接近・賞金首の、警告の帯と画面の縁の色の設定(Assets/Data/WaveEventFx)")]
    [SerializeField] private WaveEventFxSettings eventFxSettings;

    /// <summary>
    /// Waited in scaled time after the clear reward is paid, once per wave.
    /// </summary>
    [Header("進行")]
    [Tooltip("ウェーブクリア後、次の準備に入るまでの待ち時間(秒)")]
    [SerializeField, Min(0f)] private float resultDuration = 2f;

    /// <summary>
    /// Set only in stage mode; in raid mode it stays null, and TotalWaves reads the raid config
    /// instead.
    /// </summary>
    private IReadOnlyList<WaveData> waves;
    /// <summary>
    /// Handle to the outer run coroutine, kept so that losing the headquarters or an external
    /// game-over can stop it. Pack coroutines are started separately and are not stopped through
    /// it.
    /// </summary>
    private Coroutine runRoutine;
    /// <summary>
    /// One-way guard: once true, EndGame and HandleGameEnded do nothing further, and running packs
    /// stop spawning.
    /// </summary>
    private bool isGameEnded;

    /// <summary>
    /// Used in phase events, log text and unit names. The retreat battle sets it to the wave after
    /// the retreat point.
    /// </summary>
    private int currentWaveNumber;
    /// <summary>
    /// Enemies counted for this combat phase but not yet spawned; it is decremented once per spawn,
    /// whether the spawn succeeded or not.
    /// </summary>
    private int unspawnedCount;
    /// <summary>
    /// Starts at -1 each combat phase, so the first ReportRemaining call always publishes, because
    /// a real total is never negative.
    /// </summary>
    private int lastReportedRemaining;

    /// <summary>
    /// Running counter appended to every spawned unit's name; it is never reset, so names stay
    /// distinct across waves.
    /// </summary>
    private int spawnCount;
    /// <summary>
    /// Round-robin cursor shared by entry-point spawning and lane-X spawning; it is reset to 0 only
    /// when a new set of entries is chosen.
    /// </summary>
    private int nextLane;
    /// <summary>
    /// World X of each lane, sorted left to right when taken from the front bases; empty until
    /// EnsureLanes first runs.
    /// </summary>
    private readonly List<float> laneWorldX = new List<float>();

    /// <summary>
    /// The map's entry points; set to null when the map has none, which makes every spawn use the
    /// spawn point and lanes.
    /// </summary>
    private EnemyEntrySet entrySet;
    /// <summary>
    /// Entries chosen for the current wave; refilled at the start of each prepare phase.
    /// </summary>
    private readonly List<EnemyEntryPoint> activeEntries = new List<EnemyEntryPoint>();

    // ばらばらな出現の作戦
    private readonly List<int> usedPackLanes = new List<int>();
    /// <summary>
    /// Scratch list reused by PickUnusedLane to avoid allocating on every pick.
    /// </summary>
    private readonly List<int> freeLanes = new List<int>();
    /// <summary>
    /// Number of SpawnPack coroutines still running in the current round; the random spawner waits
    /// for it to reach zero.
    /// </summary>
    private int activePackCount;

    // レイド制で、UI の返事を待つためのフラグ
    private bool decisionMade;
    /// <summary>
    /// Each flag pair is cleared before the request event is raised, so a listener that answers at
    /// once is not overwritten; the waiting coroutine then polls the flag every frame.
    /// </summary>
    private bool decisionRetreat;
    private bool cardChosen;
    private bool eventResolved;
    private bool eventAccepted;
    private bool marketClosed;
    private bool finalChoiceMade;
    /// <summary>
    /// Stays None when the final-choice dialog cannot be shown, and no branch of the run loop's
    /// switch matches None.
    /// </summary>
    private FinalChoice finalChoice;
    /// <summary>
    /// Once true, each wave after the final-choice wave, up to the final boss wave, gets the final
    /// boss added.
    /// </summary>
    private bool finalContinue;

    /// <summary>マップの入口から出すか(このウェーブの入口が選ばれていれば使う)</summary>
    private bool UsesEntries => entrySet != null && activeEntries.Count > 0;

    /// <summary>出現のレーンの数(入口を使う時は入口の数)</summary>
    private int LaneCount => UsesEntries ? activeEntries.Count : laneWorldX.Count;

    /// <summary>
    /// Subscriptions are paired one-to-one with the removals in OnDisable, so a disabled manager
    /// stops hearing headquarters loss and UI answers.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnHeadquartersDestroyed += HandleHeadquartersDestroyed;
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnRetreatDecided += HandleRetreatDecided;
        GameEvents.OnRunCardChosen += HandleRunCardChosen;
        GameEvents.OnRunEventResolved += HandleRunEventResolved;
        GameEvents.OnRunBlackMarketClosed += HandleBlackMarketClosed;
        GameEvents.OnFinalChoiceDecided += HandleFinalChoiceDecided;
    }

    private void OnDisable()
    {
        GameEvents.OnHeadquartersDestroyed -= HandleHeadquartersDestroyed;
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnRetreatDecided -= HandleRetreatDecided;
        GameEvents.OnRunCardChosen -= HandleRunCardChosen;
        GameEvents.OnRunEventResolved -= HandleRunEventResolved;
        GameEvents.OnRunBlackMarketClosed -= HandleBlackMarketClosed;
        GameEvents.OnFinalChoiceDecided -= HandleFinalChoiceDecided;
    }

    /// <summary>
    /// The effect presenters are created before the run starts, so they exist before the first
    /// phase event is raised.
    /// </summary>
    private void Start()
    {
        // イベント演出(警告の帯と画面の縁・防衛ラインの演出)を作る
        WaveEventPresenter.Create(uiTheme, eventFxSettings);
        DefenseLineFx.Create(eventFxSettings);
        runRoutine = StartCoroutine(WaitForMapThenRun());
    }

    /// <summary>
    /// マップのシーン(MapContext)が読み込まれるのを待ってから、ウェーブを始める。
    /// 待っても読み込まれなければ、エラーを出して止まる。
    /// </summary>
    private IEnumerator WaitForMapThenRun()
    {
        // Polls once per frame until a map context exists; the timeout only logs an error and
        // stops, leaving no waves running.
        float waited = 0f;
        while (MapContext.Current == null)
        {
            if (waited >= mapWaitTimeout)
            {
                Debug.LogError($"[WaveManager] {mapWaitTimeout}秒待っても、マップのシーン(MapContext)が読み込まれません。シーンに MapSceneLoader があるか確認してください。", this);
                yield break;
            }
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        // The fallbacks only fill empty fields; the entry set, by contrast, is always taken from
        // the map.
        if (grid == null) grid = MapContext.Current.Grid;
        if (enemySpawnPoint == null) enemySpawnPoint = MapContext.Current.EnemySpawnPoint;
        entrySet = MapContext.Current.EnemyEntries;
        // An entry set with zero entries is treated like none, so later code can use a null check
        // alone to decide between entries and lanes.
        if (entrySet != null && entrySet.Count == 0)
        {
            Debug.LogWarning("[WaveManager] MapContext の Enemy Entries に入口が1つもありません。Enemy Spawn Point から出します。", this);
            entrySet = null;
        }

        // Raid mode builds waves as it goes, so it checks only that the enemy pool has at least
        // one enemy; stage mode needs a selected stage with at least one wave.
        if (RunState.IsActive)
        {
            // レイド制:ウェーブは RunConfig から作るので、敵のプールだけ確かめる
            var pool = RunState.Config.EnemyPool;
            if (pool == null || pool.Enemies.Length == 0)
            {
                Debug.LogError("[WaveManager] RunConfig の Enemy Pool が空か、敵が1つも入っていません。", this);
                yield break;
            }
        }
        else
        {
            StageData stage = StageSelection.Current;
            waves = stage != null ? stage.Waves : null;
            if (waves == null || waves.Count == 0)
            {
                Debug.LogError("[WaveManager] ステージが選ばれていないか、ステージにウェーブが入っていません。", this);
                yield break;
            }
        }

        // These checks run after the mode checks, so a missing stage is reported before a missing
        // grid.
        if (grid == null || enemySpawnPoint == null)
        {
            Debug.LogError("[WaveManager] Grid、Enemy Spawn Point のどれかが未設定です(MapContext の欄も確認してください)。", this);
            yield break;
        }
        if (defectionSystem == null)
        {
            Debug.LogError("[WaveManager] Defection System が未設定です。", this);
            yield break;
        }
        if (GameEvents.CurrentConfig == null)
        {
            Debug.LogError("[WaveManager] GameBalanceConfig が渡されていません。シーンに GameBootstrap があるか確認してください。", this);
            yield break;
        }

        yield return RunWaves();
    }

    /// <summary>
    /// Raid mode hands control to its own loop and returns, so the stage loop and its victory call
    /// are skipped for raids.
    /// </summary>
    private IEnumerator RunWaves()
    {
        if (RunState.IsActive)
        {
            yield return RunRunWaves();
            yield break;
        }

        // currentWaveNumber is set before the null check, so a skipped empty wave still advances
        // the number shown for later waves.
        for (int i = 0; i < waves.Count; i++)
        {
            WaveData wave = waves[i];
            currentWaveNumber = i + 1;

            if (wave == null)
            {
                Debug.LogError($"[WaveManager] ウェーブ{currentWaveNumber}のデータが空です。飛ばします。", this);
                continue;
            }

            yield return RunPrepare(wave);
            yield return RunCombat(wave);
            yield return RunBoss(wave);
            yield return RunResult(wave);
        }

        // Reaching this line means every wave finished without the coroutine being stopped, which
        // counts as a win.
        EndGame(true);
    }

    /// <summary>
    /// レイド制のウェーブ列。
    /// ウェーブは RunConfig から 1 枚ずつ作る(ウェーブジェネレーター)。
    /// </summary>
    private IEnumerator RunRunWaves()
    {
        // Each raid wave goes through these steps: plan, apply final-boss and horde changes,
        // build, pick the bounty, run the four phases, discard the data, then handle card, trial
        // end, final choice, retreat point and between-wave event, in that order.
        RunConfig config = RunState.Config;

        // レイドの報酬と好感度の記録
        RunRewardTracker.Create();
        // The trackers and UI panels are created once per raid, before the first wave.
        RaidAffectionTracker.Create();

        // 物資の表示・撤退ポイント・強化カード・イベント・闇市の UI
        RunLootHud.Create(uiTheme);
        RunItemToast.Create(uiTheme);
        RetreatPointPanel.Create(uiTheme);
        RunCardPanel.Create(uiTheme);
        RunEventPanel.Create(uiTheme);
        BlackMarketPanel.Create(uiTheme);

        // チュートリアルのレイドなら教えを、そうでなければヒントを出す
        if (config.IsTutorial)
        {
            TutorialDirector.Create(uiTheme, config.TutorialData);
        }
        else
        {
            BattleHintDirector.Create(uiTheme);
        }

        // 終章のレイド(チュートリアルを除く)の演出
        if (config.IsFinalChapter && !config.IsTutorial)
        {
            FinalChapterDirector.Create(config);
        }

        // イベントの予約と続行の記録を消しておく
        pendingHorde = null;
        pendingBounty = null;
        finalContinue = false;

        // Never below 1. The same start wave is also passed to WaveGenerator.Build below.
        int wave = Mathf.Max(1, RunState.StartWave);   // 開発用:途中のウェーブから始められる
        while (wave <= config.MaxWaves)
        {
            // 開発用:ウェーブスキップが予約されていれば、そのウェーブへ飛ぶ
            int jump = DevWaveJump.Take();
            // A jump is taken only forward and only within MaxWaves. Example: at wave 2 with
            // MaxWaves 10, a jump to 5 is used, while a jump to 1 or 12 is ignored.
            if (jump > wave && jump <= config.MaxWaves)
            {
                Debug.Log($"[レイド] 開発用:ウェーブ{wave}〜{jump - 1}を飛ばして、ウェーブ{jump}から始めます。", this);
                wave = jump;
            }

            WavePlan plan = WaveGenerator.Plan(config, RunState.Seed, wave);

            // 終章:続行を選んだあと、ラスボスのウェーブまでは毎ウェーブ、ラスボスを出す
            if (finalContinue && wave > config.FinalChoiceWave && wave <= config.FinalBossWave &&
                config.FinalBoss != null)
            {
                plan = WithFinalBoss(plan, config);
            }

            // イベントで予約されたウェーブの変化を反映する
            RunEventData horde = pendingHorde;
            pendingHorde = null;
            if (horde != null)
            {
                plan = horde.ApplyTo(plan);
                RunState.SetEventRarityBonus(horde.RarityDepthBonus);
            }

            WaveData data = WaveGenerator.Build(config, RunState.Seed, plan, RunState.StartWave);
            RunState.SetPlan(plan);
            currentWaveNumber = wave;

            RunState.SetWave(wave);

            // このウェーブの賞金首(前の撤退ポイントで依頼を受けていれば出す)
            activeBounty = null;
            activeBountyEnemy = null;
            RunEventData bounty = pendingBounty;
            pendingBounty = null;
            if (bounty != null)
            {
                activeBountyEnemy = RunEventPicker.PickBountyEnemy(data, RunState.Seed, wave);
                if (activeBountyEnemy != null) activeBounty = bounty;
                else Debug.LogWarning($"[イベント] ウェーブ{wave}に敵がいないので、賞金首を出せませんでした。", this);
            }

            // Only a log line, summarising the plan and the groups for tuning.
            Debug.Log($"[生成] ウェーブ{wave} 修飾子:{plan.ModifierName} 敵{data.TotalEnemyCount}体(予算 {plan.Budget:F0})" +
                      $" HP×{plan.HpMultiplier:F2} 攻撃×{plan.AttackMultiplier:F2} 物資×{plan.LootMultiplier:F2}" +
                      (plan.HasBoss ? $" ボス:{plan.Boss.Id}" : "") +
                      (plan.Modifier != null && plan.Modifier.FavoredEnemy != null ? $" 多い敵:{plan.Modifier.FavoredEnemy.Id}" : "") +
                      $" 内訳:{DescribeGroups(data)}" +
                      (horde != null ? $" イベント:{horde.Id}(深さ +{horde.RarityDepthBonus})" : "") +
                      (activeBounty != null ? $" 賞金首:{activeBountyEnemy.Id}" : ""), this);

            yield return RunPrepare(data);
            yield return RunCombat(data);
            yield return RunBoss(data);
            yield return RunResult(data);

            // Wave data is discarded right after the phases, and the bounty fields are cleared,
            // before any between-wave UI runs.
            WaveGenerator.Discard(data);
            RunState.SetEventRarityBonus(0);
            activeBounty = null;
            activeBountyEnemy = null;

            // 3つから1つ選ぶ。入るカードが無ければ飛ばす
            if (config.IsCardWave(wave))
            {
                // The card wait is skipped when the draw returns no cards, so a card wave with an
                // empty pool goes straight on.
                List<RunCardData> cards = RunCardPicker.Draw(config, RunState.Seed, wave);
                if (cards.Count > 0)
                {
                    cardChosen = false;
                    Debug.Log($"[レイド] 強化カードを選びます(ウェーブ{wave}・候補 {cards.Count}枚)。", this);
                    GameEvents.RaiseRunCardOffered(cards, wave);
                    while (!cardChosen) yield return null;
                }
            }

            // The trial end runs before the final choice and retreat point checks, and ends as a
            // retreat whichever answer the player gives, without a retreat battle.
            if (TrialMode.IsLastWave(config, wave))
            {
                // 体験版の範囲はここで終わり。脱出の返事を待ち、撤退戦なしで終わる
                decisionMade = false;
                Debug.Log($"[体験版] ウェーブ{wave}で体験版の範囲の終わりです。脱出を待ちます。", this);
                GameEvents.RaiseRetreatPointReached(wave, config.MaxWaves);
                while (!decisionMade) yield return null;

                RunState.MarkRetreatPointPassed();
                Debug.Log($"[体験版] ウェーブ{wave}で、撤退戦なしで脱出します。", this);
                StoryProgress.SetFlag("trial_end_reached", true);
                RunState.SetOutcome(RunOutcome.Retreated);   // 脱出できたので物資は残る
                EndGame(true);
                yield break;
            }

            // When the dialog cannot open, the choice stays None, no case matches, and the wave
            // goes on to the normal retreat point and event checks.
            if (config.IsFinalChoicePoint(wave))
            {
                // 終章:撤退/続行/離反 のどれになるかを待つ
                yield return WaitForFinalChoice(wave);

                switch (finalChoice)
                {
                    case FinalChoice.Retreat:
                        RunState.MarkRetreatPointPassed();
                        Debug.Log($"[レイド] 終章:ウェーブ{wave}で撤退を選びました。撤退戦なしで脱出します。", this);
                        RunState.SetOutcome(RunOutcome.Retreated);   // 脱出できたので物資は残る
                        EndGame(true);
                        yield break;

                    case FinalChoice.Defection:
                        // 部隊の離反。全滅として終わる
                        Debug.Log($"[レイド] 終章:ウェーブ{wave}で部隊が離反しました。全滅として終わります。", this);
                        EndGame(false);
                        yield break;

                    case FinalChoice.Continue:
                        // ラスボスへの続行。このウェーブの撤退ポイントとイベントは飛ばす
                        RunState.MarkRetreatPointPassed();
                        finalContinue = true;
                        Debug.Log($"[レイド] 終章:ウェーブ{wave}で続行を選びました。ウェーブ{wave + 1}〜{config.FinalBossWave}は毎ウェーブ、ラスボスが出ます。", this);
                        // Advancing here and continuing skips this wave's retreat point and
                        // between-wave event, since the loop's own increment at the end is never
                        // reached.
                        wave++;
                        continue;
                }
            }

            // A black market at this point runs before the retreat question and also blocks the
            // bounty offer that advancing would otherwise bring.
            if (config.IsRetreatPoint(wave))
            {
                // 撤退ポイント。闇市が出れば、先に済ませる
                RunEventData market = RunEventPicker.PickAtRetreatPoint(config, RunState.Seed, wave, RunState.PassedRetreatPoints);
                if (market != null) yield return WaitForBlackMarket(market, wave);

                decisionMade = false;
                Debug.Log($"[レイド] 撤退ポイント到達(ウェーブ{wave})。進むか撤退かを待ちます。", this);
                GameEvents.RaiseRetreatPointReached(wave, config.MaxWaves);
                while (!decisionMade) yield return null;

                RunState.MarkRetreatPointPassed();

                // Retreating runs one extra battle with no boss, and only then records the raid as
                // retreated with the loot kept.
                if (decisionRetreat)
                {
                    Debug.Log($"[レイド] ウェーブ{wave}で撤退を選びました。撤退戦を始めます。", this);
                    yield return RunRetreatBattle(wave);
                    RunState.SetOutcome(RunOutcome.Retreated);   // 脱出できたので物資は残る
                    EndGame(true);
                    yield break;
                }

                Debug.Log($"[レイド] ウェーブ{wave}の撤退ポイントを、進むを選んで通過しました。", this);

                // 進むを選んだ時だけ、賞金首の依頼を出す(闇市が出た時は出さない)
                RunEventData bountyOffer = market == null
                    ? RunEventPicker.PickAfterAdvance(config, RunState.Seed, wave) : null;
                if (bountyOffer != null)
                {
                    yield return WaitForEventChoice(bountyOffer, wave + 1);
                    if (eventAccepted) pendingBounty = bountyOffer;   // 受けなければ記録しない
                }
            }

            // ウェーブのあいだのイベント
            RunEventData offered = RunEventPicker.PickBetweenWaves(config, RunState.Seed, wave);
            // A forced event skips the choice UI and is announced as accepted. An offered event
            // becomes the next wave's horde only if accepted and of Horde type.
            if (offered != null && offered.Forced)
            {
                // 断れないイベントは、そのまま次のウェーブに反映する
                Debug.Log($"[イベント] {offered.Id} が定期で起こります(対象:ウェーブ{wave + 1})。", this);
                pendingHorde = offered;
                GameEvents.RaiseRunEventResolved(offered, true);
            }
            else if (offered != null)
            {
                yield return WaitForEventChoice(offered, wave + 1);
                if (eventAccepted && offered.Type == RunEventType.Horde) pendingHorde = offered;
            }

            wave++;
        }

        // Reached only when the loop passes MaxWaves without any earlier end.
        RunState.SetOutcome(RunOutcome.Completed);
        EndGame(true);
    }

    // ----- 撤退ポイントの会話と、撤退戦 ----------------

    /// <summary>
    /// 撤退戦を 1 ウェーブぶんだけ実行する。
    /// 未確保の物資に応じて、敵の強さの倍率が付く。ボスは出さない。
    /// </summary>
    private IEnumerator RunRetreatBattle(int fromWave)
    {
        // The multiplier is derived from the loot not yet secured and is stored in RunState before
        // the battle wave is planned and built.
        RunConfig config = RunState.Config;
        float multiplier = config.GetRetreatBattleMultiplier(RunLoot.Unsecured);
        RunState.BeginRetreatBattle(multiplier);

        // The retreat battle counts as the wave after the retreat point, for display and RunState.
        int wave = fromWave + 1;
        currentWaveNumber = wave;
        RunState.SetWave(wave);

        WavePlan plan = WaveGenerator.PlanRetreatBattle(config, wave);
        // Built with 1 where normal raid waves pass the run's start wave.
        WaveData data = WaveGenerator.Build(config, RunState.Seed, plan, 1);
        RunState.SetPlan(plan);

        Debug.Log($"[レイド] 撤退戦 開始(敵の強さ ×{multiplier:F2}・未確保 {RunLoot.Unsecured}・敵{data.TotalEnemyCount}体)", this);
        GameEvents.RaiseRetreatBattleStarted(multiplier);

        yield return RunPrepare(data);
        // Only prepare and combat run. If the headquarters falls during this battle, the run
        // coroutine is stopped and the raid is recorded as wiped instead of retreated.
        yield return RunCombat(data);
        // ボスは撤退戦に出さない

        WaveGenerator.Discard(data);
        Debug.Log("[レイド] 撤退戦に勝ちました。", this);
    }

    /// <summary>次のウェーブに反映するイベント(大群など)。</summary>
    private RunEventData pendingHorde;

    // 撤退ポイントで受けた賞金首の依頼は、次のウェーブに予約して、そのウェーブで賞金首を出す
    private RunEventData pendingBounty;
    /// <summary>
    /// Set only for the wave the bounty is spawned in, and cleared after that wave; RunCombat
    /// spawns the bounty only when both this and the enemy below are set.
    /// </summary>
    private RunEventData activeBounty;
    private UnitData activeBountyEnemy;

    /// <summary>強化カードが選ばれた。null なら選ばずに資金を受け取る。</summary>
    private void HandleRunCardChosen(RunCardData card)
    {
        // Buffs and skip funds apply only in raid mode, but the chosen flag is set either way, so
        // a waiting loop never stalls.
        if (RunState.IsActive)
        {
            if (card != null)
            {
                RunBuffs.Add(card);
                Debug.Log($"[レイド] 強化カード「{card.DisplayName}」を選びました。{RunBuffs.BuildSummary()}", this);
            }
            else if (EconomyManager.Instance != null && RunState.Config.CardSkipFunds > 0)
            {
                // カードを選ばなかった時は、RunConfig の資金を受け取る
                EconomyManager.Instance.Add(RunState.Config.CardSkipFunds);
                Debug.Log($"[レイド] 強化カードを選ばず、資金を受け取りました。", this);
            }
            GameEvents.RaiseRunLootChanged(RunLoot.Unsecured, RunLoot.Secured);
        }
        cardChosen = true;
    }

    /// <summary>イベントを受けるか断るかが決まるまで、待つ。</summary>
    private IEnumerator WaitForEventChoice(RunEventData offered, int targetWave)
    {
        // Both flags are reset before raising, so a refusal leaves eventAccepted false for the
        // caller to read afterwards.
        eventResolved = false;
        eventAccepted = false;
        Debug.Log($"[イベント] {offered.Id} が出ました(対象:ウェーブ{targetWave})。選択を待ちます。", this);
        GameEvents.RaiseRunEventOffered(offered, targetWave);
        while (!eventResolved) yield return null;
    }

    /// <summary>
    /// Also called for forced events, which the run loop itself raises as accepted; at that point
    /// no coroutine is waiting, so only the log and flags change.
    /// </summary>
    private void HandleRunEventResolved(RunEventData data, bool accepted)
    {
        eventAccepted = accepted;
        eventResolved = true;
        Debug.Log($"[イベント] {(data != null ? data.Id : "?")} を{(accepted ? "受けました" : "断りました")}。", this);
    }

    /// <summary>闇市が閉まるまで、待つ。</summary>
    private IEnumerator WaitForBlackMarket(RunEventData market, int retreatWave)
    {
        // The closed flag is set by HandleBlackMarketClosed; a negative box index means the player
        // left without buying.
        marketClosed = false;
        Debug.Log($"[イベント] {market.Id} が出ました(ウェーブ{retreatWave}の撤退ポイント・未確保 {RunLoot.Unsecured})。選択を待ちます。", this);
        GameEvents.RaiseRunBlackMarketOffered(market);
        while (!marketClosed) yield return null;
    }

    private void HandleBlackMarketClosed(RunEventData data, int boxIndex)
    {
        marketClosed = true;
        if (boxIndex < 0)
            Debug.Log($"[イベント] {(data != null ? data.Id : "?")} で何も買わずに立ち去りました。", this);
    }

    // ----- 終章の選択 -------

    /// <summary>撤退ポイントで、撤退するか進むかの結果。</summary>
    private void HandleRetreatDecided(bool retreat)
    {
        // Answers both the normal retreat point and the trial end; only the normal retreat point
        // reads decisionRetreat.
        decisionRetreat = retreat;
        decisionMade = true;
    }

    private void HandleFinalChoiceDecided(FinalChoice choice)
    {
        finalChoice = choice;
        finalChoiceMade = true;
    }

    /// <summary>
    /// 終章の選択の会話が終わるまで、待つ。
    /// 会話を出せなければ、選択なしのまま続ける。
    /// </summary>
    private IEnumerator WaitForFinalChoice(int waveNumber)
    {
        // The choice is reset to None first, so a failed dialog open leaves no value from an
        // earlier final choice.
        finalChoice = FinalChoice.None;
        finalChoiceMade = false;
        Debug.Log($"[レイド] 終章の選択の撤退ポイント(ウェーブ{waveNumber})。会話の結果を待ちます。", this);

        // The raise reports whether a dialog actually opened; waiting without one would never end,
        // so this returns at once instead.
        bool opened = GameEvents.RaiseFinalChoiceReached(waveNumber);
        if (!opened)
        {
            yield break;
        }

        while (!finalChoiceMade) yield return null;
    }

    /// <summary>
    /// ラスボスのウェーブを作る。ボスが出るウェーブは予算をそのまま、出ないウェーブは予算に
    /// 護衛の割合を掛けて、ラスボスを乗せる。修飾子と倍率はそのままにする。
    /// </summary>
    private static WavePlan WithFinalBoss(WavePlan plan, RunConfig config)
    {
        // Example: budget 100 and escort rate 0.5 on a wave with no boss gives 50 for the escorts;
        // a wave that already had a boss keeps 100, and its boss is replaced by the final boss.
        float escort = plan.HasBoss ? plan.Budget : plan.Budget * config.BossWaveEscortRate;
        return new WavePlan(plan.WaveNumber, plan.IsRetreatBattle, plan.Modifier, config.FinalBoss,
                            escort, plan.HpMultiplier, plan.AttackMultiplier,
                            plan.LootMultiplier, plan.FundsMultiplier, plan.MaxEnemiesMultiplier);
    }

    /// <summary> 表示用のウェーブの総数(ステージのウェーブ数か、レイド制の MaxWaves)</summary>
    private int TotalWaves => RunState.IsActive ? RunState.Config.MaxWaves : waves.Count;

    // ----- 段階(Phase) ------------------------------------------------

    private IEnumerator RunPrepare(WaveData wave)
    {
        // このウェーブで使う入口を選ぶ
        ChooseEntries();

        // Entries are chosen before this event is raised, so listeners see the new wave's entries
        // before the prepare phase begins.
        GameEvents.RaiseWavePhaseChanged(WavePhase.Prepare, currentWaveNumber, TotalWaves);

        // 全部の基地を治す
        grid.RepairAllBases();

        // Takes the wave's own prepare time, with the balance config's value passed in as the
        // default.
        float remaining = wave.GetPrepareDuration(GameEvents.CurrentConfig.PrepareDuration);
        Debug.Log($"[ウェーブ] ウェーブ{currentWaveNumber} 準備開始({remaining}秒)", this);

        // チュートリアルのレイドでは、準備時間を止められる
        bool canHold = RunState.IsActive && RunState.Config != null && RunState.Config.IsTutorial;
        // Counts down in scaled time and reports each frame. Holding only pauses the countdown in
        // a tutorial raid; the final report of 0 runs after the loop.
        while (remaining > 0f)
        {
            GameEvents.RaisePrepareTimeChanged(remaining);
            bool held = canHold && GameEvents.IsPrepareHeld;
            if (!held) remaining -= Time.deltaTime;
            yield return null;
        }
        GameEvents.RaisePrepareTimeChanged(0f);
    }

    /// <summary>
    /// Spawn order: defection enemies, then the bounty, then the wave's own enemies; the phase ends
    /// only once no live or concealed enemy remains.
    /// </summary>
    private IEnumerator RunCombat(WaveData wave)
    {
        GameEvents.RaiseWavePhaseChanged(WavePhase.Combat, currentWaveNumber, TotalWaves);

        // 裏切り抽選で出る敵を、先に受け取る
        List<SpawnRequest> pending = defectionSystem.RollForWave();

        // 抽選で出る敵と賞金首も、まだ出していない数に含める
        bool bounty = activeBounty != null && activeBountyEnemy != null;
        // Example: 10 wave enemies, 2 defection spawns and a bounty give 13, so the HUD's first
        // remaining count includes enemies not yet spawned.
        unspawnedCount = wave.TotalEnemyCount + pending.Count + (bounty ? 1 : 0);
        lastReportedRemaining = -1;

        Debug.Log($"[ウェーブ] ウェーブ{currentWaveNumber} 戦闘開始" +
                  $"(ウェーブの敵 {wave.TotalEnemyCount}体 + 抽選で出る敵 {pending.Count}体)", this);

        ReportRemaining();

        // 抽選で出る敵は、占領された基地があればその位置から出す(SpawnRequest.SourceBase)
        foreach (SpawnRequest request in pending)
        {
            SpawnFromRequest(request);
            unspawnedCount--;
            ReportRemaining();
        }

        // 賞金首(依頼を受けていれば、このウェーブに1体だけ出す)
        if (bounty)
        {
            SpawnBounty(activeBounty, activeBountyEnemy);
            unspawnedCount--;
            ReportRemaining();
        }

        // ばらばらな出現の作戦があれば、群れに分けて出す
        SpawnRandomness randomness = wave.SpawnRandomness;
        if (randomness != null && randomness.Enabled)
        {
            yield return SpawnWaveEnemiesRandom(wave, randomness);
        }
        else
        {
            yield return SpawnWaveEnemiesInOrder(wave);
        }

        // 敵(潜っている敵も含む)がいなくなるまで待つ
        while (UnitRegistry.Enemies.Count + UnitRegistry.ConcealedEnemyCount > 0)
        {
            ReportRemaining();
            yield return null;
        }
        ReportRemaining();
    }

    /// <summary>グループの順に1体ずつ出す(ばらばらな出現の作戦を使わない時)。</summary>
    private IEnumerator SpawnWaveEnemiesInOrder(WaveData wave)
    {
        // Null groups are skipped with a warning, but their count is still included in
        // unspawnedCount, so the shown remaining total can stay above zero until the live enemies
        // are gone.
        foreach (EnemyGroup group in wave.EnemyGroups)
        {
            if (group == null || group.Enemy == null)
            {
                Debug.LogWarning("[WaveManager] 敵グループの Enemy が空です。飛ばします。", this);
                continue;
            }

            for (int i = 0; i < group.Count; i++)
            {
                SpawnWaveEnemy(group.Enemy);
                unspawnedCount--;
                ReportRemaining();

                // No wait follows the last spawn, so combat moves straight on to waiting for the
                // live enemies.
                if (unspawnedCount > 0)
                {
                    yield return WaitWhileReporting(group.SpawnInterval);
                }
            }
        }
    }

    /// <summary>
    /// ウェーブの敵を混ぜて並べ、群れに分けて出す。
    /// 同時に出す群れは、それぞれ別のレーンから出す。群れがすべて出し終わったら、少し空けて次へ進む。
    /// </summary>
    private IEnumerator SpawnWaveEnemiesRandom(WaveData wave, SpawnRandomness randomness)
    {
        // The whole wave is flattened into one list of single enemies; packs then take consecutive
        // slices of it.
        List<EnemyGroup> order = BuildMixedOrder(wave, randomness.MixStrength);

        EnsureLanes();
        // The main lane is chosen once per wave, and only the first pack of each round can be
        // drawn to it.
        int primaryLane = LaneCount > 0 ? Random.Range(0, LaneCount) : -1;
        Debug.Log($"[出現] ウェーブ{currentWaveNumber} 主攻レーン:{primaryLane + 1}番目(左から)", this);

        int next = 0;
        int packNumber = 0;
        while (next < order.Count)
        {
            // Each round decides how many packs start together; the lane lists and the pack
            // counter are reset for the round.
            int target = randomness.RollSimultaneousPackCount(LaneCount);
            usedPackLanes.Clear();
            activePackCount = 0;
            for (int pack = 0; pack < target && next < order.Count; pack++)
            {
                packNumber++;
                // Pack size is clipped to what is left. Example: 10 enemies with packs of 4 and 3
                // in the first round leaves next at 7, so the following round has only 3 to share
                // out.
                int members = Mathf.Min(randomness.RollPackSize(), order.Count - next);
                // The first pack may use the main lane, while later packs in the same round prefer
                // lanes not yet used in it.
                int lane = (pack == 0 ? PickPackLane(primaryLane, randomness.PrimaryLaneChance)
                                      : PickUnusedLane());
                usedPackLanes.Add(lane);
                // 密集なら狭くまとめ、散開なら広く散らす
                bool dense = randomness.RollDense();
                float spreadX = dense ? randomness.DenseSpreadX : randomness.ScatterSpreadX;

                string simText = target > 1 ? " 【同時攻撃】" : "";
                Debug.Log($"[出現] ウェーブ{currentWaveNumber} 群れ{packNumber}:{members}体 レーン{lane + 1} {(dense ? "密集" : "散開")}{simText}", this);

                // The slice is copied before next moves on, so each pack owns its members.
                List<EnemyGroup> planned = order.GetRange(next, members);
                next += members;
                activePackCount++;
                // Packs run as separate coroutines, so a round's packs spawn at the same time;
                // each one lowers activePackCount when it finishes.
                StartCoroutine(SpawnPack(planned, lane, spreadX, randomness));
            }

            // この群れがすべて出し終わるまで待ち、そのあと少し空ける
            while (activePackCount > 0)
            {
                // Keeps the HUD count updated while the packs spawn, then pauses before the next
                // round only if enemies remain.
                ReportRemaining();
                yield return null;
            }
            if (next < order.Count)
            {
                yield return WaitWhileReporting(randomness.RollPackPause());
            }
        }
    }

    /// <summary>1つの群れを、同じレーンから短い間隔で続けて出す。出し終わったら群れの数を減らす。</summary>
    private IEnumerator SpawnPack(List<EnemyGroup> members, int lane, float spreadX, SpawnRandomness randomness)
    {
        // The interval after each member uses that member's group interval, scaled by a fresh
        // roll; no wait follows the last member.
        for (int i = 0; i < members.Count; i++)
        {
            // Needed because this coroutine is not stopped with the run coroutine; after game end,
            // it stops spawning but still reaches the counter decrement.
            if (isGameEnded) break;

            EnemyGroup group = members[i];

            // 同じレーンで重なって湧かないよう、出す位置を都度選ぶ
            SpawnUnit(group.Enemy, UnitForm.NormalEnemy, GetLanePosition(lane, spreadX, randomness.DepthJitterZ));
            unspawnedCount--;
            ReportRemaining();

            if (i < members.Count - 1)
            {
                // グループの間隔に、群れの中の間隔の倍率を掛けて待つ
                yield return WaitWhileReporting(group.SpawnInterval * randomness.RollIntervalScale());
            }
        }
        // Reached whether the loop ended normally or by breaking, so the round's wait loop always
        // sees this pack finish.
        activePackCount--;
    }

    /// <summary>同時攻撃の2つ目以降の群れに、まだ使っていないレーンを選ぶ(なければ任意のレーン)。</summary>
    private int PickUnusedLane()
    {
        // Returns -1 when there are no lanes; GetLanePosition handles -1 as an out-of-range lane.
        int lanes = LaneCount;
        if (lanes == 0) return -1;

        freeLanes.Clear();
        for (int lane = 0; lane < lanes; lane++)
        {
            if (!usedPackLanes.Contains(lane)) freeLanes.Add(lane);
        }
        // If every lane is taken, for example 4 packs on 3 lanes, any lane may repeat.
        if (freeLanes.Count == 0) return Random.Range(0, lanes);
        return freeLanes[Random.Range(0, freeLanes.Count)];
    }

    /// <summary>
    /// 通常の敵を、各グループを混ぜた順に並べる。
    /// 「どれだけ混ぜるか」は Spawn Randomness の Mix Strength で調整する(0 で混ぜない・大きいほど混ぜる)。
    /// </summary>
    private List<EnemyGroup> BuildMixedOrder(WaveData wave, float mixStrength)
    {
        // Used as the divisor for the order keys; the floor of 1 avoids dividing by zero.
        int total = Mathf.Max(1, wave.TotalEnemyCount);
        // 並んだ位置(0〜1)にランダムなずれを足したものを基準に並べ替える
        List<(EnemyGroup Group, float Key)> items = new List<(EnemyGroup, float)>(total);

        foreach (EnemyGroup group in wave.EnemyGroups)
        {
            if (group == null || group.Enemy == null)
            {
                Debug.LogWarning("[WaveManager] 敵グループの Enemy が空です。飛ばします。", this);
                continue;
            }

            for (int i = 0; i < group.Count; i++)
            {
                // Key is the enemy's position in the list as a fraction of the total, plus noise.
                // Example with 4 enemies: base keys 0, 0.25, 0.5, 0.75; with mix strength 0 the
                // order stays the same, and with strength 1 the noise is larger than the 0.25
                // spacing, so enemies can overtake others from earlier groups.
                float key = items.Count / (float)total + Random.Range(0f, mixStrength);
                items.Add((group, key));
            }
        }

        // Ascending sort by key; only the groups are kept, one entry per enemy.
        items.Sort((a, b) => a.Key.CompareTo(b.Key));

        List<EnemyGroup> result = new List<EnemyGroup>(items.Count);
        foreach ((EnemyGroup group, float key) in items) result.Add(group);
        return result;
    }

    /// <summary>
    /// 最初の群れを出すレーンを決める。primaryLaneChance の確率で主攻レーンを選び、それ以外はランダムなレーンにする。
    /// </summary>
    private int PickPackLane(int primaryLane, float primaryLaneChance)
    {
        int lanes = LaneCount;
        if (lanes == 0) return -1;

        // With no main lane (-1), the chance is skipped and a random lane is used.
        if (primaryLane >= 0 && Random.value < primaryLaneChance)
        {
            return primaryLane;
        }

        return Random.Range(0, lanes);
    }

    /// <summary>レーン(入口を使う時は入口)の位置から、左右と奥行きをランダムにずらした出現位置。レーンが範囲外なら、入口はランダムに選び、レーンは Enemy Spawn Point の X のまま。</summary>
    private Vector3 GetLanePosition(int lane, float spreadX, float depthZ)
    {
        if (UsesEntries)
        {
            // A lane outside the entry list, including -1, falls back to a random entry rather
            // than failing.
            EnemyEntryPoint entry = lane >= 0 && lane < activeEntries.Count
                ? activeEntries[lane]
                : activeEntries[Random.Range(0, activeEntries.Count)];
            return entry.GetSpawnPosition(spreadX, depthZ);
        }

        // In lane mode, X is replaced by the lane's X only for a valid lane; jitter on X and Z is
        // then added to the spawn point position.
        Vector3 position = enemySpawnPoint.position;
        if (lane >= 0 && lane < laneWorldX.Count) position.x = laneWorldX[lane];
        position.x += Random.Range(-spreadX, spreadX);
        position.z += Random.Range(-depthZ, depthZ);
        return position;
    }

    /// <summary>
    /// Called by every lane-based spawn path, so the lanes exist before the first read whichever
    /// path runs first.
    /// </summary>
    private void EnsureLanes()
    {
        // Any non-empty list counts as built, so BuildLanes runs at most once while lanes were
        // found.
        if (laneWorldX.Count > 0) return;

        // 一度組んだレーンは使い回す
        BuildLanes();
    }

    /// <summary>
    /// 敵が出るレーンの X 座標を決める。
    ///   基地に合わせる(<see cref="alignLanesToFrontBases"/>)と、最前線(1番目のライン)の基地の
    ///   X を小さい順に並べたものがレーンになる。
    ///   それで決まらなければ Lane Offsets X を使う。
    /// </summary>
    private void BuildLanes()
    {
        laneWorldX.Clear();

        // Uses the first line of the grid as the front; null bases are skipped.
        if (alignLanesToFrontBases && grid != null && grid.Lines.Count > 0 && grid.Lines[0] != null)
        {
            IReadOnlyList<DefenseBase> front = grid.Lines[0].Bases;
            for (int i = 0; i < front.Count; i++)
            {
                if (front[i] != null) laneWorldX.Add(front[i].transform.position.x);
            }
            // Sorting makes lane 0 the leftmost, which the spawn logs count as position 1 from the
            // left.
            laneWorldX.Sort();
        }

        // Offsets are used only when the bases gave no lanes; if both are empty, LaneCount is 0
        // and spawns fall back to the spawn point's X.
        if (laneWorldX.Count == 0 && laneOffsetsX != null)
        {
            for (int i = 0; i < laneOffsetsX.Length; i++)
            {
                laneWorldX.Add(enemySpawnPoint.position.x + laneOffsetsX[i]);
            }
        }

        Debug.Log($"[WaveManager] 敵の出現レーンの X:{string.Join(" / ", laneWorldX)}", this);
    }

    /// <summary>
    /// A wave without a boss returns at once, without raising the boss phase.
    /// </summary>
    private IEnumerator RunBoss(WaveData wave)
    {
        BossData bossData = wave.Boss;
        if (bossData == null) yield break;

        GameEvents.RaiseWavePhaseChanged(WavePhase.Boss, currentWaveNumber, TotalWaves);

        // 入口を使う時は、ランダムな入口から出す
        Vector3 spawnPosition = UsesEntries
            ? GetLanePosition(Random.Range(0, activeEntries.Count), 0f, 0f)
            : enemySpawnPoint.position;

        // ばらばらな出現の作戦で指定があれば、ボスもランダムなレーンから出す
        SpawnRandomness randomness = wave.SpawnRandomness;
        // The random-lane option overrides the entry pick above, with no spread or depth jitter,
        // so the boss appears exactly at the lane or entry point.
        if (randomness != null && randomness.Enabled && randomness.RandomizeBossLane)
        {
            EnsureLanes();
            int lane = LaneCount > 0 ? Random.Range(0, LaneCount) : -1;
            spawnPosition = GetLanePosition(lane, 0f, 0f);
            Debug.Log($"[出現] ウェーブ{currentWaveNumber} ボスのレーン:{lane + 1}番目(左から)", this);
        }

        // A failed boss spawn skips the boss fight and the result still follows, since the wave is
        // treated as cleared.
        Unit boss = SpawnUnit(bossData, UnitForm.Boss, spawnPosition);

        // After a successful spawn, the wait loop uses Unity's null check, so a destroyed boss
        // object also ends the wait, not only a dead one.
        if (boss == null)
        {
            Debug.LogError($"[WaveManager] ウェーブ{currentWaveNumber}のボスを出せませんでした。ボス戦を飛ばします。", this);
            yield break;
        }

        Debug.Log($"[ウェーブ] ウェーブ{currentWaveNumber} ボス戦開始({bossData.Id})", this);
        GameEvents.RaiseBossSpawned(boss);

        while (boss != null && !boss.IsDead) yield return null;

        // Raised after the wait, so listeners hear of the defeat before the result phase starts.
        Debug.Log($"[ウェーブ] ウェーブ{currentWaveNumber} ボス撃破({bossData.Id})", this);
        GameEvents.RaiseBossDefeated(bossData);
    }

    /// <summary>
    /// The reward is paid only if an economy manager exists, but the cleared event still carries
    /// the full reward amount.
    /// </summary>
    private IEnumerator RunResult(WaveData wave)
    {
        GameEvents.RaiseWavePhaseChanged(WavePhase.Result, currentWaveNumber, TotalWaves);

        // 報酬
        int reward = wave.ClearReward;
        if (EconomyManager.Instance != null)
        {
            EconomyManager.Instance.Add(reward);
        }

        Debug.Log($"[ウェーブ] ウェーブ{currentWaveNumber} クリア(報酬 +{reward})", this);
        GameEvents.RaiseWaveCleared(currentWaveNumber, reward);

        // This pause sets the gap between waves; raid-mode card and event prompts come only after
        // it.
        yield return new WaitForSeconds(resultDuration);
    }

    // ----- 出現 --------

    /// <summary>待っている間も、残り数を発表しながら待つ。</summary>
    private IEnumerator WaitWhileReporting(float seconds)
    {
        // Counts in scaled time and reports every frame, so deaths during spawn gaps still update
        // the HUD.
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            ReportRemaining();
            elapsed += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// HUD に出す「残りの敵」。まだ出していない数と、生きている敵(潜っている敵も含む)を足す。
    /// </summary>
    private void ReportRemaining()
    {
        // Concealed enemies are counted, so an enemy that has gone under is still shown as
        // remaining.
        int total = unspawnedCount + UnitRegistry.Enemies.Count + UnitRegistry.ConcealedEnemyCount;
        // 変わっていなければ発表しない
        if (total == lastReportedRemaining) return;
        // Publishing only on change avoids raising the same count every frame.
        lastReportedRemaining = total;
        GameEvents.RaiseEnemyRemainingChanged(total);
    }

    /// <summary>
    /// ウェーブの通常の敵を、入口かレーンの順番に1体ずつ出す。
    /// </summary>
    private void SpawnWaveEnemy(UnitData data)
    {
        // The spawn result is ignored here; callers decrement the unspawned count whether or not
        // the unit was created.
        SpawnUnit(data, UnitForm.NormalEnemy, GetEnemySpawnPosition());
    }

    /// <summary>
    /// 依頼を受けて出す、賞金首。名前に印を付け、賞金首の強化とマーカーを乗せる。
    /// </summary>
    private void SpawnBounty(RunEventData bountyData, UnitData enemy)
    {
        // A failed spawn silently skips the bounty marker and event, though RunCombat still counts
        // the bounty as spawned.
        Unit unit = SpawnUnit(enemy, UnitForm.NormalEnemy, GetEnemySpawnPosition());
        if (unit == null) return;

        unit.name += "_Bounty";
        unit.MakeBounty(bountyData);
        BountyMarker.Attach(unit, uiTheme != null ? uiTheme.Font : null);
        Debug.Log($"[イベント] 賞金首 {unit.name} が出ました(HP {unit.CurrentHp:F0}・HP×{bountyData.BountyHpMultiplier:0.#}・攻撃×{bountyData.BountyAttackMultiplier:0.#})。", this);
        GameEvents.RaiseRunBountySpawned(unit);
    }

    /// <summary>
    /// 占領された基地がある場合は、その基地の位置の少し手前から、左右にランダムにずらして出す。
    /// 高さは基地のデッキに合わせる。基地が無ければ、通常の出現位置から出す。
    /// </summary>
    private void SpawnFromRequest(SpawnRequest request)
    {
        Vector3 position;

        // Defection spawns appear in front of the occupied base; with the default offset and
        // spread, that is 3 m toward negative Z, with X shifted up to 1.5 m either way.
        if (request.SourceBase != null)
        {
            float spreadX = Random.Range(-occupiedSpawnSpreadX, occupiedSpawnSpreadX);

            position = request.SourceBase.transform.position + occupiedSpawnOffset + new Vector3(spreadX, 0f, 0f);
            // Height is the base's deck height plus the offset's Y, so units stand on the deck
            // rather than at the base object's origin.
            position.y = request.SourceBase.DeckY + occupiedSpawnOffset.y;
        }
        else
        {
            position = GetEnemySpawnPosition();
        }

        SpawnUnit(request.Data, request.Form, position);
    }

    /// <summary>通常の敵の出現位置。入口かレーンを順番に回して選ぶ(どちらも無ければ Enemy Spawn Point)</summary>
    private Vector3 GetEnemySpawnPosition()
    {
        // Entry spawns use the entry's full spawn half-width as the spread and no depth jitter.
        if (UsesEntries)
        {
            // The modulo on read guards against a cursor left over from a longer lane or entry
            // list. Example with 3 entries: the cursor goes 0, 1, 2, 0.
            EnemyEntryPoint entry = activeEntries[nextLane % activeEntries.Count];
            nextLane = (nextLane + 1) % activeEntries.Count;
            return entry.GetSpawnPosition(entry.SpawnHalfWidth, 0f);
        }

        EnsureLanes();

        // In lane mode, the cursor is shared with entry mode, so switching modes between waves
        // continues from where it stopped.
        Vector3 position = enemySpawnPoint.position;
        if (laneWorldX.Count > 0)
        {
            // Example with lanes at X 4, 10 and 16: successive enemies go to 4, 10, 16, 4, each
            // with its own jitter.
            position.x = laneWorldX[nextLane % laneWorldX.Count];
            nextLane = (nextLane + 1) % laneWorldX.Count;
        }

        // 同じレーンに続けて出たとき、真上に重なって見えないように少しずらす
        position.x += Random.Range(-laneJitterX, laneJitterX);
        return position;
    }

    /// <summary>このウェーブで使う入口を選ぶ。入口の組が無ければ何もしない</summary>
    private void ChooseEntries()
    {
        // Cleared first, so with no entry set the active list stays empty and UsesEntries is false
        // for the whole wave.
        activeEntries.Clear();
        if (entrySet == null) return;

        entrySet.ChooseForWave(currentWaveNumber, activeEntries);
        // The round-robin restarts at the first chosen entry for each wave.
        nextLane = 0;

        List<string> names = new List<string>(activeEntries.Count);
        foreach (EnemyEntryPoint entry in activeEntries) names.Add(entry.DisplayName);
        Debug.Log($"[出現] ウェーブ{currentWaveNumber} 使う入口:{string.Join("・", names)}({activeEntries.Count}/{entrySet.Count}か所)", this);

        // Raised during the prepare phase, before its phase event, so listeners can mark the
        // wave's entries.
        GameEvents.RaiseEnemyEntriesChosen(activeEntries, currentWaveNumber);
    }

    // ----- 敵の配置 ------------------------------------------------

    private Unit SpawnUnit(UnitData data, UnitForm form, Vector3 position)
    {
        // Returns null on missing data or a failed initialize; every caller either checks for null
        // or ignores the result.
        if (data == null || !data.HasModel)
        {
            Debug.LogError("[WaveManager] UnitData か、その Prefab が未設定です。", this);
            return null;
        }

        Unit unit = Instantiate(data.Prefab, position, Quaternion.identity);
        // Name is the data Id, the form, the wave number and the running counter, joined by
        // underscores.
        unit.name = string.Format("{0}_{1}_wave{2}_{3}", data.Id, form, currentWaveNumber, spawnCount);
        spawnCount++;

        // A unit that fails to initialize is destroyed at once, so no half-set-up enemy stays in
        // the scene.
        if (!unit.Initialize(data, form))
        {
            Destroy(unit.gameObject);
            return null;
        }

        return unit;
    }

    // ----- 終了 ----------------------------------------------------

    private void HandleHeadquartersDestroyed()
    {
        // The run coroutine is stopped before ending, so no further phase or spawn step runs after
        // the loss.
        if (runRoutine != null)
        {
            StopCoroutine(runRoutine);
            runRoutine = null;
        }
        EndGame(false);
    }

    /// <summary>
    /// Handles a game end raised from elsewhere: it marks the game ended and stops the run without
    /// raising the event again or recording a raid outcome.
    /// </summary>
    private void HandleGameEnded(bool isVictory)
    {
        if (isGameEnded) return;
        isGameEnded = true;

        if (runRoutine != null)
        {
            StopCoroutine(runRoutine);
            runRoutine = null;
        }
    }

    /// <summary>
    /// isGameEnded is set before the event is raised, so if HandleGameEnded receives this same
    /// event, it returns at once.
    /// </summary>
    private void EndGame(bool isVictory)
    {
        if (isGameEnded) return;
        isGameEnded = true;

        // レイドの敗北は全滅として記録する
        if (RunState.IsActive && !isVictory)
        {
            RunState.SetOutcome(RunOutcome.Wiped);
        }

        Debug.Log(isVictory ? "[ウェーブ] 勝利!" : "[ウェーブ] 敗北…", this);
        GameEvents.RaiseGameEnded(isVictory);
    }

    /// <summary>
    /// Used only for the raid wave log line; null groups and groups without an enemy are left out.
    /// </summary>
    private static string DescribeGroups(WaveData wave)
    {
        List<string> parts = new List<string>();
        foreach (EnemyGroup group in wave.EnemyGroups)
        {
            if (group != null && group.Enemy != null) parts.Add($"{group.Enemy.Id}×{group.Count}");
        }
        return string.Join(" ", parts);
    }
}
