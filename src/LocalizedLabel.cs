/*
 * Keeps a TMP text showing the UI-table string for its key. It listens to Loc's language event
 * while enabled and redraws on enable, on a language change and on SetKey.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// 文字の表(UI)のキーから、いまの言語の文を TMP の文字に出す。
/// 出すのは有効になった時と、言語が切り替わった時と、キーを変えた時。
/// </summary>
public class LocalizedLabel : MonoBehaviour
{
    [Tooltip("文字の表(UI)のキー")]
    [SerializeField] private string key;

    [Tooltip("文を出す文字。空なら同じ物の TMP の文字")]
    [SerializeField] private TMP_Text target;

    /// <summary>いま出しているキー</summary>
    public string Key => key;

    private void OnEnable()
    {
        Loc.OnLanguageChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        // Unsubscribing on disable stops the static event from calling a disabled or destroyed
        // label.
        Loc.OnLanguageChanged -= Refresh;
    }

    /// <summary>キーを変えて、すぐに出し直す(無効の間は、次に有効になった時に出す)</summary>
    public void SetKey(string newKey)
    {
        key = newKey;
        if (isActiveAndEnabled)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        if (target == null)
        {
            // The component is looked up once and then kept, and the lookup is tried again only
            // while it is still missing.
            target = GetComponent<TMP_Text>();
        }

        // An empty key leaves whatever text the label already has.
        if (target == null || string.IsNullOrEmpty(key))
        {
            return;
        }

        target.text = Loc.Get(key);
    }
}
