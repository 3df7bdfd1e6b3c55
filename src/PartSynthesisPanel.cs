/*
 * Builds an open button and a hidden popup at runtime under this object's RectTransform, then
 * fills the popup with a grid of synthesis cells: one row per material rarity that has a recipe
 * row, one column per part line. Start builds only when a table is assigned, Open shows the popup
 * and renders it, and inventory or language events re-render it while it is visible. Each cell's
 * button calls PartSynthesisService.TrySynthesize, which raises the inventory event, so the grid
 * redraws with new counts and the status line names lastMade. Render reads fields that Build
 * assigns, so it must never run before Build.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// ================================================================
// パーツ合成の画面（開くボタンとポップアップを実行時に組み立てる）
// ================================================================
public class PartSynthesisPanel : MonoBehaviour
{
    [Tooltip("合成の表(Assets/Data/Items/PartSynthesis.asset)")]
    [SerializeField] private PartSynthesisTable table;

    [Tooltip("色・フォント・ボタンの形(Assets/UI/UiTheme.asset)")]
    [SerializeField] private UiTheme theme;

    /// <summary>表の列に並べるパーツのライン</summary>
    private static readonly UpgradeType[] Lines = { UpgradeType.Attack, UpgradeType.AttackSpeed, UpgradeType.Range };

    /// <summary>
    /// Offset from the top-right corner, because Build anchors the open button there with its pivot
    /// on the button's right edge.
    /// </summary>
    private static readonly Vector2 OpenButtonPosition = new Vector2(-490f, -44f);
    private static readonly Vector2 OpenButtonSize = new Vector2(220f, 58f);
    private static readonly Vector2 BoxSize = new Vector2(1480f, 920f);
    /// <summary>
    /// The grid width derives from this: 3 × 450 + 2 × 14 = 1378. That fits inside the 1380-wide
    /// band used by the title, description and status texts.
    /// </summary>
    private static readonly Vector2 CellSize = new Vector2(450f, 104f);
    private static readonly Vector2 CellButtonSize = new Vector2(110f, 64f);

    private const float CellSpacing = 14f;
    private const float CellFontSize = 24f;
    private const float TitleSize = 50f;
    /// <summary>
    /// Used with overrideSorting on the popup's own Canvas, so the popup draws above canvases with
    /// a lower order.
    /// </summary>
    private const int PopupSortingOrder = 150;

    private GameObject popupRoot;
    private RectTransform grid;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text descText;
    private TMP_Text statusText;
    private TMP_Text openLabel;
    private TMP_Text closeLabel;
    /// <summary>
    /// One header per column, created in Build and given its text in Render.
    /// </summary>
    private readonly TMP_Text[] headerTexts = new TMP_Text[Lines.Length];
    /// <summary>
    /// Filled from the theme at the start of Build, before any CreateText call reads it.
    /// </summary>
    private TMP_FontAsset font;

    /// <summary>最後に作ったパーツ（ポップアップの下に表示）</summary>
    private UpgradePartData lastMade;

    /// <summary>
    /// Without a table nothing is built and popupRoot stays null, so Open does nothing and
    /// HandleChanged skips rendering.
    /// </summary>
    private void Start()
    {
        if (table == null)
        {
            Debug.LogWarning("[合成] PartSynthesisTable が未設定なので、パーツ合成のボタンを出しません。", this);
            return;
        }
        Build();
    }

    /// <summary>
    /// Handlers are attached even before Start builds, so HandleChanged null-checks everything it
    /// touches.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnInventoryChanged += HandleChanged;
        Loc.OnLanguageChanged += HandleChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnInventoryChanged -= HandleChanged;
        Loc.OnLanguageChanged -= HandleChanged;
    }

    /// <summary>ポップアップを開く</summary>
    public void Open()
    {
        if (popupRoot == null)
        {
            return;
        }
        // Cleared on each open, so the status line stays empty until something is made in this
        // session of the popup.
        lastMade = null;
        popupRoot.SetActive(true);
        Render();
        GameEvents.RaiseHomePopupOpened(HomeGuideTopic.PartSynthesis);
    }

    /// <summary>ポップアップを閉じる</summary>
    public void Close()
    {
        // The activeSelf check makes the closed event fire only on a real change from shown to
        // hidden.
        if (popupRoot != null && popupRoot.activeSelf)
        {
            popupRoot.SetActive(false);
            GameEvents.RaiseHomePopupClosed(HomeGuideTopic.PartSynthesis);
        }
    }

    private void HandleChanged()
    {
        // The open button's label is refreshed even while the popup is closed, so a language
        // change reaches it too.
        if (openLabel != null)
        {
            openLabel.text = Loc.Get("synth.open");
        }
        if (popupRoot != null && popupRoot.activeSelf)
        {
            Render();
        }
    }

    /// <summary>文字と表の中身を作り直す</summary>
    private void Render()
    {
        titleText.text = Loc.Get("synth.title");
        subText.text = Loc.Get("sub.synth");
        descText.text = Loc.Get("synth.desc");
        closeLabel.text = Loc.Get("options.close");

        ItemCatalog catalog = table.Catalog;
        for (int i = 0; i < Lines.Length; i++)
        {
            // The Common part of each line supplies that line's name key. Without a catalog or
            // part, the enum name is shown instead.
            UpgradePartData part = catalog != null ? catalog.FindPart(Lines[i], ItemRarity.Common) : null;
            headerTexts[i].text = part != null ? Loc.Get(part.LineNameKey) : Lines[i].ToString();
        }

        // Names the last made part, coloured by its rarity, or shows nothing when no part was made
        // since opening.
        statusText.text = lastMade != null && catalog != null
            ? Loc.Get("synth.done", Colored(catalog.GetDisplayName(lastMade), catalog.GetRarityColor(lastMade.Rarity)))
            : string.Empty;

        // Goes backwards and detaches each child before Destroy. Destroy takes effect only at the
        // end of the frame, so without detaching, the GridLayoutGroup would still lay out the old
        // cells beside the new ones.
        for (int i = grid.childCount - 1; i >= 0; i--)
        {
            Transform child = grid.GetChild(i);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }

        // With no catalog the grid is left empty after clearing.
        if (catalog == null)
        {
            return;
        }

        // Legendary is excluded because it cannot be a material, and rarities with no recipe row
        // get no row at all. With the four default rows (Common to Epic) this adds 4 × 3 = 12
        // cells in rarity-then-line order, which fills the grid's four-row height.
        for (ItemRarity rarity = ItemRarity.Common; rarity < ItemRarity.Legendary; rarity++)
        {
            if (table.Find(rarity) == null)
            {
                continue;
            }
            foreach (UpgradeType line in Lines)
            {
                // FindPart may return null; CreateCell still adds a "-" cell so the columns stay
                // aligned.
                CreateCell(catalog, catalog.FindPart(line, rarity));
            }
        }
    }

    /// <summary>材料1種類ぶんのマス（材料・できるもの・合成ボタン）</summary>
    private void CreateCell(ItemCatalog catalog, UpgradePartData material)
    {
        // Adds a grid cell showing the material's rarity, owned count and cost, plus the result's
        // rarity and owned count, with a synthesis button wired to this material.
        Image cell = UiRuntimeKit.CreateImage("Cell", grid, theme != null ? theme.PanelSprite : null,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)), false);
        UiRuntimeKit.StylePanel(cell, theme, false);

        TMP_Text text = CreateText("Text", cell.transform, CellFontSize, Themed(t => t.TextColor, Color.white));
        text.alignment = TextAlignmentOptions.Left;
        text.enableAutoSizing = true;
        text.fontSizeMin = 14f;
        text.fontSizeMax = CellFontSize;
        UiRuntimeKit.Stretch(text.rectTransform, 0f);
        text.rectTransform.offsetMin = new Vector2(16f, 6f);
        // The right inset reserves the button width plus margin (110 + 24 = 134) so the text never
        // runs under the button.
        text.rectTransform.offsetMax = new Vector2(-(CellButtonSize.x + 24f), -6f);

        // With no part or no recipe, the cell shows "-" and gets no button.
        if (material == null || !table.TryGetRecipe(material, out UpgradePartData result, out int cost))
        {
            text.text = "-";
            return;
        }

        RarityTable rarityTable = catalog.RarityTable;
        string materialRarity = rarityTable != null ? rarityTable.GetDisplayName(material.Rarity) : material.Rarity.ToString();
        string resultRarity = rarityTable != null ? rarityTable.GetDisplayName(result.Rarity) : result.Rarity.ToString();

        int owned = SaveManager.Data.GetItemCount(material.Id);
        // Example: owned 2, cost 3 gives enough = false, so the count is drawn in the danger
        // colour and the button is disabled.
        bool enough = owned >= cost;
        string ownedText = enough
            ? owned.ToString()
            : Colored(owned.ToString(), Themed(t => t.DangerColor, new Color(0.9f, 0.25f, 0.2f, 1f)));

        text.text = Loc.Get("synth.material", Colored(materialRarity, catalog.GetRarityColor(material.Rarity)), ownedText, cost)
            + "\n"
            + Loc.Get("synth.result", Colored(resultRarity, catalog.GetRarityColor(result.Rarity)), SaveManager.Data.GetItemCount(result.Id));

        // 合成ボタン（マスの右端）
        Image buttonImage = UiRuntimeKit.CreateImage("SynthButton", cell.transform, null,
            Themed(t => t.PanelColor, new Color(0.2f, 0.22f, 0.26f, 1f)), true);
        // Anchored at the cell's right middle with its pivot on the right edge, 12 units in from
        // the edge.
        RectTransform buttonRect = buttonImage.rectTransform;
        buttonRect.anchorMin = new Vector2(1f, 0.5f);
        buttonRect.anchorMax = new Vector2(1f, 0.5f);
        buttonRect.pivot = new Vector2(1f, 0.5f);
        buttonRect.anchoredPosition = new Vector2(-12f, 0f);
        buttonRect.sizeDelta = CellButtonSize;

        Button button = buttonImage.gameObject.AddComponent<Button>();
        button.targetGraphic = buttonImage;
        UiRuntimeKit.StyleButton(button, buttonImage, theme);
        // Reflects the counts at render time. Each inventory change re-renders, so the state is
        // updated after every synthesis.
        button.interactable = enough;
        // Every synthesis button gets the same tutorial mark.
        TutorialAnchor.Mark(button, TutorialHighlightTarget.SynthesisButton);

        TMP_Text label = CreateText("Label", buttonImage.transform, CellFontSize, Themed(t => t.TextColor, Color.white));
        label.fontStyle = FontStyles.Bold;
        label.text = Loc.Get("synth.button");
        UiRuntimeKit.Stretch(label.rectTransform, 0f);

        button.onClick.AddListener(() =>
        {
            // lastMade is set before the call, so a render that runs during TrySynthesize, such as
            // one from the inventory event it raises, already names the new part. On failure the
            // previous value is restored.
            UpgradePartData previous = lastMade;
            lastMade = result;
            // material and result are captured per cell, so each button synthesizes its own row
            // and line.
            if (PartSynthesisService.TrySynthesize(table, material, out _))
            {
                GameEvents.RaiseSoundRequested(SoundId.Stamp);
                return;
            }
            lastMade = previous;
        });
    }

    /// <summary>開くボタンとポップアップを組み立てる</summary>
    private void Build()
    {
        // Must come first, because CreateText reads font.
        font = theme != null ? theme.Font : null;
        RectTransform root = (RectTransform)transform;

        // 開くボタン
        Image openImage = UiRuntimeKit.CreateImage("OpenButton", root, null,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)), true);
        RectTransform openRect = openImage.rectTransform;
        // Top-right anchor; the offset is OpenButtonPosition.
        openRect.anchorMin = Vector2.one;
        openRect.anchorMax = Vector2.one;
        openRect.pivot = new Vector2(1f, 0.5f);
        openRect.anchoredPosition = OpenButtonPosition;
        openRect.sizeDelta = OpenButtonSize;

        Button openButton = openImage.gameObject.AddComponent<Button>();
        openButton.targetGraphic = openImage;
        UiRuntimeKit.StyleSlantButton(openButton, openImage, theme);

        openLabel = CreateText("Label", openImage.transform, 26f, Themed(t => t.TextColor, Color.white));
        openLabel.fontStyle = FontStyles.Bold;
        openLabel.text = Loc.Get("synth.open");
        UiRuntimeKit.Stretch(openLabel.rectTransform, 0f);
        openButton.onClick.AddListener(Open);

        // ポップアップ
        popupRoot = new GameObject("SynthesisPopup", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(Image));
        // SetParent with false keeps local values, so Stretch then fills the root.
        popupRoot.transform.SetParent(root, false);
        UiRuntimeKit.Stretch((RectTransform)popupRoot.transform, 0f);

        Canvas canvas = popupRoot.GetComponent<Canvas>();
        // The popup's own Canvas and GraphicRaycaster let it draw and take clicks above the rest
        // of the UI. Its full-stretch Image dims the screen and blocks clicks behind it.
        canvas.overrideSorting = true;
        canvas.sortingOrder = PopupSortingOrder;
        popupRoot.GetComponent<Image>().color = Themed(t => t.DimColor, new Color(0.01f, 0.012f, 0.016f, 0.72f));

        Image box = UiRuntimeKit.CreateImage("Box", popupRoot.transform, theme != null ? theme.PanelSprite : null,
            Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, 0.97f), new Color(0.075f, 0.082f, 0.095f, 0.97f)), true);
        // Positions inside the box are measured from its centre. With half-height 460, the title
        // sits at 390 and the close button at -385.
        SetRect(box.rectTransform, Vector2.zero, BoxSize);
        UiRuntimeKit.StylePanel(box, theme, true);

        titleText = CreateText("Title", box.transform, TitleSize, Themed(t => t.TextColor, Color.white));
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, 390f), new Vector2(1380f, 70f));

        subText = CreateText("Sub", box.transform, 20f, Color.white);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        SetRect(subText.rectTransform, new Vector2(0f, 346f), new Vector2(1380f, 26f));

        SetRect(UiRuntimeKit.CreateDivider("Divider", box.transform, theme).rectTransform, new Vector2(0f, 322f), new Vector2(1380f, 4f));

        descText = CreateText("Desc", box.transform, CellFontSize, Themed(t => t.SubTextColor, new Color(0.7f, 0.72f, 0.75f, 1f)));
        SetRect(descText.rectTransform, new Vector2(0f, 282f), new Vector2(1380f, 36f));

        // 列の見出し
        float columnStep = CellSize.x + CellSpacing;
        for (int i = 0; i < Lines.Length; i++)
        {
            headerTexts[i] = CreateText("Header_" + Lines[i], box.transform, 26f, Themed(t => t.AccentColor, new Color(0.94f, 0.64f, 0.23f, 1f)));
            headerTexts[i].fontStyle = FontStyles.Bold;
            // step = 450 + 14 = 464, so for three lines the headers sit at x = -464, 0 and 464,
            // above the grid columns.
            SetRect(headerTexts[i].rectTransform, new Vector2((i - 1) * columnStep, 234f), new Vector2(CellSize.x, 36f));
        }

        // 合成の表
        GameObject gridObject = new GameObject("Grid", typeof(RectTransform));
        gridObject.transform.SetParent(box.transform, false);
        grid = (RectTransform)gridObject.transform;
        TutorialAnchor.Mark(grid, TutorialHighlightTarget.SynthesisGrid);
        grid.anchorMin = new Vector2(0.5f, 0.5f);
        grid.anchorMax = new Vector2(0.5f, 0.5f);
        // The top pivot at y 208 makes the grid grow downward. Height = 4 × 104 + 42 = 458, where
        // 42 is three 14-unit gaps, so the grid ends at -250, above the status text at -300.
        grid.pivot = new Vector2(0.5f, 1f);
        grid.anchoredPosition = new Vector2(0f, 208f);
        grid.sizeDelta = new Vector2(CellSize.x * Lines.Length + CellSpacing * (Lines.Length - 1), CellSize.y * 4f + 42f);

        GridLayoutGroup layout = gridObject.AddComponent<GridLayoutGroup>();
        layout.cellSize = CellSize;
        layout.spacing = new Vector2(CellSpacing, CellSpacing);
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        // The column count equals Lines.Length, and Render adds that many cells per rarity, so
        // each row holds one rarity.
        layout.constraintCount = Lines.Length;
        layout.childAlignment = TextAnchor.UpperCenter;

        statusText = CreateText("Status", box.transform, CellFontSize, Themed(t => t.OkColor, new Color(0.45f, 0.85f, 0.45f, 1f)));
        SetRect(statusText.rectTransform, new Vector2(0f, -300f), new Vector2(1380f, 36f));

        // 閉じるボタン
        Image closeImage = UiRuntimeKit.CreateImage("CloseButton", box.transform, null,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)), true);
        SetRect(closeImage.rectTransform, new Vector2(0f, -385f), new Vector2(320f, 80f));

        Button closeButton = closeImage.gameObject.AddComponent<Button>();
        closeButton.targetGraphic = closeImage;
        UiRuntimeKit.StyleButton(closeButton, closeImage, theme);

        closeLabel = CreateText("Label", closeImage.transform, 32f, Themed(t => t.TextColor, Color.white));
        closeLabel.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(closeLabel.rectTransform, 0f);
        closeButton.onClick.AddListener(Close);

        HomeGuideHelpButton.Create(box.transform, theme, font, Vector2.one, HomeGuideHelpButton.PopupCornerPosition, 58f,
            () => GameEvents.RaiseHomeGuideRequested(HomeGuideTopic.PartSynthesis));

        // Stays hidden until Open.
        popupRoot.SetActive(false);
    }

    /// <summary>テーマがあればテーマの色、無ければ予備の色</summary>
    private Color Themed(Func<UiTheme, Color> pick, Color fallback)
    {
        // pick is called only when a theme is set, so it may read theme members freely.
        if (theme == null)
        {
            return fallback;
        }
        return pick(theme);
    }

    private static string Colored(string text, Color color)
    {
        // A TextMeshPro rich-text colour tag without alpha; pure red gives
        // "<color=#FF0000>text</color>".
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color)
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
        text.alignment = TextAlignmentOptions.Center;
        // Labels ignore raycasts so they do not block clicks on the buttons beneath them.
        text.raycastTarget = false;
        return text;
    }

    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Anchors at the parent's centre, so position is an offset from that centre.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
