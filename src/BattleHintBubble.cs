/*
 * Builds and drives a screen-space speech bubble for battle, with a portrait on the left and a
 * panel holding name, tag, body, footer and timer line, all created in code by Create and Build.
 * ShowLine stores the speaker, key, page and style, then colours and renders the line. Update then
 * fades the group in, reveals the body a few characters at a time, runs EVE glitches and polls
 * Enter. A press first completes a running reveal, and only a later press raises AdvancePressed.
 * Language changes re-render the stored line.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// 戦いの中で出す、話す子の会話(吹き出し)。
/// 左に顔、右に名前・見出し・本文の吹き出しを出す。
/// タップ・Enter・テンキーの Enter を押して送る。時間で自動では進まない。
/// </summary>
public class BattleHintBubble : MonoBehaviour, IPointerClickHandler
{
    // 表示の大きさ
    private const float PortraitSize = 92f;
    /// <summary>
    /// Horizontal gap between portrait and panel. The tail sits at this offset, and the root width
    /// is PortraitSize + TailGap + bubbleWidth.
    /// </summary>
    private const float TailGap = 18f;
    private const float TailSize = 20f;
    private const float DefaultBubbleWidth = 540f;
    private const float NameWidth = 260f;
    private const float TagWidth = 220f;
    private const float BubbleMinHeight = 92f;
    private const float Padding = 14f;
    private const float NameSize = 20f;
    private const float BodySize = 22f;
    /// <summary>
    /// Distance from the panel top down to the body, leaving room for the name and tag row.
    /// </summary>
    private const float BodyTop = 42f;
    private const float FooterHeight = 22f;
    /// <summary>
    /// Cap on body height. Beyond it, FitToText turns on TMP auto-sizing between BodyMinSize and
    /// BodySize instead of growing the panel.
    /// </summary>
    private const float MaxBodyHeight = 180f;
    private const float BodyMinSize = 17f;
    private const float TimerHeight = 3f;

    // 箱は半透明
    private const float BoxAlpha = 0.94f;

    private UiTheme theme;
    private TMP_FontAsset font;
    private Canvas canvas;
    private CanvasGroup group;
    private RectTransform root;
    private RectTransform bubbleRect;
    private Image portraitImage;
    private TMP_Text portraitPlaceholder;
    private TMP_Text nameText;
    private TMP_Text tagText;
    private TMP_Text bodyText;
    private TMP_Text footerText;
    private RectTransform timerFill;
    private Image portraitFrame;
    private Image cornerImage;
    private Image timerTrackImage;
    private Image timerFillImage;
    /// <summary>
    /// Theme accent captured in Build. Ally and comms lines use it; EVE and boss lines replace it
    /// in ApplyStyleColors.
    /// </summary>
    private Color accentColor;
    private float bubbleWidth = DefaultBubbleWidth;
    /// <summary>
    /// Characters revealed per second. Zero or less shows the whole body at once in ShowLine.
    /// </summary>
    private float charactersPerSecond;
    private float fadeSeconds;
    /// <summary>
    /// Fractional count of revealed characters, floored when applied to maxVisibleCharacters.
    /// </summary>
    private float revealed;
    private bool isRevealing;
    private bool isShown;
    /// <summary>
    /// Fade level kept apart from group.alpha, because a glitch dims group.alpha for a moment and
    /// StopGlitch restores it from this value.
    /// </summary>
    private float alpha;

    // 表示中の行の中身(言語を変えたとき、組み直せるように受け取っておく)
    private UnitData shownSpeaker;
    /// <summary>
    /// Stored so HandleLanguageChanged can run Render again with the new language.
    /// </summary>
    private string shownTextKey;
    private int shownPage;
    private int shownPageCount;
    /// <summary>
    /// Default alpha for the corner decoration. Build replaces it with the Corners image's own
    /// alpha when that image exists, so recolouring keeps its transparency.
    /// </summary>
    private float cornerAlpha = 0.6f;
    /// <summary>
    /// Unglitched body text. Glitch frames are built from it, and StopGlitch writes it back.
    /// </summary>
    private string cleanBody = string.Empty;
    private BattleBubbleStyle shownStyle;

    // EVE の出力崩れ(本文だけを一瞬だけ壊す)
    private const string GlitchSymbols = "#%&$@*/<>?!=+";
    private const float GlitchJitter = 4f;
    /// <summary>
    /// Position given by layout. Glitch jitter is applied around it, and StopGlitch returns to it.
    /// </summary>
    private Vector2 rootBasePosition;
    /// <summary>
    /// Counts down in unscaled seconds to the next switch between glitching and normal.
    /// </summary>
    private float glitchTimer;
    private bool isGlitching;

    /// <summary>送る(Enter を押した、またはタップした)時</summary>
    public event Action AdvancePressed;

    public bool IsShown => isShown;

    /// <summary>
    /// 吹き出しの画面を作る。始めは見えない状態にする。
    /// 大きさ・位置は、出す場所を決めるたびに SetLayout で受け取る。
    /// </summary>
    public static BattleHintBubble Create(UiTheme theme, BattleHintData data)
    {
        var obj = new GameObject("BattleHintBubble");
        var hint = obj.AddComponent<BattleHintBubble>();
        hint.theme = theme;
        // Without data, reveal speed and fade length fall back to 45 characters per second and 0.2
        // s. Both must be set before Build. The root then stays hidden and fully transparent until
        // ShowLine.
        hint.charactersPerSecond = data != null ? data.CharactersPerSecond : 45f;
        hint.fadeSeconds = data != null ? data.FadeSeconds : 0.2f;
        hint.Build(data);
        hint.group.alpha = 0f;
        hint.root.gameObject.SetActive(false);
        return hint;
    }

    private void OnEnable()
    {
        // The handler is removed in OnDisable, so the static event does not keep calling a
        // disabled bubble.
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    /// <summary>話す人と、文字の表のキーを渡して、開いて出す(文字を流して見せる)</summary>
    public void ShowLine(UnitData speaker, string textKey, int page, int pageCount, BattleBubbleStyle style = BattleBubbleStyle.Comms)
    {
        shownSpeaker = speaker;
        shownTextKey = textKey;
        shownPage = page;
        shownPageCount = pageCount;
        shownStyle = style;
        ApplyStyleColors();
        // Render sets the new body text and resizes the panel, so the reveal counters below start
        // on that text.
        Render();
        revealed = 0f;
        // With a speed of zero the line appears complete at once. Otherwise the body starts with
        // no visible characters and Update reveals it.
        isRevealing = charactersPerSecond > 0f;
        bodyText.maxVisibleCharacters = isRevealing ? 0 : int.MaxValue;
        // Each new line resets the timer line to full. Callers shrink it through SetTimerRatio.
        SetTimerRatio(1f);
        isShown = true;
        // Alpha is not reset here, so a line shown during a fade-out fades back in from its
        // current level.
        root.gameObject.SetActive(true);
    }

    /// <summary>吹き出しの位置・横幅・描画順を置く</summary>
    public void SetLayout(Vector2 anchor, Vector2 position, float width, int sortingOrder)
    {
        root.anchorMin = anchor;
        root.anchorMax = anchor;
        root.pivot = anchor;
        root.anchoredPosition = position;
        rootBasePosition = position;   // 出力崩れで揺らした後に戻す位置
        bubbleWidth = width;
        canvas.sortingOrder = sortingOrder;
        // A hidden bubble is not resized here; the next Render fits it to the new width.
        if (isShown)
        {
            FitToText();
        }
    }

    /// <summary>消し始める(フェードアウトは Update で進める)</summary>
    public void Hide()
    {
        // Alpha and the active root are left unchanged, so Update fades to zero and then
        // deactivates the root.
        isShown = false;
        isRevealing = false;
        StopGlitch();   // 崩れた一瞬の字のままで終わらせない
    }

    /// <summary>フェードを待たず、いま消える</summary>
    public void HideImmediately()
    {
        Hide();
        alpha = 0f;
        group.alpha = 0f;
        root.gameObject.SetActive(false);
    }

    /// <summary>残り時間を示す細い線(0〜1)</summary>
    public void SetTimerRatio(float ratio)
    {
        if (timerFill != null)
        {
            // Only the right anchor moves, so a ratio of 0.5 fills the left half of the track.
            // Values outside 0 to 1 are clamped.
            timerFill.anchorMax = new Vector2(Mathf.Clamp01(ratio), 1f);
        }
    }

    /// <summary>いま本文に出ている文字数(読む目安のカウント用)</summary>
    public int CharacterCount => bodyText != null && bodyText.text != null
        ? bodyText.text.Length
        : 0;

    private void Update()
    {
        // フェード
        float target = isShown ? 1f : 0f;
        if (!Mathf.Approximately(alpha, target))
        {
            // The step is a share of the 0 to 1 range in unscaled time, so fades run while the
            // game is paused. For example, fadeSeconds 0.2 and a 0.016 s frame move alpha by 0.08.
            // With fadeSeconds zero the fade completes in one frame.
            float step = fadeSeconds > 0f ? Time.unscaledDeltaTime / fadeSeconds : 1f;
            alpha = Mathf.MoveTowards(alpha, target, step);
            group.alpha = alpha;
            if (!isShown && alpha <= 0f)
            {
                root.gameObject.SetActive(false);
                return;   // 消え終わったら、送る操作も受けない
            }
        }

        // While hidden but still fading out, reveal, glitches and keys are all skipped.
        if (!isShown)
        {
            return;
        }

        // 文字を流す
        if (isRevealing)
        {
            revealed += charactersPerSecond * Time.unscaledDeltaTime;
            // characterCount comes from TMP's last layout. While it is zero the reveal never
            // finishes on its own, and only the visible limit grows; at 45 per second it reaches
            // 22 after 0.5 s.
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

        // EVE の出力崩れ
        if (shownStyle == BattleBubbleStyle.Eve)
        {
            UpdateGlitch();
        }

        // Enter / テンキーの Enter でも送る
        var keyboard = Keyboard.current;
        // Keys are polled every frame while shown, whatever the pointer or focus.
        if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
        {
            PressAdvance();
        }
    }

    // 本文を一瞬だけ崩す。値はすべて描画の見た目だけ。
    private void UpdateGlitch()
    {
        glitchTimer -= Time.unscaledDeltaTime;
        if (glitchTimer > 0f)
        {
            return;
        }

        // A glitch lasts 0.05 to 0.12 s. The pause before the next one is 0.1 to 0.35 s while text
        // is still revealing, and 0.4 to 1.2 s after.
        if (isGlitching)
        {
            StopGlitch();
            glitchTimer = isRevealing ? UnityEngine.Random.Range(0.1f, 0.35f) : UnityEngine.Random.Range(0.4f, 1.2f);
            return;
        }

        isGlitching = true;
        glitchTimer = UnityEngine.Random.Range(0.05f, 0.12f);
        var chars = cleanBody.ToCharArray();
        // Integer Random.Range excludes the upper bound, so 1 to 3 picks are made. Skipped or
        // repeated positions can mean fewer characters change.
        int corruptions = UnityEngine.Random.Range(1, 4);
        for (int i = 0; i < corruptions && chars.Length > 0; i++)
        {
            int index = UnityEngine.Random.Range(0, chars.Length);
            char original = chars[index];
            // Leaving surrogate halves alone keeps a replacement from breaking a pair.
            if (char.IsWhiteSpace(original) || char.IsSurrogate(original))
            {
                continue;
            }
            chars[index] = GlitchSymbols[UnityEngine.Random.Range(0, GlitchSymbols.Length)];
        }
        bodyText.text = new string(chars);
        // Jitter reaches up to 4 units horizontally and 2 vertically from the layout position.
        root.anchoredPosition = rootBasePosition + new Vector2(
            UnityEngine.Random.Range(-GlitchJitter, GlitchJitter),
            UnityEngine.Random.Range(-GlitchJitter * 0.5f, GlitchJitter * 0.5f));
        // Dims to 65 to 90 percent of the current fade level for the length of the glitch.
        group.alpha = alpha * UnityEngine.Random.Range(0.65f, 0.9f);
    }

    private void StopGlitch()
    {
        // With no glitch running nothing changes, so Hide and Render can call this without
        // resetting position or alpha.
        if (!isGlitching)
        {
            return;
        }

        isGlitching = false;
        bodyText.text = cleanBody;
        root.anchoredPosition = rootBasePosition;
        group.alpha = alpha;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // 左クリック・タップで送る
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        PressAdvance();
    }

    /// <summary>送る操作。文字が流れている途中なら、先に全部出す。</summary>
    private void PressAdvance()
    {
        if (!isShown)
        {
            return;
        }

        if (isRevealing)
        {
            // 流れている途中は、その場で全部出す
            FinishReveal();
            return;
        }

        // Raised only once the text is fully shown, so a single press never both completes the
        // reveal and moves on.
        AdvancePressed?.Invoke();
    }

    private void FinishReveal()
    {
        isRevealing = false;
        // int.MaxValue removes the limit completely instead of matching the current character
        // count.
        bodyText.maxVisibleCharacters = int.MaxValue;
    }

    private void HandleLanguageChanged()
    {
        if (isShown)
        {
            // The reveal count is kept, so a half-revealed line carries on in the new language
            // from the same count. A hidden bubble picks up the language on its next ShowLine.
            Render();
        }
    }

    private void Render()
    {
        // EVE uses fixed name and tag keys and ignores the speaker. Boss lines use the speaker's
        // display name, and every other style uses the character name.
        switch (shownStyle)
        {
            case BattleBubbleStyle.Eve:
                nameText.text = Loc.Get("char.eve");
                tagText.text = Loc.Get("sub.intrusion");
                break;
            case BattleBubbleStyle.EnemyBoss:
                nameText.text = Loc.GetDisplayName(shownSpeaker);
                tagText.text = Loc.Get("sub.intercept");
                break;
            default:
                nameText.text = Loc.GetCharacterName(shownSpeaker);
                tagText.text = Loc.Get("sub.comms");
                break;
        }
        bodyText.text = shownStyle == BattleBubbleStyle.Comms
            ? Loc.Get(shownTextKey)                         // ガイドの通信は UI の表、出来事のセリフは Story の表
            : Loc.GetStory(shownTextKey);
        // Stored before StopGlitch, so stopping a running glitch writes back the new text, not the
        // old.
        cleanBody = bodyText.text;
        StopGlitch();

        string nextText = Loc.Get("battle_hint.next");
        // Page 2 of 3 gives "2/3", three spaces, then the next label. A single page shows the
        // label alone.
        footerText.text = shownPageCount > 1
            ? $"{shownPage}/{shownPageCount}   {nextText}"
            : nextText;

        // EVE never shows a portrait. Without a sprite, the placeholder shows the first character
        // of the name, or nothing if the name is empty.
        var sprite = shownSpeaker != null && shownStyle != BattleBubbleStyle.Eve ? shownSpeaker.Portrait : null;
        portraitImage.sprite = sprite;
        portraitImage.enabled = sprite != null;
        portraitPlaceholder.text = sprite == null && nameText.text.Length > 0
            ? nameText.text.Substring(0, 1)
            : string.Empty;

        FitToText();
    }

    /// <summary>本文の量で、吹き出しの高さを合わせる</summary>
    private void FitToText()
    {
        var bodyRect = bodyText.rectTransform;
        // The default width of 540 leaves 512 for text after 14 of padding on each side.
        float textWidth = bubbleWidth - Padding * 2f;
        bodyText.enableAutoSizing = false;
        bodyText.fontSize = BodySize;
        // Measured at full BodySize with auto-sizing off, plus 4 units of slack, so auto-sizing
        // left over from an earlier long line does not shrink the measurement.
        float needed = Mathf.Ceil(bodyText.GetPreferredValues(bodyText.text, textWidth, Mathf.Infinity).y) + 4f;
        // Longer text is held to 180 high, and TMP shrinks the font, but not below 17, to fit it.
        if (needed > MaxBodyHeight)
        {
            needed = MaxBodyHeight;
            bodyText.enableAutoSizing = true;
            bodyText.fontSizeMin = BodyMinSize;
            bodyText.fontSizeMax = BodySize;
        }
        bodyRect.sizeDelta = new Vector2(textWidth, needed);
        footerText.rectTransform.sizeDelta = new Vector2(textWidth, footerText.rectTransform.sizeDelta.y);

        // A 60-unit body gives 42 + 60 + 22 + 3 + 4 = 131. A short body never makes the panel
        // lower than 92.
        float height = Mathf.Max(BubbleMinHeight, BodyTop + needed + FooterHeight + TimerHeight + 4f);
        bubbleRect.sizeDelta = new Vector2(bubbleWidth, height);
        // The root also spans the portrait and gap, so its anchor places the whole group.
        root.sizeDelta = new Vector2(PortraitSize + TailGap + bubbleWidth, height);
    }

    /// <summary>話す人の種類で、色の役目を変える(EVE/敵/味方。名前・見出し・顔枠・角飾り・残り時間の線に使う)</summary>
    private void ApplyStyleColors()
    {
        // Ally and comms fall through to the default arm and keep the theme accent.
        Color accent = shownStyle switch
        {
            BattleBubbleStyle.Eve => Themed(t => t.DangerColor, new Color(0.9f, 0.22f, 0.2f, 1f)),
            BattleBubbleStyle.EnemyBoss => Themed(t => t.ActionColor, new Color(1f, 0.24f, 0.55f, 1f)),
            _ => accentColor,
        };
        nameText.color = accent;
        tagText.color = accent;
        // The placeholder letter takes the accent only for EVE; otherwise it stays in the text
        // colour.
        portraitPlaceholder.color = shownStyle == BattleBubbleStyle.Eve
            ? accent
            : Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f));
        if (portraitFrame != null)
        {
            portraitFrame.color = accent;
        }
        if (cornerImage != null)
        {
            cornerImage.color = UiRuntimeKit.WithAlpha(accent, cornerAlpha);
        }
        // Track at 18 percent and fill at 85 percent of the accent alpha, the same ratios Build
        // uses.
        timerTrackImage.color = UiRuntimeKit.WithAlpha(accent, 0.18f);
        timerFillImage.color = UiRuntimeKit.WithAlpha(accent, 0.85f);
    }

    private Color Themed(Func<UiTheme, Color> pick, Color fallback)
    {
        // The hard-coded fallback colours apply whenever Create received no theme.
        return theme != null ? pick(theme) : fallback;
    }

    private void Build(BattleHintData data)
    {
        // Without a theme font, the font of any TMP text in the scene is reused, inactive ones
        // included. If there is none, CreateText leaves TMP's default font.
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            var anyText = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (anyText != null)
            {
                font = anyText.font;
            }
        }

        var canvasObj = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObj.transform.SetParent(transform, false);
        canvas = canvasObj.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Without data, the sorting order is 150 until SetLayout sets another.
        canvas.sortingOrder = data != null ? data.NormalSortingOrder : 150;
        UiRuntimeKit.SetupScaler(canvasObj.GetComponent<CanvasScaler>());

        var textColor = Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f));
        accentColor = Themed(t => t.AccentColor, new Color(0.94f, 0.64f, 0.23f, 1f));
        var panelColor = Themed(t => UiRuntimeKit.WithAlpha(t.InstrumentPanelColor, BoxAlpha), new Color(0.075f, 0.082f, 0.095f, BoxAlpha));

        var rootObj = new GameObject("Root", typeof(RectTransform), typeof(CanvasGroup));
        rootObj.transform.SetParent(canvasObj.transform, false);
        root = (RectTransform)rootObj.transform;
        // Anchor, pivot and position share one point, so the bubble grows away from its anchored
        // corner. Without data that is the bottom-left corner at (20, 256).
        var anchor = data != null ? data.Anchor : Vector2.zero;
        root.anchorMin = anchor;
        root.anchorMax = anchor;
        root.pivot = anchor;
        root.anchoredPosition = data != null ? data.Position : new Vector2(20f, 256f);
        rootBasePosition = root.anchoredPosition;
        bubbleWidth = data != null ? data.BubbleWidth : DefaultBubbleWidth;
        root.sizeDelta = new Vector2(PortraitSize + TailGap + bubbleWidth, BubbleMinHeight);
        group = rootObj.GetComponent<CanvasGroup>();
        // interactable only affects selectable controls under the group; raycast blocking is left
        // unchanged.
        group.interactable = false;

        // --- 左の顔 ---
        var back = UiRuntimeKit.CreateImage("PortraitBack", root, null, Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 1f)), true);
        SetCorner(back.rectTransform, new Vector2(0f, 1f), Vector2.zero, new Vector2(PortraitSize, PortraitSize));
        // The frame exists only when the theme has a frame sprite, which is why ApplyStyleColors
        // checks it for null.
        if (theme != null && theme.ButtonFrameSprite != null)
        {
            portraitFrame = UiRuntimeKit.CreateImage("Frame", back.transform, theme.ButtonFrameSprite, accentColor, false);
            UiRuntimeKit.Stretch(portraitFrame.rectTransform, 0f);
        }
        portraitImage = UiRuntimeKit.CreateImage("Portrait", back.transform, null, Color.white, false);
        portraitImage.preserveAspect = true;
        UiRuntimeKit.Stretch(portraitImage.rectTransform, -4f);
        portraitPlaceholder = CreateText("Placeholder", back.transform, 60f, textColor, TextAlignmentOptions.Center);
        UiRuntimeKit.Stretch(portraitPlaceholder.rectTransform, 0f);

        // --- しっぽ ---
        var tail = UiRuntimeKit.CreateImage("Tail", root, null, panelColor, false);
        // The square is centred on the panel's left edge half a portrait down and turned 45
        // degrees. The panel is created after it and drawn on top, so only half of the diamond
        // shows, pointing at the portrait.
        SetCorner(tail.rectTransform, new Vector2(0f, 1f), new Vector2(PortraitSize + TailGap, -PortraitSize / 2f), new Vector2(TailSize, TailSize));
        tail.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        tail.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);

        // --- 箱 ---
        var panel = UiRuntimeKit.CreateImage("Bubble", root, null, panelColor, true);
        bubbleRect = panel.rectTransform;
        SetCorner(bubbleRect, new Vector2(0f, 1f), new Vector2(PortraitSize + TailGap, 0f), new Vector2(bubbleWidth, BubbleMinHeight));
        UiRuntimeKit.StyleInstrumentPanel(panel, theme, true, BoxAlpha);
        // Corners is looked up by name among the children StyleInstrumentPanel added. When found,
        // its alpha is kept so later recolouring leaves its transparency unchanged.
        var cornersObj = bubbleRect.Find("Corners");
        if (cornersObj != null && cornersObj.TryGetComponent(out cornerImage))
        {
            cornerAlpha = cornerImage.color.a;
        }

        float textWidth = bubbleWidth - Padding * 2f;

        // 話す人の名前
        nameText = CreateText("Name", bubbleRect, NameSize, accentColor, TextAlignmentOptions.Left);
        nameText.fontStyle = FontStyles.Bold;
        SetCorner(nameText.rectTransform, new Vector2(0f, 1f), new Vector2(Padding, -8f), new Vector2(NameWidth, 32f));

        // 種類の見出し(EVE か敵か味方か)
        tagText = CreateText("Tag", bubbleRect, 16f, Color.white, TextAlignmentOptions.Right);
        UiRuntimeKit.StyleSubLabel(tagText, theme, 28f);
        UiRuntimeKit.StyleInstrumentTag(tagText, theme);
        tagText.alignment = TextAlignmentOptions.Right; // 右寄せに戻す
        SetCorner(tagText.rectTransform, new Vector2(1f, 1f), new Vector2(-14f, -12f), new Vector2(TagWidth, 22f));

        // 本文
        bodyText = CreateText("Body", bubbleRect, BodySize, textColor, TextAlignmentOptions.TopLeft);
        bodyText.textWrappingMode = TextWrappingModes.Normal;
        bodyText.lineSpacing = -8f;
        SetCorner(bodyText.rectTransform, new Vector2(0f, 1f), new Vector2(Padding, -BodyTop), new Vector2(textWidth, 60f));

        // 送る操作の案内と、残り時間の線
        footerText = CreateText("Footer", bubbleRect, BodyMinSize, Themed(t => t.SubTextColor, new Color(0.6f, 0.62f, 0.66f, 1f)), TextAlignmentOptions.BottomRight);
        footerText.textWrappingMode = TextWrappingModes.NoWrap;
        // Anchored bottom-right, 9 units above the panel bottom, which leaves the bottom strip for
        // the timer line.
        SetCorner(footerText.rectTransform, new Vector2(1f, 0f), new Vector2(-Padding, 9f), new Vector2(textWidth, FooterHeight));

        var timerTrack = UiRuntimeKit.CreateImage("TimerTrack", bubbleRect, null, UiRuntimeKit.WithAlpha(accentColor, 0.18f), false);
        timerTrack.rectTransform.anchorMin = new Vector2(0f, 0f);
        timerTrack.rectTransform.anchorMax = new Vector2(1f, 0f);
        timerTrack.rectTransform.pivot = new Vector2(0.5f, 0f);
        timerTrack.rectTransform.anchoredPosition = Vector2.zero;
        // Spans the full bottom edge at a fixed 3-unit height. The fill covers the whole track
        // until SetTimerRatio moves its right anchor.
        timerTrack.rectTransform.sizeDelta = new Vector2(0f, TimerHeight);
        var timerFillImageObj = UiRuntimeKit.CreateImage("Fill", timerTrack.transform, null, UiRuntimeKit.WithAlpha(accentColor, 0.85f), false);
        timerTrackImage = timerTrack;
        timerFillImage = timerFillImageObj;
        timerFill = timerFillImageObj.rectTransform;
        timerFill.anchorMin = Vector2.zero;
        timerFill.anchorMax = Vector2.one;
        timerFill.offsetMin = Vector2.zero;
        timerFill.offsetMax = Vector2.zero;
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);
        var text = obj.GetComponent<TextMeshProUGUI>();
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
    /// Anchors and pivot share one point, so position is that corner's offset from the matching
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
