/*
 * Spawns escort drones. TryPlan only checks that enough enemies are within SearchRange.
 * BeginTelegraph shows a charge glow and a ring at orbit height. Execute clears those effects,
 * then creates one SkillDrone object per drone with damage, lifetime and range fixed at cast time.
 */
using UnityEngine;

/// <summary>
/// 随伴ドローン(Drone Escort)。
///
/// 発動すると <c>DroneCount</c>(と追加の数)機のドローンを出し、<c>Skill.Duration</c> 秒のあいだ戦わせる。
/// 1発の威力はスキルの威力、射程は使ったユニットの射程に <c>RangeMultiplier</c> を掛けたもの。
///
/// 発動の条件:<c>SearchRange</c> 以内の敵が <c>MinTargets</c> 体以上いる。
///
/// [手順]
/// 1. 予兆:チャージの光と、ドローンが回る高さの輪を出す。
/// 2. 発動:ドローンを出し、動きは SkillDrone に任せる。
/// </summary>
public class UnitSkillDroneAction : UnitSkillAction
{
    /// <summary>
    /// Both handles are -1 while no telegraph effect is recorded; CancelTelegraph resets them.
    /// </summary>
    private int chargeHandle = -1;
    private int haloHandle = -1;

    public override bool TryPlan()
    {
        // Only counts enemies; unlike the clone action it stores no targets, so nothing carries
        // over from planning to execution.
        return SkillTargeting.CountWithin(UnitRegistry.GetOpponents(Owner.Faction), OwnerPosition, SearchRange) >= Skill.MinTargets;
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillDroneSettings settings = Skill.Drone;
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // チャージの光と、ドローンが回る高さの輪を、予兆の秒数だけ出す。
            chargeHandle = fx.PlayCharge(OwnerPosition, 1.6f, Skill.EffectColor, castTime);
            // The ring sits OrbitHeight metres above the caster with radius OrbitRadius, both
            // taken from the drone settings.
            haloHandle = fx.ShowArea(OwnerPosition + Vector3.up * settings.OrbitHeight,
                settings.OrbitRadius, settings.GlowColor, castTime, false, true);
        }
        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            fx.HideRing(haloHandle);
        }
        chargeHandle = -1;
        haloHandle = -1;
    }

    public override Vector3 Execute()
    {
        CancelTelegraph();

        UnitSkillDroneSettings settings = Skill.Drone;
        float damage = Skill.GetPower(Owner);
        // E.g. an attack range of 8 m with RangeMultiplier 1.3 gives the drones a 10.4 m range.
        float range = Owner.AttackRange * settings.RangeMultiplier;
        int droneCount = UnitSkillData.AddExtraCount(settings.DroneCount, Owner);

        for (int i = 0; i < droneCount; i++)
        {
            GameObject host = new GameObject($"Drone_{Owner.name}_{i}");
            SkillDrone drone = host.AddComponent<SkillDrone>();
            // Each drone gets its own index and the total count, plus the shared duration, damage
            // and range.
            drone.Setup(Owner, Skill, i, droneCount, Skill.Duration, damage, range);
        }

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.PlayBurst(OwnerPosition, 3f, settings.GlowColor);
        }
        Debug.Log($"[スキル] {Owner.name} の随伴ドローン:{droneCount}機、1発 {damage:F0}、射程 {range:F0}m、{Skill.Duration:F0}秒", Owner);
        return OwnerPosition;
    }
}
