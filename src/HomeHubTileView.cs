/*
 * Animates one hub row between a normal and a highlighted look. Pointer enter/exit and
 * select/deselect all set one hovered flag. Update moves a 0–1 amount toward 1 only while the row
 * is hovered and its button (if any) is interactable. Apply turns the eased amount into the
 * background colour, glow alpha, accent height and content slide. Prepare records the content's
 * resting position and the glow colour once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// ハブ画面に一列に並べる細い行の見た目と、乗せた時の動き。
/// 部品(地・光・縦棒)は HomeHubBuilder が足す。
///
/// 乗せた時・選んだ時の見た目は OnPointerEnter/Exit と OnSelect/Deselect で切り替える。
/// </summary>
public class HomeHubTileView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    [Header("部品(HomeHubBuilder が入れる)")]
    [Tooltip("ボタンの地(色を変える)")]
    [SerializeField] private Image background;

    [Tooltip("後ろのアンバーの光(乗せた時だけ濃くする)")]
    [SerializeField] private Image glow;

    [Tooltip("左のアンバーの縦棒(乗せた時に伸ばす)")]
    [SerializeField] private RectTransform accent;

    [Tooltip("番号・見出し・説明を入れた親(乗せた時に右へすべらせる)")]
    [SerializeField] private RectTransform content;

    [Tooltip("押せるかどうかを見るボタン")]
    [SerializeField] private Button button;

    [Header("見た目(仮置き)")]
    [Tooltip("ふだんの地の色")]
    [SerializeField] private Color normalColor = new Color(0.11f, 0.115f, 0.125f, 0.95f);

    [Tooltip("乗せた時の地の色")]
    [SerializeField] private Color hoverColor = new Color(0.20f, 0.19f, 0.16f, 0.97f);

    [Tooltip("乗せた時に、中身を右へすべらせる距離(px)")]
    [SerializeField] private float slideDistance = 12f;

    [Tooltip("ふだんの縦棒の高さ(px)")]
    [SerializeField] private float accentShortHeight = 26f;

    [Tooltip("乗せた時の縦棒の高さ(px。ボタンの高さから引く余白で決める)")]
    [SerializeField] private float accentLongMargin = 22f;

    [Tooltip("乗せた時の光の濃さ(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float glowAlpha = 0.50f;

    [Tooltip("変わる速さ(1秒に何割進むか。大きいほど速い)")]
    [SerializeField] private float speed = 10f;

    private bool hovered;
    private float amount;
    /// <summary>
    /// Captured once by Prepare; every slide and glow tint is measured from these.
    /// </summary>
    private Vector2 contentHome;
    private Color glowColor;
    private bool ready;

    private void Awake()
    {
        Prepare();
    }

    private void OnEnable()
    {
        // Enabling always shows the normal look, even if the pointer is over the row.
        hovered = false;
        amount = 0f;
        Apply();
    }

    private void Prepare()
    {
        if (ready)
        {
            return;
        }

        ready = true;
        if (content != null)
        {
            contentHome = content.anchoredPosition;
        }

        if (glow != null)
        {
            glowColor = glow.color;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Selection and pointer share one flag, so a pointer exit clears the highlight even while
        // the row is still selected.
        hovered = true;
    }

    public void OnDeselect(BaseEventData eventData)
    {
        hovered = false;
    }

    private void Update()
    {
        // A non-interactable button fades back to normal even while hovered.
        var target = hovered && (button == null || button.interactable) ? 1f : 0f;
        if (Mathf.Approximately(amount, target))
        {
            // Once settled, the row stops rewriting its visuals every frame.
            return;
        }

        // With speed 10 the full transition takes 0.1 s of unscaled time.
        amount = Mathf.MoveTowards(amount, target, Time.unscaledDeltaTime * speed);
        Apply();
    }

    private void Apply()
    {
        // Prepare is guarded, so calling it here only ensures the captured values exist before
        // use.
        Prepare();
        var eased = Mathf.SmoothStep(0f, 1f, amount);

        if (background != null)
        {
            background.color = Color.Lerp(normalColor, hoverColor, eased);
        }

        if (glow != null)
        {
            glow.color = new Color(glowColor.r, glowColor.g, glowColor.b, glowAlpha * eased);
            // The glow image is turned off when it is almost invisible.
            glow.enabled = eased > 0.001f;
        }

        if (accent != null)
        {
            // 縦棒の上と下が、ボタンの枠から同じ余白だけ離れるように決める。
            var parent = accent.parent as RectTransform;
            // With no RectTransform parent, full equals the short height, so the accent does not
            // grow.
            var full = parent != null ? parent.rect.height : accentShortHeight;
            // A parent 80 px tall with a 22 px margin gives 58 px; Max keeps it at least 26 px.
            var tall = Mathf.Max(accentShortHeight, full - accentLongMargin);
            accent.sizeDelta = new Vector2(accent.sizeDelta.x, Mathf.Lerp(accentShortHeight, tall, eased));
        }

        if (content != null)
        {
            // 番号・見出し・説明を一緒に、右へすべらせる。
            content.anchoredPosition = contentHome + new Vector2(slideDistance * eased, 0f);
        }
    }
}
