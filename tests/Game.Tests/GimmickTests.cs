/*
 * Runs stage gimmicks end to end in a simulated battle: a clickable gun, reinforcement elevators
 * and lifts, bridge charges and a falling serac, a blizzard with a radar and a day cycle, and a
 * lab rampage with a crane. Each test boots the engine, registers UI strings, and builds the
 * gimmick objects inside the map callback of BattleScene.Open under inactive roots, so their
 * fields are set before activation. It then drives frames and clicks and checks funds, hit points,
 * screen text and raised messages. Waits are counted in frames, sixty to a second of gimmick time,
 * as the asserted timings assume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class GimmickTests
{
    /// <summary>The gimmicks' labels and messages used here, for the selected language.</summary>
    private static void AddStrings()
    {
        BattleScene.AddUiStrings();
        // Keys go in under the selected locale's code so lookups in that locale find them;
        // gimmicks fill the {0} and {1} slots, so "Need {0} (have {1})" becomes "Need 300 (have
        // 200)" in the first test.
        string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code;
        Engine.AddStrings("UI", code, new Dictionary<string, string>
        {
            ["msg.not_enough"] = "Need {0} (have {1})",
            ["gimmick.ciws.ready"] = "CIWS {0}",
            ["gimmick.ciws.starting"] = "CIWS starting",
            ["gimmick.ciws.active"] = "CIWS firing {0}",
            ["gimmick.ciws.cooldown"] = "CIWS cooling {0}",
            ["gimmick.ciws.not_combat"] = "CIWS: only in combat",
            ["gimmick.ciws.busy"] = "CIWS busy",
            ["gimmick.lift.forecast"] = "Lift: reinforcements next wave",
            ["gimmick.lift.pointer"] = "Lift this way",
            ["gimmick.bridge.last"] = "Last road over the crevasse",
            ["gimmick.bridge.fell"] = "Bridge down: {0} fell",
            ["gimmick.bridge.down"] = "Bridge back in {0} waves",
            ["gimmick.blizzard.started"] = "Blizzard: range -{0}%",
            ["gimmick.crane.not_combat"] = "Crane: only in combat",
            ["gimmick.crane.out_of_zone"] = "Crane can't reach there",
            ["gimmick.crane.busy"] = "Crane busy",
            ["gimmick.crane.dropped"] = "Crane hit {0}",
        });
    }

    /// <summary>A world label (TextMeshPro) under the gimmick, as its prefab holds one.</summary>
    private static TextMeshPro Label(GameObject owner)
    {
        var go = new GameObject("Label");
        // Passing false keeps the local position at zero, so the label sits on its owner's origin
        // and moves with it.
        go.transform.SetParent(owner.transform, false);
        return go.AddComponent<TextMeshPro>();
    }

    /// <summary>An inactive object at the point (its components are wired before it wakes), under the parent if one is given.</summary>
    private static GameObject Inactive(string name, Vector3 position, GameObject parent = null)
    {
        var go = new GameObject(name);
        // A child is left active itself and only inherits inactivity from its root, so activating
        // the root later wakes the whole tree at once.
        if (parent != null) go.transform.SetParent(parent.transform, false);
        else go.SetActive(false);
        go.transform.position = position;
        return go;
    }

    /// <summary>The messages the gimmicks raise for the player (refusals, results), in order.</summary>
    private static List<string> CatchMessages()
    {
        var messages = new List<string>();
        // The handler stays attached after return; each caller removes it in its finally block, or
        // later tests would keep appending to this list.
        GameEvents.OnPlacementMessage += messages.Add;
        return messages;
    }

    [Fact]
    public void CiwsClickedInCombatIsPaidForShootsAndCoolsDown()
    {
        Engine.Boot();
        AddStrings();
        // Zero attack and move speed keep the target in place and harmless, so only the gimmick
        // changes its HP.
        UnitData sitter = BattleScene.MakeUnit("sitter", hp: 1000f, attack: 0f, moveSpeed: 0f);
        // Every phase is a whole number of seconds: start 1 s, fire 2 s, cool 3 s, at 100 damage a
        // second.
        var data = ScriptableObject.CreateInstance<CarrierGimmickData>().Set("ciwsCost", 300)
            .Set("ciwsStartupSeconds", 1f).Set("ciwsActiveSeconds", 2f).Set("ciwsCooldownSeconds", 3f).Set("ciwsDamagePerSecond", 100f);
        GameObject gun = null;
        BattleScene b = BattleScene.Open(BattleScene.MakeStage("cv", BattleScene.MakeWave(0, BattleScene.Group(sitter, 1))), map: () =>
        {
            gun = BattleScene.Prop("CIWS", new Vector3(10f, 2f, 30f));             // beside where the enemies come out
            gun.AddComponent<CarrierCiws>().Set("data", data).Set("label", Label(gun));
            gun.SetActive(true);
        });
        List<string> messages = CatchMessages();
        try
        {
            // The stage opens in the prepare phase, so the click is refused, the starting 500 is
            // untouched and the label shows the idle cost.
            b.ClickWorld(gun.transform.position);                          // still preparing
            Assert.Equal(500, b.Funds);
            Assert.Equal("CIWS: only in combat", messages.Last());
            Assert.Contains("CIWS 300", Engine.ScreenText());

            // One enemy on the field means the wave is running; up to 300 frames are allowed.
            Assert.True(Engine.FramesUntil(() => UnitRegistry.Enemies.Count == 1, 300));
            Unit enemy = UnitRegistry.Enemies[0];
            // Paying 300 of 500 leaves 200.
            b.ClickWorld(gun.transform.position);
            Assert.Equal(200, b.Funds);
            Assert.Contains("CIWS starting", Engine.ScreenText());
            b.ClickWorld(gun.transform.position);                          // no second start while it runs
            Assert.Equal(200, b.Funds);
            Assert.Equal("CIWS busy", messages.Last());

            // After 60 frames the 1 s startup is over and the label counts the 2 s of firing.
            Engine.Frames(60);
            Assert.Contains("CIWS firing 2", Engine.ScreenText());
            Engine.Frames(130);                                            // two seconds at 100 a second, in quarter-second hits
            // Two seconds at 100 is 200 damage, eight hits of 25; the upper bound 826 allows one
            // hit fewer (1000 − 175 = 825), depending on where the frames fall.
            Assert.InRange(enemy.CurrentHp, 800f, 826f);
            Assert.Contains("CIWS cooling 3", Engine.ScreenText());
            // The gun must deal nothing during its 3 s cooldown; after 180 frames it is idle again
            // and shows its cost.
            float hp = enemy.CurrentHp;
            Engine.Frames(3 * 60);
            Assert.Equal(hp, enemy.CurrentHp);
            Assert.Contains("CIWS 300", Engine.ScreenText());

            b.ClickWorld(gun.transform.position);                          // 200 left: not enough
            Assert.Equal(200, b.Funds);
            Assert.Equal("Need 300 (have 200)", messages.Last());
        }
        finally
        {
            GameEvents.OnPlacementMessage -= messages.Add;
        }
    }

    [Fact]
    public void ReinforcementsComeUpTheElevatorAndDownTheLiftOnlyFromTheirFirstWave()
    {
        Engine.Boot();
        AddStrings();
        UnitData sitter = BattleScene.MakeUnit("sitter", hp: 1000f, attack: 0f, moveSpeed: 0f);
        // A chance of 1 and a delay range of 1..1 make each arrival certain and its timing fixed;
        // the two carriers differ only in their first wave.
        var carrier = ScriptableObject.CreateInstance<CarrierGimmickData>().Set("elevatorFirstWave", 1).Set("elevatorChance", 1f)
            .Set("elevatorDelayRange", new Vector2(1f, 1f)).Set("elevatorWarningSeconds", 1f).Set("elevatorRiseSeconds", 0.5f);
        var lateCarrier = ScriptableObject.CreateInstance<CarrierGimmickData>().Set("elevatorFirstWave", 2).Set("elevatorChance", 1f)
            .Set("elevatorDelayRange", new Vector2(1f, 1f)).Set("elevatorWarningSeconds", 1f);
        var ridge = ScriptableObject.CreateInstance<IceRidgeGimmickData>().Set("liftFirstWave", 1).Set("liftChance", 1f)
            .Set("liftDelayRange", new Vector2(1f, 1f)).Set("liftWarningSeconds", 1f).Set("liftTravelSeconds", 0.5f);
        var warned = new List<string>();
        // Two distinct materials with no shader; lamps are told apart by reference to these
        // instances.
        var lampOn = new Material((Shader)null);
        var lampOff = new Material((Shader)null);
        var lamps = new List<Renderer>();
        var signs = new List<GameObject>();   // each gimmick's warning sign, beside its lamp
        // Each call adds one renderer to lamps, and each gimmick calls it once just before its
        // sign is added, so lamps[i] and signs[i] belong to the same gimmick.
        Renderer Lamp(GameObject owner)
        {
            var lamp = new GameObject("Lamp");
            lamp.transform.SetParent(owner.transform, false);
            lamps.Add(lamp.AddComponent<MeshRenderer>());
            return lamps[^1];
        }
        GameEvents.OnReinforcementWarned += warned.Add;
        try
        {
            BattleScene b = BattleScene.Open(BattleScene.MakeStage("cv", BattleScene.MakeWave(0, BattleScene.Group(sitter, 3))), map: () =>
            {
                // Each carrier gets its own director and one elevator; the late one sits at x 40,
                // outside the position windows checked at the end.
                foreach ((CarrierGimmickData data, float x) in new[] { (carrier, 15f), (lateCarrier, 40f) })
                {
                    GameObject deck = Inactive("Elevators", Vector3.zero);
                    deck.AddComponent<CarrierElevatorDirector>().Set("data", data);
                    GameObject elevator = Inactive("Elevator", new Vector3(x, 0f, 20f), deck);
                    var beacon = new GameObject("Beacon");
                    elevator.AddComponent<CarrierElevator>().Set("data", data).Set("lampOn", lampOn).Set("lampOff", lampOff)
                        .Set("warningLamps", new[] { Lamp(elevator) }).Set("warningBeacons", new[] { beacon });
                    signs.Add(beacon);
                    deck.SetActive(true);
                }
                GameObject wall = Inactive("Lifts", Vector3.zero);
                wall.AddComponent<IceRidgeLiftDirector>().Set("data", ridge);
                GameObject lift = Inactive("Lift", new Vector3(-15f, 0f, 20f), wall);
                TextMeshPro label = Label(lift);
                lift.AddComponent<IceRidgeLift>().Set("data", ridge).Set("label", label).Set("lampOn", lampOn).Set("lampOff", lampOff)
                    .Set("warningLamps", new[] { Lamp(lift) });
                signs.Add(label.gameObject);
                wall.SetActive(true);
            });
            Assert.Equal(WavePhase.Prepare, GameEvents.CurrentPhase);
            Assert.Contains("Lift: reinforcements next wave", Engine.ScreenText());   // forecast while preparing
            Assert.DoesNotContain("Lift this way", Engine.ScreenText());            // the lift in view: no arrow
            // Facing along +x puts the lift at x −15 out of view; one frame lets the pointer
            // update, and the rotation is restored for the rest of the test.
            Quaternion view = b.Camera.transform.rotation;
            b.Camera.transform.rotation = Quaternion.LookRotation(Vector3.right);
            Engine.Frame();
            Assert.Contains("Lift this way", Engine.ScreenText());                  // out of view: the arrow and its label at the edge
            b.Camera.transform.rotation = view;

            // Three wave enemies plus two from the first carrier's elevator and two from the lift;
            // 600 frames cover the 1 s delay, the 1 s warning and the short rise or travel.
            Assert.True(Engine.FramesUntil(() => UnitRegistry.Enemies.Count == 3 + 2 + 2, 600));
            // Two more seconds pass, so a late arrival from the second carrier would show in the
            // count.
            Engine.Frames(120);
            Assert.Equal(7, UnitRegistry.Enemies.Count);                   // none from the elevator whose first wave is 2

            // Once a warning ends, its lamp stays off while the platform and the cage go back.
            bool litWithoutWarning = false;
            Assert.True(Engine.FramesUntil(() =>
            {
                // Sampled every frame: a lamp showing lampOn while its own sign is hidden counts
                // as lit without warning, and once set the flag stays set.
                litWithoutWarning |= Enumerable.Range(0, lamps.Count).Any(i => lamps[i].sharedMaterial == lampOn && !signs[i].activeSelf);
                // The wait ends when every elevator and lift reports idle, within 900 frames.
                return UnityEngine.Object.FindObjectsByType<CarrierElevator>(FindObjectsSortMode.None).All(e => !e.IsBusy)
                    && UnityEngine.Object.FindObjectsByType<IceRidgeLift>(FindObjectsSortMode.None).All(l => !l.IsBusy);
            }, 900));
            Assert.False(litWithoutWarning);
        }
        finally
        {
            GameEvents.OnReinforcementWarned -= warned.Add;
        }
        // 3 wave enemies × 0.1 rounds to 0, raised to the minimum of 2, from each of the two first-wave gimmicks.
        float[] xs = UnitRegistry.Enemies.Select(u => u.transform.position.x).ToArray();
        // Wave enemies appear at x 0; the windows are ±4 around the elevator at x 15 and ±2 around
        // the lift at x −15.
        Assert.Equal(3, xs.Count(x => x == 0f));
        Assert.Equal(2, xs.Count(x => x >= 11f && x <= 19f));
        Assert.Equal(2, xs.Count(x => x >= -17f && x <= -13f));
        // Sorted because the two warnings may arrive in either order; exactly two keys means the
        // late carrier never warned.
        Assert.Equal(new[] { "fx.reinforcement.elevator", "fx.reinforcement.lift" }, warned.OrderBy(k => k));
    }

    [Fact]
    public void SeracAndBridgeBlastsHitTheRoadBelowCutItAndBossesStandThem()
    {
        Engine.Boot();
        AddStrings();
        // 200 HP outlasts the serac's 150 damage, so the sitters survive it and then die only in
        // the bridge fall.
        UnitData sitter = BattleScene.MakeUnit("sitter", hp: 200f, attack: 0f, moveSpeed: 0f);
        BossData boss = BattleScene.MakeBoss("boss", hp: 1000f);
        // Zero serac cooldown and a quick regrowth let the serac be used again in the boss wave;
        // one repair wave brings bridge A back by the next preparation.
        var data = ScriptableObject.CreateInstance<IceRidgeGimmickData>()
            .Set("bridgeBlastWarningSeconds", 1f).Set("bridgeFallSeconds", 0.3f).Set("bridgeRepairWaves", 1).Set("bridgeRepairSeconds", 0.3f)
            .Set("seracWarningSeconds", 1f).Set("seracFallSeconds", 1f).Set("seracCooldownSeconds", 0f).Set("seracRegrowSeconds", 0.1f);
        StageData stage = BattleScene.MakeStage("ice",
            BattleScene.MakeWave(500, BattleScene.Group(sitter, 3)),
            BattleScene.MakeWave(0).Set("boss", boss));
        GameObject serac = null, chargeA = null, chargeB = null, bridge = null;
        RoadNetwork roads = null;
        BattleScene b = BattleScene.Open(stage, map: () =>
        {
            // The lane crosses a crevasse on two iron bridges: A (where the enemies come out) and B.
            roads = new GameObject("Roads").AddComponent<RoadNetwork>();
            // Four nodes on x 0 from z 40 down to z 10, chained by three links; bridge A's ends at
            // z 35 and 25 lie over the link from z 34 to z 26.
            roads.SetData(new[] { new Vector3(0f, 0f, 40f), new Vector3(0f, 0f, 34f), new Vector3(0f, 0f, 26f), new Vector3(0f, 0f, 10f) },
                new[] { new Vector2Int(0, 1), new Vector2Int(1, 2), new Vector2Int(2, 3) }, new int[3], new DefenseBase[0], new int[0], -1);
            // Named as charge A's bridgeName and placed at the spawn point, where the sitters
            // appear.
            bridge = new GameObject("Bridge_A");
            bridge.transform.position = BattleScene.SpawnPoint;
            chargeA = BattleScene.Prop("ChargeA", new Vector3(8f, 1f, 30f));
            chargeB = BattleScene.Prop("ChargeB", new Vector3(-8f, 1f, 30f));
            GameObject director = Inactive("Bridges", Vector3.zero);
            director.AddComponent<IceRidgeBridgeDirector>().Set("data", data)
                .Set("charges", new[] { chargeA.AddComponent<IceRidgeBridgeCharge>(), chargeB.AddComponent<IceRidgeBridgeCharge>() });
            // Bridge B lies at x 20, outside the deck box used below.
            foreach ((GameObject charge, float x, string name) in new[] { (chargeA, 0f, "Bridge_A"), (chargeB, 20f, "Bridge_B") })
            {
                charge.GetComponent<IceRidgeBridgeCharge>().Set("data", data).Set("director", director.GetComponent<IceRidgeBridgeDirector>())
                    .Set("bridgeName", name).Set("northEnd", new Vector3(x, 0f, 35f)).Set("southEnd", new Vector3(x, 0f, 25f)).Set("label", Label(charge));
                charge.SetActive(true);
            }
            director.SetActive(true);
            serac = BattleScene.Prop("Serac", new Vector3(0f, 4f, 42f));
            serac.AddComponent<IceRidgeSeracCollapse>().Set("data", data)
                .Set("zoneStart", new Vector3(-10f, 0f, 30f)).Set("zoneEnd", new Vector3(10f, 0f, 30f));
            serac.SetActive(true);
        });
        // The box spans x −1..1 and z 24..36, so it covers only bridge A's stretch of road.
        var deck = new Bounds(new Vector3(0f, 0f, 30f), new Vector3(2f, 6f, 12f));
        List<string> messages = CatchMessages();
        try
        {
            Assert.True(Engine.FramesUntil(() => UnitRegistry.Enemies.Count == 3, 300));
            List<Unit> enemies = UnitRegistry.Enemies.ToList();

            // The serac falls on the road: 150 to each enemy on it, and they are held.
            b.ClickWorld(serac.transform.position);
            // The starting 500 less the serac's 200.
            Assert.Equal(300, b.Funds);
            // One second of warning and one of falling.
            Engine.Frames(60 + 30);
            // 200 − 150 leaves 50.
            Assert.All(enemies, e => { Assert.Equal(50f, e.CurrentHp); Assert.True(e.IsStunned); });

            // Bridge A: paid and armed; then B would cut the last road over the crevasse.
            b.ClickWorld(chargeA.transform.position);
            // 300 less the 250 charge leaves 50.
            Assert.Equal(50, b.Funds);
            b.ClickWorld(chargeB.transform.position);
            // With A being cut, B is the only road left, so the second charge is refused and
            // nothing is paid.
            Assert.Equal("Last road over the crevasse", messages.Last());
            Assert.Equal(50, b.Funds);
            // The 1 s warning and 0.3 s fall, with a few frames to spare.
            Engine.Frames(60 + 20);
            Assert.All(enemies, e => Assert.True(e.IsDead));               // they fell with it
            Assert.Contains("Bridge down: 3 fell", messages);
            Assert.False(bridge.activeSelf);
            Assert.Equal(1, roads.CountBlockedLinksInBounds(deck));
            Assert.Contains("Bridge back in 1 waves", Engine.ScreenText());

            // The next wave's preparation rebuilds it; that wave's boss is only held back.
            Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Prepare, 300));
            Assert.Equal(0, roads.CountBlockedLinksInBounds(deck));
            Assert.True(Engine.FramesUntil(() => UnitRegistry.Enemies.Count == 1, 300));
            Unit bigOne = UnitRegistry.Enemies[0];
            // 50 left, plus 10 for each of the three sitters that fell, plus the 500 passed to the
            // first MakeWave.
            Assert.Equal(50 + 3 * 10 + 500, b.Funds);
            b.ClickWorld(serac.transform.position);
            Assert.True(Engine.FramesUntil(() => bigOne.CurrentHp < 1000f, 300));   // (time runs slow as the boss comes)
            // 1000 − 75: the boss takes half of the serac's 150.
            Assert.Equal(925f, bigOne.CurrentHp);                          // half the damage, slowed but not held
            Assert.False(bigOne.IsStunned);
            // Bridge A is whole again, so charge A can be used once more.
            b.ClickWorld(chargeA.transform.position);
            Assert.True(Engine.FramesUntil(() => bigOne.CurrentHp < 925f, 300));
            Assert.False(bigOne.IsDead);
            // The blast costs the boss 300 and stuns it, where the sitters fell outright.
            Assert.Equal(625f, bigOne.CurrentHp);
            Assert.True(bigOne.IsStunned);
            // 580 less 200 for the serac and 250 for the charge.
            Assert.Equal(580 - 200 - 250, b.Funds);
            Assert.Equal(1, roads.CountBlockedLinksInBounds(deck));
        }
        finally
        {
            GameEvents.OnPlacementMessage -= messages.Add;
        }
    }

    [Fact]
    public void BlizzardShortensAllyRangeUnlessThePaidRadarRunsAndDaybreakFollowsTheWaves()
    {
        Engine.Boot();
        AddStrings();
        UnitData walker = BattleScene.MakeUnit("walker", hp: 30f, attack: 0f, moveSpeed: 2f);
        // Range 8 makes the 25% blizzard cut land on exactly 6.
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 10f, range: 8f);
        var data = ScriptableObject.CreateInstance<IceRidgeGimmickData>()
            .Set("blizzardFirstWave", 1).Set("blizzardChance", 1f).Set("blizzardDelayRange", new Vector2(1f, 1f))
            .Set("blizzardWarningSeconds", 1f).Set("blizzardDurationSeconds", 4f).Set("blizzardFadeSeconds", 0.5f)
            .Set("radarActiveSeconds", 1.5f);
        // Each entry is the last wave of a look, so wave 1 shows the first look and wave 2 the
        // second, blended over one second.
        var day = ScriptableObject.CreateInstance<IceRidgeDayCycleData>()
            .Set("phaseLastWave", new[] { 1, 2, 3 }).Set("blendWaves", 1f).Set("phaseSeconds", 1f);
        GameObject radar = null;
        Light sun = null;
        IceRidgeDayCycle cycle = null;
        BattleScene b = BattleScene.Open(BattleScene.MakeStage("ice",
                BattleScene.MakeWave(0, BattleScene.Group(walker, 1)), BattleScene.MakeWave(0, BattleScene.Group(walker, 1))),
            placeable: new[] { rifle }, map: () =>
            {
                radar = BattleScene.Prop("Radar", new Vector3(-10f, 3f, 10f));
                radar.AddComponent<IceRidgeRadar>().Set("data", data);
                radar.SetActive(true);
                new GameObject("Weather").AddComponent<IceRidgeBlizzard>().Set("data", data).Set("radar", radar.GetComponent<IceRidgeRadar>());
                sun = new GameObject("Sun").AddComponent<Light>();
                GameObject sky = Inactive("DayCycle", Vector3.zero);
                cycle = sky.AddComponent<IceRidgeDayCycle>().Set("data", day).Set("sun", sun);
                sky.SetActive(true);
            });
        var messages = CatchMessages();
        try
        {
            // Places the rifle into base slot 1 and reads back the unit standing there.
            b.PlaceByCard(rifle, 1);
            Unit ally = b.Base.GetSlotUnit(1);
            Assert.Equal("朝", cycle.LookName);                                            // morning on wave 1
            Assert.Equal(2.1f, sun.intensity, 3);
            // 600 frames cover the 1 s delay and 1 s warning; 8 × 0.75 = 6.
            Assert.True(Engine.FramesUntil(() => ally.AttackRange < 8f, 600));
            Assert.Equal(6f, ally.AttackRange, 3);
            Assert.Equal("Blizzard: range -25%", messages.Last());

            b.ClickWorld(radar.transform.position);                                         // the radar clears the air and marks the enemy
            // 500 less this test's two spends, 100 and 120.
            Assert.Equal(500 - 100 - 120, b.Funds);
            Assert.Equal(8f, ally.AttackRange, 3);
            Assert.True(UnitRegistry.Enemies[0].IsMarked);
            // The radar runs 1.5 s; one more frame lets the blizzard cut return, to 6 again.
            Assert.True(Engine.FramesUntil(() => !radar.GetComponent<IceRidgeRadar>().IsActive, 300));
            Engine.Frame();
            Assert.Equal(6f, ally.AttackRange, 3);
            // 4 s of blizzard and 0.5 s of fade bring the range back to exactly 8.
            Assert.True(Engine.FramesUntil(() => ally.AttackRange == 8f, 300));          // the blizzard blows over

            // The walker reaches the rifle and falls; wave 2's preparation brings the day.
            Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Prepare, 1200));
            // 70 frames cover the one-second blend into the next look.
            Engine.Frames(70);
            Assert.Equal(1.8f, sun.intensity, 3);
            Assert.Equal("昼", cycle.LookName);
        }
        finally
        {
            GameEvents.OnPlacementMessage -= messages.Add;
        }
    }

    [Fact]
    public void RampageFreesAWeakBossAndTheCraneDropsWhereAimedInsideItsReach()
    {
        Engine.Boot();
        AddStrings();
        UnitData sitter = BattleScene.MakeUnit("sitter", hp: 1000f, attack: 0f, moveSpeed: 0f);
        BossData boss = BattleScene.MakeBoss("specimen", hp: 1000f);
        // Wave 1 is the only rampage wave; the crane reaches x −5..5 and z 10..40, moves at 100 so
        // travel takes few frames, and has a 5 s cooldown.
        var data = ScriptableObject.CreateInstance<LabGimmickData>()
            .Set("rampageWaves", new[] { 1 }).Set("rampageDelayRange", new Vector2(1f, 1f)).Set("rampageWarningSeconds", 1f)
            .Set("craneZoneX", new Vector2(-5f, 5f)).Set("craneZoneZ", new Vector2(10f, 40f)).Set("craneMoveSpeed", 100f)
            .Set("craneWarningSeconds", 0.5f).Set("craneCooldown", 5f);
        GameObject console = null;
        BattleScene b = BattleScene.Open(BattleScene.MakeStage("lab", BattleScene.MakeWave(0, BattleScene.Group(sitter, 1))), map: () =>
        {
            // A capsule 2.5 m short of where the enemies come out, facing them.
            GameObject lab = Inactive("Lab", Vector3.zero);
            LabRampage rampage = lab.AddComponent<LabRampage>().Set("data", data);
            // The capsule type is read from the field's array element type, built with its
            // non-public constructor, filled by name and stored in an array of that exact type, so
            // the field accepts it.
            Type capsuleType = rampage.Get("capsules").GetType().GetElementType();
            Array capsules = Array.CreateInstance(capsuleType, 1);
            capsules.SetValue(Activator.CreateInstance(capsuleType, true)
                .Set("boss", boss).Set("point", Inactive("Capsule", new Vector3(0f, 0f, 27.5f), lab).transform), 0);
            rampage.Set("capsules", capsules);
            lab.AddComponent<LabGimmickDirector>().Set("data", data).Set("rampage", rampage);

            // The crane: bridge on rails, trolley on the bridge, capsule hanging from it; its console beside.
            console = BattleScene.Prop("Console", new Vector3(-12f, 2f, 5f));
            // Bridge, Trolley, Hook and Load nest under the lab, so activating the lab wakes the
            // whole crane together.
            GameObject crane = Inactive("Crane", Vector3.zero, lab);
            GameObject bridge = Inactive("Bridge", new Vector3(0f, 8f, 0f), crane);
            GameObject trolley = Inactive("Trolley", new Vector3(0f, 8f, 0f), bridge);
            GameObject load = Inactive("Load", new Vector3(0f, 7f, 0f), Inactive("Hook", new Vector3(0f, 7.5f, 0f), trolley));
            crane.AddComponent<LabCrane>().Set("data", data).Set("park", new Vector2(0f, 40f)).Set("bridge", bridge.transform)
                .Set("trolley", trolley.transform).Set("load", load.transform).Set("consoleCollider", console.GetComponent<Collider>());
            console.SetActive(true);
            lab.SetActive(true);
        });
        var messages = CatchMessages();
        try
        {
            // In the prepare phase the console refuses and nothing is spent.
            b.ClickWorld(console.transform.position);
            Assert.Equal("Crane: only in combat", messages.Last());

            // Wave 1 is a rampage wave: the capsule breaks and its boss steps out at 60% of its HP.
            Assert.True(Engine.FramesUntil(() => UnitRegistry.Enemies.Count == 2, 600));
            Unit enemy = UnitRegistry.Enemies.Single(u => u.Form == UnitForm.NormalEnemy);
            Unit specimen = UnitRegistry.Enemies.Single(u => u.Form == UnitForm.Boss);
            // 60% of 1000.
            Assert.Equal(600f, specimen.MaxHp);
            // The boss ends at z 30, 2.5 m past its capsule at 27.5.
            Assert.Equal(new Vector3(0f, 0f, 30f), specimen.transform.position);

            // The first click selects the crane, the next one gives its target.
            b.ClickWorld(console.transform.position);                      // take aim
            // z −20 lies outside 10..40, so the drop is refused and the 500 stays.
            b.ClickWorld(new Vector3(0f, 0f, -20f));                       // behind the line: out of its reach
            Assert.Equal("Crane can't reach there", messages.Last());
            Assert.Equal(500, b.Funds);
            b.ClickWorld(enemy.transform.position);
            // The drop costs 150.
            Assert.Equal(350, b.Funds);
            Assert.True(Engine.FramesUntil(() => enemy.CurrentHp < 1000f, 600));
            // 300 to the normal enemy and half of that to the boss beside it, so the message
            // counts two hits.
            Assert.Equal(700f, enemy.CurrentHp);
            Assert.Equal(600f - 150f, specimen.CurrentHp);                // half on a boss
            Assert.Equal("Crane hit 2", messages.Last());

            // The 5 s cooldown is still running, so the console refuses and funds stay at 350.
            b.ClickWorld(console.transform.position);                      // on its way back and cooling down
            Assert.Equal("Crane busy", messages.Last());
            Assert.Equal(350, b.Funds);
        }
        finally
        {
            GameEvents.OnPlacementMessage -= messages.Add;
        }
    }
}
