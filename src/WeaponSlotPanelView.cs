/*
 * Shows one unit's equipped weapon in a panel: a rarity-colored frame, an icon or class text, the
 * name, the class and the effect lines, or an empty state. Show is the only entry point. It stores
 * the unit, catalog and theme so the choose button can later pass them to WeaponPickerPopup.Open.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 選んでいるキャラの「武器の区画」の見た目。
///
/// 引数のデータを表示するだけで、通知はしない。
/// 「武器を選ぶ」ボタンで WeaponPickerPopup を開く。
/// </summary>
public class WeaponSlotPanelView : MonoBehaviour
{
    [Header("武器の表示")]
    [Tooltip("武器の絵を入れる四角の、縁取り(レアリティの色に塗る)")]
    [SerializeField]
    private Image frameImage;

    [Tooltip("武器の絵。武器のデータに絵が無い時は隠す")]
    [SerializeField]
    private Image iconImage;

    [Tooltip("武器の絵が無い時に出す、武器の種類の文字(AR用 など)")]
    [SerializeField]
    private TMP_Text iconFallbackText;

    [Tooltip("武器の名前(例:レア カービン)")]
    [SerializeField]
    private TMP_Text weaponName;

    [Tooltip("武器の種類(AR用 など)")]
    [SerializeField]
    private TMP_Text weaponClass;

    [Tooltip("武器の効果。1つずつ改行して出す")]
    [SerializeField]
    private TMP_Text effectText;

    [Tooltip("何もつけていない時に出す「なし」の文字")]
    [SerializeField]
    private TMP_Text emptyText;

    [Tooltip("何もつけていない時の、縁取りの色")]
    [SerializeField]
    private Color emptyFrameColor = new Color(0.6f, 0.58f, 0.52f, 1f);

    [Header("武器を選ぶボタン")]
    [SerializeField]
    private Button chooseButton;

    private UnitData unit;
    private ItemCatalog catalog;
    private UiTheme theme;

    private void Awake()
    {
        // The listener is added once in Awake. Serialized references may be left empty, so each
        // one is null-checked before use.
        if (chooseButton != null)
        {
            chooseButton.onClick.AddListener(HandleChooseClicked);
        }
    }

    /// <summary>表示を更新する。visible が false の時は何もせず隠す。</summary>
    public void Show(UnitData targetUnit, bool visible, WeaponInstance weapon,
                     ItemCatalog itemCatalog, UiTheme uiTheme)
    {
        // The fields are stored before the visibility check, so they are updated even when the
        // panel is hidden.
        unit = targetUnit;
        catalog = itemCatalog;
        theme = uiTheme;

        gameObject.SetActive(visible);
        if (!visible)
        {
            return;
        }

        // A null weapon means nothing is equipped, and the none text replaces the name, class and
        // effect lines.
        var hasWeapon = weapon != null;
        SetActive(emptyText, !hasWeapon);
        SetActive(weaponName, hasWeapon);
        SetActive(weaponClass, hasWeapon);
        SetActive(effectText, hasWeapon);
        if (emptyText != null)
        {
            emptyText.text = Loc.Get("weapon.none");
        }

        // 「武器を選ぶ」ボタンのラベル。
        if (chooseButton != null)
        {
            // Passing true also finds a label whose object is inactive.
            var chooseLabel = chooseButton.GetComponentInChildren<TMP_Text>(true);
            if (chooseLabel != null)
            {
                chooseLabel.text = Loc.Get("weapon.choose");
            }
        }

        // In the empty state the frame gets the neutral color, the icon and fallback text are
        // hidden, and the method stops.
        if (!hasWeapon)
        {
            if (frameImage != null)
            {
                frameImage.color = emptyFrameColor;
            }

            if (iconImage != null)
            {
                iconImage.gameObject.SetActive(false);
            }

            SetActive(iconFallbackText, false);
            return;
        }

        var definition = catalog != null ? catalog.FindWeapon(weapon.WeaponId) : null;

        if (frameImage != null)
        {
            // Without a catalog, the frame keeps the empty color and the name below falls back to
            // the raw WeaponId.
            frameImage.color = catalog != null
                ? catalog.GetRarityColor(weapon.Rarity)
                : emptyFrameColor;
        }

        var icon = definition != null ? definition.Icon : null;
        if (iconImage != null)
        {
            // The sprite is assigned even when null and the image is then hidden, so an old icon
            // never lingers.
            iconImage.sprite = icon;
            iconImage.gameObject.SetActive(icon != null);
        }

        if (iconFallbackText != null)
        {
            iconFallbackText.gameObject.SetActive(icon == null);
            // If the catalog has no matching definition, the fallback text shows a question mark.
            iconFallbackText.text = definition != null
                ? Loc.Get(WeaponEquipService.ClassKey(definition.WeaponClass))
                : "?";
        }

        SetText(weaponName, catalog != null ? catalog.GetWeaponDisplayName(weapon) : weapon.WeaponId);
        SetText(weaponClass, definition != null
            ? Loc.Get(WeaponEquipService.ClassKey(definition.WeaponClass))
            : string.Empty);
        // The effect text joins its parts with " / ", and replacing that separator gives one line
        // per effect, so "A / B" becomes two lines.
        SetText(effectText, WeaponEquipService.BuildEffectText(weapon, catalog)
            .Replace(" / ", "\n"));
    }

    private void HandleChooseClicked()
    {
        if (unit != null)
        {
            // Passing this transform lets Open find the Canvas above this panel. Open also returns
            // early if the catalog is null.
            WeaponPickerPopup.Open(unit, catalog, theme, transform);
        }
    }

    private static void SetActive(TMP_Text text, bool active)
    {
        if (text != null)
        {
            text.gameObject.SetActive(active);
        }
    }

    private static void SetText(TMP_Text text, string value)
    {
        if (text != null)
        {
            text.text = value;
        }
    }
}
