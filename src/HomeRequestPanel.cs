/*
 * Builds one speech box on its own overlay canvas and reuses it for two modes: a request with go
 * and later buttons, and a thanks message that hides itself after a hold time. ShowRequest and
 * ShowThanks set the mode fields and pass to Open, which lays out the box through Render and
 * restarts the animation state. Update then runs on unscaled time each frame. It drives the frame
 * pulse, a fade-out or pop-in, the typewriter reveal of the body, and the thanks countdown. The
 * body comes from a delegate, so Render can rebuild every string when the language changes. Button
 * presses clear both callbacks before invoking one, so a showing fires at most one callback.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 発令前の問いかけと、話し終えてからの礼を、同じ吹き出しで出す。Homeに置く。
///
/// 吹き出しは専用のキャンバスに載せ、ほかの画面の上に重ねて出す。
/// 色だけを、ピンクにして、点滅させて、見分ける。色と点滅の速さは ApplyRequestLook で変えられる。
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class HomeRequestPanel : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// Sort order of the overlay canvas, so it draws above overlay canvases with lower values.
    /// </summary>
    private const int SortingOrder = 380;

    private const float BoxWidth = 660f;
    private const float MinBoxHeight = 176f;
    private const float PortraitSize = 128f;
    private const float Padding = 20f;
    private const float NameSize = 26f;
    private const float BodySize = 25f;
    /// <summary>
    /// Distance from the box top to the top of the body text; Render also adds it into the box
    /// height.
    /// </summary>
    private const float BodyTop = 60f;
    private const float RowGap = 12f;
    private const float AffectionRowHeight = 32f;
    private const float RewardRowHeight = 30f;
    /// <summary>
    /// Lowest glow strength before the 0.7 scale in UpdatePulse, so the glow alpha swings between
    /// 0.21 and 0.7.
    /// </summary>
    private const float GlowMinAlpha = 0.3f;
    private const float BoxAlpha = 0.94f;
    /// <summary>
    /// Length of the pop-in in seconds; Open resets popTime to zero so the pop plays again.
    /// </summary>
    private const float PopTime = 0.18f;
    private const float FadeOutTime = 0.15f;

    /// <summary>
    /// Open pins the request by its top-right corner and the thanks by its top-center, so these
    /// offsets are measured from those points of the canvas.
    /// </summary>
    private static readonly Vector2 RequestPosition = new Vector2(-24f, -596f);
    private static readonly Vector2 ThanksPosition = new Vector2(0f, -112f);
    private static readonly Vector2 GoButtonSize = new Vector2(280f, 54f);
    private static readonly Vector2 LaterButtonSize = new Vector2(150f, 48f);
    private static readonly Vector2 RibbonSize = new Vector2(170f, 38f);

    private UiTheme theme;
    private TMP_FontAsset font;

    private RectTransform boxRect;
    private CanvasGroup group;
    private Image portraitImage;
    private TMP_Text portraitPlaceholder;
    private TMP_Text nameText;
    private TMP_Text tagText;
    private TMP_Text rewardText;
    private Image ribbonImage;
    private Image accentBar;
    private Image cornerImage;
    private Image edgeFrame;
    private Image glowFrame;
    private TMP_Text bodyText;
    private TMP_Text affectionText;
    private Button goButton;
    private Button laterButton;
    private TMP_Text goLabel;
    private TMP_Text laterLabel;

    /// <summary>
    /// State of the current showing, written by ShowRequest or ShowThanks and read again by Render
    /// on every language change.
    /// </summary>
    private UnitData shownSpeaker;
    /// <summary>
    /// Called on each Render, so the body follows a language change instead of staying a fixed
    /// string.
    /// </summary>
    private System.Func<string> bodySource;
    private string tagKey;
    private int affectionGain;
    private int rewardAffection;
    private bool isThanks;
    private System.Action onGo;
    private System.Action onLater;

    /// <summary>
    /// Characters revealed per second; zero or less shows the whole body at once.
    /// </summary>
    private float charactersPerSecond;
    /// <summary>
    /// Fractional count of characters shown so far; it is floored before being applied.
    /// </summary>
    private float revealed;
    private bool isRevealing;
    /// <summary>
    /// Seconds the thanks stays up, counted down only after the body is fully revealed.
    /// </summary>
    private float holdLeft;
    private float popTime;
    /// <summary>
    /// Seconds left in the fade-out; -1 means no fade is running, and Hide checks this so it does
    /// not restart one.
    /// </summary>
    private float fadeLeft = -1f;

    /// <summary>
    /// Tints the ribbon, accent bar, name, affection and reward lines and the corners, and is the
    /// base color of the pulsing frames.
    /// </summary>
    private Color requestColor = new Color(1f, 0.48f, 0.7f, 1f);
    private float pulsePeriod = 1.6f;

    /// <summary>
    /// Stays true through the pop-in, the whole showing and the fade-out, until Update deactivates
    /// the box.
    /// </summary>
    public bool IsVisible => boxRect != null && boxRect.gameObject.activeSelf;
    /// <summary>
    /// Also true while hidden, because only Open sets isRevealing.
    /// </summary>
    public bool IsRevealed => !isRevealing;

    /// <summary>
    /// Builds the whole hierarchy at once and leaves the box inactive, so nothing shows and Update
    /// does nothing until a Show call.
    /// </summary>
    public static HomeRequestPanel Create(Transform parent, UiTheme theme, TMP_FontAsset font)
    {
        var host = new GameObject("HomeRequestPanel");
        host.transform.SetParent(parent, false);
        var panel = host.AddComponent<HomeRequestPanel>();
        panel.theme = theme;
        panel.font = font;
        panel.Build();
        panel.boxRect.gameObject.SetActive(false);
        return panel;
    }

    private void OnEnable()
    {
        // Subscribed only while enabled, so a disabled panel does not re-render on a language
        // change.
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    public void ApplyRequestLook(Color color, float period)
    {
        requestColor = color;
        // Keeps the period at 0.2 seconds or more, so UpdatePulse never divides by zero; a period
        // of 0 becomes 0.2, five pulses a second.
        pulsePeriod = Mathf.Max(0.2f, period);
        Recolor();
    }

    /// <summary>
    /// 発令前の問いかけを出す。
    /// reward は承ったときに戻る親密度の足し。0 なら載せない。
    /// </summary>
    public void ShowRequest(UnitData speaker, bool proposal, System.Func<string> body, float speed,
        System.Action go, System.Action later, int reward = 0)
    {
        isThanks = false;
        // Only the ribbon's tag key differs between a proposal and a request.
        tagKey = proposal ? "home_request.tag_proposal" : "home_request.tag_request";
        // The affection line belongs to thanks only, so it is zeroed to keep it hidden.
        affectionGain = 0;
        rewardAffection = reward;
        onGo = go;
        onLater = later;
        Open(speaker, body, speed, new Vector2(1f, 1f), RequestPosition);
    }

    /// <summary>話し終えたあとに呼びかける礼。一定の間で消す。</summary>
    public void ShowThanks(UnitData speaker, System.Func<string> body, int gain, float speed, float hold)
    {
        isThanks = true;
        tagKey = "home_request.tag_thanks";
        affectionGain = gain;
        rewardAffection = 0;
        // Drops any callbacks left from an earlier request.
        onGo = null;
        onLater = null;
        // The countdown begins only once the reveal finishes; see Update.
        holdLeft = hold;
        Open(speaker, body, speed, new Vector2(0.5f, 1f), ThanksPosition);
    }

    /// <summary>消す。短くフェードしてから隠す。</summary>
    public void Hide()
    {
        // Callbacks are dropped even when the box is already hidden or fading.
        onGo = null;
        onLater = null;
        // Skips when hidden or already fading, so repeated calls do not restart the fade. Input is
        // blocked at once, even though the box stays on screen until the fade ends.
        if (IsVisible && fadeLeft < 0f)
        {
            fadeLeft = FadeOutTime;
            group.interactable = false;
            group.blocksRaycasts = false;
        }
    }

    private void Open(UnitData speaker, System.Func<string> body, float speed, Vector2 anchor, Vector2 position)
    {
        shownSpeaker = speaker;
        bodySource = body;
        charactersPerSecond = speed;

        // Buttons appear only for requests; the affection and reward lines appear only when their
        // amounts are positive.
        goButton.gameObject.SetActive(!isThanks);
        laterButton.gameObject.SetActive(!isThanks);
        affectionText.gameObject.SetActive(isThanks && affectionGain > 0);
        rewardText.gameObject.SetActive(!isThanks && rewardAffection > 0);

        // Both anchor ends and the pivot share one point, so the position is measured from that
        // same point of the canvas.
        boxRect.anchorMin = anchor;
        boxRect.anchorMax = anchor;
        boxRect.pivot = anchor;
        boxRect.anchoredPosition = position;

        // Sets all text and sizes the body and box before the box becomes active.
        Render();

        revealed = 0f;
        // With a positive speed the body starts with no visible characters; otherwise it is shown
        // in full and no reveal runs.
        isRevealing = charactersPerSecond > 0f;
        bodyText.maxVisibleCharacters = isRevealing ? 0 : int.MaxValue;
        popTime = 0f;
        // Cancels a fade still running from an earlier Hide, so reopening during the fade shows
        // the box instead of hiding it.
        fadeLeft = -1f;
        // Alpha starts at 0, and the pop-in in Update raises it to 1.
        group.alpha = 0f;
        group.interactable = true;
        group.blocksRaycasts = true;
        boxRect.gameObject.SetActive(true);
    }

    private void Update()
    {
        if (!IsVisible)
        {
            return;
        }

        // Unscaled time keeps the pop, reveal, fade and hold running while Time.timeScale is zero.
        float deltaTime = Time.unscaledDeltaTime;
        UpdatePulse();

        // A running fade takes the whole frame, so there is no pop, reveal or countdown while
        // fading.
        if (fadeLeft >= 0f)
        {
            fadeLeft -= deltaTime;
            // Alpha falls linearly; with 0.05 s gone, alpha is 0.10 / 0.15 ≈ 0.67.
            group.alpha = Mathf.Clamp01(fadeLeft / FadeOutTime);
            if (fadeLeft <= 0f)
            {
                fadeLeft = -1f;
                boxRect.gameObject.SetActive(false);
            }
            return;
        }

        // Ease-out 1-(1-t)^2: at half the pop time alpha is 0.75 and scale is lerp(0.92, 1, 0.75)
        // = 0.98.
        if (popTime < PopTime)
        {
            popTime += deltaTime;
            float linear = Mathf.Clamp01(popTime / PopTime);
            float eased = 1f - (1f - linear) * (1f - linear);
            group.alpha = eased;
            boxRect.localScale = Vector3.one * Mathf.Lerp(0.92f, 1f, eased);
        }

        // The pop and the reveal run in the same frames; the reveal returns early so the thanks
        // countdown waits for it.
        if (isRevealing)
        {
            revealed += charactersPerSecond * deltaTime;
            // The count comes from the last text layout; while it reads 0 the reveal keeps
            // counting but does not finish here.
            int totalCharacters = bodyText.textInfo != null ? bodyText.textInfo.characterCount : 0;
            // 40 characters at 20 per second finish after 2 seconds, when the whole body is shown
            // and isRevealing clears.
            if (totalCharacters > 0 && revealed >= totalCharacters)
            {
                FinishReveal();
                return;
            }
            bodyText.maxVisibleCharacters = Mathf.FloorToInt(revealed);
            return;
        }

        // Only thanks counts down; a request stays until a button press or Hide closes it.
        if (isThanks)
        {
            holdLeft -= deltaTime;
            if (holdLeft <= 0f)
            {
                Hide();
            }
        }
    }

    /// <summary>
    /// Clicks on the box bubble up to this handler, and a click during the reveal shows the rest of
    /// the body at once.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (isRevealing)
        {
            FinishReveal();
        }
    }

    private void FinishReveal()
    {
        isRevealing = false;
        bodyText.maxVisibleCharacters = int.MaxValue;
    }

    private void PressGo()
    {
        // The callback is read before Hide clears it and invoked last, so it can open a new
        // showing without Hide fading that out.
        var callback = onGo;
        // Clears the selection so the pressed button is not left selected.
        ClearSelection();
        Hide();
        callback?.Invoke();
    }

    private void PressLater()
    {
        // Same order as PressGo.
        var callback = onLater;
        ClearSelection();
        Hide();
        callback?.Invoke();
    }

    private static void ClearSelection()
    {
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    private void HandleLanguageChanged()
    {
        // Hidden panels skip this; Open renders fresh text on the next showing.
        if (IsVisible)
        {
            Render();
        }
    }

    /// <summary>
    /// Rebuilds every string from the stored state and the current language, then resizes the body
    /// and box to fit.
    /// </summary>
    private void Render()
    {
        nameText.text = shownSpeaker != null ? Loc.GetDisplayName(shownSpeaker) : string.Empty;
        tagText.text = Loc.Get(tagKey);
        bodyText.text = bodySource != null ? bodySource() : string.Empty;
        goLabel.text = Loc.Get("home_request.go");
        laterLabel.text = Loc.Get("home_request.later");
        affectionText.text = affectionGain > 0 ? Loc.Get("home_request.affection", affectionGain) : string.Empty;
        rewardText.text = rewardAffection > 0 ? Loc.Get("home_request.reward", rewardAffection) : string.Empty;

        var portrait = shownSpeaker != null ? shownSpeaker.Portrait : null;
        portraitImage.sprite = portrait;
        portraitImage.enabled = portrait != null;
        // Without a portrait, the placeholder shows the first character of the name; with an empty
        // name it stays empty.
        portraitPlaceholder.text = portrait == null && nameText.text.Length > 0
            ? nameText.text.Substring(0, 1)
            : string.Empty;

        var bodyRect = bodyText.rectTransform;
        float bodyWidth = bodyRect.sizeDelta.x;
        // Measures the preferred height at the fixed width with no height limit, then rounds up
        // and adds 4.
        float bodyHeight = Mathf.Ceil(bodyText.GetPreferredValues(bodyText.text, bodyWidth, float.PositiveInfinity).y) + 4f;
        bodyRect.sizeDelta = new Vector2(bodyWidth, bodyHeight);

        bool hasReward = !isThanks && rewardAffection > 0;
        // The reward line sits 2 below the body's bottom edge, so it moves with the body's height.
        rewardText.rectTransform.anchoredPosition = new Vector2(rewardText.rectTransform.anchoredPosition.x,
            -(BodyTop + bodyHeight + 2f));

        // The bottom row is the button height for requests, the affection row for thanks with a
        // gain, and nothing otherwise.
        float rowHeight = isThanks
            ? (affectionGain > 0 ? AffectionRowHeight : 0f)
            : GoButtonSize.y;
        // A request with a reward and a 70-high body gives 60 + 70 + 30 + (12 + 54) + 20 = 246,
        // above the 176 minimum.
        float height = BodyTop + bodyHeight
            + (hasReward ? RewardRowHeight : 0f)
            + (rowHeight > 0f ? RowGap + rowHeight : 0f)
            + Padding;
        boxRect.sizeDelta = new Vector2(BoxWidth, Mathf.Max(MinBoxHeight, height));
    }

    /// <summary>
    /// Skips until Build has made the ribbon; Build calls this at its end, so the stored color is
    /// still applied.
    /// </summary>
    private void Recolor()
    {
        if (ribbonImage == null)
        {
            return;
        }
        ribbonImage.color = requestColor;
        accentBar.color = requestColor;
        nameText.color = requestColor;
        affectionText.color = requestColor;
        rewardText.color = requestColor;
        // Corner and frame images are looked up by name in Build and may be absent, hence the null
        // checks.
        if (cornerImage != null)
        {
            cornerImage.color = requestColor;
        }
        UpdatePulse();
    }

    private void UpdatePulse()
    {
        // Maps the sine to 0..1 over one period: pulse is 1 at a quarter period and 0 at three
        // quarters.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / pulsePeriod);
        if (edgeFrame != null)
        {
            // Frame alpha swings between 0.6 and 1.
            edgeFrame.color = UiRuntimeKit.WithAlpha(requestColor, Mathf.Lerp(0.6f, 1f, pulse));
        }
        if (glowFrame != null)
        {
            glowFrame.color = UiRuntimeKit.WithAlpha(requestColor, Mathf.Lerp(GlowMinAlpha, 1f, pulse) * 0.7f);
        }
    }

    /// <summary>
    /// Uses theme colors when a theme exists and the given fallback otherwise, so the panel builds
    /// without a theme.
    /// </summary>
    private Color Themed(System.Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }

    private void Build()
    {
        // A font passed to Create wins; the theme's font fills in only when none was passed.
        if (font == null && theme != null)
        {
            font = theme.Font;
        }

        var canvasObj = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObj.transform.SetParent(transform, false);
        var canvas = canvasObj.GetComponent<Canvas>();
        // An overlay canvas of its own, ordered against other overlay canvases by SortingOrder.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObj.GetComponent<CanvasScaler>());

        var text = Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f));
        var accent = Themed(t => t.AccentColor, new Color(0.94f, 0.64f, 0.23f, 1f));

        var box = UiRuntimeKit.CreateImage("RequestBox", canvasObj.transform, null,
            Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha), new Color(0.075f, 0.082f, 0.095f, BoxAlpha)), true);
        boxRect = box.rectTransform;
        boxRect.sizeDelta = new Vector2(BoxWidth, MinBoxHeight);
        UiRuntimeKit.StyleInstrumentPanel(box, theme, true, BoxAlpha);
        // The CanvasGroup carries the pop and fade alpha and blocks input during the fade.
        group = box.gameObject.AddComponent<CanvasGroup>();

        TutorialAnchor.Mark(boxRect, TutorialHighlightTarget.HomeRequestWindow);

        // Looks for children named Corners and Frame under the box, so Recolor and UpdatePulse can
        // tint them when they exist.
        var corners = boxRect.Find("Corners");
        cornerImage = corners != null ? corners.GetComponent<Image>() : null;
        var frame = boxRect.Find("Frame");
        edgeFrame = frame != null ? frame.GetComponent<Image>() : null;

        // The glow exists only with a theme frame sprite; as first sibling it draws behind the
        // box's other children.
        if (theme != null && theme.FrameSprite != null)
        {
            glowFrame = UiRuntimeKit.CreateImage("RequestGlow", boxRect, theme.FrameSprite, requestColor, raycastTarget: false);
            UiRuntimeKit.Stretch(glowFrame.rectTransform, 5f);
            glowFrame.transform.SetAsFirstSibling();
        }

        accentBar = UiRuntimeKit.CreateImage("Accent", boxRect, null, accent, raycastTarget: false);
        accentBar.rectTransform.anchorMin = new Vector2(0f, 0f);
        accentBar.rectTransform.anchorMax = new Vector2(0f, 1f);
        accentBar.rectTransform.pivot = new Vector2(0f, 0.5f);
        accentBar.rectTransform.anchoredPosition = Vector2.zero;
        // Anchored to the left edge with zero height delta, the bar spans the box's full height at
        // 6 wide.
        accentBar.rectTransform.sizeDelta = new Vector2(6f, 0f);

        var portraitBack = UiRuntimeKit.CreateImage("PortraitBack", boxRect, null,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 1f)));
        SetCorner(portraitBack.rectTransform, new Vector2(0f, 1f), new Vector2(Padding, -Padding), new Vector2(PortraitSize, PortraitSize));
        if (theme != null && theme.ButtonFrameSprite != null)
        {
            var portraitEdge = UiRuntimeKit.CreateImage("Frame", portraitBack.transform, theme.ButtonFrameSprite, theme.EdgeColor);
            UiRuntimeKit.Stretch(portraitEdge.rectTransform, 0f);
        }
        portraitImage = UiRuntimeKit.CreateImage("Portrait", portraitBack.transform, null, Color.white);
        portraitImage.preserveAspect = true;
        UiRuntimeKit.Stretch(portraitImage.rectTransform, -4f);
        portraitPlaceholder = CreateText("Placeholder", portraitBack.transform, 70f, text, TextAlignmentOptions.Center);
        UiRuntimeKit.Stretch(portraitPlaceholder.rectTransform, 0f);

        // The text column starts right of the portrait at 20 + 128 + 20 = 168, leaving 660 - 168 -
        // 20 = 472 of width.
        float textLeft = Padding + PortraitSize + 20f;
        float textWidth = BoxWidth - textLeft - Padding;

        nameText = CreateText("Name", boxRect, NameSize, accent, TextAlignmentOptions.Left);
        nameText.fontStyle = FontStyles.Bold;
        // The name width leaves room for the ribbon and a gap: 472 - 170 - 12 = 290.
        SetCorner(nameText.rectTransform, new Vector2(0f, 1f), new Vector2(textLeft, -18f), new Vector2(textWidth - RibbonSize.x - RowGap, 36f));

        ribbonImage = UiRuntimeKit.CreateImage("RequestRibbon", boxRect, null, requestColor);
        SetCorner(ribbonImage.rectTransform, new Vector2(1f, 1f), new Vector2(-Padding, -18f), RibbonSize);
        tagText = CreateText("Tag", ribbonImage.transform, 22f, new Color(0.08f, 0.05f, 0.07f, 1f), TextAlignmentOptions.Center);
        tagText.fontStyle = FontStyles.Bold;
        tagText.textWrappingMode = TextWrappingModes.NoWrap;
        tagText.enableAutoSizing = true;
        tagText.fontSizeMin = 14f;
        tagText.fontSizeMax = 22f;
        UiRuntimeKit.Stretch(tagText.rectTransform, 0f);
        tagText.rectTransform.offsetMin = new Vector2(10f, 0f);
        tagText.rectTransform.offsetMax = new Vector2(-10f, 0f);

        bodyText = CreateText("Body", boxRect, BodySize, text, TextAlignmentOptions.TopLeft);
        bodyText.textWrappingMode = TextWrappingModes.Normal;
        bodyText.lineSpacing = -8f;
        // Starts BodyTop high; Render replaces the height with the measured body height.
        SetCorner(bodyText.rectTransform, new Vector2(0f, 1f), new Vector2(textLeft, -BodyTop), new Vector2(textWidth, BodyTop));

        rewardText = CreateText("Reward", boxRect, 21f, accent, TextAlignmentOptions.MidlineLeft);
        rewardText.fontStyle = FontStyles.Bold;
        // Render sets the vertical position again so the line sits below the body.
        SetCorner(rewardText.rectTransform, new Vector2(0f, 1f), new Vector2(textLeft, -BodyTop), new Vector2(textWidth, RewardRowHeight));

        goButton = CreateButton("GoButton", boxRect, GoButtonSize, 24f, out goLabel, true);
        SetCorner((RectTransform)goButton.transform, new Vector2(1f, 0f), new Vector2(-Padding, Padding), GoButtonSize);
        goButton.onClick.AddListener(PressGo);
        TutorialAnchor.Mark(goButton, TutorialHighlightTarget.HomeRequestGo);

        laterButton = CreateButton("LaterButton", boxRect, LaterButtonSize, 22f, out laterLabel, false);
        // Sits left of the go button with a RowGap between, raised by half the height difference
        // so both centre on one line: 20 + (54 - 48) / 2 = 23.
        SetCorner((RectTransform)laterButton.transform, new Vector2(1f, 0f),
            new Vector2(-Padding - GoButtonSize.x - RowGap, Padding + (GoButtonSize.y - LaterButtonSize.y) * 0.5f), LaterButtonSize);
        laterButton.onClick.AddListener(PressLater);

        affectionText = CreateText("Affection", boxRect, 22f, accent, TextAlignmentOptions.Right);
        affectionText.fontStyle = FontStyles.Bold;
        // Takes the same bottom-right spot as the go button, which is hidden during thanks.
        SetCorner(affectionText.rectTransform, new Vector2(1f, 0f), new Vector2(-Padding, Padding), new Vector2(textWidth, AffectionRowHeight));

        // Applies requestColor to the parts just built.
        Recolor();
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);
        var label = obj.GetComponent<TextMeshProUGUI>();
        if (font != null) label.font = font;
        label.fontSize = size;
        label.color = color;
        label.alignment = alignment;
        // Labels ignore raycasts, so clicks reach the buttons or the panel's click handler.
        label.raycastTarget = false;
        return label;
    }

    private Button CreateButton(string name, Transform parent, Vector2 size, float fontSize, out TMP_Text label, bool primary)
    {
        var image = UiRuntimeKit.CreateImage(name, parent, null,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)), true);
        image.rectTransform.sizeDelta = size;
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        label = CreateText("Label", image.transform, fontSize, Themed(t => t.TextColor, Color.white), TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        // Auto-sizing shrinks the label from fontSize down to 14 so it fits on one line.
        label.enableAutoSizing = true;
        label.fontSizeMin = 14f;
        label.fontSizeMax = fontSize;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);
        if (primary)
        {
            UiRuntimeKit.StylePrimaryButton(button, image, label, theme);
        }
        else
        {
            UiRuntimeKit.StyleSlantButton(button, image, theme);
        }
        // Adds a click sound component to the button.
        image.gameObject.AddComponent<UiClickSound>();
        return button;
    }

    /// <summary>
    /// Sets both anchors and the pivot to one corner, so position and size are measured from that
    /// corner of the parent.
    /// </summary>
    private static void SetCorner(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
