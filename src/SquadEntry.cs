/*
 * Serializable pair of a unit ID and a count. Count clamps to zero on both read and write, so a
 * negative value stored in serialized data reads as 0.
 */
using System;
using UnityEngine;

/// <summary>
/// 部隊編成の1行ぶんのデータ。
/// ユニットIDと人数を組にして持たせるために使う。
/// </summary>
[Serializable]
public class SquadEntry
{
    [SerializeField] private string unitId;
    [SerializeField] private int count;

    public string UnitId { get { return unitId; } }
    public int Count
    {
        get { return Mathf.Max(0, count); }
        set { count = Mathf.Max(0, value); }
    }

    public SquadEntry(string unitId)
    {
        this.unitId = unitId;
    }
}
