/*
 * Shows affection-linked upgrade requests on the hub. A request runs once after a raid return,
 * flagged by the static pending flag, or on an idle timer, and only while CanStart holds. Update
 * starts RequestRoutine, which favours a long-neglected unit over a weighted random pick, waits a
 * random delay, and then runs either the close-up scene or the request panel through Show.
 * Choosing to go opens the upgrade screen and records the awaited unit. HandleUnitUpgraded then
 * adds affection and starts ThanksRoutine, while HandleScreenChanged drops the wait if the player
 * leaves the upgrade screen. The routine field keeps at most one request running at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// ハブで、好感度と連動した「おねだり」(強化してほしいという頼み)を出す案内係。
/// レイドの結果からハブへ戻ったとき(<see cref="MarkRaidReturn"/>)と、ハブにいる間の一定時間ごとに出す。
/// 「強化画面へ」を選ぶと強化画面を開いて頼まれた強化ボタンを光らせ、その強化が済んだら好感度を上げてお礼を言わせる。
/// 後回しが続いた子は確率を使わずに優先し、条件がそろえばこちらから迫る演出(<see cref="HomeCloseUpDirector"/>)にする。
/// ハブ以外の画面・小窓・会話・案内の最中は出さない。
/// </summary>
public class HomeRequestDirector : MonoBehaviour {
    private const string LogPrefix = "[おねだり]";

    /// <summary>
    /// Target is the unit whose upgrade is asked for and Speaker is the one who talks; every
    /// request built in this class sets both to the same unit.
    /// </summary>
    private class Request {
        public UnitData Target;
        public UpgradeType Type;
        public UnitData Speaker;
        public HomeChatterTalk Talk;
        public bool IsProposal;
        /// <summary>話している子の、ハブの並びの番号。ハブにいないときは -1(吹き出しだけ出す)。</summary>
        public int SpeakerCastIndex = -1;
        /// <summary>「あとで」されたときと、放っておいたときに後回しの回数に入れるか。</summary>
        public bool CountsNeglect = true;
    }

    private HomeHubStage stage;
    private HomeLifeData life;
    private HomeChatterData chatter;
    private StoryCatalog catalog;
    private HomeRequestPanel panel;
    private UpgradeRequestHighlight highlight;
    private HomeRequestMarker marker;
    private AudioSource voiceSource;
    /// <summary>
    /// Non-null while a RequestRoutine runs. Update, UpdateIdleRequest and RequestNowForDev check
    /// it so requests never overlap, and RequestRoutine sets it back to null on each of its exit
    /// paths.
    /// </summary>
    private Coroutine routine;
    private HomeScreenId screen;
    private bool popupOpen;
    /// <summary>
    /// Seconds counted toward idleInterval. An interval of zero or less means no interval has been
    /// rolled yet, so UpdateIdleRequest rolls a fresh one.
    /// </summary>
    private float idleElapsed;
    private float idleInterval;
    /// <summary>「強化画面へ」を押したあと、この強化を終えたら好感度を上げる子(強化せずに別の画面へ出たらクリア)。</summary>
    private UnitData awaitedUnit;
    /// <summary>
    /// Only used in the log. Matching in HandleUnitUpgraded compares the unit alone, so an upgrade
    /// of any type on the awaited unit counts as fulfilled.
    /// </summary>
    private UpgradeType awaitedType;
    /// <summary>待っているおねだりが自分からのものか(提案は後回しの回数に入らない)。</summary>
    private bool awaitedSelfRequest;
    /// <summary>待たせた子にこちらから迫る演出のおねだりか(お礼も迫る系の台詞にする)。</summary>
    private bool awaitedCloseUp;
    private HomeCloseUpDirector closeUp;

    /// <summary>おねだりの窓(または迫る演出)が、いま表示中か。</summary>
    public static bool IsShowing { get; private set; }

    /// <summary>いま存在するおねだりの案内係(OnEnable のあと使う)。</summary>
    public static HomeRequestDirector Current { get; private set; }

    /// <summary>
    /// Statics can outlive a play session when domain reload is off, so they are cleared at
    /// subsystem registration before any scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { pending = false; idleShownSinceRaid = 0; IsShowing = false; Current = null; }

    /// <summary>次のハブ表示でおねだりを出す番にする。レイドの結果の画面がハブへ戻すときに呼ぶ。</summary>
    public static void MarkRaidReturn() { pending = true; idleShownSinceRaid = 0; }

    /// <summary>ハブへ戻ったときのおねだりを取り下げる。</summary>
    public static void CancelRaidReturn() { pending = false; }

    /// <summary>
    /// Set by MarkRaidReturn and consumed by Update (or cleared by RequestNowForDev) when a request
    /// actually starts, so a raid return waits until the hub is quiet.
    /// </summary>
    private static bool pending;
    /// <summary>
    /// Idle requests shown since the last MarkRaidReturn. UpdateIdleRequest stops once it reaches
    /// IdleRequestMax.
    /// </summary>
    private static int idleShownSinceRaid;

    /// <summary>
    /// The subscriptions here are removed one-for-one in OnDisable.
    /// </summary>
    private void OnEnable() {
        Current = this;
        GameEvents.OnHomeScreenChanged += HandleScreenChanged;
        GameEvents.OnHomePopupOpened += HandlePopupOpened;
        GameEvents.OnHomePopupClosed += HandlePopupClosed;
        GameEvents.OnUnitUpgraded += HandleUnitUpgraded;
    }

    private void OnDisable() {
        GameEvents.OnHomeScreenChanged -= HandleScreenChanged;
        GameEvents.OnHomePopupOpened -= HandlePopupOpened;
        GameEvents.OnHomePopupClosed -= HandlePopupClosed;
        GameEvents.OnUnitUpgraded -= HandleUnitUpgraded;
        IsShowing = false;
        // Only clears Current if no newer instance has replaced it in the meantime.
        if (Current == this) Current = null;
    }

    /// <summary>案内係を作って付ける。設定が欠けていれば作らずに null を返す。</summary>
    public static HomeRequestDirector Create(HomeHubStage hubStage) {
        HomeLifeData lifeData = HomeLifeData.Get();
        HomeChatterData chatterData = HomeChatterData.Get();
        // Callers must handle a null director; without these assets no request can be built.
        if (lifeData == null || chatterData == null || lifeData.UpgradeData == null || lifeData.ForceConfig == null) {
            Debug.Log("[おねだり] ふれあいの設定・雑談の一覧・強化の設定のどれかが無いので、おねだりは出ません。");
            return null;
        }
        HomeRequestDirector director = new GameObject("HomeRequestDirector").AddComponent<HomeRequestDirector>();
        director.Setup(hubStage, lifeData, chatterData);
        return director;
    }

    private void Setup(HomeHubStage hubStage, HomeLifeData lifeData, HomeChatterData chatterData) {
        stage = hubStage;
        life = lifeData;
        chatter = chatterData;
        catalog = life.StoryCatalog;
        UiTheme theme = catalog != null ? catalog.UiTheme : null;
        TMPro.TMP_FontAsset font = theme != null ? theme.Font : null;
        // With no theme font, this borrows the font of any TMP text in the scene, inactive ones
        // included, so the panel text still renders.
        if (font == null) { var refText = FindAnyObjectByType<TMPro.TMP_Text>(FindObjectsInactive.Include); if (refText != null) font = refText.font; }
        panel = HomeRequestPanel.Create(transform, theme, font);
        panel.ApplyRequestLook(life.RequestColor, life.RequestPulsePeriod);
        marker = HomeRequestMarker.Create(transform, hubStage, life, font);
        highlight = UpgradeRequestHighlight.Create(transform, theme);
        closeUp = HomeCloseUpDirector.Create(transform, hubStage, life, catalog, font);
        voiceSource = gameObject.AddComponent<AudioSource>();
        voiceSource.playOnAwake = false;
        // A spatial blend of zero makes the voice 2D, so it is heard at the same level wherever
        // the camera is.
        voiceSource.spatialBlend = 0f;
        voiceSource.outputAudioMixerGroup = catalog != null ? catalog.VoiceOutput : null;
    }

    private void HandleScreenChanged(HomeScreenId newScreen) {
        screen = newScreen;
        // Entering the upgrade screen itself keeps the wait alive; any other screen cancels it.
        if (awaitedUnit != null && newScreen != HomeScreenId.UnitUpgrade) {
            Debug.Log($"{LogPrefix} {awaitedUnit.name} を強化せずに、強化画面を出ました(好感度は変わりません)。");
            // 自分からのおねだりなら、放っておいたのと同じに後回しの回数に入れる
            if (awaitedSelfRequest) RequestNeglectService.AddNeglect(life, Config, awaitedUnit, "強化画面へ行ったが、強化しないで出た");
            awaitedUnit = null;
            highlight.Hide();
        }
    }

    private void HandlePopupOpened(HomeGuideTopic popup) => popupOpen = true;
    private void HandlePopupClosed(HomeGuideTopic popup) => popupOpen = false;

    // ---------- おねだりの出し方 ----------

    private void Update() {
        if (pending && routine == null && CanStart()) {
            pending = false;
            routine = StartCoroutine(RequestRoutine());
            return;
        }
        UpdateIdleRequest();
    }

    /// <summary>
    /// ハブにいる間のおねだり。<see cref="HomeLifeData.IdleRequestIntervalMin"/>〜<see cref="HomeLifeData.IdleRequestIntervalMax"/> 秒ごとに出し、
    /// 前のレイドから <see cref="HomeLifeData.IdleRequestMax"/> 回まで。
    /// </summary>
    private void UpdateIdleRequest() {
        // Idle requests also wait while a raid-return request is pending or an upgrade is still
        // awaited.
        if (pending || routine != null || awaitedUnit != null || idleShownSinceRaid >= life.IdleRequestMax || !CanStart()) return;
        if (idleInterval <= 0f) idleInterval = UnityEngine.Random.Range(life.IdleRequestIntervalMin, life.IdleRequestIntervalMax);
        // Unscaled time keeps the countdown running even if the time scale is set to zero.
        idleElapsed += Time.unscaledDeltaTime;
        if (idleElapsed < idleInterval) return;
        ResetIdleTimer();
        routine = StartCoroutine(RequestRoutine(idle: true));
    }

    private void ResetIdleTimer() { idleElapsed = 0f; idleInterval = 0f; }

    /// <summary>開発用: 確率とタイミングを飛ばして、今すぐおねだりを出す。null なら成功。</summary>
    public string RequestNowForDev() {
        if (routine != null) return "もうおねだりを出しています(窓を閉じてから、もう一度選んでください)";
        if (!CanStart()) return "今は出せません(ハブ以外の画面・小窓・会話・ホームの案内・訓練のおすすめ・近づく演出のどれかが出ています)";
        pending = false;
        routine = StartCoroutine(RequestRoutine(forDev: true));
        return null;
    }

    /// <summary>
    /// Used both to gate a start and, inside Show, to abandon an open panel. CanStart adds the
    /// live-event check only for starting, so a live event that begins mid-request does not close
    /// the panel.
    /// </summary>
    private bool IsQuiet() {
        if (screen != HomeScreenId.Hub || popupOpen || GameEvents.IsStoryPlaying) return false;
        StoryHomeDirector story = StoryHomeDirector.Current;
        if (story != null && story.IsStoryBusy) return false;
        if (HomeTutorialDirector.IsShowing && !HomeTutorialDirector.IsRequestGuide) return false; // おねだりの案内以外の案内が出ている間は出さない
        if (TutorialProgress.ShouldOffer) return false; // おすすめの案内が待っている間は出さない
        return true;
    }

    /// <summary>ふだんの静かさに加えて、ほかの演出が流れていないときだけ始める。</summary>
    private bool CanStart() => IsQuiet() && !HomeLiveEventGate.IsPlaying;

    private HomeHubCast Cast => stage != null ? stage.Cast : null;

    /// <summary>
    /// The target found here only decides whether to skip the chance roll; BuildRequest searches
    /// again after the delay.
    /// </summary>
    private IEnumerator RequestRoutine(bool forDev = false, bool idle = false) {
        ResetIdleTimer(); // ハブにいる間のおねだりの時間を、ここから数え直す
        UnitData target = FindNeedyTarget(life.ForceConfig.BuildOwnedRoster());
        if (idle) {
            Debug.Log($"{LogPrefix} ハブにいる間のおねだりの時間になりました(前のレイドから {idleShownSinceRaid + 1} 回目、上限 {life.IdleRequestMax} 回)。");
        } else if (target != null && !forDev) {
            Debug.Log($"{LogPrefix} {target.name} の後回しが {RequestNeglectService.GetCount(target.Id)} 回続いているので、確率を使わずにおねだりを出します。");
        } else if (!forDev && UnityEngine.Random.value >= life.RequestChance) {
            Debug.Log($"{LogPrefix} レイドの後のハブですが、今回はおねだりを出しません(出る確率 {life.RequestChance:P0})。");
            routine = null;
            yield break;
        }
        float left = forDev ? 0f : UnityEngine.Random.Range(life.RequestDelayMin, life.RequestDelayMax);
        // The delay only counts down while starting is allowed, and the loop keeps waiting after
        // it runs out. For example, with a 3 s delay and a popup opening at 1 s, the remaining 2 s
        // resume once it closes.
        while (left > 0f || !CanStart()) { // 出番が来たら、空いているまで待つ
            if (CanStart()) left -= Time.unscaledDeltaTime;
            yield return null;
        }
        // Close-up scenes only come from raid-return or dev requests.
        Request closeUpRequest = idle ? null : BuildCloseUpRequest(); // ハブにいる間のおねだりは、常にふつうのおねだり
        if (closeUpRequest != null) {
            yield return CloseUpRoutine(closeUpRequest); // 待たせた子にこちらから迫る演出
        } else {
            Request request = BuildRequest();
            if (request == null) { Debug.Log($"{LogPrefix} 今の手持ちで強化できる子がいないので、おねだりは出しません。"); routine = null; yield break; }
            // Idle requests are counted against the limit once built, but a dismissal never adds
            // to neglect.
            if (idle) { request.CountsNeglect = false; idleShownSinceRaid++; } // ハブにいる間のおねだりは後回しの回数に入れず、出した回数だけ数える
            yield return Show(request);
        }
        routine = null;
    }

    /// <summary>
    /// ふつうのおねだりを用意する: 後回しが続いた子がいれば確率を使わずにその子から、
    /// いなければ強化できる子から重み付きで選ぶ(小隊に入っている子は <see cref="HomeLifeData.SquadWeight"/> 倍、
    /// ハブにいる子は <see cref="HomeLifeData.CastWeight"/> 倍出やすい)。台詞が無ければ null。
    /// </summary>
    private Request BuildRequest() {
        List<UnitData> roster = life.ForceConfig.BuildOwnedRoster();
        HomeHubCast cast = Cast;
        // An empty list makes IndexOf return -1 for everyone, so the speaker gets only the speech
        // bubble and no hub position.
        IReadOnlyList<UnitData> members = cast != null ? cast.Members : new List<UnitData>();

        // 後回しが続いた子は確率を使わずに、その子からにする(候補が複数なら後回しが多い子)
        UnitData needy = FindNeedyTarget(roster);
        if (needy != null) {
            // FindNeedyTarget already proved a type exists. This picks again, and ties between
            // equal levels can land on a different type than before.
            TryPickType(needy, out UpgradeType needyType);
            Request forced = new Request { Target = needy, Type = needyType, Speaker = needy, SpeakerCastIndex = IndexOf(members, needy) };
            forced.Talk = chatter.PickTalk(HomeChatterKind.Request, needy, null, Config);
            if (forced.Talk != null) return forced;
            // 台詞が無ければ下の通常の選び方に任せる。
        }

        // 候補 = 小隊にいる子とハブにいる子ほど出やすい重み付きの抽選
        UnitData target = null;
        // Single-pass weighted pick: each candidate replaces the current choice with probability
        // w/total. For example, weights 1 then 2 give the first unit 1/3 and the second 2/3, since
        // the second wins when value×3 < 2.
        float total = 0f;
        foreach (UnitData unitData in roster) {
            if (unitData == null || !TryPickType(unitData, out _)) continue;
            float w = 1f;
            if (SquadService.GetCount(life.ForceConfig, unitData) > 0) w *= life.SquadWeight;
            if (IndexOf(members, unitData) >= 0) w *= life.CastWeight;
            total += w;
            if (UnityEngine.Random.value * total < w) target = unitData;
        }
        // Null when no owned unit can be upgraded right now.
        if (target == null) return null;
        TryPickType(target, out UpgradeType type);

        AffectionConfig config = catalog != null ? catalog.AffectionConfig : null;
        Request request = new Request { Target = target, Type = type, Speaker = target, SpeakerCastIndex = IndexOf(members, target) };
        request.Talk = chatter.PickTalk(HomeChatterKind.Request, target, null, config);
        // No fallback to another unit; a missing talk ends this request.
        if (request.Talk == null) return null;
        return request;
    }

    /// <summary>
    /// 待たせた子にこちらから迫る演出のおねだり。迫る番の子(<see cref="RequestNeglectService.FindCloseUpTarget"/>)が
    /// 手持ちにいて・条件を満たし・強化できて・迫る会話があるときだけ作る。そうでなければ null(いつものおねだりに回す)。
    /// </summary>
    private Request BuildCloseUpRequest() {
        string id = RequestNeglectService.FindCloseUpTarget(life);
        if (string.IsNullOrEmpty(id)) return null;
        // The id must match a currently owned unit.
        UnitData target = life.ForceConfig.BuildOwnedRoster().Find(candidate => candidate != null && candidate.Id == id);
        if (target == null || !RequestNeglectService.IsEligible(life, Config, target) || !TryPickType(target, out UpgradeType type)) {
            Debug.Log($"{LogPrefix} {id} が迫る番ですが、今は強化できない(か、好感度が足りない)ので、次のレイドの後にします。");
            return null;
        }
        HomeChatterTalk talk = chatter.PickTalk(HomeChatterKind.CloseUp, target, null, Config);
        if (talk == null) {
            Debug.LogWarning($"{LogPrefix} {target.name} の迫る会話(HomeChatter.tsv の m の会話)がありません。ふつうのおねだりにします。");
            return null;
        }
        // SpeakerCastIndex stays -1 because CloseUpRoutine does not use it. CountsNeglect stays
        // true, so a later walk-away from the upgrade screen still adds neglect.
        return new Request { Target = target, Type = type, Speaker = target, Talk = talk };
    }

    private IEnumerator CloseUpRoutine(Request request) {
        IsShowing = true;
        yield return null;
        yield return null;
        // Stays Failed if the callback never fires.
        HomeCloseUpDirector.Outcome outcome = HomeCloseUpDirector.Outcome.Failed;
        HomeChatterTalk refused = chatter.PickTalk(HomeChatterKind.CloseUpRefused, request.Target, null, Config); // 迫りながら「あとで」されたときの台詞
        yield return closeUp.Play(request.Target, request.Talk, refused, line => BuildText(line, request.Target, request.Type), r => outcome = r);
        IsShowing = false;
        // Going to the upgrade screen adds no neglect here; HandleScreenChanged or
        // HandleUnitUpgraded settles it later.
        if (outcome == HomeCloseUpDirector.Outcome.Upgrade) { OpenUpgradeScreen(request); yield break; } // 言い終えたら、迫った子の強化へ
        if (outcome == HomeCloseUpDirector.Outcome.Later) RequestNeglectService.AddNeglect(life, Config, request.Target, "迫られても「……あとで」"); // 迫る演出中の「あとで」も、後回しの回数に入る
        else Debug.LogWarning($"{LogPrefix} {request.Target.name} を立たせられなかったので、迫る演出を出せませんでした(後回しの回数は、そのまま)。");
    }

    /// <summary>後回しが続いていて強化できる子。複数なら、後回しが多い子。1人もいなければ null。</summary>
    private UnitData FindNeedyTarget(List<UnitData> roster) {
        // A strict greater-than check starting from zero means ties keep the first unit in roster
        // order, and a needy unit with a count of zero is never returned.
        UnitData found = null;
        int foundCount = 0;
        foreach (UnitData unitData in roster) {
            if (RequestNeglectService.IsNeedy(life, Config, unitData) && TryPickType(unitData, out _)) {
                int count = RequestNeglectService.GetCount(unitData.Id);
                if (count > foundCount) { found = unitData; foundCount = count; }
            }
        }
        return found;
    }

    private AffectionConfig Config => catalog != null ? catalog.AffectionConfig : null;

    /// <summary>
    /// Picks the lowest-level type among those upgradable now and breaks ties evenly. For example,
    /// Attack Lv2, AttackSpeed Lv1 and Range Lv1 first take AttackSpeed, then Range replaces it
    /// with chance 1/2. It returns false, with type left at Attack, when nothing can be upgraded.
    /// </summary>
    private bool TryPickType(UnitData unit, out UpgradeType type) {
        type = UpgradeType.Attack;
        int lowest = int.MaxValue;
        int count = 0;
        foreach (UpgradeType candidate in new[] { UpgradeType.Attack, UpgradeType.AttackSpeed, UpgradeType.Range }) {
            if (!MetaUpgradeService.CanUpgradeNow(unit, candidate, life.UpgradeData)) continue;
            int level = MetaUpgradeService.GetLevel(unit.Id, candidate);
            if (level < lowest) { lowest = level; type = candidate; count = 1; }
            else if (level == lowest) { count++; if (UnityEngine.Random.value * count < 1f) type = candidate; }
        }
        return lowest != int.MaxValue;
    }

    private static int IndexOf(IReadOnlyList<UnitData> members, UnitData unit) {
        for (int i = 0; i < members.Count; i++) if (members[i] == unit) return i;
        return -1;
    }

    private IEnumerator Show(Request request) {
        IsShowing = true;
        // Only the first line of the talk is shown and voiced.
        HomeChatterLine line = request.Talk.Lines[0];
        Debug.Log($"{LogPrefix} {(request.IsProposal ? request.Speaker.name + " が " + request.Target.name + " の強化を提案" : request.Target.name + " がおねだり")}:{request.Type}(会話 {request.Talk.Id}・{(request.SpeakerCastIndex >= 0 ? "司令部で" : "通信で")})");
        yield return null;
        yield return null;
        bool decided = false;
        bool go = false;
        // The go button sets both flags, while the later button sets only decided. The text is
        // passed as a delegate, so it is built when the panel asks for it.
        panel.ShowRequest(request.Speaker, request.IsProposal, () => BuildText(line, request.Target, request.Type), chatter.CharactersPerSecond,
            () => { decided = true; go = true; }, () => decided = true, life.RequestAffection);
        PlayVoice(request.Speaker, line.Face);
        HomeHubCast cast = Cast;
        int index = request.SpeakerCastIndex;
        marker.Show(index);
        GameEvents.RaiseHomeRequestShown();
        while (!decided) {
            // Leaving quiet ends the loop with decided still false, which counts below as walking
            // away from the panel.
            if (!IsQuiet()) { Debug.Log($"{LogPrefix} ほかの画面や小窓に移ったので、あとでにしました。"); panel.Hide(); break; }
            // Applied every frame so the unit keeps its face, mouth movement and gaze while the
            // text reveals; the mouth stops once the text is fully shown.
            if (cast != null && index >= 0 && index < cast.Members.Count) { cast.SetFace(index, line.Face); cast.SetTalking(index, !panel.IsRevealed); cast.SetLookAtViewer(index, true); }
            yield return null;
        }
        marker.Hide();
        // Resets the pose even when the panel was abandoned.
        if (cast != null && index >= 0 && index < cast.Members.Count) { cast.SetFace(index, FinisherFace.Neutral); cast.SetTalking(index, false); cast.SetLookAtViewer(index, false); }
        IsShowing = false;
        if (go) OpenUpgradeScreen(request);
        else if (decided) Debug.Log($"{LogPrefix} 「あとで」を押しました(好感度は変わりません)。");
        if (!go && !request.IsProposal && request.CountsNeglect) RequestNeglectService.AddNeglect(life, Config, request.Target, decided ? "「あとで」" : "窓を放ってほかの画面へ"); // 提案と、後回しに数えないおねだりは入らない
    }

    /// <summary>強化画面を開き、頼まれた強化ボタンを光らせる。</summary>
    private void OpenUpgradeScreen(Request request) {
        awaitedUnit = request.Target;
        awaitedType = request.Type;
        // Proposals and idle requests do not add neglect when the player later leaves the upgrade
        // screen without upgrading.
        awaitedSelfRequest = !request.IsProposal && request.CountsNeglect;
        awaitedCloseUp = request.Talk != null && request.Talk.Kind == HomeChatterKind.CloseUp;
        // A false result means no screen switch happened, so the wait is dropped.
        if (!GameEvents.RaiseHomeScreenRequested(HomeScreenId.UnitUpgrade)) {
            Debug.LogWarning($"{LogPrefix} ホームの画面の切り替え役(HomeNavigator)がいないので、強化画面を開けません。");
            awaitedUnit = null;
            return;
        }
        // FindAnyObjectByType returns one arbitrary instance, inactive ones included, so this
        // assumes a single upgrade screen and row view.
        UpgradeScreenController controller = FindAnyObjectByType<UpgradeScreenController>(FindObjectsInactive.Include);
        if (controller != null) controller.SelectRequested(request.Target);
        UpgradeRowView button = FindAnyObjectByType<UpgradeRowView>(FindObjectsInactive.Include);
        if (button != null) highlight.Show(button, request.Type, request.Target);
        Debug.Log($"{LogPrefix} 「強化画面へ」を押しました:{request.Target.name} の {request.Type} を光らせます。");
    }

    /// <summary>
    /// 強化されたら、その子の後回しの回数をゼロに戻す。待っていた子の強化なら好感度を上げ、お礼を言わせる。
    /// 別の子が強化されたときは待ち続ける。
    /// </summary>
    private void HandleUnitUpgraded(UnitData unit, UpgradeType type, int newLevel) {
        // Runs for any unit before the awaited check, so upgrading a unit by other means also
        // clears its neglect.
        if (unit != null) RequestNeglectService.Reset(unit.Id, $"強化した({type} Lv{newLevel})"); // おねだりを叶えても、ほかの手段で強化しても、後回しの回数はゼロに戻す
        if (awaitedUnit == null || unit != awaitedUnit) return;
        awaitedUnit = null;
        highlight.Hide();
        // The gain is the scaled amount actually applied. It is shown in the thanks panel and
        // logged beside the new total.
        int gained = AffectionService.AddScaled(catalog != null ? catalog.AffectionConfig : null, unit.Id, life.RequestAffection);
        Debug.Log($"{LogPrefix} {unit.name} のおねだりに応えました({type} Lv{newLevel}、頼んだのは {awaitedType}):好感度 {gained:+0;-0;±0} → {AffectionService.Get(unit.Id)}");
        // A close-up that ended in an upgrade gets close-up thanks, falling back to normal thanks
        // in ThanksRoutine.
        StartCoroutine(ThanksRoutine(unit, type, gained, awaitedCloseUp ? HomeChatterKind.CloseUpThanks : HomeChatterKind.Thanks));
    }

    /// <summary>少し待ってから <paramref name="kind"/> の会話でお礼を出す。その会話が選べないときは、ふつうのお礼に落とす。</summary>
    private IEnumerator ThanksRoutine(UnitData unit, UpgradeType type, int gained, HomeChatterKind kind) {
        // Unscaled time lets the delay pass even when the time scale is zero.
        float end = Time.unscaledTime + life.ThanksDelay;
        while (Time.unscaledTime < end) yield return null;
        AffectionConfig config = catalog != null ? catalog.AffectionConfig : null;
        HomeChatterTalk talk = chatter.PickTalk(kind, unit, null, config);
        if (talk == null && kind != HomeChatterKind.Thanks) talk = chatter.PickTalk(HomeChatterKind.Thanks, unit, null, config);
        // With no usable talk, the affection was already added and only the thanks message is
        // skipped.
        if (talk == null) yield break;
        HomeChatterLine line = talk.Lines[0];
        panel.ShowThanks(unit, () => BuildText(line, unit, type), gained, chatter.CharactersPerSecond, life.ThanksHold);
        PlayVoice(unit, line.Face);
    }

    // ---------- 本文・声 ----------

    private static string BuildText(HomeChatterLine line, UnitData target, UpgradeType type)
        => Loc.GetStory(line.TextKey).Replace("{相手}", Loc.GetDisplayName(target)).Replace("{強化}", Loc.Get(GetTypeKey(type)));

    /// <summary>
    /// The default branch covers Range and any other value.
    /// </summary>
    private static string GetTypeKey(UpgradeType type) {
        switch (type) {
            case UpgradeType.Attack: return "upgrade.attack";
            case UpgradeType.AttackSpeed: return "upgrade.attack_speed";
            default: return "upgrade.range";
        }
    }

    /// <summary>
    /// Does nothing when the request voice volume is zero or less, no voice set exists, or no clip
    /// matches the face. Volume multiplies the unit's own level by RequestVoiceVolume; for example,
    /// 0.8 × 0.5 plays at 0.4.
    /// </summary>
    private void PlayVoice(UnitData speaker, FinisherFace face) {
        StoryVoiceSet voices = catalog != null ? catalog.FindVoices(speaker) : null;
        float volume = life.RequestVoiceVolume;
        if (voiceSource == null || voices == null || volume <= 0f || !voices.TryPick(face, null, out AudioClip clip)) return;
        VoiceSet set = speaker.VoiceSet;
        voiceSource.pitch = set != null ? set.Pitch : 1f;
        voiceSource.volume = (set != null ? set.Volume : 1f) * volume;
        voiceSource.clip = clip;
        voiceSource.Play();
    }
}
