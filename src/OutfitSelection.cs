/*
 * Maps a unit's outfits to two numberings and stores the player's choice in the save. The visible
 * numbering puts the standard outfit at 0 and counts only outfits that TrialMode does not hide.
 * The whole numbering counts hidden ones as well. A choice is written as an outfit id, then saved
 * and announced, and reads look that id up again. For example, with Outfits [A, B hidden, C], C is
 * visible index 2 and whole index 3.
 */
using System;
using UnityEngine;

/// <summary>
/// ユニットのIDと服のIDの組
/// </summary>
[Serializable]
public class OutfitSelectEntry
{
    [SerializeField] private string unitId;
    [SerializeField] private string outfitId;

    public string UnitId => unitId;
    public string OutfitId => outfitId;

    public OutfitSelectEntry(string unitId, string outfitId)
    {
        this.unitId = unitId;
        this.outfitId = outfitId;
    }
}

/// <summary>
/// ユニットがどの服で出るかの決まり。置く場所・結果画面・着替える台が同じ決まりを使う
/// ので、ここにまとめています(番号は「0が標準の服、1番以降が UnitData.Outfits のうち
/// 隠していない服の並び」。「全体の番号」は隠した服も数えた並び)。
/// 選んだ服は、服のIDでセーブに書きます(服を並びの途中に足しても選んだ服がズレない)
/// </summary>
public static class OutfitSelection
{
    // 標準の服の表示名
    public const string StandardNameKey = "outfit.standard";
    // セーブに書く、標準の服のID
    public const string StandardOutfitId = "standard";

    /// <summary>
    /// Null entries are not hidden, so they are counted too. With Outfits [A, B hidden, C] the
    /// result is 3.
    /// </summary>
    public static int GetCount(UnitData unit)
    {
        if (unit == null)
        {
            return 0;
        }
        int count = 1;
        if (unit.Outfits != null)
        {
            foreach (OutfitData outfit in unit.Outfits)
            {
                if (!IsHidden(outfit))
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// An id that matches no visible outfit, including one that is now hidden, falls back to 0, the
    /// standard outfit. An empty id means no choice yet and gives the default outfit's index
    /// instead.
    /// </summary>
    public static int GetSelectedIndex(UnitData unit)
    {
        if (unit == null || unit.Outfits == null)
        {
            return 0;
        }
        string id = SaveManager.Data.GetOutfitId(unit.Id);
        if (id == StandardOutfitId)
        {
            return 0;
        }
        if (string.IsNullOrEmpty(id))
        {
            return GetDefaultIndex(unit);
        }
        int index = 0;
        foreach (OutfitData outfit in unit.Outfits)
        {
            if (IsHidden(outfit))
            {
                continue;
            }
            index++;
            if (outfit != null && outfit.Id == id)
            {
                return index;
            }
        }
        return 0;
    }

    /// <summary>
    /// Compares by reference to DefaultOutfit. A default that is hidden, or that is not in Outfits,
    /// yields 0.
    /// </summary>
    public static int GetDefaultIndex(UnitData unit)
    {
        if (unit == null || unit.Outfits == null || unit.DefaultOutfit == null)
        {
            return 0;
        }
        int index = 0;
        foreach (OutfitData outfit in unit.Outfits)
        {
            if (IsHidden(outfit))
            {
                continue;
            }
            index++;
            if (outfit == unit.DefaultOutfit)
            {
                return index;
            }
        }
        return 0;
    }

    /// <summary>
    /// A null unit (count 0) or a unit with only the standard outfit writes nothing. An index out
    /// of range is clamped, so 9 with count 3 becomes 2. Picking the current choice skips both the
    /// save and the event.
    /// </summary>
    public static void Select(UnitData unit, int index)
    {
        int count = GetCount(unit);
        if (count <= 1)
        {
            return;
        }
        index = Mathf.Clamp(index, 0, count - 1);
        if (index == GetSelectedIndex(unit))
        {
            return;
        }
        OutfitData chosen = GetOutfit(unit, index);
        // 標準の服を選んだ時に既定の服があれば、標準の服のIDとして書く
        // (空で書くと既定の服に戻ってしまうため)
        string id = index == 0 || chosen == null ? null : chosen.Id;
        if (id == null && unit.DefaultOutfit != null)
        {
            id = StandardOutfitId;
        }
        // The event fires after the save, so listeners that call GetSelectedIndex already see the
        // new id.
        SaveManager.Data.SetOutfitId(unit.Id, id);
        SaveManager.Save();
        GameEvents.RaiseOutfitChanged(unit.Id);
    }

    /// <summary>
    /// Falls back to the unit's AllyPrefab for index 0, for an index past the visible outfits, for
    /// a null entry, or when the outfit's Prefab comes back null.
    /// </summary>
    public static Unit GetPrefab(UnitData unit, int index)
    {
        if (unit == null)
        {
            return null;
        }
        OutfitData outfit = GetOutfit(unit, index);
        Unit prefab = outfit != null ? outfit.Prefab : null;
        return prefab != null ? prefab : unit.AllyPrefab;
    }

    /// <summary>
    /// HasModel is true for a direct prefab too, so such an outfit returns its own ModelKey even
    /// when that key is empty, not the unit's AllyModelKey.
    /// </summary>
    public static string GetModelKey(UnitData unit, int index)
    {
        if (unit == null)
        {
            return null;
        }
        OutfitData outfit = GetOutfit(unit, index);
        if (outfit != null && outfit.HasModel)
        {
            return outfit.ModelKey;
        }
        return unit.AllyModelKey;
    }

    /// <summary>
    /// Falls back first to the unit's own standard-outfit key, then to StandardNameKey. A null unit
    /// goes straight to StandardNameKey.
    /// </summary>
    public static string GetNameKey(UnitData unit, int index)
    {
        OutfitData outfit = GetOutfit(unit, index);
        if (outfit != null)
        {
            return outfit.NameKey;
        }
        if (unit != null && !string.IsNullOrEmpty(unit.StandardOutfitNameKey))
        {
            return unit.StandardOutfitNameKey;
        }
        return StandardNameKey;
    }

    public static bool IsAvailable(UnitData unit, OutfitData outfit)
    {
        return unit != null && outfit != null && unit.Outfits != null
            && Array.IndexOf(unit.Outfits, outfit) >= 0 && !IsHidden(outfit);
    }

    /// <summary>
    /// Returns the visible index (1 or more) of the first outfit whose id ends with suffix; for
    /// example, suffix "_b" matches id "outfit_b". Hidden outfits are skipped, and -1 means no
    /// match.
    /// </summary>
    public static int FindIndexBySuffix(UnitData unit, string suffix)
    {
        if (unit == null || unit.Outfits == null || string.IsNullOrEmpty(suffix))
        {
            return -1;
        }
        int index = 0;
        foreach (OutfitData outfit in unit.Outfits)
        {
            if (IsHidden(outfit))
            {
                continue;
            }
            index++;
            if (outfit != null && outfit.Id != null && outfit.Id.EndsWith(suffix))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>隠した服も数えた、服の数(標準の服を含む)</summary>
    public static int GetAllCount(UnitData unit)
    {
        if (unit == null)
        {
            return 0;
        }
        return 1 + (unit.Outfits == null ? 0 : unit.Outfits.Length);
    }

    /// <summary>選んでいる服の、全体の番号</summary>
    public static int GetSelectedAllIndex(UnitData unit)
    {
        // A null unit gives 0 here, so the read of unit.Outfits below never happens on null.
        int selected = GetSelectedIndex(unit);
        if (selected <= 0 || unit.Outfits == null)
        {
            return 0;
        }
        int visible = 0;
        // With [A, B hidden, C] and selected 2, C is found at i = 2 and 3 is returned. The +1
        // leaves room for the standard outfit at 0.
        for (int i = 0; i < unit.Outfits.Length; i++)
        {
            if (IsHidden(unit.Outfits[i]))
            {
                continue;
            }
            visible++;
            if (visible == selected)
            {
                return i + 1;
            }
        }
        return 0;
    }

    /// <summary>全体の番号の服が、隠していて着られない服か</summary>
    public static bool IsLockedAt(UnitData unit, int allIndex)
    {
        return unit != null && unit.Outfits != null && allIndex > 0 && allIndex <= unit.Outfits.Length
            && IsHidden(unit.Outfits[allIndex - 1]);
    }

    /// <summary>
    /// Unlike GetNameKey, this also reads hidden outfits, so a locked preview can show its name.
    /// Out-of-range indices and null entries fall back to the standard outfit's name.
    /// </summary>
    public static string GetNameKeyAt(UnitData unit, int allIndex)
    {
        if (unit != null && unit.Outfits != null && allIndex > 0 && allIndex <= unit.Outfits.Length
            && unit.Outfits[allIndex - 1] != null)
        {
            return unit.Outfits[allIndex - 1].NameKey;
        }
        return GetNameKey(unit, 0);
    }

    public static void SelectAt(UnitData unit, int allIndex)
    {
        if (unit == null || IsLockedAt(unit, allIndex))
        {
            return;
        }
        int index = 0;
        if (unit.Outfits != null)
        {
            // Counts the visible outfits among the first allIndex entries. For example, whole
            // index 3 in [A, B hidden, C] gives visible index 2.
            for (int i = 0; i < allIndex && i < unit.Outfits.Length; i++)
            {
                if (!IsHidden(unit.Outfits[i]))
                {
                    index++;
                }
            }
        }
        Select(unit, index);
    }

    /// <summary>
    /// Index 0 and indices past the visible outfits return null, which callers read as the standard
    /// outfit.
    /// </summary>
    private static OutfitData GetOutfit(UnitData unit, int index)
    {
        if (index <= 0 || unit == null || unit.Outfits == null)
        {
            return null;
        }
        int visible = 0;
        foreach (OutfitData outfit in unit.Outfits)
        {
            if (IsHidden(outfit))
            {
                continue;
            }
            visible++;
            if (visible == index)
            {
                return outfit;
            }
        }
        return null;
    }

    // 体験版で隠している服か
    private static bool IsHidden(OutfitData outfit)
    {
        return outfit != null && TrialMode.IsOutfitHidden(outfit);
    }
}
