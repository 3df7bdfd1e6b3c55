/*
 * Plays one scripted story event at a time as a full-screen overlay. Create builds the canvas,
 * text box, tool buttons, choice panel and log panel once and hides them. Play resets the
 * per-event state, prepares a render-texture stage with every speaker, and calls Advance. Advance
 * walks currentLines, skipping null entries: each line poses the stage, sets the text, glossary
 * card, voice and log entry, and reveals its text over time in Update. After the main lines come
 * the choices, if there are any. A picked choice's reactions replace currentLines, and then Finish
 * tears everything down and invokes the caller's callback.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class StoryPlayer : MonoBehaviour
{
    /// <summary>
    /// Canvas sort order for the overlay, so it draws above screen-space overlay canvases with a
    /// lower order.
    /// </summary>
    private const int SortingOrder = 400;
    /// <summary>
    /// The box sits BoxMargin above the bottom edge and is BoxHeight tall, so its top is at 48 +
    /// 290 = 338 scaler units; the glossary card is placed CardGap above that.
    /// </summary>
    private const float BoxHeight = 290f;
    private const float BoxMargin = 48f;
    /// <summary>
    /// Also reused as the font size of the next-line mark.
    /// </summary>
    private const float Padding = 30f;
    private const float NameSize = 34f;
    private const float BodySize = 33f;
    /// <summary>
    /// Also reused as the next mark's height above the bottom of the box.
    /// </summary>
    private const float ChoiceGap = 18f;
    private const float BoxAlpha = 0.9f;
    /// <summary>
    /// Also reused as the font size of each log entry.
    /// </summary>
    private const float CardGap = 28f;
    private static readonly Vector2 NameTagSize = new Vector2(380f, 58f);
    private static readonly Vector2 ToolButtonSize = new Vector2(150f, 46f);
    private static readonly Vector2 ChoiceSize = new Vector2(900f, 84f);
    private static readonly Vector2 LogSize = new Vector2(1400f, 900f);
    /// <summary>
    /// The Fallback colors apply only when theme is null; see Themed.
    /// </summary>
    private static readonly Color FallbackText = new Color(0.92f, 0.93f, 0.95f, 1f);
    private static readonly Color FallbackNarration = new Color(0.78f, 0.86f, 0.96f, 1f);
    private static readonly Color FallbackAccent = new Color(0.94f, 0.64f, 0.23f, 1f);
    private static readonly Color FallbackPanel = new Color(0.075f, 0.082f, 0.095f, 1f);
    /// <summary>
    /// Clear color handed to the stage, and the RawImage tint used until EnsureStage swaps in the
    /// stage texture with a white tint.
    /// </summary>
    private static readonly Color StageBackground = new Color(0.05f, 0.06f, 0.08f, 1f);

    /// <summary>
    /// Picks the UiRuntimeKit styling in CreateButton: Card for choice buttons, Slant for the tool
    /// buttons and the log close button.
    /// </summary>
    private enum ButtonLook
    {
        Slant,
        Card,
    }

    /// <summary>
    /// Null when the catalog has no theme; every color read goes through Themed so it can fall
    /// back.
    /// </summary>
    private UiTheme theme;
    private TMP_FontAsset font;
    private Color narrationColor = FallbackNarration;
    private Color termColor = FallbackAccent;
    private float termSizePercent = 130f;
    /// <summary>
    /// Zero or less turns off the typewriter reveal, and each line appears whole at once.
    /// </summary>
    private float charactersPerSecond;
    private float autoAdvanceDelay;
    private float expressionFadeTime;
    private StoryCatalog catalog;
    /// <summary>
    /// Begun in Play with the catalog's frame-rate limit and ended in Finish and OnDestroy.
    /// </summary>
    private readonly StoryRenderSaver renderSaver = new StoryRenderSaver();
    /// <summary>
    /// Per-play record of speakers whose automatic Neutral or Sad voice has already played; both
    /// sets are cleared in Play.
    /// </summary>
    private readonly HashSet<UnitData> neutralVoiced = new HashSet<UnitData>();
    private readonly HashSet<UnitData> sadVoiced = new HashSet<UnitData>();

    private GameObject root;
    private RawImage stageImage;
    private StoryStage stage;
    private GameObject box;
    private GameObject nameTag;
    private TMP_Text nameText;
    private TMP_Text bodyText;
    private TMP_Text nextMark;
    private TMP_Text autoLabel;
    private TMP_Text skipLabel;
    private TMP_Text logLabel;
    private Image autoBackground;
    private GameObject choicePanel;
    private RectTransform choiceList;
    private GameObject logPanel;
    private RectTransform logContent;
    private ScrollRect logScroll;
    private TMP_Text logTitle;
    private TMP_Text logCloseLabel;
    private StoryGlossaryCard glossaryCard;
    private AudioSource voiceSource;
    private UnitData lastVoiceSpeaker;
    /// <summary>
    /// Unlike lastVoiceSpeaker, the last face and clip are not reset in Play, so they carry over
    /// from the previous event.
    /// </summary>
    private FinisherFace lastVoiceFace;
    private AudioClip lastVoiceClip;
    private AudioSource clickSource;
    /// <summary>
    /// A negative value means no click has played yet, so the first click is never throttled.
    /// </summary>
    private float lastClickTime = -1f;
    /// <summary>
    /// A negative value means no press bounce is running; PressAdvance starts one by setting it to
    /// 0.
    /// </summary>
    private float pressTimer = -1f;
    /// <summary>
    /// Resting position of the next mark, captured in Build after layout; the bounce offsets from
    /// it and always returns to it.
    /// </summary>
    private Vector2 nextMarkBase;

    /// <summary>
    /// Non-null exactly while an event is in progress; IsPlaying and most input guards read it.
    /// </summary>
    private StoryEventData playing;
    private AffectionConfig config;
    private System.Action finished;
    /// <summary>
    /// When false, choices change no affection or flags and Finish does not mark the event as seen.
    /// </summary>
    private bool applyResults;
    /// <summary>
    /// Advance increments before it reads, so -1 means the next Advance shows index 0.
    /// </summary>
    private int lineIndex;
    /// <summary>
    /// Either the event's own Lines or, after a choice, that choice's Reactions.
    /// </summary>
    private IReadOnlyList<StoryLine> currentLines;
    /// <summary>
    /// Set while reactions play, so reaching their end finishes the event instead of offering the
    /// choices again.
    /// </summary>
    private bool inReaction;
    private bool isRevealing;
    /// <summary>
    /// Fractional count of revealed characters; floored into maxVisibleCharacters each frame.
    /// </summary>
    private float revealed;
    private bool isAuto;
    private float autoTimer;
    private bool isChoosing;
    private readonly List<string> logLines = new List<string>();
    /// <summary>
    /// Stays set after Finish, so the finished callback can still read which option was picked; it
    /// is -1 if none was.
    /// </summary>
    public int LastChoiceIndex { get; private set; } = -1;

    public bool IsPlaying => playing != null;

    /// <summary>
    /// Works with a null catalog: speed 40 characters per second, auto delay 1.6 s and fade 0.2 s.
    /// Build runs before the two audio sources are added, and both sources go to the catalog's
    /// voice mixer group. The root is hidden until Play.
    /// </summary>
    public static StoryPlayer Create(StoryCatalog catalog)
    {
        GameObject go = new GameObject("StoryPlayer");
        StoryPlayer player = go.AddComponent<StoryPlayer>();
        player.theme = catalog != null ? catalog.UiTheme : null;
        player.charactersPerSecond = catalog != null ? catalog.CharactersPerSecond : 40f;
        player.autoAdvanceDelay = catalog != null ? catalog.AutoAdvanceDelay : 1.6f;
        player.expressionFadeTime = catalog != null ? catalog.ExpressionFadeTime : 0.2f;
        player.narrationColor = catalog != null ? catalog.NarrationColor : FallbackNarration;
        player.termColor = catalog != null ? catalog.TermColor : FallbackAccent;
        player.termSizePercent = catalog != null ? catalog.TermSizePercent : 130f;
        player.catalog = catalog;
        player.Build();
        player.voiceSource = go.AddComponent<AudioSource>();
        player.voiceSource.playOnAwake = false;
        player.voiceSource.spatialBlend = 0f;
        player.voiceSource.outputAudioMixerGroup = catalog != null ? catalog.VoiceOutput : null;
        player.clickSource = go.AddComponent<AudioSource>();
        player.clickSource.playOnAwake = false;
        player.clickSource.spatialBlend = 0f;
        player.clickSource.outputAudioMixerGroup = catalog != null ? catalog.VoiceOutput : null;
        player.root.SetActive(false);
        return player;
    }

    /// <summary>
    /// Subscribed only while enabled, so language switches re-render labels and the current line.
    /// </summary>
    private void OnEnable()
    {
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    /// <summary>
    /// When destroyed mid-event, this raises the not-playing notice so listeners leave story mode;
    /// the finished callback is not invoked on this path.
    /// </summary>
    private void OnDestroy()
    {
        if (playing != null)
        {
            GameEvents.RaiseStoryPlayingChanged(false);
        }
        renderSaver.End();
    }

    /// <summary>
    /// A null event, or a call while another event plays, invokes onFinished at once and leaves any
    /// running event untouched.
    /// </summary>
    public void Play(StoryEventData data, AffectionConfig affectionConfig, System.Action onFinished, bool applyResults = true)
    {
        if (data == null || IsPlaying)
        {
            if (onFinished != null)
            {
                onFinished();
            }
            return;
        }
        playing = data;
        config = affectionConfig;
        finished = onFinished;
        this.applyResults = applyResults;
        // -1 so the first Advance lands on the first line.
        lineIndex = -1;
        currentLines = data.Lines;
        inReaction = false;
        isChoosing = false;
        LastChoiceIndex = -1;
        isRevealing = false;
        autoTimer = 0f;
        logLines.Clear();
        lastVoiceSpeaker = null;
        neutralVoiced.Clear();
        sadVoiced.Clear();
        EnsureStage();
        stage.ApplyQuality();
        stageImage.texture = stage.Texture;
        stage.SetRendering(true);
        renderSaver.Begin(catalog != null ? catalog.StoryFrameRateLimit : 0);
        GameEvents.RaiseStoryPlayingChanged(true);
        // Collects each distinct speaker from the main lines and from every choice's reactions, in
        // order of first appearance. This lets the stage prepare the whole cast before the first
        // line, including speakers who only appear after a choice.
        List<UnitData> cast = new List<UnitData>();
        foreach (StoryLine line in data.Lines)
        {
            if (line != null && line.Speaker != null && !cast.Contains(line.Speaker))
            {
                cast.Add(line.Speaker);
            }
        }
        foreach (StoryChoice choice in data.Choices)
        {
            if (choice == null)
            {
                continue;
            }
            foreach (StoryLine line in choice.Reactions)
            {
                if (line != null && line.Speaker != null && !cast.Contains(line.Speaker))
                {
                    cast.Add(line.Speaker);
                }
            }
        }
        stage.Prepare(cast);
        stage.SetBackdrop(catalog != null ? catalog.FindBackdropPrefab(data.Backdrop) : null);
        // Clears poses left from an earlier event, then puts the owner on stage in Neutral before
        // any line is shown.
        stage.HideAll();
        if (data.Owner != null)
        {
            stage.Show(data.Owner, FinisherFace.Neutral);
        }
        root.SetActive(true);
        choicePanel.SetActive(false);
        logPanel.SetActive(false);
        glossaryCard.HideNow();
        // isAuto is not reset here or in Finish, so auto mode carries over between events.
        RenderTools();
        ResetPress();
        Debug.Log("[ストーリー] イベント " + data.Id + "(" + data.Kind + ")を始めます。セリフ "
            + data.Lines.Count + "行・選択肢 " + data.Choices.Count + "個", this);
        // With no non-null lines and no choices, this reaches Finish, so onFinished can run before
        // Play returns.
        Advance();
    }

    /// <summary>
    /// Creates the stage once, lazily, at the current screen size, then reuses it for every later
    /// event under this object.
    /// </summary>
    private void EnsureStage()
    {
        if (stage != null)
        {
            return;
        }
        stage = StoryStage.Create(Screen.width, Screen.height, StageBackground, expressionFadeTime,
            catalog != null ? catalog.TalkIdleClip : null);
        if (catalog != null)
        {
            stage.SetTalkMotion(catalog.TalkIdleSpeed, catalog.TalkSpringDragMin, catalog.TalkSpringDragScale,
                catalog.TalkSpringDragMax, catalog.TalkSpringStiffnessScale, catalog.TalkSpringSettleTime);
        }
        stage.transform.SetParent(transform, true);
        stageImage.texture = stage.Texture;
        stageImage.color = Color.white;
    }

    /// <summary>
    /// Shared by the stage click and the Enter, Space and numpad Enter keys. While text is still
    /// revealing it plays the reveal-click settings, otherwise the advance settings, then starts
    /// the press bounce. It does nothing while choosing or while the log is open.
    /// </summary>
    private void PressAdvance()
    {
        if (!IsPlaying || isChoosing || logPanel.activeSelf)
        {
            return;
        }
        if (catalog != null)
        {
            if (isRevealing)
            {
                PlayClick(catalog.AdvanceClip, catalog.RevealVolume, catalog.RevealPitch);
            }
            else
            {
                PlayClick(catalog.AdvanceClip, catalog.AdvanceVolume, 1f);
            }
        }
        pressTimer = 0f;
        Advance();
    }

    /// <summary>
    /// Clicks closer together than the minimum interval on unscaled time are dropped; at 0.04 s,
    /// clicks at 1.00 and 1.03 play only once. Pitch is scaled by 1 plus a random amount within
    /// plus or minus jitter, so pitch 1.2 with jitter 0.05 falls between 1.14 and 1.26.
    /// </summary>
    private void PlayClick(AudioClip clip, float volume, float pitch)
    {
        if (clickSource == null || clip == null || volume <= 0f)
        {
            return;
        }
        float now = Time.unscaledTime;
        float minInterval = catalog != null ? catalog.ClickMinInterval : 0.04f;
        if (lastClickTime >= 0f && now - lastClickTime < minInterval)
        {
            return;
        }
        lastClickTime = now;
        float jitter = catalog != null ? catalog.ClickPitchJitter : 0f;
        clickSource.pitch = pitch * (1f + UnityEngine.Random.Range(-jitter, jitter));
        clickSource.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Bounce curve sin(pi t) rises from 0 to 1 at the midpoint and back to 0. With the 0.08 s
    /// default, at 0.04 s the box is at scale 0.985 and the mark is 8 units lower. On completion
    /// the exact rest values are restored, so float error cannot accumulate.
    /// </summary>
    private void UpdatePress()
    {
        if (pressTimer < 0f)
        {
            return;
        }
        float duration = catalog != null ? catalog.PressTime : 0.08f;
        pressTimer += Time.unscaledDeltaTime;
        float t = Mathf.Clamp01(pressTimer / duration);
        float bounce = Mathf.Sin(t * Mathf.PI);
        float scale = Mathf.Lerp(1f, catalog != null ? catalog.PressScale : 0.985f, bounce);
        float markDrop = (catalog != null ? catalog.PressMarkDrop : 8f) * bounce;
        box.transform.localScale = new Vector3(scale, scale, 1f);
        nextMark.rectTransform.anchoredPosition = nextMarkBase + new Vector2(0f, -markDrop);
        if (t >= 1f)
        {
            pressTimer = -1f;
            box.transform.localScale = Vector3.one;
            nextMark.rectTransform.anchoredPosition = nextMarkBase;
        }
    }

    /// <summary>
    /// Called in Play so a bounce left over from a previous event does not carry on.
    /// </summary>
    private void ResetPress()
    {
        pressTimer = -1f;
        box.transform.localScale = Vector3.one;
        nextMark.rectTransform.anchoredPosition = nextMarkBase;
    }

    /// <summary>
    /// A press during the reveal only completes the text; the next press moves on. Null entries are
    /// skipped: lines [A, null, B] show A, then B, and then index 3 leads to the choices or to
    /// Finish.
    /// </summary>
    private void Advance()
    {
        if (!IsPlaying || isChoosing || logPanel.activeSelf)
        {
            return;
        }
        if (isRevealing)
        {
            FinishReveal();
            return;
        }
        lineIndex += 1;
        IReadOnlyList<StoryLine> lines = currentLines;
        while (lineIndex < lines.Count && lines[lineIndex] == null)
        {
            lineIndex += 1;
        }
        if (lineIndex < lines.Count)
        {
            ShowLine(lines[lineIndex]);
            return;
        }
        // Choices are offered only after the main lines; after reactions the event finishes.
        if (!inReaction && playing.Choices.Count > 0)
        {
            ShowChoices();
            return;
        }
        Finish();
    }

    /// <summary>
    /// The log entry is added when the line is shown, so the log holds every shown line up to the
    /// current one. With reveal on, the text starts fully hidden and the next mark stays off until
    /// FinishReveal.
    /// </summary>
    private void ShowLine(StoryLine line)
    {
        stage.Show(line.Speaker, line.Expression);
        RenderLine(line);
        glossaryCard.Show(catalog != null ? catalog.FindGlossary(line.GlossaryId) : null);
        logLines.Add(FormatLog(line));
        revealed = 0f;
        autoTimer = 0f;
        isRevealing = charactersPerSecond > 0f;
        bodyText.maxVisibleCharacters = isRevealing ? 0 : int.MaxValue;
        nextMark.gameObject.SetActive(!isRevealing);
        PlayVoice(line);
    }

    /// <summary>
    /// The previous voice is stopped even when this line plays nothing. The last speaker and face
    /// are updated before any early return. Example: X Neutral plays; X Happy plays because the
    /// face changed; X Neutral again stays silent because X is already in neutralVoiced.
    /// </summary>
    private void PlayVoice(StoryLine line)
    {
        StopVoice();
        if (voiceSource == null || line.Speaker == null)
        {
            return;
        }
        string phrase = line.Voice;
        bool explicitPhrase = !string.IsNullOrEmpty(phrase);
        bool sameSpeaker = line.Speaker == lastVoiceSpeaker;
        FinisherFace priorFace = lastVoiceFace;
        lastVoiceSpeaker = line.Speaker;
        lastVoiceFace = line.Expression;
        // Without an explicit phrase, a voice plays only when the speaker or the expression changes,
        // and Neutral and Sad voices play at most once per speaker per play. Explicit phrases always speak.
        if (!explicitPhrase && sameSpeaker && line.Expression == priorFace)
        {
            return;
        }
        if (!explicitPhrase && line.Expression == FinisherFace.Neutral && !neutralVoiced.Add(line.Speaker))
        {
            return;
        }
        if (!explicitPhrase && line.Expression == FinisherFace.Sad && !sadVoiced.Add(line.Speaker))
        {
            return;
        }
        // An explicit phrase also counts as X's Neutral voice, so a later automatic Neutral line
        // from X stays silent.
        if (explicitPhrase)
        {
            neutralVoiced.Add(line.Speaker);
        }
        // This literal phrase value ends here without a clip lookup, after the bookkeeping above
        // has already run.
        if (phrase == "なし")
        {
            return;
        }
        StoryVoiceSet set = catalog != null ? catalog.FindVoices(line.Speaker) : null;
        if (set == null)
        {
            return;
        }
        AudioClip clip;
        // An explicit phrase is looked up by name; otherwise a clip is picked by expression, with
        // the last played clip passed in.
        bool found = explicitPhrase ? set.TryGetPhrase(phrase, out clip) : set.TryPick(line.Expression, lastVoiceClip, out clip);
        if (!found)
        {
            return;
        }
        // Pitch and volume come from the unit's own voice settings, or 1 when it has none.
        VoiceSet baseSet = line.Speaker.VoiceSet;
        voiceSource.pitch = baseSet != null ? baseSet.Pitch : 1f;
        voiceSource.volume = baseSet != null ? baseSet.Volume : 1f;
        voiceSource.clip = clip;
        voiceSource.Play();
        // Updated only when a clip really plays, so silent lines do not change what TryPick
        // receives.
        lastVoiceClip = clip;
    }

    private void StopVoice()
    {
        if (voiceSource != null && voiceSource.isPlaying)
        {
            voiceSource.Stop();
        }
    }

    /// <summary>
    /// Lines without a speaker are narration: the name tag is hidden and the body uses the
    /// narration color instead of the theme text color.
    /// </summary>
    private void RenderLine(StoryLine line)
    {
        bool speaking = line.Speaker != null;
        nameTag.SetActive(speaking);
        nameText.text = speaking ? Loc.GetDisplayName(line.Speaker) : string.Empty;
        bodyText.text = Markup(Loc.GetStory(line.TextKey));
        bodyText.fontStyle = FontStyles.Normal;
        bodyText.color = speaking ? Themed(t => t.TextColor, FallbackText) : narrationColor;
    }

    /// <summary>
    /// Builds a rich-text log entry in the current language: narration is wrapped in the narration
    /// color, and speech gets a bold accent-colored name, then a newline and the body. Entries are
    /// not rebuilt when the language changes.
    /// </summary>
    private string FormatLog(StoryLine line)
    {
        string body = Markup(Loc.GetStory(line.TextKey));
        if (line.Speaker == null)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(narrationColor) + ">" + body + "</color>";
        }
        string accent = ColorUtility.ToHtmlStringRGB(Themed(t => t.AccentColor, FallbackAccent));
        return "<color=#" + accent + "><b>" + Loc.GetDisplayName(line.Speaker) + "</b></color>\n" + body;
    }

    /// <summary>
    /// Jumps straight past the rest of currentLines, so skipped lines never reach the log. Skipping
    /// during reactions ends the event, and setting lineIndex to Count also keeps
    /// HandleLanguageChanged from re-rendering a line.
    /// </summary>
    private void Skip()
    {
        if (!IsPlaying || isChoosing)
        {
            return;
        }
        FinishReveal();
        StopVoice();
        lineIndex = currentLines.Count;
        if (!inReaction && playing.Choices.Count > 0)
        {
            ShowChoices();
            return;
        }
        Finish();
    }

    /// <summary>
    /// Turns auto off, so a choice always waits for input. Buttons are stacked around the list
    /// center: total height is n*84 + (n-1)*18, so three choices give 288, with centers at y = 102,
    /// 0 and -102. A null choice keeps its slot but gets no button.
    /// </summary>
    private void ShowChoices()
    {
        isChoosing = true;
        isAuto = false;
        RenderTools();
        nextMark.gameObject.SetActive(false);
        glossaryCard.Show(null);
        UiRuntimeKit.ClearChildren(choiceList);
        IReadOnlyList<StoryChoice> choices = playing.Choices;
        float totalHeight = choices.Count * ChoiceSize.y + (choices.Count - 1) * ChoiceGap;
        for (int i = 0; i < choices.Count; i++)
        {
            StoryChoice choice = choices[i];
            if (choice == null)
            {
                continue;
            }
            // Copies the loop variable so each listener captures its own index.
            int index = i;
            TMP_Text label;
            Button option = CreateButton("Choice" + i, choiceList, ChoiceSize, 32f, out label, ButtonLook.Card);
            label.text = Markup(Loc.GetStory(choice.TextKey));
            label.alignment = TextAlignmentOptions.Center;
            SetCorner(option.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f),
                new Vector2(0f, totalHeight * 0.5f - ChoiceSize.y * 0.5f - i * (ChoiceSize.y + ChoiceGap)),
                ChoiceSize, new Vector2(0.5f, 0.5f));
            // The click sound plays only while still choosing, so a second click after Choose has
            // run is silent and ignored.
            option.onClick.AddListener(() =>
            {
                ClearSelection();
                if (isChoosing && catalog != null)
                {
                    PlayClick(catalog.ChoiceClip, catalog.ChoiceVolume, 1f);
                }
                Choose(index);
            });
        }
        choicePanel.SetActive(true);
    }

    /// <summary>
    /// The isChoosing and range guards drop stray or repeated clicks. The choice text goes into the
    /// log with a marker prefix before any effects are applied.
    /// </summary>
    private void Choose(int index)
    {
        if (!isChoosing || playing == null || index < 0 || index >= playing.Choices.Count)
        {
            return;
        }
        StoryChoice choice = playing.Choices[index];
        isChoosing = false;
        LastChoiceIndex = index;
        choicePanel.SetActive(false);
        logLines.Add("▶ " + Markup(Loc.GetStory(choice.TextKey)));
        if (applyResults)
        {
            foreach (AffectionDelta delta in choice.Affection)
            {
                if (delta == null || delta.Unit == null || delta.Amount == 0)
                {
                    continue;
                }
                int applied = AffectionService.AddScaled(config, delta.Unit.Id, delta.Amount, true);
                // The {2:+0;-0;±0} format always shows a sign: 3 prints +3, -2 prints -2 and 0
                // prints ±0.
                Debug.Log(string.Format("[ストーリー] 選択肢「{0}」:{1} の好感度 {2:+0;-0;±0}(今 {3})",
                    choice.TextKey, delta.Unit.Id, applied, AffectionService.Get(delta.Unit.Id)), this);
            }
            if (!string.IsNullOrEmpty(choice.SetFlag))
            {
                StoryProgress.SetFlag(choice.SetFlag, true);
                Debug.Log("[ストーリー] フラグ「" + choice.SetFlag + "」を立てました。", this);
            }
        }
        // A reaction list made only of nulls finishes directly instead of entering reaction mode
        // with nothing to show.
        if (HasAnyLine(choice.Reactions))
        {
            inReaction = true;
            currentLines = choice.Reactions;
            lineIndex = -1;
            autoTimer = 0f;
            Advance();
            return;
        }
        Finish();
    }

    private static bool HasAnyLine(IReadOnlyList<StoryLine> lines)
    {
        foreach (StoryLine line in lines)
        {
            if (line != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The null check makes a second call a no-op. The event and callback are copied and their
    /// fields cleared first, so the callback or event listeners can start a new Play. The
    /// not-playing and event-finished events fire before the callback.
    /// </summary>
    private void Finish()
    {
        if (playing == null)
        {
            return;
        }
        StoryEventData finishedEvent = playing;
        if (applyResults)
        {
            StoryProgress.MarkEventSeen(finishedEvent.Id);
        }
        Debug.Log("[ストーリー] イベント " + finishedEvent.Id + " が終わりました。", this);
        playing = null;
        StopVoice();
        isChoosing = false;
        isRevealing = false;
        glossaryCard.HideNow();
        root.SetActive(false);
        if (stage != null)
        {
            stage.HideAll();
            stage.SetBackdrop(null);
            stage.SetRendering(false);
        }
        renderSaver.End();
        System.Action then = finished;
        finished = null;
        GameEvents.RaiseStoryPlayingChanged(false);
        GameEvents.RaiseStoryEventFinished(finishedEvent);
        if (then != null)
        {
            then();
        }
    }

    /// <summary>
    /// Runs on unscaled time, so reveal, auto and the press bounce keep running when timeScale is
    /// 0.
    /// </summary>
    private void Update()
    {
        if (!IsPlaying)
        {
            return;
        }
        UpdatePress();
        if (isRevealing)
        {
            revealed += charactersPerSecond * Time.unscaledDeltaTime;
            // The reveal ends only once TMP reports a nonzero character count. At 40 characters
            // per second, 0.5 s shows 20 characters.
            int total = bodyText.textInfo != null ? bodyText.textInfo.characterCount : 0;
            if (total > 0 && revealed >= total)
            {
                FinishReveal();
            }
            else
            {
                bodyText.maxVisibleCharacters = Mathf.FloorToInt(revealed);
            }
        }
        else if (isAuto && !isChoosing && !logPanel.activeSelf)
        {
            // autoTimer is reset when a line is shown and when its reveal completes, so the auto
            // delay counts from when the full text appears.
            autoTimer += Time.unscaledDeltaTime;
            if (autoTimer >= autoAdvanceDelay)
            {
                Advance();
            }
        }
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                PressAdvance();
            }
            if (keyboard.escapeKey.wasPressedThisFrame && logPanel.activeSelf)
            {
                CloseLog();
            }
        }
        Mouse mouse = Mouse.current;
        // Scrolling the wheel up past 0.5 opens the log; there is no matching scroll-down close.
        if (mouse != null && !logPanel.activeSelf && mouse.scroll.ReadValue().y > 0.5f)
        {
            OpenLog();
        }
    }

    /// <summary>
    /// Shows the full text and the next mark, unless a choice is pending.
    /// </summary>
    private void FinishReveal()
    {
        isRevealing = false;
        autoTimer = 0f;
        bodyText.maxVisibleCharacters = int.MaxValue;
        nextMark.gameObject.SetActive(!isChoosing);
    }

    /// <summary>
    /// Auto cannot be turned on while choosing; a toggle at that time always leaves it off.
    /// </summary>
    private void ToggleAuto()
    {
        isAuto = !isAuto && !isChoosing;
        autoTimer = 0f;
        RenderTools();
    }

    /// <summary>
    /// Rebuilds every entry from logLines each time it opens. The forced canvas update lays out the
    /// content first, so setting the position to 0 really scrolls to the newest entry at the
    /// bottom.
    /// </summary>
    private void OpenLog()
    {
        if (!IsPlaying)
        {
            return;
        }
        UiRuntimeKit.ClearChildren(logContent);
        foreach (string line in logLines)
        {
            TMP_Text entry = CreateText("Line", logContent, CardGap,
                Themed(t => t.TextColor, FallbackText), TextAlignmentOptions.TopLeft);
            entry.textWrappingMode = TextWrappingModes.Normal;
            entry.richText = true;
            entry.text = line;
        }
        logPanel.SetActive(true);
        Canvas.ForceUpdateCanvases();
        logScroll.verticalNormalizedPosition = 0f;
    }

    /// <summary>
    /// Resets the auto timer so auto waits a full delay after the log closes.
    /// </summary>
    private void CloseLog()
    {
        logPanel.SetActive(false);
        autoTimer = 0f;
    }

    /// <summary>
    /// Tool labels and the glossary card refresh even when idle. During play the current line is
    /// re-rendered in the new language with its reveal finished. Pending choices are rebuilt;
    /// isChoosing is cleared first because ShowChoices sets it again.
    /// </summary>
    private void HandleLanguageChanged()
    {
        RenderTools();
        glossaryCard.Refresh();
        if (!IsPlaying)
        {
            return;
        }
        if (lineIndex >= 0 && lineIndex < currentLines.Count && currentLines[lineIndex] != null)
        {
            RenderLine(currentLines[lineIndex]);
            FinishReveal();
        }
        if (isChoosing)
        {
            isChoosing = false;
            ShowChoices();
        }
    }

    /// <summary>
    /// When auto is on, its label uses the accent color and its background uses the accent at 0.35
    /// alpha.
    /// </summary>
    private void RenderTools()
    {
        autoLabel.text = Loc.Get("story.auto");
        skipLabel.text = Loc.Get("story.skip");
        logLabel.text = Loc.Get("story.log");
        logTitle.text = Loc.Get("story.log.title");
        logCloseLabel.text = Loc.Get("story.log.close");
        Color accent = Themed(t => t.AccentColor, FallbackAccent);
        autoLabel.color = isAuto ? accent : Themed(t => t.TextColor, FallbackText);
        if (autoBackground != null)
        {
            autoBackground.color = isAuto
                ? UiRuntimeKit.WithAlpha(accent, 0.35f)
                : Themed(t => t.InstrumentButtonColor, new Color(0.13f, 0.14f, 0.16f, 0.96f));
        }
    }

    private string Markup(string text)
    {
        return StoryTermMarkup.Apply(text, termColor, termSizePercent);
    }

    /// <summary>
    /// The selector runs only when a theme exists, so it never sees a null theme.
    /// </summary>
    private Color Themed(System.Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }

    // ---------- 組立 ----------

    private void Build()
    {
        // The font comes from the theme, else from any TMP text already in the scene, including
        // inactive ones; if both are missing, CreateText leaves TMP's default font.
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            TMP_Text anyText = Object.FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (anyText != null)
            {
                font = anyText.font;
            }
        }

        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        root = canvasObject;

        Color textColor = Themed(t => t.TextColor, FallbackText);
        Color accent = Themed(t => t.AccentColor, FallbackAccent);

        // The full-screen stage image doubles as the advance button. It stays a raycast target, so
        // a click anywhere not covered by another raycast target advances.
        GameObject stageObject = new GameObject("Stage", typeof(RectTransform), typeof(RawImage));
        stageObject.transform.SetParent(canvasObject.transform, false);
        stageImage = stageObject.GetComponent<RawImage>();
        stageImage.color = StageBackground;
        stageImage.raycastTarget = true;
        UiRuntimeKit.Stretch(stageImage.rectTransform);
        // 画面どこでも押して送れるように、背景にボタンを仕掛ける。
        Button advance = stageObject.AddComponent<Button>();
        advance.transition = Selectable.Transition.None;
        SetNoNavigation(advance);
        advance.onClick.AddListener(() =>
        {
            ClearSelection();
            PressAdvance();
        });

        if (theme != null && theme.VignetteSprite != null)
        {
            Image vignette = UiRuntimeKit.CreateImage("Vignette", canvasObject.transform, theme.VignetteSprite,
                new Color(0f, 0f, 0f, 0.75f));
            UiRuntimeKit.Stretch(vignette.rectTransform);
        }

        Image boxImage = UiRuntimeKit.CreateImage("TextBox", canvasObject.transform, null,
            Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha), UiRuntimeKit.WithAlpha(FallbackPanel, BoxAlpha)));
        box = boxImage.gameObject;
        RectTransform boxRect = boxImage.rectTransform;
        // Stretched across the bottom: 48 units in from each side and from the bottom edge, and
        // 290 tall.
        boxRect.anchorMin = new Vector2(0f, 0f);
        boxRect.anchorMax = new Vector2(1f, 0f);
        boxRect.pivot = new Vector2(0.5f, 0f);
        boxRect.offsetMin = new Vector2(BoxMargin, BoxMargin);
        boxRect.offsetMax = new Vector2(-BoxMargin, BoxMargin + BoxHeight);
        UiRuntimeKit.StyleInstrumentPanel(boxImage, theme, true, BoxAlpha);
        // The box does not catch raycasts, so clicks on the text box fall through to the stage
        // image and advance.
        boxImage.raycastTarget = false;
        Image accentBar = UiRuntimeKit.CreateImage("Accent", box.transform, null, accent);
        SetCorner(accentBar.rectTransform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(6f, BoxHeight), new Vector2(0f, 0.5f));

        Image nameBackgroundImage = UiRuntimeKit.CreateImage("NameTag", box.transform, null,
            Themed(t => t.InstrumentButtonColor, FallbackPanel));
        nameTag = nameBackgroundImage.gameObject;
        // Anchored to the box's top-left and raised by half its height, so the tag straddles the
        // box's top edge.
        SetCorner(nameBackgroundImage.rectTransform, new Vector2(0f, 1f), new Vector2(Padding, NameTagSize.y * 0.5f), NameTagSize, new Vector2(0f, 1f));
        UiRuntimeKit.StyleInstrumentPanel(nameBackgroundImage, theme, false, 0.98f);
        SetCorner(UiRuntimeKit.CreateImage("Accent", nameTag.transform, null, accent).rectTransform,
            new Vector2(0f, 0.5f), Vector2.zero, new Vector2(6f, NameTagSize.y), new Vector2(0f, 0.5f));
        nameText = CreateText("Name", nameTag.transform, NameSize, accent, TextAlignmentOptions.Left);
        nameText.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(nameText.rectTransform);
        nameText.rectTransform.offsetMin = new Vector2(22f, 0f);
        nameText.rectTransform.offsetMax = new Vector2(-12f, 0f);

        bodyText = CreateText("Body", box.transform, BodySize, textColor, TextAlignmentOptions.TopLeft);
        bodyText.textWrappingMode = TextWrappingModes.Normal;
        bodyText.lineSpacing = -4f;
        UiRuntimeKit.Stretch(bodyText.rectTransform);
        bodyText.rectTransform.offsetMin = new Vector2(46f, Padding);
        bodyText.rectTransform.offsetMax = new Vector2(-70f, -56f);
        nextMark = CreateText("NextMark", box.transform, Padding, accent, TextAlignmentOptions.Center);
        nextMark.text = "▼";
        SetCorner(nextMark.rectTransform, new Vector2(1f, 0f), new Vector2(-30f, ChoiceGap), new Vector2(40f, 40f), new Vector2(1f, 0f));
        // Must be captured after SetCorner; UpdatePress and ResetPress return the mark to this
        // spot.
        nextMarkBase = nextMark.rectTransform.anchoredPosition;

        // Placed at (-48, 366): right-aligned with the box and CardGap above its top edge.
        glossaryCard = StoryGlossaryCard.Create(canvasObject.transform, theme, font,
            new Vector2(-BoxMargin, BoxMargin + BoxHeight + CardGap), termColor, termSizePercent);

        Button auto = CreateButton("AutoButton", canvasObject.transform, ToolButtonSize, 24f, out autoLabel, ButtonLook.Slant);
        autoBackground = auto.GetComponent<Image>();
        Button skip = CreateButton("SkipButton", canvasObject.transform, ToolButtonSize, 24f, out skipLabel, ButtonLook.Slant);
        Button log = CreateButton("LogButton", canvasObject.transform, ToolButtonSize, 24f, out logLabel, ButtonLook.Slant);
        // Laid out left to right as log, auto, skip from the top-right corner: x is -48 minus (2 -
        // i) * 162, giving -372, -210 and -48.
        Button[] tools = { log, auto, skip };
        for (int i = 0; i < tools.Length; i++)
        {
            float x = -48f - (tools.Length - 1 - i) * (ToolButtonSize.x + 12f);
            SetCorner(tools[i].GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(x, -32f),
                ToolButtonSize, new Vector2(1f, 1f));
        }
        auto.onClick.AddListener(() =>
        {
            ClearSelection();
            ToggleAuto();
        });
        skip.onClick.AddListener(() =>
        {
            ClearSelection();
            Skip();
        });
        log.onClick.AddListener(() =>
        {
            ClearSelection();
            OpenLog();
        });
        auto.gameObject.AddComponent<UiClickSound>();
        skip.gameObject.AddComponent<UiClickSound>();
        log.gameObject.AddComponent<UiClickSound>();

        // A dimming overlay that catches raycasts, so stage clicks cannot advance while a choice
        // is pending.
        Image overlay = UiRuntimeKit.CreateImage("Choices", canvasObject.transform, null, new Color(0f, 0f, 0f, 0.45f), true);
        choicePanel = overlay.gameObject;
        UiRuntimeKit.Stretch(overlay.rectTransform);
        GameObject listObject = new GameObject("List", typeof(RectTransform));
        listObject.transform.SetParent(choicePanel.transform, false);
        choiceList = (RectTransform)listObject.transform;
        // The list is centered 90 units above screen center; ShowChoices positions its buttons
        // relative to that center.
        SetCorner(choiceList, new Vector2(0.5f, 0.5f), new Vector2(0f, 90f), new Vector2(ChoiceSize.x, 600f), new Vector2(0.5f, 0.5f));

        // A darker overlay that also catches raycasts, hiding stage clicks while the log is open.
        Image logOverlay = UiRuntimeKit.CreateImage("Log", canvasObject.transform, null, new Color(0f, 0f, 0f, 0.7f), true);
        logPanel = logOverlay.gameObject;
        UiRuntimeKit.Stretch(logOverlay.rectTransform);
        Image logBox = UiRuntimeKit.CreateImage("Box", logPanel.transform, null,
            Themed(t => t.PanelColor, FallbackPanel), true);
        SetCorner(logBox.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, LogSize, new Vector2(0.5f, 0.5f));
        UiRuntimeKit.StyleInstrumentPanel(logBox, theme, true, 0.98f);
        logTitle = CreateText("Title", logBox.transform, NameSize, accent, TextAlignmentOptions.Left);
        logTitle.fontStyle = FontStyles.Bold;
        SetCorner(logTitle.rectTransform, new Vector2(0f, 1f), new Vector2(Padding, -Padding),
            new Vector2(LogSize.x * 0.6f, BoxMargin), new Vector2(0f, 1f));
        Button close = CreateButton("CloseButton", logBox.transform, ToolButtonSize, 24f, out logCloseLabel, ButtonLook.Slant);
        SetCorner(close.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-Padding, -Padding), ToolButtonSize, new Vector2(1f, 1f));
        close.onClick.AddListener(() =>
        {
            ClearSelection();
            CloseLog();
        });
        close.gameObject.AddComponent<UiClickSound>();

        logContent = UiRuntimeKit.CreateVerticalScroll("Scroll", logBox.transform, 22f, out RectTransform scrollRect);
        scrollRect.anchorMin = Vector2.zero;
        scrollRect.anchorMax = Vector2.one;
        scrollRect.offsetMin = new Vector2(Padding, Padding);
        // The 100-unit top inset leaves room for the title and the close button above the scroll
        // area.
        scrollRect.offsetMax = new Vector2(-Padding, -100f);
        logScroll = scrollRect.GetComponent<ScrollRect>();
    }

    /// <summary>
    /// Each button handler clears the UI selection first, so the last clicked button is not left
    /// selected when later Space or Enter presses arrive.
    /// </summary>
    private static void ClearSelection()
    {
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Turning navigation off keeps arrow keys from moving UI focus between these buttons.
    /// </summary>
    private static void SetNoNavigation(Selectable selectable)
    {
        Navigation navigation = selectable.navigation;
        navigation.mode = Navigation.Mode.None;
        selectable.navigation = navigation;
    }

    /// <summary>
    /// Every text is created without raycast, so labels never block clicks meant for the stage or
    /// the buttons.
    /// </summary>
    private TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// The Image doubles as the button's target graphic; the label is inset 24 units on each side.
    /// The look picks between the card and slant styling.
    /// </summary>
    private Button CreateButton(string name, Transform parent, Vector2 size, float fontSize, out TMP_Text label, ButtonLook look)
    {
        Image image = UiRuntimeKit.CreateImage(name, parent, null, Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)), true);
        image.rectTransform.sizeDelta = size;
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        SetNoNavigation(button);
        label = CreateText("Label", image.transform, fontSize, Themed(t => t.TextColor, Color.white), TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform);
        label.rectTransform.offsetMin = new Vector2(24f, 0f);
        label.rectTransform.offsetMax = new Vector2(-24f, 0f);
        if (look == ButtonLook.Card)
        {
            UiRuntimeKit.StyleInstrumentCard(button, image, theme);
        }
        else
        {
            UiRuntimeKit.StyleSlantButton(button, image, theme);
        }
        return button;
    }

    /// <summary>
    /// Setting anchorMin and anchorMax to the same point makes sizeDelta the absolute size, and
    /// position is measured from that anchor.
    /// </summary>
    private static void SetCorner(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size, Vector2 pivot)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
