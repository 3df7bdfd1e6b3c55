/*
 * The saved form of one unit's affection: an id fixed at construction and an integer value that
 * can be changed.
 */
using System;
using UnityEngine;

/// <summary>
/// 好感度1人のぶん(セーブに保存する。整数だけ)
/// </summary>
[Serializable]
public class AffectionEntry
{
    [SerializeField] private string unitId;
    [SerializeField] private int value;

    public string UnitId => unitId;
    public int Value
    {
        get { return value; }
        set { this.value = value; }
    }

    public AffectionEntry(string unitId)
    {
        // Value is left unset here, so a new entry starts at 0.
        this.unitId = unitId;
    }
}
