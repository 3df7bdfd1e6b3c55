/*
 * Drives one unit's skill each frame during the Combat and Boss phases, and Setup must run before
 * Update does anything. Cooldown counts down first, then a 0.2 s check timer spaces out attempts.
 * A unit with a UnitSkillAction goes through TryBeginStaged, the cast countdown and FinishCast;
 * the others go through TryActivate. isCasting, castTimer and action make up the shared cast
 * state, which CancelCast unwinds on death, on leaving combat or when disabled. Both paths end by
 * logging, tallying the cast and raising UnitSkillActivated with an aim point.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 参加ユニットに付けるスキルの実行コンポーネント。戦闘中(通常・ボス)だけクールダウンと判定間隔を回し、
/// 自分を強めるもの・範囲に効かせるものはその場で、ステージング発動(UnitSkillAction)は予兆を挟んで発動する。
/// 戦闘以外の段階やユニットの死亡では、予兆中の発動を取り消す。
/// </summary>
public class UnitSkillRunner : MonoBehaviour
{
    private const float CheckInterval = 0.2f;

    private Unit unit;
    private UnitSkillData skill;
    private float cooldownTimer;
    private float checkTimer;
    private UnitSkillAction action;      // ステージング発動(断頭・獣狩り・禁域)のときだけ
    private bool isCasting;
    private float castTimer;

    /// <summary>画面の表示が使う能力データ。</summary>
    public UnitSkillData Skill => skill;
    /// <summary>あとどれぐらいで発動できるかの秒数(発動可能なら 0)。</summary>
    public float CooldownRemaining => Mathf.Max(0f, cooldownTimer);
    public bool IsCastingSkill => isCasting;

    public void Setup(Unit owner, UnitSkillData skillData)
    {
        unit = owner;
        skill = skillData;
        // The first use waits InitialDelay seconds of combat time, since the cooldown only ticks
        // in Combat and Boss.
        cooldownTimer = skillData.InitialDelay;
        action = UnitSkillAction.Create(owner, skill);
    }

    private void Update()
    {
        if (unit == null || skill == null) return;
        if (unit.IsDead)
        {
            CancelCast();
            return;
        }
        switch (GameEvents.CurrentPhase)
        {
            case WavePhase.Combat:
            case WavePhase.Boss:
                if (isCasting)
                {
                    castTimer -= Time.deltaTime;
                    if (castTimer <= 0f) FinishCast();
                    return;
                }
                if (cooldownTimer > 0f)
                {
                    cooldownTimer -= Time.deltaTime;
                    return;
                }
                checkTimer -= Time.deltaTime;
                if (checkTimer > 0f) return;
                // checkTimer starts at 0, so the first check comes on the frame after cooldown
                // ends; after that, tries are at least 0.2 s apart.
                checkTimer = CheckInterval;
                if (action != null)
                {
                    // Staged skills do not start cooldown here; FinishCast does. A failed TryPlan
                    // therefore retries every 0.2 s without spending cooldown.
                    TryBeginStaged();
                    return;
                }
                if (TryActivate())
                {
                    // Instant skills start cooldown only when TryActivate actually fired.
                    cooldownTimer = skill.GetCooldown(unit);
                }
                break;
            default:
                CancelCast();
                break;
        }
    }

    private void OnDisable()
    {
        CancelCast();
    }

    /// <summary>
    /// ステージング発動の開始。対象があれば予兆演出を始め、その間だけ術者を硬直させる。
    /// 予兆時間が 0 以下ならすぐに確定する。
    /// </summary>
    private void TryBeginStaged()
    {
        if (!action.TryPlan()) return;
        float castTime = skill.CastTime;
        // With no cast time the skill fires at once: there is no telegraph and no pause, and
        // isCasting stays false.
        if (castTime <= 0f)
        {
            FinishCast();
            return;
        }

        isCasting = true;
        castTimer = castTime;
        // The pause is later cleared by ApplyCastPause(0) in FinishCast or CancelCast.
        unit.ApplyCastPause(castTime);
        action.BeginTelegraph(castTime);
        Debug.Log($"[スキル] {unit.name} が「{skill.Id}」の予兆を開始({castTime:F1}秒)", unit);
    }

    /// <summary>予兆が終わった発動の確定。</summary>
    private void FinishCast()
    {
        // isCasting is cleared before Execute so Update does not finish the same cast again on the
        // next frame. The cooldown starts only here, after the effect launches.
        isCasting = false;
        unit.ApplyCastPause(0f);
        Vector3 aimPoint = action.Execute();
        cooldownTimer = skill.GetCooldown(unit);
        Debug.Log($"[スキル] {unit.name} が「{skill.Id}」を発動", unit);
        SkillTally.AddCast(unit, skill);
        GameEvents.RaiseUnitSkillActivated(unit, skill, aimPoint);
    }

    /// <summary>予兆の取り消し(戦闘終了・死亡・無効化): 硬直解除と予兆の見た目の片付け。</summary>
    private void CancelCast()
    {
        // Only an active cast is undone. No cooldown is set, so the skill can plan again once
        // combat resumes. action is not null here, because isCasting is set only in
        // TryBeginStaged.
        if (!isCasting) return;
        isCasting = false;
        action.CancelTelegraph();
        if (unit != null && !unit.IsDead) unit.ApplyCastPause(0f);
        Debug.Log($"[スキル] 「{skill.Id}」の予兆を取り消しました", this);
    }

    /// <summary>
    /// 即時発動のスキル。範囲ダメージは敵の密度が最大の点を使い、
    /// それ以外は範囲内の敵が MinTargets 体以上いるときだけ発動する。
    /// </summary>
    private bool TryActivate()
    {
        var enemies = UnitRegistry.GetOpponents(unit.Faction);
        Vector3 position = unit.transform.position;
        Vector3 center = position;

        switch (skill.Type)
        {
            case UnitSkillType.SelfAttackBoost:
                // Self buffs need MinTargets enemies within the unit's attack range.
                if (SkillTargeting.CountWithin(enemies, position, unit.AttackRange) < skill.MinTargets) return false;
                unit.ApplyAttackIntervalBoost(skill.EffectMultiplier, skill.Duration);
                break;

            case UnitSkillType.SelfDamageReduction:
                if (SkillTargeting.CountWithin(enemies, position, unit.AttackRange) < skill.MinTargets) return false;
                unit.ApplyDamageReduction(skill.EffectMultiplier, skill.Duration);
                break;

            case UnitSkillType.AreaDamage:
                int enemyCount;
                // FindDensestPoint searches within attack range and writes the blast centre into
                // center, which also becomes the event's aim point. For the other cases center
                // stays at the unit.
                if (!SkillTargeting.FindDensestPoint(enemies, position, unit.AttackRange, skill.Radius,
                        skill.MinTargets, out center, out enemyCount)) return false;
                DamageWithin(enemies, center, skill.Radius, skill.Damage);
                break;

            case UnitSkillType.AreaDebuff:
                if (SkillTargeting.CountWithin(enemies, position, skill.Radius) < skill.MinTargets) return false;
                DebuffWithin(enemies, position, skill.Radius);
                break;

            default:
                return false; // ステージング発動のスキルは TryBeginStaged で扱う
        }

        Debug.Log($"[スキル] {unit.name} が「{skill.Id}」を発動", unit);
        SkillTally.AddCast(unit, skill);
        GameEvents.RaiseUnitSkillActivated(unit, skill, center);
        return true;
    }

    private static void DamageWithin(IReadOnlyList<Unit> list, Vector3 center, float radius, float damage)
    {
        var target = new List<Unit>();
        SkillTargeting.CollectWithin(list, center, radius, target);
        SkillTargeting.DamageAll(target, damage);
    }

    // 範囲内の生きている敵に、移動の低下と攻撃間隔の延長を掛ける。
    private void DebuffWithin(IReadOnlyList<Unit> list, Vector3 center, float radius)
    {
        for (int i = 0; i < list.Count; i++)
        {
            Unit u = list[i];
            if (!SkillTargeting.IsAlive(u)) continue;
            // An enemy exactly at the radius is still affected.
            if (SkillTargeting.PlanarDistance(u.transform.position, center) > radius) continue;
            u.ApplySlow(skill.EffectMultiplier, skill.Duration);
            u.ApplyAttackIntervalPenalty(skill.AttackIntervalPenalty, skill.Duration);
        }
    }
}
