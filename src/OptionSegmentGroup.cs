/*
 * Drives a row of buttons that stands in for a hidden dropdown: clicking button i sets
 * dropdown.value to i, and any change of that value repaints the buttons through Refresh. The
 * button images, texts and one click delegate per button are cached once by EnsureInitialized, and
 * OnDisable removes the same cached delegates that OnEnable added. SetAvailable initializes on
 * demand, so it can be called before Awake, and its flags persist through later repaints.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// 設定の窓の画面(「Screen_OPTIONS」)の、切り替えの行の引き受け
/// (gui/cxpr-0-3a.html の「設定の窓」。ドロップダウンを、並んだボタンの切り替えで置き換えている)。
///
/// <para>値を持つのは <see cref="dropdown"/> 1つだけ。ボタンを押すと、<see cref="dropdown"/> の
/// <c>value</c> を変えるだけで、値を変えた後のことは <see cref="dropdown"/> に付いている側に任せる。
/// ボタンは、ドロップダウンの選択肢と同じ順番に並べる。</para>
///
/// <para>選んでいるボタンは色で分かる。色を塗る <see cref="Image"/> と <see cref="TMP_Text"/> は、
/// <b>名前で拾わず</b>、ボタンの <see cref="Selectable.targetGraphic"/> と、
/// ボタンの下にある <see cref="TMP_Text"/> を取る。</para>
///
/// <para>色は <see cref="normalColor"/>・<see cref="selectedColor"/>・<see cref="normalTextColor"/>・
/// <see cref="selectedTextColor"/>(初期値は仮置きで、OptionsMenuStyler が UiTheme から入れる)。</para>
///
/// <para><b>使えない選択肢</b>(<see cref="SetAvailable"/> で設定する)は、<see cref="Selectable.interactable"/>
/// で押せなくするのに加えて、絵のほうも薄くする(<c>0.35f</c>。ボタンの色と文の色の両方に掛ける)。
/// 選び直した時の <see cref="Refresh"/> でも、今の <see cref="SetAvailable"/> の値を保つ。</para>
/// </summary>
public class OptionSegmentGroup : MonoBehaviour
{
    [Tooltip("値を入れる先のドロップダウン(画面には出さない)")]
    [SerializeField] private TMP_Dropdown dropdown;
    [Tooltip("選択肢のボタン。ドロップダウンの選択肢と同じ順番に並べる")]
    [SerializeField] private Button[] segments;

    [Header("色(仮置き。OptionsMenuStyler が UiTheme から入れる)")]
    [SerializeField] private Color normalColor = new Color(0.11f, 0.115f, 0.125f, 0.95f);
    [SerializeField] private Color selectedColor = new Color(0.94f, 0.64f, 0.23f, 1f);
    [SerializeField] private Color normalTextColor = new Color(0.56f, 0.59f, 0.64f, 1f);
    [SerializeField] private Color selectedTextColor = new Color(0.06f, 0.05f, 0.04f, 1f);

    /// <summary>使えない選択肢の絵の薄さ(ボタンの色と文の色の両方に掛ける)。</summary>
    private const float UnavailableAlpha = 0.35f;

    private UnityEngine.Events.UnityAction[] clickActions;
    private Image[] backgrounds;
    private TMP_Text[] labels;
    private bool[] unavailable;

    private void Awake()
    {
        EnsureInitialized();
    }

    private void EnsureInitialized()
    {
        // clickActions doubles as the initialized flag; the arrays are sized once from segments.
        if (clickActions != null) { return; }

        var count = segments != null ? segments.Length : 0;
        clickActions = new UnityEngine.Events.UnityAction[count];
        backgrounds = new Image[count];
        labels = new TMP_Text[count];
        unavailable = new bool[count];
        for (var i = 0; i < count; i++)
        {
            // A copy of the loop variable, so each delegate selects its own index.
            var index = i;
            clickActions[i] = () => Select(index);
            if (segments[i] != null)
            {
                backgrounds[i] = segments[i].targetGraphic as Image;
                // The true argument also searches inactive children for the text.
                labels[i] = segments[i].GetComponentInChildren<TMP_Text>(true);
            }
        }
    }

    private void OnEnable()
    {
        for (var i = 0; i < clickActions.Length; i++)
        {
            if (segments[i] != null) { segments[i].onClick.AddListener(clickActions[i]); }
        }
        // 値は、ドロップダウンが持っている。ここでは保存しない。
        if (dropdown != null) { dropdown.onValueChanged.AddListener(Refresh); }
        // Paints once on enable from the dropdown's current value, since no change event fires for
        // a value already set.
        Refresh(dropdown != null ? dropdown.value : 0);
    }

    private void OnDisable()
    {
        for (var i = 0; i < clickActions.Length; i++)
        {
            if (segments[i] != null) { segments[i].onClick.RemoveListener(clickActions[i]); }
        }
        if (dropdown != null) { dropdown.onValueChanged.RemoveListener(Refresh); }
    }

    private void Select(int index)
    {
        if (dropdown == null) { return; }
        dropdown.value = index;
        // Repaints with the value the dropdown holds after the assignment, and is called directly
        // so a repaint happens even if no change event fires.
        Refresh(dropdown.value);
    }

    /// <summary>
    /// <paramref name="index"/> の選択肢を、使える/使えないで切り替える。
    /// 使えない時は、<c>interactable</c> を切るのに加えて <see cref="UnavailableAlpha"/> で色を落とす。
    /// </summary>
    public void SetAvailable(int index, bool available)
    {
        EnsureInitialized();
        // Indexes outside the button array are ignored.
        if (index < 0 || index >= unavailable.Length) { return; }
        unavailable[index] = !available;
        if (segments[index] != null) { segments[index].interactable = available; }
        Refresh(dropdown != null ? dropdown.value : 0);
    }

    private void Refresh(int selected)
    {
        for (var i = 0; i < backgrounds.Length; i++)
        {
            // If selected matches no button, for example -1, every button is drawn in its normal
            // colors.
            var isSelected = i == selected;
            // 使えない選択肢は、選んでいる時も薄くして描く。
            var fade = unavailable[i] ? UnavailableAlpha : 1f;
            // Example: selectedColor with alpha 1 on an unavailable button ends up at 0.35, and
            // normalColor's 0.95 at about 0.33.
            if (backgrounds[i] != null) { backgrounds[i].color = Fade(isSelected ? selectedColor : normalColor, fade); }
            if (labels[i] != null) { labels[i].color = Fade(isSelected ? selectedTextColor : normalTextColor, fade); }
        }
    }

    private static Color Fade(Color color, float alpha)
    {
        // Only alpha is scaled; Color is a struct, so the caller's field keeps its value.
        color.a *= alpha;
        return color;
    }
}
