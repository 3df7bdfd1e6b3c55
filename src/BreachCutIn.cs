/*
 * Builds a screen-overlay cut-in made of a soldier card and a speech panel, and plays it as a
 * timed sequence. Create sets the theme and runs Build once, which makes the whole hierarchy and
 * leaves it hidden. Show starts the Play coroutine. Play waits the delay, fills the card and panel
 * through Present, picks a voice, slides the root in from the right with a fade, holds, then
 * slides it out and hides it, all on unscaled time. Show and the game-end handler share the
 * playing handle; the handler stops a running sequence and hides the card.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 「突破の切り札」が決まった瞬間に差し込む演出。
///
/// 兵士のカードが画面の右から滑り込み、その左の吹き出しに台詞が出る。
/// 通信での台詞のときはカードに通信のラベルを出す。
/// 声はセリフ帳(StoryCatalog)にその兵士の声があれば鳴らす。
/// 勝敗が決まると出ている差し込みは切り上げる。
/// </summary>
public class BreachCutIn : MonoBehaviour
{
    /// <summary>
    /// Among overlay canvases a higher sorting order draws on top, so this draws above any with a
    /// lower order.
    /// </summary>
    const int SortingOrder = 142;
    const float CardWidth = 220f;
    const float CardHeight = 330f;
    const float NameBandHeight = 46f;
    const float TopBarHeight = 6f;
    const float PanelGap = 16f;
    const float PanelWidth = 520f;
    const float PanelPadding = 22f;
    const float PanelTagHeight = 30f;
    const float BodyFontSize = 30f;
    const float NameFontSize = 26f;
    const float TagFontSize = 18f;
    // 右から滑り込み、滑り戻って消える。
    const float SlideDistance = 900f;
    const float SlideSeconds = 0.3f;
    /// <summary>
    /// Resting offset from the root's right-middle anchor; the slide adds up to SlideDistance to x.
    /// </summary>
    static readonly Vector2 RootPosition = new Vector2(-40f, -110f);

    UiTheme theme;
    TMP_FontAsset font;
    RectTransform root;
    CanvasGroup group;
    Image artImage;
    TextMeshProUGUI nameText;
    TextMeshProUGUI bodyText;
    RectTransform panelRect;
    GameObject commsTag;
    AudioSource voiceSource;
    // 同じ声が続けて鳴らないよう、直前に鳴らした声を覚えておく。
    AudioClip lastVoice;

    /// <summary>
    /// Handle of the running Play, kept so a new Show or the end of the game can stop it.
    /// </summary>
    Coroutine playing;

    /// <summary>
    /// 差し込みを取り付ける。見た目はこの UI の台帳から決める。
    /// </summary>
    public static BreachCutIn Create(UiTheme theme)
    {
        var obj = new GameObject("BreachCutIn", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));

        var instance = obj.AddComponent<BreachCutIn>();
        // The theme has to be set before Build, which reads its font and colours.
        instance.theme = theme;
        instance.Build();

        return instance;
    }

    void OnEnable()
    {
        // The subscription follows the enabled state, so a disabled cut-in ignores the end of the
        // game.
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    void OnDisable()
    {
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    /// <summary>
    /// 切り札が決まった瞬間の差し込みを、delay 秒後に滑り込ませて hold 秒見せる。
    /// 声は voiceFace の顔で選び、なければ fallbackFace の顔で選ぶ。
    /// 前の差し込みが出ていれば取りやめて出し直す。
    /// </summary>
    public void Show(UnitData speaker, string text, bool isComms,
        float delay, float hold, FinisherFace voiceFace, FinisherFace fallbackFace)
    {
        // A missing speaker or an empty line is ignored, and a cut-in that is already playing
        // carries on.
        if (speaker == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        if (playing != null)
        {
            // Stopping skips the old run's slide-out, so the old card stays where it was until the
            // new run's delay has passed.
            StopCoroutine(playing);
        }

        playing = StartCoroutine(Play(speaker, text, isComms, delay, hold, voiceFace, fallbackFace));
    }

    IEnumerator Play(UnitData speaker, string text, bool isComms,
        float delay, float hold, FinisherFace voiceFace, FinisherFace fallbackFace)
    {
        // ポーズの最中も進むよう、時間は unscaledDeltaTime で数える。
        var t = 0f;

        // Each loop yields before adding the frame time, so a delay of 0 skips the wait and the
        // card appears in the same frame as Show.
        while (t < delay)
        {
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        Present(speaker, text, isComms);

        PlayVoice(speaker, voiceFace, fallbackFace);

        // The first ApplySlide below runs in this same frame, so the freshly filled card starts
        // fully offset and transparent.
        root.gameObject.SetActive(true);

        t = 0f;

        while (t < SlideSeconds)
        {
            ApplySlide(EaseOut(t / SlideSeconds));
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        // The loop stops short of t = SlideSeconds, so this call snaps the card to its exact
        // resting place.
        ApplySlide(1f);

        t = 0f;

        while (t < hold)
        {
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        t = 0f;

        while (t < SlideSeconds)
        {
            // The reversed ease moves fastest as the card starts to leave and slows as it reaches
            // the off-screen side.
            ApplySlide(1f - EaseOut(t / SlideSeconds));
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        root.gameObject.SetActive(false);

        playing = null;
    }

    /// <summary>
    /// 滑り込みも声もなしに、すぐに差し込みを出す。
    /// </summary>
    public void ShowImmediate(UnitData speaker, string text, bool isComms)
    {
        Present(speaker, text, isComms);

        root.gameObject.SetActive(true);

        // No delay, voice or slide: the card is placed at its resting point at full opacity.
        ApplySlide(1f);
    }

    void Present(UnitData speaker, string text, bool isComms)
    {
        // カードの絵があればそれを、なければ肖像を出す。
        var art = speaker.CardArt != null ? speaker.CardArt : speaker.Portrait;
        artImage.sprite = art;
        // With neither sprite the Image is disabled, because an Image without a sprite draws a
        // plain rectangle in its colour.
        artImage.enabled = art != null;
        nameText.text = Loc.GetDisplayName(speaker);
        commsTag.SetActive(isComms);
        SetBody(text);
    }

    void ApplySlide(float amount)
    {
        // An amount of 0 puts the card SlideDistance to the right and fully transparent, and 1
        // puts it at RootPosition and opaque; 0.75 gives 225 px to the right at alpha 0.75.
        root.anchoredPosition = RootPosition + new Vector2(SlideDistance * (1f - amount), 0f);
        group.alpha = amount;
    }

    /// <summary>吹き出しの文を入れ、文の高さに合わせて縦を伸ばす。カードの高さを超えては伸ばさない。</summary>
    void SetBody(string text)
    {
        bodyText.text = text;

        // This is the same inner width the body rect gets in BuildPanel: 520 − 2 × 22 = 476.
        var width = PanelWidth - PanelPadding * 2f;
        // A height of 0 leaves the text height unbounded, so y is the height the wrapped text
        // needs.
        var height = bodyText.GetPreferredValues(text, width, 0f).y;
        // The panel adds top and bottom padding plus the tag row: a text 76 high gives 44 + 30 +
        // 76 = 150, and anything taller than 330 is capped at the card's height.
        var panelHeight = Mathf.Min(CardHeight, PanelPadding * 2f + PanelTagHeight + height);
        // The panel is pinned at its bottom corner, so a taller panel grows upward.
        panelRect.sizeDelta = new Vector2(PanelWidth, panelHeight);
    }

    void PlayVoice(UnitData speaker, FinisherFace face, FinisherFace fallbackFace)
    {
        var catalog = StoryCatalog.Get();
        // With no catalog, or no voices for this speaker, the cut-in runs silently.
        var voices = catalog != null ? catalog.FindVoices(speaker) : null;

        if (voices == null)
        {
            return;
        }

        AudioClip clip;

        // The fallback face is tried only when the first pick fails; if neither gives a clip,
        // nothing plays and lastVoice stays as it was.
        if (!voices.TryPick(face, lastVoice, out clip) && !voices.TryPick(fallbackFace, lastVoice, out clip))
        {
            return;
        }

        // The mixer group is taken from the catalog only while the source has none, so once set it
        // is kept.
        if (voiceSource.outputAudioMixerGroup == null && catalog.VoiceOutput != null)
        {
            voiceSource.outputAudioMixerGroup = catalog.VoiceOutput;
        }

        var voiceSet = speaker.VoiceSet;
        // A speaker without a VoiceSet plays at normal pitch and full volume.
        voiceSource.pitch = voiceSet != null ? voiceSet.Pitch : 1f;
        voiceSource.volume = voiceSet != null ? voiceSet.Volume : 1f;
        voiceSource.clip = clip;
        voiceSource.Play();
        lastVoice = clip;
    }

    /// <summary>
    /// Whatever the outcome, a running cut-in is cut off without its slide-out.
    /// </summary>
    void HandleGameEnded(bool isVictory)
    {
        if (playing != null)
        {
            StopCoroutine(playing);
            playing = null;
        }

        root.gameObject.SetActive(false);
    }

    static float EaseOut(float t)
    {
        t = Mathf.Clamp01(t);
        // This is a quadratic ease-out: t = 0.5 gives 0.75, so most of the motion happens early.
        return 1f - (1f - t) * (1f - t);
    }

    void Build()
    {
        var canvas = GetComponent<Canvas>();
        // Overlay mode draws over the scene without needing a camera.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(GetComponent<CanvasScaler>());

        font = theme != null ? theme.Font : null;
        // Each colour falls back to a fixed value when no theme is given.
        var panel = theme != null ? theme.InstrumentPanelColor : new Color(0.075f, 0.082f, 0.095f, 1f);
        var dark = theme != null ? theme.PanelColor : new Color(0.075f, 0.082f, 0.095f, 1f);
        var amber = theme != null ? theme.AccentColor : new Color(1f, 0.66f, 0.18f, 1f);
        var red = theme != null ? theme.DangerColor : new Color(1f, 0.25f, 0.2f, 1f);
        var textColor = theme != null ? theme.TextColor : Color.white;

        root = new GameObject("Root", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
        root.SetParent(transform, false);
        root.anchorMin = new Vector2(1f, 0.5f);
        root.anchorMax = new Vector2(1f, 0.5f);
        root.pivot = new Vector2(1f, 0.5f);
        // The right-middle anchor and pivot put the root's right edge at the screen's right edge.
        // Its width holds the card, gap and panel side by side: 220 + 16 + 520 = 756.
        root.sizeDelta = new Vector2(CardWidth + PanelGap + PanelWidth, CardHeight);

        group = root.GetComponent<CanvasGroup>();
        // The group neither blocks nor takes input, so clicks reach what lies under the cut-in;
        // its alpha drives the fade in ApplySlide.
        group.blocksRaycasts = false;
        group.interactable = false;

        BuildCard(panel, dark, amber, red);
        BuildPanel(panel, amber, red, textColor);

        voiceSource = gameObject.AddComponent<AudioSource>();
        voiceSource.playOnAwake = false;
        // A spatialBlend of 0 makes the voice plain 2D, unaffected by where this object is.
        voiceSource.spatialBlend = 0f;

        // The root stays hidden until Play or ShowImmediate activates it.
        root.gameObject.SetActive(false);
    }

    void BuildCard(Color panel, Color dark, Color amber, Color red)
    {
        var card = UiRuntimeKit.CreateImage("Card", root, null, UiRuntimeKit.WithAlpha(panel, 0.96f)).rectTransform;
        // The card sits in the root's bottom-right corner and has the root's height, so it fills
        // the right end of the root.
        SetCorner(card, new Vector2(1f, 0f), Vector2.zero, new Vector2(CardWidth, CardHeight));

        artImage = UiRuntimeKit.CreateImage("Art", card, null, Color.white);
        artImage.preserveAspect = true;
        var artRect = artImage.rectTransform;
        UiRuntimeKit.Stretch(artRect, 0f);
        // The art fills the card between the name band at the bottom and the red bar at the top.
        artRect.offsetMin = new Vector2(0f, NameBandHeight);
        artRect.offsetMax = new Vector2(0f, -TopBarHeight);

        SetBand(UiRuntimeKit.CreateImage("TopBar", card, null, red).rectTransform, true, TopBarHeight);

        var leftLine = UiRuntimeKit.CreateImage("LeftLine", card, null, amber).rectTransform;
        leftLine.anchorMin = new Vector2(0f, 0f);
        leftLine.anchorMax = new Vector2(0f, 1f);
        leftLine.pivot = new Vector2(0f, 0.5f);
        leftLine.anchoredPosition = Vector2.zero;
        leftLine.sizeDelta = new Vector2(2f, 0f);

        var nameBand = UiRuntimeKit.CreateImage("NameBand", card, null, UiRuntimeKit.WithAlpha(dark, 0.94f));
        SetBand(nameBand.rectTransform, false, NameBandHeight);

        nameText = CreateText("Name", nameBand.rectTransform, NameFontSize, TextAlignmentOptions.Center, amber);
        nameText.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(nameText.rectTransform, 0f);

        var tag = UiRuntimeKit.CreateImage("CommsTag", card, null, UiRuntimeKit.WithAlpha(dark, 0.9f));
        // The comms tag hangs 8 right of and 14 below the card's top-left corner, and Present
        // shows or hides it for each line.
        SetCorner(tag.rectTransform, new Vector2(0f, 1f), new Vector2(8f, -14f), new Vector2(118f, 30f));

        var tagText = CreateText("Text", tag.rectTransform, TagFontSize, TextAlignmentOptions.Center, amber);
        tagText.text = "COMMS //";
        UiRuntimeKit.Stretch(tagText.rectTransform, 0f);

        commsTag = tag.gameObject;
    }

    void BuildPanel(Color panel, Color amber, Color red, Color textColor)
    {
        var panelImage = UiRuntimeKit.CreateImage("Panel", root, null, UiRuntimeKit.WithAlpha(panel, 0.94f));
        panelRect = panelImage.rectTransform;
        // The panel is shifted left by the card width plus the gap (236), so it sits left of the
        // card and shares its bottom edge.
        SetCorner(panelRect, new Vector2(1f, 0f), new Vector2(-(CardWidth + PanelGap), 0f), new Vector2(PanelWidth, CardHeight));

        var accent = UiRuntimeKit.CreateImage("Accent", panelRect, null, red).rectTransform;
        accent.anchorMin = new Vector2(0f, 0f);
        accent.anchorMax = new Vector2(0f, 1f);
        accent.pivot = new Vector2(0f, 0.5f);
        accent.anchoredPosition = Vector2.zero;
        accent.sizeDelta = new Vector2(4f, 0f);

        var tagText = CreateText("Tag", panelRect, TagFontSize, TextAlignmentOptions.TopLeft, red);
        tagText.text = "LINE BREACH //";
        tagText.fontStyle = FontStyles.Bold;

        var tagRect = tagText.rectTransform;
        tagRect.anchorMin = new Vector2(0f, 1f);
        tagRect.anchorMax = new Vector2(1f, 1f);
        tagRect.pivot = new Vector2(0f, 1f);
        // The tag row spans the panel's width inside the padding, 30 high, just under the top
        // padding.
        tagRect.offsetMin = new Vector2(PanelPadding, -(PanelPadding + PanelTagHeight));
        tagRect.offsetMax = new Vector2(-PanelPadding, -PanelPadding);

        bodyText = CreateText("Body", panelRect, BodyFontSize, TextAlignmentOptions.TopLeft, textColor);
        bodyText.textWrappingMode = TextWrappingModes.Normal;

        var bodyRect = bodyText.rectTransform;
        UiRuntimeKit.Stretch(bodyRect, 0f);
        bodyRect.offsetMin = new Vector2(PanelPadding, PanelPadding);
        // The body fills the area below the tag row, and its width matches the one SetBody
        // measures with.
        bodyRect.offsetMax = new Vector2(-PanelPadding, -(PanelPadding + PanelTagHeight));
    }

    TextMeshProUGUI CreateText(string name, Transform parent, float size, TextAlignmentOptions alignment, Color color)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);

        var text = obj.GetComponent<TextMeshProUGUI>();

        // Without a theme font, the TextMeshPro default font is kept.
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.alignment = alignment;
        text.color = color;
        text.raycastTarget = false;

        return text;
    }

    static void SetCorner(RectTransform rect, Vector2 corner, Vector2 position, Vector2 size)
    {
        // Putting the anchors and pivot on the same corner makes position an offset from that
        // corner of the parent, and size an absolute size.
        rect.anchorMin = corner;
        rect.anchorMax = corner;
        rect.pivot = corner;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    static void SetBand(RectTransform rect, bool isTop, float height)
    {
        // The band stretches across the full width at the top or bottom edge, with a fixed height.
        rect.anchorMin = new Vector2(0f, isTop ? 1f : 0f);
        rect.anchorMax = new Vector2(1f, isTop ? 1f : 0f);
        rect.pivot = new Vector2(0.5f, isTop ? 1f : 0f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(0f, height);
    }
}
