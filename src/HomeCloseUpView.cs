/*
 * Builds a full-screen overlay canvas at runtime. It shows a room texture under tint, vignette and
 * flicker layers, a subtitle revealed character by character, a two-button choice row, up to three
 * friend-choice buttons and a rising, fading text label. Create builds the hierarchy once through
 * Build and leaves it inactive. Show activates it and resets every element, and Hide turns it off
 * again. Callers animate it by calling the setters, such as SetAlpha, SetVisibleCharacters and the
 * shake methods. Choice callbacks are cleared before they run, and the heart label animates itself
 * in Update on unscaled time.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HomeCloseUpView : MonoBehaviour
{
    /// <summary>
    /// Canvas sorting order for this screen-space overlay; overlay canvases with a higher order
    /// draw on top of those with a lower one.
    /// </summary>
    private const int SortingOrder = 430;
    private const float SubtitleBottom = 110f;
    private const float SubtitleFontSize = 46f;
    private const float BandHeight = 300f;
    private const float BandAlpha = 0.5f;
    private const float ChoiceBottom = 340f;
    private const float ChoiceGap = 40f;
    /// <summary>
    /// While a shake offset is nonzero, the room image is scaled by 2.5% so it extends past the
    /// canvas edges as it moves.
    /// </summary>
    private const float ShakeScale = 1.025f;
    /// <summary>
    /// Sizes the friend button and label arrays; ShowFriendChoices ignores any texts beyond this
    /// count.
    /// </summary>
    private const int MaxFriendChoices = 3;
    private const float FriendChoiceWidth = 560f;
    private const float FriendChoiceFontSize = 30f;
    private const float HeartFontSize = 64f;
    private const float HeartPopTime = 0.18f;
    private const float HeartPopScale = 1.35f;
    /// <summary>
    /// Fraction of the heart's lifetime after which its alpha starts falling linearly to zero.
    /// </summary>
    private const float HeartFadeStart = 0.6f;

    private static readonly Vector2 SubtitleSize = new Vector2(1700f, 170f);
    private static readonly Vector2 ChoiceSize = new Vector2(380f, 84f);
    private static readonly Color FallbackText = new Color(0.95f, 0.93f, 0.93f, 1f);
    private static readonly Color FallbackPanelLight = new Color(0.13f, 0.14f, 0.16f, 0.96f);
    private static readonly Color FallbackPrimary = new Color(0.62f, 0.12f, 0.12f, 1f);

    private UiTheme theme;
    private TMP_FontAsset font;
    private GameObject root;
    private CanvasGroup group;
    private RawImage roomImage;
    private Image tint;
    private Image vignette;
    private Image flicker;
    private TMP_Text subtitle;
    private TMP_Text nextMark;

    private GameObject choices;
    private TMP_Text upgradeLabel;
    private TMP_Text laterLabel;
    private Action onUpgrade;
    private Action onLater;
    /// <summary>
    /// Filled in Build; slot i is the button whose click passes index i to the friend-choice
    /// callback.
    /// </summary>
    private readonly Button[] friendButtons = new Button[MaxFriendChoices];
    private readonly TMP_Text[] friendLabels = new TMP_Text[MaxFriendChoices];
    private GameObject friendChoices;
    private Action<int> onFriendChoice;

    private TMP_Text heart;
    /// <summary>
    /// A negative value means no heart is animating. Time.unscaledTime is never negative, so a real
    /// start time always passes the check in Update.
    /// </summary>
    private float heartStart = -1f;
    private float heartTime;
    private float heartMove;
    private Color heartColor;

    public static HomeCloseUpView Create(UiTheme theme, TMP_FontAsset font)
    {
        HomeCloseUpView view = new GameObject("HomeCloseUpView").AddComponent<HomeCloseUpView>();
        view.theme = theme;
        // If neither an explicit font nor a theme font exists, CreateText leaves TextMeshPro's
        // default font in place.
        view.font = font != null ? font : (theme != null ? theme.Font : null);
        view.Build();
        view.root.SetActive(false);
        return view;
    }

    public void Show(Texture roomTexture, Color tintColor, float vignetteAlpha)
    {
        root.SetActive(true);
        roomImage.texture = roomTexture;
        tint.color = tintColor;
        vignette.color = new Color(0f, 0f, 0f, vignetteAlpha);
        // Every Show starts fully transparent and with all transient elements reset, so callers
        // must fade in with SetAlpha.
        SetAlpha(0f);
        SetFlicker(0f);
        SetSubtitle(string.Empty);
        SetNextMark(false);
        HideChoices();
        HideFriendChoices();
        HideHeart();
        SetRoomShake(Vector2.zero);
    }

    public void Hide()
    {
        root.SetActive(false);
        roomImage.texture = null;
    }

    public void SetTexture(Texture roomTexture)
    {
        if (roomImage.texture != roomTexture)
        {
            roomImage.texture = roomTexture;
        }
    }

    public void SetAlpha(float alpha)
    {
        group.alpha = Mathf.Clamp01(alpha);
    }

    public void SetFlicker(float alpha)
    {
        flicker.color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
    }

    /// <summary>
    /// Hides every character and returns how many characters TextMeshPro parsed, so callers can
    /// reveal them with SetVisibleCharacters. ForceMeshUpdate fills textInfo now instead of at the
    /// next layout pass. Rich-text tags are not counted: "Hi &lt;b&gt;you&lt;/b&gt;" returns 6.
    /// </summary>
    public int SetSubtitle(string text)
    {
        subtitle.text = text ?? string.Empty;
        subtitle.maxVisibleCharacters = 0;
        subtitle.ForceMeshUpdate();
        return subtitle.textInfo.characterCount;
    }

    public void SetVisibleCharacters(int count)
    {
        // Negative counts clamp to 0; counts above the character total simply show everything.
        subtitle.maxVisibleCharacters = Mathf.Max(0, count);
    }

    /// <summary>
    /// Only x changes, so the subtitle keeps its SubtitleBottom height; pass 0 to recentre it.
    /// </summary>
    public void SetSubtitleShake(float pixels)
    {
        RectTransform rect = subtitle.rectTransform;
        rect.anchoredPosition = new Vector2(pixels, rect.anchoredPosition.y);
    }

    public void SetRoomShake(Vector2 offset)
    {
        RectTransform rect = roomImage.rectTransform;
        rect.anchoredPosition = offset;
        // A zero offset restores scale 1, so SetRoomShake(Vector2.zero) fully undoes a shake.
        rect.localScale = offset == Vector2.zero ? Vector3.one : Vector3.one * ShakeScale;
    }

    public void SetNextMark(bool visible)
    {
        nextMark.gameObject.SetActive(visible);
    }

    public void ShowChoices(string upgradeText, string laterText, Action upgrade, Action later)
    {
        upgradeLabel.text = upgradeText;
        laterLabel.text = laterText;
        onUpgrade = upgrade;
        onLater = later;
        choices.SetActive(true);
    }

    public void HideChoices()
    {
        choices.SetActive(false);
        onUpgrade = null;
        onLater = null;
    }

    private void HandleUpgrade()
    {
        // The callback is copied first because HideChoices nulls both stored actions. Because of
        // this, a click fires at most the callback set by the last ShowChoices.
        Action action = onUpgrade;
        HideChoices();
        if (action != null)
        {
            action();
        }
    }

    private void HandleLater()
    {
        Action action = onLater;
        HideChoices();
        if (action != null)
        {
            action();
        }
    }

    public void ShowFriendChoices(IList<string> texts, Action<int> chosen)
    {
        // Null texts give a count of 0, which hides every button and the container, though the
        // callback is still stored.
        int count = Mathf.Min(texts != null ? texts.Count : 0, MaxFriendChoices);
        // Centres the row on the canvas. With 2 choices, total = 2*560 + 40 = 1160, so x = -580 +
        // 280 = -300 and then -300 + 600 = 300. With 3 choices, the buttons land at -600, 0 and
        // 600.
        float total = count * FriendChoiceWidth + Mathf.Max(0, count - 1) * ChoiceGap;
        for (int i = 0; i < MaxFriendChoices; i++)
        {
            bool active = i < count;
            friendButtons[i].gameObject.SetActive(active);
            if (!active)
            {
                continue;
            }

            friendLabels[i].text = texts[i];
            float x = -total * 0.5f + FriendChoiceWidth * 0.5f + i * (FriendChoiceWidth + ChoiceGap);
            ((RectTransform)friendButtons[i].transform).anchoredPosition = new Vector2(x, ChoiceBottom);
        }

        onFriendChoice = chosen;
        friendChoices.SetActive(count > 0);
    }

    public void HideFriendChoices()
    {
        friendChoices.SetActive(false);
        onFriendChoice = null;
    }

    private void HandleFriendChoice(int index)
    {
        // Copied before HideFriendChoices clears the field, for the same reason as HandleUpgrade.
        Action<int> action = onFriendChoice;
        HideFriendChoices();
        if (action != null)
        {
            action(index);
        }
    }

    /// <summary>
    /// viewport is a 0..1 fraction of the canvas used as both anchors, so the label sits at that
    /// spot with zero offset. move is the upward pixel rise over the lifetime. seconds is floored
    /// at 0.1, which also keeps UpdateHeart from dividing by zero.
    /// </summary>
    public void ShowHeart(Vector2 viewport, string text, Color color, float seconds, float move)
    {
        RectTransform rect = heart.rectTransform;
        rect.anchorMin = viewport;
        rect.anchorMax = viewport;
        rect.anchoredPosition = Vector2.zero;
        heart.text = text;
        heartColor = color;
        heartTime = Mathf.Max(0.1f, seconds);
        heartMove = move;
        heartStart = Time.unscaledTime;
        heart.gameObject.SetActive(true);
        // Runs once right away so the label already has its pop scale and colour on the frame it
        // appears.
        UpdateHeart();
    }

    public void HideHeart()
    {
        heartStart = -1f;
        heart.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (heartStart >= 0f)
        {
            UpdateHeart();
        }
    }

    private void UpdateHeart()
    {
        // progress runs from 0 to 1 over heartTime. It uses unscaled time, so the animation
        // continues while Time.timeScale is 0.
        float progress = (Time.unscaledTime - heartStart) / heartTime;
        if (progress >= 1f)
        {
            HideHeart();
            return;
        }

        // Quadratic ease-out for the rise: at progress 0.5 the label has covered 0.75 of
        // heartMove.
        float eased = 1f - (1f - progress) * (1f - progress);
        heart.rectTransform.anchoredPosition = new Vector2(0f, heartMove * eased);
        // The pop depends only on elapsed seconds. The scale shrinks from 1.35 to 1 over the first
        // 0.18 s, whatever the lifetime is.
        float pop = Mathf.Clamp01((Time.unscaledTime - heartStart) / HeartPopTime);
        heart.rectTransform.localScale = Vector3.one * Mathf.Lerp(HeartPopScale, 1f, pop);
        // Alpha stays at 1 until progress 0.6, then falls linearly. At progress 0.8, alpha = 1 -
        // 0.2/0.4 = 0.5.
        float alpha = progress < HeartFadeStart ? 1f : 1f - (progress - HeartFadeStart) / (1f - HeartFadeStart);
        heart.color = UiRuntimeKit.WithAlpha(heartColor, alpha);
    }

    private void Build()
    {
        // The canvas object is root, so SetActive on root shows or hides everything. Its
        // CanvasGroup alpha fades every child together.
        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        group = canvasObject.GetComponent<CanvasGroup>();
        root = canvasObject;
        Transform parent = canvasObject.transform;

        // Children are created in draw order, since later siblings render on top: room, tint,
        // vignette, band, subtitle, next mark, choices, friend choices, heart and finally flicker,
        // which darkens everything above it.
        GameObject roomObject = new GameObject("Room", typeof(RectTransform), typeof(RawImage));
        roomObject.transform.SetParent(parent, false);
        roomImage = roomObject.GetComponent<RawImage>();
        roomImage.color = Color.white;
        // As a full-screen raycast target, the room image catches pointer events, so UI on
        // lower-ordered canvases does not receive clicks while this view is shown.
        roomImage.raycastTarget = true;
        UiRuntimeKit.Stretch(roomImage.rectTransform);

        tint = UiRuntimeKit.CreateImage("Tint", parent, null, Color.clear);
        UiRuntimeKit.Stretch(tint.rectTransform);
        vignette = UiRuntimeKit.CreateImage("Vignette", parent, theme != null ? theme.VignetteSprite : null, Color.clear);
        vignette.type = Image.Type.Simple;
        vignette.preserveAspect = false;
        UiRuntimeKit.Stretch(vignette.rectTransform);
        // Without a vignette sprite the image is disabled, so the vignette alpha passed to Show
        // has no visible effect.
        if (vignette.sprite == null)
        {
            vignette.enabled = false;
        }

        // A 300-unit strip, half-transparent black, stretched along the bottom edge behind the
        // subtitle and buttons.
        Image band = UiRuntimeKit.CreateImage("Band", parent, null, new Color(0f, 0f, 0f, BandAlpha));
        RectTransform bandRect = band.rectTransform;
        bandRect.anchorMin = new Vector2(0f, 0f);
        bandRect.anchorMax = new Vector2(1f, 0f);
        bandRect.pivot = new Vector2(0.5f, 0f);
        bandRect.anchoredPosition = Vector2.zero;
        bandRect.sizeDelta = new Vector2(0f, BandHeight);

        subtitle = CreateText("Subtitle", parent, SubtitleFontSize, TextColor, TextAlignmentOptions.Center);
        subtitle.textWrappingMode = TextWrappingModes.Normal;
        subtitle.characterSpacing = 4f;
        subtitle.lineSpacing = 12f;
        Place(subtitle.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, SubtitleBottom), SubtitleSize, new Vector2(0.5f, 0f));

        // A small 60 by 40 marker placed 60 units above the bottom edge, below the subtitle;
        // SetNextMark toggles it.
        nextMark = CreateText("Next", parent, FriendChoiceFontSize, UiRuntimeKit.WithAlpha(TextColor, 0.7f), TextAlignmentOptions.Center);
        nextMark.text = "▼";
        Place(nextMark.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(60f, ChoiceGap), new Vector2(0.5f, 0f));

        GameObject choiceObject = new GameObject("Choices", typeof(RectTransform));
        choiceObject.transform.SetParent(parent, false);
        choices = choiceObject;
        UiRuntimeKit.Stretch((RectTransform)choiceObject.transform);
        Button upgradeButton = CreateButton("UpgradeButton", choiceObject.transform, true, out upgradeLabel);
        // The two buttons sit at x = ∓(380 + 40) / 2 = ∓210, which leaves a 40-unit gap between
        // them, centred on the canvas.
        Place(((RectTransform)upgradeButton.transform), new Vector2(0.5f, 0f), new Vector2(-(ChoiceSize.x + ChoiceGap) * 0.5f, ChoiceBottom), ChoiceSize, new Vector2(0.5f, 0f));
        upgradeButton.onClick.AddListener(HandleUpgrade);
        Button laterButton = CreateButton("LaterButton", choiceObject.transform, false, out laterLabel);
        Place(((RectTransform)laterButton.transform), new Vector2(0.5f, 0f), new Vector2((ChoiceSize.x + ChoiceGap) * 0.5f, ChoiceBottom), ChoiceSize, new Vector2(0.5f, 0f));
        laterButton.onClick.AddListener(HandleLater);

        GameObject friendObject = new GameObject("FriendChoices", typeof(RectTransform));
        friendObject.transform.SetParent(parent, false);
        friendChoices = friendObject;
        UiRuntimeKit.Stretch((RectTransform)friendObject.transform);
        for (int i = 0; i < MaxFriendChoices; i++)
        {
            // The loop variable is copied so that each lambda captures its own index. Capturing i
            // directly would pass 3 to every callback.
            int index = i;
            friendButtons[i] = CreateButton("FriendChoice" + i, friendObject.transform, false, out friendLabels[i]);
            friendLabels[i].fontSize = FriendChoiceFontSize;
            // The x position here is only a starting value; ShowFriendChoices sets each button's x
            // from the number of choices shown.
            Place(((RectTransform)friendButtons[i].transform), new Vector2(0.5f, 0f), new Vector2(0f, ChoiceBottom), new Vector2(FriendChoiceWidth, ChoiceSize.y), new Vector2(0.5f, 0f));
            friendButtons[i].onClick.AddListener(() => HandleFriendChoice(index));
        }
        friendObject.SetActive(false);

        heart = CreateText("Heart", parent, HeartFontSize, Color.white, TextAlignmentOptions.Center);
        heart.fontStyle = FontStyles.Bold;
        heart.textWrappingMode = TextWrappingModes.NoWrap;
        // A fixed 360 by 100 box; ShowHeart sets its anchors, and NoWrap keeps the text on one
        // line inside it.
        heart.rectTransform.sizeDelta = new Vector2(360f, 100f);
        heart.gameObject.SetActive(false);

        flicker = UiRuntimeKit.CreateImage("Flicker", parent, null, Color.clear);
        UiRuntimeKit.Stretch(flicker.rectTransform);
    }

    /// <summary>
    /// Text has raycastTarget off, so labels never take clicks from the buttons or images beneath
    /// them.
    /// </summary>
    private TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI tmp = textObject.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            tmp.font = font;
        }
        tmp.fontSize = size;
        tmp.color = color;
        tmp.alignment = alignment;
        tmp.raycastTarget = false;
        return tmp;
    }

    private Button CreateButton(string name, Transform parent, bool primary, out TMP_Text label)
    {
        // The primary button uses the theme's primary colour and the others use its light panel
        // colour, with built-in fallbacks when there is no theme.
        Color fill = primary ? (theme != null ? theme.PrimaryButtonColor : FallbackPrimary) : (theme != null ? theme.PanelLightColor : FallbackPanelLight);
        Image image = UiRuntimeKit.CreateImage(name, parent, null, fill, true);
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        image.gameObject.AddComponent<UiClickSound>();
        label = CreateText("Label", image.transform, 34f, TextColor, TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform);
        if (primary)
        {
            UiRuntimeKit.StylePrimaryButton(button, image, label, theme);
        }
        else
        {
            UiRuntimeKit.StyleButton(button, image, theme);
            // Moves the label to the last child so it draws above any other children of the
            // button.
            label.transform.SetAsLastSibling();
        }

        return button;
    }

    private Color TextColor
    {
        get
        {
            return theme != null ? theme.TextColor : FallbackText;
        }
    }

    /// <summary>
    /// With anchorMin equal to anchorMax, sizeDelta is the rect's absolute size and
    /// anchoredPosition is measured from that single anchor point.
    /// </summary>
    private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size, Vector2 pivot)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
