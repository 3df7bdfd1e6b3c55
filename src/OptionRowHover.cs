/*
 * Highlights an options row while the pointer is over it and points the shared description label
 * at this row's key. On pointer exit, or when disabled, it puts the idle key back. All rows share
 * one label, so the key is only set when it differs from the current one.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 設定の窓の画面(「Screen_OPTIONS」)の各行で、ポインタを乗せた行を目立たせ、窓の下の説明を、その行の物に切り替える
/// (gui/cxpr-0-3a.html)。
///
/// <para>窓の画面は、1枚の説明だけを持ち、乗せている行に合わせて書き換える。
/// どれにも乗っていない時は <see cref="idleKey"/> の文を出す。</para>
///
/// <para>出しているのが、同じキーの時は書き換えない。</para>
/// </summary>
public class OptionRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Tooltip("乗せた時だけ出す物(うすい地と左の縦棒をまとめた親)")]
    [SerializeField] private GameObject highlight;
    [Tooltip("窓の下の説明の欄")]
    [SerializeField] private LocalizedLabel description;
    [Tooltip("この行の説明の、文字の表のキー")]
    [SerializeField] private string descriptionKey;
    [Tooltip("どの行にも乗せていない時の説明の、文字の表のキー")]
    [SerializeField] private string idleKey = "options.desc.idle";

    public void OnPointerEnter(PointerEventData eventData) { Show(true); }

    public void OnPointerExit(PointerEventData eventData) { Show(false); }

    /// <summary>
    /// Without this, disabling while hovered would leave the highlight on and this row's text in
    /// the description.
    /// </summary>
    private void OnDisable() { Show(false); }

    private void Show(bool on)
    {
        if (highlight != null) { highlight.SetActive(on); }
        if (description != null)
        {
            var key = on ? descriptionKey : idleKey;
            // An empty key leaves the label as it is.
            if (!string.IsNullOrEmpty(key) && description.Key != key) { description.SetKey(key); }
        }
    }
}
