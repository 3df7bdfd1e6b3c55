/*
 * Maps each unit to the finisher motion played in its place in the final scene, and falls back to
 * one shared motion when no row supplies one. Find reads the rows in order. FillIfEmpty and
 * FillFallbackIfEmpty only add rows or fill gaps, and never replace a motion that is already set.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 最終場面の演出の表。ユニットごとに、そのユニットの「終演出の代わり」を引く。
///
/// - ここに無いユニット・演出が空の行は、表の代わりの演出(fallbackMotion)を使う
/// - 一つのユニットにどの演出を持たせるかを変えたい時は、この表を変える
/// </summary>
[CreateAssetMenu(menuName = "Defense/Ending/Scene Table", fileName = "SceneTable")]
public class EndingSceneTable : ScriptableObject
{
    [Tooltip("子ごとの演出")]
    [SerializeField] private List<EndingSceneEntry> entries = new List<EndingSceneEntry>();

    [Tooltip("表のどの行にも当てはまらない時(行が無い・演出が空)に流す演出。空なら、その場面は出さない")]
    [SerializeField] private FinisherDefinition fallbackMotion;

    /// <summary>並んでいる行(確認用)</summary>
    public IReadOnlyList<EndingSceneEntry> Entries => entries;

    /// <summary>表のどの行にも無い時に流す演出(null なら、その場面は出さない)</summary>
    public FinisherDefinition FallbackMotion => fallbackMotion;

    /// <summary>
    /// その子の「終演出の代わり」を返す。
    /// 行が無い・演出が空の時は <see cref="FallbackMotion"/>(それも空なら null)
    /// </summary>
    public FinisherDefinition Find(UnitData unit)
    {
        if (unit != null)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                EndingSceneEntry entry = entries[i];
                // The first row for this unit that has a motion wins. A row with an empty motion
                // is skipped, so a later row for the same unit can still match.
                if (entry != null && entry.Unit == unit && entry.Motion != null)
                {
                    return entry.Motion;
                }
            }
        }

        // A null unit also ends up here, and the result is null when the fallback is empty too.
        return fallbackMotion;
    }

    /// <summary>
    /// その子の行を埋める。行が無ければ足す。行がある時は
    /// <see cref="EndingSceneEntry.FillIfEmpty"/>に任せる
    /// </summary>
    public bool FillIfEmpty(UnitData unit, FinisherDefinition motion)
    {
        if (unit == null)
        {
            return false;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            // Only the first row for the unit is consulted. If there is none, a new row is
            // appended with the given motion (even a null one) and true is returned.
            if (entries[i] != null && entries[i].Unit == unit)
            {
                return entries[i].FillIfEmpty(motion);
            }
        }

        entries.Add(new EndingSceneEntry(unit, motion));
        return true;
    }

    /// <summary>表のどの行にも無い時に流す演出を、空の時だけ埋める</summary>
    public bool FillFallbackIfEmpty(FinisherDefinition motion)
    {
        if (fallbackMotion != null || motion == null)
        {
            return false;
        }

        fallbackMotion = motion;
        return true;
    }
}
