/*
 * Rewrites every bracketed term in a line as rich-text size and colour tags, or strips only the
 * brackets, in one left-to-right scan.
 */
using System.Text;
using UnityEngine;

/// <summary>
/// 台詞の角括弧で挟んだ語を、指定の色とサイズで出し直すマークアップ変換。
/// 閉じの角括弧が無いものは何も変えずに出す。
/// </summary>
public static class StoryTermMarkup
{
    public static string Apply(string text, Color color, float sizePercent)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('[') < 0) return text;
        // E.g. 120.4 and pure red give <size=120%><color=#FF0000>; alpha is dropped.
        string open = $"<size={Mathf.RoundToInt(sizePercent)}%><color=#{ColorUtility.ToHtmlStringRGB(color)}>";
        return Replace(text, open, "</color></size>");
    }

    /// <summary>角括弧だけ外す</summary>
    public static string Strip(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('[') < 0) return text;
        return Replace(text, string.Empty, string.Empty);
    }

    static string Replace(string text, string open, string close)
    {
        var sb = new StringBuilder(text.Length + 64);
        int i = 0;
        while (i < text.Length)
        {
            int start = text.IndexOf('[', i);
            // Brackets are not nested: in "[a[b]c]" the term is "a[b" and the final "]" stays as
            // text.
            int end = start >= 0 ? text.IndexOf(']', start + 1) : -1;
            if (start < 0 || end < 0)
            {
                // An unclosed "[" and everything after it are copied unchanged.
                sb.Append(text, i, text.Length - i);
                break;
            }
            sb.Append(text, i, start - i);
            sb.Append(open);
            sb.Append(text, start + 1, end - start - 1);
            sb.Append(close);
            i = end + 1;
        }
        return sb.ToString();
    }
}
