/*
 * Collects per-skill statistics for a battle. Hit and HitAll set a static source skill around each
 * damage call. NotifyDamaged then adds every enemy loss to a global total and, when a source is
 * set, to that skill's entry. Log prints the skills' share of all damage and a table sorted by
 * damage.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// スキル発動の集計。発動者だけでなく、召喚物が与えたダメージも数えるため、
/// 召喚物から攻撃元のスキルを辿れるようにする。
/// </summary>
public static class SkillTally
{
    private sealed class Entry
    {
        public string Name;
        public int Casts;
        public float Damage;
        public int Hits;
        public int Kills;
        public float Healed;
        public float Guarded;
        public int Controlled;
    }

    private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

    /// <summary>
    /// This is the skill currently credited with damage; it is null outside Hit and HitAll.
    /// </summary>
    private static UnitSkillData source;
    private static float enemyDamageTotal;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Reset()
    {
        entries.Clear();
        source = null;
        enemyDamageTotal = 0f;
    }

    public static void AddCast(Unit owner, UnitSkillData skill)
    {
        // Only casts by the Ally faction are counted.
        if (owner != null && owner.Faction == Faction.Ally)
        {
            Entry entry = Get(skill);
            if (entry != null)
            {
                entry.Casts++;
            }
        }
    }

    /// <summary>
    /// 帰属つきでダメージを与える。この間に敵が受けたダメージはこのスキルの分として数える。
    /// </summary>
    public static void Hit(UnitSkillData skill, Unit target, float damage)
    {
        if (target == null)
        {
            return;
        }
        // The previous source is saved and restored in finally, so nested or failing calls leave
        // the earlier skill credited.
        UnitSkillData previous = source;
        source = skill;
        try
        {
            target.TakeDamage(damage);
        }
        finally
        {
            source = previous;
        }
    }

    public static int HitAll(UnitSkillData skill, List<Unit> targets, float damage)
    {
        UnitSkillData previous = source;
        source = skill;
        try
        {
            return SkillTargeting.DamageAll(targets, damage);
        }
        finally
        {
            source = previous;
        }
    }

    /// <summary>Unit.TakeDamage から渡される。どの要因でも敵が受けた分は数える。</summary>
    public static void NotifyDamaged(Unit target, float actualDamage, bool killed)
    {
        // Only positive damage to the Enemy faction counts.
        if (target == null || target.Faction != Faction.Enemy || actualDamage <= 0f)
        {
            return;
        }
        enemyDamageTotal += actualDamage;

        // Damage with no source still adds to the total but to no entry.
        Entry entry = Get(source);
        if (entry == null)
        {
            return;
        }
        entry.Damage += actualDamage;
        entry.Hits++;
        if (killed)
        {
            entry.Kills++;
        }
    }

    public static void AddHeal(UnitSkillData skill, float amount)
    {
        if (amount <= 0f)
        {
            return;
        }
        Entry entry = Get(skill);
        if (entry != null)
        {
            entry.Healed += amount;
        }
    }

    public static void AddGuard(UnitSkillData skill, float amount)
    {
        if (amount <= 0f)
        {
            return;
        }
        Entry entry = Get(skill);
        if (entry != null)
        {
            entry.Guarded += amount;
        }
    }

    public static void AddControl(UnitSkillData skill, int count)
    {
        if (count <= 0)
        {
            return;
        }
        Entry entry = Get(skill);
        if (entry != null)
        {
            entry.Controlled += count;
        }
    }

    public static void Log(string reason)
    {
        if (entries.Count == 0)
        {
            return;
        }
        float skillTotal = 0f;
        foreach (Entry entry in entries.Values)
        {
            skillTotal += entry.Damage;
        }
        // Example: an enemy total of 500 with a skill total of 200 gives 40%; with no enemy damage
        // the ratio is 0.
        float ratio = enemyDamageTotal > 0f ? skillTotal / enemyDamageTotal * 100f : 0f;

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(
            $"[スキル集計] {reason}:敵が受けた全ダメージ {enemyDamageTotal:F0} のうち、スキル {skillTotal:F0}({ratio:F0}%)");
        List<Entry> sorted = new List<Entry>(entries.Values);
        sorted.Sort((a, b) => b.Damage.CompareTo(a.Damage));
        foreach (Entry entry in sorted)
        {
            // A skill with damage but no recorded casts shows 0 per cast.
            float per = entry.Casts > 0 ? entry.Damage / entry.Casts : 0f;
            sb.Append(
                $"\n  {entry.Name}:発動 {entry.Casts}回 / ダメージ {entry.Damage:F0}(1回 {per:F0})/ 命中 {entry.Hits} / 撃破 {entry.Kills}");
            if (entry.Healed > 0f)
            {
                sb.Append($" / 回復 {entry.Healed:F0}");
            }
            if (entry.Guarded > 0f)
            {
                sb.Append($" / 守り {entry.Guarded:F0}");
            }
            if (entry.Controlled > 0)
            {
                sb.Append($" / 足止め {entry.Controlled}体");
            }
        }
        Debug.Log(sb.ToString());
    }

    private static Entry Get(UnitSkillData skill)
    {
        if (skill == null)
        {
            return null;
        }
        // Entries are keyed by Id, falling back to the asset name. Skills that share a key are
        // merged into one entry.
        string key = string.IsNullOrEmpty(skill.Id) ? skill.name : skill.Id;
        if (!entries.TryGetValue(key, out Entry entry))
        {
            entry = new Entry { Name = key };
            entries[key] = entry;
        }
        return entry;
    }
}
