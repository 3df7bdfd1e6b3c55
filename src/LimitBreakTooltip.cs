/*
 * Builds a tooltip panel in code under a given parent and keeps it hidden until Show fills it and
 * moves it onto a target rect. Create builds the children once. Each Show sets the texts, shows or
 * hides the status row and divider, forces a layout pass so the content size fitter sets the
 * height, and then places the panel from world corners. The panel's own Canvas sorts it above
 * other UI, and none of its graphics take raycasts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 限界突破の帯の上に出す説明の小窓。見出し・説明・今の状態を縦に詰めて並べる。
/// ボタンの説明(ButtonHoverHint)も同じ小窓を使う。状態が無い時は、その行を隠す。
/// 指した部品の左上に合わせて置く。
/// </summary>
public class LimitBreakTooltip : MonoBehaviour
{
    private const float Width = 440f;
    private const float Gap = 8f;
    /// <summary>
    /// This is the gap between the target's top edge and the tooltip's bottom edge, in canvas
    /// units.
    /// </summary>
    private const float AboveTarget = 12f;
    private const float TitleFontSize = 26f;
    private const float BodyFontSize = 20f;
    /// <summary>
    /// This is the order for the overriding canvas. Higher values draw on top of canvases sorted
    /// lower.
    /// </summary>
    private const int SortingOrder = 120;

    private UiTheme theme;
    private RectTransform rect;
    private TextMeshProUGUI titleText;
    private TextMeshProUGUI bodyText;
    private Image divider;
    private TextMeshProUGUI statusText;

    public static LimitBreakTooltip Create(Transform parent, UiTheme theme, TMP_FontAsset font)
    {
        GameObject host = new GameObject("LimitBreakTooltip", typeof(RectTransform));
        host.transform.SetParent(parent, false);

        LimitBreakTooltip tooltip = host.AddComponent<LimitBreakTooltip>();
        tooltip.theme = theme;
        tooltip.Build(font);
        // The panel is hidden right after building, so it appears only through Show.
        host.SetActive(false);
        return tooltip;
    }

    /// <summary>
    /// 表示する。target の真上に置く(画面の端から出る時は、出る分だけ内側へ寄せる)。
    /// status が空なら、区切り線と状態の行を隠す。
    /// </summary>
    public void Show(string title, string body, string status, RectTransform target)
    {
        // A null target hides the panel instead of placing it, so an earlier tooltip does not stay
        // up.
        if (target == null)
        {
            Hide();
            return;
        }

        titleText.text = title ?? string.Empty;
        bodyText.text = body ?? string.Empty;

        // Example: a null or empty status hides both the divider and the status row, so the panel
        // shrinks to the title and body.
        bool hasStatus = !string.IsNullOrEmpty(status);
        statusText.text = hasStatus ? status : string.Empty;
        statusText.gameObject.SetActive(hasStatus);
        divider.gameObject.SetActive(hasStatus);

        gameObject.SetActive(true);
        transform.SetAsLastSibling();

        // Settles the fitter's height now, so the corners read by PlaceAbove match the new text.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        PlaceAbove(target);
    }

    public void Hide()
    {
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// target の左上の角に合わせて置く。画面の右か左へ出ていたら、出る分だけ戻す。
    /// </summary>
    private void PlaceAbove(RectTransform target)
    {
        Vector3[] corners = new Vector3[4];
        target.GetWorldCorners(corners);
        // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so index 1 is
        // the target's top-left.
        Vector3 aboveTarget = corners[1];

        // The gap is in canvas units and is converted to world units with the canvas scale. A
        // non-positive scale falls back to 1.
        float scale = rect.lossyScale.x > 0f ? rect.lossyScale.x : 1f;
        // Example: with a canvas scale of 0.5, the bottom-left corner lands 6 world units above
        // the target's top-left.
        rect.position = aboveTarget + new Vector3(0f, AboveTarget * scale, 0f);

        rect.GetWorldCorners(corners);
        // With pivot (0,0) the tooltip extends right and up from that corner.
        float overflowRight = corners[2].x - Screen.width;
        if (overflowRight > 0f)
        {
            rect.position = rect.position - new Vector3(overflowRight, 0f, 0f);
            // The corners are read again so the left check sees the shifted position. A panel
            // wider than the screen ends up flush with the left edge.
            rect.GetWorldCorners(corners);
        }
        float overflowLeft = 0f - corners[0].x;
        if (overflowLeft > 0f)
        {
            rect.position = rect.position + new Vector3(overflowLeft, 0f, 0f);
        }
    }

    private void Build(TMP_FontAsset font)
    {
        rect = (RectTransform)transform;

        // 幅だけ先に決め、高さは箱組みが内容から割り出す
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        // The pivot sits at the bottom-left, so rect.position in PlaceAbove sets that corner.
        rect.pivot = new Vector2(0f, 0f);
        rect.sizeDelta = new Vector2(Width, 0f);

        // ほかのUIに隠れないよう前へ出す
        Canvas sortCanvas = gameObject.AddComponent<Canvas>();
        // Override sorting lets this nested canvas draw by its own order instead of its parent's.
        sortCanvas.overrideSorting = true;
        sortCanvas.sortingOrder = SortingOrder;

        Image background = gameObject.AddComponent<Image>();
        background.color = theme != null
            ? theme.InstrumentPanelColor
            : new Color(0.06f, 0.06f, 0.07f, 0.95f);
        UiRuntimeKit.StyleInstrumentPanel(background, theme, true, 0.96f);

        VerticalLayoutGroup group = gameObject.AddComponent<VerticalLayoutGroup>();
        group.padding = new RectOffset(18, 18, 18, 18);
        group.spacing = Gap;
        group.childAlignment = TextAnchor.UpperLeft;
        // Children get the full inner width and their preferred heights, and wrapped text reports
        // a taller preferred height for more lines.
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;

        ContentSizeFitter fitter = gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // Only the height follows the preferred size, and the width stays at the sizeDelta set
        // above.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Color textColor = theme != null ? theme.TextColor : Color.white;
        Color subColor = theme != null
            ? theme.SubTextColor
            : new Color(0.75f, 0.75f, 0.75f, 1f);
        Color accent = theme != null
            ? theme.AccentColor
            : new Color(1f, 0.7f, 0.2f, 1f);

        titleText = CreateText("Title", font, TitleFontSize, accent);
        titleText.fontStyle = FontStyles.Bold;

        bodyText = CreateText("Body", font, BodyFontSize, textColor);

        // 説明と状態の区切り線
        divider = UiRuntimeKit.CreateImage(
            "Divider", transform, null, UiRuntimeKit.WithAlpha(subColor, 0.40f), false);
        LayoutElement dividerLayout = divider.gameObject.AddComponent<LayoutElement>();
        dividerLayout.preferredHeight = 2f;

        statusText = CreateText("Status", font, BodyFontSize, subColor);

        // 操作の邪魔にならないようにすべての当たり判定を切る
        foreach (Graphic graphic in GetComponentsInChildren<Graphic>(true))
        {
            graphic.raycastTarget = false;
        }
    }

    private TextMeshProUGUI CreateText(string name, TMP_FontAsset font, float size, Color color)
    {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(transform, false);

        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.TopLeft;
        // Normal wrapping, unlike the band's one-line texts, lets long descriptions wrap within
        // the fixed width.
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        return text;
    }
}
