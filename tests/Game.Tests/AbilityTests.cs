/*
 * Tests the battle's abilities inside the scene BattleScene builds. Each test boots the engine,
 * makes ability assets with Ability, and opens combat with OpenCombat. It then drives keys, clicks
 * and frames, and checks the targeting index, funds, hit points and ally stats. Z picks the first
 * ability in the list, C the third and V the fourth.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityStandIn;
using Xunit;

public class AbilityTests
{
    /// <summary>
    /// Sets the asset's fields by name. nameKey is the id, so through the "{0} Lv{1}" string a
    /// button reads "bombard Lv1", which the screen-text checks and ClickButton rely on.
    /// </summary>
    private static AbilityData Ability(string id, AbilityType type, int cost, float cooldown = 10f, float radius = 4f)
    {
        var ability = ScriptableObject.CreateInstance<AbilityData>();
        return ability.Set("id", id).Set("nameKey", id).Set("type", type)
            .Set("useCost", cost).Set("cooldown", cooldown).Set("radius", radius);
    }

    /// <summary>A wave of a walker (spawned first, it heads for the base) and a sitter that stays where it came out.</summary>
    private static BattleScene OpenCombat(AbilityData[] abilities, out Unit walker, out Unit sitter, UnitData ally = null)
    {
        // Without these strings the button labels would not match the texts the tests look for.
        BattleScene.AddUiStrings();
        UnitData walk = BattleScene.MakeUnit("walker", hp: 1000f, attack: 0f, moveSpeed: 5f);
        UnitData sit = BattleScene.MakeUnit("sitter", hp: 1000f, attack: 0f, moveSpeed: 0f);
        StageData stage = BattleScene.MakeStage("s1",
            BattleScene.MakeWave(0, BattleScene.Group(walk, 1), BattleScene.Group(sit, 1)));
        // A card is offered only when an ally is given; it is placed in slot 1 during the prepare
        // phase.
        BattleScene b = BattleScene.Open(stage, placeable: ally != null ? new[] { ally } : null, abilities: abilities);
        if (ally != null) b.PlaceByCard(ally, 1);

        Engine.TapKey(Key.Z);                                              // too early: only in combat
        Engine.Frame();
        Assert.Equal(-1, b.AbilityInput.TargetingIndex);

        // The sitter has a move speed of 0, so it stays at the spawn point (z 30). Waiting until
        // the walker passes z 20 puts at least 10 m between them, which is more than the blast
        // radii used here.
        Assert.True(Engine.FramesUntil(() => UnitRegistry.Enemies.Count == 2, 300));
        walker = UnitRegistry.Enemies.First(u => u.Data.Id == "walker");
        sitter = UnitRegistry.Enemies.First(u => u.Data.Id == "sitter");
        Unit w = walker;
        Assert.True(Engine.FramesUntil(() => w.transform.position.z < 20f, 300));
        return b;
    }

    [Fact]
    public void KeyAndGroundClickFireAMissileThatHitsTheEnemiesInItsRadius()
    {
        Engine.Boot();
        AbilityData bombard = Ability("bombard", AbilityType.Bombard, 50).Set("damage", 150f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 0f);
        BattleScene b = OpenCombat(new[] { bombard }, out Unit walker, out Unit sitter, rifle);
        // Funds start at 500, and the rifle's placement cost of 100 leaves 400.
        Assert.Equal(400, b.Funds);

        Engine.TapKey(Key.Z);
        Engine.Frame();
        Assert.Equal(0, b.AbilityInput.TargetingIndex);
        b.ClickWorld(sitter.transform.position);
        Assert.Equal(-1, b.AbilityInput.TargetingIndex);
        // The cost is paid when the click fires, not on the key: 400 - 50 = 350.
        Assert.Equal(350, b.Funds);

        Engine.Frames(60);                                                 // the missile's flight
        // Only the sitter takes the 150 damage: 1000 - 150 = 850.
        Assert.Equal(850f, sitter.CurrentHp);
        Assert.Equal(1000f, walker.CurrentHp);                             // 10 m away, out of the blast
        // At 60 frames a second, one second of the 10 s cooldown has passed, so the button shows
        // 9.
        Assert.Contains("[bombard Lv1]\nZ\n50\n9", Engine.ScreenText());    // its button counts down

        Engine.TapKey(Key.Z);                                              // still cooling down
        Engine.Frame();
        Assert.Equal(-1, b.AbilityInput.TargetingIndex);
        // This waits out the remaining 9 seconds of the cooldown.
        Engine.Frames(9 * 60);
        Engine.TapKey(Key.Z);
        Engine.Frame();
        Assert.Equal(0, b.AbilityInput.TargetingIndex);
        Engine.TapKey(Key.Z);                                              // the same key again lets go
        Engine.Frame();
        Assert.Equal(-1, b.AbilityInput.TargetingIndex);
        Assert.Equal(350, b.Funds);

        // A card chosen, then Z: the click on a slot fires the bombard and places nothing.
        Engine.Click(b.Card(rifle));
        Engine.PointerExit(b.Card(rifle));
        Engine.TapKey(Key.Z);
        Engine.Frame();
        b.ClickWorld(b.Base.SlotAnchors[0].position);
        Assert.Equal(-1, b.AbilityInput.TargetingIndex);
        Assert.Null(b.Base.GetSlotUnit(0));
        // The bombard fires on the slot click, and the funds drop from 350 to 300.
        Assert.Equal(300, b.Funds);
    }

    [Fact]
    public void SlowBuffAndMinesActOnWhatTheyReachAndShortFundsRefuse()
    {
        Engine.Boot();
        AbilityData slow = Ability("slow", AbilityType.Slow, 30).Set("effectMultiplier", 0.5f).Set("duration", 3f);
        AbilityData buff = Ability("buff", AbilityType.AllyBuff, 40)
            .Set("effectMultiplier", 0.5f).Set("allyAttackMultiplier", 2f).Set("duration", 3f);
        AbilityData mine = Ability("mine", AbilityType.Mine, 20, cooldown: 0f, radius: 3f)
            .Set("damage", 80f).Set("maxPlacedCount", 1);
        AbilityData nuke = Ability("nuke", AbilityType.Bombard, 1000);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 10f, range: 1f);
        BattleScene b = OpenCombat(new[] { slow, buff, mine, nuke }, out Unit walker, out Unit sitter, rifle);
        Unit ally = b.Base.GetSlotUnit(1);

        // Slow on the walker: half its pace for 3 s.
        float z = walker.transform.position.z;
        Engine.Frames(30);
        float pace = z - walker.transform.position.z;
        Engine.TapKey(Key.Z);
        Engine.Frame();
        b.ClickWorld(walker.transform.position);
        z = walker.transform.position.z;
        Engine.Frames(30);
        // An effectMultiplier of 0.5 halves the distance covered in 30 frames. The check allows a
        // tolerance of two decimal places.
        Assert.Equal(pace / 2f, z - walker.transform.position.z, 2);

        // One mine at a time: a second one takes the place of the first, and the walker sets it off.
        Engine.TapKey(Key.C);
        Engine.Frame();
        b.ClickWorld(sitter.transform.position + new Vector3(6f, 0f, 0f));
        Engine.TapKey(Key.C);
        Engine.Frame();
        b.ClickWorld(walker.transform.position + new Vector3(0f, 0f, -3f));
        // With a maxPlacedCount of 1, the first cluster is gone once the second is placed.
        Assert.Single(Object.FindObjectsByType<AbilityMineCluster>(FindObjectsSortMode.None));
        Assert.True(Engine.FramesUntil(() => walker.CurrentHp < 1000f, 300));
        // The mine deals 80 damage: 1000 - 80 = 920. The sitter is 6 m to the side, outside the 3
        // m radius.
        Assert.Equal(920f, walker.CurrentHp);
        Assert.Equal(1000f, sitter.CurrentHp);
        // The funds pay for the rifle (100), slow (30) and two mines (20 each), leaving 330.
        Assert.Equal(500 - 100 - 30 - 40, b.Funds);

        // The buff needs no point: its button (as its key) works at once on every ally.
        Assert.True(Engine.ClickButton("buff Lv1"));
        // The attack interval of 0.5 is multiplied by 0.5 to give 0.25. The attack of 10 is
        // multiplied by 2 to give 20.
        Assert.Equal(0.25f, ally.CurrentAttackInterval, 3);
        Assert.Equal(20f, ally.CurrentAttack, 3);
        // The extra 5 frames let the 3 s duration run out before the stats are checked.
        Engine.Frames(3 * 60 + 5);
        Assert.Equal(0.5f, ally.CurrentAttackInterval, 3);
        Assert.Equal(10f, ally.CurrentAttack, 3);
        Assert.Equal(330 - 40, b.Funds);

        // A cost of 1000 is more than the 290 on hand, so targeting never starts and nothing is
        // charged.
        Engine.TapKey(Key.V);                                              // 1000 is more than there is
        Engine.Frame();
        Assert.Equal(-1, b.AbilityInput.TargetingIndex);
        Assert.Equal(290, b.Funds);
    }
}
