/*
 * Builds one weapon card in a UI parent from objects created at runtime. The card is a panel with
 * a fixed preferred height, a rarity-colored bar on the left, a one-line header and an effect
 * line, plus an optional button on the right. The header and effect text come from the catalog and
 * WeaponEquipService, so the equipped mark reflects save data only at the moment the card is
 * built. Without a catalog or theme, the card falls back to raw ids and fixed colors. Sort gives
 * the shared order in which callers place these cards.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>工房と倉庫で同じ形の武器カードを作る係。</summary>
/// <remarks>
/// ここは絵を作るだけで、装備や分解の判定にはかかわらない。
/// 作るカードは共通(画像・帯・名前の欄・効果の欄)と、右端のボタンで決まる。
/// ボタン文字が空なら、ボタン付きでないカードになる。
/// </remarks>
public static class WeaponCardBuilder
{
    // 見た目の寸法
    private const float CardHeight = 92f;
    /// <summary>
    /// These sizes are upper bounds only. CreateText turns on auto sizing down to 12, so a long
    /// header shrinks instead of wrapping.
    /// </summary>
    private const float NameFontSize = 26f;
    private const float EffectFontSize = 21f;
    /// <summary>武器を1つ分、カードにする。</summary>
    /// <param name="parent">入れ先。LayoutElement で高さを決めるので、並べる側のレイアウトに数えられる</param>
    /// <param name="weapon">カードにする武器</param>
    /// <param name="buttonText">右端のボタンの文字。空ならボタンを付けない</param>
    /// <param name="onClick">ボタンを押したとき。空なら何もつながない</param>
    /// <returns>作ったボタン。ボタンを付けないときは null</returns>
    public static Button Create(Transform parent, WeaponInstance weapon, ItemCatalog catalog,
        UiTheme theme, TMP_FontAsset font, string buttonText, UnityEngine.Events.UnityAction onClick)
    {
        // The same color tints both the left bar and the name's color tag. Without a catalog both
        // are white.
        Color rarityColor = catalog != null ? catalog.GetRarityColor(weapon.Rarity) : Color.white;

        Image card = UiRuntimeKit.CreateImage("Weapon_" + weapon.WeaponId, parent, theme != null ? theme.PanelSprite : null,
            theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f), false);
        UiRuntimeKit.StylePanel(card, theme, false);
        // The parent's layout group reads this preferred height. Without it, a layout would give
        // the card whatever height it chose.
        card.gameObject.AddComponent<LayoutElement>().preferredHeight = CardHeight;

        // 左端のレア度帯
        RectTransform bar = UiRuntimeKit.CreateImage("RarityBar", card.transform, null, rarityColor, false).rectTransform;
        // The bar is anchored to the full height of the left edge and has a sizeDelta of (8, 0).
        // So it is always 8 px wide and stretches with the card.
        bar.anchorMin = new Vector2(0f, 0f);
        bar.anchorMax = new Vector2(0f, 1f);
        bar.pivot = new Vector2(0f, 0.5f);
        bar.anchoredPosition = Vector2.zero;
        bar.sizeDelta = new Vector2(8f, 0f);

        // 右端のボタンがある分、見出しと効果の欄は左に寄せる
        bool hasButton = !string.IsNullOrEmpty(buttonText);
        // With a button, the text stops 170 + 30 = 200 px from the right edge. The button sits 16
        // px in, which leaves a 14 px gap. Without a button the inset is 20 px.
        float textRight = hasButton ? ButtonSize.x + 30f : 20f;

        // This is null when there is no catalog or the id isn't found. The class label is then
        // left out of the header.
        WeaponData data = catalog != null ? catalog.FindWeapon(weapon.WeaponId) : null;

        // 見出しは 名前 ─ クラス ─ [装備の印(付いているとき)] を1行にまとめる。
        // 印は、いま付いているかどうかで出す
        List<string> header = new List<string>();
        // The equip record is read once, here. If equipment changes later, the card must be
        // rebuilt to show it.
        string unitId = WeaponEquipService.FindEquippedUnitId(weapon);
        // ToHtmlStringRGB drops alpha, so the tag carries only RGB. Without a catalog, the raw
        // WeaponId is shown as the name.
        header.Add("<color=#" + ColorUtility.ToHtmlStringRGB(rarityColor) + ">"
            + (catalog != null ? catalog.GetWeaponDisplayName(weapon) : weapon.WeaponId) + "</color>");
        if (data != null)
        {
            header.Add("<size=80%>" + Loc.Get(WeaponEquipService.ClassKey(data.WeaponClass)) + "</size>");
        }
        if (unitId != null)
        {
            Color mark = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f);
            header.Add("<size=80%><color=#" + ColorUtility.ToHtmlStringRGB(mark) + ">" + Loc.Get("weapon.equipped_mark") + "</color></size>");
        }
        TMP_Text name = CreateText("Name", card.transform, font, NameFontSize,
            theme != null ? theme.TextColor : Color.white);
        name.fontStyle = FontStyles.Bold;
        // The pieces are joined with three spaces, for example "name   class   mark". Missing
        // pieces leave no extra gap.
        name.text = string.Join("   ", header);
        // The header fills the top half of the card and the effect line fills the bottom half.
        // Both are inset 24 px on the left, textRight on the right, and 4 px vertically.
        Place(name.rectTransform, 0.5f, 1f, 24f, -textRight);

        TMP_Text effect = CreateText("Effect", card.transform, font, EffectFontSize,
            theme != null ? theme.SubTextColor : new Color(0.7f, 0.72f, 0.75f, 1f));
        effect.text = WeaponEquipService.BuildEffectText(weapon, catalog);
        Place(effect.rectTransform, 0f, 0.5f, 24f, -textRight);

        if (!hasButton)
        {
            // The card is already parented and laid out at this point. Null only tells the caller
            // that there is no button to wire.
            return null;
        }

        // 右端のボタン。カードの上下の真ん中に置く
        Image btnImage = UiRuntimeKit.CreateImage("Button", card.transform, null,
            theme != null ? theme.PanelColor : new Color(0.2f, 0.22f, 0.26f, 1f), true);
        RectTransform btnRect = btnImage.rectTransform;
        // The button is anchored and pivoted at the right middle, with an offset of -16. Its right
        // edge therefore sits 16 px inside the card, centered vertically.
        btnRect.anchorMin = new Vector2(1f, 0.5f);
        btnRect.anchorMax = new Vector2(1f, 0.5f);
        btnRect.pivot = new Vector2(1f, 0.5f);
        btnRect.anchoredPosition = new Vector2(-16f, 0f);
        btnRect.sizeDelta = ButtonSize;
        Button btn = btnImage.gameObject.AddComponent<Button>();
        // The button's color transitions act on this image.
        btn.targetGraphic = btnImage;
        UiRuntimeKit.StyleButton(btn, btnImage, theme);
        TMP_Text label = CreateText("Label", btnImage.transform, font, 24f,
            theme != null ? theme.TextColor : Color.white);
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.text = buttonText;
        UiRuntimeKit.Stretch(label.rectTransform);
        // With a null onClick, the button is still shown and clickable but does nothing.
        if (onClick != null)
        {
            btn.onClick.AddListener(onClick);
        }

        return btn;
    }
    /// <summary>武器の並べ替え。工房と倉庫で食い違わないようここに置く。</summary>
    /// <remarks>
    /// 装備しているものを先頭にした上で、レア度の高い順に置く。
    /// 装備の有無より強さを先にすると、装備していない高いレア度の武器が、装備している武器より上に来てしまう。
    /// レア度が同じものは武器の種類の順、それも同じなら、はじめに並んでいた順を保つ。
    /// </remarks>
    public static List<WeaponInstance> Sort(IEnumerable<WeaponInstance> weapons)
    {
        // Null entries are dropped. The result is a new list, and the input enumerable is left
        // untouched.
        List<WeaponInstance> ordered = new List<WeaponInstance>();
        foreach (WeaponInstance weapon in weapons)
        {
            if (weapon != null)
            {
                ordered.Add(weapon);
            }
        }

        // Each weapon's original index is kept for the last tie-break. List.Sort is not stable, so
        // without this, equal weapons could swap between calls.
        Dictionary<WeaponInstance, int> order = new Dictionary<WeaponInstance, int>();
        for (int i = 0; i < ordered.Count; i++)
        {
            order[ordered[i]] = i;
        }

        ordered.Sort((a, b) =>
        {
            // Every comparison scans the equipped list twice. The cost therefore grows with list
            // length times the number of equip entries.
            string unitA = WeaponEquipService.FindEquippedUnitId(a);
            string unitB = WeaponEquipService.FindEquippedUnitId(b);
            if ((unitA != null) != (unitB != null))
            {
                // An equipped weapon always sorts before an unequipped one, whatever their rarity.
                return unitA != null ? -1 : 1;
            }

            if (a.Rarity != b.Rarity)
            {
                // The arguments are reversed, so the higher rarity value comes first.
                return b.Rarity.CompareTo(a.Rarity);
            }

            // An ordinal compare groups weapons of the same kind. For example, "weapon_ar_assault"
            // sorts before any id whose next character has a higher code.
            int byKind = string.CompareOrdinal(a.WeaponId, b.WeaponId);
            return byKind != 0 ? byKind : order[a].CompareTo(order[b]);
        });
        return ordered;
    }

    /// <summary>
    /// This one size sets both the button's dimensions and the right inset of the text in Create.
    /// </summary>
    private static readonly Vector2 ButtonSize = new Vector2(170f, 60f);

    /// <summary>
    /// The rect spans the full width and the vertical band between the two anchor fractions. Left
    /// is the inset from the left, right is a negative inset from the right, and there is 4 px of
    /// padding top and bottom.
    /// </summary>
    private static void Place(RectTransform rect, float anchorBottom, float anchorTop, float left, float right)
    {
        rect.anchorMin = new Vector2(0f, anchorBottom);
        rect.anchorMax = new Vector2(1f, anchorTop);
        rect.offsetMin = new Vector2(left, 4f);
        rect.offsetMax = new Vector2(right, -4f);
    }

    private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color)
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
        text.alignment = TextAlignmentOptions.MidlineLeft;
        // Auto sizing runs from the given size down to 12, and wrapping is off, so text stays on
        // one line.
        text.enableAutoSizing = true;
        text.fontSizeMin = 12f;
        text.fontSizeMax = size;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Turning off raycasts keeps the button label and card text from swallowing clicks meant
        // for the button image.
        text.raycastTarget = false;
        return text;
    }
}
