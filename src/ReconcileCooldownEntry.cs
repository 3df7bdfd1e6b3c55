/*
 * A serializable save record pairing a unit ID with a count of remaining raids, which is clamped
 * so it never goes below zero.
 */
using System;
using UnityEngine;

/// <summary>
/// ユニットごとの「再編成の残り回数」。
/// </summary>
[Serializable]
public class ReconcileCooldownEntry
{
    [SerializeField] private string unitId;
    [SerializeField] private int raidsLeft;

    public ReconcileCooldownEntry(string id, int raids)
    {
        unitId = id;
        raidsLeft = raids;
    }

    /// <summary>対象ユニットの ID</summary>
    public string UnitId => unitId;

    /// <summary>残っている再編成の回数</summary>
    public int RaidsLeft
    {
        get => raidsLeft;
        // Assigning a negative value stores 0, so decrementing past zero stops there.
        set => raidsLeft = Mathf.Max(0, value);
    }
}
