/*
 * Turns pointer hover on an upgrade button into preview events for its configured upgrade type.
 * Entering sends show. Leaving or being disabled sends hide, but only while a show is pending, so
 * a disable after an exit sends nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 設計図: 強化ボタンにつける。乗った時と外れた時を GameEvents に知らせるだけ。
/// 見た目は別の部品(強化の説明)がするので、この部品はボタンと一緒に動ける。
/// </summary>
public class UpgradePreviewTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Tooltip("このボタンが担当する強化の種類")]
    [SerializeField] private UpgradeType type;

    private bool isShowing;

    public void OnPointerEnter(PointerEventData eventData)
    {
        isShowing = true;
        GameEvents.RaiseUpgradePreviewChanged(type, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hide();
    }

    private void OnDisable()
    {
        Hide();
    }

    private void Hide()
    {
        if (!isShowing)
        {
            return;
        }

        isShowing = false;
        GameEvents.RaiseUpgradePreviewChanged(type, show: false);
    }
}
