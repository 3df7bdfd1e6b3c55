using System.Collections.Generic;
using UnityEngine;
using UnityStandIn;
using Xunit;

public class HomeTests
{
    // ---- job 5: home navigation ----

    [Fact]
    public void NavigatorOpensTheRequestedScreenWithItsTitle()
    {
        Engine.Boot();
        Engine.AddStrings("UI", "ja", new Dictionary<string, string>
        {
            ["title.RaidPrep"] = "RAID PREP", ["title.Lab"] = "LAB", ["title.Squad"] = "SQUAD",
        });
        var changes = new List<HomeScreenId>();
        GameEvents.OnHomeScreenChanged += changes.Add;
        try
        {
            HomeEntry.Request(HomeScreenId.RaidPrep);          // the raid result asks for the prep screen
            HomeScene home = HomeScene.Open();
            Assert.True(home.IsShown(HomeScreenId.RaidPrep));
            Assert.False(home.IsShown(HomeScreenId.Hub));
            Assert.Equal("RAID PREP", home.Title.text);
            Assert.True(home.TopBar.activeSelf);                 // shared by every row

            foreach (HomeScreenId screen in new[] { HomeScreenId.Lab, HomeScreenId.Squad, HomeScreenId.Squad })
            {
                Assert.True(GameEvents.RaiseHomeScreenRequested(screen));
            }
            Assert.Equal(new[] { HomeScreenId.RaidPrep, HomeScreenId.Lab, HomeScreenId.Squad }, changes);
            foreach (var panel in home.Panels)
            {
                Assert.Equal(panel.Key == HomeScreenId.Squad, panel.Value.activeSelf);
            }
            Assert.Equal("SQUAD", home.Title.text);
            Assert.Contains("SQUAD", Engine.ScreenText());

            // The request was taken: the next home load opens the hub.
            HomeScene again = HomeScene.Open();
            Assert.True(again.IsShown(HomeScreenId.Hub));
            Assert.Equal("title.Hub", again.Title.text);
        }
        finally
        {
            GameEvents.OnHomeScreenChanged -= changes.Add;
        }
    }

    // ---- job 6: hub life ----

    private sealed class Hub
    {
        public UnitData Unit;
        public AffectionConfig Affection;
        public HomeLifeData Life;
        public MetaUpgradeData Upgrades;
    }

    private static HomeChatterTalk Talk(string id, HomeChatterKind kind, UnitData first, params string[] keys)
    {
        var lines = new HomeChatterLine[keys.Length];
        for (int i = 0; i < keys.Length; i++) lines[i] = new HomeChatterLine().Set("textKey", keys[i]);
        return new HomeChatterTalk().Set("id", id).Set("kind", kind).Set("first", first).Set("lines", lines);
    }

    /// <summary>One owned unit at the given affection, the hub's data assets in Resources, points for one upgrade.</summary>
    private static Hub MakeHub(int affection, params HomeChatterTalk[] extraTalks)
    {
        var unit = ScriptableObject.CreateInstance<UnitData>().Set("id", "mika").Set("nameKey", "unit.mika")
            .Set("prefab", MakeModel("mika"));
        unit.name = "mika";
        var force = ScriptableObject.CreateInstance<ForceConfig>()
            .Set("units", new[] { new ForceConfig.UnitEntry().Set("unit", unit) });
        var balance = ScriptableObject.CreateInstance<GameBalanceConfig>();
        var upgrades = ScriptableObject.CreateInstance<MetaUpgradeData>()
            .Set("balanceConfig", balance).Set("costTable", new[] { 10 });
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        var catalog = ScriptableObject.CreateInstance<StoryCatalog>().Set("affectionConfig", config);
        var life = ScriptableObject.CreateInstance<HomeLifeData>()
            .Set("storyCatalog", catalog).Set("forceConfig", force).Set("upgradeData", upgrades)
            .Set("requestDelayMin", 1f).Set("requestDelayMax", 1f).Set("castChance", 1f)
            .Set("places", new[] { new HomeLifePlace { spots = new[] { new HomeLifeSpot { position = new Vector3(0.4f, 0f, 2f), yaw = 180f } } } });
        var talks = new List<HomeChatterTalk>
        {
            Talk("r1", HomeChatterKind.Request, unit, "talk.request"),
            Talk("t1", HomeChatterKind.Thanks, unit, "talk.thanks"),
        };
        talks.AddRange(extraTalks);
        var chatter = ScriptableObject.CreateInstance<HomeChatterData>().Set("talks", talks)
            .Set("firstDelayMin", 1f).Set("firstDelayMax", 1f);
        Engine.AddResource(HomeLifeData.ResourceName, life);
        Engine.AddResource(HomeChatterData.ResourceName, chatter);
        Engine.AddStrings("UI", "ja", new Dictionary<string, string>
        {
            ["unit.mika"] = "Mika", ["upgrade.attack"] = "attack",
            ["home_request.go"] = "TO UPGRADES", ["home_request.later"] = "LATER",
        });
        Engine.AddStrings("Story", "ja", new Dictionary<string, string>
        {
            ["talk.request"] = "Commander, could you raise my {強化}?",
            ["talk.thanks"] = "Thank you, Commander!",
        });
        SaveManager.Data.TutorialState = TutorialState.Skipped;     // the training offer was declined
        SaveManager.AddMetaPoints(10);
        UnitUpgradeEntry levels = SaveManager.Data.GetOrCreateUpgrade(unit.Id);
        levels.AttackSpeedLevel = 1;                                 // attack is the lowest, so it is the one asked for
        levels.RangeLevel = 1;
        AffectionService.Add(config, unit.Id, affection);
        return new Hub { Unit = unit, Affection = config, Life = life, Upgrades = upgrades };
    }

    /// <summary>A unit prefab as the importer leaves it: Unit on the root, the humanoid model under ModelRoot with its Head bone.</summary>
    private static Unit MakeModel(string id)
    {
        var holder = new GameObject("Prefabs_" + id);
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var root = new GameObject(id);
        root.transform.SetParent(holder.transform, false);
        var model = new GameObject("ModelRoot");
        model.transform.SetParent(root.transform, false);
        model.AddComponent<Animator>().avatar = Engine.CreateAvatar(id + "Avatar");
        var head = new GameObject("Head");
        head.transform.SetParent(model.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        return root.AddComponent<Unit>();
    }

    [Fact]
    public void UnitStandingInTheHubChatsAsTimePassesAndAnswersAClick()
    {
        Engine.Boot();
        Hub hub = MakeHub(10, Talk("a1", HomeChatterKind.Chatter, null, "talk.chat"), Talk("c1", HomeChatterKind.Click, null, "talk.click"));
        Engine.AddStrings("Story", "ja", new Dictionary<string, string> { ["talk.chat"] = "Quiet day.", ["talk.click"] = "Yes, Commander?" });
        HomeScene home = HomeScene.Open();
        Assert.Equal(new[] { hub.Unit }, home.Stage.Cast.Members);
        Assert.DoesNotContain("Quiet day.", Engine.ScreenText());
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Quiet day."), 200));

        Camera camera = home.Stage.StageCamera;
        Assert.True(home.Stage.Cast.TryGetHeadPosition(0, out Vector3 head));
        Vector3 onScreen = camera.WorldToViewportPoint(head + Vector3.down * 0.5f);
        Assert.True(Engine.Click(home.Panels[HomeScreenId.Hub], new Vector2(onScreen.x * Screen.width, onScreen.y * Screen.height)));
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Yes, Commander?"), 200));
    }

    [Fact]
    public void RaidReturnRequestLeadsToTheUpgradeScreenAndAnsweringItRaisesAffection()
    {
        Engine.Boot();
        Hub hub = MakeHub(10);
        HomeRequestDirector.MarkRaidReturn();                       // the raid result sends the player home
        HomeScene home = HomeScene.Open(hub.Unit, hub.Upgrades);
        Assert.True(home.IsShown(HomeScreenId.Hub));

        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Commander, could you raise my attack?"), 300));
        Assert.True(Engine.ClickButton("TO UPGRADES"));
        Engine.Frame();
        Assert.True(home.IsShown(HomeScreenId.UnitUpgrade));
        Assert.False(home.IsShown(HomeScreenId.Hub));

        Assert.True(Engine.Click(home.UpgradeAttackButton.gameObject));
        Assert.Equal(1, MetaUpgradeService.GetLevel("mika", UpgradeType.Attack));
        Assert.Equal(10 + 3, AffectionService.Get("mika"));        // 2 scaled by the config's 1.5
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Thank you, Commander!"), 120));
    }

    private static void RequestAfterRaid(string answer)
    {
        HomeRequestDirector.MarkRaidReturn();
        HomeScene.Open();
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("could you raise my"), 300));
        Assert.True(Engine.ClickButton(answer));
        Engine.Frame();
    }

    [Fact]
    public void PuttingOffRequestsCountsNeglectOnceCloseAndThenSheComesUpClose()
    {
        Engine.Boot();
        Hub hub = MakeHub(10, Talk("m1", HomeChatterKind.CloseUp, null, "talk.closeup"));
        Engine.AddStrings("Story", "ja", new Dictionary<string, string> { ["talk.closeup"] = "Why do you keep me waiting?" });
        Engine.AddStrings("UI", "ja", new Dictionary<string, string> { ["closeup.upgrade"] = "UPGRADE", ["closeup.later"] = "...LATER" });

        RequestAfterRaid("LATER");                                   // a Normal-stage unit: not counted
        Assert.Equal(0, RequestNeglectService.GetCount("mika"));

        AffectionService.Add(hub.Affection, "mika", 50);             // now Close
        RequestAfterRaid("LATER");
        Assert.Equal(1, RequestNeglectService.GetCount("mika"));
        RequestAfterRaid("TO UPGRADES");
        Assert.True(GameEvents.RaiseHomeBackRequested());             // left the upgrade screen without upgrading
        Assert.Equal(2, RequestNeglectService.GetCount("mika"));

        HomeRequestDirector.MarkRaidReturn();                          // the third time she comes to the camera
        HomeScene home = HomeScene.Open(hub.Unit, hub.Upgrades);
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Why do you keep me waiting?"), 600));
        Engine.TapKey(UnityEngine.InputSystem.Key.Space);
        Assert.True(Engine.FramesUntil(() => Engine.ClickButton("UPGRADE"), 300));
        Assert.True(Engine.FramesUntil(() => home.IsShown(HomeScreenId.UnitUpgrade), 300));

        string saves = Engine.DataPath;
        Engine.Boot(saves);                                            // the counts outlive a restart
        Assert.Equal(2, RequestNeglectService.GetCount("mika"));
        Assert.True(SaveManager.Data.FindRequestNeglect("mika").CloseUpShown);
    }
}
