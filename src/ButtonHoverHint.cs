/*
 * Shows a LimitBreakTooltip with localized title and body text while the pointer is over this
 * object, hides it on pointer exit or disable, and destroys it along with the object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// ボタンにカーソルを重ねたとき【そのボタンで何が起きるか】の小窓を出す。
/// 小窓は LimitBreakTooltip を使い、リミットブレイクの一覧と同じ台帳で描く。
/// 文は文の表からキーで引く。
/// </summary>
public class ButtonHoverHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Tooltip("小窓の見た目(色・文字の形)")]
    [SerializeField] UiTheme theme;

    [Tooltip("小窓の見出しの、文字の表のキー")]
    [SerializeField] string titleKey;

    [Tooltip("小窓の説明の、文字の表のキー")]
    [SerializeField] string bodyKey;

    LimitBreakTooltip tooltip;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (tooltip == null)
        {
            var canvas = GetComponentInParent<Canvas>();
            // The tooltip is created on the first hover, under the root canvas, or under this
            // object when no canvas is above it.
            var parent = canvas != null ? canvas.rootCanvas.transform : transform;
            var font = theme != null ? theme.Font : null;
            tooltip = LimitBreakTooltip.Create(parent, theme, font);
        }

        // The keys are looked up again on every hover, and this object's rect is passed for
        // placement.
        tooltip.Show(
            Loc.Get(titleKey),
            Loc.Get(bodyKey),
            null,
            (RectTransform)transform);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hide();
    }

    void OnDisable()
    {
        // Disabling the object also hides an open tooltip.
        Hide();
    }

    void OnDestroy()
    {
        // ボタンが消えるときは小窓も一緒に消す。
        if (tooltip != null)
        {
            Destroy(tooltip.gameObject);
        }
    }

    void Hide()
    {
        if (tooltip != null)
        {
            tooltip.Hide();
        }
    }
}
