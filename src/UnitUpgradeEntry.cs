/*
 * Holds one unit's saved upgrade levels and limit-break count, keyed by unit id. The private
 * fields are marked for Unity serialization. The setters clamp negative values to 0, but values
 * written directly by deserialization skip that clamp.
 */
using System;
using UnityEngine;

[Serializable]
public class UnitUpgradeEntry
{
    [SerializeField]
    private string unitId;

    [SerializeField]
    private int attackLevel;

    [SerializeField]
    private int attackSpeedLevel;

    [SerializeField]
    private int rangeLevel;

    [SerializeField]
    private int limitBreakCount;

    public string UnitId => unitId;

    public int AttackLevel
    {
        get => attackLevel;
        set => attackLevel = Mathf.Max(0, value);
    }

    public int AttackSpeedLevel
    {
        get => attackSpeedLevel;
        set => attackSpeedLevel = Mathf.Max(0, value);
    }

    public int RangeLevel
    {
        get => rangeLevel;
        set => rangeLevel = Mathf.Max(0, value);
    }

    // 限界突破の回数。
    public int LimitBreakCount
    {
        get => limitBreakCount;
        set => limitBreakCount = Mathf.Max(0, value);
    }

    /// <summary>
    /// The parameterless constructor leaves unitId unset. The id can only be set through the other
    /// constructor or through deserialization.
    /// </summary>
    public UnitUpgradeEntry()
    {
    }

    public UnitUpgradeEntry(string unitId)
    {
        this.unitId = unitId;
    }
}
