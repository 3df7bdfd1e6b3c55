/*
 * Builds a home-screen button and, at runtime, an inventory popup with two tabs: a parts grid
 * where parts can be synthesized, and a weapon list where weapons can be dismantled one at a time
 * or in bulk. Start builds the UI once, and only when the synthesis table and its catalog are set.
 * Open and Close toggle the popup and raise the home-popup events. Render re-reads every label and
 * redraws the active tab; it runs on open, on a tab switch, and when inventory, equip or language
 * events fire while the popup is open. Both dismantle paths share one confirm overlay, whose
 * pending fields tell ConfirmDismantle which action to run.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// ホーム画面のボタンから開く「持ち物」ポップアップ。
/// 強化タブでは強化パーツを3列×レアリティごとの段の表で見せ、その場で合成できる。
/// 武器タブでは持っている武器の一覧を出し、1本ずつ、または未装備のものをまとめて分解できる。
/// </summary>
public class InventoryPanel : MonoBehaviour
{
    /// <summary>
    /// The current tab is held in the tab field. It starts at Parts, the enum's first member, and
    /// survives Close and Open, so the popup reopens on the last tab shown.
    /// </summary>
    private enum Tab { Parts, Weapons }

    /// <summary>
    /// Start checks this table and its Catalog. Without both, nothing is built and the panel does
    /// nothing.
    /// </summary>
    [Tooltip("合成の表(Assets/Data/Items/PartSynthesis.asset)。アイテムのカタログもここから取る")]
    [SerializeField] private PartSynthesisTable table;
    /// <summary>
    /// Every use of the theme checks for null and falls back to fixed colors. Without a theme the
    /// panel still builds, and labels keep the TextMeshPro default font.
    /// </summary>
    [Tooltip("色・フォント・ボタンの形(Assets/UI/UiTheme.asset)")]
    [SerializeField] private UiTheme theme;

    /// <summary>
    /// Sets the column order of the parts grid and of headerTexts. The grid's column count, its
    /// width and the header offsets all derive from this array's length of three.
    /// </summary>
    private static readonly UpgradeType[] Lines =
    {
        UpgradeType.Attack, UpgradeType.AttackSpeed, UpgradeType.Range,
    };

    /// <summary>
    /// This is an offset from the parent's top-right anchor. Because the pivot is on the button's
    /// right edge, that edge sits 730 units left of the corner and 44 below it.
    /// </summary>
    private static readonly Vector2 OpenButtonPosition = new Vector2(-730f, -44f);
    private static readonly Vector2 OpenButtonSize = new Vector2(200f, 58f);
    private static readonly Vector2 BoxSize = new Vector2(1480f, 920f);
    private static readonly Vector2 TabSize = new Vector2(240f, 56f);
    private const  float ContentWidth = 1380f;                       // 枠の中身に使える幅
    /// <summary>
    /// With CellSpacing at 10, one column step is 450 + 10 = 460. BuildPartsTab uses that step to
    /// place the headers.
    /// </summary>
    private static readonly Vector2 CellSize = new Vector2(450f, 84f);
    private static readonly Vector2 CellButtonSize = new Vector2(110f, 56f);
    private const  float TitleSize = 50f;
    private const  float CellFontSize = 22f;
    private const  float CellSpacing = 10f;
    private static readonly Vector2 ConfirmBoxSize = new Vector2(980f, 460f);
    private static readonly Vector2 ConfirmButtonSize = new Vector2(280f, 70f);
    /// <summary>
    /// Applied to the popup's own Canvas with overrideSorting on, so the popup draws above canvases
    /// sorted lower.
    /// </summary>
    private const  int PopupSortingOrder = 150;

    /// <summary>
    /// Filled by BuildPartsTab and relabelled by RenderParts; index i matches Lines[i].
    /// </summary>
    private readonly TMP_Text[] headerTexts = new TMP_Text[Lines.Length];

    private Tab tab;
    private GameObject popupRoot;
    private GameObject partsRoot;
    private GameObject weaponsRoot;
    private RectTransform grid;
    private RectTransform weaponList;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text descText;
    private TMP_Text statusText;
    private TMP_Text weaponEmptyText;
    private TMP_Text openLabel;
    private TMP_Text closeLabel;
    private Image partsTabImage;
    private Image weaponsTabImage;
    private TMP_Text partsTabLabel;
    private TMP_Text weaponsTabLabel;
    private TMP_FontAsset font;
    /// <summary>
    /// The last successful synthesis result, shown in statusText. Open and ShowTab clear it.
    /// </summary>
    private UpgradePartData lastMade;
    private TMP_Text weaponStatusText;
    private GameObject confirmRoot;
    private TMP_Text confirmTitleText;
    private TMP_Text confirmText;
    private TMP_Text confirmWarnText;
    private TMP_Text confirmOkLabel;
    private TMP_Text confirmCancelLabel;
    /// <summary>
    /// Confirm-overlay state: pendingWeapon holds the target of a single dismantle, and pendingBulk
    /// flags the bulk one. HideConfirm clears both.
    /// </summary>
    private WeaponInstance pendingWeapon;
    /// <summary>
    /// An already-localized result line that RenderWeapons shows on the weapons tab. Null shows an
    /// empty line.
    /// </summary>
    private string lastDismantled;
    private Button bulkButton;
    private TMP_Text bulkLabel;
    private bool pendingBulk;

    private void Start()
    {
        // If this returns, Build never runs and popupRoot stays null. Open then returns at once,
        // and HandleChanged skips both of its updates.
        if (table == null || table.Catalog == null)
        {
            Debug.LogWarning("[持ち物] PartSynthesisTable(とそのカタログ)が未設定なので、持ち物のボタンを出しません。", this);
            return;
        }

        Build();
    }

    private void OnEnable()
    {
        // OnEnable runs before Start, so these handlers can fire before Build has created
        // anything. The null checks in HandleChanged cover that case.
        GameEvents.OnInventoryChanged += HandleChanged;
        GameEvents.OnWeaponEquipChanged += HandleEquipChanged;
        Loc.OnLanguageChanged += HandleChanged;
    }

    private void OnDisable()
    {
        // Removes exactly the handlers added in OnEnable, so a disabled panel gets no more event
        // calls.
        GameEvents.OnInventoryChanged -= HandleChanged;
        GameEvents.OnWeaponEquipChanged -= HandleEquipChanged;
        Loc.OnLanguageChanged -= HandleChanged;
    }

    public void Open()
    {
        if (popupRoot == null)
        {
            return;
        }

        // Results from a previous visit are dropped and any confirmation is closed before the
        // popup is shown and drawn.
        lastMade = null;
        lastDismantled = null;
        HideConfirm();
        popupRoot.SetActive(true);
        Render();
        GameEvents.RaiseHomePopupOpened(HomeGuideTopic.Inventory);
    }

    public void Close()
    {
        HideConfirm();
        // The closed event is raised only when the popup was actually showing. A second Close, or
        // a Close before Build, raises nothing.
        if (popupRoot != null && popupRoot.activeSelf)
        {
            popupRoot.SetActive(false);
            GameEvents.RaiseHomePopupClosed(HomeGuideTopic.Inventory);
        }
    }

    private void ShowTab(Tab next)
    {
        tab = next;
        lastMade = null;                 // 直前の結果表示はタブを切り替えたら消す
        lastDismantled = null;
        // Closing the confirm here keeps a pending dismantle from carrying over into the other
        // tab.
        HideConfirm();
        Render();
    }

    /// <summary>
    /// The unit id is ignored; any equip change triggers the same redraw as an inventory change.
    /// </summary>
    private void HandleEquipChanged(string unitId) => HandleChanged();

    private void HandleChanged()
    {
        if (openLabel != null)
        {
            // The open button's label is refreshed even while the popup is closed, so a language
            // change reaches it as well.
            openLabel.text = Loc.Get("inv.open");
        }

        // A closed popup is not redrawn here; Open redraws it when it is shown.
        if (popupRoot != null && popupRoot.activeSelf)
        {
            Render();
        }
    }

    private void Render()
    {
        // Labels are re-read from Loc on every call. This is how a language change reaches text
        // that Build created only once.
        titleText.text = Loc.Get("inv.title");
        subText.text = Loc.Get("sub.inventory");
        closeLabel.text = Loc.Get("options.close");
        partsTabLabel.text = Loc.Get("inv.tab.parts");
        // The number of owned weapons is passed as a format argument for the tab label.
        weaponsTabLabel.text = Loc.Get("inv.tab.weapons", SaveManager.Data.Weapons.Count);

        // The selected tab gets the accent color and the other tab the light panel color. The
        // fallback colors apply only when there is no theme.
        Color on = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f);
        Color off = theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f);
        partsTabImage.color = tab == Tab.Parts ? on : off;
        weaponsTabImage.color = tab == Tab.Weapons ? on : off;

        // Only the active tab's root stays visible, and only that tab is redrawn below.
        partsRoot.SetActive(tab == Tab.Parts);
        weaponsRoot.SetActive(tab == Tab.Weapons);

        if (tab == Tab.Parts)
        {
            descText.text = Loc.Get("inv.parts.desc");
            RenderParts();
        }
        else
        {
            descText.text = Loc.Get("inv.weapons.desc");
            RenderWeapons();
        }
    }

    // 強化タブの表。レアリティごとに1段、種類ごとに3列で並べる。
    private void RenderParts()
    {
        // Each header takes its line name from that line's Common part. If there is no Common
        // part, the enum name is shown instead.
        ItemCatalog catalog = table.Catalog;

        for (int i = 0; i < Lines.Length; i++)
        {
            UpgradePartData sample = catalog.FindPart(Lines[i], ItemRarity.Common);
            headerTexts[i].text = sample != null ? Loc.Get(sample.LineNameKey) : Lines[i].ToString();
        }

        // Shows the last result name in its rarity color, or clears the line when there is none.
        statusText.text = lastMade != null
            ? Loc.Get("synth.done", Colored(catalog.GetDisplayName(lastMade), catalog.GetRarityColor(lastMade.Rarity)))
            : string.Empty;

        UiRuntimeKit.ClearChildren(grid);
        // One grid row per rarity, walked in enum order from Common to Legendary inclusive. The
        // grid's fixed column count turns every Lines.Length cells into a new row.
        for (ItemRarity rarity = ItemRarity.Common; rarity <= ItemRarity.Legendary; rarity++)
        {
            foreach (UpgradeType line in Lines)
            {
                // FindPart may return null. CreatePartCell still adds a placeholder cell in that
                // case, so every row keeps one cell per column and the columns stay aligned.
                CreatePartCell(catalog, catalog.FindPart(line, rarity));
            }
        }
    }

    /// <summary>
    /// Adds one cell under grid, and the grid's layout positions it. What the cell shows depends on
    /// whether the part exists, how many are owned, and whether a recipe exists.
    /// </summary>
    private void CreatePartCell(ItemCatalog catalog, UpgradePartData part)
    {
        Image background = UiRuntimeKit.CreateImage(
            "Cell", grid, theme != null ? theme.PanelSprite : null,
            theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f), false);
        UiRuntimeKit.StylePanel(background, theme, false);

        TMP_Text text = CreateText("Text", background.transform, CellFontSize,
            theme != null ? theme.TextColor : Color.white);
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableAutoSizing = true;                // 名前と数と次の行が長くても枠に収める
        text.fontSizeMin = 12f;
        text.fontSizeMax = CellFontSize;
        UiRuntimeKit.Stretch(text.rectTransform, 0f);
        // Insets the stretched text by 16 on the left and 4 at the bottom. The right inset is set
        // below, once it is known whether a button is needed.
        text.rectTransform.offsetMin = new Vector2(16f, 4f);

        if (part == null)
        {
            // A missing part shows a dash and gets no button.
            text.text = "-";
            return;
        }

        RarityTable rarityTable = catalog.RarityTable;
        string rarityName = rarityTable != null ? rarityTable.GetDisplayName(part.Rarity) : part.Rarity.ToString();
        // The owned count is read from save data on every render.
        int owned = SaveManager.Data.GetItemCount(part.Id);
        string head = Loc.Get("inv.part.count", Colored(rarityName, catalog.GetRarityColor(part.Rarity)), owned);

        // need is compared with the owned count and shown as the required amount; result is the
        // part the recipe makes.
        if (!table.TryGetRecipe(part, out UpgradePartData result, out int need))
        {
            text.rectTransform.offsetMax = new Vector2(-16f, -4f);
            text.text = head;            // 合成先のないパーツは数だけ出し、ボタンは置かない
            return;
        }

        // A right inset of 110 + 24 = 134 keeps the text clear of the button. The button spans
        // from 122 to 12 in from the cell's right edge, which leaves a 12-unit gap.
        text.rectTransform.offsetMax = new Vector2(-(CellButtonSize.x + 24f), -4f);

        string resultName = rarityTable != null ? rarityTable.GetDisplayName(result.Rarity) : result.Rarity.ToString();
        // Example: owning 3 with need at 4 makes enough false, so the 4 is drawn in the danger
        // color and the button is disabled.
        bool enough = owned >= need;
        string needText = enough ? need.ToString()
            : Colored(need.ToString(), theme != null ? theme.DangerColor : new Color(0.9f, 0.25f, 0.2f, 1f));
        // The recipe line goes under the count line, shrunk to 85% with a TextMeshPro size tag.
        text.text = $"{head}\n<size=85%>{Loc.Get("inv.part.synth",
            needText, Colored(resultName, catalog.GetRarityColor(result.Rarity)))}</size>";

        Image button = UiRuntimeKit.CreateImage(
            "SynthButton", background.transform, null,
            theme != null ? theme.PanelColor : new Color(0.2f, 0.22f, 0.26f, 1f));
        RectTransform rect = button.rectTransform;
        rect.anchorMin = new Vector2(1f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(-12f, 0f);
        rect.sizeDelta = CellButtonSize;

        Button component = button.gameObject.AddComponent<Button>();
        component.targetGraphic = button;
        UiRuntimeKit.StyleButton(component, button, theme);
        component.interactable = enough;
        // Every cell that has a recipe marks its button as the tutorial's cell-button target.
        TutorialAnchor.Mark(component, TutorialHighlightTarget.InventoryCellButton);

        TMP_Text label = CreateText("Label", button.transform, CellFontSize,
            theme != null ? theme.TextColor : Color.white);
        label.fontStyle = FontStyles.Bold;
        label.text = Loc.Get("synth.button");
        UiRuntimeKit.Stretch(label.rectTransform, 0f);

        // The lambda captures this cell's part and result, so each button synthesizes its own
        // cell's part. The handler never calls Render itself, so any redraw that shows lastMade
        // comes through HandleChanged.
        component.onClick.AddListener(() =>
        {
            // 合成後の出し直しで結果を表示できるよう、先に結果を入れておく。失敗したら戻す。
            UpgradePartData shownBefore = lastMade;
            lastMade = result;
            if (PartSynthesisService.TrySynthesize(table, part, out _))
            {
                GameEvents.RaiseSoundRequested(SoundId.Stamp);
            }
            else
            {
                // Restoring the previous value means a failed click leaves the status line
                // unchanged.
                lastMade = shownBefore;
            }
        });
    }

    private void RenderWeapons()
    {
        UiRuntimeKit.ClearChildren(weaponList);

        // The list is cleared and rebuilt from the sorted save data on every render.
        List<WeaponInstance> list = WeaponCardBuilder.Sort(SaveManager.Data.Weapons);
        // The empty message appears only when no weapons are owned.
        weaponEmptyText.gameObject.SetActive(list.Count == 0);
        weaponEmptyText.text = Loc.Get("inv.weapons.empty");

        weaponStatusText.text = lastDismantled ?? string.Empty;
        bulkLabel.text = Loc.Get("dismantle.bulk.button");
        // The bulk button is enabled only when at least one bulk target exists. ShowBulkConfirm
        // looks the targets up again when clicked.
        bulkButton.interactable = WeaponDismantleService.FindBulkTargets(table.Catalog).Count > 0;

        string dismantleLabel = Loc.Get("dismantle.button");
        foreach (WeaponInstance weapon in list)
        {
            WeaponInstance target = weapon;
            // Each card's button opens the confirm for that weapon. A card built without a button
            // returns null and is skipped below.
            Button button = WeaponCardBuilder.Create(
                weaponList, weapon, table.Catalog, theme, font,
                dismantleLabel, () => ShowConfirm(target));
            if (button != null)
            {
                // A weapon with no dismantle result gets a disabled button. ShowConfirm repeats
                // the same check before opening.
                button.interactable = WeaponDismantleService.TryGetResultPart(weapon, table.Catalog, out _);
            }
        }
    }

    // 分解は元に戻せないので、確認画面を挟む。
    private void ShowConfirm(WeaponInstance weapon)
    {
        ItemCatalog catalog = table.Catalog;
        // Without the overlay or a dismantle result, nothing opens and the pending state stays as
        // it was.
        if (confirmRoot == null || !WeaponDismantleService.TryGetResultPart(weapon, catalog, out UpgradePartData result))
        {
            return;
        }

        // This weapon is the one the OK button will dismantle.
        pendingWeapon = weapon;
        confirmTitleText.text = Loc.Get("dismantle.title");
        // The message shows the weapon and the result part in their rarity colors, plus the amount
        // given per weapon.
        confirmText.text = Loc.Get("dismantle.confirm",
            Colored(catalog.GetWeaponDisplayName(weapon), catalog.GetRarityColor(weapon.Rarity)),
            Colored(catalog.GetDisplayName(result), catalog.GetRarityColor(result.Rarity)),
            catalog.DismantlePartAmount);

        // 装備中の武器なら注意書きを出す。
        bool equipped = WeaponEquipService.FindEquippedUnitId(weapon) != null;
        // Equipped state is looked up again each time the confirm opens; the warning shows only
        // for an equipped weapon.
        confirmWarnText.gameObject.SetActive(equipped);
        confirmWarnText.text = Loc.Get("dismantle.equipped_warn");
        confirmOkLabel.text = Loc.Get("dismantle.ok");
        confirmCancelLabel.text = Loc.Get("dismantle.cancel");
        confirmRoot.SetActive(true);
    }

    // パーツごとの数を「名前 ×数」にして " / " でつなぐ。
    private string JoinParts(Dictionary<UpgradePartData, int> parts)
    {
        ItemCatalog catalog = table.Catalog;
        List<string> entries = new List<string>();
        foreach (KeyValuePair<UpgradePartData, int> pair in parts)
        {
            // Example: a dictionary holding a ×4 and b ×2 yields "a ×4 / b ×2", with each name
            // wrapped in its rarity color. An empty dictionary yields an empty string.
            entries.Add($"{Colored(catalog.GetDisplayName(pair.Key), catalog.GetRarityColor(pair.Key.Rarity))} ×{pair.Value}");
        }

        return string.Join(" / ", entries);
    }

    // 未装備のまとめ分解。何本をどのパーツにするかを確認画面に出す。
    private void ShowBulkConfirm()
    {
        ItemCatalog catalog = table.Catalog;
        // Targets are fetched at click time, not reused from RenderWeapons, so the count matches
        // the current save data.
        List<WeaponInstance> list = WeaponDismantleService.FindBulkTargets(catalog);
        if (confirmRoot == null || list.Count == 0)
        {
            return;
        }

        // Each weapon adds DismantlePartAmount to its result part's total. For example, with an
        // amount of 2, three weapons that map to the same part give 6. A weapon with no result
        // still counts in list.Count but adds no parts.
        Dictionary<UpgradePartData, int> parts = new Dictionary<UpgradePartData, int>();
        foreach (WeaponInstance weapon in list)
        {
            if (WeaponDismantleService.TryGetResultPart(weapon, catalog, out UpgradePartData result))
            {
                parts.TryGetValue(result, out int total);
                parts[result] = total + catalog.DismantlePartAmount;
            }
        }

        // Clearing pendingWeapon and setting pendingBulk makes ConfirmDismantle take the bulk
        // branch.
        pendingWeapon = null;
        pendingBulk = true;
        confirmTitleText.text = Loc.Get("dismantle.bulk.title");
        confirmText.text = Loc.Get("dismantle.bulk.confirm", list.Count, JoinParts(parts));
        // For bulk dismantling, the note line is always shown.
        confirmWarnText.gameObject.SetActive(true);
        confirmWarnText.text = Loc.Get("dismantle.bulk.note");
        confirmOkLabel.text = Loc.Get("dismantle.ok");
        confirmCancelLabel.text = Loc.Get("dismantle.cancel");
        confirmRoot.SetActive(true);
    }

    private void ConfirmBulkDismantle()
    {
        Dictionary<UpgradePartData, int> parts = new Dictionary<UpgradePartData, int>();
        // parts is handed to the dismantle call and then joined into the result line. The returned
        // count decides whether anything happened.
        int count = WeaponDismantleService.DismantleAllUnequipped(table.Catalog, parts);
        if (count > 0)
        {
            lastDismantled = Loc.Get("dismantle.bulk.done", count, JoinParts(parts));
            // Unlike the single-dismantle success path, this path redraws directly.
            Render();
            GameEvents.RaiseSoundRequested(SoundId.Stamp);
        }
        else
        {
            // Nothing was dismantled, so no result line is set. The list and the bulk button are
            // redrawn here.
            Render();
        }
    }

    private void HideConfirm()
    {
        // Both pending fields are reset so a later OK cannot act on an old choice. The cancel
        // button also calls this.
        pendingBulk = false;
        pendingWeapon = null;
        if (confirmRoot != null)
        {
            confirmRoot.SetActive(false);
        }
    }

    private void ConfirmDismantle()
    {
        // These values are copied first because HideConfirm clears the fields.
        bool bulk = pendingBulk;
        WeaponInstance weapon = pendingWeapon;
        HideConfirm();
        if (bulk)
        {
            ConfirmBulkDismantle();
            return;
        }

        // No bulk flag and no weapon means nothing was pending, so OK does nothing.
        if (weapon == null)
        {
            return;
        }

        ItemCatalog catalog = table.Catalog;
        string shownBefore = lastDismantled;         // 失敗したときは直前の結果を残す。
        // The success line is written before the dismantle call and rolled back below if the call
        // fails.
        if (WeaponDismantleService.TryGetResultPart(weapon, catalog, out UpgradePartData result))
        {
            lastDismantled = Loc.Get("dismantle.done",
                Colored(catalog.GetWeaponDisplayName(weapon), catalog.GetRarityColor(weapon.Rarity)),
                Colored(catalog.GetDisplayName(result), catalog.GetRarityColor(result.Rarity)),
                catalog.DismantlePartAmount);
        }

        // On success no Render is called here. On failure the previous line is restored and the
        // panel redrawn, so the list matches the save data.
        if (WeaponDismantleService.TryDismantle(weapon, catalog, out _, out _))
        {
            GameEvents.RaiseSoundRequested(SoundId.Stamp);
        }
        else
        {
            lastDismantled = shownBefore;
            Render();
        }
    }

    private void Build()
    {
        // font is set before anything else because CreateText reads it for every label built
        // below.
        font = theme != null ? theme.Font : null;
        RectTransform parent = (RectTransform)transform;
        Color text = theme != null ? theme.TextColor : Color.white;
        Color buttonColor = theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f);

        // The open button is a child of the panel itself, outside popupRoot, so it stays visible
        // while the popup is hidden.
        Image button = UiRuntimeKit.CreateImage("OpenButton", parent, null, buttonColor);
        RectTransform buttonRect = button.rectTransform;
        buttonRect.anchorMin = Vector2.one;
        buttonRect.anchorMax = Vector2.one;
        buttonRect.pivot = new Vector2(1f, 0.5f);
        buttonRect.anchoredPosition = OpenButtonPosition;
        buttonRect.sizeDelta = OpenButtonSize;
        Button open = button.gameObject.AddComponent<Button>();
        open.targetGraphic = button;
        UiRuntimeKit.StyleSlantButton(open, button, theme);
        openLabel = CreateText("Label", button.transform, 26f, text);
        openLabel.fontStyle = FontStyles.Bold;
        openLabel.text = Loc.Get("inv.open");
        UiRuntimeKit.Stretch(openLabel.rectTransform, 0f);
        open.onClick.AddListener(Open);

        // The popup gets its own Canvas, so its sorting can be overridden, and a GraphicRaycaster,
        // so its buttons receive clicks. Its Image is stretched over the parent as a dim backdrop.
        popupRoot = new GameObject("InventoryPopup", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(Image));
        popupRoot.transform.SetParent(parent, false);
        UiRuntimeKit.Stretch((RectTransform)popupRoot.transform, 0f);
        Canvas popupCanvas = popupRoot.GetComponent<Canvas>();
        popupCanvas.overrideSorting = true;
        popupCanvas.sortingOrder = PopupSortingOrder;
        popupRoot.GetComponent<Image>().color = theme != null ? theme.DimColor : new Color(0.01f, 0.012f, 0.016f, 0.72f);

        Image box = UiRuntimeKit.CreateImage("Box", popupRoot.transform, theme != null ? theme.PanelSprite : null,
            theme != null ? UiRuntimeKit.WithAlpha(theme.PanelColor, 0.97f) : new Color(0.075f, 0.082f, 0.095f, 0.97f));
        // Content inside the box is placed with SetRect as offsets from the center of this 1480 by
        // 920 box.
        SetRect(box.rectTransform, Vector2.zero, BoxSize);
        UiRuntimeKit.StylePanel(box, theme);

        titleText = CreateText("Title", box.transform, TitleSize, text);
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, 390f), new Vector2(ContentWidth, 70f));

        subText = CreateText("Sub", box.transform, 20f, text);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        SetRect(subText.rectTransform, new Vector2(0f, 346f), new Vector2(ContentWidth, 26f));
        SetRect(UiRuntimeKit.CreateDivider("Divider", box.transform, theme).rectTransform, new Vector2(0f, 322f), new Vector2(ContentWidth, 4f));

        // Tab centers sit 128 either side of the middle (half of 240 plus 8), which leaves a
        // 16-unit gap between them.
        partsTabImage = CreateTab("Tab_Parts", box.transform, new Vector2(-(TabSize.x / 2f + 8f), 270f),
            () => ShowTab(Tab.Parts), out partsTabLabel);
        weaponsTabImage = CreateTab("Tab_Weapons", box.transform, new Vector2(TabSize.x / 2f + 8f, 270f),
            () => ShowTab(Tab.Weapons), out weaponsTabLabel);
        TutorialAnchor.Mark(weaponsTabImage, TutorialHighlightTarget.InventoryWeaponsTab);

        descText = CreateText("Desc", box.transform, CellFontSize, theme != null ? theme.SubTextColor : new Color(0.7f, 0.72f, 0.75f, 1f));
        SetRect(descText.rectTransform, new Vector2(0f, 216f), new Vector2(ContentWidth, 32f));

        // Both tab roots are stretched over the same box; Render keeps only one of them active.
        BuildPartsTab(box.transform);
        BuildWeaponsTab(box.transform);

        Image closeButton = UiRuntimeKit.CreateImage("CloseButton", box.transform, null, buttonColor);
        SetRect(closeButton.rectTransform, new Vector2(0f, -398f), new Vector2(320f, 70f));
        Button close = closeButton.gameObject.AddComponent<Button>();
        close.targetGraphic = closeButton;
        UiRuntimeKit.StyleButton(close, closeButton, theme);
        closeLabel = CreateText("Label", closeButton.transform, 30f, text);
        closeLabel.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(closeLabel.rectTransform, 0f);
        close.onClick.AddListener(Close);

        HomeGuideHelpButton.Create(box.transform, theme, font, Vector2.one, HomeGuideHelpButton.PopupCornerPosition,
            58f, () => GameEvents.RaiseHomeGuideRequested(HomeGuideTopic.Inventory));

        // Built last among the box's children, the confirm overlay is the last sibling and draws
        // over everything else in the box.
        BuildConfirm(box.transform);
        // The popup starts hidden until Open shows it.
        popupRoot.SetActive(false);
    }

    /// <summary>
    /// Builds the confirm as a dim layer stretched over the box, with a 980 by 460 panel in it.
    /// ShowConfirm or ShowBulkConfirm fills in its texts.
    /// </summary>
    private void BuildConfirm(Transform box)
    {
        Color text = theme != null ? theme.TextColor : Color.white;
        Color panel = theme != null ? theme.PanelColor : new Color(0.075f, 0.082f, 0.095f, 1f);
        Color buttonColor = theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f);

        Image dim = UiRuntimeKit.CreateImage("DismantleConfirm", box, null,
            theme != null ? theme.DimColor : new Color(0.01f, 0.012f, 0.016f, 0.72f));
        UiRuntimeKit.Stretch(dim.rectTransform, 0f);
        confirmRoot = dim.gameObject;

        Image confirmBox = UiRuntimeKit.CreateImage("Box", dim.transform,
            theme != null ? theme.PanelSprite : null, panel);
        SetRect(confirmBox.rectTransform, Vector2.zero, ConfirmBoxSize);
        UiRuntimeKit.StylePanel(confirmBox, theme);

        // Leaves 40 on each side: 980 - 80 = 900.
        float confirmContent = ConfirmBoxSize.x - 80f;

        confirmTitleText = CreateText("Title", confirmBox.transform, 36f, text);
        confirmTitleText.fontStyle = FontStyles.Bold;
        SetRect(confirmTitleText.rectTransform, new Vector2(0f, 170f), new Vector2(confirmContent, 56f));
        confirmText = CreateText("Text", confirmBox.transform, 28f, text);
        SetRect(confirmText.rectTransform, new Vector2(0f, 50f), new Vector2(confirmContent, 120f));
        confirmWarnText = CreateText("Warn", confirmBox.transform, 24f,
            theme != null ? theme.DangerColor : new Color(0.9f, 0.25f, 0.2f, 1f));
        SetRect(confirmWarnText.rectTransform, new Vector2(0f, -40f), new Vector2(confirmContent, 40f));

        // The buttons sit 160 either side of center (half of 280 plus 20), which leaves a 40-unit
        // gap. OK handles both the single and the bulk case.
        Button ok = CreateConfirmButton("OkButton", confirmBox.transform,
            new Vector2(-(ConfirmButtonSize.x / 2f + 20f), -150f),
            theme != null ? theme.AccentColor : buttonColor, out confirmOkLabel);
        ok.onClick.AddListener(ConfirmDismantle);

        Button cancel = CreateConfirmButton("CancelButton", confirmBox.transform,
            new Vector2(ConfirmButtonSize.x / 2f + 20f, -150f),
            buttonColor, out confirmCancelLabel);
        cancel.onClick.AddListener(HideConfirm);

        confirmRoot.SetActive(false);
    }

    private Button CreateConfirmButton(string name, Transform parent, Vector2 position, Color color, out TMP_Text label)
    {
        Image image = UiRuntimeKit.CreateImage(name, parent, null, color);
        SetRect(image.rectTransform, position, ConfirmButtonSize);
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        UiRuntimeKit.StyleButton(button, image, theme);
        // The label is returned through out so each confirmation can set its own OK and Cancel
        // text.
        label = CreateText("Label", image.transform, 30f, theme != null ? theme.TextColor : Color.white);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);
        return button;
    }

    // 強化タブ: 3列の見出しと、合成の表と、結果の行。
    private void BuildPartsTab(Transform box)
    {
        // Builds the column headers, the fixed-column grid under them and the status line near the
        // bottom.
        partsRoot = new GameObject("PartsTab", typeof(RectTransform));
        partsRoot.transform.SetParent(box, false);
        UiRuntimeKit.Stretch((RectTransform)partsRoot.transform, 0f);

        float columnStep = CellSize.x + CellSpacing;
        for (int i = 0; i < Lines.Length; i++)
        {
            headerTexts[i] = CreateText("Header_" + Lines[i], partsRoot.transform, 24f,
                theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f));
            headerTexts[i].fontStyle = FontStyles.Bold;
            // Centers header i at (i - 1) × 460, which gives -460, 0 and 460. Those are the
            // centers of the grid's three columns.
            SetRect(headerTexts[i].rectTransform, new Vector2((i - 1) * columnStep, 176f), new Vector2(CellSize.x, 34f));
        }

        GameObject gridObject = new GameObject("Grid", typeof(RectTransform));
        gridObject.transform.SetParent(partsRoot.transform, false);
        grid = (RectTransform)gridObject.transform;
        TutorialAnchor.Mark(grid, TutorialHighlightTarget.InventoryPartsGrid);
        grid.anchorMin = new Vector2(0.5f, 0.5f);
        grid.anchorMax = new Vector2(0.5f, 0.5f);
        grid.pivot = new Vector2(0.5f, 1f);
        // With the pivot at the top, the grid's top edge sits at 152, just below the headers at
        // 176.
        grid.anchoredPosition = new Vector2(0f, 152f);
        // Width is 3 × 450 + 2 × 10 = 1370, exactly three cells and two gaps. Height is 84 × 5 +
        // 40 = 460.
        grid.sizeDelta = new Vector2(CellSize.x * Lines.Length + CellSpacing * (Lines.Length - 1), CellSize.y * 5f + 40f);
        GridLayoutGroup gridLayout = gridObject.AddComponent<GridLayoutGroup>();
        gridLayout.cellSize = CellSize;
        gridLayout.spacing = new Vector2(CellSpacing, CellSpacing);
        gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        gridLayout.constraintCount = Lines.Length;
        gridLayout.childAlignment = TextAnchor.UpperCenter;

        // Same position as the weapons tab's status line, so the result text appears in one spot
        // on either tab.
        statusText = CreateText("Status", partsRoot.transform, CellFontSize, theme != null ? theme.OkColor : new Color(0.45f, 0.85f, 0.45f, 1f));
        SetRect(statusText.rectTransform, new Vector2(0f, -332f), new Vector2(ContentWidth, 32f));
    }

    private void BuildWeaponsTab(Transform box)
    {
        weaponsRoot = new GameObject("WeaponsTab", typeof(RectTransform));
        weaponsRoot.transform.SetParent(box, false);
        UiRuntimeKit.Stretch((RectTransform)weaponsRoot.transform, 0f);

        // The returned rect is the parent for the weapon cards, and scrollRoot is the outer rect
        // placed here. The empty message shares the same center.
        weaponList = UiRuntimeKit.CreateVerticalScroll("List", weaponsRoot.transform, CellSpacing, out RectTransform scrollRoot);
        SetRect(scrollRoot, new Vector2(0f, -56f), new Vector2(1180f, 500f));

        weaponEmptyText = CreateText("Empty", weaponsRoot.transform, 26f, theme != null ? theme.SubTextColor : new Color(0.7f, 0.72f, 0.75f, 1f));
        SetRect(weaponEmptyText.rectTransform, new Vector2(0f, -56f), new Vector2(ContentWidth, 80f));

        weaponStatusText = CreateText("Status", weaponsRoot.transform, CellFontSize, theme != null ? theme.OkColor : new Color(0.45f, 0.85f, 0.45f, 1f));
        SetRect(weaponStatusText.rectTransform, new Vector2(0f, -332f), new Vector2(ContentWidth, 32f));

        Image bulkImage = UiRuntimeKit.CreateImage("BulkDismantleButton", weaponsRoot.transform, null,
            theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f));
        // Placed bottom-left, on the row of the close button at y -398.
        SetRect(bulkImage.rectTransform, new Vector2(-560f, -398f), new Vector2(300f, 70f));
        bulkButton = bulkImage.gameObject.AddComponent<Button>();
        bulkButton.targetGraphic = bulkImage;
        UiRuntimeKit.StyleButton(bulkButton, bulkImage, theme);
        bulkButton.onClick.AddListener(ShowBulkConfirm);
        bulkLabel = CreateText("Label", bulkImage.transform, 28f, theme != null ? theme.TextColor : Color.white);
        bulkLabel.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(bulkLabel.rectTransform, 0f);
    }

    private Image CreateTab(string name, Transform parent, Vector2 position, UnityAction onClick, out TMP_Text label)
    {
        // Starts white; Render gives it the on or off color.
        Image image = UiRuntimeKit.CreateImage(name, parent, null, Color.white);
        SetRect(image.rectTransform, position, TabSize);
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        UiRuntimeKit.StyleButton(button, image, theme);
        button.onClick.AddListener(onClick);
        label = CreateText("Label", image.transform, 26f, theme != null ? theme.TextColor : Color.white);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);
        return image;
    }

    private static string Colored(string text, Color color)
    {
        // Uses the RGB hex without alpha, so pure red gives <color=#FF0000>text</color>.
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        // Labels never take raycasts, so clicks on a button's text still reach the button. The
        // theme font is applied only when one was found.
        text.raycastTarget = false;
        return text;
    }

    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        // With the anchors at the parent's center, position is an offset from that center; the
        // pivot is left unchanged.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
