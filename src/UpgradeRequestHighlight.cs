/*
 * Draws a pulsing frame and a bobbing arrow around one upgrade button of a row, on its own overlay
 * canvas. Create builds the canvas and both images and starts hidden. Show only records the row,
 * upgrade type and unit. LateUpdate then asks the row for that button's rect each frame, converts
 * its corners into canvas space and turns both images on only when that works. Hide clears the
 * stored row, so later frames draw nothing. Neither image takes raycasts, so clicks reach the
 * button underneath.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 強化の先生
/// 保存した強化依頼のボタンを、枠と矢印で背面から光らせます。操作を止める暗幕は作りません。
/// 見えている強化ボタンの位置を 1 フレームごとに取るので、仲間詳細を開いて列が動いたり、
/// 別の画面へ移って消えたりした時も置いてきません。
/// </summary>
public class UpgradeRequestHighlight : MonoBehaviour
{
    // 強化ボタンより前面に出す描画順。
    private const int SortingOrder = 385;
    /// <summary>
    /// Margin added on every side of the button, so the frame is the button size plus 20 units in
    /// each axis.
    /// </summary>
    private const float FrameOutset = 10f;
    /// <summary>
    /// Used as the frame image's pixelsPerUnitMultiplier, which thins the sprite's sliced border.
    /// </summary>
    private const float FrameThickness = 0.35f;
    private const float ArrowSize = 56f;
    private const float ArrowGap = 12f;
    /// <summary>
    /// Peak horizontal swing of the arrow, in canvas units, either way from its rest spot.
    /// </summary>
    private const float ArrowBob = 10f;
    private const float PulseSpeed = 4f;
    /// <summary>
    /// Lowest frame alpha; the pulse swings between this and fully opaque.
    /// </summary>
    private const float MinAlpha = 0.35f;

    private UiTheme theme;
    private RectTransform canvasRect;
    private Image frame;
    private Image arrow;
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
    /// bottom-right; Place reads index 0 and 2.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    private UpgradeRowView row;
    private UpgradeType type;
    private UnitData unit;

    /// <summary>
    /// 最初は非表示で作ります。
    /// </summary>
    public static UpgradeRequestHighlight Create(Transform parent, UiTheme theme)
    {
        var go = new GameObject("UpgradeRequestHighlight");
        go.transform.SetParent(parent, false);
        var guide = go.AddComponent<UpgradeRequestHighlight>();
        guide.theme = theme;
        guide.Build();
        // Build has to run before Hide, because Hide deactivates the images Build creates.
        guide.Hide();
        return guide;
    }

    /// <summary>
    /// 光らせる行・強化の種類・キャラクターを覚えます。表示は LateUpdate で決まります。
    /// </summary>
    public void Show(UpgradeRowView targetRow, UpgradeType targetType, UnitData targetUnit)
    {
        row = targetRow;
        type = targetType;
        unit = targetUnit;
    }

    public void Hide()
    {
        row = null;
        unit = null;
        frame.gameObject.SetActive(false);
        arrow.gameObject.SetActive(false);
    }

    private void LateUpdate()
    {
        // The row must be active, still hold the unit given to Show, and the tutorial director
        // must not be showing. A row switched to another unit by SetUnit therefore drops the
        // highlight without any Hide call.
        RectTransform target = row != null && row.isActiveAndEnabled && row.Unit == unit
            && !HomeTutorialDirector.IsShowing
            ? row.GetUpgradeButtonRect(type)
            : null;
        // Place is only tried for a button active in the hierarchy, and a false result from it
        // hides both images as well.
        bool drawn = target != null && target.gameObject.activeInHierarchy && Place(target);
        frame.gameObject.SetActive(drawn);
        arrow.gameObject.SetActive(drawn);
    }

    private bool Place(RectTransform target)
    {
        target.GetWorldCorners(corners);
        // A null camera treats the corners as screen points, as they are for Screen Space Overlay
        // UI; if either conversion fails, nothing is drawn this frame.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect, corners[0], null, out Vector2 min)
            || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect, corners[2], null, out Vector2 max))
        {
            return false;
        }

        float pulseTime = Time.unscaledTime;
        // Maps sin from -1..1 to 0..1, so alpha runs from MinAlpha to 1; e.g. when sin is 0, alpha
        // is Lerp(0.35, 1, 0.5) = 0.675.
        float alpha = Mathf.Lerp(MinAlpha, 1f,
            (Mathf.Sin(pulseTime * PulseSpeed) + 1f) * 0.5f);
        // The bob runs at three quarters of the pulse rate, so the arrow's motion and the frame's
        // fade drift in and out of step.
        float bob = Mathf.Sin(pulseTime * PulseSpeed * 0.75f) * ArrowBob;
        Color accent = theme != null
            ? theme.AccentColor
            : new Color(0.94f, 0.64f, 0.23f, 1f);

        Vector2 center = (min + max) * 0.5f;
        Vector2 size = max - min;
        frame.rectTransform.anchoredPosition = center;
        frame.rectTransform.sizeDelta = size + Vector2.one * (FrameOutset * 2f);
        frame.color = UiRuntimeKit.WithAlpha(accent, alpha);

        // Puts the arrow's center left of the frame. For a 200-wide button: 100 + 10 + 12 + 28 =
        // 150 units left of center, plus the bob.
        float arrowOffset = size.x * 0.5f + FrameOutset + ArrowGap + ArrowSize * 0.5f + bob;
        arrow.rectTransform.anchoredPosition = center - new Vector2(arrowOffset, 0f);
        // Only the frame pulses; the arrow always keeps the accent color's own alpha.
        arrow.color = accent;
        return true;
    }

    private void Build()
    {
        var canvasGo = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler));
        canvasGo.transform.SetParent(transform, false);
        Canvas canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasGo.GetComponent<CanvasScaler>());
        canvasRect = (RectTransform)canvasGo.transform;

        // 枠の画像正本は 100px。ゲーム内の倍率で約 35px にします。
        frame = UiRuntimeKit.CreateImage("Frame", canvasRect,
            theme != null && theme.ButtonFrameSprite != null
                ? theme.ButtonFrameSprite
                : (theme != null ? theme.FrameSprite : null),
            Color.white, raycastTarget: false);
        frame.pixelsPerUnitMultiplier = FrameThickness;
        Center(frame.rectTransform, Vector2.one * 100f);
        arrow = UiRuntimeKit.CreateImage("Arrow", canvasRect,
            theme != null ? theme.ArrowIcon : null, Color.white, raycastTarget: false);
        Center(arrow.rectTransform, Vector2.one * ArrowSize);
    }

    /// <summary>
    /// Centers anchors and pivot so anchoredPosition is an offset from the canvas rect's pivot, the
    /// same space the point conversion in Place returns.
    /// </summary>
    private static void Center(RectTransform rect, Vector2 size)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = size;
    }
}
