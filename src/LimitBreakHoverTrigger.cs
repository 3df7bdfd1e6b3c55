using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 限界突破の帯にカーソルが乗っている間だけ、
/// 成績のパネルへ知らせて説明を出させる小さな部品。帯を作る時にパネルが付ける。
/// </summary>
public class LimitBreakHoverTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private UnitStatsPanelView panel;

    /// <summary>
    /// Records that a show was sent, so exit and disable send the matching hide only once.
    /// </summary>
    private bool isShowing;

    /// <summary>知らせる相手のパネルを渡す。</summary>
    public void Setup(UnitStatsPanelView owner)
    {
        panel = owner;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (panel == null)
        {
            return;
        }
        isShowing = true;
        panel.NotifyBreakHover(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hide();
    }

    /// <summary>
    /// Also hide on disable, so the description does not stay up when the band goes away under the
    /// cursor.
    /// </summary>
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
        if (panel != null)
        {
            panel.NotifyBreakHover(false);
        }
    }
}
