/*
 * Draws an edge-of-screen arrow, with a text label, toward a unit or a world point that is off
 * screen or behind the camera. Create builds the arrow image from a generated triangle sprite and
 * places the label under a canvas. Track or TrackPoint chooses the target, and Stop clears it.
 * Each LateUpdate projects the target into canvas space and hides the arrow when the target lies
 * inside the margin box; otherwise it pushes the arrow onto the box edge, turns it toward the
 * target and pulses it. SetVisible toggles the arrow and label together.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 賞金首の場所を示す方向指示。画面外(またはカメラの背後)にいる賞金首への方向を
/// 画面端の矢印で指し、添えの文字を矢の内側に敷く。
/// 指す先はユニットか、地上の1点のどちらか。
/// </summary>
public class BountyPointer : MonoBehaviour
{
    /// <summary>
    /// Offset above a unit's position; point targets use the height passed to TrackPoint instead.
    /// </summary>
    private const float HeadHeight = 1.5f;
    /// <summary>
    /// The arrow's scale swings by ±0.12 around 1, at 1.5 cycles per second.
    /// </summary>
    private const float PulsePerSecond = 1.5f;
    private const float PulseAmount = 0.12f;
    private const float LabelFontSize = 24f;
    // 矢の三角を描くテクスチャの一辺。
    private const int ArrowTextureSize = 64;

    /// <summary>
    /// canvasRect is the space that screen points are mapped into and clamped against; root is this
    /// pointer's own rect, moved to the edge each frame.
    /// </summary>
    private RectTransform canvasRect;
    private RectTransform root;
    private RectTransform arrow;
    private RectTransform labelRect;
    private float size;
    private Vector2 margin;
    private Unit target;
    // 指す先がユニットではないとき。
    private Transform pointTarget;
    private float pointHeight;
    private Camera targetCamera;
    private string labelKey;

    /// <summary>指示器を作る。</summary>
    public static BountyPointer Create(
        RectTransform canvas,
        Color color,
        TMP_FontAsset font,
        float size,
        Vector2 margin,
        string labelKey = null)
    {
        var obj = new GameObject("BountyPointer", typeof(RectTransform));
        obj.transform.SetParent(canvas, false);

        var pointer = obj.AddComponent<BountyPointer>();
        // 添えの文字のキー。指定がなければ賞金首の印と同じ文字を使う。
        pointer.labelKey = string.IsNullOrEmpty(labelKey) ? "event.bounty.mark" : labelKey;
        // Build reads labelKey, so it has to be set before this call.
        pointer.Build(canvas, color, font, size, margin);

        return pointer;
    }

    /// <summary>指すユニットの追跡をはじめる。ユニットが死ねば追跡はやめる。</summary>
    public void Track(Unit unit)
    {
        // Setting either kind of target clears the other, so at most one is followed at a time.
        target = unit;
        pointTarget = null;
    }

    /// <summary>ユニットに代え、地上の1点を指す。</summary>
    public void TrackPoint(Transform point, float height)
    {
        target = null;
        pointTarget = point;
        pointHeight = height;
    }

    /// <summary>指示器を消す。</summary>
    public void Stop()
    {
        target = null;
        pointTarget = null;
        // Needs Build to have run, since the arrow and label are only set there.
        SetVisible(false);
    }

    void Build(RectTransform canvas, Color color, TMP_FontAsset font, float pointerSize, Vector2 pointerMargin)
    {
        canvasRect = canvas;
        size = pointerSize;
        margin = pointerMargin;

        // Centre anchors make root's anchoredPosition an offset from the middle of the canvas,
        // which is the same frame as the local point found in LateUpdate when the canvas pivot is
        // centred.
        root = (RectTransform)transform;
        root.anchorMin = new Vector2(0.5f, 0.5f);
        root.anchorMax = new Vector2(0.5f, 0.5f);
        root.sizeDelta = Vector2.zero;

        var arrowImage = UiRuntimeKit.CreateImage("Arrow", root, CreateArrowSprite(), color);
        arrow = arrowImage.rectTransform;
        arrow.sizeDelta = new Vector2(size, size);

        var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(root, false);

        var labelText = labelObject.GetComponent<TextMeshProUGUI>();

        if (font != null)
        {
            labelText.font = font;
        }

        labelText.text = Loc.Get(labelKey);
        labelText.fontSize = LabelFontSize;
        labelText.fontStyle = FontStyles.Bold;
        labelText.color = color;
        labelText.alignment = TextAlignmentOptions.Center;
        labelText.textWrappingMode = TextWrappingModes.NoWrap;
        labelText.raycastTarget = false;

        labelRect = labelText.rectTransform;
        labelRect.sizeDelta = new Vector2(200f, 40f);

        // The arrow starts hidden until LateUpdate finds a target outside the box.
        SetVisible(false);
    }

    void LateUpdate()
    {
        // A dead unit is dropped for good, and Track has to be called again to follow another one.
        if (target != null && target.IsDead)
        {
            target = null;
        }

        if (target == null && pointTarget == null)
        {
            SetVisible(false);
            return;
        }

        if (targetCamera == null)
        {
            targetCamera = Camera.main;

            if (targetCamera == null)
            {
                // Without a camera the arrow keeps the visibility and place it had in the last
                // frame.
                return;
            }
        }

        var worldPosition = target != null
            ? target.transform.position + Vector3.up * HeadHeight
            : pointTarget.position + Vector3.up * pointHeight;
        var screen = targetCamera.WorldToScreenPoint(worldPosition);
        var behind = screen.z < 0f;

        // A point behind the camera projects mirrored through the screen centre, so flipping both
        // axes makes the arrow point the right way: on a 1920-wide screen, x = 100 becomes 1820.
        if (behind)
        {
            screen.x = Screen.width - screen.x;
            screen.y = Screen.height - screen.y;
        }

        Vector2 local;

        // The null camera suits a Screen Space Overlay canvas. If the mapping fails, the arrow
        // keeps the state it had in the previous frame.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, null, out local))
        {
            return;
        }

        // The allowed box is half the canvas less the margin, at least 1 on each axis; a 1920×1080
        // canvas with a margin of 60 gives 900×480.
        var maxExtent = canvasRect.rect.size * 0.5f - margin;
        maxExtent = Vector2.Max(maxExtent, Vector2.one);

        // 画面内に収まり、カメラの背後でもなければ矢を出さない。
        if (!behind && Mathf.Abs(local.x) <= maxExtent.x && Mathf.Abs(local.y) <= maxExtent.y)
        {
            SetVisible(false);
            return;
        }

        var direction = local;

        // A direction this short can only come from a point behind the camera, since a visible one
        // inside the box was already hidden; with no usable direction the arrow points down.
        if (direction.sqrMagnitude < 1f)
        {
            direction = Vector2.down;
        }

        // 枠の縁へ押し出す。縦と横のどちらの切片が小さいかで方向ごとに詰め、縁にぴったり寄せる。
        var scale = Mathf.Min(
            Mathf.Abs(direction.x) > 0.001f ? maxExtent.x / Mathf.Abs(direction.x) : float.MaxValue,
            Mathf.Abs(direction.y) > 0.001f ? maxExtent.y / Mathf.Abs(direction.y) : float.MaxValue);
        // For direction (1800, 300) in a 900×480 box the ratios are 0.5 and 1.6; the smaller wins,
        // so the pointer sits at (900, 150) on the right edge. An axis near zero gets MaxValue, so
        // the other axis decides.
        root.anchoredPosition = direction * scale;

        // 矢を賞金首の方へ向け、添えは矢の後ろ(画面の内側)に敷く。
        var normalized = direction.normalized;
        // The sprite's tip points up, so 90° is taken off the direction's angle: a target to the
        // right gives −90°, which turns the tip to the right.
        arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(normalized.y, normalized.x) * Mathf.Rad2Deg - 90f);
        // Moving 1.1 arrow sizes back along the direction puts the label on the side toward the
        // screen centre.
        labelRect.anchoredPosition = -normalized * (size * 1.1f);

        // 矢の脈動。
        var pulse = 1f + PulseAmount * Mathf.Sin(Time.unscaledTime * PulsePerSecond * Mathf.PI * 2f);
        // Unscaled time keeps the pulse going while the time scale is 0; the scale runs from 0.88
        // to 1.12.
        arrow.localScale = new Vector3(pulse, pulse, 1f);

        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        // Only the children are toggled; the BountyPointer object stays active, so LateUpdate
        // keeps running and can show the arrow again.
        arrow.gameObject.SetActive(visible);
        labelRect.gameObject.SetActive(visible);
    }

    static Sprite CreateArrowSprite()
    {
        var texture = new Texture2D(ArrowTextureSize, ArrowTextureSize, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "BountyPointerArrow"
        };

        // Pixels are stored row by row from the bottom, at index y * size + x, the order
        // SetPixels32 reads them in.
        var pixels = new Color32[ArrowTextureSize * ArrowTextureSize];

        for (var y = 0; y < ArrowTextureSize; y++)
        {
            for (var x = 0; x < ArrowTextureSize; x++)
            {
                // 先端を上に向け、底辺の2つの角を幅いっぱいに横へ広げた二等辺三角形。
                // ふちは計算で細くぼかす。
                var vertical = (y + 0.5f) / ArrowTextureSize;
                // vertical runs from 0 at the bottom to 1 at the top, and horizontal from 0 at the
                // centre column to 1 at either side, so the triangle lies where their sum is below
                // 1.
                var horizontal = Mathf.Abs((x + 0.5f) / ArrowTextureSize - 0.5f) * 2f;
                // Scaling the inner distance by 32 fades the slanted edges over about two pixels;
                // the second factor softens the bottom row, where vertical × 64 is 0.5, so that
                // row is half covered.
                var cover = Mathf.Clamp01((1f - vertical - horizontal) * ArrowTextureSize * 0.5f)
                    * Mathf.Clamp01(vertical * ArrowTextureSize);
                pixels[y * ArrowTextureSize + x] = new Color32(255, 255, 255, (byte)(cover * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // No mipmaps are built, and passing true makes the texture non-readable, which frees its
        // CPU-side copy of the pixels.
        texture.Apply(false, true);

        return Sprite.Create(
            texture,
            new Rect(0f, 0f, ArrowTextureSize, ArrowTextureSize),
            new Vector2(0.5f, 0.5f));
    }
}
