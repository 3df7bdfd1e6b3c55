/*
 * Opens a full-screen dimmed window over the root Canvas where the selected unit's weapon can be
 * equipped or removed. Open looks for an existing window under the root Canvas, including an
 * inactive one, or creates and builds it once. Each call then sets the unit and catalog, activates
 * the window and calls Render. Build creates every child object and keeps references in fields,
 * and Render only rewrites their text and refills the card list. While active, the window redraws
 * on weapon-equip and language-change events, and Close just deactivates it, which also
 * unsubscribes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// 選んでいるキャラへ武器を付け外しする、小ウィンドウ。
///
/// WeaponSlotPanelView の「武器を選ぶ」ボタンから開く。最初に開いた時に作り、
/// 閉じても隠すだけで、次からは同じものを使い回す。
///
/// いまつけている武器と、つけられる武器の一覧を表示する。
/// </summary>
public class WeaponPickerPopup : MonoBehaviour
{
    public static void Open(UnitData unit, ItemCatalog catalog, UiTheme theme,
                            Transform from)
    {
        // Does nothing when a required argument is null. The theme may be null, and Build and
        // CreateText then fall back to built-in colors and the default font.
        if (unit == null || catalog == null || from == null)
        {
            return;
        }

        var canvas = from.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            Debug.LogWarning("[武器] Canvas が見つからないので、武器を選ぶ小窓を出せません。");
            return;
        }

        var parent = canvas.rootCanvas.transform;
        // Passing true includes inactive objects, so a closed window is found and reused instead
        // of a second one being made.
        var popup = parent.GetComponentInChildren<WeaponPickerPopup>(true);
        if (popup == null)
        {
            var go = new GameObject("WeaponPicker", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            UiRuntimeKit.Stretch((RectTransform)go.transform);
            popup = go.AddComponent<WeaponPickerPopup>();
            // The theme is stored only here, when the window is first built, so later calls with
            // another theme leave the existing look unchanged.
            popup.theme = theme;
            popup.Build();
        }

        // Unit and catalog are replaced on every call, so the same window serves whichever unit
        // opened it last.
        popup.unit = unit;
        popup.catalog = catalog;
        popup.gameObject.SetActive(true);
        // As the last sibling, the window draws after the other children of the root Canvas.
        popup.transform.SetAsLastSibling();
        popup.Render();
    }

    /// <summary>小窓の枠の大きさ。</summary>
    private static readonly Vector2 BoxSize = new Vector2(1240f, 900f);
    private const float ContentWidth = 1140f;
    private const float TitleSize = 46f;
    /// <summary>武器を選ぶ小窓は、ふつうの表示より手前に出す。</summary>
    private const int PopupSortingOrder = 150;

    private UiTheme theme;
    private TMP_FontAsset font;
    private UnitData unit;
    private ItemCatalog catalog;

    private RectTransform list;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text currentText;
    private TMP_Text emptyText;
    private TMP_Text closeLabel;

    private void OnEnable()
    {
        GameEvents.OnWeaponEquipChanged += HandleEquipChanged;
        Loc.OnLanguageChanged += Render;
    }

    private void OnDisable()
    {
        GameEvents.OnWeaponEquipChanged -= HandleEquipChanged;
        Loc.OnLanguageChanged -= Render;
    }

    private void Close()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The unit id is not checked, so an equip change for any unit triggers a full redraw.
    /// </summary>
    private void HandleEquipChanged(string unitId)
    {
        Render();
    }

    private void Render()
    {
        // Language or equip events can arrive before Build has created the list or before Open has
        // set a unit, and this guard turns those calls into no-ops.
        if (unit == null || catalog == null || list == null)
        {
            return;
        }

        titleText.text = Loc.Get("weapon.picker.title", Loc.GetDisplayName(unit));
        subText.text = Loc.Get("sub.weapon");
        closeLabel.text = Loc.Get("options.close");

        WeaponInstance current;
        // With a weapon equipped, its name is wrapped in a TextMeshPro color tag built from the
        // rarity color as RGB hex, and its effect text follows at 85% size. Otherwise the slot
        // shows the localized none text.
        currentText.text = WeaponEquipService.TryGetEquipped(unit.Id, out current)
            ? Loc.Get("weapon.slot",
                "<color=#" + ColorUtility.ToHtmlStringRGB(catalog.GetRarityColor(current.Rarity)) + ">"
                + catalog.GetWeaponDisplayName(current) + "</color>")
              + "   <size=85%>" + WeaponEquipService.BuildEffectText(current, catalog) + "</size>"
            : Loc.Get("weapon.slot", Loc.Get("weapon.none"));

        // Old cards are removed first so that repeated renders don't stack duplicates.
        UiRuntimeKit.ClearChildren(list);

        var candidates = new System.Collections.Generic.List<WeaponInstance>();
        // Candidates are the saved weapons that CanEquip accepts for this unit, and isCurrent
        // later marks the one already equipped.
        foreach (var instance in SaveManager.Data.Weapons)
        {
            if (WeaponEquipService.CanEquip(unit, instance, catalog))
            {
                candidates.Add(instance);
            }
        }

        // The empty message is shown only when no weapon qualifies, and it names the unit's weapon
        // class.
        emptyText.gameObject.SetActive(candidates.Count == 0);
        emptyText.text = Loc.Get("weapon.picker.empty", Loc.Get(WeaponEquipService.ClassKey(unit.WeaponClass)));

        foreach (var instance in WeaponCardBuilder.Sort(candidates))
        {
            // Matching is by Uid, so two weapons of the same kind and rarity are still told apart.
            var isCurrent = current != null && current.Uid == instance.Uid;
            var captured = instance;
            // Copying the unit into a local pins each button to the unit shown at render time,
            // even if Open later changes the field.
            var target = unit;
            WeaponCardBuilder.Create(list, instance, catalog, theme, font,
                Loc.Get(isCurrent ? "weapon.unequip" : "weapon.equip"),
                new UnityAction(() =>
                {
                    // The handler does not call Render itself, so the list updates only when
                    // OnWeaponEquipChanged fires. The stamp sound plays only when Equip returns
                    // true.
                    if (isCurrent)
                    {
                        WeaponEquipService.Unequip(target);
                    }
                    else if (WeaponEquipService.Equip(target, captured, catalog))
                    {
                        GameEvents.RaiseSoundRequested(SoundId.Stamp);
                    }
                }));
        }
    }

    // ---- 組み立て ----

    private void Build()
    {
        font = theme != null ? theme.Font : null;

        // A nested Canvas with overrideSorting lets sortingOrder 150 place the window in front of
        // the rest of the UI. It needs its own GraphicRaycaster for its buttons to receive clicks.
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = PopupSortingOrder;
        gameObject.AddComponent<GraphicRaycaster>();

        // This full-screen Image dims the scene and, as a raycast target, stops clicks from
        // reaching the UI behind the window.
        gameObject.AddComponent<Image>().color = theme != null ? theme.DimColor : new Color(0.01f, 0.012f, 0.016f, 0.72f);

        var box = UiRuntimeKit.CreateImage("Box", this.transform, theme != null ? theme.PanelSprite : null, theme != null ? UiRuntimeKit.WithAlpha(theme.PanelColor, 0.97f) : new Color(0.075f, 0.082f, 0.095f, 0.97f), raycastTarget: true);
        // Positions are offsets from the box center. The box is 900 tall, so its top edge is at
        // 450, and the title at 390 with height 64 spans 358 to 422.
        SetRect(box.rectTransform, Vector2.zero, BoxSize);
        UiRuntimeKit.StylePanel(box, theme, true);
        var textColor = theme != null ? theme.TextColor : Color.white;

        titleText = CreateText("Title", box.transform, TitleSize, textColor);
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, 390f), new Vector2(ContentWidth, 64f));

        subText = CreateText("Sub", box.transform, 20f, textColor);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        SetRect(subText.rectTransform, new Vector2(0f, 348f), new Vector2(ContentWidth, 26f));

        SetRect(UiRuntimeKit.CreateDivider("Divider", box.transform, theme).rectTransform,
            new Vector2(0f, 326f), new Vector2(ContentWidth, 4f));

        currentText = CreateText("Current", box.transform, 24f, textColor);
        currentText.enableAutoSizing = true;
        currentText.fontSizeMin = 14f;
        currentText.fontSizeMax = 24f;
        SetRect(currentText.rectTransform, new Vector2(0f, 286f), new Vector2(ContentWidth, 40f));

        RectTransform listFrame;
        list = UiRuntimeKit.CreateVerticalScroll("List", box.transform, 10f, out listFrame);
        // The list frame at -22 with height 560 spans -302 to 258, between the current-weapon line
        // (266 to 306) and the close button (-415 to -335).
        SetRect(listFrame, new Vector2(0f, -22f), new Vector2(ContentWidth, 560f));

        emptyText = CreateText("Empty", box.transform, 26f, theme != null ? theme.SubTextColor : new Color(0.7f, 0.72f, 0.75f, 1f));
        // The empty message shares the list frame's center, so it appears in the list area when
        // there are no cards.
        SetRect(emptyText.rectTransform, new Vector2(0f, -22f), new Vector2(ContentWidth, 80f));

        var close = UiRuntimeKit.CreateImage("CloseButton", box.transform, sprite: null, color: theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f), raycastTarget: true);
        SetRect(close.rectTransform, new Vector2(0f, -375f), new Vector2(320f, 80f));
        var closeButton = close.gameObject.AddComponent<Button>();
        closeButton.targetGraphic = close;
        UiRuntimeKit.StyleButton(closeButton, close, theme);
        closeLabel = CreateText("Label", close.transform, 32f, textColor);
        closeLabel.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(closeLabel.rectTransform);
        // Close only hides the window, and the fields and built objects stay for the next Open.
        closeButton.onClick.AddListener(Close);
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        // Without a theme font, the TextMeshPro default font stays in place.
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        // Text never takes raycasts, so it doesn't intercept clicks meant for the image behind it.
        text.raycastTarget = false;
        return text;
    }

    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Center anchors make anchoredPosition an offset from the parent's center and make
        // sizeDelta the exact size.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
