/*
 * Builds and positions a hover panel that describes an ability. Create makes a hidden object, and
 * Build lays it out once: a sorting canvas, a background, a vertical layout with a size fitter,
 * and four text fields plus a divider. Show fills the texts from the current-level stats,
 * activates the panel and forces a layout pass so the fitted height is current. PlaceAbove then
 * anchors the panel to the button's top-right corner and shifts it right if it crosses world x 0.
 * Hide only deactivates it, so the same instance is reused.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// スキルのボタンの上に出す説明。名前・説明・値・消費を縦に詰めて並べる。
/// 比べる相手の値は出さない。ボタンの右上に合わせて置く。
/// </summary>
public class AbilityTooltip : MonoBehaviour {
    private const float Width = 460f;
    private const float Padding = 18f;
    private const float Gap = 8f;
    private const float AboveButton = 12f;
    private const float NameFontSize = 26f;
    private const float BodyFontSize = 20f;
    private const int SortingOrder = 120;

    private UiTheme theme;
    private RectTransform rect;
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI descText;
    private TextMeshProUGUI statsText;
    private TextMeshProUGUI costText;

    public static AbilityTooltip Create(Transform parent, UiTheme theme, TMP_FontAsset font) {
        GameObject host = new GameObject("AbilityTooltip", typeof(RectTransform));
        host.transform.SetParent(parent, false);

        AbilityTooltip tooltip = host.AddComponent<AbilityTooltip>();
        tooltip.theme = theme;
        tooltip.Build(font);
        // The panel starts hidden and is activated only by Show.
        host.SetActive(false);
        return tooltip;
    }

    /// <summary>
    /// 表示する。button の真上に置く(枠が画面の左端から出るときは、出る分だけ内側へ寄せる)。
    /// </summary>
    public void Show(AbilityData ability, string keyLabel, RectTransform button) {
        if (ability == null || button == null) {
            Hide();
            return;
        }

        // Stats come from AbilityLevelService for the level currently in effect, and no next level
        // is compared.
        AbilityStats stats = AbilityLevelService.GetStats(ability);
        Color accent = theme != null ? theme.AccentColor : Color.white;

        nameText.text = Loc.Get("ability.name_level",
            AbilityStatsText.GetName(ability), stats.Level);

        // The description key is the name key plus ".desc"; without a name key, the description is
        // left empty.
        string descKey = string.IsNullOrEmpty(ability.NameKey)
            ? string.Empty : ability.NameKey + ".desc";
        descText.text = string.IsNullOrEmpty(descKey) ? string.Empty : Loc.Get(descKey);

        // 比べる相手は出さず、今のレベルの値だけ書く
        statsText.text = AbilityStatsText.Build(ability, stats, null, accent);

        // With a key label, the cost line also names the input key.
        costText.text = string.IsNullOrEmpty(keyLabel)
            ? Loc.Get("ability.tip.cost", ability.UseCost)
            : Loc.Get("ability.tip.cost_key", ability.UseCost, keyLabel);

        gameObject.SetActive(true);
        // Moving to the last sibling draws the panel over the other children of the same parent.
        transform.SetAsLastSibling();

        // The layout is rebuilt now because the size fitter would otherwise update the height
        // later, and PlaceAbove would read stale corners.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        PlaceAbove(button);
    }

    public void Hide() {
        if (gameObject.activeSelf) {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// button の右上の角に合わせて置く。枠が画面の左外へ出ていたら出る分だけ戻す。
    /// </summary>
    private void PlaceAbove(RectTransform button) {
        Vector3[] corners = new Vector3[4];
        button.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 2 is the
        // button's top-right corner.
        Vector3 aboveButton = corners[2];

        // The 12-unit gap is converted to world units with the panel's X scale, falling back to 1
        // when that scale is zero or negative.
        float scale = rect.lossyScale.x > 0f ? rect.lossyScale.x : 1f;
        float gap = AboveButton * scale;

        // With the pivot at the bottom-right, this puts the panel's bottom-right corner just above
        // the button's top-right corner, so the panel extends up and to the left.
        rect.position = aboveButton + new Vector3(0f, gap, 0f);

        rect.GetWorldCorners(corners);
        // corners[0] is now the panel's bottom-left; if it lies at x = -30, the panel moves 30
        // units right. Only the left side is checked.
        float overflow = 0f - corners[0].x;
        if (overflow > 0f) {
            rect.position = rect.position + new Vector3(overflow, 0f, 0f);
        }
    }

    private void Build(TMP_FontAsset font) {
        rect = (RectTransform)transform;

        // 幅だけ先に決め、高さは箱組みが内容から割り出す
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(1f, 0f);
        // The height starts at 0 and is set by the ContentSizeFitter from the children's preferred
        // heights.
        rect.sizeDelta = new Vector2(Width, 0f);

        // ほかのUIに隠れないよう前へ出す
        Canvas sortCanvas = gameObject.AddComponent<Canvas>();
        // The extra Canvas with overrideSorting draws the panel at sorting order 120 regardless of
        // its place in the hierarchy.
        sortCanvas.overrideSorting = true;
        sortCanvas.sortingOrder = SortingOrder;

        Image background = gameObject.AddComponent<Image>();
        background.color = theme != null
            ? theme.InstrumentPanelColor
            : new Color(0.06f, 0.06f, 0.07f, 0.95f);
        UiRuntimeKit.StyleInstrumentPanel(background, theme, true, 0.96f);

        VerticalLayoutGroup group = gameObject.AddComponent<VerticalLayoutGroup>();
        // Children get the full width minus padding and their own preferred height, stacked with
        // the 8-unit gap.
        group.padding = new RectOffset(18, 18, 18, 18);
        group.spacing = Gap;
        group.childAlignment = TextAnchor.UpperLeft;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;

        ContentSizeFitter fitter = gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Color textColor = theme != null ? theme.TextColor : Color.white;
        Color subColor = theme != null
            ? theme.SubTextColor
            : new Color(0.75f, 0.75f, 0.75f, 1f);
        Color accent = theme != null
            ? theme.AccentColor
            : new Color(1f, 0.7f, 0.2f, 1f);

        nameText = CreateText("Name", font, NameFontSize, textColor);
        nameText.fontStyle = FontStyles.Bold;

        descText = CreateText("Description", font, BodyFontSize, textColor);

        // 説明と値・支払いの区切り線
        Image divider = UiRuntimeKit.CreateImage(
            "Divider", transform, null, UiRuntimeKit.WithAlpha(subColor, 0.40f), false);
        LayoutElement dividerLayout = divider.gameObject.AddComponent<LayoutElement>();
        // The divider has no text, so its 2-unit height comes only from this LayoutElement.
        dividerLayout.preferredHeight = 2f;

        statsText = CreateText("Stats", font, BodyFontSize, accent);

        costText = CreateText("Cost", font, BodyFontSize, subColor);

        // 操作の邪魔にならないようにすべての当たり判定を切る
        foreach (Graphic graphic in GetComponentsInChildren<Graphic>(true)) {
            graphic.raycastTarget = false;
        }
    }

    private TextMeshProUGUI CreateText(string name, TMP_FontAsset font, float size, Color color) {
        GameObject textObject = new GameObject(
            name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(transform, false);

        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        // Without a font, the TextMesh Pro default font is kept.
        if (font != null) {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment =
            TextAlignmentOptions.TopLeft | TextAlignmentOptions.Left | TextAlignmentOptions.Top;
        // Wrapping lets long text grow the panel in height while its width stays fixed.
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        return text;
    }
}
