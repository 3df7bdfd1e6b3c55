/*
 * Tests home navigation and hub life end to end. Each test boots the engine, registers data and
 * strings, and drives HomeScene through frames, clicks and key taps while reading the on-screen
 * text. MakeHub puts one owned unit with its force, affection, upgrade and chatter data into
 * Resources and the save, and Talk builds the chatter lines the hub picks from. Raid results are
 * set through the directors' MarkRaidReturn calls before HomeScene.Open. Several tests open the
 * scene more than once, or reboot on the same data path, to check what carries over between loads.
 */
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
        // Only three titles are registered. Hub is left out, so the later reopen shows the raw key
        // "title.Hub" as its title.
        Engine.AddStrings("UI", "ja", new Dictionary<string, string>
        {
            ["title.RaidPrep"] = "RAID PREP", ["title.Lab"] = "LAB", ["title.Squad"] = "SQUAD",
        });
        var changes = new List<HomeScreenId>();
        // The handler is detached in finally so a failing assert does not leave it on the static
        // event for later tests.
        GameEvents.OnHomeScreenChanged += changes.Add;
        try
        {
            // The request is made before Open, so the first screen of the load is RaidPrep instead
            // of the hub.
            HomeEntry.Request(HomeScreenId.RaidPrep);          // the raid result asks for the prep screen
            HomeScene home = HomeScene.Open();
            Assert.True(home.IsShown(HomeScreenId.RaidPrep));
            Assert.False(home.IsShown(HomeScreenId.Hub));
            Assert.Equal("RAID PREP", home.Title.text);
            Assert.True(home.TopBar.activeSelf);                 // shared by every row

            // Squad is asked for twice, yet the expected list below holds it once: a request for
            // the screen already shown still returns true but raises no change.
            foreach (HomeScreenId screen in new[] { HomeScreenId.Lab, HomeScreenId.Squad, HomeScreenId.Squad })
            {
                Assert.True(GameEvents.RaiseHomeScreenRequested(screen));
            }
            // RaidPrep comes first because opening the scene on the requested screen counts as a
            // change.
            Assert.Equal(new[] { HomeScreenId.RaidPrep, HomeScreenId.Lab, HomeScreenId.Squad }, changes);
            foreach (var panel in home.Panels)
            {
                // Exactly one panel is active, the one requested last; every other panel must be
                // off.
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
        /// <summary>
        /// Keeps the assets MakeHub made so a test can adjust them afterwards, as later tests do
        /// with Life's chances and intervals and Force's units.
        /// </summary>
        public UnitData Unit;
        public ForceConfig Force;
        public AffectionConfig Affection;
        public HomeLifeData Life;
        public MetaUpgradeData Upgrades;
    }

    /// <summary>A talk of one line per key; a key starting with "?" is a reply button.</summary>
    private static HomeChatterTalk Talk(string id, HomeChatterKind kind, UnitData first, params string[] keys)
    {
        var lines = new HomeChatterLine[keys.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            // TrimStart removes every leading '?', so "?talk.promise" looks up "talk.promise" and
            // marks that line as a choice.
            lines[i] = new HomeChatterLine().Set("textKey", keys[i].TrimStart('?')).Set("isChoice", keys[i].StartsWith("?"));
        }
        return new HomeChatterTalk().Set("id", id).Set("kind", kind).Set("first", first).Set("lines", lines);
    }

    /// <summary>One owned unit at the given affection, the hub's data assets in Resources, points for one upgrade.</summary>
    private static Hub MakeHub(int affection, params HomeChatterTalk[] extraTalks)
    {
        UnitData unit = MakeUnit("mika");
        var force = ScriptableObject.CreateInstance<ForceConfig>()
            .Set("units", new[] { new ForceConfig.UnitEntry().Set("unit", unit) });
        var balance = ScriptableObject.CreateInstance<GameBalanceConfig>();
        var upgrades = ScriptableObject.CreateInstance<MetaUpgradeData>()
            .Set("balanceConfig", balance).Set("costTable", new[] { 10 });
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        var catalog = ScriptableObject.CreateInstance<StoryCatalog>().Set("affectionConfig", config);
        // castChance 1f with a single spot goes with the cast check in the standing test, which
        // expects this unit as the hub's only member.
        var life = ScriptableObject.CreateInstance<HomeLifeData>()
            .Set("storyCatalog", catalog).Set("forceConfig", force).Set("upgradeData", upgrades)
            .Set("castChance", 1f)
            .Set("places", new[] { new HomeLifePlace { spots = new[] { new HomeLifeSpot { position = new Vector3(0.4f, 0f, 2f), yaw = 180f } } } });
        var talks = new List<HomeChatterTalk>
        {
            Talk("r1", HomeChatterKind.Request, unit, "talk.request"),
            Talk("t1", HomeChatterKind.Thanks, unit, "talk.thanks"),
        };
        talks.AddRange(extraTalks);
        var chatter = ScriptableObject.CreateInstance<HomeChatterData>().Set("talks", talks)
            .Set("firstDelayMin", 1f).Set("firstDelayMax", 1f);
        // Both assets are registered under their types' ResourceName, the names the home code
        // loads them by.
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
        // The starting affection chooses the unit's stage for each test: the tests treat 10 as
        // Normal and 60 (10 plus 50) as Close.
        AffectionService.Add(config, unit.Id, affection);
        return new Hub { Unit = unit, Force = force, Affection = config, Life = life, Upgrades = upgrades };
    }

    private static UnitData MakeUnit(string id)
    {
        var unit = ScriptableObject.CreateInstance<UnitData>().Set("id", id).Set("nameKey", "unit." + id).Set("prefab", MakeModel(id));
        // The asset name is set to the id as well, so the asset and the unit share one name.
        unit.name = id;
        return unit;
    }

    /// <summary>A unit prefab as the importer leaves it: Unit on the root, the humanoid model under ModelRoot with its Head bone.</summary>
    private static Unit MakeModel(string id)
    {
        // The holder is inactive and kept across scene loads, so the root below behaves like a
        // prefab asset that is never live in a scene.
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
        // The Head bone sits 1.5 up; the standing test clicks half a unit below the head position
        // the stage reports.
        head.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        return root.AddComponent<Unit>();
    }

    [Fact]
    public void RaidReturnRequestLeadsToTheUpgradeScreenAndAnsweringItRaisesAffection()
    {
        Engine.Boot();
        Hub hub = MakeHub(10);
        HomeRequestDirector.MarkRaidReturn();                       // the raid result sends the player home
        HomeScene home = HomeScene.Open(hub.Unit, hub.Upgrades);
        Assert.True(home.IsShown(HomeScreenId.Hub));

        // FramesUntil steps frames until the line appears, giving up after 600.
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Commander, could you raise my attack?"), 600));
        Assert.True(Engine.ClickButton("TO UPGRADES"));
        Engine.Frame();
        Assert.True(home.IsShown(HomeScreenId.UnitUpgrade));
        Assert.False(home.IsShown(HomeScreenId.Hub));

        // The click spends the 10 meta points MakeHub gave on one attack level, and that purchase
        // answers the request.
        Assert.True(Engine.Click(home.UpgradeAttackButton.gameObject));
        Assert.Equal(1, MetaUpgradeService.GetLevel("mika", UpgradeType.Attack));
        Assert.Equal(10 + 3, AffectionService.Get("mika"));        // 2 scaled by the config's 1.5
        // The thanks talk follows the upgrade without another click.
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Thank you, Commander!"), 120));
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
        // The chat is absent right after Open, so it only appears after frames pass, following the
        // fixed first delay.
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Quiet day."), 200));

        Camera camera = home.Stage.StageCamera;
        Assert.True(home.Stage.Cast.TryGetHeadPosition(0, out Vector3 head));
        // The point is half a unit below the head so the click lands on the body. Viewport values
        // run 0 to 1 and are scaled to pixels below; for example x 0.5 on a 1920-wide screen
        // clicks at 960.
        Vector3 onScreen = camera.WorldToViewportPoint(head + Vector3.down * 0.5f);
        Assert.True(Engine.Click(home.Panels[HomeScreenId.Hub], new Vector2(onScreen.x * Screen.width, onScreen.y * Screen.height)));
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Yes, Commander?"), 200));
    }

    /// <summary>
    /// Marks a raid return, reopens the home, waits up to 600 frames for the request and answers it
    /// by its button label. The extra frame lets the answer take effect before the caller checks
    /// counts.
    /// </summary>
    private static void RequestAfterRaid(string answer)
    {
        HomeRequestDirector.MarkRaidReturn();
        HomeScene.Open();
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("could you raise my"), 600));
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
        // The same answer at Close now counts once.
        Assert.Equal(1, RequestNeglectService.GetCount("mika"));
        RequestAfterRaid("TO UPGRADES");
        Assert.True(GameEvents.RaiseHomeBackRequested());             // left the upgrade screen without upgrading
        Assert.Equal(2, RequestNeglectService.GetCount("mika"));

        HomeRequestDirector.MarkRaidReturn();                          // the third time she comes to the camera
        HomeScene home = HomeScene.Open(hub.Unit, hub.Upgrades);
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("Why do you keep me waiting?"), 600));
        Engine.Frames(5);
        Engine.TapKey(UnityEngine.InputSystem.Key.Space);                  // read on
        // The click is retried every frame until the UPGRADE button exists, for up to 300 frames.
        Assert.True(Engine.FramesUntil(() => Engine.ClickButton("UPGRADE"), 300));
        Assert.True(Engine.FramesUntil(() => home.IsShown(HomeScreenId.UnitUpgrade), 300));

        string saves = Engine.DataPath;
        // Booting on the previous data path loads the same save, so anything read afterwards comes
        // from disk.
        Engine.Boot(saves);                                            // the counts outlive a restart
        Assert.Equal(2, RequestNeglectService.GetCount("mika"));
        Assert.True(SaveManager.Data.FindRequestNeglect("mika").CloseUpShown);
    }

    [Fact]
    public void IdleRequestsStopAtTheirCapAndPuttingThemOffIsNoNeglect()
    {
        Engine.Boot();
        Hub hub = MakeHub(60);                                       // Close: a raid-return "later" would count
        // Equal interval bounds fix the gap between idle requests, and idleRequestMax 2 caps them
        // at two per load.
        hub.Life.Set("idleRequestIntervalMin", 10f).Set("idleRequestIntervalMax", 10f).Set("idleRequestMax", 2);
        HomeScene.Open();
        for (int i = 0; i < 2; i++)
        {
            Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("could you raise my"), 1200));
            Assert.True(Engine.ClickButton("LATER"));
            Engine.Frames(30);
        }
        // Putting off idle requests does not count even at Close.
        Assert.Equal(0, RequestNeglectService.GetCount("mika"));
        // With the cap reached, no third request appears within 1500 frames.
        Assert.False(Engine.FramesUntil(() => Engine.ScreenText().Contains("could you raise my"), 1500));
    }

    [Fact]
    public void VictoriousReturnBringsAGreetingCloseUpButNotTheSameUnitTwiceInARow()
    {
        Engine.Boot();
        Hub hub = MakeHub(30, Talk("g1", HomeChatterKind.Greeting, null, "talk.greet"));
        // The test expects this chance to apply at affection 30, and 1f makes the greeting certain
        // when the raid was won.
        hub.Life.Set("greetingChanceTrust", 1f).Set("greetingDelay", 0.5f);
        Engine.AddStrings("Story", "ja", new Dictionary<string, string> { ["talk.greet"] = "Welcome back, Commander." });
        bool Greeted() => Engine.ScreenText().Contains("Welcome back, Commander.");

        HomeGreetingDirector.MarkRaidReturn(false, new[] { "mika" }, null);   // wiped out: no greeting
        HomeScene.Open();
        Assert.False(Engine.FramesUntil(Greeted, 300));

        HomeGreetingDirector.MarkRaidReturn(true, new[] { "mika" }, null);
        HomeScene.Open();
        Assert.True(Engine.FramesUntil(Greeted, 600));
        // The gate reports playing while the greeting is on screen.
        Assert.True(HomeLiveEventGate.IsPlaying);
        Engine.Frames(5);
        Engine.TapKey(UnityEngine.InputSystem.Key.Space);
        Assert.True(Engine.FramesUntil(() => !HomeLiveEventGate.IsPlaying, 300));
        // After reading on, the greeting has left the screen.
        Assert.False(Greeted());

        HomeGreetingDirector.MarkRaidReturn(true, new[] { "mika" }, null);    // she came last time
        HomeScene.Open();
        Assert.False(Engine.FramesUntil(Greeted, 300));
    }

    [Fact]
    public void AfterARaidTheHubGreetsThenAsksThenSendsAMessageOneAtATime()
    {
        Engine.Boot();
        Hub hub = MakeHub(60, Talk("g1", HomeChatterKind.Greeting, null, "talk.greet"), Talk("s1", HomeChatterKind.Message, null, "talk.message"));
        hub.Life.Set("greetingChanceClose", 1f).Set("messageChanceTrust", 1f);
        Engine.AddStrings("Story", "ja", new Dictionary<string, string> { ["talk.greet"] = "Welcome back, Commander.", ["talk.message"] = "See you tonight?" });
        Engine.AddStrings("UI", "ja", new Dictionary<string, string> { ["home_message.notice"] = "NEW MESSAGE", ["unit.rin"] = "Rin" });
        UnitData rin = MakeUnit("rin");                             // stayed home, nothing left to upgrade
        hub.Force.Set("units", new[] { new ForceConfig.UnitEntry().Set("unit", hub.Unit), new ForceConfig.UnitEntry().Set("unit", rin) });
        AffectionService.Add(hub.Affection, "rin", 30);
        UnitUpgradeEntry rinLevels = SaveManager.Data.GetOrCreateUpgrade("rin");
        // With all three levels at 10, Rin has nothing to upgrade, so the request can only come
        // from Mika.
        rinLevels.AttackLevel = rinLevels.AttackSpeedLevel = rinLevels.RangeLevel = 10;
        bool Shows(string text) => Engine.ScreenText().Contains(text);

        // What the raid's result hands the home (RaidAffectionTracker on a victory).
        HomeRequestDirector.MarkRaidReturn();
        HomeGreetingDirector.MarkRaidReturn(true, new[] { "mika" }, null);
        HomeMessageDirector.MarkRaidReturn();
        // Mika is listed as having gone on the raid.
        HomeFriendshipDirector.MarkRaidReturn(new List<string> { "mika" });
        HomeScene.Open();

        Assert.True(Engine.FramesUntil(() => Shows("Welcome back, Commander."), 600));
        // 600 frames pass with the greeting up and no request, so the request waits until the
        // player reads on.
        Engine.Frames(600);                                          // she waits for the player to read on
        Assert.False(Shows("could you raise my"));
        Engine.TapKey(UnityEngine.InputSystem.Key.Space);
        Assert.True(Engine.FramesUntil(() => Shows("could you raise my"), 600));
        Assert.False(Shows("NEW MESSAGE"));
        Assert.True(Engine.ClickButton("LATER"));
        Engine.Frame();
        // At 60 a raid-return LATER counts as neglect once.
        Assert.Equal(1, RequestNeglectService.GetCount("mika"));

        Assert.True(Engine.FramesUntil(() => Engine.ClickButton("NEW MESSAGE"), 900));   // not from Mika, who just came
        Assert.Contains("Rin", Engine.ScreenText());
        // The message is only read after its notice button is clicked.
        Assert.True(Engine.FramesUntil(() => Shows("See you tonight?"), 600));
    }

    [Fact]
    public void APromiseMadeInTheHubIsKeptByTakingHerOnTheNextRaid()
    {
        Engine.Boot();
        HomeChatterTalk promise = Talk("f1", HomeChatterKind.FriendPromise, null, "talk.ask", "?talk.promise", "?talk.decline");
        promise.Lines[1].Set("choiceTag", HomeChatterChoiceTag.Promise);
        Hub hub = MakeHub(10, promise, Talk("fm1", HomeChatterKind.FriendPromiseKept, null, "talk.kept"));
        // friendChanceNormal 1 makes the friend talk certain at affection 10. With the topic and
        // favor weights at 0, the test expects the promise talk to be chosen.
        hub.Life.Set("friendChanceNormal", 1f).Set("friendWeightTopic", 0f).Set("friendWeightFavor", 0f);
        Engine.AddStrings("Story", "ja", new Dictionary<string, string>
        {
            ["talk.ask"] = "Take me on the next raid?", ["talk.promise"] = "Promise.", ["talk.decline"] = "Not this time.",
            ["talk.kept"] = "You kept your word!",
        });

        HomeScene.Open();
        Assert.True(Engine.FramesUntil(() => Engine.ClickButton("Promise."), 900));
        Engine.Frame();
        Assert.Equal(HomePromiseState.Waiting, SaveManager.Data.PromiseState);
        Assert.Equal("mika", SaveManager.Data.PromiseUnitId);

        // Naming Mika as placed in the raid is what the next load checks against the waiting
        // promise.
        HomeFriendshipDirector.MarkRaidReturn(new[] { "mika" });      // she was placed in the raid
        HomeScene.Open();
        Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("You kept your word!"), 900));
        Assert.Equal(10 + 6, AffectionService.Get("mika"));           // 4, scaled by 1.5
        // Once kept, the promise is cleared back to None.
        Assert.Equal(HomePromiseState.None, SaveManager.Data.PromiseState);
    }
}
