/*
 * Builds and shows a single, lazily created overlay that lists key bindings in two columns of
 * titled sections, with all text localized. The first Open call builds the whole tree (canvas,
 * dimmed backdrop, box, title, columns, close button) and leaves it hidden. Every Open then
 * refills the text through Render and shows it. BuildColumns records each header and row text next
 * to its localization key in parallel lists, and Render walks those lists to refill them. Escape
 * or the close button hides the panel and stamps LastClosedFrame. CreateOpenButton lets other
 * screens add a themed button that calls Open.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class KeyGuidePanel : MonoBehaviour
{
    /// <summary>
    /// Holds Time.frameCount from the most recent Close, or -1 if the panel has never been closed,
    /// so other code can tell whether the panel closed during a given frame.
    /// </summary>
    public static int LastClosedFrame { get; private set; } = -1;

    /// <summary>
    /// Sorting order of the overlay canvas; overlay canvases with a lower order draw beneath this
    /// panel.
    /// </summary>
    private const int SortingOrder = 395;
    private const float TitleSize = 46f;
    private const float BoxAlpha = 0.97f;
    /// <summary>
    /// The box is centred, so half its height (500) becomes boxTop in Build: the title sits at 430
    /// and the close button at -430.
    /// </summary>
    private static readonly Vector2 BoxSize = new Vector2(1640f, 1000f);
    private static readonly Vector2 CloseButtonSize = new Vector2(320f, 80f);
    private const float ColumnWidth = 720f;
    private const float ColumnGap = 60f;
    private const float KeyWidth = 280f;
    private const float RowHeight = 40f;
    private const float SectionGap = 20f;
    /// <summary>
    /// Starting y, from the box centre, for both columns; the first header of each column lands at
    /// 310.
    /// </summary>
    private const float ListTop = 330f;

    /// <summary>
    /// The one shared panel; Open creates it and OnDestroy clears it.
    /// </summary>
    private static KeyGuidePanel instance;

    private UiTheme theme;
    private TMP_FontAsset font;
    private GameObject root;
    private RectTransform box;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text closeLabel;

    /// <summary>
    /// keyTexts, descTexts and rowKeys are parallel: index i in each describes the same row.
    /// BuildColumns fills them together in Sections order.
    /// </summary>
    private readonly List<TMP_Text> keyTexts = new List<TMP_Text>();
    private readonly List<TMP_Text> descTexts = new List<TMP_Text>();
    private readonly List<string> rowKeys = new List<string>();
    /// <summary>
    /// headerTexts and headerKeys are parallel in the same way, one entry per section.
    /// </summary>
    private readonly List<TMP_Text> headerTexts = new List<TMP_Text>();
    private readonly List<string> headerKeys = new List<string>();

    /// <summary>
    /// Id becomes the key prefix keys.&lt;Id&gt;. for rows and keys.section.&lt;Id&gt; for the
    /// header; RightColumn picks the column; Rows are action names.
    /// </summary>
    private struct Section
    {
        public string Id;
        public bool RightColumn;
        public string[] Rows;

        public Section(string id, bool rightColumn, params string[] rows)
        {
            Id = id;
            RightColumn = rightColumn;
            Rows = rows;
        }
    }

    /// <summary>
    /// Sections that share a column stack in the order listed. Battle fills the left column, and
    /// viewer, story and range stack on the right. A repeated action such as rotate still gets
    /// separate keys because the section id is part of each key.
    /// </summary>
    private static readonly Section[] Sections = new[]
    {
        new Section("battle", false, "move", "rotate", "zoom", "angle", "pan", "reset", "place",
            "remove", "remove_mode", "ability", "ability_cancel", "speed", "advance", "options"),
        new Section("viewer", true, "pov", "pause", "hide", "step", "rotate", "pan", "zoom", "reset"),
        new Section("story", true, "next", "log", "close"),
        new Section("range", true, "hide"),
    };

    /// <summary>
    /// False when the panel was never built, has been destroyed, or is hidden.
    /// </summary>
    public static bool IsAnyOpen => instance != null && instance.root != null && instance.root.activeSelf;

    public static void Open()
    {
        // Build runs only the first time; later calls reuse the same objects.
        if (instance == null)
        {
            GameObject guideObject = new GameObject("KeyGuidePanel");
            instance = guideObject.AddComponent<KeyGuidePanel>();
            instance.Build();
        }

        // Text is refreshed before the panel is shown, because HandleLanguageChanged skips a
        // hidden panel and the language may have changed in the meantime.
        instance.Render();
        instance.root.SetActive(true);

        // ボタンを押した直後にそのボタンが選択状態を残し、続く Enter がもう一度ボタンを押してしまうのを防ぐ。
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public static Button CreateOpenButton(Transform parent, UiTheme buttonTheme, Vector2 anchor, Vector2 position, Vector2 size)
    {
        // Without a theme, a fixed dark colour is used and the label falls back to white text and
        // the default font.
        Color buttonColor = buttonTheme != null ? buttonTheme.InstrumentButtonColor : new Color(0.13f, 0.14f, 0.16f, 0.96f);
        Image image = UiRuntimeKit.CreateImage("KeyGuideButton", parent, null, buttonColor, true);
        RectTransform rect = image.rectTransform;
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        UiRuntimeKit.StyleButton(button, image, buttonTheme);
        // Restore the instrument button colour after styling when a theme is given.
        if (buttonTheme != null)
        {
            image.color = buttonTheme.InstrumentButtonColor;
        }
        image.gameObject.AddComponent<UiClickSound>();

        TMP_Text label = CreateText("Label", image.transform, buttonTheme != null ? buttonTheme.Font : null, 24f,
            buttonTheme != null ? buttonTheme.TextColor : Color.white);
        label.fontStyle = FontStyles.Bold;
        // Auto-size so the translated label always fits the button.
        label.enableAutoSizing = true;
        label.fontSizeMin = 16f;
        label.fontSizeMax = 24f;
        UiRuntimeKit.Stretch(label.rectTransform);
        label.rectTransform.offsetMin = new Vector2(8f, 0f);
        label.rectTransform.offsetMax = new Vector2(-8f, 0f);
        // Unity defers enable-time callbacks of components added to an inactive object.
        // Deactivating the label first means LocalizedLabel starts up only after SetKey has given
        // it its key.
        label.gameObject.SetActive(false);
        label.gameObject.AddComponent<LocalizedLabel>().SetKey("keys.open");
        label.gameObject.SetActive(true);

        // Open is static, so every such button opens, or re-renders, the same shared panel.
        button.onClick.AddListener(() => Open());
        return button;
    }

    private void OnEnable()
    {
        // The subscription lives while this component is enabled. Hiding only root leaves it
        // enabled, so a hidden panel still receives language changes.
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the static reference, so destroying any other copy
        // leaves it intact.
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;

        // Update runs every frame even while hidden, because only root is deactivated; the root
        // check keeps Escape from doing anything then. Keyboard.current is null when no keyboard
        // is present.
        if (root != null && root.activeSelf && keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
        {
            Close();
        }
    }

    private void HandleLanguageChanged()
    {
        if (root != null && root.activeSelf)
        {
            Render();
        }
    }

    private void Close()
    {
        root.SetActive(false);
        LastClosedFrame = Time.frameCount;
    }

    private void Render()
    {
        titleText.text = Loc.Get("keys.title");
        // This subtitle is fixed text and is not localized.
        subText.text = "KEY BINDINGS";
        closeLabel.text = Loc.Get("keys.close");

        for (int i = 0; i < headerTexts.Count; i++)
        {
            headerTexts[i].text = Loc.Get(headerKeys[i]);
        }

        for (int i = 0; i < rowKeys.Count; i++)
        {
            // Row keys expand to keys.<section>.<action>.key and .desc, for example
            // keys.battle.move.key and keys.battle.move.desc.
            keyTexts[i].text = Loc.Get(rowKeys[i] + ".key");
            descTexts[i].text = Loc.Get(rowKeys[i] + ".desc");
        }
    }

    private void Build()
    {
        StoryCatalog catalog = StoryCatalog.Get();
        // With no catalog or theme, theme and font stay null: Themed returns its fallbacks and
        // CreateText keeps the default font.
        theme = catalog != null ? catalog.UiTheme : null;
        font = theme != null ? theme.Font : null;

        GameObject canvasObject = new GameObject("Canvas",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());

        // The full-screen dim image is a raycast target, so clicks outside the box land on it
        // rather than on UI drawn underneath.
        root = CreateImage("Root", canvasObject.transform, Themed(t => t.DimColor, new Color(0.010f, 0.012f, 0.016f, 0.72f)));
        root.GetComponent<Image>().raycastTarget = true;
        UiRuntimeKit.Stretch((RectTransform)root.transform);

        GameObject boxObject = CreateImage("Box", root.transform, Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha), new Color(0.075f, 0.082f, 0.095f, 0.95f)));
        box = (RectTransform)boxObject.transform;
        SetRect(box, Vector2.zero, BoxSize);
        UiRuntimeKit.StyleInstrumentPanel(boxObject.GetComponent<Image>(), theme, true, BoxAlpha);

        // With BoxSize.y = 1000, boxTop is 500. The title sits at 430, the subtitle at 388 and the
        // divider at 366.
        float boxTop = BoxSize.y * 0.5f;
        titleText = CreateText("Title", box, font, TitleSize, Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f)));
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, boxTop - 70f), new Vector2(BoxSize.x - 120f, 64f));

        subText = CreateText("Sub", box, font, SectionGap, Color.white);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        UiRuntimeKit.StyleInstrumentTag(subText, theme);
        SetRect(subText.rectTransform, new Vector2(0f, boxTop - 112f), new Vector2(BoxSize.x - 120f, 26f));

        Image divider = UiRuntimeKit.CreateDivider("Divider", box, theme);
        SetRect(divider.rectTransform, new Vector2(0f, boxTop - 134f), new Vector2(BoxSize.x - 120f, 4f));
        UiRuntimeKit.StyleInstrumentDivider(divider, theme);

        BuildColumns();

        Button closeButton = CreateButton("CloseButton", box,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)),
            new Vector2(0f, -boxTop + 70f), out closeLabel);
        UiRuntimeKit.StyleSlantButton(closeButton, (Image)closeButton.targetGraphic, theme);
        closeButton.onClick.AddListener(Close);

        // Built hidden; Open calls Render and then shows it.
        root.SetActive(false);
    }

    private void BuildColumns()
    {
        // Column centres are at -390 and 390. Each is 720 wide, so the columns span -750..-30 and
        // 30..750, leaving a 60 gap and fitting inside the 1640-wide box.
        float leftX = -(ColumnWidth + ColumnGap) * 0.5f;
        float rightX = (ColumnWidth + ColumnGap) * 0.5f;
        float leftY = ListTop;
        float rightY = ListTop;

        Color headerColor = Themed(t => t.AccentColor, new Color(0.94f, 0.64f, 0.23f, 1f));
        Color keyColor = Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f));
        Color descColor = Themed(t => t.SubTextColor, new Color(0.60f, 0.62f, 0.66f, 1f));

        foreach (Section section in Sections)
        {
            float x = section.RightColumn ? rightX : leftX;
            float y = section.RightColumn ? rightY : leftY;
            // y is below ListTop only when this column already holds a section, so the first
            // section in a column gets no extra gap.
            if (y < ListTop)
            {
                // Gap between stacked sections in the same column.
                y -= SectionGap;
            }

            // Section header: distinct colour + an accent rule under it so the grouping reads at a glance.
            TMP_Text header = CreateText("Header_" + section.Id, box, font, 26f, headerColor);
            header.fontStyle = FontStyles.Bold;
            header.alignment = TextAlignmentOptions.MidlineLeft;
            // The header centre is 20 below y; for a column's first section that is 310.
            SetRect(header.rectTransform, new Vector2(x, y - SectionGap), new Vector2(ColumnWidth, RowHeight));
            headerTexts.Add(header);
            headerKeys.Add("keys.section." + section.Id);

            Image rule = UiRuntimeKit.CreateImage("Rule_" + section.Id, box, null,
                UiRuntimeKit.WithAlpha(headerColor, 0.35f), false);
            // The accent rule sits 42 below y, under the header.
            SetRect(rule.rectTransform, new Vector2(x, y - RowHeight - 2f), new Vector2(ColumnWidth, 2f));

            // Row layout starts 48 below the section top. For battle, y becomes 282, so the first
            // row is centred at 262 and each following row 40 lower. After its 14 rows, left y is
            // -278.
            y -= 48f;

            foreach (string action in section.Rows)
            {
                // Right column trace: viewer ends at y -38. Story starts at -58 with its header at
                // -78, and its three rows end at -226. Range starts at -246, and its single row is
                // centred at -314.
                float rowY = y - SectionGap;
                TMP_Text keyText = CreateText("Key_" + section.Id + "_" + action, box, font, 24f, keyColor);
                keyText.fontStyle = FontStyles.Bold;
                keyText.alignment = TextAlignmentOptions.MidlineLeft;
                keyText.enableAutoSizing = true;
                keyText.fontSizeMin = 16f;
                keyText.fontSizeMax = 24f;
                // The key cell spans x-360..x-80 and the description cell (centre x+150, width
                // 420) spans x-60..x+360. Together they fill the 720-wide column with a 20 gap
                // between them.
                SetRect(keyText.rectTransform, new Vector2(x - 220f, rowY), new Vector2(KeyWidth, RowHeight));

                TMP_Text descText = CreateText("Desc_" + section.Id + "_" + action, box, font, 24f, descColor);
                descText.alignment = TextAlignmentOptions.MidlineLeft;
                descText.enableAutoSizing = true;
                descText.fontSizeMin = 16f;
                descText.fontSizeMax = 24f;
                SetRect(descText.rectTransform, new Vector2(x + 140f + 10f, rowY), new Vector2(420f, RowHeight));

                // The three lists are appended together so their indexes stay aligned for Render.
                keyTexts.Add(keyText);
                descTexts.Add(descText);
                rowKeys.Add("keys." + section.Id + "." + action);

                y -= RowHeight;
            }

            // The running y is written back to its column, so the next section in that column
            // starts below this one.
            if (section.RightColumn)
            {
                rightY = y;
            }
            else
            {
                leftY = y;
            }
        }
    }

    /// <summary>
    /// The theme value is read only when a theme exists; otherwise the fallback colour is returned
    /// unchanged.
    /// </summary>
    private Color Themed(Func<UiTheme, Color> pick, Color fallback)
    {
        if (theme == null)
        {
            return fallback;
        }

        return pick(theme);
    }

    /// <summary>
    /// Every button made here gets the fixed CloseButtonSize. The label is handed out so Render can
    /// set its text.
    /// </summary>
    private Button CreateButton(string name, Transform parent, Color color, Vector2 position, out TMP_Text label)
    {
        GameObject buttonObject = CreateImage(name, parent, color);
        SetRect(buttonObject.transform as RectTransform, position, CloseButtonSize);

        Button button = buttonObject.AddComponent<Button>();
        button.targetGraphic = buttonObject.GetComponent<Image>();
        buttonObject.AddComponent<UiClickSound>();

        label = CreateText("Label", buttonObject.transform, font, 30f, Color.white);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform);

        return button;
    }

    private static GameObject CreateImage(string name, Transform parent, Color color)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
        obj.transform.SetParent(parent, false);
        obj.GetComponent<Image>().color = color;
        return obj;
    }

    /// <summary>
    /// Text is centred by default and ignores raycasts, so labels never take clicks away from the
    /// buttons they sit on.
    /// </summary>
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
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Anchoring to the parent's centre makes position an offset from that centre, which is what
    /// all the layout numbers above assume.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
