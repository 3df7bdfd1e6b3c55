using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

/// <summary>Rules the jobs rest on: placement pricing (job 10), raid event picking (job 13), home back routing (job 5).</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a unit asset with an id, a placement cost and a prefab, which is a Unit component on
    /// its own new GameObject.
    /// </summary>
    private static UnitData MakeUnit(string id, int cost)
    {
        var prefab = new GameObject(id + "_prefab").AddComponent<Unit>();
        return ScriptableObject.CreateInstance<UnitData>().Set("id", id).Set("placementCost", cost).Set("prefab", prefab);
    }

    [Fact]
    public void PlacementCostGrowsWithEachSameUnitOnTheField()
    {
        Engine.Boot();
        UnitData ar = MakeUnit("ar", 100), smg = MakeUnit("smg", 80);
        // Clears the balance config through its event, so GetCost has no step rate to apply and
        // returns the asset's cost as it stands.
        GameEvents.RaiseBalanceConfigChanged(null);
        Assert.Equal(100, PlacementPricing.GetCost(ar));                  // no config: the data cost

        // The bootstrap stays inactive while its config is set, so the component already holds the
        // 0.25 step rate when activation wakes it.
        var boot = new GameObject("Bootstrap");
        boot.SetActive(false);
        boot.AddComponent<GameBootstrap>().Set("config",
            ScriptableObject.CreateInstance<GameBalanceConfig>().Set("placementCostStepRate", 0.25f));
        boot.SetActive(true);
        // The base is built the same way, inactive until its three slot anchors are assigned,
        // which gives slots 0, 1 and 2.
        var baseObject = new GameObject("Base");
        baseObject.SetActive(false);
        var anchors = Enumerable.Range(0, 3).Select(i => new GameObject("Slot" + i).transform).ToArray();
        DefenseBase defenseBase = baseObject.AddComponent<DefenseBase>().Set("slotAnchors", anchors);
        baseObject.SetActive(true);
        // A step rate alone changes nothing: with no AR on the field the price is still 100.
        Assert.Equal(100, PlacementPricing.GetCost(ar));

        Unit first = defenseBase.PlaceUnitAt(ar, 0);
        defenseBase.PlaceUnitAt(ar, 1);
        defenseBase.PlaceUnitAt(smg, 2);
        // Worked number: one SMG on the field gives 80 × (1 + 0.25 × 1) = 100.
        Assert.Equal(100, PlacementPricing.GetCost(smg));                 // +25% for its own, the ARs don't count
        // Removing slot 2 takes the SMG off the field, so its price falls back to the asset's 80.
        Assert.True(defenseBase.TryRemoveUnitAt(2, out _));
        Assert.Equal(80, PlacementPricing.GetCost(smg));

        first.Kill();
        defenseBase.TakeDamage(1000);                                      // the base is taken: both ARs are down
        Assert.Equal(2, defenseBase.DefectFallenUnits());
        // Both defected ARs still count: 100 × (1 + 0.25 × 2) = 150.
        Assert.Equal(150, PlacementPricing.GetCost(ar));                  // defected ARs count on the enemy side
        UnitRegistry.Enemies[0].Kill();
        // With one of them killed only one copy is left: 100 × 1.25 = 125.
        Assert.Equal(125, PlacementPricing.GetCost(ar));
    }

    /// <summary>
    /// Builds a raid event from its type, first wave, interval and roll chance, plus the forced
    /// flag.
    /// </summary>
    private static RunEventData MakeEvent(RunEventType type, int firstWave, int interval, float chance, bool forced = false)
    {
        return ScriptableObject.CreateInstance<RunEventData>().Set("type", type).Set("firstWave", firstWave)
            .Set("interval", interval).Set("chance", chance).Set("forced", forced);
    }

    [Fact]
    public void RaidEventsFollowSeedIntervalAndForcedRule()
    {
        Engine.Boot();
        RunEventData optional = MakeEvent(RunEventType.Horde, 1, 1, 0.5f);
        RunEventData forced = MakeEvent(RunEventType.Horde, 4, 5, 0f, true);   // occasions: waves 5 and 10
        RunEventData market = MakeEvent(RunEventType.BlackMarket, 1, 2, 1f);   // every 2nd retreat point
        RunEventData bounty = MakeEvent(RunEventType.Bounty, 5, 1, 1f);
        RunConfig config = ScriptableObject.CreateInstance<RunConfig>().Set("maxWaves", 10)
            .Set("events", new[] { optional, forced, market, bounty });

        var outcomes = new HashSet<RunEventData>();
        // The loop runs 40 seeds over waves 1 to 9, which covers both sides of the 50% roll and
        // wave 5, where the forced event applies.
        for (int seed = 1; seed <= 40; seed++)
        {
            for (int wave = 1; wave <= 9; wave++)
            {
                RunEventData picked = RunEventPicker.PickBetweenWaves(config, seed, wave);
                // The result depends only on config, seed and wave, so the same call made twice
                // returns the same object.
                Assert.Same(picked, RunEventPicker.PickBetweenWaves(config, seed, wave));   // same seed, same event
                if (wave == 5) Assert.Same(forced, picked);                                 // forced wins, chance unseen
                else outcomes.Add(picked);
            }
            // Wave 10 equals maxWaves, and no event is offered between waves there.
            Assert.Null(RunEventPicker.PickBetweenWaves(config, seed, 10));                 // none after the last wave
            Assert.Null(RunEventPicker.PickAtRetreatPoint(config, seed, 5, 0));             // retreat point #1
            Assert.Same(market, RunEventPicker.PickAtRetreatPoint(config, seed, 5, 1));     // retreat point #2
            // PickAfterAdvance checks the bounty's firstWave of 5: wave 4 gets nothing, wave 5
            // gets the bounty, and wave 10, the last, gets nothing.
            Assert.Null(RunEventPicker.PickAfterAdvance(config, seed, 4));                  // before its first wave
            Assert.Same(bounty, RunEventPicker.PickAfterAdvance(config, seed, 5));
            Assert.Null(RunEventPicker.PickAfterAdvance(config, seed, 10));
        }
        // Between waves the market and the bounty never come up, and the forced event only comes
        // at wave 5, so outside that wave the outcomes are the optional event or nothing.
        Assert.Equal(new HashSet<RunEventData> { null, optional }, outcomes);              // the 50% roll goes both ways

        // The bounty target: one ticket per enemy, empty groups never.
        UnitData few = MakeUnit("few", 0), many = MakeUnit("many", 0), none = MakeUnit("none", 0);
        // Four groups: one enemy of few, a group of none with its count set to 0, a group of 5
        // with no unit, and nine of many, which leaves 1 + 9 = 10 tickets.
        WaveData wavePlan = ScriptableObject.CreateInstance<WaveData>().Set("enemyGroups", new[]
        {
            new EnemyGroup(few, 1, 1f), new EnemyGroup(none, 1, 1f).Set("count", 0), new EnemyGroup(null, 5, 1f), new EnemyGroup(many, 9, 1f),
        });
        var picks = Enumerable.Range(1, 200).Select(seed => RunEventPicker.PickBountyEnemy(wavePlan, seed, 3)).ToList();
        Assert.All(picks, p => Assert.True(p == few || p == many));
        // Many holds 9 of the 10 tickets, about 180 picks out of 200 seeds; the range leaves room
        // for how the seeds fall.
        Assert.InRange(picks.Count(p => p == many), 160, 195);
        // A wave asset with no groups yields null rather than throwing.
        Assert.Null(RunEventPicker.PickBountyEnemy(ScriptableObject.CreateInstance<WaveData>(), 1, 3));
    }

    [Fact]
    public void HomeBackFollowsTheTreeAndSquadReturnsToItsOpener()
    {
        Engine.Boot();
        var views = new Dictionary<HomeScreenId, GameObject>();
        TMP_Text title = null;
        // The builder runs when HomeScene loads. It adds one view and one entry per HomeScreenId
        // value, and keeps the navigator inactive until its screens and title label are set.
        Engine.AddScene("HomeScene", () =>
        {
            var root = new GameObject("Home");
            root.SetActive(false);
            title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            var entries = new List<HomeScreenEntry>();
            foreach (HomeScreenId id in System.Enum.GetValues(typeof(HomeScreenId)))
            {
                views[id] = new GameObject(id + "View");
                entries.Add(new HomeScreenEntry().Set("screen", id).Set("titleKey", "title." + id).Set("objects", new[] { views[id] }));
            }
            root.AddComponent<HomeNavigator>().Set("screens", entries.ToArray()).Set("titleLabel", title);
            root.SetActive(true);
        });
        var changes = new List<HomeScreenId>();
        System.Action<HomeScreenId> record = changes.Add;
        GameEvents.OnHomeScreenChanged += record;

        // The request is made before the scene loads, so the navigator opens straight on Squad
        // with the hub as its opener.
        HomeEntry.Request(HomeScreenId.Squad);                   // entered straight into Squad: its opener is the hub
        SceneManager.LoadScene("HomeScene");
        // One frame lets the scene load and the navigator raise its first change, Squad.
        Engine.Frame();
        void Back() => GameEvents.RaiseHomeBackRequested();
        void Open(HomeScreenId screen) => GameEvents.RaiseHomeScreenRequested(screen);
        Back();
        Back();                                                  // the hub has no parent: nothing changes
        Open(HomeScreenId.RaidSelect);
        Open(HomeScreenId.RaidPrep);
        Open(HomeScreenId.Squad);
        Back();
        Back();
        Back();
        Open(HomeScreenId.UnitUpgrade);
        Open(HomeScreenId.Squad);
        // A request for the screen already shown raises no change and keeps UnitUpgrade as Squad's
        // opener.
        Open(HomeScreenId.Squad);                                // already shown: no change, opener kept
        Back();
        Open(HomeScreenId.LabFacility);                          // LabFacility goes back to Lab, not its opener
        Back();
        Back();
        GameEvents.OnHomeScreenChanged -= record;

        HomeScreenId H = HomeScreenId.Hub, RS = HomeScreenId.RaidSelect, RP = HomeScreenId.RaidPrep, SQ = HomeScreenId.Squad,
                     UU = HomeScreenId.UnitUpgrade, LF = HomeScreenId.LabFacility, L = HomeScreenId.Lab;
        // Trace: RaidPrep goes back to RaidSelect and then to the Hub by the tree, while Squad
        // goes back to whoever opened it, first RaidPrep and later UnitUpgrade.
        Assert.Equal(new[] { SQ, H, RS, RP, SQ, RP, RS, H, UU, SQ, UU, LF, L, H }, changes);
        // After the last Back, only the hub's view object is active.
        Assert.Equal(new[] { "HubView" }, views.Values.Where(v => v.activeSelf).Select(v => v.name));
        // The label shows the hub entry's titleKey as set, which was "title.Hub".
        Assert.Equal("title.Hub", title.text);
    }
}
