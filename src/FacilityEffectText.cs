/*
 * Turns a facility's current and next-level effect into TextMeshPro rich text for the lab cards.
 * BuildNowNext gives a one-line summary and BuildCompareTable gives a row per stat. Both read
 * level and lock state from FacilityService, and ability facilities also read stats from
 * AbilityLevelService. Split cuts each now/next pair into a shared label and the values that
 * differ, so only the changing part gets the highlight color.
 */
using System.Collections.Generic;
using UnityEngine;

public static class FacilityEffectText
{
	/// <summary>
	/// TextMeshPro pos tags that start the current-value column and the arrow column at fixed
	/// fractions of the line width.
	/// </summary>
	private const string NowColumn = "<pos=52%>";

	private const string ArrowColumn = "<pos=70%>";

	public static string BuildNowNext(FacilityData facility, Color highlight, Color danger)
	{
		if (facility == null)
		{
			return string.Empty;
		}
		// A lock replaces the whole summary, so nothing about levels shows until the facility is
		// unlocked.
		string lockedShortText = FacilityService.GetLockedShortText(facility);
		if (!string.IsNullOrEmpty(lockedShortText))
		{
			return Colored(lockedShortText, danger);
		}
		int level = FacilityService.GetLevel(facility);
		bool isMaxLevel = FacilityService.IsMaxLevel(facility);
		if (facility.IsAbilityFacility)
		{
			AbilityData ability = facility.Ability;
			// Next-level stats are passed as null at max level, so only the current headline is
			// expected then.
			if (!AbilityStatsText.TryGetHeadline(ability, AbilityLevelService.GetStats(ability, level), isMaxLevel ? null : AbilityLevelService.GetStats(ability, level + 1), out var headline, out var nextHeadline))
			{
				return string.Empty;
			}
			if (!isMaxLevel && !string.IsNullOrEmpty(nextHeadline))
			{
				return JoinNowNext(headline, nextHeadline, highlight);
			}
			return Loc.Get("lab.card.max", headline);
		}
		string label = Loc.Get(facility.EffectKey, facility.GetTotalBonus(level));
		string next = (isMaxLevel ? string.Empty : Loc.Get(facility.EffectKey, facility.GetTotalBonus(level + 1)));
		// Level 0 means not yet built: only the level-1 value is shown, inside the build text.
		if (level <= 0 && !isMaxLevel)
		{
			return Loc.Get("lab.card.build", Colored(next, highlight));
		}
		if (isMaxLevel || string.IsNullOrEmpty(next))
		{
			return Loc.Get("lab.card.max", label);
		}
		return JoinNowNext(label, next, highlight);
	}

	public static string BuildCompareTable(FacilityData facility, Color highlight, Color sub, Color danger)
	{
		if (facility == null)
		{
			return string.Empty;
		}
		int level = FacilityService.GetLevel(facility);
		bool isMaxLevel = FacilityService.IsMaxLevel(facility);
		List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
		if (facility.IsAbilityFacility)
		{
			AbilityData ability = facility.Ability;
			list = AbilityStatsText.GetItemPairs(ability, AbilityLevelService.GetStats(ability, level), isMaxLevel ? null : AbilityLevelService.GetStats(ability, level + 1));
		}
		else
		{
			list.Add(new KeyValuePair<string, string>(Loc.Get(facility.EffectKey, facility.GetTotalBonus(level)), isMaxLevel ? string.Empty : Loc.Get(facility.EffectKey, facility.GetTotalBonus(level + 1))));
		}
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		foreach (KeyValuePair<string, string> item in list)
		{
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append('\n');
			}
			Split(item.Key, item.Value, out var label, out var nowValue, out var nextValue);
			stringBuilder.Append(label).Append("<pos=52%>").Append(nowValue);
			if (!isMaxLevel && !string.IsNullOrEmpty(item.Value))
			{
				stringBuilder.Append("<pos=70%>");
				// Whole strings are compared here, so a stat whose text does not change shows the
				// same marker instead of an arrow.
				if (item.Key == item.Value)
				{
					stringBuilder.Append(Colored(Loc.Get("lab.order.same"), sub));
				}
				else
				{
					stringBuilder.Append(Loc.Get("lab.order.arrow", Colored(nextValue, highlight)));
				}
			}
		}
		// Unlike BuildNowNext, the lock text is added as a last line under the table instead of
		// replacing it.
		string lockedText = FacilityService.GetLockedText(facility);
		if (!string.IsNullOrEmpty(lockedText))
		{
			stringBuilder.Append('\n').Append(Colored(lockedText, danger));
		}
		return stringBuilder.ToString();
	}

	public static string JoinNowNext(string now, string next, Color highlight)
	{
		Split(now, next, out var label, out var nowValue, out var nextValue);
		return Loc.Get("lab.card.now_next", label, nowValue, Colored(nextValue, highlight));
	}

	public static void Split(string now, string next, out string label, out string nowValue, out string nextValue)
	{
		if (now == null)
		{
			now = string.Empty;
		}
		if (next == null)
		{
			next = string.Empty;
		}
		int labelLength;
		// With nothing to compare, the label runs up to the last space: "Range 5" gives label
		// "Range " and value "5". With no space, the whole string is the value.
		if (string.IsNullOrEmpty(next) || now == next)
		{
			labelLength = now.LastIndexOf(' ') + 1;
		}
		else
		{
			int common = 0;
			int limit = Mathf.Min(now.Length, next.Length);
			while (common < limit && now[common] == next[common])
			{
				common++;
			}
			// Backs up from the first differing character to the last space before it, so whole
			// numbers are split off. For example, "Damage 10" and "Damage 12" share 8 characters
			// and the space before index 8 is at 6, so labelLength is 7, giving "Damage ", "10"
			// and "12".
			labelLength = ((common > 0) ? (now.LastIndexOf(' ', Mathf.Min(common, now.Length) - 1) + 1) : 0);
		}
		labelLength = Mathf.Clamp(labelLength, 0, now.Length);
		label = now.Substring(0, labelLength);
		nowValue = now.Substring(labelLength);
		nextValue = ((next.Length >= labelLength) ? next.Substring(labelLength) : next);
	}

	private static string Colored(string text, Color color)
	{
		// ToHtmlStringRGB drops alpha, so the color's transparency has no effect on the text.
		return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
	}
}
