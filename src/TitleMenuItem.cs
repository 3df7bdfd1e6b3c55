/*
 * Keeps one menu row's highlight and label color in step with its Button's interactable state and
 * its EventSystem selection. Pointer hover is turned into a real selection, so mouse, keyboard and
 * pad all go through OnSelect and OnDeselect. Those methods store isSelected and call Refresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// タイトル画面の開始メニューの1行。
/// 選ばれている時だけ飾りを出し、文字の色を ふつう/選ばれている/押せない で切り替える。
/// マウスが乗った時も選ばれた状態にして、キー・パッドで選んだ時と同じ見た目にそろえる。
/// 押せない時(CONTINUE で記録が無い時)は、飾りを出さない。
/// </summary>
[RequireComponent(typeof(Button))]
public class TitleMenuItem : MonoBehaviour, IPointerEnterHandler, ISelectHandler, IDeselectHandler
{
    [Tooltip("選ばれている時だけ出す飾り(左の線・うすい帯・右の矢印をまとめた親)")]
    [SerializeField] private GameObject highlight;
    [Tooltip("行の文字")]
    [SerializeField] private TMP_Text label;
    [Tooltip("ふつうの時の文字の色")]
    [SerializeField] private Color normalColor = new Color(0.82f, 0.86f, 0.92f, 1f);
    [Tooltip("選ばれている時の文字の色")]
    [SerializeField] private Color selectedColor = Color.white;
    [Tooltip("押せない時(CONTINUE で記録が無い時)の文字の色")]
    [SerializeField] private Color disabledColor = new Color(0.45f, 0.5f, 0.58f, 0.8f);

    private Button button;
    private bool isSelected;

    public Button Button
    {
        get
        {
            // The Button is fetched lazily, so SetInteractable works even if it is called before
            // Awake.
            if (button == null)
            {
                button = GetComponent<Button>();
            }
            return button;
        }
    }

    private void Awake()
    {
        Refresh();
    }

    /// <summary>押せる/押せないを切り替えて見た目を合わせる</summary>
    public void SetInteractable(bool interactable)
    {
        Button.interactable = interactable;
        Refresh();
    }

    // マウスが乗った時: この行を選ばれた状態にする
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (Button.interactable && EventSystem.current != null)
        {
            // Selecting here triggers OnSelect through the EventSystem; hover never selects a
            // non-interactable row.
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    // キー・パッドのカーソルが乗った時
    public void OnSelect(BaseEventData eventData)
    {
        isSelected = true;
        Refresh();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        isSelected = false;
        Refresh();
    }

    private void Refresh()
    {
        // isSelected can stay true while the row is disabled; the highlight then hides, and it
        // reappears if the row becomes interactable again.
        var active = Button.interactable;

        if (highlight != null)
        {
            highlight.SetActive(isSelected && active);
        }

        if (label != null)
        {
            // Disabled takes priority over selected, which takes priority over normal.
            label.color = !active ? disabledColor : isSelected ? selectedColor : normalColor;
        }
    }
}
