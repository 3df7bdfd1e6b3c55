/*
 * Animates a viewer button each frame from the time since it was enabled. The border alpha
 * breathes on a sine wave, the REC mark blinks, and a gleam sweeps across once per interval, while
 * pointer enter and exit drive a smoothed scale-up. Unscaled time is used throughout, so the
 * effects keep running when Time.timeScale is zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 鑑賞の部品のボタン(前へ・次へ・再生)の動き。
///   中に入った明るい線が流れる(N秒おきに端から端へ。待つ間は見えない)/
///   アンバーの縁が明るくなって暗くなる呼吸 / 「● REC」の点滅(点いて消える)/
///   マウスを乗せると大きくなり、離れると戻る。
/// 部品(縁・REC の点滅・光の筋)は、ViewerButtonStyler が入れる。
/// 非表示になった時は、大きさと光の筋を元に戻す。
/// </summary>
public class ViewerButtonGlow : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler
{
    [Header("部品(ViewerButtonStyler が入れる)")]
    [Tooltip("アンバーの縁")]
    [SerializeField] private Graphic border;
    [Tooltip("右上の「● REC」")]
    [SerializeField] private Graphic recMark;
    [Tooltip("流れる光の筋")]
    [SerializeField] private RectTransform gleam;

    [Header("縁の明るさ")]
    [SerializeField, Range(0f, 1f)] private float borderAlphaMin = 0.55f;
    [SerializeField, Range(0f, 1f)] private float borderAlphaMax = 1f;
    [Tooltip("縁が明るくなって暗くなるまでの秒数(仮置き)")]
    [SerializeField, Min(0.1f)] private float pulseSeconds = 2.4f;

    [Header("REC の点滅")]
    [Tooltip("点いて消えるまでの秒数(仮置き)")]
    [SerializeField, Min(0.1f)] private float blinkSeconds = 1.2f;

    [Header("光の筋")]
    [Tooltip("光の筋が流れる間隔(秒。仮置き)")]
    [SerializeField, Min(0.5f)] private float gleamInterval = 4f;
    [Tooltip("光の筋が端から端まで流れる秒数(仮置き)")]
    [SerializeField, Min(0.1f)] private float gleamDuration = 0.8f;

    [Header("マウスを乗せた時")]
    [SerializeField, Min(1f)] private float hoverScale = 1.04f;
    [Tooltip("大きさが変わる速さ(大きいほど速い)")]
    [SerializeField, Min(0.1f)] private float scaleSpeed = 12f;

    /// <summary>
    /// Set by the cast in Awake, which requires the object to have a RectTransform.
    /// </summary>
    private RectTransform self;
    private bool hovered;
    private float startTime;

    private void Awake()
    {
        self = (RectTransform)transform;
    }

    private void OnEnable()
    {
        // Resetting startTime restarts every cycle from zero on each enable, so the gleam always
        // waits its full gap before the first sweep.
        startTime = Time.unscaledTime;
        hovered = false;
    }

    private void OnDisable()
    {
        // Clears the hover scale and hides the gleam, so the next enable starts from rest.
        if (self != null) self.localScale = Vector3.one;
        SetGleam(-1f);
    }

    private void Update()
    {
        float t = Time.unscaledTime - startTime;

        if (border != null)
        {
            // pulse runs between 0 and 1 once per pulseSeconds. With 2.4 s, t=0.6 gives 1 (alpha
            // 1) and t=1.8 gives 0 (alpha 0.55). Hovering holds the border at the maximum.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / pulseSeconds);
            SetAlpha(border, Mathf.Lerp(borderAlphaMin, borderAlphaMax, hovered ? 1f : pulse));
        }
        if (recMark != null)
        {
            // The mark is fully lit for the first 60% of each blink. With 1.2 s, it is on for 0.72
            // s and then at 0.15 alpha for 0.48 s.
            SetAlpha(recMark, Mathf.Repeat(t, blinkSeconds) < blinkSeconds * 0.6f ? 1f : 0.15f);
        }

        // phase stays negative until the last gleamDuration seconds of each interval. With 4 s and
        // 0.8 s, t=3.6 gives a phase of 0.4 and a progress of 0.5.
        float phase = Mathf.Repeat(t, gleamInterval) - (gleamInterval - gleamDuration);
        SetGleam(phase >= 0f ? phase / gleamDuration : -1f);

        float target = hovered ? hoverScale : 1f;
        // Exponential smoothing that does not depend on frame rate: at 12 and 1/60 s per frame,
        // about 18% of the remaining gap closes each frame.
        float s = Mathf.Lerp(self.localScale.x, target, 1f - Mathf.Exp(-scaleSpeed * Time.unscaledDeltaTime));
        self.localScale = new Vector3(s, s, 1f);
    }

    public void OnPointerEnter(PointerEventData eventData) => hovered = true;
    public void OnPointerExit(PointerEventData eventData) => hovered = false;

    /// <summary>流れる光の筋。-1 は待つ間、0〜1 は端から端へ流れる位置(右が進む方向)。</summary>
    private void SetGleam(float progress)
    {
        if (gleam == null) return;
        bool active = progress >= 0f;
        if (gleam.gameObject.activeSelf != active) gleam.gameObject.SetActive(active);
        if (!active || self == null) return;

        // The travel reaches past half the button's width by the gleam's own width on each side.
        float half = self.rect.width * 0.5f + gleam.rect.width;
        gleam.anchoredPosition = new Vector2(Mathf.Lerp(-half, half, progress), 0f);
    }

    private static void SetAlpha(Graphic graphic, float alpha)
    {
        Color c = graphic.color;
        c.a = alpha;
        graphic.color = c;
    }
}
