/*
 * Runs the close-up scenes in which a chosen unit appears right in front of the hub camera.
 * HomeCloseUpView covers the stage render while the unit is placed in the dark, the unit's lines
 * are typed as subtitles, and a closing fade restores the hub. Play, PlayLive and PlayChoice are
 * coroutines that each report through a done callback. PlayLive and PlayChoice share EnterLive for
 * the entrance and PlayLines for the talk, while Play has its own entrance with fixed timings.
 * EnterLive saves the disabled OptionsPanels and the BGM flag in fields that the later Finish call
 * reads, so these fields hold the state of one scene at a time. All timing uses unscaled time, and
 * Tick runs every frame to refresh the texture and aim the gaze.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 指名した子がカメラの目の前まで来て話しかける演出の司会。
/// 画面を暗く覆い、心音やノックを鳴らし、顔を切り替えながら字幕で会話を見せる。
/// 「病みおねだり」では最後に「強化する」か「あとで」を選ばせ、
/// 交友では返事を選ばせて、親愛度の増減をハートで見せる。
/// 画面を覆う部分は HomeCloseUpView が担当する。
/// </summary>
public class HomeCloseUpDirector : MonoBehaviour
{
    /// <summary>
    /// The result Play passes to done. Failed also serves as the "nothing chosen yet" value in
    /// Play's choice wait loop.
    /// </summary>
    public enum Outcome
    {
        /// <summary>
        /// Reported when the inputs are missing or no cast slot could be used.
        /// </summary>
        Failed,
        Upgrade,
        Later
    }

    /// <summary>
    /// Prefix for Play's log lines, so its messages can be told apart from PlayLive's and
    /// PlayChoice's.
    /// </summary>
    private const string LogPrefix = "[病みおねだり]";

    // 暗転と明転、会話の間
    private const float SwapBlackTime = 0.15f; // 視線を合わせてから心音を鳴らすまでの間
    /// <summary>
    /// Seconds over which Play brings the flicker back from 1 to 0 after the unit is placed,
    /// revealing them.
    /// </summary>
    private const float RevealTime = 0.5f;
    private const float FirstLineDelay = 0.9f; // 一番近くについて少し間を置いてから喋る
    /// <summary>
    /// Multiplier on typing speed for Play's last line. For example, 20 characters per second
    /// becomes 12, so a 24-character line takes 2 seconds instead of 1.2.
    /// </summary>
    private const float LastLineSpeedScale = 0.6f;
    /// <summary>
    /// Passed as autoHold, so the refused line closes by itself after 2.4 seconds if no key is
    /// pressed.
    /// </summary>
    private const float RefusedHold = 2.4f; // 「断る」のあとの一言
    /// <summary>
    /// Used in Finish and PlayLive's keep-black ending to ramp the flicker to 1. EnterLive also
    /// uses it as the pause before knocking.
    /// </summary>
    private const float EndBlackTime = 0.45f;
    private const float EndRevealTime = 0.6f;
    /// <summary>
    /// Chance per frame, during the fade-in, that a flicker burst appears.
    /// </summary>
    private const float FadeFlickerChance = 0.12f;
    private const float LastLineFlickerChance = 0.18f;
    private const float LastLineShake = 2.5f;
    /// <summary>
    /// Distance along the mouse ray, in world units, at which cursorTarget is placed for the unit
    /// to look at.
    /// </summary>
    private const float CursorLookDepth = 0.35f; // 見つめる先(画面の奥行き)
    // ノック
    private const float KnockGap = 0.17f; // 画面を拳で叩く 2 打の間
    /// <summary>
    /// Pause after the last knock, so the first line does not start on top of the shake.
    /// </summary>
    private const float KnockAfterHold = 0.5f; // 叩いた後、喋り出す前に一息つく

    /// <summary>
    /// World units above the head where the affection heart is anchored.
    /// </summary>
    private const float HeartAboveHead = 0.3f; // 気持ちハートを出す高さ(頭の上)
    // ─ 表示の組み立てと状態 ─
    private HomeHubStage stage;
    /// <summary>
    /// Supplies Play's tuning values, the fill light, heartbeat settings and heart colours for
    /// every scene.
    /// </summary>
    private HomeLifeData life;
    private StoryCatalog catalog;
    private HomeCloseUpView view;
    private AudioSource voiceSource;
    private AudioSource heartSource;
    /// <summary>
    /// Transform moved every Tick to the point under the mouse. The unit's gaze follows it until a
    /// stare begins.
    /// </summary>
    private Transform cursorTarget;
    /// <summary>
    /// Built once on the first StartHeartbeat with the BPM at that time, then reused. Later BPM
    /// changes do not rebuild it.
    /// </summary>
    private AudioClip heartbeatClip; // 心音(作って持つ)

    // 拳で画面を 2 回叩く音(作って持つ)。
    private AudioSource knockSource;
    private AudioClip knockClip;
    /// <summary>
    /// Set by EnterLive from the style and read by PlayLive and PlayChoice when they call Finish.
    /// It decides whether the BGM override gets cleared.
    /// </summary>
    private bool liveBgmChanged;
    /// <summary>
    /// Panels that EnterLive disabled. They are re-enabled in Finish.
    /// </summary>
    private List<OptionsPanel> liveOptions = new List<OptionsPanel>();

    /// <summary>
    /// While true, Tick stops redirecting the gaze to the cursor, so the look at the camera set in
    /// BeginStare holds. Only Finish sets it back to false.
    /// </summary>
    private bool staring;

    /// <summary>演出中か。</summary>
    public bool IsPlaying { get; private set; }

    /// <summary>
    /// 演出の司会と表示を作る。
    /// 声・心音・ノックはそれぞれ別の AudioSource で鳴らす。
    /// </summary>
    public static HomeCloseUpDirector Create(Transform parent, HomeHubStage hubStage,
        HomeLifeData lifeData, StoryCatalog storyCatalog, TMP_FontAsset font)
    {
        // The view and cursorTarget are parented under this object, so destroying the director
        // removes them too.
        var obj = new GameObject("HomeCloseUpDirector");
        var director = obj.AddComponent<HomeCloseUpDirector>();
        director.transform.SetParent(parent, false);
        director.stage = hubStage;
        director.life = lifeData;
        director.catalog = storyCatalog;

        // A null catalog gives the view a null theme and a null mixer group below; no other null
        // checks happen here.
        director.view = HomeCloseUpView.Create(storyCatalog != null ? storyCatalog.UiTheme : null, font);
        director.view.transform.SetParent(director.transform, false);

        director.voiceSource = director.gameObject.AddComponent<AudioSource>();
        director.voiceSource.playOnAwake = false;
        director.voiceSource.spatialBlend = 0f;
        director.voiceSource.outputAudioMixerGroup = storyCatalog != null ? storyCatalog.VoiceOutput : null;

        director.heartSource = director.gameObject.AddComponent<AudioSource>();
        director.heartSource.playOnAwake = false;
        // Only the heartbeat loops; the voice and knock sources play once per call.
        director.heartSource.loop = true;
        director.heartSource.spatialBlend = 0f; // 2D で、近づいて小さくなっても聞こえ続ける
        director.heartSource.outputAudioMixerGroup = director.voiceSource.outputAudioMixerGroup;

        director.knockSource = director.gameObject.AddComponent<AudioSource>();
        director.knockSource.playOnAwake = false;
        director.knockSource.spatialBlend = 0f; // 2D で、近づいて小さくなっても聞こえ続ける
        director.knockSource.outputAudioMixerGroup = director.voiceSource.outputAudioMixerGroup;

        director.cursorTarget = new GameObject("CloseUpCursorTarget").transform;
        director.cursorTarget.SetParent(director.transform, false);
        return director;
    }

    /// <summary>
    /// The heartbeat and knock clips are made with AudioClip.Create at runtime, so they are not
    /// owned by any asset and must be destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        // 作ったクリップだけ捨てる。
        if (heartbeatClip != null) Destroy(heartbeatClip);
        if (knockClip != null) Destroy(knockClip);
    }

    /// <summary>
    /// 指名した子への強化のおねだり。
    /// 画面を覆ってから指名した子をカメラの目の前に立たせ、視線を合わせて会話を順に見せる。
    /// 最後の行では目を合わせ、「強化する」「あとで」を選ばせる。
    /// 「あとで」のときは断られた一言を見せる。結果を done で知らせる。
    /// </summary>
    public IEnumerator Play(UnitData unit, HomeChatterTalk talk, HomeChatterTalk refused,
        Func<HomeChatterLine, string> buildText, Action<Outcome> done)
    {
        // stage.Texture is checked together with the cast, because the overlay shows that texture
        // and Tick refreshes it every frame.
        HomeHubCast cast = stage != null ? stage.Cast : null;
        if (unit == null || talk == null || talk.Lines.Length == 0 || cast == null || stage.Texture == null)
        {
            done?.Invoke(Outcome.Failed);
            yield break;
        }

        IsPlaying = true;
        Debug.Log($"{LogPrefix} {unit.name} が、画面の前のあなたに迫ります(会話 {talk.Id}・{talk.Lines.Length}行)。");

        // Panels are disabled before the overlay appears and kept so Finish can re-enable exactly
        // these.
        List<OptionsPanel> stoppedOptions = StopOptions();
        GameEvents.RaiseBgmOverrideRequested(null, life.CloseUpBgmPitch, life.CloseUpBgmVolume);

        view.Show(stage.Texture, life.CloseUpTint, life.CloseUpVignette);
        // Fade-in example: with a fade of 1 s, alpha is 0.5 at t = 0.5, and a flicker burst on
        // that frame would be 0.6 × 0.5 = 0.3. A fade of 0 skips the loop and jumps to alpha 1.
        float fade = life.CloseUpFadeTime;
        float t = 0f;
        while (t < fade)
        {
            view.SetTexture(stage.Texture);
            view.SetAlpha(t / fade);
            view.SetFlicker(UnityEngine.Random.value < FadeFlickerChance ? 0.6f * (1f - t / fade) : 0f);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        view.SetAlpha(1f);
        // Flicker at 1 keeps the screen dark while the unit is placed in the next steps.
        view.SetFlicker(1f);

        stage.GetCloseUpSpot(life.CloseUpDistance, out Vector3 spot, out float closeLookYaw);
        int index = cast.ShowCloseUp(unit, spot, closeLookYaw, life.CloseUpFillLight);
        // Finish is given index -1 so it skips Tick. It still clears focus, ends the close-up and
        // restores the panels and BGM.
        if (index < 0)
        {
            // 演者が空いていなかった。開いていた画面を戻して失敗を返す。
            yield return Finish(cast, -1, stoppedOptions);
            done?.Invoke(Outcome.Failed);
            yield break;
        }

        // Recorded only once the unit is actually on screen.
        RequestNeglectService.MarkCloseUpShown(unit.Id);
        stage.SetFocus(cast.GetHead(index), life.CloseUpLookDown,
            life.CloseUpFieldOfView, life.CloseUpCameraTime);

        // Waits under the dark flicker before the heartbeat starts and the reveal begins.
        yield return WaitUnscaled(SwapBlackTime, cast, index);
        StartHeartbeat();

        t = 0f;
        while (t < RevealTime)
        {
            view.SetFlicker(1f - t / RevealTime);
            Tick(cast, index);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        view.SetFlicker(0f);

        yield return WaitUnscaled(FirstLineDelay, cast, index);

        // ─ 会話 ─
        for (int i = 0; i < talk.Lines.Length; i++)
        {
            HomeChatterLine line = talk.Lines[i];
            bool last = i == talk.Lines.Length - 1;
            if (last)
            {
                // Before the last line the heartbeat is doubled and clamped. For example, 0.4
                // becomes 0.8, while 0.7 becomes 1.
                heartSource.volume = Mathf.Clamp01(life.HeartbeatVolume * 2f);
                yield return BeginStare(cast, index);
            }
            // A voice clip plays only on the first and last lines; middle lines are typed
            // silently.
            if (i == 0 || last)
                PlayVoice(unit, line.Face, life.CloseUpVoicePitch, life.CloseUpVoiceVolume);
            yield return TypeLine(cast, index, line.Face, buildText(line), last,
                life.CloseUpCharactersPerSecond);
        }

        Outcome outcome = Outcome.Failed;
        // Each callback overwrites outcome, which ends the loop below on the next frame.
        view.ShowChoices(Loc.Get("closeup.upgrade"), Loc.Get("closeup.later"),
            () => outcome = Outcome.Upgrade, () => outcome = Outcome.Later);
        // 決める前に画面を閉じない。
        while (outcome == Outcome.Failed)
        {
            Tick(cast, index);
            yield return null;
        }
        Debug.Log($"{LogPrefix} 迫られて「{(outcome == Outcome.Upgrade ? "強化する" : "……あとで")}」を選びました。");

        // The refused line is shown only for Later, and only its first line is used.
        if (outcome == Outcome.Later && refused != null && refused.Lines.Length > 0)
        {
            HomeChatterLine l = refused.Lines[0];
            PlayVoice(unit, l.Face, life.CloseUpVoicePitch, life.CloseUpVoiceVolume);
            yield return TypeLine(cast, index, l.Face, buildText(l), false,
                life.CloseUpCharactersPerSecond, RefusedHold);
        }

        yield return Finish(cast, index, stoppedOptions);
        done?.Invoke(outcome);
    }

    /// <summary>
    /// 指名した子がカメラの前に来て、会話を最後まで見せる。
    /// heartAmount が 0 でなければ、来た所で親愛度の増減をハートで見せる。
    /// style.keepBlackAtEnd のときは暗転したまま終える。
    /// </summary>
    public IEnumerator PlayLive(UnitData unit, HomeChatterTalk talk, HomeLiveStyle style,
        Func<HomeChatterLine, string> buildText, Action<bool> done, int heartAmount = 0)
    {
        // Unlike Play, the stage and texture are checked inside EnterLive, which reports -1 if
        // they are missing.
        if (unit == null || talk == null || talk.Lines.Length == 0 || style == null)
        {
            done?.Invoke(false);
            yield break;
        }

        Debug.Log($"[近づく演出] {unit.name} が、カメラの前に来ます(会話 {talk.Id}・{talk.Lines.Length}行・{(style.walkIn ? "歩いてくる" : "目の前に立つ")})。");

        int index = -1;
        // EnterLive passes the cast index through the callback, because a coroutine cannot return
        // a value. It stays -1 on failure.
        yield return EnterLive(unit, style, entered => index = entered);
        if (index < 0)
        {
            done?.Invoke(false);
            yield break;
        }

        HomeHubCast cast = stage.Cast;
        // The heart appears as soon as the unit has arrived, before any line is typed.
        if (heartAmount != 0)
            ShowHeart(cast, index, heartAmount);

        yield return PlayLines(cast, index, unit, talk, 0, talk.Lines.Length, style, buildText, false);

        if (style.keepBlackAtEnd)
        {
            // Keep-black ending: the screen is ramped to full flicker and left that way. Unlike
            // Finish, this path does not end the close-up, clear the focus or hide the view. Only
            // the heartbeat, the BGM override and IsPlaying are reset here.
            view.SetSubtitle(string.Empty);
            for (float t = 0f; t < EndBlackTime; t += Time.unscaledDeltaTime)
            {
                view.SetFlicker(t / EndBlackTime);
                Tick(cast, index);
                yield return null;
            }
            view.SetFlicker(1f);
            heartSource.Stop();
            if (liveBgmChanged)
                GameEvents.RaiseBgmOverrideCleared();
            IsPlaying = false;
            done?.Invoke(true);
            yield break;
        }

        yield return Finish(cast, index, liveOptions, liveBgmChanged);
        done?.Invoke(true);
    }

    /// <summary>
    /// 交友の会話。指名した子が来て前置きを話し、返事を選ばせる。
    /// choose は選んだ返事から親愛度の増減を返し、0 でなければハートで見せる。
    /// 返事への反応を見せてから、選んだ返事を done で知らせる(出なければ null)。
    /// </summary>
    public IEnumerator PlayChoice(UnitData unit, HomeChatterTalk talk, HomeLiveStyle style,
        Func<HomeChatterLine, int> choose, Action<HomeChatterLine> done)
    {
        // A missing talk falls through to the empty list, which the check below turns into a null
        // result.
        List<int> choiceIndices = talk != null ? talk.GetChoiceIndices() : new List<int>();
        int opening = talk != null ? talk.CountOpeningLines() : 0;
        if (unit == null || style == null || choiceIndices.Count == 0 || opening == 0)
        {
            done?.Invoke(null);
            yield break;
        }

        Debug.Log($"[交友] {unit.name} が、少し離れた所まで来ます(会話 {talk.Id}・返事 {choiceIndices.Count}個)。");

        int index = -1;
        yield return EnterLive(unit, style, entered => index = entered);
        if (index < 0)
        {
            done?.Invoke(null);
            yield break;
        }

        HomeHubCast cast = stage.Cast;
        // holdLast is true, so the last opening line stays on screen while the choices appear. No
        // buildText is given, so texts come from Loc.GetStory.
        yield return PlayLines(cast, index, unit, talk, 0, opening, style, null, true);

        var texts = new List<string>();
        foreach (int choiceIndex in choiceIndices)
            texts.Add(Loc.GetStory(talk.Lines[choiceIndex].TextKey));

        int picked = -1;
        view.ShowFriendChoices(texts, chosen => picked = chosen);
        // The view callback sets picked, which ends the wait.
        while (picked < 0)
        {
            Tick(cast, index);
            yield return null;
        }

        int lineIndex = choiceIndices[picked];
        HomeChatterLine choiceLine = talk.Lines[lineIndex];
        Debug.Log($"[交友] 返事「{texts[picked]}」を選びました。");

        int heartChange = choose != null ? choose(choiceLine) : 0;
        if (heartChange != 0)
            ShowHeart(cast, index, heartChange);

        int reactionCount = talk.CountReactionLines(lineIndex);
        if (reactionCount > 0)
            yield return PlayLines(cast, index, unit, talk, lineIndex + 1, reactionCount, style, null, false);

        yield return Finish(cast, index, liveOptions, liveBgmChanged);
        done?.Invoke(choiceLine);
    }

    // ─ 登場(画面を覆ってから、指名した子をカメラの前に立たせる) ─
    private IEnumerator EnterLive(UnitData unit, HomeLiveStyle style, Action<int> entered)
    {
        HomeHubCast cast = stage != null ? stage.Cast : null;
        if (unit == null || style == null || cast == null || stage.Texture == null)
        {
            entered(-1);
            yield break;
        }

        IsPlaying = true;
        // These fields are overwritten on every entrance, so a second scene started before Finish
        // would replace the first scene's saved panels.
        liveOptions = StopOptions();
        liveBgmChanged = style.ChangesBgm;
        if (liveBgmChanged)
            GameEvents.RaiseBgmOverrideRequested(null, style.bgmPitch, style.bgmVolume);

        view.Show(stage.Texture, style.tint, style.vignette);
        float t = 0f;
        while (t < style.fadeTime)
        {
            view.SetTexture(stage.Texture);
            view.SetAlpha(t / style.fadeTime);
            view.SetFlicker(style.flicker && UnityEngine.Random.value < FadeFlickerChance
                ? 0.6f * (1f - t / style.fadeTime) : 0f);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        view.SetAlpha(1f);
        view.SetFlicker(0f);

        // 暗転している間に立ち位置へ置く。
        float halfDip = style.dipTime * 0.5f;
        t = 0f;
        while (t < halfDip)
        {
            view.SetTexture(stage.Texture);
            view.SetFlicker(t / halfDip);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        view.SetFlicker(1f);

        stage.GetCloseUpSpot(style.distance, out Vector3 spot, out float yaw);
        int index;
        if (style.walkIn)
        {
            // In walk-in mode the unit starts farther away at walkStartDistance, shifted sideways,
            // and walks to spot.
            stage.GetCloseUpSpot(style.walkStartDistance, out Vector3 walkStart, out float _);
            // Horizontal unit vector rotated 90 degrees from yaw. walkStartSide scales it, and a
            // negative value shifts to the other side.
            Vector3 side = Quaternion.Euler(0f, yaw - 90f, 0f) * Vector3.forward;
            index = cast.ShowCloseUpWalking(unit, walkStart + side * style.walkStartSide, spot, yaw,
                life.CloseUpFillLight);
        }
        else
        {
            index = cast.ShowCloseUp(unit, spot, yaw, life.CloseUpFillLight);
        }

        if (index < 0)
        {
            yield return Finish(cast, -1, liveOptions, liveBgmChanged);
            entered(-1);
            yield break;
        }

        stage.SetFocus(cast.GetHead(index), style.lookDown, style.fieldOfView, style.cameraTime);
        if (style.heartbeat)
            StartHeartbeat();
        // One frame passes after placing the unit and setting focus, before the reveal begins.
        yield return null;

        t = 0f;
        while (t < halfDip)
        {
            view.SetFlicker(1f - t / halfDip);
            Tick(cast, index);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        view.SetFlicker(0f);

        // For a unit that is not walking this ends at once. A walking unit keeps the screen live
        // until they stop.
        while (cast.IsWalking(index))
        {
            Tick(cast, index);
            yield return null;
        }

        yield return WaitUnscaled(EndBlackTime, cast, index);
        // Knocks are spaced by knockInterval, with no wait before the first one.
        for (int k = 0; k < style.knockCount; k++)
        {
            if (k > 0)
                yield return WaitUnscaled(style.knockInterval, cast, index);
            yield return Knock(style, cast, index);
        }
        if (style.knockCount > 0)
            yield return WaitUnscaled(KnockAfterHold, cast, index);

        // The callback fires only after the entrance, including the knocks, has fully finished.
        entered(index);
    }

    private IEnumerator PlayLines(HomeHubCast cast, int index, UnitData unit, HomeChatterTalk talk,
        int start, int count, HomeLiveStyle style, Func<HomeChatterLine, string> buildText, bool holdLast)
    {
        // Plays count lines starting at start. The voice plays on the first and last of this
        // range, not of the whole talk.
        for (int i = start; i < start + count; i++)
        {
            HomeChatterLine line = talk.Lines[i];
            bool last = i == start + count - 1;
            if (i == start || last)
                PlayVoice(unit, line.Face, style.voicePitch, style.voiceVolume);
            string text = buildText != null ? buildText(line) : Loc.GetStory(line.TextKey);
            yield return TypeLine(cast, index, line.Face, text, false, style.charactersPerSecond,
                style.autoHold > 0f ? style.autoHold : -1f, holdLast && last);
        }
    }

    // ─ 親愛度のハート(頭の上に出す) ─
    private void ShowHeart(HomeHubCast cast, int index, int amount)
    {
        Camera camera = stage.StageCamera;
        Transform head = cast.GetHead(index);
        // Without a camera or head no heart is shown; the affection change itself is not affected.
        if (camera == null || head == null) return;

        Vector3 viewport = camera.WorldToViewportPoint(head.position + Vector3.up * HeartAboveHead);
        // The shown number is always positive; the sign picks the text key, the colour and the
        // direction of movement. For example, -3 uses friend.heart.down with 3, the down colour
        // and a negative move.
        string text = amount > 0
            ? Loc.Get("friend.heart.up", amount)
            : Loc.Get("friend.heart.down", -amount);
        Color color = amount > 0 ? life.FriendHeartUpColor : life.FriendHeartDownColor;
        view.ShowHeart(new Vector2(viewport.x, viewport.y), text, color, life.FriendHeartTime,
            amount > 0 ? life.FriendHeartMove : -life.FriendHeartMove);
    }

    // ─ ノック(画面を拳で 2 回叩き、そのたびに部屋を揺らす) ─
    private IEnumerator Knock(HomeLiveStyle style, HomeHubCast cast, int index)
    {
        // The clip is built on the first knock and reused for every later knock.
        if (knockClip == null)
            knockClip = CreateKnockClip();
        // A zero volume skips the sound, but the shake below still plays.
        if (style.knockVolume > 0f)
            knockSource.PlayOneShot(knockClip, style.knockVolume);

        // One clip holds both hits, so it is played once. The loop shakes twice, once per hit,
        // each lasting KnockGap.
        for (int hit = 0; hit < 2; hit++)
        {
            float start = Time.unscaledTime;
            while (Time.unscaledTime - start < KnockGap)
            {
                // Shake strength falls linearly from 1 to 0 within each hit. For example, halfway
                // through a hit the random offset is scaled by knockShake × 0.5.
                float strength = 1f - (Time.unscaledTime - start) / KnockGap;
                view.SetRoomShake(new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f))
                    * style.knockShake * strength);
                Tick(cast, index);
                yield return null;
            }
        }
        view.SetRoomShake(Vector2.zero);
    }

    private static AudioClip CreateKnockClip()
    {
        // Falls back to 44100 Hz when the output rate is reported as zero.
        int sampleRate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 44100;
        // The clip covers both hits. At 44100 Hz that is about 14994 samples.
        int length = Mathf.RoundToInt(sampleRate * KnockGap * 2f);
        float[] samples = new float[length];
        var noise = new System.Random(7);
        for (int i = 0; i < length; i++)
        {
            float time = (float)i / sampleRate;
            // Samples past KnockGap restart the envelope for the second hit, which is played
            // slightly quieter at gain 0.85.
            float local = time >= KnockGap ? time - KnockGap : time;
            float gain = time >= KnockGap ? 0.85f : 1f;
            float envelope = Mathf.Exp(-local * 55f);
            float tone = 0.55f * Mathf.Sin(1193.8053f * local) + 0.25f * Mathf.Sin(7853.982f * local);
            // The fixed seed makes the noise the same every time the clip is built. The hiss
            // decays four times faster than the tone.
            float hiss = ((float)noise.NextDouble() * 2f - 1f) * Mathf.Exp(-local * 55f * 4f) * 0.35f;
            samples[i] = (tone + hiss) * envelope * gain;
        }
        AudioClip clip = AudioClip.Create("CloseUpKnock", length, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    // ─ 字幕 ─
    private IEnumerator TypeLine(HomeHubCast cast, int index, FinisherFace face, string text, bool last,
        float charactersPerSecond, float autoHold = -1f, bool stayForChoice = false)
    {
        // The face is set before the text, so it changes as soon as the new line starts.
        cast.SetFace(index, face);
        // SetSubtitle returns the character count that drives the reveal loop. For example, 30
        // characters at 15 per second take 2 seconds.
        int length = view.SetSubtitle(text);
        float speed = charactersPerSecond * (last ? LastLineSpeedScale : 1f);
        float shown = 0f;
        // This yield moves to the next frame, so the press that closed the previous line is not
        // counted as skipping this one.
        yield return null;

        while (shown < length)
        {
            shown += speed * Time.unscaledDeltaTime;
            // A press during typing shows the whole line at once.
            if (WasAdvancePressed())
                shown = length;
            view.SetVisibleCharacters(Mathf.FloorToInt(shown));
            cast.SetTalking(index, true);
            TickLine(cast, index, last);
            yield return null;
        }
        view.SetVisibleCharacters(length);
        cast.SetTalking(index, false);

        // 選択肢を出すときは字幕を残したまま戻る。
        if (stayForChoice) yield break;

        view.SetNextMark(autoHold <= 0f);
        // Again waits a frame, so the press that finished the typing does not also close the line.
        yield return null;
        float waited = 0f;
        // With autoHold ≤ 0 only a press ends the wait. With a positive value, a press or autoHold
        // seconds end it, whichever comes first.
        while (!WasAdvancePressed() && (autoHold <= 0f || waited < autoHold))
        {
            waited += Time.unscaledDeltaTime;
            TickLine(cast, index, last);
            yield return null;
        }
        view.SetNextMark(false);
        // Clears the shake and flicker that TickLine may have left on the last line.
        view.SetSubtitleShake(0f);
        view.SetFlicker(0f);
    }

    // 最後の行で、画面の前のあなた(カメラ)と目を合わせる。
    private IEnumerator BeginStare(HomeHubCast cast, int index)
    {
        Camera camera = stage.StageCamera;
        if (camera == null) yield break;

        // Set before SetLookTarget, so Tick no longer redirects the gaze to the cursor.
        staring = true;
        cast.SetLookTarget(index, camera.transform, true);
        Debug.Log($"{LogPrefix} 最後の行で、画面の前のあなたと目を合わせます。");

        if (life.CloseUpStareFlash)
        {
            view.SetSubtitleShake(0f);
            view.SetFlicker(1f);
            // heartbeatClip is null when HeartbeatVolume is zero, so in that case no beat is
            // restarted. Otherwise the loop restarts from the beginning, and an extra beat plays
            // on the knock source to stress the flash.
            if (heartbeatClip != null && heartSource.isPlaying)
            {
                heartSource.Stop();
                heartSource.Play();
                knockSource.PlayOneShot(heartbeatClip, Mathf.Clamp01(life.HeartbeatVolume * 2f));
            }
            Tick(cast, index);
            // The full flicker lasts one frame before the jolt.
            yield return null;
        }

        stage.StartShake(life.CloseUpStareJoltAngle, life.CloseUpStareJoltTime, life.CloseUpStareTremble);
        view.SetFlicker(0f);
    }

    private void TickLine(HomeHubCast cast, int index, bool last)
    {
        Tick(cast, index);
        if (last)
        {
            // Only the last line jitters the subtitle, by up to ±2.5, and flickers in bursts.
            view.SetSubtitleShake(UnityEngine.Random.Range(-LastLineShake, LastLineShake));
            view.SetFlicker(UnityEngine.Random.value < LastLineFlickerChance ? UnityEngine.Random.Range(0.2f, 0.75f) : 0f);
        }
    }

    // 画面を更新し、目を合わせていなければカーソルの先を見させる。
    private void Tick(HomeHubCast cast, int index)
    {
        // The texture is refreshed even while staring or when there is no mouse.
        view.SetTexture(stage.Texture);
        Camera camera = stage.StageCamera;
        Mouse mouse = Mouse.current;
        if (camera == null || mouse == null || index < 0 || staring) return;

        Vector2 pointer = mouse.position.ReadValue();
        // The pointer is turned into viewport coordinates. For example, (960, 540) on a 1920×1080
        // screen gives (0.5, 0.5). Max(1, …) keeps a zero screen size from dividing by zero.
        var viewport = new Vector3(pointer.x / Mathf.Max(1, Screen.width), pointer.y / Mathf.Max(1, Screen.height), 0f);
        cursorTarget.position = camera.ViewportPointToRay(viewport).GetPoint(CursorLookDepth);
        cast.SetLookTarget(index, cursorTarget, false);
    }

    private IEnumerator WaitUnscaled(float seconds, HomeHubCast cast, int index)
    {
        float t = 0f;
        // Keeps Tick running during waits, so the gaze keeps following the cursor.
        while (t < seconds)
        {
            Tick(cast, index);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
    }

    // ─ 終わり(暗転して演者を片づけ、画面を戻す) ─
    private IEnumerator Finish(HomeHubCast cast, int index, List<OptionsPanel> stoppedOptions, bool clearBgm = true)
    {
        view.SetSubtitle(string.Empty);
        float t = 0f;
        while (t < EndBlackTime)
        {
            view.SetFlicker(t / EndBlackTime);
            // Index -1 means no unit was placed, so Tick is skipped.
            if (index >= 0)
                Tick(cast, index);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        view.SetFlicker(1f);

        // Clean-up happens at full flicker, so removing the unit and returning the camera are not
        // seen.
        heartSource.Stop();
        staring = false;
        stage.StopShake();
        stage.ClearFocus(true);
        cast.EndCloseUp();
        cast.HandleOpened();
        if (clearBgm)
            GameEvents.RaiseBgmOverrideCleared();
        // One frame passes after the clean-up, before the overlay fades out.
        yield return null;

        t = 0f;
        while (t < EndRevealTime)
        {
            view.SetAlpha(1f - t / EndRevealTime);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        view.Hide();

        foreach (OptionsPanel panel in stoppedOptions)
        {
            // Panels destroyed during the scene compare equal to null in Unity and are skipped.
            if (panel != null)
                panel.enabled = true;
        }
        IsPlaying = false;
    }

    // 演出中は開いている OptionsPanel を止めておく(止めたものだけ返す)。
    private static List<OptionsPanel> StopOptions()
    {
        var stopped = new List<OptionsPanel>();
        // Only active objects are searched. Already-disabled panels are left out, so Finish does
        // not turn on panels that were off before.
        foreach (OptionsPanel panel in FindObjectsByType<OptionsPanel>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (panel.enabled)
            {
                panel.enabled = false;
                stopped.Add(panel);
            }
        }
        return stopped;
    }

    private static bool WasAdvancePressed()
    {
        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;
        // Each check reads wasPressedThisFrame, so a held key or button counts once, on the frame
        // it goes down.
        return (mouse != null && mouse.leftButton.wasPressedThisFrame)
            || (keyboard != null && (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame));
    }

    private void PlayVoice(UnitData speaker, FinisherFace face, float pitch, float volume)
    {
        StoryVoiceSet voices = catalog != null ? catalog.FindVoices(speaker) : null;
        // Returns without sound when no voice set exists, the volume is zero, or no clip matches
        // the face.
        if (voices == null || volume <= 0f || !voices.TryPick(face, null, out AudioClip clip)) return;

        VoiceSet voiceSet = speaker.VoiceSet;
        // The unit's own voice settings are multiplied by the scene's. For example, a set pitch of
        // 1.1 with a scene pitch of 0.9 gives 0.99.
        voiceSource.pitch = (voiceSet != null ? voiceSet.Pitch : 1f) * pitch;
        voiceSource.volume = (voiceSet != null ? voiceSet.Volume : 1f) * volume;
        voiceSource.clip = clip;
        voiceSource.Play();
    }

    // ─ 心音 ─
    private void StartHeartbeat()
    {
        // A zero volume skips both building the clip and playing it, which leaves heartbeatClip
        // null.
        if (life.HeartbeatVolume <= 0f) return;
        if (heartbeatClip == null)
            heartbeatClip = CreateHeartbeatClip(life.HeartbeatBpm);
        heartSource.clip = heartbeatClip;
        heartSource.volume = life.HeartbeatVolume;
        heartSource.Play();
    }

    private static AudioClip CreateHeartbeatClip(float bpm)
    {
        int sampleRate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 44100;
        // One beat period per clip, because the source loops. For example, 72 BPM at 44100 Hz
        // gives 36750 samples. BPM below 1 is clamped to 1, and the length is at least one sample.
        int length = Mathf.Max(1, Mathf.RoundToInt(sampleRate * 60f / Mathf.Max(1f, bpm)));
        float[] samples = new float[length];
        for (int i = 0; i < length; i++)
        {
            float time = (float)i / sampleRate;
            // Two thumps per beat: the second starts 0.26 s later, at a lower pitch and 0.7 of the
            // level.
            samples[i] = Thump(time, 55f, 16f, 350f) + 0.7f * Thump(time - 0.26f, 46f, 16f, 350f);
        }
        AudioClip clip = AudioClip.Create("CloseUpHeartbeat", length, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private static float Thump(float time, float pitch, float decay, float attack)
    {
        // Before its start time a thump is silent, which delays the second thump.
        if (time < 0f) return 0f;
        // The envelope rises quickly with the attack rate and falls with the decay rate, starting
        // at 0 when time is 0.
        float envelope = Mathf.Exp(-time * decay) * (1f - Mathf.Exp(-time * attack));
        return Mathf.Sin(6.2831855f * pitch * time) * envelope * 0.9f;
    }
}
