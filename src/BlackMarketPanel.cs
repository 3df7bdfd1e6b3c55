/*
 * Builds in code a screen-space overlay where the player buys one black-market box or leaves.
 * Create makes the host object and runs Build once, which lays out the dimmed backdrop, the box,
 * the texts and the leave button, then hides it all. When an offer arrives, HandleOffered keeps
 * the event, rebuilds one card per box and fills all texts through RenderTexts; a language change
 * re-renders while open. A card click or the leave button goes through Decide, which hides the
 * screen, forgets the event and raises the closed event with the chosen index, -1 for leaving.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 闇市で開く、箱の中から1つ選ぶ画面。
/// テロップ(RunEventOverlay)は文字だけの画面なので、箱の並びは別に用意する。
/// 開く依頼(GameEvents.OnRunBlackMarketOffered)を聞いて開き、
/// 選んだ結果を GameEvents.RaiseRunBlackMarketClosed で渡す。
/// プレハブは使わず、Create で土台から作る。
/// </summary>
public class BlackMarketPanel : MonoBehaviour
{
    /// <summary>UI の見た目をそろえる共通設定。入れていなければ今の色のまま</summary>
    private UiTheme theme;

    /// <summary>共通設定の字体。無い時は、場面にある文字の字体を使う</summary>
    private TMP_FontAsset font;

    /// <summary>
    /// Layout numbers are in canvas units, with positions measured from the centre of the box.
    /// </summary>
    private const float TitleSize = 50f;
    private const float BoxAlpha = 0.97f;
    private const float CardSpacing = 30f;
    private const float CardY = -60f;
    private static readonly Vector2 BoxSize = new Vector2(1320f, 760f);
    private static readonly Vector2 CardSize = new Vector2(380f, 290f);

    private GameObject root;
    private RectTransform box;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text infoText;
    private TMP_Text leaveLabel;
    private readonly List<Button> cardButtons = new List<Button>();
    private readonly List<TMP_Text> cardNames = new List<TMP_Text>();
    private readonly List<TMP_Text> cardContents = new List<TMP_Text>();
    private readonly List<TMP_Text> cardCosts = new List<TMP_Text>();

    /// <summary>
    /// 共通設定を選んで、この箱を作り、UI を組み立てて返す
    /// </summary>
    public static BlackMarketPanel Create(UiTheme theme = null)
    {
        GameObject host = new GameObject("BlackMarketPanel");
        BlackMarketPanel panel = host.AddComponent<BlackMarketPanel>();
        // AddComponent runs OnEnable at once, so events are subscribed before Build; theme is
        // assigned before Build because Build reads its font and colors.
        panel.theme = theme;
        panel.Build();
        return panel;
    }

    /// <summary>共通設定があればその色、無ければ今の色</summary>
    private Color Themed(System.Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }

    private void OnEnable()
    {
        GameEvents.OnRunBlackMarketOffered += HandleOffered;
        GameEvents.OnGameEnded += HandleGameEnded;
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnRunBlackMarketOffered -= HandleOffered;
        GameEvents.OnGameEnded -= HandleGameEnded;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    // ────────────────── 開く

    private RunEventData shownEvent;

    /// <summary>中身の表示に必要な材（箱・題名・グレード色）をつけて開く</summary>
    private void HandleOffered(RunEventData data)
    {
        if (data == null)
        {
            return;
        }

        // Cards are rebuilt for each offer, so the number of boxes may differ between markets.
        int count = data.MarketBoxes.Count;
        shownEvent = data;
        BuildCards(count);
        RenderTexts();
        root.SetActive(true);
    }

    private void HandleLanguageChanged()
    {
        // Re-renders only while visible; a hidden panel gets fresh text with the next offer.
        if (root != null && root.activeSelf && shownEvent != null)
        {
            RenderTexts();
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Closes without raising the closed event and drops any open offer.
        root.SetActive(false);
        shownEvent = null;
    }

    private void RenderTexts()
    {
        titleText.text = Loc.Get(shownEvent.TitleKey);
        subText.text = Loc.Get("sub.market");
        infoText.text = shownEvent.BuildDescription(0);
        leaveLabel.text = Loc.Get(shownEvent.DeclineKey);

        // Without an item catalog, the rarity shows as the enum name in white.
        ItemCatalog catalog = RunState.ItemCatalog;
        Color payableColor = Themed(t => t.AccentColor, new Color(0.94f, 0.64f, 0.23f, 1f));
        Color unpayableColor = Themed(t => t.DangerColor, new Color(1f, 0.3f, 0.25f, 1f));

        IReadOnlyList<BlackMarketBox> boxes = shownEvent.MarketBoxes;
        // Stops at the shorter list; cards were built from the same count, so here both match.
        for (int i = 0; i < cardButtons.Count && i < boxes.Count; i++)
        {
            BlackMarketBox boxInfo = boxes[i];
            if (boxInfo == null)
            {
                // A null entry keeps its card but makes it unclickable, and its texts stay empty.
                cardButtons[i].interactable = false;
                continue;
            }

            string rarityName = catalog != null ? catalog.GetRarityName(boxInfo.MinRarity) : boxInfo.MinRarity.ToString();
            Color rarityColor = catalog != null ? catalog.GetRarityColor(boxInfo.MinRarity) : Color.white;
            // Payable means cost at most the unsecured loot: cost 200 with 200 unsecured is
            // payable, with 199 the card is disabled and its cost shown in the danger color.
            bool payable = boxInfo.Cost <= RunLoot.Unsecured;

            cardNames[i].text = Loc.Get(boxInfo.NameKey);
            cardContents[i].text = Loc.Get("event.market.box_content",
                "<color=#" + ColorUtility.ToHtmlStringRGB(rarityColor) + ">" + rarityName + "</color>");
            cardCosts[i].text = payable
                ? Loc.Get(shownEvent.AcceptKey, boxInfo.Cost)
                : Loc.Get("event.market.short", boxInfo.Cost);
            cardCosts[i].color = payable ? payableColor : unpayableColor;
            cardButtons[i].interactable = payable;
        }
    }

    // ────────────────── 決定

    private void Decide(int boxIndex)
    {
        // A null event means the screen was already answered, so later clicks are ignored.
        if (shownEvent == null)
        {
            return;
        }

        // Hiding and clearing happen before raising, so a listener that opens a new offer at once
        // is not undone afterward.
        RunEventData data = shownEvent;
        shownEvent = null;
        root.SetActive(false);
        GameEvents.RaiseRunBlackMarketClosed(data, boxIndex);
    }

    private void BuildCards(int count)
    {
        // Destroy takes effect at the end of the frame; the lists are cleared right away so they
        // hold only the new cards.
        foreach (Button button in cardButtons)
        {
            if (button != null)
            {
                Destroy(button.gameObject);
            }
        }

        cardButtons.Clear();
        cardNames.Clear();
        cardContents.Clear();
        cardCosts.Clear();

        // Cards are centred as a row: for 3 cards the width is 3*380 + 2*30 = 1200, so x is -410,
        // 0 and 410.
        float totalWidth = count * CardSize.x + Mathf.Max(0, count - 1) * CardSpacing;
        Color catalogText = Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f));

        for (int i = 0; i < count; i++)
        {
            float x = -totalWidth * 0.5f + CardSize.x * 0.5f + i * (CardSize.x + CardSpacing);

            GameObject card = CreateImage("Card" + i, box, Themed(t => t.PanelLightColor,
                new Color(0.13f, 0.14f, 0.16f, 0.96f)));
            SetRect(card.GetComponent<RectTransform>(), new Vector2(x, CardY), CardSize);
            Button button = card.AddComponent<Button>();
            button.targetGraphic = card.GetComponent<Image>();
            UiRuntimeKit.StyleInstrumentCard(button, (Image)button.targetGraphic, theme);
            // Copying i gives each listener its own index; the for-loop variable is shared across
            // iterations.
            int capturedIndex = i;
            button.onClick.AddListener(() => Decide(capturedIndex));

            TMP_Text name = CreateText("Name", card.transform, font, 40f, catalogText);
            name.fontStyle = FontStyles.Bold;
            // The name sits near the card's top: 290/2 - 50 = 95 above the card's centre.
            SetRect(name.rectTransform,
                new Vector2(0f, CardSize.y * 0.5f - TitleSize),
                new Vector2(CardSize.x - CardSpacing, 56f));

            TMP_Text content = CreateText("Content", card.transform, font, 26f, catalogText);
            SetRect(content.rectTransform,
                new Vector2(0f, 0f),
                new Vector2(CardSize.x - CardSpacing, 100f));

            TMP_Text cost = CreateText("Cost", card.transform, font, CardSpacing, catalogText);
            cost.fontStyle = FontStyles.Bold;
            // The cost sits near the card's bottom: -145 + 45 = -100 from the card's centre.
            SetRect(cost.rectTransform,
                new Vector2(0f, -CardSize.y * 0.5f + 45f),
                new Vector2(CardSize.x - CardSpacing, 46f));

            cardButtons.Add(button);
            cardNames.Add(name);
            cardContents.Add(content);
            cardCosts.Add(cost);
        }
    }

    // ────────────────── UI を作る（RunEventOverlay と同じ流儀）

    private void Build()
    {
        // Font comes from the theme first, else from any TMP text in the scene, inactive ones
        // included; with neither, new texts keep the TextMeshPro default.
        font = theme != null ? theme.Font : null;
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
        // Sorting order 200 draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 200;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());

        root = new GameObject("Root", typeof(RectTransform), typeof(Image));
        root.transform.SetParent(canvasObject.transform, false);
        // The root image covers the whole canvas, dimming the scene behind the box and taking
        // pointer hits.
        Stretch(root.GetComponent<RectTransform>());
        root.GetComponent<Image>().color = Themed(t => t.DimColor,
            new Color(0.01f, 0.012f, 0.016f, 0.72f));

        GameObject boxObject = CreateImage("Box", root.transform, Themed(t => WithAlpha(t.PanelColor, BoxAlpha),
            new Color(0.075f, 0.082f, 0.095f, 0.95f)));
        box = boxObject.GetComponent<RectTransform>();
        box.sizeDelta = BoxSize;
        UiRuntimeKit.StyleInstrumentPanel(boxObject.GetComponent<Image>(), theme, true, BoxAlpha);

        // topY is half the box height, 380: title, sub label, divider and info are placed down
        // from the top edge, the leave button up from the bottom.
        float topY = BoxSize.y * 0.5f;

        titleText = CreateText("Title", box, font, TitleSize, Themed(t => t.TextColor,
            new Color(0.92f, 0.93f, 0.95f, 1f)));
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, topY - 70f), new Vector2(1240f, 70f));

        subText = CreateText("Sub", box, font, 20f, Color.white);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        UiRuntimeKit.StyleInstrumentTag(subText, theme);
        SetRect(subText.rectTransform, new Vector2(0f, topY - 114f), new Vector2(1240f, 26f));

        Image divider = UiRuntimeKit.CreateDivider("Divider", box, theme);
        SetRect(divider.rectTransform, new Vector2(0f, topY - 138f), new Vector2(1220f, 4f));
        UiRuntimeKit.StyleInstrumentDivider(divider, theme);

        infoText = CreateText("Info", box, font, 26f, Themed(t => t.TextColor,
            new Color(0.92f, 0.93f, 0.95f, 1f)));
        SetRect(infoText.rectTransform, new Vector2(0f, topY - 215f), new Vector2(1220f, 130f));

        GameObject leave = CreateImage("LeaveButton", box, Themed(t => t.PanelLightColor,
            new Color(0.13f, 0.14f, 0.16f, 0.96f)));
        SetRect(leave.GetComponent<RectTransform>(), new Vector2(0f, -topY + 70f), new Vector2(340f, 86f));
        Button leaveButton = leave.AddComponent<Button>();
        leaveButton.targetGraphic = leave.GetComponent<Image>();
        leaveLabel = CreateText("Label", leave.transform, font, 36f, Color.white);
        leaveLabel.fontStyle = FontStyles.Bold;
        Stretch(leaveLabel.rectTransform);
        UiRuntimeKit.StyleSlantButton(leaveButton, (Image)leaveButton.targetGraphic, theme);
        // -1 tells listeners that no box was chosen.
        leaveButton.onClick.AddListener(() => Decide(-1));

        root.SetActive(false);
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        // Color is a struct, so the caller's value is unchanged.
        color.a = alpha;
        return color;
    }

    private static GameObject CreateImage(string name, Transform parent, Color color)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
        obj.transform.SetParent(parent, false);
        obj.GetComponent<Image>().color = color;
        return obj;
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
        // Texts take no raycasts, so clicks on card labels reach the card's button image.
        text.raycastTarget = false;
        return text;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Centre anchors make anchoredPosition an offset from the parent's centre and sizeDelta
        // the actual size.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
