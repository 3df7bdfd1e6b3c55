/*
 * Fills one roster tile from a unit: the portrait sprite, or the first character of the display
 * name when there is no sprite, then the name text and the current-slot mark. A null unit gives a
 * blank tile with no image, initial or name, and the mark still follows isCurrent.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 鍛錬場の知人リストの板の中身(枠に入る子)。
/// 顔の絵と名前を出す。その枠にそのキャラが今いる時だけ、札の枠を濃くして「今いる」の印を出す。
/// </summary>
public class TrainingRangeRosterTile : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private Image portrait;

    [Tooltip("顔の絵が無い時に出す、名前の1文字目")]
    [SerializeField] private TMP_Text portraitInitial;

    [SerializeField] private TMP_Text nameText;

    [Tooltip("その枠に今いる子の時だけ出す、アンバーの縁と札")]
    [SerializeField] private GameObject currentMark;

    // ── プロパティ ──────────────
    public Button Button => button;

    // ── 公開メソッド ────────────

    /// <summary>
    /// 板を開き直すたびに呼ぶ。unit が null の時は名前なしの板になる。
    /// </summary>
    public void Show(UnitData unit, bool isCurrent)
    {
        // Disabling the Image when the sprite is null stops it from drawing as a plain rectangle.
        Sprite face = unit != null ? unit.Portrait : null;
        if (portrait != null)
        {
            portrait.sprite = face;
            portrait.enabled = face != null;
        }

        // The empty-string fallback also blanks the initial below, because the initial needs a
        // non-empty name.
        string name = unit != null ? Loc.GetDisplayName(unit) : string.Empty;
        if (portraitInitial != null)
        {
            // 絵が無い時の代わりに、名前の1文字目を大きく出す。
            portraitInitial.text = face == null && !string.IsNullOrEmpty(name) ? name.Substring(0, 1) : string.Empty;
        }
        if (nameText != null)
        {
            nameText.text = name;
        }
        if (currentMark != null)
        {
            currentMark.SetActive(isCurrent);
        }
    }
}
