/*
 * Tells its row view when the pointer enters or leaves this button, passing the button's delta so
 * the row can show or clear a preview. The isShowing flag pairs each show notice with one hide
 * notice. Hide is also called from OnDisable, so a button turned off while under the cursor does
 * not leave its preview on screen.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 部隊編成画面の + / − ボタンにカーソルが乗っている間だけ、
/// 札へ配備数の増減の予告を知らせる小さな部品。
/// </summary>
public class SquadCountHoverTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Tooltip("このボタンが担当する札")]
    [SerializeField] private SquadRowView row;

    [Tooltip("このボタンを押した時の配備数の変わり方(+ のボタンは 1、− のボタンは -1)")]
    [SerializeField] private int delta = 1;

    private bool isShowing;

    public void OnPointerEnter(PointerEventData eventData)
    {
        // With no row, isShowing stays false, so the later Hide sends nothing.
        if (row == null)
        {
            return;
        }
        isShowing = true;
        row.NotifyCountHover(delta, true);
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
        if (row != null)
        {
            row.NotifyCountHover(delta, false);
        }
    }
}
