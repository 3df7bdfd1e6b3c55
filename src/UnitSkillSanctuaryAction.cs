/*
 * Decides whether to raise a healing and barrier dome around the owner. During the cast it shows a
 * charge and a floor circle of the skill radius, then it creates a SkillSanctuary object at the
 * owner's position. Planning keeps no state, so BeginTelegraph and Execute each read the owner's
 * position when they are called.
 */
using UnityEngine;

/// <summary>
/// 禁域(Magic Sanctuary): リディアが光のドームを呼び、味方を回復し、中の味方へバリアを張る
/// 守り・回復専用スキル(攻撃なし)。
/// 発動条件: 探索範囲内に敵がいて、さらに半径内に味方 MinTargets 体以上、またはドームの中に
/// HP が HurtThreshold の割合を切った味方がいる。
/// 予兆: 足元のチャージ + 半径の光の床の丸影。
/// </summary>
public class UnitSkillSanctuaryAction : UnitSkillAction
{
    private int chargeHandle = -1;
    private int areaHandle = -1;

    public override bool TryPlan()
    {
        // 誰もいない所には開かない: まず探索範囲内に敵がいること。
        // そのうえで、範囲内に味方 MinTargets 体以上、またはドームの中に HP が減った味方がいること。
        if (SkillTargeting.CountWithin(UnitRegistry.GetOpponents(Owner.Faction), OwnerPosition, SearchRange) <= 0)
            return false;
        var allies = SkillTargeting.GetFriends(Owner.Faction);
        int allyCount = 0;
        bool someoneHurt = false;
        float hurtThreshold = Skill.Sanctuary.HurtThreshold;
        for (int i = 0; i < allies.Count; i++)
        {
            Unit a = allies[i];
            if (!SkillTargeting.IsAlive(a)) continue;
            if (SkillTargeting.PlanarDistance(a.transform.position, OwnerPosition) > Skill.Radius) continue;
            allyCount++;
            // Only allies within the radius count. The MaxHp > 0 test keeps a unit with zero max
            // HP from counting as hurt. For example, MaxHp 1000 with threshold 0.7 counts as hurt
            // below 700 HP.
            if (a.MaxHp > 0f && a.CurrentHp < a.MaxHp * hurtThreshold) someoneHurt = true;
        }
        // Either condition is enough, so one hurt ally opens the dome even when MinTargets is
        // higher than the allies present.
        return allyCount >= Skill.MinTargets || someoneHurt;
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            Color dome = Skill.Sanctuary.DomeColor;
            chargeHandle = fx.PlayCharge(OwnerPosition, 2f, dome, castTime);
            areaHandle = fx.ShowArea(OwnerPosition, Skill.Radius, dome, castTime,
                false, false); // 円の床影のみ
        }
        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            fx.HideRing(areaHandle);
        }
        chargeHandle = -1;
        areaHandle = -1;
    }

    public override Vector3 Execute()
    {
        CancelTelegraph();
        UnitSkillSanctuarySettings cfg = Skill.Sanctuary;
        float power = Skill.GetPower(Owner);
        // For example, an owner with 2000 MaxHp and a ratio of 0.2 gives a barrier amount of 400.
        float barrier = Owner.MaxHp * cfg.BarrierMaxHpRatio; // ドームの中の味方に張るバリアの量
        GameObject sanctuary = new GameObject("Sanctuary_" + Owner.name);
        sanctuary.transform.position = OwnerPosition;
        sanctuary.AddComponent<SkillSanctuary>().Setup(Owner, Skill, Skill.Radius, Skill.Duration, power, barrier);
        return OwnerPosition;
    }
}
