/*
 * One bay tag in the lab UI, which LabPanel binds to a facility and a number through Setup.
 * LabPanel then calls Render to color the frame and number by whether FacilityService reports the
 * facility unlocked, and calls SetHovered to show the hover state. Pointer enter, pointer exit and
 * button clicks are forwarded back to LabPanel with this tag's facility.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// ベイの番号の札(1つのベイに1枚)。番号の文字と、四角い枠だけの見た目。
/// ロックが開いてるベイはふつうの色、開いてないベイは暗い色にする(色は LabPanel から受け取る)。
/// 乗せている間は、枠の中を明るくして札を大きくし、印をつける。
/// クリックすると、このベイの配置UIが開く。
/// </summary>
public class LabBayMarker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Tooltip("番号の文字")]
    [SerializeField]
    private TMP_Text numberLabel;

    [Tooltip("番号を囲む四角い枠(ロック中は暗い色にする)")]
    [SerializeField]
    private Image frame;

    [Tooltip("札ごと押せるボタン")]
    [SerializeField]
    private Button button;

    [Tooltip("乗せた時だけ出す、枠の中の明るい地(普段は非表示)")]
    [SerializeField]
    private Image highlight;

    private FacilityData facility;

    private LabPanel owner;

    public FacilityData Facility => facility;

    /// <summary>LabPanel が作る時に呼ぶ。クリックした時の戻り先(owner)と、このベイを教える。</summary>
    public void Setup(FacilityData target, LabPanel panel, int number)
    {
        facility = target;
        owner = panel;

        if (numberLabel != null)
        {
            numberLabel.text = number.ToString();
        }

        // 前の札で繋いだ先が残らないように外してから繋ぎ直す。
        if (button != null)
        {
            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
        }
    }

    /// <summary>このベイの解放状況に合わせた色にする(開いてるベイと、まだ開いてないベイ)。</summary>
    public void Render(Color readyColor, Color lockedColor)
    {
        // Before Setup there is no facility, so the colors are left unchanged.
        if (facility == null)
        {
            return;
        }

        var color = FacilityService.IsUnlocked(facility) ? readyColor : lockedColor;
        if (frame != null)
        {
            frame.color = color;
        }

        if (numberLabel != null)
        {
            numberLabel.color = color;
        }
    }

    /// <summary>
    /// このベイに乗っているかどうかを見た目に出す。
    /// 枠の中の明るい地を出し、札を scale 倍にして、押せる印にする。
    /// </summary>
    public void SetHovered(bool hovered, float scale)
    {
        // SetActive is called only when the hover state actually changes.
        if (highlight != null && highlight.gameObject.activeSelf != hovered)
        {
            highlight.gameObject.SetActive(hovered);
        }

        // The scale is set outright rather than multiplied, so repeated calls don't compound.
        transform.localScale = hovered ? Vector3.one * scale : Vector3.one;
    }

    // 札の上に来た時・離れた時を LabPanel に知らせる。
    public void OnPointerEnter(PointerEventData eventData)
    {
        // owner and facility are null until Setup runs, and pointer events before that are
        // ignored.
        if (owner != null && facility != null)
        {
            owner.SetTagHovered(facility, true);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (owner != null && facility != null)
        {
            owner.SetTagHovered(facility, false);
        }
    }

    private void HandleClicked()
    {
        if (owner != null && facility != null)
        {
            // The click goes to LabPanel.OpenFacility with this tag's facility.
            owner.OpenFacility(facility);
        }
    }
}
