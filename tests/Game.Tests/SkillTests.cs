using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Job 12: a placed unit's skill (Unit.SetupSkill → UnitSkillRunner) in combat.</summary>
public class SkillTests
{
    /// <summary>A skill usable from the start of combat, with a fixed power (not drawn from the attack).</summary>
    private static UnitSkillData Skill(string id, UnitSkillType type, float power, float castTime = 1f, float cooldown = 30f)
    {
        return ScriptableObject.CreateInstance<UnitSkillData>().Set("id", id).Set("type", type)
            .Set("castTime", castTime).Set("cooldown", cooldown).Set("initialDelay", 0f)
            .Set("damageAttackRatio", 0f).Set("damage", power);
    }

    /// <summary>Opens the battle with one wave of enemies (1000 HP, harmless) and places the units by card, slots 0, 1, 2.</summary>
    private static BattleScene Open(UnitData enemy, int enemies, params UnitData[] allies)
    {
        StageData stage = BattleScene.MakeStage("s1", BattleScene.MakeWave(0, BattleScene.Group(enemy, enemies, 1f)));
        BattleScene b = BattleScene.Open(stage, placeable: allies);
        for (int i = 0; i < allies.Length; i++) b.PlaceByCard(allies[i], i);
        return b;
    }

    private static UnitData Walker(float moveSpeed = 5f) => BattleScene.MakeUnit("walker", hp: 1000f, attack: 0f, moveSpeed: moveSpeed);

    [Fact]
    public void SkillFiresAfterItsCastTimeAndItsBladeStrikesTheEnemiesOnItsLine()
    {
        Engine.Boot();
        UnitSkillData blade = Skill("blade", UnitSkillType.GuillotineLine, 200f);
        UnitData executioner = BattleScene.MakeUnit("exec", attack: 0f, range: 12f).Set("allySkill", blade);
        var fired = new List<(Unit unit, UnitSkillData skill, float time)>();
        Action<Unit, UnitSkillData, Vector3> record = (u, s, p) => fired.Add((u, s, Time.time));
        GameEvents.OnUnitSkillActivated += record;
        try
        {
            BattleScene b = Open(Walker(), 2, executioner);
            Unit unit = b.Base.GetSlotUnit(0);
            var runner = unit.GetComponent<UnitSkillRunner>();
            Assert.Same(blade, runner.Skill);

            Assert.True(Engine.FramesUntil(() => runner.IsCastingSkill, 900));    // the first enemy comes in reach
            float begun = Time.time;
            Assert.Equal(WavePhase.Combat, b.Phase);
            Assert.True(unit.IsCasting);                                          // the caster holds still
            Assert.True(Engine.FramesUntil(() => fired.Count > 0, 120));
            Assert.Equal(1f, Time.time - begun, 1);
            Assert.Same(unit, fired[0].unit);
            Assert.False(unit.IsCasting);

            Engine.Frames(30);                                                    // the blade drops
            Assert.Equal(new[] { 800f, 800f }, UnitRegistry.Enemies.Select(e => e.CurrentHp));

            Assert.False(Engine.FramesUntil(() => fired.Count > 1, 28 * 60));    // the 30 s cooldown
            Assert.True(Engine.FramesUntil(() => fired.Count > 1, 5 * 60));
            Assert.Equal(30f + 1f, fired[1].time - fired[0].time, 0);            // counted from the end of the cast
        }
        finally
        {
            GameEvents.OnUnitSkillActivated -= record;
        }
    }

    [Fact]
    public void SanctuaryHealsAndShieldsTheHurtInsideAndTurretsShootForTheirTime()
    {
        Engine.Boot();
        UnitSkillData dome = Skill("dome", UnitSkillType.Sanctuary, 20f, castTime: 0.5f)
            .Set("radius", 3f).Set("duration", 5f).Set("minTargets", 5);          // opens for the hurt only
        UnitSkillData turrets = Skill("turrets", UnitSkillType.TurretDeploy, 5f, castTime: 0.5f)
            .Set("duration", 4f).Set("maxActive", 2);
        UnitData medic = BattleScene.MakeUnit("medic", hp: 200f, attack: 0f, range: 12f).Set("allySkill", dome);
        UnitData guard = BattleScene.MakeUnit("guard", attack: 0f, range: 12f)
            .Set("allySkill", Skill("shades", UnitSkillType.ShadowClones, 5f, castTime: 0.5f));
        UnitData engineer = BattleScene.MakeUnit("engineer", attack: 0f, range: 12f).Set("allySkill", turrets);
        BattleScene b = Open(Walker(), 1, medic, guard, engineer);
        Unit guardUnit = b.Base.GetSlotUnit(1), engineerUnit = b.Base.GetSlotUnit(2);   // 2 m and 4 m from the medic
        guardUnit.TakeDamage(60f);
        engineerUnit.TakeDamage(60f);

        Assert.True(Engine.FramesUntil(() => Object.FindAnyObjectByType<SkillSanctuary>() != null, 900));
        Assert.NotNull(GameObject.Find("Clone2"));                                 // the guard's clones: boxes, as it has no model
        Engine.Frames(15);                                                         // first heal 0.2 s after it opens
        Assert.Equal(60f, guardUnit.CurrentHp);
        Assert.Equal(1f, guardUnit.BarrierRatio);                                  // a barrier of 200 × 0.2 = 40
        guardUnit.TakeDamage(30f);
        Assert.Equal(60f, guardUnit.CurrentHp);                                    // ... that takes the hit
        Assert.Equal(40f, engineerUnit.CurrentHp);                                 // outside the dome: nothing
        Engine.Frames(5 * 60 + 30);                                                // its time and the shatter
        Assert.Equal(100f, guardUnit.CurrentHp);                                   // healed up to its max
        Assert.Null(Object.FindAnyObjectByType<SkillSanctuary>());                 // gone after its time

        // The engineer's two turrets came down toward the enemy and shot it, then left.
        Unit enemy = UnitRegistry.Enemies.Single();
        Assert.True(enemy.CurrentHp < 1000f);
        Assert.Equal(0f, enemy.CurrentHp % 5f);
        Assert.Empty(Object.FindObjectsByType<SkillTurret>(FindObjectsSortMode.None));
    }

    [Fact]
    public void CastIsCalledOffWhenItsCasterFallsOrTheWaveEnds()
    {
        Engine.Boot();
        UnitData quick = BattleScene.MakeUnit("quick", attack: 0f, range: 12f)
            .Set("allySkill", Skill("quick", UnitSkillType.GuillotineLine, 200f, castTime: 1f));
        UnitData slow = BattleScene.MakeUnit("slow", attack: 0f, range: 12f)
            .Set("allySkill", Skill("slow", UnitSkillType.GuillotineLine, 200f, castTime: 3f));
        int fired = 0;
        Action<Unit, UnitSkillData, Vector3> record = (u, s, p) => fired++;
        GameEvents.OnUnitSkillActivated += record;
        try
        {
            BattleScene b = Open(Walker(), 1, quick, slow);
            Unit first = b.Base.GetSlotUnit(0), second = b.Base.GetSlotUnit(1);
            var firstRunner = first.GetComponent<UnitSkillRunner>();
            var secondRunner = second.GetComponent<UnitSkillRunner>();
            Assert.True(Engine.FramesUntil(() => firstRunner.IsCastingSkill && secondRunner.IsCastingSkill, 900));

            first.TakeDamage(1e6f);                                               // falls mid-cast
            Engine.Frames(90);
            Assert.False(firstRunner.IsCastingSkill);
            Assert.Equal(0, fired);
            Unit enemy = UnitRegistry.Enemies.Single();
            Assert.Equal(1000f, enemy.CurrentHp);

            enemy.TakeDamage(1e6f);                                               // the wave is won mid-cast
            Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Result, 10));
            Engine.Frame();
            Assert.False(secondRunner.IsCastingSkill);
            Assert.False(second.IsCasting);                                       // free to act again
            Engine.Frames(180);
            Assert.Equal(0, fired);
        }
        finally
        {
            GameEvents.OnUnitSkillActivated -= record;
        }
    }
}
