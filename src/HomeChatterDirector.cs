/*
 * Runs the speech-bubble conversations of the characters standing in the hub room. A coroutine
 * loop waits, counting time only while CanTalk allows it. It then picks a weighted script through
 * Pick and PickFrom, and Play shows that script line by line with bubbles, faces and one voice
 * clip. Play hands off to Silence whenever CanTalk turns false or the cast changes. Clicks,
 * PlayLiveTalk and PlayNowForDev each stop the coroutine held in routine and call Silence before
 * starting their own, so one coroutine runs at a time and each returns to Loop afterwards. Setup
 * must run first: until it creates the layer, StartRoutine does nothing and no bubbles exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 司令部(ホームのハブ)に立っている子たちが、ときどき吹き出しでおしゃべりする。
/// 子をクリックすると、その子がひとこと返す(kind が Click の台本)。
/// 外から<see cref="PlayLiveTalk"/>で台本を差し込み、流し終えたら元の雑談に戻る。
/// 台本は HomeChatterData。
/// </summary>
public class HomeChatterDirector : MonoBehaviour, IPointerClickHandler, IPointerMoveHandler, IPointerExitHandler
{
    /// <summary>
    /// Prepended to every Debug.Log message written by this class.
    /// </summary>
    private const string LogPrefix = "[ハブの雑談]";

    // クリックで子を当てる範囲(頭の上の余り・横幅の半分)と、吹き出しを置く頭の上の高さ
    private const float HitTop = 0.15f;
    /// <summary>
    /// A world-space distance along the camera's right axis from the head; TryHitMember projects it
    /// to get the half width of the hit box in viewport units.
    /// </summary>
    private const float HitHalfWidth = 0.28f;
    /// <summary>
    /// Added upward in world space to the head position before projecting, so the bubble anchor
    /// sits above the head rather than on it.
    /// </summary>
    private const float HeadOffset = 0.32f;

    // 吹き出しを画面内におさめる余白(上のバーも避ける)
    private const float ScreenMargin = 24f;
    /// <summary>
    /// In layer units, the same space as layer.rect; LateUpdate subtracts it from the highest
    /// allowed bubble position.
    /// </summary>
    private const float TopBarHeight = 88f;

    // 会話を言い終えてから表情を戻すまでの間
    private const float EndHold = 0.5f;

    /// <summary>
    /// Static, so the IDs survive scene changes and are shared by every instance; ordered oldest
    /// first and trimmed to data.RecentMemory by Remember.
    /// </summary>
    private static readonly List<string> recent = new List<string>();

    /// <summary>
    /// Set in OnEnable and cleared in OnDisable only while it still points at this instance.
    /// </summary>
    public static HomeChatterDirector Current { get; private set; }

    private HomeHubStage stage;
    private RectTransform layer;
    /// <summary>
    /// Bubble i belongs to cast member i: Play shows bubbles[index] and LateUpdate places bubble i
    /// over member i's head.
    /// </summary>
    private readonly List<HomeChatterBubble> bubbles = new List<HomeChatterBubble>();
    private HomeChatterData data;
    private StoryCatalog catalog;
    private AudioSource voiceSource;
    /// <summary>
    /// The single running coroutine; each entry point stops it before storing a new one.
    /// </summary>
    private Coroutine routine;
    private bool onHub = true;
    private bool popupOpen;

    // 差し込まれた台本を流しているあいだ
    private bool liveTalking;
    /// <summary>
    /// Cast member index under the cursor, or -1 for none.
    /// </summary>
    private int hovered = -1;
    /// <summary>
    /// Member currently giving a click line, or -1; SetHovered leaves that member's gaze on when
    /// the cursor moves away.
    /// </summary>
    private int clicked = -1;

    // 部屋の場面を暗くする幕と、その行く先の濃さ・近づける速さ
    private Image dim;
    /// <summary>
    /// Target alpha between 0 and 1 that Update moves the overlay toward.
    /// </summary>
    private float dimGoal;
    /// <summary>
    /// Alpha change per second of unscaled time.
    /// </summary>
    private float dimSpeed = 1f;

    /// <summary>
    /// 再生モード中は静的フィールドが残るので、起動のたびに消す。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        recent.Clear();
        Current = null;
    }

    /// <summary>
    /// When data or backdrop is missing it returns before creating the layer, which leaves
    /// StartRoutine, PlayLiveTalk, PlayNowForDev and SetRoomDim unable to do anything.
    /// </summary>
    public void Setup(HomeHubStage hubStage, RawImage backdrop)
    {
        stage = hubStage;
        data = HomeChatterData.Get();
        var life = HomeLifeData.Get();
        // Without a catalog, the theme, font and voice mixer group below all fall back to null.
        catalog = life != null ? life.StoryCatalog : null;
        if (data == null || backdrop == null)
        {
            Debug.Log($"{LogPrefix} 雑談の一覧(Resources/HomeChatterData)が無いので、雑談は出ません。");
            return;
        }

        var go = new GameObject("ChatterLayer", typeof(RectTransform));
        layer = go.transform as RectTransform;
        // Parented beside the backdrop, not under it, so the layer stretches over the same area
        // and draws above it.
        layer.SetParent(backdrop.transform.parent, false);
        UiRuntimeKit.Stretch(layer);
        layer.SetAsLastSibling(); // 部屋の場面の上に描く

        var theme = catalog != null ? catalog.UiTheme : null;
        var font = theme != null ? theme.Font : null;
        if (font == null)
        {
            // Fallback: borrow the font of any TMP text in the scene, inactive objects included.
            var anyText = FindAnyObjectByType<TMPro.TMP_Text>(FindObjectsInactive.Include);
            font = anyText != null ? anyText.font : null;
        }

        // Two bubbles, one for each possible speaker index.
        for (int i = 0; i < 2; i++)
            bubbles.Add(HomeChatterBubble.Create(layer, theme, font));

        voiceSource = gameObject.AddComponent<AudioSource>();
        voiceSource.playOnAwake = false;
        // A spatialBlend of 0 plays the voice in 2D, so its loudness does not depend on camera
        // distance.
        voiceSource.spatialBlend = 0f;
        voiceSource.outputAudioMixerGroup = catalog != null ? catalog.VoiceOutput : null;

        // OnEnable の時点ではまだ支度ができていないので、ここから開始する
        if (isActiveAndEnabled)
            StartRoutine();
    }

    /// <summary>
    /// Assumes the hub with no popup open on every enable; on the first enable StartRoutine does
    /// nothing because layer is still null.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnHomeScreenChanged += HandleScreenChanged;
        GameEvents.OnHomePopupOpened += HandlePopupOpened;
        Current = this;
        GameEvents.OnHomePopupClosed += HandlePopupClosed;
        onHub = true;
        popupOpen = false;
        StartRoutine();
    }

    private void OnDisable()
    {
        GameEvents.OnHomeScreenChanged -= HandleScreenChanged;
        GameEvents.OnHomePopupOpened -= HandlePopupOpened;
        GameEvents.OnHomePopupClosed -= HandlePopupClosed;
        if (Current == this) Current = null; // ほかのシーンの雑談を指したままにしない
        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }
        hovered = -1;
        // hovered is already -1 here, so Silence turns every member's gaze off.
        Silence();
    }

    private void HandleScreenChanged(HomeScreenId screen)
    {
        // Any screen other than the hub blocks talking through CanTalk.
        onHub = screen == HomeScreenId.Hub;
    }

    private void HandlePopupOpened(HomeGuideTopic popup)
    {
        popupOpen = true;
    }

    private void HandlePopupClosed(HomeGuideTopic popup)
    {
        popupOpen = false;
    }

    /// <summary>
    /// ループを(止まっていれば)始める。最初の待ちは<see cref="HomeChatterData.FirstDelayMin"/>〜Max
    /// の間から決める。
    /// </summary>
    private void StartRoutine()
    {
        // For example, FirstDelayMin 3 and FirstDelayMax 8 wait between 3 and 8 seconds of
        // talkable time before the first conversation.
        if (routine == null && data != null && layer != null)
            routine = StartCoroutine(Loop(UnityEngine.Random.Range(data.FirstDelayMin, data.FirstDelayMax)));
    }

    private HomeHubCast Cast => stage != null ? stage.Cast : null;

    /// <summary>今、会話とクリックのひとことを出してよいか(ハブ以外・小窓・再生中の会話があれば出さない)。</summary>
    private bool CanTalk()
    {
        var cast = Cast;
        var cam = stage != null ? stage.StageCamera : null;
        var story = StoryHomeDirector.Current;
        // An empty cast or a disabled camera blocks talking just as the other directors' overlays
        // do.
        if (cast == null || cast.Members.Count == 0 || cam == null || !cam.enabled
            || !onHub || popupOpen || GameEvents.IsStoryPlaying
            || (story != null && story.IsStoryBusy)
            || HomeTutorialDirector.IsShowing
            || TutorialProgress.ShouldOffer
            || HomeRequestDirector.IsShowing
            || (HomeLiveEventGate.IsPlaying && !liveTalking)) // 差し込まれた台本を流しているあいだだけは続ける
            return false;
        return true;
    }

    /// <summary>
    /// 台本を差し込んで流す。index は話す子(HomeHubCast.Members の番)、文には<paramref name="rewrite"/>で
    /// 手を入れてから吹き出しに出す。流し終えたら元の雑談に戻る。流せなかったときは false。
    /// </summary>
    public bool PlayLiveTalk(int index, HomeChatterTalk talk, Func<string, string> rewrite = null)
    {
        // Rejection happens before the running loop is touched, so a false return leaves the
        // ambient chatter running.
        var cast = Cast;
        if (data == null || layer == null || talk == null || cast == null
            || index < 0 || index >= cast.Members.Count)
            return false;

        if (routine != null) StopCoroutine(routine);
        Silence();
        // Must come after Silence, which clears the flag; without it CanTalk would stop the script
        // while HomeLiveEventGate is playing.
        liveTalking = true;
        routine = StartCoroutine(LiveTalkThenLoop(index, talk, rewrite));
        return true;
    }

    /// <summary>差し込まれた台本を流し、終わったら雑談のループに戻る。</summary>
    private IEnumerator LiveTalkThenLoop(int index, HomeChatterTalk talk, Func<string, string> rewrite)
    {
        var cast = Cast;
        cast.SetLookAtViewer(index, true); // クリックと同じ顔
        // Both roles map to the same member, so every line is spoken by that one child, even in a
        // two-speaker script.
        yield return Play(talk, new[] { index, index }, data.ClickVoiceVolume, rewrite);
        liveTalking = false;
        // The cast can shrink while the script plays, so the index is checked again before
        // restoring the gaze.
        if (index < cast.Members.Count)
            cast.SetLookAtViewer(index, hovered == index); // カーソルが来ていたら、その目に戻す
        // Returns to ambient chatter after ClickResumeDelay of talkable time.
        yield return Loop(data.ClickResumeDelay);
    }

    /// <summary>差し込まれた台本が終わったか(途中で打ち切られたときも、終わったものとして返る)。</summary>
    public bool IsLiveTalkDone => !liveTalking;

    /// <summary>
    /// 部屋の場面を暗くする幕の行く先を決める。戻すには alpha に 0 を渡す。
    /// </summary>
    public void SetRoomDim(float alpha, float fadeTime)
    {
        // The overlay is created on the first call; before Setup has built the layer only the goal
        // and speed are stored.
        if (dim == null && layer != null)
        {
            dim = UiRuntimeKit.CreateImage("LiveDim", layer, null, new Color(0, 0, 0, 0), raycastTarget: false);
            UiRuntimeKit.Stretch(dim.rectTransform);
            dim.transform.SetAsFirstSibling(); // 吹き出しより奥に置く
        }
        dimGoal = Mathf.Clamp01(alpha);
        // For example, fadeTime 0.5 gives a speed of 2, so 0 to 1 takes half a second; anything
        // under 0.01 seconds finishes within about one frame.
        dimSpeed = fadeTime > 0.01f ? 1f / fadeTime : 1000f; // 時間が 0 ならすぐに切り替える
    }

    /// <summary>
    /// Uses unscaled time, so the fade still runs while the game's time scale is 0.
    /// </summary>
    private void Update()
    {
        if (dim != null && !Mathf.Approximately(dim.color.a, dimGoal))
            dim.color = new Color(0, 0, 0, Mathf.MoveTowards(dim.color.a, dimGoal, dimSpeed * Time.unscaledDeltaTime));
    }

    /// <summary>
    /// Never returns on its own; it only stops through StopCoroutine. When the cast is missing or
    /// no script matches, it simply waits out the next interval.
    /// </summary>
    private IEnumerator Loop(float firstDelay)
    {
        yield return WaitWhileTalkable(firstDelay);
        while (true)
        {
            var cast = Cast;
            bool swapped = false;
            var talk = cast != null ? Pick(cast.Members, HomeChatterKind.Chatter, out swapped) : null;
            if (talk != null)
            {
                // swapped のときは 2 人目の子が台本の 1 人目を受け持つ
                yield return Play(talk, swapped ? new[] { 1, 0 } : new[] { 0, 1 }, data.VoiceVolume);
            }
            // Interval between IntervalMin and IntervalMax, counted only while talking is allowed.
            yield return WaitWhileTalkable(UnityEngine.Random.Range(data.IntervalMin, data.IntervalMax));
        }
    }

    /// <summary>会話できるあいだだけ秒を数えて待つ(会話できない間はすすめない)。</summary>
    private IEnumerator WaitWhileTalkable(float seconds)
    {
        float left = seconds;
        // Keeps waiting after the time is used up until CanTalk is true, so a talk never starts
        // while blocked; for example, 5 seconds with a 10-second popup in between takes 15
        // seconds.
        while (left > 0f || !CanTalk())
        {
            if (CanTalk())
                left -= Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// 会話を選ぶ。最近流した分(<see cref="Remember"/>)は外し、それで1つも残らなければ
    /// 覚えた分を忘れて選び直す。
    /// </summary>
    private HomeChatterTalk Pick(IReadOnlyList<UnitData> members, HomeChatterKind kind, out bool swapped)
    {
        swapped = false;
        if (members == null || members.Count == 0) return null;
        var talk = PickFrom(members, kind, out swapped);
        // Every match was filtered out as recent, so history is cleared and one retry made; null
        // after that means nothing matches even ignoring history.
        if (talk == null && recent.Count > 0)
        {
            recent.Clear();
            talk = PickFrom(members, kind, out swapped); // 一巡したので、最近の分も候補に戻す
        }
        return talk;
    }

    /// <summary>
    /// HomeChatter.tsv の台本を抽選する。種類と人数が合い、今いる子で条件を満たすものから選ぶ。
    /// 子を指定した数が多い台本・段階の制限がある台本ほど選ばれやすい。
    /// </summary>
    private HomeChatterTalk PickFrom(IReadOnlyList<UnitData> members, HomeChatterKind kind, out bool swapped)
    {
        swapped = false;
        var config = catalog != null ? catalog.AffectionConfig : null;
        // Two or more members allow only pair scripts and one member only solo ones; only the
        // first two members are ever considered.
        bool pair = members.Count >= 2;
        UnitData one = members[0];
        UnitData two = pair ? members[1] : null;
        var candidates = new List<HomeChatterTalk>();
        var weights = new List<float>();
        var swaps = new List<bool>();
        float total = 0f;
        foreach (var talk in data.Talks)
        {
            if (talk == null || talk.Kind != kind || talk.Pair != pair) continue;
            if (recent.Contains(talk.Id)) continue;
            // asFirst puts member 0 in role 0; asSecond tries the roles reversed.
            bool asFirst = talk.Matches(one, two, config);
            bool asSecond = pair && talk.Matches(two, one, config);
            if (!asFirst && !asSecond) continue;

            // The weight is squared: two named roles plus a stage condition give 6, so 36, against
            // 1 for an open script, making it 36 times as likely.
            float weight = (1f + talk.NamedCount * 2f + (talk.HasStageCondition ? 1f : 0f));
            candidates.Add(talk);
            weights.Add(weight * weight);
            // When both orders fit, a coin flip picks one; otherwise the roles are swapped only if
            // the reversed order alone fits.
            swaps.Add(asFirst && asSecond ? UnityEngine.Random.value < 0.5f : asSecond);
            total += weight * weight;
        }
        // Roulette selection: subtract weights until the roll reaches zero. The last candidate
        // absorbs float rounding, and with no candidates the loop is skipped and null returned.
        float roll = UnityEngine.Random.value * total;
        for (int i = 0; i < candidates.Count; i++)
        {
            roll -= weights[i];
            if (roll <= 0f || i == candidates.Count - 1)
            {
                swapped = swaps[i];
                return candidates[i];
            }
        }
        return null;
    }

    /// <summary>
    /// 会話を1つ流す。roleToMember は台本の 0 人目・1 人目が、HomeHubCast.Members の何番目に
    /// 割り当てられるか。
    /// </summary>
    private IEnumerator Play(HomeChatterTalk talk, int[] roleToMember, float voiceVolume, Func<string, string> rewrite = null)
    {
        var cast = Cast;
        // A snapshot, compared with the live list on each line to notice that the cast has
        // changed.
        var members = new List<UnitData>(cast.Members);
        // Recorded before the first line, so a talk that gets cut off still counts as recent.
        Remember(talk.Id);
        Debug.Log($"{LogPrefix} 会話 {talk.Id}({string.Join("・", members.ConvertAll(unit => unit.name))})");
        for (int i = 0; i < talk.Lines.Length; i++)
        {
            var line = talk.Lines[i];
            // Speaker is clamped to a role of 0 or 1 and then mapped; a solo script played by Loop
            // with speaker 1 gets index 1, which is past the member count and ends the talk.
            int index = roleToMember[Mathf.Clamp(line.Speaker, 0, 1)];
            if (!CanTalk() || index >= members.Count || cast.Members.Count != members.Count)
            {
                // 会話できなくなった、またはメンバーが変わったら打ち切る
                Silence();
                yield break;
            }
            var speaker = members[index];
            // 1 - index is the partner because the pair case only has indices 0 and 1.
            var other = members.Count >= 2 ? members[1 - index] : null;
            string text = Loc.GetStory(line.TextKey);
            if (other != null) text = text.Replace("{相手}", Loc.GetDisplayName(other));
            // The rewrite sees the text after {相手} has been replaced.
            if (rewrite != null) text = rewrite(text);
            // Hides the other bubble so only the current speaker's bubble is shown.
            for (int i2 = 0; i2 < bubbles.Count; i2++)
                if (i2 != index) bubbles[i2].Hide();
            bubbles[index].Show(Loc.GetDisplayName(speaker), text, data.CharactersPerSecond);
            cast.SetFace(index, line.Face);
            cast.SetTalking(index, true);
            // 声は最初の1行にだけつける
            if (i == 0) PlayVoice(speaker, line.Face, voiceVolume);
            // 文を出しきるまで待つ
            while (!bubbles[index].IsRevealed)
            {
                if (!CanTalk()) { Silence(); yield break; }
                yield return null;
            }
            cast.SetTalking(index, false);
            // 読む時間ぶん待つ(文字数に応じて長くなる)
            yield return WaitRealtime(data.LineHoldBase + data.LineHoldPerCharacter * text.Length);
            // The gap applies only between lines, not after the last.
            if (i < talk.Lines.Length - 1) yield return WaitRealtime(data.LineGap);
            if (!CanTalk()) { Silence(); yield break; }
        }
        // Hide is used at the normal end, while interruptions use HideImmediately through Silence.
        foreach (var bubble in bubbles) bubble.Hide();
        yield return WaitRealtime(EndHold);
        cast.ResetFaces();
    }

    /// <summary>
    /// 秒を数える。会話できなくなったら、その時点で待つのをやめる。
    /// </summary>
    private IEnumerator WaitRealtime(float seconds)
    {
        // Returns early once CanTalk is false; callers check CanTalk afterwards and call Silence.
        float end = Time.unscaledTime + seconds;
        while (Time.unscaledTime < end && CanTalk())
        {
            yield return null;
        }
    }

    private void Remember(string id)
    {
        // Removing first moves a repeated ID to the newest end. With RecentMemory 3 and [a,b,c],
        // Remember(a) gives [b,c,a], and then Remember(d) gives [c,a,d].
        recent.Remove(id);
        recent.Add(id);
        while (recent.Count > data.RecentMemory)
            recent.RemoveAt(0);
    }

    private void PlayVoice(UnitData speaker, FinisherFace face, float volume)
    {
        var pack = catalog != null ? catalog.FindVoices(speaker) : null;
        // Plays nothing without a voice pack, audio source, positive volume or a clip for this
        // face.
        if (voiceSource == null || pack == null || volume <= 0f
            || !pack.TryPick(face, null, out var clip))
            return;
        var voice = speaker.VoiceSet;
        voiceSource.pitch = voice != null ? voice.Pitch : 1f;
        // Multiplies the speaker's own voice volume by the given volume; for example, 0.8 times
        // 0.5 gives 0.4.
        voiceSource.volume = (voice != null ? voice.Volume : 1f) * volume;
        voiceSource.clip = clip;
        voiceSource.Play();
    }

    /// <summary>開発用: 雑談を今すぐ流す。流せないときはその理由を返す。</summary>
    public string PlayNowForDev()
    {
        // Returns null on success, or a message saying why nothing can play.
        if (data == null || layer == null)
            return "雑談の一覧(Resources/HomeChatterData)がありません";
        var cast = Cast;
        // An empty cast is recast once; a result of 0 means no one could be placed.
        if (cast != null && cast.Members.Count == 0 && cast.RecastForDev() == 0)
            return "司令部に立たせられる子がいません(手持ちの子がいるか、ふれあいの設定に場所があるかを確かめてください)";
        if (!CanTalk())
            return "今は雑談できません(ハブ以外の画面・小窓・会話・ホームの案内・訓練のおすすめ・おねだりの窓のどれかが出ています)";
        if (routine != null) StopCoroutine(routine);
        Silence();
        // A first delay of 0 starts at once, though WaitWhileTalkable still holds while talking is
        // blocked.
        routine = StartCoroutine(Loop(0f));
        return null;
    }

    // ------------------------------------------------------------------
    // クリックのひとこと
    // ------------------------------------------------------------------

    public void OnPointerMove(PointerEventData eventData)
    {
        // Hover is tracked only while talking is allowed; otherwise the hovered member is cleared.
        SetHovered(CanTalk() && TryHitMember(eventData.position, eventData.enterEventCamera, out int index)
            ? index : -1);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        SetHovered(-1);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || data == null || !CanTalk()
            || !TryHitMember(eventData.position, eventData.pressEventCamera, out int index))
            return;
        // 前のひとことをまだ出しきっていないあいだは、クリックを受けない
        if (clicked >= 0 && clicked < bubbles.Count && !bubbles[clicked].IsRevealed)
            return;
        if (routine != null) StopCoroutine(routine);
        Silence();
        // 仲直りを始められる子のクリックは、ひとことではなくそちらにする
        var gate = HomeLiveEventGate.Current;
        var cast = Cast;
        // A click that starts a reconciliation replaces the click line, and chatter resumes after
        // ClickResumeDelay.
        if (gate != null && gate.Friendship != null && cast != null && index < cast.Members.Count
            && gate.Friendship.TryStartReconcileByClick(cast.Members[index]))
        {
            routine = StartCoroutine(Loop(data.ClickResumeDelay));
            return;
        }
        routine = StartCoroutine(ClickThenLoop(index));
    }

    private IEnumerator ClickThenLoop(int index)
    {
        var cast = Cast;
        // A single-member list restricts the pick to solo Click scripts for this member.
        var talk = cast != null && index < cast.Members.Count
            ? Pick(new[] { cast.Members[index] }, HomeChatterKind.Click, out _) : null;
        if (talk != null)
        {
            clicked = index; // この間は、カーソルが外れても目線を戻さない
            cast.SetLookAtViewer(index, true); // クリックされた子は見る人の方を向く
            yield return Play(talk, new[] { index, index }, data.ClickVoiceVolume);
            clicked = -1;
            cast.SetLookAtViewer(index, hovered == index);
        }
        // Runs even when no click script matched, so the loop always resumes.
        yield return Loop(data.ClickResumeDelay);
    }

    private void SetHovered(int index)
    {
        // Gaze is changed only when the hovered index actually changes.
        if (index == hovered) return;
        var cast = Cast;
        // The previous member looks away unless it is mid click line.
        if (cast != null && hovered >= 0 && hovered != clicked)
            cast.SetLookAtViewer(hovered, false);
        hovered = index;
        if (cast != null && hovered >= 0)
            cast.SetLookAtViewer(hovered, true);
    }

    /// <summary>スクリーン座標から、司令部に立っている子を当てる(重なるときは手前の子)。</summary>
    private bool TryHitMember(Vector2 screenPosition, Camera eventCamera, out int index)
    {
        index = -1;
        var cast = Cast;
        var cam = stage != null ? stage.StageCamera : null;
        if (cast == null || cam == null || layer == null
            || !RectTransformUtility.ScreenPointToLocalPointInRectangle(layer, screenPosition, eventCamera, out var local))
            return false;
        var rect = layer.rect;
        // For example, a 1920-wide layer with xMin -960 maps local x 0 to 0.5.
        var normalized = new Vector2((local.x - rect.xMin) / rect.width, (local.y - rect.yMin) / rect.height);
        float bestDepth = float.MaxValue;

        for (int i = 0; i < cast.Members.Count; i++)
        {
            if (!cast.TryGetHeadPosition(i, out var head) || !cast.TryGetFootPosition(i, out var foot)) continue;
            var headViewport = cam.WorldToViewportPoint(head + Vector3.up * HitTop);
            var footViewport = cam.WorldToViewportPoint(foot);
            var sideViewport = cam.WorldToViewportPoint(head + cam.transform.right * HitHalfWidth);
            // A z of 0 or less is behind the camera, so that member is skipped.
            if (headViewport.z <= 0f) continue;

            float halfWidth = Mathf.Abs(sideViewport.x - headViewport.x);
            // The hit box is centred midway between the head and foot x, spans HitHalfWidth to
            // each side and runs from the feet to HitTop above the head.
            float centerX = (headViewport.x + footViewport.x) * 0.5f;
            if (Mathf.Abs(normalized.x - centerX) > halfWidth) continue;
            if (normalized.y < footViewport.y || normalized.y > headViewport.y) continue;
            // The smallest depth is nearest the camera, so the front member wins when boxes
            // overlap.
            if (headViewport.z < bestDepth)
            {
                bestDepth = headViewport.z;
                index = i;
            }
        }
        return index >= 0;
    }

    /// <summary>
    /// 吹き出しと声を止め、司令部の子たちの表情と目線を戻す。
    /// </summary>
    private void Silence()
    {
        foreach (var bubble in bubbles)
            if (bubble != null) bubble.HideImmediately();
        var cast = Cast;
        if (cast != null)
        {
            cast.ResetFaces();
            for (int i = 0; i < cast.Members.Count; i++)
                cast.SetLookAtViewer(i, i == hovered);
        }
        clicked = -1;
        // Clearing it makes IsLiveTalkDone true even when an injected script was cut off.
        liveTalking = false;
        if (voiceSource != null && voiceSource.isPlaying) voiceSource.Stop();
    }

    /// <summary>吹き出しを子の頭の上に置き、画面の中におさめる。</summary>
    private void LateUpdate()
    {
        var cast = Cast;
        var cam = stage != null ? stage.StageCamera : null;
        if (cast == null || cam == null || layer == null) return;
        var rect = layer.rect;
        for (int i = 0; i < bubbles.Count; i++)
        {
            var bubble = bubbles[i];
            // A member without a head position leaves its bubble where it was.
            if (!cast.TryGetHeadPosition(i, out var head)) continue;
            var viewport = cam.WorldToViewportPoint(head + Vector3.up * HeadOffset);
            // Converts the viewport point to an offset from the layer centre; for example, x 0.75
            // on a 1920-wide layer gives 480.
            var position = new Vector2((viewport.x - 0.5f) * rect.width, (viewport.y - 0.5f) * rect.height);
            var size = bubble.Rect.sizeDelta;
            float halfWidth = rect.width * 0.5f;
            float halfHeight = rect.height * 0.5f;
            // The horizontal clamp keeps the whole bubble width, centred on position.x, inside the
            // margins.
            position.x = Mathf.Clamp(position.x, -halfWidth + ScreenMargin + size.x * 0.5f, halfWidth - ScreenMargin - size.x * 0.5f);
            // Only the top limit subtracts the bubble height, so the bubble extends upward from
            // position.y. With height 1080, top bar 88, margin 24 and size.y 200, the highest y is
            // 540 - 88 - 24 - 200 = 228.
            position.y = Mathf.Clamp(position.y, -halfHeight + ScreenMargin, halfHeight - TopBarHeight - ScreenMargin - size.y);
            bubble.SetPosition(position);
        }
    }
}
