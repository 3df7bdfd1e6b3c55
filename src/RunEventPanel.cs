/*
 * Shows a full-screen choice for an offered raid event and reports the player's answer. Create
 * builds the UI in code once, and it stays hidden until an offer arrives. The offered event and
 * wave are kept so the texts can be redrawn when the language changes. Both buttons go through
 * Decide, which clears the stored event and hides the panel before it raises the resolved event. A
 * game end hides the panel without sending any answer.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// レイドのイベント(大群接近・賞金首の依頼)を受けるか断るかを選ぶ画面。文字だけのテロップ。
/// 開く依頼(GameEvents.OnRunEventOffered)を聞いて開き、選んだ結果を GameEvents.RaiseRunEventResolved で渡す
/// (WaveManager は、この答えが来るまで次へ進まない)。
/// 断れないイベントは WaveManager がそのまま決めるので、ここには来ない。
/// プレハブは使わず、Create で土台から作る。
/// </summary>
public class RunEventPanel : MonoBehaviour
{
    /// <summary>
    /// Sizes and positions are in canvas units at the 1920 by 1080 reference size set by the
    /// scaler.
    /// </summary>
    private const float TitleSize = 50f;
    private const float BoxAlpha = 0.97f;
    private static readonly Vector2 BoxSize = new Vector2(1100f, 560f);
    private static readonly Vector2 ButtonSize = new Vector2(340f, 86f);

    /// <summary>
    /// May be null. Then each colour falls back to the value written next to it, and the
    /// UiRuntimeKit styling adds no sprites or frames.
    /// </summary>
    private UiTheme theme;

    /// <summary>
    /// The full-screen dim image; its active state shows or hides the whole panel.
    /// </summary>
    private GameObject root;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text infoText;
    private TMP_Text acceptLabel;
    private TMP_Text declineLabel;

    /// <summary>
    /// Non-null only while a choice is open. Decide and a game end set it back to null.
    /// </summary>
    private RunEventData shownEvent;
    private int shownWave;

    /// <summary>
    /// 共通設定を選んで、この画面を作り、UI を組み立てて返す
    /// </summary>
    public static RunEventPanel Create(UiTheme theme = null)
    {
        // AddComponent runs OnEnable at once on the new active object, so the handlers are
        // subscribed before the theme is set. Build fills root and the text fields before Create
        // returns.
        GameObject host = new GameObject("RunEventPanel");
        RunEventPanel panel = host.AddComponent<RunEventPanel>();
        panel.theme = theme;
        panel.Build();
        return panel;
    }

    private Color Themed(Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }

    private void OnEnable()
    {
        // Each subscription is undone in OnDisable, so a disabled or destroyed panel receives no
        // further calls.
        GameEvents.OnRunEventOffered += HandleOffered;
        GameEvents.OnGameEnded += HandleGameEnded;
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnRunEventOffered -= HandleOffered;
        GameEvents.OnGameEnded -= HandleGameEnded;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    // ────────────────── 開く

    private void HandleOffered(RunEventData data, int targetWave)
    {
        if (data == null)
        {
            return;
        }

        // An offer that arrives while the panel is open replaces the shown event and wave.
        shownEvent = data;
        shownWave = targetWave;
        RenderTexts();
        root.SetActive(true);
    }

    private void HandleLanguageChanged()
    {
        // A hidden panel gets its texts at the next offer, so only an open one needs redrawing.
        if (root != null && root.activeSelf && shownEvent != null)
        {
            RenderTexts();
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Hides the panel and drops the event without raising the resolved event.
        root.SetActive(false);
        shownEvent = null;
    }

    private void RenderTexts()
    {
        titleText.text = Loc.Get(shownEvent.TitleKey);
        subText.text = Loc.Get("sub.run_event");
        infoText.text = shownEvent.BuildDescription(shownWave);
        acceptLabel.text = Loc.Get(shownEvent.AcceptKey);
        declineLabel.text = Loc.Get(shownEvent.DeclineKey);
    }

    // ────────────────── 決定

    private void Decide(bool accepted)
    {
        if (shownEvent == null)
        {
            return;
        }

        // The event is cleared and the panel hidden before raising, so a second click hits the
        // null check, and a handler that reopens the panel is not undone afterward.
        RunEventData data = shownEvent;
        shownEvent = null;
        root.SetActive(false);
        GameEvents.RaiseRunEventResolved(data, accepted);
    }

    // ────────────────── UI を作る(BlackMarketPanel と同じ流儀)

    private void Build()
    {
        // Without a theme font, the font of any text already in the scene is borrowed, inactive
        // ones included. If none is found, TextMeshPro keeps its default font.
        TMP_FontAsset font = theme != null ? theme.Font : null;
        if (font == null)
        {
            TMP_Text anyText = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (anyText != null)
            {
                font = anyText.font;
            }
        }

        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Same order as the other run overlays; only one of them is open at a time.
        canvas.sortingOrder = 200;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());

        root = new GameObject("Root", typeof(RectTransform), typeof(Image));
        root.transform.SetParent(canvasObject.transform, false);
        UiRuntimeKit.Stretch(root.GetComponent<RectTransform>());
        // The dim image covers the whole screen and takes clicks, so nothing behind the panel can
        // be pressed while it is open.
        root.GetComponent<Image>().color = Themed(t => t.DimColor,
            new Color(0.01f, 0.012f, 0.016f, 0.72f));

        GameObject boxObject = UiRuntimeKit.CreateImage("Box", root.transform, null, Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha),
            new Color(0.075f, 0.082f, 0.095f, 0.95f))).gameObject;
        RectTransform box = boxObject.GetComponent<RectTransform>();
        box.sizeDelta = BoxSize;
        // With a theme, this replaces the box colour and adds the frame and corners. Without one,
        // it only sets the alpha on the fallback colour.
        UiRuntimeKit.StyleInstrumentPanel(boxObject.GetComponent<Image>(), theme, true, BoxAlpha);

        // Positions are offsets from the box centre. With a height of 560, topY is 280, so the
        // title sits at 210, the sub line at 166 and the divider at 142.
        float topY = BoxSize.y * 0.5f;
        Color textColor = Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f));

        titleText = CreateText("Title", box, font, TitleSize, textColor);
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, topY - 70f), new Vector2(1040f, 70f));

        subText = CreateText("Sub", box, font, 20f, Color.white);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        // This runs after StyleSubLabel and overrides its colour, weight and alignment, keeping
        // only the size from the first call.
        UiRuntimeKit.StyleInstrumentTag(subText, theme);
        SetRect(subText.rectTransform, new Vector2(0f, topY - 114f), new Vector2(1040f, 26f));

        Image divider = UiRuntimeKit.CreateDivider("Divider", box, theme);
        SetRect(divider.rectTransform, new Vector2(0f, topY - 138f), new Vector2(1020f, 4f));
        UiRuntimeKit.StyleInstrumentDivider(divider, theme);

        infoText = CreateText("Info", box, font, 28f, textColor);
        // The info text sits just above the centre. The buttons sit below it, at -210.
        SetRect(infoText.rectTransform, new Vector2(0f, 10f), new Vector2(1000f, 220f));

        // Accept on the left, decline on the right, both on the bottom row of the box.
        acceptLabel = CreateButton("AcceptButton", box, font, new Vector2(-200f, -topY + 70f), () => Decide(true));
        declineLabel = CreateButton("DeclineButton", box, font, new Vector2(200f, -topY + 70f), () => Decide(false));

        root.SetActive(false);
    }

    private TMP_Text CreateButton(string name, Transform parent, TMP_FontAsset font, Vector2 position, UnityEngine.Events.UnityAction onClick)
    {
        GameObject buttonObject = UiRuntimeKit.CreateImage(name, parent, null, Themed(t => t.PanelLightColor,
            new Color(0.13f, 0.14f, 0.16f, 0.96f))).gameObject;
        SetRect(buttonObject.GetComponent<RectTransform>(), position, ButtonSize);
        Button button = buttonObject.AddComponent<Button>();
        button.targetGraphic = buttonObject.GetComponent<Image>();
        // The label is returned so RenderTexts can set its words later.
        TMP_Text label = CreateText("Label", buttonObject.transform, font, 36f, Color.white);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform);
        // Styled after the label is added. With a theme this adds a Frame child that ignores
        // layout and clicks; without one it only sets the colour tint.
        UiRuntimeKit.StyleSlantButton(button, (Image)button.targetGraphic, theme);
        button.onClick.AddListener(onClick);
        return label;
    }

    private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);
        TextMeshProUGUI text = obj.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        // Texts ignore raycasts so clicks reach the buttons underneath.
        text.raycastTarget = false;
        return text;
    }

    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Centre anchors make position an offset from the parent's centre and size an absolute
        // size.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
