/*
 * Keeps a list of live summons and enforces two caps when a new one registers. First it caps
 * same-owner, same-skill copies at MaxActive, then it caps the whole battlefield at GlobalLimit.
 * In both cases it removes the oldest by SpawnOrder.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 戦場にいる味方の物（砲台・隠れ身・吸い込み渦・コア・星マーク）を管理する。
/// スキルごとの上限と戦場全体の上限を超えたら、古いものから片付ける。
/// </summary>
public static class SkillSummonRegistry
{
    private static readonly List<SkillSummon> active = new List<SkillSummon>();

    /// <summary>戦場全体で同時に出せる数</summary>
    public static int GlobalLimit { get; set; } = 12;

    public static int Count => active.Count;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        active.Clear();
        GlobalLimit = 12;
    }

    public static void Register(SkillSummon summon)
    {
        // Registering the same object twice is ignored.
        if (summon == null || active.Contains(summon))
        {
            return;
        }

        // Example: MaxActive 2 with two live copies from the same owner and skill despawns the
        // oldest before the new one is added. A null skill or a MaxActive below 1 allows one copy.
        int perSkillLimit = summon.Skill != null ? Mathf.Max(1, summon.Skill.MaxActive) : 1;
        while (CountSame(summon) >= perSkillLimit)
        {
            DespawnOldest(summon.Owner, summon.Skill);
        }
        // Each loop ends because DespawnOldest removes an entry whenever the list is non-empty.
        while (active.Count >= Mathf.Max(1, GlobalLimit))
        {
            DespawnOldest(null, null);
        }
        active.Add(summon);
    }

    public static void Unregister(SkillSummon summon)
    {
        active.Remove(summon);
    }

    public static void DespawnAll()
    {
        if (active.Count == 0)
        {
            return;
        }
        // Despawning triggers Unregister, so the method iterates over a copy after clearing the
        // list.
        List<SkillSummon> snapshot = new List<SkillSummon>(active);
        active.Clear();
        for (int i = 0; i < snapshot.Count; i++)
        {
            if (snapshot[i] != null)
            {
                snapshot[i].Despawn(true);
            }
        }
        Debug.Log($"[スキル] 戦場に出ていた物を {snapshot.Count} 個片付けました");
    }

    private static int CountSame(SkillSummon summon)
    {
        int count = 0;
        for (int i = 0; i < active.Count; i++)
        {
            SkillSummon other = active[i];
            if (other != null && other.Owner == summon.Owner && other.Skill == summon.Skill)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>skill が null なら全体から、そうでなければ同じ持ち主・同じスキルの中から一番古いものを片付ける</summary>
    private static void DespawnOldest(Unit owner, UnitSkillData skill)
    {
        int oldest = -1;
        for (int i = 0; i < active.Count; i++)
        {
            SkillSummon candidate = active[i];
            // Destroyed entries compare equal to null and are dropped before any live summon,
            // without calling Despawn.
            if (candidate == null)
            {
                // 既に壊れているものを優先して取り除く
                oldest = i;
                break;
            }
            if (skill == null || (candidate.Owner == owner && candidate.Skill == skill))
            {
                if (oldest < 0 || candidate.SpawnOrder < active[oldest].SpawnOrder)
                {
                    oldest = i;
                }
            }
        }

        // When nothing matches, the first entry is removed without despawning it, so the caller's
        // loop still makes progress.
        if (oldest < 0)
        {
            if (active.Count > 0)
            {
                active.RemoveAt(0);
            }
            return;
        }

        SkillSummon removed = active[oldest];
        active.RemoveAt(oldest);
        if (removed != null)
        {
            removed.Despawn(true);
        }
    }
}
