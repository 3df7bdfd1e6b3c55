/*
 * Runs the home guide: one director is created per session when a scene with a HomeNavigator
 * loads. It tracks the current screen and open popup through game events, maps them to a guide
 * topic, and after a quiet period plays that topic's lines from HomeTutorialData in a comms panel
 * with highlights and an input blocker. A guide ends with seen-marking and a save when the last
 * line passes or skip is pressed; a topic change mid-guide closes it without marking. It also adds
 * a top-bar "?" button for replaying the current screen's guide, and starts the Request guide a
 * short time after a request is shown. IsShowing and IsRequestGuide publish its state to other
 * code.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 【ホームの案内(チュートリアル4日新代)】項目(.cs のコメント・チュートリアル案内の表示計画)の実行本体。
///
/// 【この層がすること】HomeScreenSwitcher の「いま見ている画面/小窓」(今日変えた HomeScreenId と小窓の開閉)を
/// 見て、HomeTutorialData に置かれたセリフを出す。出す見た目は1つ。出す位置は項目(画面・小窓)ごとに変えられる
/// (決め = キャラ対話計画の計画DC の policy.card_anchor = per_screen。数字は複数案で出して決める)。
///
/// 【DontDestroyOnLoad に置く理由】HubToGacha(登録ではなく Additive++)では HomeSceneDirector(ゲーム画面に作る)
/// は生きたままホームのシーンに残るが、ハブ以外の画面の見返し(「?」)では HomeSceneDirector(起動時だけ動く)が
/// 生きていない。HomeNavigator と同じ置き方(HomeNavigator・HomeChatterDirector.Current の .cs のコメント)。
///
/// 初めて見る項目が開いたら、少し待ってから(章の演出を見ていない間は案内を出さない)始める。
/// 「?」で見返す時は「まだ見ていない扱い」にして始める(=最後まで押して話を止めるまでふつうに進める)。
///
/// 待っている間に別の項目へ動いたら、始めないで やりなおす。出している途中に別の項目へ動いたら、やめる
/// (まだ見ていない扱い)。どちらもログに出す(見落としていなかったかを確かめられるように)。
/// </summary>
public class HomeTutorialDirector : MonoBehaviour
{
    // 上の帯(HomeTopBar)に出す「?」の寸法(今日の新規設計の寸法)
    private static readonly Vector2 KeyGuideButtonPosition = new Vector2(-1170f, 0f);
    private static readonly Vector2 KeyGuideButtonSize = new Vector2(132f, 58f);
    /// <summary>
    /// Derived from the key-guide button: -1170 - 132 - 12 = -1314, so the "?" sits 12 units left
    /// of it on the same row.
    /// </summary>
    private static readonly Vector2 HelpButtonPosition =
        new Vector2(KeyGuideButtonPosition.x - KeyGuideButtonSize.x - 12f, 0f);

    /// <summary>
    /// Offsets added to data.SortingOrder so the blocker is lowest, the comms panel above it and
    /// the highlight on top.
    /// </summary>
    private const int CommsOrderOffset = 10;
    private const int HighlightOrderOffset = 20;

    // 【「?」を置く場所】ハブの上の帯を生成するシーン(ゲーム画面)にすでにある組 = HomeTopBar に置く
    //(今日の新規設計の「♡0/100・生成物」)。HomeTopBar は HomeSceneDirector(より後ろの実行順 = 0)が作る
    // ので、この DirectorOrder を使って見る。シーン名でなくこの印で引く = 帯を出す画面が増えても動く
    private const string TopBarName = "HomeTopBar";

    // 帯にある「出撃」ボタン(幅60)との間。出撃が左端いっぱいに置かれていると、帯の中の左に置くと被るので、左に
    // 出っぱって出す(帯の外に置く)
    private const float TopBarButtonGap = 12f;

    /// <summary>
    /// Loaded once in Awake; null disables every guide path, since ShouldShow and
    /// HandleGuideRequested both check it.
    /// </summary>
    private HomeTutorialData data;
    /// <summary>
    /// The panel, highlight and blocker are built together on the first Begin and reused
    /// afterwards.
    /// </summary>
    private TutorialCommsPanel panel;
    private TutorialHighlight highlight;
    private GameObject blocker;

    // いまの画面と、開いているポップアップ小窓
    private HomeScreenId currentScreen;
    /// <summary>
    /// Set by popup events; while set, the popup's topic takes precedence over the screen's.
    /// </summary>
    private bool hasPopup;
    private HomeGuideTopic popupTopic;

    // 始める前に待っているか(待っている間に別の項目へ動いたら、やりなおす)
    private Coroutine waitRoutine;
    /// <summary>
    /// Topic the pending WaitAndBegin is for; Refresh cancels the wait when the active topic
    /// differs.
    /// </summary>
    private HomeGuideTopic waitingTopic;

    // 出しているあいだの台本(null = いま出していない)
    private HomeTutorialSection running;
    /// <summary>
    /// Index of the line on screen, or -1 when nothing runs; Next advances from it.
    /// </summary>
    private int lineIndex = -1;

    // 上の帯の「?」(今日の新規設計の寸法・置き場 = 今日の前に作った解説ボタン widget)
    private const float HelpButtonSize = 58f;
    /// <summary>
    /// Null if the top bar was not found in Start; UpdateTopBarHelpButton then does nothing.
    /// </summary>
    private Button topBarHelpButton;

    // 【ホームの案内】写真の接近の案内を貫いて出す(おねだり案内(計画DC・改訂3)の起動の延期)
    // 出す前に何もしない時間を置く秒(HomeRequestDirector.FadeSeconds=0.5と同じ長さ)。
    // 【今日見る場所を案内する1つめの項目】写真の接近の案内(ホーム迎撃章7延長の4日後半)で HomeRequestDirector の
    // 遊んでくれと言われた直後に置いた解説ボタンの置き方の決め(=「?」の上に写真の接近(IsShowing)が観測された直後に
    // 出す)を、この編集できる置き場に移した秒数(補助のつまみ・案内が動くあいだだけ効く・無印(…続ける)で足りる)。
    // この秒の動きは借りる側から観測できないので(HomeRequestDirector にはそんな場所がなく、社会
    // 計画の「決められること」を書き換えない決め=内部の置き方(TutorialCommsPanel.Run を開く)なので、案内の
    // 帯に決める)、案内の台本側でずらして出す
    private const float RequestGuideDelay = 0.8f;

    /// <summary>
    /// 【今日見る場所を案内する1つめの項目】通信の小窓が出ているか(= 今、あの子は頼みごとを聞いていて、
    /// 写真の接近が出ているか)。PlayerProgressLogic のチュートリアル案内の開いているかを見る境目
    /// (TutorialDirector.IsShowing)に書いた決めどおり、登録を解除しても下の IsRequestGuide は書き換えない
    /// (案内の持ち主 = 登録の子ではない)
    /// </summary>
    public static bool IsShowing { get; private set; }

    /// <summary>
    /// 【見る人】今、写真の接近(おねだり)の意味の案内が出ているか(HomeRequestDirector.IndicatesGuideBlock の
    /// 案内の出どころ側の出し方 = 置き場の分担の決めどおり、バナー・登録の子・借用票は増やさない)。
    /// 1つめの項目(Request)だけ立てる(HomeGuideTopic.Request の境目の決め)
    /// </summary>
    public static bool IsRequestGuide { get; private set; }

    /// <summary>
    /// Runs at startup: it resets the static flags and hooks scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register()
    {
        IsShowing = false;
        IsRequestGuide = false;
        // シーンが増えるたびに登録する(ブラウザの HostBridge はページに入るたびにセーブを読み直し、ブラウザの
        // 設定の保存も消すため 遊び方の案内の開いているか も再起動のたびに戻る = TutorialDirector が同じ形)
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= HandleSceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += HandleSceneLoaded;
    }

    private static void HandleSceneLoaded(UnityEngine.SceneManagement.Scene scene,
        UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // Creates a director only in scenes where a HomeNavigator exists (inactive ones included)
        // and only if no active director exists yet, so scene loads do not stack copies.
        if (Object.FindAnyObjectByType<HomeNavigator>(FindObjectsInactive.Include) == null) return;
        if (Object.FindAnyObjectByType<HomeTutorialDirector>() != null) return;

        new GameObject("HomeTutorialDirector").AddComponent<HomeTutorialDirector>();
    }

    private void Awake()
    {
        // A missing asset only logs; the director stays alive but never starts a guide.
        data = HomeTutorialData.Get();
        if (data == null)
        {
            Debug.LogWarning(
                "[ホームの案内] HomeTutorialData が Resources にありません。ホームの案内は出ません。" +
                "Tools → Defense → チュートリアル → ホームの案内を用意する で作れます。", this);
        }
    }

    private void OnEnable()
    {
        GameEvents.OnHomeScreenChanged += HandleHomeScreenChanged;
        GameEvents.OnHomePopupOpened += HandlePopupOpened;
        GameEvents.OnHomePopupClosed += HandlePopupClosed;
        GameEvents.OnHomeGuideRequested += HandleGuideRequested;
        // 写真の接近の観測を案内の側から受ける(おねだり案内の起動の延期。貸す側のイベントは別の項目を
        // 足す時も同じにしてあるので、ここは HomeGuideTopic を区別しない受け方のまま。見る人を
        // 子に持つ人)
        GameEvents.OnHomeRequestShown += HandleRequestShown;
    }

    private void OnDisable()
    {
        GameEvents.OnHomeScreenChanged -= HandleHomeScreenChanged;
        GameEvents.OnHomePopupOpened -= HandlePopupOpened;
        GameEvents.OnHomePopupClosed -= HandlePopupClosed;
        GameEvents.OnHomeGuideRequested -= HandleGuideRequested;
        GameEvents.OnHomeRequestShown -= HandleRequestShown;
        // Clears the flags so other code does not see a guide as showing after this director stops
        // listening.
        IsShowing = false;
        IsRequestGuide = false;
    }

    private void HandleRequestShown()
    {
        // 出してはいけない時(HomeTutorialData が無い・見たあとの項目だけの台本だった・もうほかの案内が出ていた)は
        // ここで撃ち落とさず、借りる側と同じ式で出ないと決まった時だけ出す(借りる側が出ない)ので、
        // 写真の接近と案内が一緒に出ることはない)
        if (running != null) return;
        // Ignored while any guide runs or when the Request guide is already seen, missing or
        // empty.
        if (!ShouldShow(HomeGuideTopic.Request)) return;

        StartCoroutine(BeginRequestGuide());
    }

    private IEnumerator BeginRequestGuide()
    {
        // Counts 0.8 seconds of unscaled time, with each frame's step capped at maximumDeltaTime,
        // so one long frame cannot end the wait at once.
        for (float waited = 0f; waited < RequestGuideDelay; waited += Mathf.Min(Time.unscaledDeltaTime, Time.maximumDeltaTime))
        {
            yield return null;
        }
        // Checked again after the wait: the request must still be showing, and no other guide may
        // have started in the meantime.
        if (running != null || !HomeRequestDirector.IsShowing) yield break;
        if (!ShouldShow(HomeGuideTopic.Request)) yield break;

        Begin(data.Find(HomeGuideTopic.Request));
    }

    private void Start()
    {
        BuildTopBarHelpButton();
    }

    /// <summary>
    /// ハブの上の帯(HomeTopBar・ゲーム画面に作る)の右に「?」を置く。案内の台本が無い画面では見せない(見ているものの
    /// 解説だけを出す)。象限(置く角)は今日の新規設計の「象限は左上から右下へ」に従う。
    /// ハブの題名の案内=「ドックの一枚絵から取る寸法」は、一緒に出る物がないので(ハブには
    /// 同じ役目の物がない)持たない。
    /// </summary>
    private void BuildTopBarHelpButton()
    {
        // GameObject.Find only returns active objects, and the lookup happens once here; a missing
        // bar or missing data leaves no button.
        GameObject topBar = GameObject.Find(TopBarName);
        if (topBar == null || data == null)
        {
            Debug.LogWarning("[ホームの案内] 上の帯(" + TopBarName + ")が見つからないので、「?」ボタンを出しません。", this);
            return;
        }

        // Anchored to the right middle of the bar, at the derived offset and the square
        // HelpButtonSize.
        topBarHelpButton = HomeGuideHelpButton.Create(topBar.transform, data.UiTheme,
            null, new Vector2(1f, 0.5f), HelpButtonPosition, HelpButtonSize,
            HandleTopBarHelpClicked);

        // 遊び方の案内のボタンは出る場所がないと消える。生まれた時の決めでは消えるので、覚えておいて変わる
        // たびに直す(HomeGuideHelpButton のメモ)
        UpdateTopBarHelpButton();

        // おねどりの画面のボタンのすぐ右にプロンプトキーの案内を置く。寸法・置き方と象限は今日の決め
        KeyGuidePanel.CreateOpenButton(topBar.transform, data.UiTheme,
            new Vector2(1f, 0.5f), KeyGuideButtonPosition, KeyGuideButtonSize);
    }

    /// <summary>案内の台本がある画面の時だけ遊び方の案内のボタンを出す(見ているものの解説だけを出す)</summary>
    private void UpdateTopBarHelpButton()
    {
        if (topBarHelpButton == null) return;
        // Visible only when the current screen maps to a topic that has a section; it does not
        // check whether that guide is seen or has lines.
        bool screenWithGuide = TryGetScreenTopic(currentScreen, out HomeGuideTopic screenTopic)
            && data.Find(screenTopic) != null;
        topBarHelpButton.gameObject.SetActive(screenWithGuide);
    }

    private void HandleTopBarHelpClicked()
    {
        // Raises the same event as other replay sources; HandleGuideRequested receives it here.
        if (TryGetScreenTopic(currentScreen, out HomeGuideTopic topic))
        {
            GameEvents.RaiseHomeGuideRequested(topic);
        }
    }

    // 見返しの独立口。おねだり案内(計画DC・改訂3)で1つめの項目の若番順を段階0に置いた決めとして、押しても
    // どうにもできない案内はいつでも出す(写真の接近がどうかで出さない分け)。帯の「?」は見ている
    // 所の台本が無い時はボタンごと出てこない(借りる側の案内の出どころによる帯の例外 = カタログの XIII で取る穴)ので、
    // 見ている所と違う項目の「?」を押していても開けるようにしておく(生まれた時点では写真の接近の案内を
    // 閉じた次の所・きょうの案内を見ない子しか出してこないので)
    private void HandleGuideRequested(HomeGuideTopic topic)
    {
        // Replay ignores the seen flag and needs only a section with at least one line.
        HomeTutorialSection section = data != null ? data.Find(topic) : null;
        if (section == null || section.Lines.Count == 0)
        {
            Debug.LogWarning($"[ホームの案内] {topic} の案内が HomeTutorialData にないので、見返せません。", this);
            return;
        }
        // A pending start or a running guide is dropped first, and the running one closes without
        // being marked seen, so only one guide shows at a time.
        if (waitRoutine != null)
        {
            StopCoroutine(waitRoutine);
            waitRoutine = null;
        }
        if (running != null) Close();

        Debug.Log($"[ホームの案内] 「?」で {topic} の案内を見返します。");
        Begin(section);
    }

    private void HandleHomeScreenChanged(HomeScreenId screen)
    {
        currentScreen = screen;
        UpdateTopBarHelpButton();
        Refresh();
    }

    private void HandlePopupOpened(HomeGuideTopic popup)
    {
        hasPopup = true;
        popupTopic = popup;
        Refresh();
    }

    private void HandlePopupClosed(HomeGuideTopic popup)
    {
        // Closing a popup other than the tracked one leaves hasPopup set, but Refresh still runs.
        if (hasPopup && popupTopic == popup) hasPopup = false;
        Refresh();
    }

    /// <summary>いま見ている項目(開いている小窓があれば それを優先)</summary>
    private bool TryGetActiveTopic(out HomeGuideTopic topic)
    {
        // The popup wins over the screen; for example, the LabFacility popup on the Hub screen
        // gives LabFacility.
        if (hasPopup)
        {
            topic = popupTopic;
            return true;
        }

        return TryGetScreenTopic(currentScreen, out topic);
    }

    /// <summary>画面に対応する項目</summary>
    private static bool TryGetScreenTopic(HomeScreenId screen, out HomeGuideTopic topic)
    {
        switch (screen)
        {
            case HomeScreenId.Hub:
                topic = HomeGuideTopic.Hub;
                return true;
            case HomeScreenId.Squad:
                // 入替の案内
                topic = HomeGuideTopic.Squad;
                return true;
            case HomeScreenId.UnitUpgrade:
                // 練成の案内の台本(ONE から戻った時の案内)
                topic = HomeGuideTopic.UnitUpgrade;
                return true;
            case HomeScreenId.Lab:
                // 記録室の案内
                topic = HomeGuideTopic.Lab;
                return true;
            case HomeScreenId.LabFacility:
                // 訓練をたずねる小窓の案内
                topic = HomeGuideTopic.LabFacility;
                return true;
            case HomeScreenId.RaidPrep:
                // 出撃の準備画面の案内
                topic = HomeGuideTopic.RaidPrep;
                return true;
            // Unmapped screens return false with Hub only as a placeholder; callers must check the
            // bool before using the topic.
            default:
                topic = HomeGuideTopic.Hub;
                return false;
        }
    }

    /// <summary>見ている項目が変わった(か消えた)ので、案内を整える</summary>
    private void Refresh()
    {
        // Three steps, in order: close a guide whose topic no longer matches, cancel a wait for
        // another topic, then start waiting if idle. A running Request guide is closed by any
        // change that leaves its topic inactive, because no screen maps to Request.
        bool known = TryGetActiveTopic(out HomeGuideTopic topic);

        // 出していたのに 見ている項目が変わった(か消えた)。章の演出が動く前提なので滅多にない = このときだけ載せる
        if (running != null && (!known || running.Topic != topic))
        {
            Debug.Log($"[ホームの案内] {running.Topic} の案内の途中で、開いている物が変わったので閉じました(まだ見ていない扱い)。");
            Close();
        }

        // 始める前に
        if (waitRoutine != null && (!known || waitingTopic != topic))
        {
            StopCoroutine(waitRoutine);
            waitRoutine = null;
        }

        if (running == null && waitRoutine == null && known && ShouldShow(topic))
        {
            waitingTopic = topic;
            waitRoutine = StartCoroutine(WaitAndBegin(topic));
        }
    }

    /// <summary>案内を出せるか(HomeTutorialData がある・見たことがない・台本がある)</summary>
    private bool ShouldShow(HomeGuideTopic topic)
    {
        // Seen topics never start on their own; only replay through HandleGuideRequested shows
        // them again.
        if (data == null || SaveManager.Data.IsHomeGuideSeen(topic)) return false;

        HomeTutorialSection section = data.Find(topic);
        return section != null && section.Lines.Count > 0;
    }

    private IEnumerator WaitAndBegin(HomeGuideTopic topic)
    {
        // 会話と会話の間が空くまで待つ(実際の時間で数える)。章の演出には割り込まない
        float calm = 0f;
        do
        {
            yield return null;
            // Stops if the topic became seen, for instance after a replay finished it during the
            // wait.
            if (!ShouldShow(topic))
            {
                waitRoutine = null;
                yield break;
            }

            StoryHomeDirector story = StoryHomeDirector.Current;
            bool storyGoing = TutorialProgress.ShouldOffer
                || (story != null && story.IsStoryBusy)
                || running != null;
            calm = storyGoing ? 0f : calm + Mathf.Min(Time.unscaledDeltaTime, Time.maximumDeltaTime);
        }
        while (calm < data.StartDelaySeconds);

        // Cleared before Begin so Refresh treats the wait as over.
        waitRoutine = null;
        Begin(data.Find(topic));
    }

    /// <summary>台本を最初から出す(帯の解説で見返すときも同じ入口だが、その途中で押された物は上のメソッドで畳む)</summary>
    private void Begin(HomeTutorialSection section)
    {
        // IsRequestGuide is true only for the Request topic, and the blocker is turned on while
        // any guide is shown.
        EnsureUi();
        running = section;
        IsShowing = true;
        IsRequestGuide = section.Topic == HomeGuideTopic.Request;
        if (section.OverridePlacement)
        {
            panel.SetPlacement(section.CommsAnchor, section.CommsPosition);
        }
        else
        {
            panel.SetPlacement(data.CommsAnchor, data.CommsPosition);
        }
        blocker.SetActive(true);
        Debug.Log($"[ホームの案内] {section.Topic} の案内を始めます({section.Lines.Count}行)。");
        ShowLine(0);
    }

    /// <summary>案内の見た目を1つ作る(要ること = B2A。編集シーンにも案内用のオブジェクトは置かない・今日の新規設計の「生成物」)</summary>
    private void EnsureUi()
    {
        // Built once; the theme and text speed are read only here.
        if (panel != null) return;

        UiTheme theme = data.UiTheme;
        panel = TutorialCommsPanel.Create(theme, data.CharactersPerSecond);
        panel.transform.SetParent(transform, false);
        panel.SetSortingOrder(data.SortingOrder + CommsOrderOffset);
        panel.NextPressed += HandleNextPressed;
        panel.SkipPressed += HandleSkipPressed;

        highlight = TutorialHighlight.CreateForScreen(theme, data.SortingOrder + HighlightOrderOffset);
        highlight.transform.SetParent(transform, false);

        // Its own screen-space overlay canvas at the base sorting order, holding a fully
        // transparent stretched image.
        blocker = new GameObject("HomeTutorialBlocker",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        blocker.transform.SetParent(transform, false);
        Canvas blockerCanvas = blocker.GetComponent<Canvas>();
        blockerCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        blockerCanvas.sortingOrder = data.SortingOrder;
        UiRuntimeKit.SetupScaler(blocker.GetComponent<CanvasScaler>());
        UiRuntimeKit.Stretch(UiRuntimeKit.CreateImage("Catcher", blocker.transform,
            null, new Color(0f, 0f, 0f, 0f), true).rectTransform);
        // Starts hidden; Begin turns it on and Close turns it off.
        blocker.SetActive(false);
    }

    private void ShowLine(int index)
    {
        if (running == null) return;
        lineIndex = index;

        // Passing the last line counts as completion and marks the topic seen.
        if (index >= running.Lines.Count)
        {
            Debug.Log($"[ホームの案内] {running.Topic} の案内を最後まで出しました。");
            Finish();
            return;
        }

        TutorialLine line = running.Lines[index];
        // Lines that are null or have no text key are skipped; if every remaining line is empty,
        // the guide finishes at once.
        if (line == null || string.IsNullOrEmpty(line.TextKey))
        {
            ShowLine(index + 1);
            return;
        }

        // 文字は ST-Assistant(文字台帳)から UiTextManager が引く(しくみの決めどおり・このキーはまだ未登録 =
        // 担当の決めまで空欄 = 編集画面で空欄として見える = HomeTutorialKeys の冒頭)
        panel.ShowLine(line.Speaker, line.TextKey, true);
        highlight.SetTargets(line.Highlights);
        GameEvents.RaiseSoundRequested(SoundId.Click);

        // A voice plays only when the line asks for it and has a speaker.
        if (line.PlayVoice && line.Speaker != null)
        {
            GameEvents.RaiseVoiceRequested(line.Speaker, line.VoiceCategory);
        }
        Debug.Log($"[ホームの案内] セリフ {index + 1}/{running.Lines.Count}:{line.Id}");
    }

    private void HandleNextPressed()
    {
        if (running != null) ShowLine(lineIndex + 1);
    }

    private void HandleSkipPressed()
    {
        if (running == null) return;
        Debug.Log($"[ホームの案内] {running.Topic} の案内をスキップしました(セリフ {lineIndex + 1} のところ)。");
        // Skipping also marks the topic seen, exactly like reaching the end.
        Finish();
    }

    private void Finish()
    {
        // The topic is read before Close clears running.
        HomeGuideTopic topic = running.Topic;
        SaveManager.Data.MarkHomeGuideSeen(topic);
        SaveManager.Save();
        Close();
        Debug.Log($"[ホームの案内] {topic} の案内を「見た」にしました。");
    }

    private void Close()
    {
        running = null;
        IsShowing = false;
        IsRequestGuide = false;
        lineIndex = -1;
        // Null checks let Close run before the UI has been built.
        if (panel != null) panel.HideAll();
        if (highlight != null) highlight.Clear();
        if (blocker != null) blocker.SetActive(false);
    }
}
