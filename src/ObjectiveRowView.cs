/*
 * Draws one objective row: the label text, with a strikethrough and the disabled color when
 * failed, and an icon that switches between the theme's diamond and cross sprites and colors.
 * Without a theme, only the text, the strikethrough and the given mark color are applied.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 守る物の行1つ分の見た目(プレハブ「Objective_Row」に付けておく)。
///
/// <para><b>【問い】</b> この行の守る物はまだ無事か?
/// (回線は「突破された時」)</para>
/// <para>失敗している時は、記号を ✕ にして危険の色で塗り、文字は斜線を引いて薄い色にする
/// (色と記号の両方を使うので、色の見分けにくい見え方でも、記号で分かる)。色と記号は、<see cref="UiTheme"/> から
/// 取る(dd/10-hud.md §10)。</para>
/// </summary>
public class ObjectiveRowView : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TMP_Text label;

    public void Show(string text, Color markColor, bool isFailed, UiTheme theme)
    {
        if (label != null)
        {
            label.text = text;
            // The label's current style is passed in, so other style bits survive and only the
            // strikethrough bit is turned on or off.
            ApplyFailedStyle(label.fontStyle, isFailed, add: FontStyles.Strikethrough);
            if (theme != null) { label.color = isFailed ? theme.DisabledColor : theme.TextColor; }
        }
        if (icon != null)
        {
            if (theme != null)
            {
                Sprite sprite = isFailed ? theme.CrossIcon : theme.DiamondIcon;
                // If the theme has no sprite for this state, the icon keeps the sprite it already
                // shows.
                if (sprite != null) { icon.sprite = sprite; }
                icon.color = isFailed ? theme.DangerColor : markColor;
            }
            else
            {
                icon.color = markColor;
            }
        }
    }

    private void ApplyFailedStyle(FontStyles style, bool isFailed, FontStyles add)
    {
        if (isFailed) { label.fontStyle = style | add; }
        else { label.fontStyle = style & ~add; }
    }
}
