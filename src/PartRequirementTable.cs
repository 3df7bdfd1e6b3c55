/*
 * Maps each target grade to the rarity and count of upgrade parts it needs. TryGetRequirement
 * turns a level into a grade string through GradeTable and finds that grade's row. It then asks
 * ItemCatalog for the part of that rarity on the given upgrade line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 成績ごとの必要なパーツ。成績は GradeTable の文字で引きます
/// </summary>
[Serializable]
public class PartRequirement
{
    [Tooltip("上げた先の成績の文字(GradeTable の文字と同じ。例:C、B+)")]
    [SerializeField] private string grade = "C";
    [Tooltip("必要なパーツのレアリティ")]
    [SerializeField] private ItemRarity rarity = ItemRarity.Uncommon;
    [Tooltip("必要な数【仮置き】")]
    [SerializeField, Min(1)] private int count = 1;

    public string Grade => grade;
    public ItemRarity Rarity => rarity;
    public int Count => count;

    public PartRequirement(string grade, ItemRarity rarity, int count)
    {
        this.grade = grade;
        this.rarity = rarity;
        this.count = count;
    }
}

/// <summary>
/// 成績上げで必要なパーツの表(ScriptableObject)。
/// 上げるのに必要なパーツは成績ごとに違います
/// </summary>
[CreateAssetMenu(menuName = "Defense/Part Requirement Table", fileName = "PartRequirements")]
public class PartRequirementTable : ScriptableObject
{
    [Tooltip("パーツを探すカタログ")]
    [SerializeField] private ItemCatalog catalog;
    [Tooltip("段階を成績の文字に置きかえる表(強化画面と同じもの)")]
    [SerializeField] private GradeTable gradeTable;
    [Tooltip("成績ごとの必要なパーツ。数はすべて【仮置き】")]
    [SerializeField] private PartRequirement[] entries =
    {
        new PartRequirement("C", ItemRarity.Uncommon, 1),
        new PartRequirement("C+", ItemRarity.Uncommon, 1),
        new PartRequirement("B", ItemRarity.Rare, 1),
        new PartRequirement("B+", ItemRarity.Rare, 1),
        new PartRequirement("A", ItemRarity.Epic, 1),
        new PartRequirement("A+", ItemRarity.Epic, 1),
        new PartRequirement("S", ItemRarity.Legendary, 1),
    };

    public ItemCatalog Catalog => catalog;
    public GradeTable GradeTable => gradeTable;
    public IReadOnlyList<PartRequirement> Entries => entries;

    /// <summary>この成績の行。なければ null</summary>
    public PartRequirement Find(string grade)
    {
        // Grades are compared as exact, case-sensitive strings, and the first matching row wins,
        // so later rows for a duplicated grade are never read.
        if (entries == null || string.IsNullOrEmpty(grade))
        {
            return null;
        }
        foreach (PartRequirement entry in entries)
        {
            if (entry != null && entry.Grade == grade)
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// その段階へ上げるのに必要なパーツとその数を返します。成績や行、パーツが無ければ false
    /// </summary>
    public bool TryGetRequirement(UpgradeType line, int nextLevel, int maxLevel,
        out UpgradePartData part, out int count)
    {
        part = null;
        count = 0;
        if (gradeTable == null || catalog == null)
        {
            return false;
        }

        PartRequirement entry = Find(gradeTable.GetGrade(nextLevel, maxLevel));
        if (entry == null)
        {
            return false;
        }

        // count is set even when no part is found, so a false result can still leave count above
        // 0. Only the return value signals success.
        part = catalog.FindPart(line, entry.Rarity);
        count = entry.Count;
        return part != null;
    }
}
