/*
 * Turns game events into queued radio messages and plays them one at a time in a single bubble.
 * Event handlers call Request, which finds matching, unseen entries in BattleHintData and adds
 * them to a priority-sorted queue; chatter lines arrive through RequestChatter with a lowered
 * priority and an expiry. Each frame Update either times the lines of the message on screen, waits
 * out the gap after a message ends, or starts the first ready entry. Popup open and close events
 * hold back normal messages and discard popup-only ones, and the game-ended event silences
 * everything for good.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 戦場の通信の順番待ち。
/// 出来事(<see cref="GameEvents"/> の通知)を受けて、一覧(<see cref="BattleHintData"/>)から通信を探し、
/// 1つの吹き出し(<see cref="BattleHintBubble"/>)に順に出す。
///
/// 守る約束は3つ:
///  1. 同時に出すのは1つだけ。出来事がいくつか重なったら、優先度・並んだ順に並べて1つずつ出す。
///  2. 見た通信は2度は出さない(セーブ上の記録)。
///  3. 戦場が終わったら(勝ち負け)黙る。
/// アセットが無い時は、係を作らない。
/// </summary>
public class BattleHintDirector : MonoBehaviour
{
    /// <summary>
    /// Map ids passed as the filter for MapStart hints; FindMapId returns one of these or an empty
    /// string.
    /// </summary>
    public const string MapLab = "lab";
    public const string MapIceRidge = "ice_ridge";
    public const string MapCarrier = "carrier";

    /// <summary>会話の優先度を、ほかの通信より下げるための差。</summary>
    private const int ChatterPriorityOffset = 10000;

    /// <summary>
    /// Shared hint settings and chatter settings; chatterData may be null, which turns off every
    /// chatter path.
    /// </summary>
    private BattleHintData data;
    private BattleChatterData chatterData;
    private BattleHintBubble bubble;
    private TutorialHighlight highlight;

    /// <summary>
    /// Pending entries kept sorted by SortQueue; orderCounter gives each new entry a rising Order,
    /// so entries of equal priority play in arrival order.
    /// </summary>
    private readonly List<Pending> queue = new List<Pending>();
    private int orderCounter;

    /// <summary>
    /// The message on screen, or null when the bubble is idle; Update uses null to choose between
    /// timing lines and starting the next entry.
    /// </summary>
    private BattleHint currentHint;

    /// <summary>いま出している通信が、会話かどうか。</summary>
    private bool currentIsChatter;

    /// <summary>いま出している会話の見た目。会話ではない通信の時は決まりの見た目。</summary>
    private BattleBubbleStyle currentStyle;

    /// <summary>会話を出してもよくなる時。直前の会話から間をあけるための待ち時刻。</summary>
    private float nextChatterAllowedAt;

    /// <summary>いま出している通信の出来事が起きたベース(地面の輪の的。無ければ null)。</summary>
    private DefenseBase currentSource;

    /// <summary>いま何行目を出しているか(始まる前は -1)。</summary>
    private int lineIndex;

    /// <summary>
    /// lineTimer counts up to lineSeconds for the current line; gapTimer counts down the pause
    /// after a message fades, and TryStartNext runs only once it is used up.
    /// </summary>
    private float lineTimer;
    private float lineSeconds;
    private float gapTimer;

    /// <summary>
    /// isEnded is set once by HandleGameEnded and never cleared, which stops requests, popup
    /// handling and Update; hasSeenFirstPrepare limits the opening hints to the first Prepare
    /// phase.
    /// </summary>
    private bool isEnded;
    private bool hasSeenFirstPrepare;

    /// <summary>イベント・カードなどの小窓が出ているあいだ。</summary>
    private bool isPopupOpen;

    /// <summary>いま動いている係(無ければ null)。</summary>
    public static BattleHintDirector Current { get; private set; }

    /// <summary>
    /// Runs before the first scene loads, so a play session started without a domain reload does
    /// not keep a director from the previous session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Current = null;
    }

    /// <summary>
    /// 一覧(Resources の BattleHintData)から、係と吹き出しを作って戦場に置く。一覧が無ければ null。
    /// </summary>
    public static BattleHintDirector Create(UiTheme theme)
    {
        // A missing asset means no director at all, so callers must handle a null return.
        var hintData = BattleHintData.Get();
        if (hintData == null)
        {
            Debug.LogWarning("[戦場の通信] Resources に BattleHintData が無いので、通信を出せません。メニュー Tools → Defense → チュートリアル → 戦場の通信を用意する で作れます。");
            return null;
        }

        var go = new GameObject("BattleHintDirector");
        // AddComponent on an active object enables the component at once, so the event handlers
        // are live before data and bubble are assigned; Request and Update check for that.
        var director = go.AddComponent<BattleHintDirector>();
        director.data = hintData;
        director.chatterData = BattleChatterData.Get();
        director.bubble = BattleHintBubble.Create(theme, hintData);
        director.bubble.transform.SetParent(go.transform, false);
        // A tap on the bubble goes to HandleAdvancePressed, which skips to the next line.
        director.bubble.AdvancePressed += director.HandleAdvancePressed;

        // The ground ring exists only when a material is set, so every use of highlight checks for
        // null.
        if (hintData.GroundRingMaterial != null)
        {
            director.highlight = TutorialHighlight.Create(theme, hintData.GroundRingMaterial);
            director.highlight.transform.SetParent(go.transform, false);
        }

        // Current is published before the chatter director is built, and that director is handed
        // this instance.
        Current = director;

        // 戦場のセリフ: 会話の係(BattleChatterDirector)を、この係と一緒に立てる。
        BattleChatterDirector.Create(director, theme);

        return director;
    }

    private void OnEnable()
    {
        // Each subscription here has a matching removal in OnDisable; handlers must be added and
        // removed in pairs.
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnBaseOccupied += HandleBaseOccupied;
        GameEvents.OnAlliesDefected += HandleAlliesDefected;
        GameEvents.OnOccupiedSpawnRolled += HandleOccupiedSpawnRolled;
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        GameEvents.OnBossSpawned += HandleBossSpawned;
        GameEvents.OnBossDefeated += HandleBossDefeated;
        GameEvents.OnRunBountySpawned += HandleBountySpawned;
        GameEvents.OnRunEventOffered += HandleRunEventOffered;
        GameEvents.OnRunBlackMarketOffered += HandleBlackMarketOffered;
        GameEvents.OnRunCardOffered += HandleRunCardOffered;
        GameEvents.OnRetreatPointReached += HandleRetreatPointReached;
        GameEvents.OnRetreatBattleStarted += HandleRetreatBattleStarted;
        GameEvents.OnRunItemDropped += HandleItemDropped;
        GameEvents.OnRunWeaponDropped += HandleWeaponDropped;
        GameEvents.OnRunEventResolved += HandleRunEventResolved;
        GameEvents.OnRunBlackMarketClosed += HandleBlackMarketClosed;
        GameEvents.OnRunCardChosen += HandleRunCardChosen;
        GameEvents.OnRetreatDecided += HandleRetreatDecided;
        GameEvents.OnBlizzardWarned += HandleBlizzardWarned;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnBaseOccupied -= HandleBaseOccupied;
        GameEvents.OnAlliesDefected -= HandleAlliesDefected;
        GameEvents.OnOccupiedSpawnRolled -= HandleOccupiedSpawnRolled;
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        GameEvents.OnBossSpawned -= HandleBossSpawned;
        GameEvents.OnBossDefeated -= HandleBossDefeated;
        GameEvents.OnRunBountySpawned -= HandleBountySpawned;
        GameEvents.OnRunEventOffered -= HandleRunEventOffered;
        GameEvents.OnRunBlackMarketOffered -= HandleBlackMarketOffered;
        GameEvents.OnRunCardOffered -= HandleRunCardOffered;
        GameEvents.OnRetreatPointReached -= HandleRetreatPointReached;
        GameEvents.OnRetreatBattleStarted -= HandleRetreatBattleStarted;
        GameEvents.OnRunItemDropped -= HandleItemDropped;
        GameEvents.OnRunWeaponDropped -= HandleWeaponDropped;
        GameEvents.OnRunEventResolved -= HandleRunEventResolved;
        GameEvents.OnRunBlackMarketClosed -= HandleBlackMarketClosed;
        GameEvents.OnRunCardChosen -= HandleRunCardChosen;
        GameEvents.OnRetreatDecided -= HandleRetreatDecided;
        GameEvents.OnBlizzardWarned -= HandleBlizzardWarned;
    }

    private void OnDestroy()
    {
        // Clears Current only if it still points here, so a newer director is not unset.
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>
    /// 最初の準備に入ったら、戦場に出た合図と、その地図のしくみの通信を出す。
    /// 最初の準備だけ数える(後の波でまた準備に戻っても繰り返さない)。
    /// </summary>
    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Later Prepare phases return here; RaidStart is requested before MapStart, so at equal
        // priority the general message plays first.
        if (phase != WavePhase.Prepare || hasSeenFirstPrepare)
        {
            return;
        }

        hasSeenFirstPrepare = true;

        Request(BattleHintTrigger.RaidStart);

        // An unknown map gives an empty id, and no MapStart hint is requested.
        var mapId = FindMapId();
        if (!string.IsNullOrEmpty(mapId))
        {
            Request(BattleHintTrigger.MapStart, mapId);
        }
    }

    /// <summary>味方ユニットが倒れた時。</summary>
    private void HandleUnitDied(Unit unit)
    {
        // Only allied deaths trigger a hint; enemy deaths are ignored.
        if (unit != null && unit.Form == UnitForm.Ally)
        {
            Request(BattleHintTrigger.AllyFallen);
        }
    }

    /// <summary>味方のベースが占領された時。地面の輪はそのベースに出す。</summary>
    private void HandleBaseOccupied(DefenseBase occupiedBase)
    {
        Request(BattleHintTrigger.BaseOccupied, source: occupiedBase);
    }

    /// <summary>味方が寝返った時。地面の輪はそのベースに出す。</summary>
    private void HandleAlliesDefected(DefenseBase defenseBase, int count)
    {
        Request(BattleHintTrigger.AllyDefected, source: defenseBase);
    }

    /// <summary>占領されたベースから敵が出た時。地面の輪はそのベースに出す。</summary>
    private void HandleOccupiedSpawnRolled(DefenseBase firstBase, int count)
    {
        Request(BattleHintTrigger.OccupiedSpawn, source: firstBase);
    }

    /// <summary>ふつうの敵が出た時: 敵の種類ごとに、初めて見た時の通信を出す。</summary>
    private void HandleUnitSpawned(Unit unit)
    {
        // The unit data id is the filter, so a hint with a FilterId matches only its own enemy
        // type, and once seen it is not queued again.
        if (unit != null && unit.Form == UnitForm.NormalEnemy && unit.Data != null)
        {
            Request(BattleHintTrigger.EnemyAppeared, unit.Data.Id);
        }
    }

    /// <summary>ボスが出た時。</summary>
    private void HandleBossSpawned(Unit boss)
    {
        Request(BattleHintTrigger.BossAppeared);
    }

    /// <summary>ボスを倒した時。</summary>
    private void HandleBossDefeated(BossData boss)
    {
        Request(BattleHintTrigger.BossDefeated);
    }

    /// <summary>賞金首が出た時。</summary>
    private void HandleBountySpawned(Unit bounty)
    {
        Request(BattleHintTrigger.BountyAppeared);
    }

    /// <summary>吹雪の予告が出た時(氷の尾根)。</summary>
    private void HandleBlizzardWarned(float secondsUntilStrong, int rangePenaltyPercent)
    {
        Request(BattleHintTrigger.BlizzardWarned);
    }

    /// <summary>道で <see cref="RunEventData"/> の出来事が出た時(小窓が出る)。</summary>
    private void HandleRunEventOffered(RunEventData runEvent, int targetWave)
    {
        if (runEvent == null)
        {
            return;
        }

        // The popup flag is set before the request, so a new hint that is not OverPopups stays
        // queued until the popup closes.
        SetPopupOpen(true);

        // Event types without a case here still mark the popup open but queue nothing.
        switch (runEvent.Type)
        {
            case RunEventType.Horde:
                Request(BattleHintTrigger.HordeOffered);
                break;
            case RunEventType.Bounty:
                Request(BattleHintTrigger.BountyOffered);
                break;
            case RunEventType.BlackMarket:
                Request(BattleHintTrigger.BlackMarketOffered);
                break;
        }
    }

    private void HandleBlackMarketOffered(RunEventData runEvent)
    {
        SetPopupOpen(true);
        Request(BattleHintTrigger.BlackMarketOffered);
    }

    private void HandleRunCardOffered(IReadOnlyList<RunCardData> cards, int waveNumber)
    {
        SetPopupOpen(true);
        Request(BattleHintTrigger.CardOffered);
    }

    private void HandleRetreatPointReached(int waveNumber, int totalWaves)
    {
        // The popup flag is set before the last-wave check, so on the last wave normal hints are
        // still held until a close event arrives.
        SetPopupOpen(true);

        if (TrialMode.IsLastWave(RunState.Config, waveNumber)) // 最終波では帰還の通信は出さない
        {
            return;
        }

        Request(BattleHintTrigger.RetreatPoint);
    }

    private void HandleRetreatBattleStarted(float seconds)
    {
        Request(BattleHintTrigger.RetreatBattle);
    }

    private void HandleItemDropped(UpgradePartData part)
    {
        // Item and weapon drops share one trigger; while that hint is queued or on screen, another
        // drop adds nothing.
        Request(BattleHintTrigger.LootDropped);
    }

    private void HandleWeaponDropped(WeaponInstance weapon)
    {
        Request(BattleHintTrigger.LootDropped);
    }

    private void HandleRunEventResolved(RunEventData runEvent, bool accepted)
    {
        // Each closing event clears the popup flag whatever the outcome of the popup.
        SetPopupOpen(false);
    }

    private void HandleBlackMarketClosed(RunEventData runEvent, int bought)
    {
        SetPopupOpen(false);
    }

    private void HandleRunCardChosen(RunCardData card)
    {
        SetPopupOpen(false);
    }

    private void HandleRetreatDecided(bool retreat)
    {
        SetPopupOpen(false);
    }

    /// <summary>
    /// イベント・カードなどの小窓が出た/閉じた時。
    /// 小窓が出たら、小窓の下に出る通信は止めて、出していた行から順番待ちに戻す(会話は戻さずに捨てる)。
    /// 小窓が閉じたら、小窓と一緒に出す通信は要らないので消す。
    /// </summary>
    private void SetPopupOpen(bool open)
    {
        // Repeated opens or closes return here, so the work below runs once per change; after the
        // game ends, popups change nothing.
        if (isPopupOpen == open || isEnded)
        {
            return;
        }

        isPopupOpen = open;

        if (open)
        {
            // 会話は戻さずに捨てる
            if (currentHint != null && !currentHint.OverPopups && currentIsChatter)
            {
                StopCurrent(immediately: true);
            }
            else if (currentHint != null && !currentHint.OverPopups)
            {
                // The interrupted message goes back with ReadyAt 0 and Order -1, so it is ready at
                // once and sorts ahead of same-priority entries. StartLine repeats the line that
                // was on screen: stopped while line index 1 of 3 shows, it restarts at the second
                // line. RecordSeen is false because it was recorded when first started.
                queue.Add(new Pending { Hint = currentHint, ReadyAt = 0f, RecordSeen = false, Order = -1, StartLine = Mathf.Max(0, lineIndex), Source = currentSource });
                SortQueue();
                StopCurrent(immediately: true);
            }
        }
        else
        {
            // 小窓が閉じたら、小窓と一緒に出す通信は、並んでいるものも出しているものも消す
            queue.RemoveAll(pending => pending.Hint.OverPopups);
            // A popup message on screen fades out with the normal gap instead of vanishing.
            if (currentHint != null && currentHint.OverPopups)
            {
                StopCurrent(immediately: false);
            }
        }
    }

    /// <summary>
    /// An immediate stop skips both fade and gap, so the next entry can start on the next frame. A
    /// normal stop waits GapSeconds plus FadeSeconds, 0.8 + 0.2 = 1.0 s with the asset defaults.
    /// </summary>
    private void StopCurrent(bool immediately)
    {
        currentHint = null;
        currentIsChatter = false;
        if (immediately)
        {
            bubble.HideImmediately();
            gapTimer = 0f;
        }
        else
        {
            bubble.Hide();
            gapTimer = data.GapSeconds + data.FadeSeconds;
        }

        if (highlight != null)
        {
            highlight.Clear();
        }
    }

    /// <summary>戦場が終わったら黙る(吹き出しも地面の輪も、今いるものを消して終わる)。</summary>
    private void HandleGameEnded(bool isVictory)
    {
        // Queued entries are dropped and isEnded blocks any new request, so nothing shows after
        // the result.
        isEnded = true;
        queue.Clear();
        currentHint = null;
        currentIsChatter = false;

        if (bubble != null)
        {
            bubble.HideImmediately();
        }

        if (highlight != null)
        {
            highlight.Clear();
        }
    }

    /// <summary>
    /// 戦場にある仕掛けから、いまの地図を見分ける(見分けられない地図は空)。
    /// </summary>
    private static string FindMapId()
    {
        // The map-specific scene objects are checked in a fixed order and the first match wins.
        if (Object.FindAnyObjectByType<LabConveyor>() != null || Object.FindAnyObjectByType<LabGimmickDirector>() != null)
        {
            return MapLab;
        }

        if (Object.FindAnyObjectByType<IceRidgeRadar>() != null || Object.FindAnyObjectByType<IceRidgeBlizzard>() != null)
        {
            return MapIceRidge;
        }

        if (Object.FindAnyObjectByType<CarrierCiws>() != null || Object.FindAnyObjectByType<CarrierElevatorDirector>() != null)
        {
            return MapCarrier;
        }

        return string.Empty;
    }

    /// <summary>
    /// 出来事に合う通信を順番待ちに入れる(見た通信・並んでいる通信・出している通信は飛ばす)。
    /// filterId が決まっている通信は、それが合う時だけ。source は地面の輪を出すベース(無い出来事は null)。
    /// </summary>
    public void Request(BattleHintTrigger trigger, string filterId = null, DefenseBase source = null)
    {
        // Events can arrive before Create assigns data, and then nothing is queued.
        if (isEnded || data == null)
        {
            return;
        }

        foreach (var hint in data.Hints)
        {
            // A hint is skipped if it is null, belongs to another trigger, is already queued or on
            // screen, or is already in the save's seen list.
            if (hint == null || hint.Trigger != trigger || IsQueuedOrShowing(hint) || SaveManager.Data.HasSeenBattleHint(hint.Id))
            {
                continue;
            }

            // A hint with an empty FilterId matches any call; one with a FilterId needs an equal
            // filterId, and a null filterId compares as empty, so it never matches. Every
            // remaining hint for the trigger is queued, so one event can queue several.
            if (!string.IsNullOrEmpty(hint.FilterId) && hint.FilterId != (filterId ?? string.Empty))
            {
                continue;
            }

            Enqueue(hint, recordSeen: true, source);
        }
    }

    /// <summary>
    /// 開発用(戦場のデバッグメニューから)。見た/見ていないに関わらず、一覧の通信を全部順番待ちに入れる
    /// (見た記録は残さない・地面の輪は出さない)。入れた数を返す。
    /// </summary>
    public int PlayAllForDev()
    {
        if (isEnded || data == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var hint in data.Hints)
        {
            // Unlike Request, trigger, filter and seen state are ignored here; only hints already
            // queued or on screen are skipped.
            if (hint != null && !IsQueuedOrShowing(hint))
            {
                Enqueue(hint, recordSeen: false, source: null);
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// 開発用。戦場のセリフ(BattleChatterData)を全部、期限なしで順番待ちに入れる。入れた数を返す。
    /// </summary>
    public int PlayAllChatterForDev()
    {
        if (isEnded || chatterData == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var line in chatterData.Lines)
        {
            if (line == null || string.IsNullOrEmpty(line.TextKey))
            {
                continue;
            }

            // IsEve lines get a null speaker; other lines fall back to the shared speaker when
            // their own is unset.
            var speaker = line.IsEve ? null : (line.Speaker != null ? line.Speaker : chatterData.FallbackSpeaker);
            // Priorities 0, -1, -2 and so on keep the list order, and an expireAt of 0 means these
            // never expire.
            EnqueueChatter(speaker, line.TextKey, line.Style, -count, 0f);
            count++;
        }

        return count;
    }

    /// <summary>
    /// 戦場の会話を順番待ちに入れる(BattleChatterSelector から)。並べられる数を超える時は入れない。
    /// 続き(followUp)でない時は、ほかの会話がある時・前の会話から間があいていない時も入れない。入れたら true。
    /// </summary>
    public bool RequestChatter(UnitData speaker, string textKey, BattleBubbleStyle style, int priority, bool followUp = false)
    {
        if (isEnded || chatterData == null || string.IsNullOrEmpty(textKey))
        {
            return false;
        }

        // 並んでいる会話と出している会話を数えて、多すぎたら入れない
        var chatterCount = CountQueuedChatter() + (currentIsChatter ? 1 : 0);
        if (chatterCount >= chatterData.MaxQueued)
        {
            return false;
        }

        if (!followUp)
        {
            // 前の会話からすこし間をあける
            if (chatterCount > 0 || Time.unscaledTime < nextChatterAllowedAt)
            {
                return false;
            }
        }

        // Expiry is counted from the request, so a line that waits longer than StaleSeconds behind
        // other messages is dropped by TryStartNext.
        EnqueueChatter(speaker, textKey, style, priority, expireAt: Time.unscaledTime + chatterData.StaleSeconds);
        return true;
    }

    /// <summary>会話を1つ並べる(共通)。expireAt を過ぎて出番が来たものは出さずに消す(0 は期限なし)。</summary>
    private void EnqueueChatter(UnitData speaker, string textKey, BattleBubbleStyle style, int priority, float expireAt)
    {
        // Each chatter line becomes a new BattleHint with one text key, so IsQueuedOrShowing never
        // treats two lines as the same. The offset lowers the priority by 10000, so chatter sorts
        // behind a hint unless that hint's priority is more than 10000 below the chatter's own.
        var hint = new BattleHint("chatter", BattleHintTrigger.RaidStart, priority - ChatterPriorityOffset, 0f, speaker, new[] { textKey }, false, VoiceCategory.Place, null, false, false);

        queue.Add(new Pending
        {
            Hint = hint,
            ReadyAt = Time.unscaledTime,
            RecordSeen = false,
            Order = orderCounter++,
            IsChatter = true,
            Style = style,
            ExpireAt = expireAt
        });
        SortQueue();
    }

    private int CountQueuedChatter()
    {
        var count = 0;
        foreach (var pending in queue)
        {
            if (pending.IsChatter)
            {
                count++;
            }
        }

        return count;
    }

    private void Enqueue(BattleHint hint, bool recordSeen, DefenseBase source)
    {
        queue.Add(new Pending
        {
            Hint = hint,
            ReadyAt = Time.unscaledTime + hint.DelaySeconds,
            RecordSeen = recordSeen,
            Order = orderCounter++,
            Source = source
        });
        SortQueue();
        Debug.Log($"[戦場の通信] 「{hint.Id}」を順番待ちに入れました(待ち {queue.Count}個)。");
    }

    /// <summary>たくさん並んでいる時は、優先度の高いもの・先に並んだものから出す。</summary>
    private void SortQueue()
    {
        // Higher Priority comes first, then lower Order: two entries of priority 5 with orders 3
        // and 7 play order 3 first, and a priority 6 entry beats both. List.Sort is not stable, so
        // Order is what keeps equal priorities in arrival order.
        queue.Sort((a, b) =>
        {
            if (a.Hint.Priority == b.Hint.Priority)
            {
                return a.Order.CompareTo(b.Order);
            }

            return b.Hint.Priority.CompareTo(a.Hint.Priority);
        });
    }

    /// <summary>
    /// Both checks compare BattleHint references with ==, so the same list entry is never queued
    /// twice.
    /// </summary>
    private bool IsQueuedOrShowing(BattleHint hint)
    {
        if (currentHint == hint)
        {
            return true;
        }

        foreach (var pending in queue)
        {
            if (pending.Hint == hint)
            {
                return true;
            }
        }

        return false;
    }

    private void Update()
    {
        if (isEnded || bubble == null)
        {
            return;
        }

        // Unscaled time keeps messages at the same pace when the game's time scale changes,
        // including a time scale of 0.
        var deltaTime = Time.unscaledDeltaTime;

        if (currentHint != null)
        {
            lineTimer += deltaTime;
            // The bubble's timer bar runs from 1 down to 0 over the line; a zero line length shows
            // it empty.
            bubble.SetTimerRatio(lineSeconds > 0f ? 1f - lineTimer / lineSeconds : 0f);

            if (lineTimer >= lineSeconds)
            {
                ShowNextLine();
            }
        }
        else if (gapTimer > 0f)
        {
            gapTimer -= deltaTime;
        }
        else
        {
            TryStartNext();
        }
    }

    private void TryStartNext()
    {
        // Entries are scanned in sorted order and the first ready one starts, so a lower-priority
        // entry can go ahead of a higher one that is still waiting for its delay or for a popup to
        // close.
        for (var i = 0; i < queue.Count; i++)
        {
            var pending = queue[i];

            if (pending.IsChatter && pending.ExpireAt > 0f && Time.unscaledTime > pending.ExpireAt)
            {
                queue.RemoveAt(i); // 出番が来る前に期限が切れた会話は、出さずに消す
                i--; // 消した分だけ番号を戻す
                continue;
            }

            if (Time.unscaledTime < pending.ReadyAt)
            {
                continue;
            }

            if (isPopupOpen && !pending.Hint.OverPopups)
            {
                continue; // 小窓の下に出るものは、小窓が閉じるまで待つ
            }

            queue.RemoveAt(i);
            StartHint(pending);
            break;
        }
    }

    private void StartHint(Pending pending)
    {
        var hint = pending.Hint;

        // A hint with no lines is dropped without starting; currentHint stays null and the next
        // Update tries the following entry.
        if (hint.TextKeys.Length == 0)
        {
            Debug.LogWarning($"[戦場の通信] 「{hint.Id}」にセリフがありません。飛ばします。");
            return;
        }

        if (pending.RecordSeen)
        {
            // 見た記録は出し始めた時に残す(途中で消えても、次からは出さない)
            if (SaveManager.Data.MarkBattleHintSeen(hint.Id))
            {
                // The save file is written only when the mark call returns true.
                SaveManager.Save();
            }
        }

        currentHint = hint;
        currentIsChatter = pending.IsChatter;
        // Messages that are not chatter always use the Comms style.
        currentStyle = pending.IsChatter ? pending.Style : BattleBubbleStyle.Comms;
        currentSource = pending.Source;
        if (pending.IsChatter && chatterData != null)
        {
            nextChatterAllowedAt = Time.unscaledTime + chatterData.MinGapSeconds; // この会話を始めてから、少し間をあけて次の会話を始める
        }

        // 小窓と一緒に出るものは、小窓の下の幕に並ぶ大きさで出す
        if (hint.OverPopups)
        {
            bubble.SetLayout(data.PopupAnchor, data.PopupPosition, data.PopupBubbleWidth, data.PopupSortingOrder);
        }
        else
        {
            bubble.SetLayout(data.Anchor, data.Position, data.BubbleWidth, data.NormalSortingOrder);
        }

        // lineIndex is set one below the start line because ShowNextLine adds one first: StartLine
        // 2 on a three-line hint sets 1 and shows index 2, and a StartLine past the end is clamped
        // to the last line.
        lineIndex = Mathf.Clamp(pending.StartLine, 0, hint.TextKeys.Length - 1) - 1;
        if (pending.IsChatter)
        {
            Debug.Log($"[戦場のセリフ] {hint.TextKeys[0]}({pending.Style}・{(hint.Speaker != null ? hint.Speaker.Id : "話す子なし")})を出します。");
        }
        else
        {
            Debug.Log($"[戦場の通信] 「{hint.Id}」を出します({hint.TextKeys.Length}行)。" + (pending.RecordSeen ? string.Empty : "開発用なので記録しません。"));
        }

        // 地面の輪は、出来事のベースを指す通信の時だけ出す
        if (highlight != null)
        {
            // The ring appears only for hints marked PointAtSource that came with a base; any
            // other start clears a ring left from before.
            if (hint.PointAtSource && pending.Source != null)
            {
                highlight.SetBaseTarget(pending.Source);
            }
            else
            {
                highlight.Clear();
            }
        }

        // ボイス(途中の行から出し直す時は鳴らさない)
        if (hint.PlayVoice && hint.Speaker != null && pending.StartLine == 0)
        {
            GameEvents.RaiseVoiceRequested(hint.Speaker, hint.VoiceCategory);
        }

        // Shows the first line and sets its timer.
        ShowNextLine();
    }

    private void ShowNextLine()
    {
        // Moving past the last line ends the message with the normal fade and gap.
        lineIndex++;
        var keys = currentHint.TextKeys;

        if (lineIndex >= keys.Length)
        {
            StopCurrent(immediately: false);
            return;
        }

        bubble.ShowLine(currentHint.Speaker, keys[lineIndex], lineIndex + 1, keys.Length, currentStyle);
        lineTimer = 0f;
        // The duration uses the character count the bubble reports after ShowLine; 20 characters
        // give about 4.5 s with the default settings.
        lineSeconds = data.GetLineSeconds(bubble.CharacterCount);
    }

    private void HandleAdvancePressed()
    {
        // A tap skips the rest of the current line, or ends the message if it was the last line.
        if (currentHint != null)
        {
            ShowNextLine();
        }
    }

    /// <summary>
    /// Pending is a struct, so fields left unset default to StartLine 0, IsChatter false, a null
    /// Source and ExpireAt 0, which means no expiry.
    /// </summary>
    private struct Pending
    {
        public BattleHint Hint;
        public float ReadyAt;
        public bool RecordSeen;
        public int Order;
        public DefenseBase Source;
        public int StartLine; // この行から出す(小窓で止めた通信の続き。0 は最初から)
        public bool IsChatter; // 戦場の会話(BattleChatterSelector)かどうか
        public BattleBubbleStyle Style; // 戦場の会話の見た目
        public float ExpireAt; // 戦場の会話の期限(過ぎたら出さずに消す。0 は期限なし)
    }
}
