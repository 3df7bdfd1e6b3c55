/*
 * Shows a trial-only notice as one shared overlay panel, built lazily on the first Open and then
 * reused. Open returns at once outside trial mode; otherwise it builds the canvas hierarchy once
 * (left hidden), fills every text through Render, and shows the root. Render runs on each Open and
 * again on a language change while the panel is visible. CreateOpenButton lets a menu place a
 * button that calls Open. Escape or the close button hides the root and records the frame in
 * LastClosedFrame, so menu code can skip that same Escape press.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// 【DM-4】体験版であることの案内(体験版でだけ出る。TrialMode.IsTrial が無い時は何もしない)。
/// 遊べる期間・内容を、その場で読める。「DLsite の作品ページを開く」の動線は作品ページが
/// できた時のための口で、URL が空の間はボタンを押せない(【仮置き】)。
/// 自前の Overlay キャンバスを持つ、ひとつだけのパネルとして作る。
/// </summary>
public class TrialNoticePanel : MonoBehaviour
{
    /// <summary>
    /// Among Screen Space Overlay canvases a higher sortingOrder draws on top, so this panel covers
    /// any overlay canvas ordered below 395.
    /// </summary>
    private const int SortingOrder = 395;
    /// <summary>
    /// Sizes are sizeDelta values under centre anchors, so each is the full width and height in
    /// canvas units.
    /// </summary>
    private static readonly Vector2 BoxSize = new Vector2(1180f, 820f);
    private static readonly Vector2 ButtonSize = new Vector2(420f, 92f);
    /// <summary>
    /// Also passed to StyleSubLabel, so the sub label is sized against the same title size.
    /// </summary>
    private const float TitleSize = 50f;
    private const float BoxAlpha = 0.97f;

    /// <summary>
    /// The one shared panel; OnDestroy clears it, so the next Open builds a fresh one.
    /// </summary>
    private static TrialNoticePanel instance;
    private UiTheme theme;
    private TMP_FontAsset font;

    private GameObject root;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text bodyText;
    private TMP_Text storeLabel;
    private TMP_Text closeLabel;
    private TMP_Text noteText;
    private Button storeButton;

    // 【AS-1】開いている間は、Esc でこの案内を閉じる。閉じたフレームを覚えておき、
    // 閉じるのに使った同じ Esc を、メニュー側がもう1回の Esc として数えないようにする
    public static bool IsAnyOpen => instance != null && instance.root != null && instance.root.activeSelf;

    /// <summary>
    /// Stays -1 until the first Close, then holds Time.frameCount from that close.
    /// </summary>
    public static int LastClosedFrame { get; private set; } = -1;

    public static void Open()
    {
        if (!TrialMode.IsTrial) return;
        if (instance == null)
        {
            var go = new GameObject("TrialNoticePanel");
            instance = go.AddComponent<TrialNoticePanel>();
            // Build leaves the root inactive, so the Render and SetActive calls below show it.
            instance.Build();
        }

        // Rendering on every Open catches language changes made while hidden, since
        // HandleLanguageChanged skips a hidden panel.
        instance.Render();
        instance.root.SetActive(true);
        // Clears the current selection, so a selection left on the menu behind does not carry over
        // while the panel is open.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
    }

    // メニュー側の席から、この案内を開くボタンを作る(体験版でだけ。席の anchor に合わせて置く)
    public static Button CreateOpenButton(RectTransform parent, Vector2 anchor, Vector2 position, Vector2 size)
    {
        // Returns null outside trial mode or without a parent, so callers must handle a missing
        // button.
        if (!TrialMode.IsTrial || parent == null) return null;
        var catalog = StoryCatalog.Get();
        var theme2 = catalog != null ? catalog.UiTheme : null;
        // Without a catalog or theme, fixed fallback colours stand in for the themed ones.
        var slant = theme2 != null ? theme2.InstrumentButtonColor : new Color(0.13f, 0.14f, 0.16f, 0.96f);
        var go = CreateImage("TrialNoticeButton", parent, slant);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        // Setting the pivot to the anchor makes the position an offset from that same corner; e.g.
        // anchor (1,0) with position (-20,20) keeps the bottom-right corner 20 units in from the
        // parent's bottom-right.
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        UiRuntimeKit.StyleSlantButton(button, (Image)button.targetGraphic, theme2);
        var label = CreateText("Label", go.transform, theme2 != null ? theme2.Font : null,
            26f, theme2 != null ? theme2.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f));
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);
        // 言葉は Awake で引くので、鍵を付ける前に作って、付けてから Awake を動かす
        label.gameObject.SetActive(false);
        label.gameObject.AddComponent<LocalizedLabel>().SetKey("trial.notice.open");
        label.gameObject.SetActive(true);
        // Open is static, so the button works before any panel exists and builds it on the first
        // click.
        button.onClick.AddListener(Open);
        return button;
    }

    /// <summary>
    /// The language handler is attached only while this component is enabled.
    /// </summary>
    private void OnEnable() { Loc.OnLanguageChanged += HandleLanguageChanged; }
    private void OnDisable() { Loc.OnLanguageChanged -= HandleLanguageChanged; }

    private void OnDestroy()
    {
        // Clears the shared reference only if it still points at this panel.
        if (instance == this) instance = null;
    }

    private void Update()
    {
        var kb = Keyboard.current;
        // Keyboard.current is null when no keyboard is present; Escape counts only while the panel
        // is visible.
        if (root != null && root.activeSelf && kb != null && kb.escapeKey.wasPressedThisFrame)
            Close();
    }

    private void HandleLanguageChanged()
    {
        // A hidden panel skips the update; Open renders again before showing.
        if (root != null && root.activeSelf) Render();
    }

    private void Close()
    {
        // Reached only from Update and the close button, both of which exist only after Build, so
        // root is set.
        root.SetActive(false);
        // Lets other Escape handlers compare against this frame and ignore the press that closed
        // the panel.
        LastClosedFrame = Time.frameCount;
    }

    private void OpenStore()
    {
        var settings = TrialMode.Settings;
        var url = settings != null ? settings.StoreUrl : null;
        // 作品ページができるまでは URL が空。空なら押しても何も開かない
        if (string.IsNullOrEmpty(url)) return;
        Debug.Log("[体験版] 作品ページを開きます:" + url, this);
        Application.OpenURL(url);
    }

    private void Render()
    {
        var settings = TrialMode.Settings;
        // Without settings the lead text gets 0 as its wave argument.
        var last = settings != null ? settings.LastWave : 0;
        // Uses the same empty check as OpenStore, so the button is enabled only when a click would
        // open something.
        var hasUrl = settings != null && !string.IsNullOrEmpty(settings.StoreUrl);

        titleText.text = Loc.Get("trial.notice.title");
        subText.text = Loc.Get("sub.trial_notice");
        // 本文は2段(期間の案内 / 入っているもの)
        bodyText.text = Loc.Get("trial.notice.lead", last) + "\n\n" + Loc.Get("trial.notice.features");
        storeLabel.text = Loc.Get("trial.notice.store");
        closeLabel.text = Loc.Get("trial.notice.close");
        storeButton.interactable = hasUrl;
        // The note is blank when the store link works and shows the not-yet-available text
        // otherwise.
        noteText.text = hasUrl ? string.Empty : Loc.Get("trial.notice.store_soon");
    }

    // ------------------------------------------------------------------ UI 構築

    private void Build()
    {
        // Theme and font may both be null; Themed then uses fallback colours and CreateText keeps
        // the default font.
        var catalog = StoryCatalog.Get();
        theme = catalog != null ? catalog.UiTheme : null;
        font = theme != null ? theme.Font : null;

        // カメラに頼らず描けるよう Overlay
        var canvasGO = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        // Passing false keeps the child's local values instead of keeping its world position.
        canvasGO.transform.SetParent(transform, false);
        var canvas = canvasGO.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasGO.GetComponent<CanvasScaler>());

        // A full-screen dim image that takes raycasts, so clicks outside the box land on it rather
        // than on UI behind it.
        root = CreateImage("Root", canvasGO.transform, Themed(t => t.DimColor, new Color(0.01f, 0.012f, 0.016f, 0.72f)));
        root.GetComponent<Image>().raycastTarget = true;
        UiRuntimeKit.Stretch((RectTransform)root.transform, 0f);

        var box = CreateImage("Box", root.transform, Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha), new Color(0.075f, 0.082f, 0.095f, 0.95f)));
        SetRect((RectTransform)box.transform, Vector2.zero, BoxSize);
        UiRuntimeKit.StyleInstrumentPanel(box.GetComponent<Image>(), theme, true, BoxAlpha);

        titleText = CreateText("Title", box.transform, font, TitleSize,
            Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f)));
        titleText.fontStyle = FontStyles.Bold;
        // Offsets are from the box centre; the 820-high box has its top edge at 410, and this
        // 70-high title spans 315 to 385.
        SetRect(titleText.rectTransform, new Vector2(0f, 350f), new Vector2(1080f, 70f));

        subText = CreateText("Sub", box.transform, font, 20f, Color.white);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        UiRuntimeKit.StyleInstrumentTag(subText, theme);
        SetRect(subText.rectTransform, new Vector2(0f, 306f), new Vector2(1080f, 26f));

        var divider = UiRuntimeKit.CreateDivider("Divider", box.transform, theme);
        SetRect(divider.rectTransform, new Vector2(0f, 282f), new Vector2(1080f, 4f));
        UiRuntimeKit.StyleInstrumentDivider(divider, theme);

        bodyText = CreateText("Body", box.transform, font, 28f,
            Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f)));
        bodyText.alignment = TextAlignmentOptions.TopLeft;
        // Auto sizing shrinks the body from 28 down to 18 to fit the 1040 by 480 area.
        bodyText.enableAutoSizing = true;
        bodyText.fontSizeMin = 18f;
        bodyText.fontSizeMax = 28f;
        bodyText.lineSpacing = 12f;
        SetRect(bodyText.rectTransform, new Vector2(0f, 20f), new Vector2(1040f, 480f));

        noteText = CreateText("Note", box.transform, font, 20f,
            Themed(t => t.SubTextColor, new Color(0.6f, 0.62f, 0.66f, 1f)));
        // Shares x = -240 with the store button, so the note sits centred just above it.
        SetRect(noteText.rectTransform, new Vector2(-240f, -270f), new Vector2(520f, 30f));

        // Buttons sit at x = -240 and +240 with width 420, so their inner edges are at -30 and
        // +30, leaving a 60-unit gap.
        storeButton = CreateButton("StoreButton", box.transform,
            Themed(t => t.ActionColor, new Color(0.6f, 0.1f, 0.1f, 1f)),
            new Vector2(-240f, -340f), out storeLabel);
        UiRuntimeKit.StyleActionButton(storeButton, (Image)storeButton.targetGraphic, storeLabel, theme);
        storeButton.onClick.AddListener(OpenStore);

        var closeButton = CreateButton("CloseButton", box.transform,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)),
            new Vector2(240f, -340f), out closeLabel);
        UiRuntimeKit.StyleSlantButton(closeButton, (Image)closeButton.targetGraphic, theme);
        closeButton.onClick.AddListener(Close);

        // Built hidden; only Open makes it visible.
        root.SetActive(false);
    }

    /// <summary>
    /// Picks a colour from the theme when one was loaded, otherwise returns the fallback.
    /// </summary>
    private Color Themed(System.Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }

    private Button CreateButton(string name, Transform parent, Color color, Vector2 position, out TMP_Text label)
    {
        var go = CreateImage(name, parent, color);
        SetRect((RectTransform)go.transform, position, ButtonSize);
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        label = CreateText("Label", go.transform, font, 32f, Color.white);
        label.fontStyle = FontStyles.Bold;
        label.enableAutoSizing = true;
        label.fontSizeMin = 18f;
        label.fontSizeMax = 32f;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);
        // Stretch fills the button, then these offsets pull the label 16 units in from each side.
        label.rectTransform.offsetMin = new Vector2(16f, 0f);
        label.rectTransform.offsetMax = new Vector2(-16f, 0f);
        return button;
    }

    private static GameObject CreateImage(string name, Transform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        return go;
    }

    private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        // Text does not take raycasts, so clicks pass through to the button image under it.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Centres the anchors but leaves the pivot unchanged, so the position is measured from the
    /// parent's centre to this rect's pivot.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
