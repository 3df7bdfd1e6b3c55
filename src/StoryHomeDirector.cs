/*
 * Plays story events on the home scene and runs the ending sequence. A director is created when a
 * loaded scene holds a HomeNavigator, and it is exposed as Current; it reacts to screen changes,
 * story requests and record requests raised through GameEvents. When the hub appears it waits one
 * frame, then plays a pending ending, a post-raid event or a hub event chosen by StoryEventPicker.
 * An ending runs its event, the end roll, a BAD END card for neglect endings, then records, saves
 * and loads the title scene. Players and panels are created on first use as children, and
 * IsStoryBusy stops one sequence from starting over another.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// 物語のイベントを再生する担当。
///
/// ホームのハブが出た時に、章に対応したイベントを見せる。選び方・繰り返さない・
/// 満たす所が無ければ出さない、は StoryEventPicker。
///
/// カタログが無い間(StoryCatalog が Resources に無い)は何も鳴らさない。
/// 既定を満たす入れ物:Tools → Defense → ストーリー → 土台を用意する。
///
/// エンドはエンドロール・(放っておいた終わりなら)BAD END の札を流してからタイトルへ戻る。
/// </summary>
public class StoryHomeDirector : MonoBehaviour
{
    /// <summary>
    /// Kinds offered to the picker when the hub appears and no post-raid event was chosen.
    /// </summary>
    static readonly StoryEventKind[] HubKinds =
    {
        StoryEventKind.ChapterStart, StoryEventKind.Recruit, StoryEventKind.Distrust,
        StoryEventKind.Reconcile, StoryEventKind.Bond
    };
    static readonly Vector2 TrialButtonPosition = new Vector2(100f, 70f);
    static readonly Vector2 TrialButtonSize = new Vector2(420f, 64f);

    StoryCatalog catalog;
    StoryPlayer player;
    BadEndCard badEndCard;
    EndRoll endRoll;
    StoryRecordPanel recordPanel;
    EndingCinematicDirector cinematic;
    Coroutine hubRoutine;
    GameObject trialNoticeButton;

    public static StoryHomeDirector Current { get; private set; }

    /// <summary>シーンが読み込まれた時、ホーム(HomeNavigator)があれば担当を一つ置く。</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Register()
    {
        Current = null;
        // Removing the handler before adding it keeps it from being registered twice if this runs
        // again.
        SceneManager.sceneLoaded -= HandleSceneLoaded;
        SceneManager.sceneLoaded += HandleSceneLoaded;
    }

    static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // An inactive HomeNavigator still counts; an existing Current blocks a second director.
        if (Current != null || Object.FindAnyObjectByType<HomeNavigator>(FindObjectsInactive.Include) == null)
            return;
        new GameObject(nameof(StoryHomeDirector)).AddComponent<StoryHomeDirector>();
    }

    void Awake()
    {
        Current = this;
        catalog = StoryCatalog.Get();
        if (catalog == null)
            Debug.LogWarning("[ストーリー] StoryCatalog が Resources にありません。物語のイベントは出ません。Tools → Defense → ストーリー → 土台を用意する で作れます。", this);
    }

    void Start()
    {
        // 体験版の案内への入り口(詳しくは TrialNoticePanel)。
        if (TrialMode.IsTrial)
        {
            var reveal = Object.FindAnyObjectByType<HomeHubRevealAnimator>(FindObjectsInactive.Include);
            var button = reveal != null
                ? TrialNoticePanel.CreateOpenButton((RectTransform)reveal.transform, Vector2.zero, TrialButtonPosition, TrialButtonSize)
                : null;
            // Stays null when there is no reveal animator or no button was made;
            // HandleHomeScreenChanged checks for that.
            trialNoticeButton = button != null ? button.gameObject : null;
        }
    }

    void OnEnable()
    {
        GameEvents.OnHomeScreenChanged += HandleHomeScreenChanged;
        GameEvents.OnStoryRequested += HandleStoryRequested;
        GameEvents.OnStoryRecordsRequested += HandleRecordsRequested;
    }

    void OnDisable()
    {
        GameEvents.OnHomeScreenChanged -= HandleHomeScreenChanged;
        GameEvents.OnStoryRequested -= HandleStoryRequested;
        GameEvents.OnStoryRecordsRequested -= HandleRecordsRequested;
    }

    void OnDestroy()
    {
        if (Current == this) Current = null;
    }

    void HandleHomeScreenChanged(HomeScreenId screen)
    {
        // 体験版の案内への入り口は、ハブが出ている間だけ。
        if (trialNoticeButton != null)
            trialNoticeButton.SetActive(screen == HomeScreenId.Hub);

        // The button toggle above runs on every screen change. Playing needs the hub, a catalog,
        // no wait already pending and nothing else playing.
        if (screen != HomeScreenId.Hub || catalog == null || hubRoutine != null || IsStoryBusy)
            return;
        hubRoutine = StartCoroutine(PlayOnHubRoutine());
    }

    /// <summary>
    /// ハブが出て1フレーム待ってから出す。
    /// 待っているエンドがあればそれを先に流す。レイドから戻った時は、
    /// 章開始の会話より先に、レイドから戻って出す会話(PostRaid)を流す。
    /// </summary>
    IEnumerator PlayOnHubRoutine()
    {
        // The one-frame wait lets the hub appear first. hubRoutine is cleared only after the wait,
        // so IsStoryBusy stays true and blocks other requests during it.
        yield return null;
        hubRoutine = null;
        if (StoryProgress.TryGetPendingEnding(out var pendingEnding))
        {
            // A pending ending comes before everything else; TakeReturnPending is still called
            // here, with its result ignored, before the ending plays.
            StoryProgress.TakeReturnPending();
            PlayEnding(pendingEnding);
            yield break;
        }
        StoryEventData data = null;
        if (StoryProgress.TakeReturnPending())
        {
            // Right after a raid, a reserved neglect bad ending cancels the raid-return work of
            // the request, greeting and message directors and plays instead. Otherwise the game
            // autosaves and a PostRaid event is tried.
            if (RequestNeglectService.TryReserveBadEnding(HomeLifeData.Get(), out var returnNeglectEnding))
            {
                HomeRequestDirector.CancelRaidReturn();
                HomeGreetingDirector.CancelRaidReturn();
                HomeMessageDirector.CancelRaidReturn();
                PlayEnding(returnNeglectEnding);
                yield break;
            }
            SaveManager.AutoSave("レイドから戻ってハブに着いた"); // レイドから戻ってハブに着いたこの時に残す
            data = StoryEventPicker.Pick(catalog, new[] { StoryEventKind.PostRaid });
        }
        // Reached when no return was pending or no PostRaid event was found.
        if (data == null)
            data = StoryEventPicker.Pick(catalog, HubKinds);
        // 体験版の終わりに着いた後は、案内を会話の後に流す。
        var noticePending = TrialMode.IsTrial
            && StoryProgress.HasFlag("trial_end_reached")
            && !StoryProgress.HasFlag("trial_notice_shown");
        // When the trial notice is due, it runs as this event's finish callback; with no event it
        // opens at once.
        if (data != null)
            Play(data, noticePending ? ShowTrialNotice : null);
        else if (noticePending)
            ShowTrialNotice();
    }

    /// <summary>体験版の案内を開く(一度きり)。</summary>
    void ShowTrialNotice()
    {
        Debug.Log("[体験版] 体験版の終わりまで遊んだので、製品版のご案内を出します。", this);
        // The flag is set before opening, so the notice appears only once.
        StoryProgress.SetFlag("trial_notice_shown", true);
        TrialNoticePanel.Open();
    }

    void PlayEnding(StoryEnding ending)
    {
        Debug.Log($"[ストーリー] エンドを流します:{ending}{(StoryEndingRules.IsNeglectEnding(ending) ? " → BAD END の札" : "")}", this);
        var data = StoryEventPicker.PickEnding(catalog, ending);
        // With no dialogue for the ending, the roll and the recording still run, so the ending is
        // counted.
        if (data == null)
        {
            // 会話が無い時は見たことにだけする。
            Debug.LogWarning($"[ストーリー] エンド「{ending}」の会話がありません。見たことにだけします。Tools → Defense → ストーリー → シナリオを取り込む を確かめてください。", this);
            FinishEndingRoll(ending);
            return;
        }
        Play(data, () =>
        {
            StoryProgress.AddEventToGallery(data.Id);
            FinishEndingRoll(ending);
        });
    }

    void FinishEndingRoll(StoryEnding ending)
    {
        // Order: end roll, then the BAD END card for neglect endings only, then record the ending,
        // save and go to the title.
        System.Action complete = () =>
        {
            StoryProgress.CompletePendingEnding(ending);
            Debug.Log($"[ストーリー] エンド「{ending}」を見たと記録しました(見たエンド {StoryProgress.SeenEndingCount}/{System.Enum.GetValues(typeof(StoryEnding)).Length})。", this);
            FinishEndingAndReturnToTitle(ending);
        };
        PlayEndRoll(ending, () =>
        {
            if (StoryEndingRules.IsNeglectEnding(ending))
            {
                PlayBadEndCard(ending, complete);
                return;
            }
            complete();
        });
    }

    void PlayEndRoll(StoryEnding ending, System.Action onFinished)
    {
        if (endRoll == null)
        {
            endRoll = EndRoll.Create(catalog);
            endRoll.transform.SetParent(transform, false);
        }
        endRoll.Play(ending, onFinished);
    }

    /// <summary>開発者用:現在の進行・保存に触れず、エンドロールだけを流す。</summary>
    public bool PlayEndRollForDev(StoryEnding ending)
    {
        if (catalog == null || IsStoryBusy) return false;
        // The callback is empty, so nothing is recorded, saved or loaded after a developer roll.
        PlayEndRoll(ending, () => { });
        return true;
    }

    void FinishEndingAndReturnToTitle(StoryEnding ending)
    {
        // 悪いエンドはオートセーブせず、このプレイを終わったことにして保存する。
        // それ以外のエンドはオートセーブする。
        if (StoryEndingRules.IsBadEnding(ending))
        {
            // A bad ending marks the session as ended and saves directly instead of autosaving.
            SaveManager.Data.SessionEnded = true;
            SaveManager.Save();
            Debug.Log($"[セーブ] 悪いエンド「{ending}」で終わったので、このプレイはオートセーブしません(タイトルから、好きな枠を選んで続けます)。", this);
        }
        else
            SaveManager.AutoSave($"エンド「{ending}」を見終わった");

        // タイトルへ戻る。
        string titleScene = catalog.TitleSceneName;
        // An empty name, or a scene that cannot be loaded, leaves the player on the home scene
        // with the ending already recorded and saved.
        if (string.IsNullOrEmpty(titleScene) || !Application.CanStreamedLevelBeLoaded(titleScene))
        {
            Debug.LogError($"[ストーリー] タイトルのシーン「{titleScene}」を読み込めません。StoryCatalog の名前と Build Settings を確認してください(ホームのまま続けます)。", this);
            return;
        }
        Debug.Log($"[ストーリー] エンドを見終わったので、「{titleScene}」へ戻ります。", this);
        SceneManager.LoadScene(titleScene);
    }

    /// <summary>
    /// True while the hub wait is pending, while any owned player, card, roll or cinematic is
    /// playing, or while any trial notice is open. Most entry points refuse to start while it is
    /// true.
    /// </summary>
    public bool IsStoryBusy => hubRoutine != null
                               || (player != null && player.IsPlaying)
                               || (badEndCard != null && badEndCard.IsPlaying)
                               || (endRoll != null && endRoll.IsPlaying)
                               || (cinematic != null && cinematic.IsPlaying)
                               || TrialNoticePanel.IsAnyOpen;

    void HandleRecordsRequested()
    {
        if (catalog == null || IsStoryBusy)
            return;
        if (recordPanel == null)
        {
            recordPanel = StoryRecordPanel.Create(catalog, this);
            recordPanel.transform.SetParent(transform, false);
        }
        recordPanel.Open();
    }

    /// <summary>記録の画面から(StoryRecordPanel)出来事を見返す。記録(見た記録)は
    /// 変えない(applyResults=false)。</summary>
    public bool Replay(StoryEventData data)
    {
        if (data == null || IsStoryBusy) return false;
        Debug.Log($"[ストーリー] 記録の画面から {data.Id} を見返します(記録は変えません)。", this);
        Play(data, null, false);
        return true;
    }

    void PlayBadEndCard(StoryEnding ending, System.Action onFinished)
    {
        if (badEndCard == null)
        {
            badEndCard = BadEndCard.Create(catalog);
            badEndCard.transform.SetParent(transform, false);
        }
        // The card text key is "ending." plus the lower-case enum name. The card stays up for
        // BadEndCardTime from HomeLifeData, or 4 seconds when there is no life data.
        var life = HomeLifeData.Get();
        // エンドごとの札の文言(ending.<種類>)。
        badEndCard.Play(Loc.Get("ending." + ending.ToString().ToLowerInvariant()), life != null ? life.BadEndCardTime : 4f, onFinished);
    }

    void HandleStoryRequested(StoryRequest request)
    {
        // Requests that are already accepted are skipped. A request is accepted only when an event
        // of its kind exists; otherwise it stays unaccepted.
        if (request == null || request.IsAccepted || catalog == null || IsStoryBusy)
            return;
        var data = StoryEventPicker.Pick(catalog, new[] { request.Kind });
        if (data == null)
            return; // 出す物が無いものは受け取らない
        request.Accept();
        Play(data, request.OnFinished);
    }

    /// <summary>開発者が選んだ一話を流す。通常の抽選ではない。</summary>
    public bool PlayForDev(string eventId, bool applyResults)
    {
        var data = catalog != null ? catalog.Find(eventId) : null;
        // Checks only the novel player and the cinematic, not all of IsStoryBusy, so a developer
        // event can start while an end roll or a card is showing.
        if (data == null || (player != null && player.IsPlaying) || (cinematic != null && cinematic.IsPlaying)) return false;
        Play(data, null, applyResults);
        return true;
    }

    /// <summary>1話を流す(抽選と起動点から呼ぶ)。
    /// 見返しは記録を変えない(applyResults=false)。</summary>
    void Play(StoryEventData data, System.Action onFinished, bool applyResults = true)
    {
        // A personal neglect ending with a shared film goes to the film. Other endings try the
        // cinematic, which gets PlayNovel as its fallback; if TryPlay returns false, or the event
        // is of any other kind, the novel plays at once.
        var neglectFilm = FindNeglectFilm(data);
        if (neglectFilm != null)
        {
            PlayNeglectFilm(neglectFilm, data, onFinished, applyResults);
            return;
        }
        if (data != null && data.Kind == StoryEventKind.Ending && catalog != null
            && EnsureCinematic().TryPlay(data, applyResults, onFinished,
                () => PlayNovel(data, onFinished, applyResults)))
            return;
        PlayNovel(data, onFinished, applyResults);
    }

    EndingCinematicDirector EnsureCinematic()
    {
        if (cinematic == null)
        {
            cinematic = EndingCinematicDirector.Create(catalog);
            cinematic.transform.SetParent(transform, false);
        }
        return cinematic;
    }

    StoryEventData FindNeglectFilm(StoryEventData data)
    {
        if (data == null || catalog == null
            || data.Kind != StoryEventKind.Ending
            || !StoryEndingRules.IsNeglectEnding(data.Ending)
            || data.Owner == null)
            return null;
        // Looks for the shared ending event with the same ending and no owner. Only the first
        // match is tried: it is returned if the cinematic finds something playable for it, and
        // null otherwise.
        foreach (var item in catalog.Events)
        {
            if (item == null || item == data || item.Kind != StoryEventKind.Ending
                || item.Ending != data.Ending || item.Owner != null) continue;
            return EnsureCinematic().FindPlayable(item) != null ? item : null;
        }
        return null;
    }

    void PlayNeglectFilm(StoryEventData film, StoryEventData personal, System.Action onFinished, bool applyResults)
    {
        System.Action handoff = () =>
        {
            // When the film hands off, the personal event is marked seen, because the film that
            // played is the shared event.
            if (applyResults) StoryProgress.MarkEventSeen(personal.Id);
            onFinished?.Invoke();
        };
        System.Action fallback = () => PlayNovel(personal, onFinished, applyResults);
        // The film plays with the personal event's owner; if it cannot start, the personal
        // dialogue plays in the novel view instead.
        if (!EnsureCinematic().TryPlay(film, personal.Owner, applyResults, handoff, fallback))
        {
            Debug.LogWarning($"[ストーリー] {film.Id} の映像を流せなかったので、{personal.Id} の会話をノベル画面で流します。", this);
            fallback();
        }
    }

    void PlayNovel(StoryEventData data, System.Action onFinished, bool applyResults)
    {
        if (player == null)
        {
            // The novel player is built on first use, with load-time marks around its creation.
            LoadTimer.Mark("ノベル画面を作る前");
            player = StoryPlayer.Create(catalog);
            player.transform.SetParent(transform, false);
            LoadTimer.Mark("ノベル画面を作った");
        }
        player.Play(data, catalog.AffectionConfig, onFinished, applyResults);
        LoadTimer.Mark("会話「" + (data != null ? data.Id : "なし") + "」を流し始めた");
    }
}
