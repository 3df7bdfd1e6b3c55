/*
 * Computes an ability's numbers for one level, once, in the constructor, and exposes them
 * read-only. Per-level counts and multipliers come from the level's stage entry, with defaults
 * when there is none. Cooldown, radius, damage, duration, effect and placed count are scaled by
 * the upgrade data when present, or copied from the base ability otherwise.
 */
using System;
using UnityEngine;

/// <summary>
/// あるレベルでのスキルの強さ(本数・時間・ダメージなど)を1つにまとめる値。
/// </summary>
public class AbilityStats {
    public AbilityData Ability { get; }
    public int Level { get; }
    public float Cooldown { get; }
    public float Radius { get; }
    public float Damage { get; }
    public float Duration { get; }
    public float EffectMultiplier { get; }
    public int MaxPlacedCount { get; }
    public int MissileCount { get; }
    public int HeavyCount { get; }
    public float ShakeScale { get; }
    public float ExplosionPower { get; }

    // <summary>
    // このレベルでの物の本数(ミサイルの本数、地雷なら1回で置く数)。
    // </summary>
    public int StageCount => MissileCount;

    /// <summary>
    /// Damage is split into shares: each normal missile counts as one share and each heavy one as
    /// HeavyShare shares. For damage 100, 6 missiles and 1 heavy with share 4, the divisor is 10,
    /// giving 10 per missile and 40 for the heavy, 100 in total. The divisor is never below 1.
    /// </summary>
    public float ShotDamage => Damage / Mathf.Max(1, MissileCount + HeavyCount * Ability.HeavyShare);
    public float HeavyDamage => ShotDamage * Ability.HeavyShare;
    // <summary>ボスだけに起きる効果の強さ</summary>
    public float BossEffectRate => Ability.BossEffectRate;
    public float TriggerRadius => Ability.TriggerRadius;

    public AbilityStats(AbilityData ability, int level) {
        Ability = ability;
        // Levels below 1 are treated as 1, and that level is also used for the stage lookup and
        // upgrade scaling.
        Level = Mathf.Max(1, level);

        AbilityStageEntry stage = ability.GetStage(Level);
        // A missing stage means one missile, no heavy missiles, and shake and explosion
        // multipliers of 1.
        MissileCount = stage != null ? Mathf.Max(1, stage.Count) : 1;
        HeavyCount = stage != null ? Mathf.Max(0, stage.HeavyCount) : 0;
        ShakeScale = stage != null ? stage.ShakeScale : 1f;
        ExplosionPower = stage != null ? stage.ExplosionPower : 1f;

        AbilityUpgradeData upgrade = ability.Upgrade;
        if (upgrade == null) {
            Cooldown = ability.Cooldown;
            Radius = ability.Radius;
            Damage = ability.Damage;
            Duration = ability.Duration;
            EffectMultiplier = ability.EffectMultiplier;
            MaxPlacedCount = ability.MaxPlacedCount;
            return;
        }

        Cooldown = ability.Cooldown * upgrade.GetCooldownRate(Level);
        Radius = ability.Radius * AbilityUpgradeData.Grow(upgrade.RadiusPerLevel, Level);
        Damage = ability.Damage * AbilityUpgradeData.Grow(upgrade.DamagePerLevel, Level);
        Duration = ability.Duration * AbilityUpgradeData.Grow(upgrade.DurationPerLevel, Level);
        EffectMultiplier = upgrade.GetEffectMultiplier(ability.EffectMultiplier, Level);
        // Extra placements are added to the base cap rather than multiplied like the other values.
        MaxPlacedCount = ability.MaxPlacedCount + upgrade.GetExtraPlacedCount(Level);
    }
}
