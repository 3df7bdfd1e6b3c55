/*
 * Holds one immutable snapshot of the commander's decision: where advancing units go, whether that
 * is the HQ, which bases are suppressed or raided, and how many units fill each role. Everything
 * is set once in the constructor. When no advance list is given, AdvanceBases is derived from
 * PrimaryBase.
 */
using System.Collections.Generic;

/// <summary>
/// 指揮官が立てた作戦1つ分。再評価のたびに指揮官が作り直し、
/// GameEvents.OnCommanderPlanChanged で UI に渡す。
/// </summary>
public class CommanderPlan
{
    /// <summary>最も多くの敵が向かう進軍先(HQ が目標、または進軍先が無い場合は null)</summary>
    public DefenseBase PrimaryBase { get; }

    /// <summary>今回の進軍割り当てが使った全進軍先。指定が無ければ PrimaryBase だけ</summary>
    public IReadOnlyList<DefenseBase> AdvanceBases { get; }

    /// <summary>全ラインが突破済みで、進軍の目標が HQ である</summary>
    public bool TargetsHeadquarters { get; }

    /// <summary>牽制に回す基地(無人の突破済み基地への襲撃先も含む)</summary>
    public IReadOnlyList<DefenseBase> SuppressBases { get; }

    /// <summary>進軍に回した人数</summary>
    public int AdvanceCount { get; }

    /// <summary>牽制に回した人数(牽制目標へ向かう人数 + 無人の基地の襲撃に回した人数)</summary>
    public int SuppressCount { get; }

    /// <summary>敵がいない作戦</summary>
    public bool IsEmpty => AdvanceCount + SuppressCount == 0;

    /// <summary>
    /// The list references passed in are stored as given, not copied.
    /// </summary>
    public CommanderPlan(
        DefenseBase primaryBase,
        bool targetsHeadquarters,
        IReadOnlyList<DefenseBase> suppressBases,
        int advanceCount,
        int suppressCount,
        IReadOnlyList<DefenseBase> advanceBases = null)
    {
        PrimaryBase = primaryBase;
        TargetsHeadquarters = targetsHeadquarters;
        SuppressBases = suppressBases;
        AdvanceCount = advanceCount;
        SuppressCount = suppressCount;

        // Example: a null list with a primary base gives a one-item list; a null list with no
        // primary base gives the shared empty NoBases, which is what CreateEmpty produces.
        AdvanceBases = advanceBases ?? (primaryBase != null
            ? new List<DefenseBase> { primaryBase }
            : NoBases);
    }

    /// <summary>
    /// Both counts are 0, so IsEmpty is true, and AdvanceBases ends up as NoBases.
    /// </summary>
    public static CommanderPlan CreateEmpty()
    {
        return new CommanderPlan(
            null,
            false,
            new List<DefenseBase>(),
            0,
            0,
            null);
    }

    /// <summary>
    /// A single empty list shared by every plan that has neither an advance list nor a primary
    /// base.
    /// </summary>
    private static readonly IReadOnlyList<DefenseBase> NoBases = new List<DefenseBase>();
}
