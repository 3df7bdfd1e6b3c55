/*
 * Decides when a child may walk up to the hub camera, and runs that close-up through
 * HomeCloseUpDirector. Create makes the GameObject, and Setup stores the stage and the life and
 * chatter data before adding the time, friendship, greeting, idle and message directors, which
 * each receive the gate. Screen-change and popup events keep onHub, visitCount and popupOpen
 * current. Each Try method checks CanBegin, marks the visit as used in Begin and runs a coroutine;
 * End gives the budget back when nothing was shown. The recent list and the farewell flag are
 * static, so they outlive any one gate until ResetStatics clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ハブの「子がカメラの前に来る」演出(近づく演出)の入口と、その出番の決まり。
/// お出迎え・時刻のひとこと・交友・放置・メッセージの係をここに付け、係はこのゲートを通して出す。
/// - 静か(<see cref="IsQuiet"/>):ハブが出ていて、小窓・会話・案内・おねだり・ほかの演出が無い
/// - 1回のハブの訪問で出す近づく演出は1つまで(<see cref="HasBudget"/>)
/// - 同じ子が続けて来ないよう、最近来た子を覚える(<see cref="IsRecent"/>。ゲームを閉じたら忘れる)
/// 作るのは HomeHubBackdropView(<see cref="Create"/>)。
/// </summary>
public class HomeLiveEventGate : MonoBehaviour
{
    private const string LogPrefix = "[ハブの演出]";

    /// <summary>最近近づく演出に出た子の Id(古い順)。</summary>
    private static readonly List<string> recent = new List<string>();

    /// <summary>この起動で「行かないで」を出したか(1回の起動で1回まで)。</summary>
    private static bool farewellShown;

    /// <summary>いま働いているゲート(ホームの外では null)。</summary>
    public static HomeLiveEventGate Current { get; private set; }

    /// <summary>近づく演出を流している間か、係がゲートを押さえている間(居眠りなど)。</summary>
    public static bool IsPlaying => Current != null && Current.Busy;

    /// <summary>
    /// Runs at the start of each play session, so with domain reload off in the editor, the recent
    /// list, the farewell flag and Current do not carry over from the previous run.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        recent.Clear();
        farewellShown = false;
        Current = null;
    }

    private HomeHubStage stage;
    private HomeLifeData life;
    private HomeChatterData chatter;
    private StoryCatalog catalog;
    /// <summary>
    /// While this is null, every Try method returns false.
    /// </summary>
    private HomeCloseUpDirector closeUp;
    private HomeFriendshipDirector friendship;
    private HomeMessageDirector message;

    /// <summary>
    /// Stays false until the first screen-change event arrives, so IsQuiet is false before then.
    /// </summary>
    private bool onHub;
    private bool popupOpen;
    /// <summary>
    /// True from Begin until End, while a close-up coroutine runs.
    /// </summary>
    private bool playing;
    /// <summary>
    /// Counts nested BeginHold calls. The gate stays busy until each one has a matching EndHold.
    /// </summary>
    private int holdCount;
    /// <summary>
    /// Starts at 0, so HasBudget is already true before the first hub arrival, because playedVisit
    /// -1 differs from 0.
    /// </summary>
    private int visitCount;

    /// <summary>近づく演出を出した訪問(まだ出していなければ -1)。</summary>
    private int playedVisit = -1;

    public HomeLifeData Life => life;
    public HomeHubStage Stage => stage;
    public AffectionConfig Config => catalog != null ? catalog.AffectionConfig : null;
    public HomeFriendshipDirector Friendship => friendship;

    /// <summary>このホームでハブに来た回数(ハブへ切り替わるたびに 1 増える。最初のハブで 1)。</summary>
    public int VisitCount => visitCount;

    /// <summary>この訪問で、まだ近づく演出を出していないか。</summary>
    public bool HasBudget => playedVisit != visitCount;

    private bool Busy => playing || holdCount > 0;

    /// <summary>
    /// ハブが落ち着いているか。ハブ以外の画面・小窓・会話・ホームの案内・訓練のおすすめ・
    /// おねだりの窓・メッセージの窓・ほかの演出のどれかが出ていれば false。
    /// </summary>
    public bool IsQuiet
    {
        get
        {
            if (!onHub || popupOpen || Busy || GameEvents.IsStoryPlaying) return false;
            StoryHomeDirector story = StoryHomeDirector.Current;
            if (story != null && story.IsStoryBusy) return false;
            if (HomeTutorialDirector.IsShowing || TutorialProgress.ShouldOffer) return false;
            if (HomeRequestDirector.IsShowing) return false;
            if (message != null && message.IsReading) return false;
            // The close-up draws over the hub's picture, so the room must be up.
            return stage != null && stage.IsOpen && stage.Texture != null;
        }
    }

    /// <summary>ゲートと係を作って付ける。設定が欠けていれば作らずに null を返す。</summary>
    public static HomeLiveEventGate Create(HomeHubStage hubStage)
    {
        HomeLifeData lifeData = HomeLifeData.Get();
        HomeChatterData chatterData = HomeChatterData.Get();
        // Missing life or chatter data means no gate is made at all, and the directors are never
        // added.
        if (lifeData == null || chatterData == null)
        {
            Debug.Log($"{LogPrefix} ふれあいの設定か雑談の一覧が無いので、近づく演出は出ません。");
            return null;
        }
        // AddComponent enables the component at once, so OnEnable sets Current and subscribes to
        // events before Setup fills in the fields.
        HomeLiveEventGate gate = new GameObject(nameof(HomeLiveEventGate)).AddComponent<HomeLiveEventGate>();
        gate.Setup(hubStage, lifeData, chatterData);
        return gate;
    }

    private void Setup(HomeHubStage hubStage, HomeLifeData lifeData, HomeChatterData chatterData)
    {
        stage = hubStage;
        life = lifeData;
        chatter = chatterData;
        catalog = life.StoryCatalog;
        UiTheme theme = catalog != null ? catalog.UiTheme : null;
        TMPro.TMP_FontAsset font = theme != null ? theme.Font : null;
        // Without a theme font, the font of any text in the scene is used, inactive objects
        // included. The result may still be null.
        if (font == null)
        {
            var anyText = FindAnyObjectByType<TMPro.TMP_Text>(FindObjectsInactive.Include);
            font = anyText != null ? anyText.font : null;
        }
        closeUp = HomeCloseUpDirector.Create(transform, hubStage, life, catalog, font);

        // The directors read Life in their Setup, so they are added only after it is set.
        gameObject.AddComponent<HomeTimeDirector>().Setup(this);
        // Kept so that other directors can reach it through the Friendship property.
        friendship = gameObject.AddComponent<HomeFriendshipDirector>();
        friendship.Setup(this);
        gameObject.AddComponent<HomeGreetingDirector>().Setup(this);
        gameObject.AddComponent<HomeIdleWatcher>().Setup(this);
        // Kept because IsQuiet checks whether a message is being read.
        message = gameObject.AddComponent<HomeMessageDirector>();
        message.Setup(this, theme, font);
    }

    /// <summary>
    /// The most recently enabled gate becomes Current, replacing any earlier one.
    /// </summary>
    private void OnEnable()
    {
        Current = this;
        GameEvents.OnHomeScreenChanged += HandleScreenChanged;
        GameEvents.OnHomePopupOpened += HandlePopupOpened;
        GameEvents.OnHomePopupClosed += HandlePopupClosed;
    }

    private void OnDisable()
    {
        GameEvents.OnHomeScreenChanged -= HandleScreenChanged;
        GameEvents.OnHomePopupOpened -= HandlePopupOpened;
        GameEvents.OnHomePopupClosed -= HandlePopupClosed;
        // Coroutines stop with the object, so nothing would clear these later.
        playing = false;
        holdCount = 0;
        // A gate that has already been replaced leaves the newer Current in place.
        if (Current == this) Current = null;
    }

    /// <summary>
    /// Example: the sequence Hub, Shop, Hub raises visitCount from 0 to 1 and then to 2. A repeated
    /// Hub event without leaving the hub adds nothing.
    /// </summary>
    private void HandleScreenChanged(HomeScreenId screen)
    {
        bool wasHub = onHub;
        onHub = screen == HomeScreenId.Hub;
        // Each arrival at the hub is a new visit, with its own budget.
        if (onHub && !wasHub) visitCount++;
    }

    /// <summary>
    /// Both handlers ignore the topic. One flag covers all popups, and the next close event clears
    /// it.
    /// </summary>
    private void HandlePopupOpened(HomeGuideTopic popup) => popupOpen = true;
    private void HandlePopupClosed(HomeGuideTopic popup) => popupOpen = false;

    // ---------- 係が使う口 ----------

    /// <summary>手持ちの子の名簿(新しいリスト。並べ替えてよい)。</summary>
    public List<UnitData> BuildRoster()
    {
        // The list is empty when the life data or its ForceConfig is missing.
        List<UnitData> roster = life != null && life.ForceConfig != null
            ? new List<UnitData>(life.ForceConfig.BuildOwnedRoster())
            : new List<UnitData>();
        roster.RemoveAll(unit => unit == null);
        return roster;
    }

    /// <summary>その子の今の好感度の段階。</summary>
    public AffectionStage GetStage(UnitData unit)
    {
        // unit must not be null, because its Id is read without a check.
        return AffectionService.GetStage(Config, unit.Id);
    }

    /// <summary>最近、近づく演出に出た子か。</summary>
    public bool IsRecent(UnitData unit)
    {
        // The match is by Id, so any UnitData with the same Id counts as the same child.
        return unit != null && recent.Contains(unit.Id);
    }

    /// <summary>段階が minimum 以上の子のうち、好感度がいちばん高い子(いなければ null。同じなら先の子)。</summary>
    public UnitData FindTopAffection(IEnumerable<UnitData> units, AffectionStage minimum)
    {
        UnitData best = null;
        int bestValue = int.MinValue;
        if (units == null) return null;
        foreach (UnitData unit in units)
        {
            // Units below the minimum are skipped, so a list holding only such units gives null.
            if (unit == null || GetStage(unit) < minimum) continue;
            int value = AffectionService.Get(unit.Id);
            // Starting from int.MinValue lets any value, even a negative one, become the best. The
            // strict comparison keeps the earlier unit on a tie: values 5, 9, 9 pick the second
            // unit.
            if (value > bestValue)
            {
                best = unit;
                bestValue = value;
            }
        }
        return best;
    }

    /// <summary>その子の、種類の合う会話を1つ選ぶ(filter で絞れる。無ければ null)。</summary>
    public HomeChatterTalk PickTalk(HomeChatterKind kind, UnitData unit, Predicate<HomeChatterTalk> filter = null)
    {
        if (chatter == null || unit == null) return null;
        return chatter.PickTalk(kind, unit, null, Config, filter);
    }

    /// <summary>ゲートを押さえる(押さえている間は静かでなく、近づく演出も出ない)。EndHold と対で呼ぶ。</summary>
    public void BeginHold()
    {
        holdCount++;
    }

    /// <summary>押さえを放す。</summary>
    public void EndHold()
    {
        // Clamped at 0, so an extra EndHold cannot push the count negative and cancel out a later
        // BeginHold.
        holdCount = Mathf.Max(0, holdCount - 1);
    }

    /// <summary>
    /// 子がカメラの前に来て会話を見せる。ほかの演出の最中か、この訪問でもう出していれば(ignoreBudget でなければ)
    /// 出さずに false。出したら、終わった時に done に見せられたかを渡す。
    /// </summary>
    public bool TryPlayCloseUp(UnitData unit, HomeChatterTalk talk, HomeLiveStyle style, string reason,
        Func<HomeChatterLine, string> buildText = null, Action<bool> done = null,
        bool ignoreBudget = false, int heartAmount = 0)
    {
        // Begin takes the budget and sets playing before the coroutine starts, so a second call in
        // the same frame sees the gate as busy.
        if (!CanBegin(unit, talk, style, reason, ignoreBudget)) return false;
        // The old value travels with the coroutine, so End can give the budget back if nothing is
        // shown.
        int previousVisit = Begin(unit, reason);
        StartCoroutine(LiveRoutine(unit, talk, style, buildText, done, heartAmount, previousVisit));
        return true;
    }

    /// <summary>
    /// 交友の会話。子が来て前置きを話し、返事を選ばせる。choose は選んだ返事から好感度の動きを返す。
    /// 出せなければ false。出したら、終わった時に done に選んだ返事を渡す(出なければ null)。
    /// </summary>
    public bool TryPlayChoice(UnitData unit, HomeChatterTalk talk, HomeLiveStyle style, string reason,
        Func<HomeChatterLine, int> choose, Action<HomeChatterLine> done = null, bool ignoreBudget = false)
    {
        // For a choice, the scene counts as shown only if a reply was picked.
        if (!CanBegin(unit, talk, style, reason, ignoreBudget)) return false;
        int previousVisit = Begin(unit, reason);
        StartCoroutine(ChoiceRoutine(unit, talk, style, choose, done, previousVisit));
        return true;
    }

    /// <summary>
    /// ホームからタイトルへ戻る時の「行かないで」。出せる時だけ出し、終わったら(見せられなくても)onDone を呼ぶ。
    /// 出さない時は false(呼んだ側がそのまま移る)。forceForPresent は見せるための試し(確率・1回まで・ハブかを見ない)。
    /// </summary>
    public bool TryPlayFarewell(Action onDone, bool forceForPresent)
    {
        // The farewell does not go through CanBegin. It ignores the visit budget but still refuses
        // while busy or without a close-up director.
        if (closeUp == null || Busy) return false;
        // forceForPresent skips only this check and the chance roll below. A qualifying unit and a
        // farewell talk are still required.
        if (!forceForPresent && (farewellShown || !onHub)) return false;

        UnitData unit = FindTopAffection(BuildRoster(), life.FarewellStage);
        if (unit == null)
        {
            Debug.Log($"{LogPrefix} 「{AffectionService.GetStageName(life.FarewellStage)}」以上の子がいないので、「行かないで」はありません。");
            return false;
        }
        // A chance of 0 never passes. With a chance of 0.25, the roll passes only when it falls
        // below 0.25.
        if (!forceForPresent && UnityEngine.Random.value >= life.FarewellChance)
        {
            Debug.Log($"{LogPrefix} 今回は「行かないで」はありません(出る確率 {life.FarewellChance:P0})。");
            return false;
        }
        HomeChatterTalk talk = PickTalk(HomeChatterKind.Farewell, unit);
        if (talk == null)
        {
            Debug.Log($"{LogPrefix} {unit.name} の「行かないで」の台本がありません。");
            return false;
        }

        // Set before the coroutine starts and kept even if the scene fails, so a failed farewell
        // is not tried again in this run.
        farewellShown = true;
        // Begin also uses up this visit's budget. End gives it back if nothing was shown.
        int previousVisit = Begin(unit, "タイトルへ戻る前の「行かないで」");
        // onDone runs whether or not the scene could be shown, so leaving never gets stuck.
        StartCoroutine(LiveRoutine(unit, talk, life.FarewellCloseUp, null, _ => onDone?.Invoke(), 0, previousVisit));
        return true;
    }

    private bool CanBegin(UnitData unit, HomeChatterTalk talk, HomeLiveStyle style, string reason, bool ignoreBudget)
    {
        if (closeUp == null || unit == null || talk == null || style == null) return false;
        if (Busy)
        {
            Debug.Log($"{LogPrefix} {reason}:ほかの演出の最中なので、{unit.name} は来ません。");
            return false;
        }
        // ignoreBudget allows a second close-up in the same visit, but never while another one is
        // running.
        return ignoreBudget || HasBudget;
    }

    /// <summary>演出を始めた印を付ける。前の「出した訪問」を返す(見せられなかった時に戻す)。</summary>
    private int Begin(UnitData unit, string reason)
    {
        // The unit is recorded as recent here, before the close-up starts.
        playing = true;
        int previousVisit = playedVisit;
        playedVisit = visitCount;
        Remember(unit);
        Debug.Log($"{LogPrefix} {reason}:{unit.name} が来ます。");
        return previousVisit;
    }

    private IEnumerator LiveRoutine(UnitData unit, HomeChatterTalk talk, HomeLiveStyle style,
        Func<HomeChatterLine, string> buildText, Action<bool> done, int heartAmount, int previousVisit)
    {
        bool shown = false;
        // shown stays false unless PlayLive reports true through the callback. False makes End
        // roll the visit and the recent list back.
        yield return closeUp.PlayLive(unit, talk, style, buildText, result => shown = result, heartAmount);
        End(unit, shown, previousVisit);
        done?.Invoke(shown);
    }

    private IEnumerator ChoiceRoutine(UnitData unit, HomeChatterTalk talk, HomeLiveStyle style,
        Func<HomeChatterLine, int> choose, Action<HomeChatterLine> done, int previousVisit)
    {
        HomeChatterLine chosen = null;
        // chosen stays null when no reply is reported.
        yield return closeUp.PlayChoice(unit, talk, style, choose, line => chosen = line);
        End(unit, chosen != null, previousVisit);
        done?.Invoke(chosen);
    }

    /// <summary>
    /// playing is cleared before the caller's done runs, so done can start the next close-up at
    /// once.
    /// </summary>
    private void End(UnitData unit, bool shown, int previousVisit)
    {
        playing = false;
        if (shown) return;
        // Nothing was seen, so the visit keeps its budget and the unit is not counted as recent.
        if (playedVisit == visitCount) playedVisit = previousVisit;
        // The Id is removed outright, so any earlier appearance of this unit in the list is
        // dropped as well.
        recent.Remove(unit.Id);
        Debug.Log($"{LogPrefix} {unit.name} を立たせられなかったので、近づく演出は出ませんでした。");
    }

    /// <summary>
    /// Moves the unit to the newest end. Example with LiveRecentMemory 2: ids A, B plus A give B,
    /// A; adding C then drops B and leaves A, C.
    /// </summary>
    private void Remember(UnitData unit)
    {
        recent.Remove(unit.Id);
        recent.Add(unit.Id);
        // The oldest ids drop off once more than LiveRecentMemory are kept; 0 keeps none.
        while (recent.Count > Mathf.Max(0, life.LiveRecentMemory))
        {
            recent.RemoveAt(0);
        }
    }
}
