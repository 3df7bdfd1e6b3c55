/*
 * Builds, entirely in code, a modal overlay that asks whether to start the tutorial, then reports
 * the player's choice through one of two callbacks. Create fills the fields, has Build assemble a
 * screen-space canvas with a dimmed backdrop, a box, texts and two buttons, then has RenderTexts
 * fill in localized strings. While enabled, the panel re-renders its texts on each language
 * change. The first button click runs Decide, which fires the matching callback once and destroys
 * the whole host object.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ホームに出る「訓練をたずねる」オファーの作成役。
///
/// 画面全体を薄く覆う背景の上に、中央の「ひと箱」を置く。
/// 箱の中には見出し、案内文、区切り線、本文、ボタン二つを並べる。
/// ボタンは「始める」を主ボタン、「スキップ」を通常ボタンの見た目にする。
/// </summary>
public class TutorialOfferPanel : MonoBehaviour
{
    /// <summary>
    /// パネルを作って文言を入れ、表示する。どちらかのボタンが押されると
    /// 対応するコールバックを呼んで自分を破棄する。
    /// </summary>
    public static TutorialOfferPanel Create(UiTheme theme, bool isResume,
                                            Action onStart, Action onSkip)
    {
        GameObject host = new GameObject("TutorialOfferPanel");
        TutorialOfferPanel panel = host.AddComponent<TutorialOfferPanel>();
        // Fields must be set before Build, which reads theme, and Build must run before
        // RenderTexts, which writes into the texts Build creates.
        panel.theme = theme;
        panel.isResume = isResume;
        panel.onStart = onStart;
        panel.onSkip = onSkip;
        panel.Build();
        panel.RenderTexts();
        Debug.Log("[チュートリアル] ホームで訓練をたずねました(" +
                  (isResume ? "途中から" : "初めて") + ")。");
        return panel;
    }

    private UiTheme theme;
    private TMP_FontAsset font;
    private bool isResume;
    private Action onStart;
    private Action onSkip;
    /// <summary>
    /// Set by the first Decide call so that later clicks are ignored.
    /// </summary>
    private bool isDecided;

    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text bodyText;
    private TMP_Text startLabel;
    private TMP_Text skipLabel;

    // ======================================================
    // UI
    // ======================================================
    // 本文とボタンの文字は自動縮小するが、下限より小さくはしない。
    private const float TitleSize = 46f;
    private const float BodySize = 28f;
    private const float ButtonFontSize = 36f;
    private const float BodyMinSize = 20f;
    private const float ButtonLabelMinSize = 20f;
    /// <summary>
    /// Children of the box are placed in canvas units relative to the box center, so with a height
    /// of 470 the box's top edge sits at +235.
    /// </summary>
    private static readonly Vector2 BoxSize = new Vector2(900f, 470f);
    private static readonly Vector2 ButtonSize = new Vector2(340f, 90f);
    private const float BoxAlpha = 0.97f;

    /// <summary>
    /// Returns the theme's color when a theme was given, else the fallback; with a null theme every
    /// color in Build is its literal fallback.
    /// </summary>
    private Color Themed(Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }


    private void Build()
    {
        if (theme != null) font = theme.Font;
        if (font == null)
        {
            // Without a theme font, borrows the font of any text component already in the scene,
            // inactive ones included; if none is found, CreateText leaves each text's font unset.
            TMP_Text anchor = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (anchor != null) font = anchor.font;
        }

        GameObject canvasObject = new GameObject("Canvas",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
            typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above overlay canvases with lower orders.
        canvas.sortingOrder = 200;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());

        // 背景は画面全体を覆う半透明の幕。下の画面への入力も受け止める。
        Image root = UiRuntimeKit.CreateImage("Root", canvasObject.transform,
            null, Themed(t => t.DimColor, new Color(0.010f, 0.012f, 0.016f, 0.72f)), raycastTarget: true);
        UiRuntimeKit.Stretch(root.rectTransform);

        Image box = UiRuntimeKit.CreateImage("Box", root.transform, null,
            Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha),
                   new Color(0.075f, 0.082f, 0.095f, 0.95f)), raycastTarget: true);
        box.rectTransform.sizeDelta = BoxSize;
        UiRuntimeKit.StylePanel(box, theme);

        Color ink = Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f));

        // Example: top is 470 × 0.5 = 235, so the title's center is at y 175 and, being 64 tall,
        // it spans 143 to 207; every row is 820 wide, leaving 40 on each side of the box.
        float top = BoxSize.y * 0.5f;
        titleText = CreateText("Title", box.transform, TitleSize,
                               ink, TextAlignmentOptions.Left);
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, top - 60f),
                new Vector2(BoxSize.x - 80f, 64f));

        // 見出しの下の案内文。
        subText = CreateText("Sub", box.transform, 20f, Color.white,
                             TextAlignmentOptions.Left);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        SetRect(subText.rectTransform, new Vector2(0f, top - 104f),
                new Vector2(BoxSize.x - 80f, 26f));
        // 見出しと案内文の下に区切り線を引く。
        SetRect(UiRuntimeKit.CreateDivider("Divider", box.transform, theme).rectTransform,
                new Vector2(0f, top - 128f),
                new Vector2(BoxSize.x - 80f, 4f));

        // 本文は量があるので、収まらなければ文字を縮める。
        bodyText = CreateText("Body", box.transform, BodySize, ink,
                              TextAlignmentOptions.TopLeft);
        bodyText.textWrappingMode = TextWrappingModes.Normal;
        bodyText.enableAutoSizing = true;
        bodyText.fontSizeMin = BodyMinSize;
        bodyText.fontSizeMax = BodySize;
        // Centered at y 10 and 170 tall, the body spans -75 to 95, below the divider at 107 and
        // above the buttons.
        SetRect(bodyText.rectTransform, new Vector2(0f, 10f),
                new Vector2(BoxSize.x - 80f, 170f));

        // 始めるを主ボタン、スキップを通常ボタンにする。
        Button startButton = CreateButton("StartButton", box.transform,
            new Vector2(190f, -top + 80f), out startLabel);
        Button skipButton = CreateButton("SkipButton", box.transform,
            new Vector2(-190f, -top + 80f), out skipLabel);
        UiRuntimeKit.StylePrimaryButton(startButton,
            (Image)startButton.targetGraphic, startLabel, theme);
        UiRuntimeKit.StyleButton(skipButton,
            (Image)skipButton.targetGraphic, theme);

        startButton.onClick.AddListener(() => Decide(start: true));
        skipButton.onClick.AddListener(() => Decide(start: false));
    }

    // ------------------------------------------------------
    // 言葉
    // ------------------------------------------------------

    // 作成の時と言語が変わった時に呼ぶ。
    private void RenderTexts()
    {
        // OnEnable subscribes during AddComponent in Create, before Build has made any texts, so a
        // call in that window returns here.
        if (titleText == null) return;
        titleText.text = Loc.Get("tutorial.offer.title");
        subText.text = Loc.Get("sub.tutorial");
        // The resume flag from Create only chooses which body text key is shown.
        bodyText.text = Loc.Get(isResume ? "tutorial.offer.body_resume" : "tutorial.offer.body");
        startLabel.text = Loc.Get("tutorial.offer.start");
        skipLabel.text = Loc.Get("tutorial.offer.skip");
    }

    private void OnEnable()
    {
        Loc.OnLanguageChanged += RenderTexts;
    }

    private void OnDisable()
    {
        // This also runs when Decide destroys the object, so the static event keeps no reference
        // to a destroyed panel.
        Loc.OnLanguageChanged -= RenderTexts;
    }

    private void Decide(bool start)
    {
        // Destroy takes effect only at the end of the frame, so without this flag a second click
        // in the same frame could fire a callback again.
        if (isDecided) return;
        isDecided = true;
        Debug.Log("[チュートリアル] 訓練を" + (start ? "始めます" : "スキップしました") + "。");
        // The callback runs before the destroy request; a null callback is skipped, but the panel
        // still closes.
        if (start) onStart?.Invoke();
        else onSkip?.Invoke();
        Destroy(gameObject);
    }

    // ------------------------------------------------------
    // 小物
    // ------------------------------------------------------

    private TMP_Text CreateText(string name, Transform parent, float size,
                                Color color, TextAlignmentOptions alignment)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.fontSize = size;
        t.color = color;
        t.alignment = alignment;
        // Texts don't catch raycasts, so clicks on a label reach the button image beneath it.
        t.raycastTarget = false;
        return t;
    }

    private Button CreateButton(string name, Transform parent,
                                Vector2 position, out TMP_Text label)
    {
        Image image = UiRuntimeKit.CreateImage(name, parent, null,
            Themed(t => t.PanelLightColor,
                   new Color(0.13f, 0.14f, 0.16f, 0.96f)), raycastTarget: true);
        SetRect(image.rectTransform, position, ButtonSize);
        // The image is the button's target graphic, which Build casts back to Image to pass to the
        // style calls.
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;

        label = CreateText("Label", image.transform, ButtonFontSize, Color.white,
                           TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        // 一行に収める。長い文はサイズを落として収める。
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.enableAutoSizing = true;
        label.fontSizeMin = ButtonLabelMinSize;
        label.fontSizeMax = ButtonFontSize;
        UiRuntimeKit.Stretch(label.rectTransform);
        return button;
    }

    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Anchoring both corners to the parent's center makes position an offset from that center
        // and size the absolute width and height.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
