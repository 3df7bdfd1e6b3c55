using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

/// <summary>
/// 文字の表(Localization)から、いまの言語の文を引く係。
/// 画面の文字は表「UI」、物語の文は表「Story」から引く。表に無いキーは、キーをそのまま返す。
/// 言語が切り替わったら <see cref="OnLanguageChanged"/> で知らせる(言語を選ぶのは OptionsPanel)。
/// </summary>
public static class Loc
{
    /// <summary>画面の文字の表の名前</summary>
    public const string UiTable = "UI";
    /// <summary>物語(会話・雑談・資料カード)の文の表の名前</summary>
    public const string StoryTable = "Story";

    private static Action languageChanged;
    /// <summary>LocalizationSettings の言語の切り替えを聞いているか</summary>
    private static bool hooked;

    /// <summary>
    /// 言語が切り替わった時。文字を出している画面は、これを聞いて出し直す
    /// </summary>
    public static event Action OnLanguageChanged
    {
        add
        {
            // The locale event is joined on first use, so it is heard from the first listener on.
            Hook();
            languageChanged += value;
        }
        remove
        {
            languageChanged -= value;
        }
    }

    /// <summary>
    /// Cleared at play start, so listeners from an earlier session (domain reload off) are not
    /// called, and the locale event is joined again on first use.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        if (hooked)
        {
            LocalizationSettings.SelectedLocaleChanged -= HandleLocaleChanged;
        }
        languageChanged = null;
        hooked = false;
    }

    // =========================================================
    // 文を引く
    // =========================================================

    /// <summary>
    /// 表「UI」の文。args があれば {0} {1} … に入れる(string.Format と同じ書き方)。
    /// 表に無いキーはキーのまま、空のキーは空の文字
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        return Format(key, Lookup(UiTable, key), args);
    }

    /// <summary>
    /// 表「Story」の文。{相手} のような書き込みは呼び出し側で置きかえるので、ここでは形を変えない
    /// </summary>
    public static string GetStory(string key)
    {
        return Lookup(StoryTable, key);
    }

    /// <summary>表「UI」に、このキーの文があるか</summary>
    public static bool Has(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        StringTableEntry entry = FindEntry(UiTable, key);
        return entry != null && !string.IsNullOrEmpty(entry.Value);
    }

    // =========================================================
    // ユニットの名前
    // =========================================================

    /// <summary>ユニットの表示名(カード・結果・吹き出しの名前の欄)。キーが無ければアセットの名前</summary>
    public static string GetDisplayName(UnitData unit)
    {
        if (unit == null)
        {
            return string.Empty;
        }

        return string.IsNullOrEmpty(unit.NameKey) ? unit.name : Get(unit.NameKey);
    }

    /// <summary>ユニットの種類の名前(敵の種類・ボスの登場の帯)。表示名と同じキーで引く</summary>
    public static string GetUnitName(UnitData unit)
    {
        return GetDisplayName(unit);
    }

    /// <summary>
    /// その子の人としての名前(通信・記録・好感度の欄)。人の名前のキーが無ければ表示名
    /// </summary>
    public static string GetCharacterName(UnitData unit)
    {
        if (unit == null)
        {
            return string.Empty;
        }

        return string.IsNullOrEmpty(unit.CharacterNameKey) ? GetDisplayName(unit) : Get(unit.CharacterNameKey);
    }

    // =========================================================
    // 内部
    // =========================================================

    private static string Lookup(string table, string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // An entry with no text counts as missing, so the key shows instead of a blank.
        StringTableEntry entry = FindEntry(table, key);
        return entry != null && !string.IsNullOrEmpty(entry.Value) ? entry.Value : key;
    }

    /// <summary>いまの言語の表の行(表か行が無ければ null)</summary>
    private static StringTableEntry FindEntry(string table, string key)
    {
        Hook();
        StringTable stringTable = LocalizationSettings.StringDatabase.GetTable(table);
        return stringTable != null ? stringTable.GetEntry(key) : null;
    }

    private static string Format(string key, string text, object[] args)
    {
        // Without arguments the text is returned as written, so braces in it stay as they are.
        if (args == null || args.Length == 0)
        {
            return text;
        }

        try
        {
            return string.Format(text, args);
        }
        catch (FormatException)
        {
            Debug.LogWarning($"[Loc] 文字の表「{UiTable}」のキー「{key}」の {{0}} などの書き方が正しくないため、値を入れずに出します。");
            return text;
        }
    }

    private static void Hook()
    {
        if (hooked)
        {
            return;
        }

        hooked = true;
        // Removed first, so a handler left from an earlier hook is never added twice.
        LocalizationSettings.SelectedLocaleChanged -= HandleLocaleChanged;
        LocalizationSettings.SelectedLocaleChanged += HandleLocaleChanged;
    }

    private static void HandleLocaleChanged(Locale locale)
    {
        languageChanged?.Invoke();
    }
}
