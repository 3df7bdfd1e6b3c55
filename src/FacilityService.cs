/*
 * Reads and changes facility progress. Plain facilities keep their level in save data and use
 * their level table rows, while ability facilities take level, cost and upgrade from
 * AbilityLevelService. Unlocking depends on how many extractions the required run has in the save.
 * TryUpgrade re-runs CanUpgrade, then spends points and parts, stores the new level, saves and
 * raises events. GetBonus sums the current bonuses of the facilities sharing an effect.
 */
using System.Collections.Generic;
using UnityEngine;

public static class FacilityService
{
	public static int GetLevel(FacilityData facility)
	{
		if (facility == null)
		{
			return 0;
		}
		if (facility.IsAbilityFacility)
		{
			// Ability facilities never report below level 1; plain facilities start at 0, which
			// the card text treats as not built.
			return Mathf.Clamp(AbilityLevelService.GetLevel(facility.Ability), 1, Mathf.Max(1, facility.MaxLevel));
		}
		return Mathf.Clamp(SaveManager.Data.GetFacilityLevel(facility.Id), 0, facility.MaxLevel);
	}

	public static bool IsMaxLevel(FacilityData facility)
	{
		if (facility != null)
		{
			return GetLevel(facility) >= facility.MaxLevel;
		}
		// A null facility counts as maxed, so GetNextRow and GetNextCost return their empty
		// results without touching it.
		return true;
	}

	public static FacilityLevelRow GetNextRow(FacilityData facility)
	{
		if (IsMaxLevel(facility))
		{
			return null;
		}
		return facility.GetRow(GetLevel(facility) + 1);
	}

	public static int GetNextCost(FacilityData facility)
	{
		if (IsMaxLevel(facility))
		{
			return -1;
		}
		if (facility.IsAbilityFacility)
		{
			// The ability table cost is looked up by the current level, while plain facilities
			// read the row of the next level. -1 means there is no further cost.
			return facility.AbilityTable.GetCost(GetLevel(facility));
		}
		return GetNextRow(facility)?.Cost ?? (-1);
	}

	public static bool TryGetRequiredPart(FacilityData facility, FacilityCatalog catalog, out UpgradePartData part, out int count)
	{
		part = null;
		count = 0;
		if (facility != null && facility.IsAbilityFacility)
		{
			return AbilityLevelService.TryGetRequiredPart(facility.Ability, facility.AbilityTable, out part, out count);
		}
		FacilityLevelRow nextRow = GetNextRow(facility);
		if (nextRow == null || nextRow.PartCount <= 0 || catalog == null || catalog.ItemCatalog == null)
		{
			return false;
		}
		// count keeps the row's value even when no part is found, so callers go by the return
		// value.
		part = catalog.ItemCatalog.FindPart(nextRow.PartLine, nextRow.PartRarity);
		count = nextRow.PartCount;
		return part != null;
	}

	public static bool IsUnlocked(FacilityData facility)
	{
		if (facility == null)
		{
			return false;
		}
		// A facility with no required run is always open, and the dev switch opens every facility.
		if (facility.RequiredRun == null || DevUnlock.AllCharacters)
		{
			return true;
		}
		return GetExtractions(facility) >= facility.RequiredExtractions;
	}

	public static int GetExtractions(FacilityData facility)
	{
		if (facility == null || facility.RequiredRun == null || SaveManager.Data == null)
		{
			return 0;
		}
		return SaveManager.Data.GetExtractedCount(facility.RequiredRun.Id);
	}

	public static string GetLockedText(FacilityData facility)
	{
		if (IsUnlocked(facility))
		{
			return string.Empty;
		}
		return Loc.Get("lab.locked", facility.RequiredRun.LocalizedName, facility.RequiredExtractions, Mathf.Min(GetExtractions(facility), facility.RequiredExtractions));
	}

	public static FacilityCategory GetCategory(FacilityData facility)
	{
		if (facility == null || facility.IsAbilityFacility)
		{
			return FacilityCategory.Combat;
		}
		switch (facility.Effect)
		{
		case FacilityEffect.ForceCapacity:
		case FacilityEffect.DefectResist:
			return FacilityCategory.Squad;
		case FacilityEffect.WaveForecast:
			return FacilityCategory.Intel;
		default:
			return FacilityCategory.Supply;
		}
	}

	public static List<FacilityData> GetCategoryList(FacilityCatalog catalog, FacilityCategory category)
	{
		List<FacilityData> list = new List<FacilityData>();
		if (catalog == null)
		{
			return list;
		}
		foreach (FacilityData facility in catalog.Facilities)
		{
			if (facility != null && GetCategory(facility) == category)
			{
				list.Add(facility);
			}
		}
		// Combat facilities are ordered by hotkey index, with negative indices last. Ties fall
		// back to catalog order because List.Sort is not stable. For example, hotkeys 2, -1, 0
		// sort to 0, 2, -1.
		if (category == FacilityCategory.Combat)
		{
			List<FacilityData> original = new List<FacilityData>(list);
			list.Sort((FacilityData a, FacilityData b) => ((a.HotkeyIndex < 0) ? int.MaxValue : a.HotkeyIndex).CompareTo((b.HotkeyIndex < 0) ? int.MaxValue : b.HotkeyIndex) switch
			{
				0 => original.IndexOf(a).CompareTo(original.IndexOf(b)), 
				var order => order, 
			});
		}
		return list;
	}

	public static string GetLockedShortText(FacilityData facility)
	{
		if (IsUnlocked(facility))
		{
			return string.Empty;
		}
		RunConfig requiredRun = facility.RequiredRun;
		string text = "run.short." + requiredRun.Id;
		// Uses the short run name when a run.short.<id> entry exists, otherwise the full localized
		// name.
		string arg = (Loc.Has(text) ? Loc.Get(text) : requiredRun.LocalizedName);
		return Loc.Get("lab.locked_card", arg, facility.RequiredExtractions, Mathf.Min(GetExtractions(facility), facility.RequiredExtractions));
	}

	public static string GetCategoryKey(FacilityCategory category)
	{
		return category switch
		{
			FacilityCategory.Squad => "lab.cat.squad", 
			FacilityCategory.Supply => "lab.cat.supply", 
			FacilityCategory.Intel => "lab.cat.intel", 
			_ => "lab.cat.combat", 
		};
	}

	public static string GetBoostKey(FacilityData facility)
	{
		if (!(facility != null))
		{
			return string.Empty;
		}
		return "lab.boost." + facility.Id;
	}

	public static bool IsKeeperAssigned(FacilityData facility)
	{
		if (facility != null && facility.Keeper != null)
		{
			// True only when a keeper is set and its meta upgrade is unlocked.
			return MetaUpgradeService.IsUnlocked(facility.Keeper);
		}
		return false;
	}

	public static bool CanUpgrade(FacilityData facility, FacilityCatalog catalog)
	{
		if (!IsUnlocked(facility))
		{
			return false;
		}
		if (facility != null && facility.IsAbilityFacility)
		{
			return AbilityLevelService.CanUpgrade(facility.Ability, facility.AbilityTable);
		}
		FacilityLevelRow nextRow = GetNextRow(facility);
		if (nextRow == null)
		{
			return false;
		}
		SaveData data = SaveManager.Data;
		if (data.MetaPoints < nextRow.Cost)
		{
			return false;
		}
		// When the catalog has no matching part, no part is demanded and only the point cost
		// limits the upgrade.
		if (TryGetRequiredPart(facility, catalog, out var part, out var count) && data.GetItemCount(part.Id) < count)
		{
			return false;
		}
		return true;
	}

	public static bool TryUpgrade(FacilityData facility, FacilityCatalog catalog)
	{
		if (!CanUpgrade(facility, catalog))
		{
			return false;
		}
		if (facility.IsAbilityFacility)
		{
			return TryUpgradeAbility(facility);
		}
		SaveData data = SaveManager.Data;
		int level = GetLevel(facility);
		FacilityLevelRow row = facility.GetRow(level + 1);
		bool hasPart = TryGetRequiredPart(facility, catalog, out var part, out var count);
		// Spending comes after CanUpgrade has confirmed enough points and parts. The new level is
		// saved before any event fires, so listeners read the updated state.
		data.TrySpendMetaPoints(row.Cost);
		if (hasPart)
		{
			data.TrySpendItem(part.Id, count);
		}
		data.SetFacilityLevel(facility.Id, level + 1);
		SaveManager.Save();
		string text = (hasPart ? $"、{part.Id} -{count}(残り {data.GetItemCount(part.Id)})" : "");
		Debug.Log($"[ラボ] {facility.Id} を Lv{level + 1} にしました(-{row.Cost}◇、残り {data.MetaPoints}◇{text}。効果の合計 +{facility.GetTotalBonus(level + 1)})");
		GameEvents.RaiseMetaPointsChanged(data.MetaPoints);
		if (hasPart)
		{
			GameEvents.RaiseInventoryChanged();
		}
		GameEvents.RaiseFacilityUpgraded(facility);
		return true;
	}

	private static bool TryUpgradeAbility(FacilityData facility)
	{
		if (!AbilityLevelService.TryUpgrade(facility.Ability, facility.AbilityTable))
		{
			return false;
		}
		// GetLevel here already returns the raised level.
		Debug.Log($"[ラボ] {facility.Id} を Lv{GetLevel(facility)} にしました(アビリティ {facility.Ability.Id} の強化)");
		GameEvents.RaiseFacilityUpgraded(facility);
		return true;
	}

	public static int GetBattleBonus(FacilityEffect effect)
	{
		GameBalanceConfig currentConfig = GameEvents.CurrentConfig;
		ForceConfig forceConfig = (currentConfig != null) ? currentConfig.ForceConfig : null;
		// Any missing link from the current config to the catalog yields a bonus of 0.
		return GetBonus((forceConfig != null) ? forceConfig.FacilityCatalog : null, effect);
	}

	public static int GetBonus(FacilityCatalog catalog, FacilityEffect effect)
	{
		if (catalog == null || effect == FacilityEffect.None)
		{
			return 0;
		}
		int total = 0;
		foreach (FacilityData facility in catalog.Facilities)
		{
			if (facility != null && facility.Effect == effect)
			{
				// Totals of all facilities with the effect add up; for example, two at totals 3
				// and 5 give 8.
				total += facility.GetTotalBonus(GetLevel(facility));
			}
		}
		return total;
	}
}
