/*
 * Builds the localized one-line stat summary for a skill's details panel. Build and BuildFor both
 * reach the private Build, which takes a power multiplier, a cooldown multiplier and an extra
 * count. Build passes the neutral 1, 1, 0, while BuildFor fetches limit-break values through
 * GetLimitBreakBoost. Each value becomes a Loc.Get line, and the lines are joined with " / ".
 */
using UnityEngine;

/// <summary>
/// 能力詳細の「値」欄に並べるスキルの数値だけの行(ローカライズ済み)。
/// 限界突破による威力・クールダウンの倍率と、追加数(弾数・砲塔数など)を反映する。
/// 追加数で増える数を持つ種類かどうかは HasCount で判定する。
/// </summary>
public static class UnitSkillStatsText
{
    /// <summary>数値を小数 2 桁までの文字列にする。</summary>
    static string num(float value) => value.ToString("0.##");

    /// <summary>限界突破なしでのスキルの数値を並べた説明文。</summary>
    public static string Build(UnitSkillData skill)
    {
        return Build(skill, 1f, 1f, 0);
    }

    /// <summary>ユニットの限界突破を反映したスキルの数値を並べた説明文。</summary>
    public static string BuildFor(UnitData unit, UnitSkillData skill)
    {
        float power, cooldown;
        int extraCount;
        GetLimitBreakBoost(unit, out power, out cooldown, out extraCount);
        return Build(skill, power, cooldown, extraCount);
    }

    /// <summary>限界突破によるスキル威力・クールダウンの倍率と追加数。対象外なら 1, 1, 0。</summary>
    public static void GetLimitBreakBoost(UnitData unit, out float power, out float cooldown, out int extraCount)
    {
        // These defaults stay for a null unit, a unit that is not BossData, or one with no
        // LimitBreak config.
        power = 1f;
        cooldown = 1f;
        extraCount = 0;
        MetaUpgradeData upgrade = unit != null ? unit.AllyUpgradeData : null;
        LimitBreakConfig limitBreak = upgrade != null ? upgrade.LimitBreak : null;
        if (!(unit is BossData) || limitBreak == null) return;
        // The multipliers depend on the break count LimitBreakService reports for unit.Id.
        int breakCount = LimitBreakService.GetBreakCount(unit.Id);
        power = limitBreak.GetSkillPowerMultiplier(breakCount);
        cooldown = limitBreak.GetSkillCooldownMultiplier(breakCount);
        extraCount = limitBreak.GetSkillExtraCount(breakCount);
    }

    /// <summary>追加数で増える数(弾数・砲塔数など)を持つ種類か。</summary>
    public static bool HasCount(UnitSkillData skill)
    {
        if (skill == null) return false;
        // The seven types listed here are exactly the ones whose Build case adds extra to a count,
        // so the two lists have to change together.
        switch (skill.Type)
        {
            case UnitSkillType.ArtilleryCall:
            case UnitSkillType.TurretDeploy:
            case UnitSkillType.DroneEscort:
            case UnitSkillType.ShadowClones:
            case UnitSkillType.StunGrenade:
            case UnitSkillType.HuntMark:
            case UnitSkillType.ChainBlast:
                return true;
            default:
                return false;
        }
    }

    private static string Build(UnitSkillData skill, float power, float cooldown, int extra)
    {
        var lines = new System.Collections.Generic.List<string>();

        // Cooldown is the only value scaled by the cooldown multiplier, e.g. 20 × 0.8 shows "16".
        // num uses the current culture's decimal separator, keeps at most two decimals and drops
        // trailing zeros: 1.5 stays "1.5" and 0.333 becomes "0.33".
        lines.Add(Loc.Get("skill.stat.cooldown", num(skill.Cooldown * cooldown)));
        // A type with no case below shows only the cooldown line and, when needed, the
        // minimum-target line.
        switch (skill.Type)
        {
            case UnitSkillType.SelfAttackBoost:
                lines.Add(Loc.Get("skill.stat.interval", num(skill.EffectMultiplier)));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
            case UnitSkillType.SelfDamageReduction:
                lines.Add(Loc.Get("skill.stat.damage_taken", num(skill.EffectMultiplier)));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
            case UnitSkillType.AreaDamage:
                lines.Add(Loc.Get("skill.stat.damage", num(skill.Damage)));
                lines.Add(Loc.Get("skill.stat.radius", num(skill.Radius)));
                break;
            case UnitSkillType.AreaDebuff:
                lines.Add(Loc.Get("skill.stat.slow", num(skill.EffectMultiplier)));
                lines.Add(Loc.Get("skill.stat.enemy_interval", num(skill.AttackIntervalPenalty)));
                lines.Add(Loc.Get("skill.stat.radius", num(skill.Radius)));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
            case UnitSkillType.ArtilleryCall:
                // Power lines show DamageAttackRatio times the power multiplier, e.g. 2.5 × 1.2
                // gives "3". Radius and duration lines are never scaled.
                lines.Add(Loc.Get("skill.stat.power", num(skill.DamageAttackRatio * power)));
                // Counts are integers passed straight to Loc.Get without num.
                lines.Add(Loc.Get("skill.stat.shells", skill.Artillery.ShellCount + extra));
                lines.Add(Loc.Get("skill.stat.radius", num(skill.Radius)));
                break;
            case UnitSkillType.GuillotineLine:
                lines.Add(Loc.Get("skill.stat.power", num(skill.DamageAttackRatio * power)));
                lines.Add(Loc.Get("skill.stat.length", num(skill.Guillotine.Length)));
                break;
            case UnitSkillType.Barricade:
                lines.Add(Loc.Get("skill.stat.wall_hp", num(skill.Barricade.HpAttackRatio * power)));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
            case UnitSkillType.TurretDeploy:
                lines.Add(Loc.Get("skill.stat.shot_power", num(skill.DamageAttackRatio * power)));
                lines.Add(Loc.Get("skill.stat.turrets", skill.Turret.TurretCount + extra));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
            case UnitSkillType.DroneEscort:
                lines.Add(Loc.Get("skill.stat.shot_power", num(skill.DamageAttackRatio * power)));
                lines.Add(Loc.Get("skill.stat.drones", skill.Drone.DroneCount + extra));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
            case UnitSkillType.ShadowClones:
                lines.Add(Loc.Get("skill.stat.shot_power", num(skill.DamageAttackRatio * power)));
                lines.Add(Loc.Get("skill.stat.clones", skill.Clone.CloneCount + extra));
                break;
            case UnitSkillType.StunGrenade:
                lines.Add(Loc.Get("skill.stat.power", num(skill.DamageAttackRatio * power)));
                // The grenade line appears only for more than one grenade: GrenadeCount 1 with
                // extra 0 leaves it out, while extra 1 shows 2.
                if (skill.Stun.GrenadeCount + extra > 1)
                    lines.Add(Loc.Get("skill.stat.grenades", skill.Stun.GrenadeCount + extra));
                lines.Add(Loc.Get("skill.stat.stun", num(skill.Duration)));
                lines.Add(Loc.Get("skill.stat.damage_taken", num(skill.Stun.StunnedVulnerability)));
                lines.Add(Loc.Get("skill.stat.radius", num(skill.Radius)));
                break;
            case UnitSkillType.HuntMark:
                // The marks shown are MaxMarks plus extra. The damage-taken multiplier is shown
                // unscaled by power.
                lines.Add(Loc.Get("skill.stat.marks", skill.Hunt.MaxMarks + extra));
                lines.Add(Loc.Get("skill.stat.damage_taken", num(skill.Hunt.Vulnerability)));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
            case UnitSkillType.ChainBlast:
                lines.Add(Loc.Get("skill.stat.power", num(skill.DamageAttackRatio * power)));
                lines.Add(Loc.Get("skill.stat.chain", skill.Chain.ChainCount + extra));
                lines.Add(Loc.Get("skill.stat.burn", num(skill.Duration)));
                break;
            case UnitSkillType.Sanctuary:
                // Sanctuary shows DamageAttackRatio, scaled by power, as its heal value.
                lines.Add(Loc.Get("skill.stat.heal", num(skill.DamageAttackRatio * power)));
                lines.Add(Loc.Get("skill.stat.radius", num(skill.Radius)));
                lines.Add(Loc.Get("skill.stat.duration", num(skill.Duration)));
                break;
        }

        // The minimum-target line is added only when more than one target is required.
        if (skill.MinTargets > 1) lines.Add(Loc.Get("skill.stat.min_targets", skill.MinTargets));
        return string.Join(" / ", lines);
    }
}
