/*
 * Turns an ability's per-level numbers into localized text. BuildItems is the single source of
 * items: a fixed list per ability type, with cooldown added at the end for every type, each value
 * formatted by Value and optionally highlighted where it differs from a compare level. Build joins
 * those items two per line for display. TryGetHeadline and GetItemPairs call BuildItems for two
 * levels without highlighting and match items by index, which works because both lists follow the
 * same type's fixed order.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// スキルの数値を並べる文章を組み立てる。
/// 比べる相手のレベルと値が違う項目は強調色で囲む。
/// 項目が増えても読めるように二項目ずつ1行にする。
/// </summary>
public static class AbilityStatsText {
    private const int ItemsPerLine = 2;
    private const string Separator = "・";

    // <summary>表示名。名前のキーが空なら Id を返す</summary>
    public static string GetName(AbilityData ability) {
        // A null ability yields an empty string.
        if (ability == null) {
            return string.Empty;
        }

        if (!string.IsNullOrEmpty(ability.NameKey)) {
            return Loc.Get(ability.NameKey);
        }

        return ability.Id;
    }

    /// <summary>
    /// 値を並べる(compare と文字が違うものだけ highlight の色で囲む)。
    /// compare を省くと今のレベルだけを書く。
    /// </summary>
    public static string Build(
        AbilityData ability,
        AbilityStats stats,
        AbilityStats compare,
        Color highlight) {
        if (ability == null || stats == null) {
            return string.Empty;
        }

        List<string> items = BuildItems(ability, stats, compare, highlight);

        List<string> lines = new List<string>();
        // Items are taken in pairs; with five items the lines hold items 1 and 2, items 3 and 4,
        // then item 5 alone.
        for (int i = 0; i < items.Count; i += ItemsPerLine) {
            int count = Mathf.Min(ItemsPerLine, items.Count - i);
            lines.Add(string.Join(Separator, items.GetRange(i, count)));
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// 今のレベルと次のレベルで最初に違う項目を1つずつ返す。
    /// next が無いときや違う項目が無いときは、今のレベルの先頭の項目だけを返す。
    /// 項目が1つも無いときは false。
    /// </summary>
    public static bool TryGetHeadline(
        AbilityData ability,
        AbilityStats now,
        AbilityStats next,
        out string nowItem,
        out string nextItem) {
        nowItem = string.Empty;
        nextItem = string.Empty;

        if (ability == null || now == null) {
            return false;
        }

        List<string> nowItems = BuildItems(ability, now, null, Color.white);
        if (nowItems.Count == 0) {
            return false;
        }

        nowItem = nowItems[0];
        if (next == null) {
            return true;
        }

        List<string> nextItems = BuildItems(ability, next, null, Color.white);
        // Items are compared as plain text without highlight tags, and only the first differing
        // index is used; if none differ, nowItem stays the first item and nextItem stays empty.
        for (int i = 0; i < nowItems.Count && i < nextItems.Count; i++) {
            if (nowItems[i] != nextItems[i]) {
                nowItem = nowItems[i];
                nextItem = nextItems[i];
                break;
            }
        }

        return true;
    }

    public static List<KeyValuePair<string, string>> GetItemPairs(
        AbilityData ability, AbilityStats now, AbilityStats next) {
        List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
        if (ability == null || now == null) {
            return pairs;
        }

        List<string> nowItems = BuildItems(ability, now, null, Color.white);
        List<string> nextItems = next != null ? BuildItems(ability, next, null, Color.white) : null;

        // Each current item is paired with the next level's item at the same index, or with an
        // empty string when there is no next level.
        for (int i = 0; i < nowItems.Count; i++) {
            string nextText = nextItems != null && i < nextItems.Count ? nextItems[i] : string.Empty;
            pairs.Add(new KeyValuePair<string, string>(nowItems[i], nextText));
        }

        return pairs;
    }

    private static List<string> BuildItems(
        AbilityData ability,
        AbilityStats stats,
        AbilityStats compare,
        Color highlight) {
        List<string> items = new List<string>();

        // Types not listed here get only the cooldown item.
        switch (ability.Type) {
 case AbilityType.Bombard:
                // Normal and heavy missiles are shown as one total; when compare is null, the
                // nullable sum is null and nothing is highlighted.
                items.Add(Loc.Get("abil.stat.missiles",
                    Value(stats.MissileCount + stats.HeavyCount, compare?.MissileCount + compare?.HeavyCount, "0", highlight)));
                items.Add(Loc.Get("skill.stat.damage",
                    Value(stats.Damage, compare?.Damage, "0", highlight)));
                items.Add(Loc.Get("skill.stat.radius",
                    Value(stats.Radius, compare?.Radius, "0.0", highlight)));
                break;
            case AbilityType.Mine:
                // Mine shows the number placed per use through StageCount and, further down, the
                // placement cap.
                items.Add(Loc.Get("abil.stat.cluster",
                    Value(stats.StageCount, compare?.StageCount, "0", highlight)));
                items.Add(Loc.Get("skill.stat.damage",
                    Value(stats.Damage, compare?.Damage, "0", highlight)));
                items.Add(Loc.Get("skill.stat.radius",
                    Value(stats.Radius, compare?.Radius, "0.0", highlight)));
                items.Add(Loc.Get("abil.stat.placed",
                    Value(stats.MaxPlacedCount, compare?.MaxPlacedCount, "0", highlight)));
                break;
            case AbilityType.Slow:
                items.Add(Loc.Get("skill.stat.slow",
                    Value(stats.EffectMultiplier, compare?.EffectMultiplier, "0.00", highlight)));
                items.Add(Loc.Get("skill.stat.duration",
                    Value(stats.Duration, compare?.Duration, "0.0", highlight)));
                items.Add(Loc.Get("skill.stat.radius",
                    Value(stats.Radius, compare?.Radius, "0.0", highlight)));
                break;
            case AbilityType.AllyBuff:
                items.Add(Loc.Get("skill.stat.interval",
                    Value(stats.EffectMultiplier, compare?.EffectMultiplier, "0.00", highlight)));
                items.Add(Loc.Get("skill.stat.duration",
                    Value(stats.Duration, compare?.Duration, "0.0", highlight)));
                break;
        }

        // どの種類でも再使用までの待ち時間を並べる
        items.Add(Loc.Get("skill.stat.cooldown",
            Value(stats.Cooldown, compare?.Cooldown, "0.0", highlight)));
        return items;
    }

    /// <summary>
    /// 値を文字にする。compare と文字が違うときは highlight の色で囲む。
    /// </summary>
    private static string Value(float value, float? compare, string format, Color highlight) {
        string text = value.ToString(format);
        // Values are compared after formatting, so 2.04 and 2.01 with format "0.0" both read 2.0
        // and are not highlighted; a null compare returns the plain text.
        if (!compare.HasValue || compare.Value.ToString(format) == text) {
            return text;
        }

        // Wraps the text in a TextMesh Pro rich-text color tag built from the RGB hex of
        // highlight, dropping its alpha.
        return "<color=#" + ColorUtility.ToHtmlStringRGB(highlight) + ">" + text + "</color>";
    }
}
