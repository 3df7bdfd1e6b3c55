using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

/// <summary>uGUI parts and scene points as the editor holds them, for the story, range and finisher tests.</summary>
public static class StoryKit
{
    public static Transform Canvas(string name)
    {
        return new GameObject(name, typeof(RectTransform), typeof(Canvas)).transform;
    }

    public static Button Button(Transform parent, string label)
    {
        var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        Text(go.transform, label);
        return go.GetComponent<Button>();
    }

    public static TMP_Text Text(Transform parent, string text)
    {
        var go = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var tmp = go.GetComponent<TextMeshProUGUI>();
        tmp.text = text;
        return tmp;
    }

    public static Transform Point(string name, Vector3 position)
    {
        var t = new GameObject(name).transform;
        t.position = position;
        return t;
    }
}

public class TrainingRangeTests
{
    private TrainingRangeDirector director;
    private TMP_Text kills;
    private TMP_Text breaches;

    /// <summary>
    /// The TrainingRange scene: the director with its ally point (enemies come from +Z toward the HQ behind),
    /// the control panel's mode and attack buttons, the data panel's counters and the back button.
    /// </summary>
    private void AddRangeScene(UnitData fallback, UnitData target, float spawnWidth = 10f)
    {
        Engine.AddScene("TrainingRange", () =>
        {
            var root = new GameObject("Range");
            // The root stays inactive while fields are set, so the components wake with their
            // references in place.
            root.SetActive(false);
            var goal = new GameObject("HQ").AddComponent<Headquarters>();
            // The HQ at z -6 sits behind the ally at 0; targets start at z 12.
            goal.transform.position = new Vector3(0f, 0f, -6f);
            Transform ui = StoryKit.Canvas("RangeUI");
            director = root.AddComponent<TrainingRangeDirector>()
                .Set("fallbackUnit", fallback).Set("enemyData", target).Set("goal", goal)
                .Set("allyPoint", StoryKit.Point("AllyPoint", Vector3.zero))
                .Set("enemySpawnPoint", StoryKit.Point("EnemySpawn", new Vector3(0f, 0f, 12f)))
                .Set("spawnWidth", spawnWidth)
                .Set("backButton", StoryKit.Button(ui, "BACK"));
            root.AddComponent<TrainingRangeControlPanel>().Set("director", director)
                .Set("modeButtons", new[] { StoryKit.Button(ui, "SINGLE"), StoryKit.Button(ui, "GROUP"), StoryKit.Button(ui, "HORDE") })
                .Set("attackButtons", new[] { StoryKit.Button(ui, "ATK 0"), StoryKit.Button(ui, "ATK LOW"), StoryKit.Button(ui, "ATK FULL") })
                .Set("speedButtons", new[] { StoryKit.Button(ui, "x1"), StoryKit.Button(ui, "x2"), StoryKit.Button(ui, "x4") });
            kills = StoryKit.Text(ui, "");
            breaches = StoryKit.Text(ui, "");
            root.AddComponent<TrainingRangeDataPanel>().Set("director", director).Set("killsValue", kills).Set("breachesValue", breaches);
            root.SetActive(true);
        });
    }

    /// <summary>HomeScene with the range's button: on the hub, or on the upgrade screen beside its stats panel.</summary>
    private static void AddHomeScene(bool fromHub = true)
    {
        Engine.AddScene("HomeScene", () =>
        {
            Transform canvas = StoryKit.Canvas("HomeCanvas");
            canvas.gameObject.SetActive(false);
            Button button = StoryKit.Button(canvas, "TRAINING");
            var launcher = canvas.gameObject.AddComponent<TrainingRangeLauncher>().Set("button", button).Set("fromHub", fromHub);
            // Only the upgrade screen's launcher is given a stats panel.
            if (!fromHub) launcher.Set("statsPanel", canvas.gameObject.AddComponent<UnitStatsPanelView>());
            canvas.gameObject.SetActive(true);
        });
    }

    private static int Count(string prefix)
    {
        int n = 0;
        foreach (Unit unit in Object.FindObjectsByType<Unit>(FindObjectsSortMode.None))
            if (unit.name.StartsWith(prefix) && !unit.IsDead) n++;
        return n;
    }

    [Fact]
    public void HubButtonOpensTheRangeOverHomeAndBackReturns()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar", attack: 60f, range: 12f);
        UnitData smg = BattleScene.MakeUnit("smg", attack: 60f, range: 12f);
        UnitData dummy = BattleScene.MakeUnit("dummy", hp: 100f, moveSpeed: 2f, range: 1f);
        AddRangeScene(ar, dummy);
        AddHomeScene();
        // Slots are zero-based, names one-based: slot 0 is Range1, slot 2 is Range3.
        TrainingRangeSelection.SetSlot(0, ar);          // the lineup kept from the last visit
        TrainingRangeSelection.SetSlot(2, smg);
        SceneManager.LoadScene("HomeScene");
        Engine.Frame();
        GameObject hub = GameObject.Find("HomeCanvas");

        Assert.True(Engine.ClickButton("TRAINING"));
        Engine.Frames(2);
        Assert.False(hub.activeSelf);                                    // Home kept but hidden
        Assert.Equal("TrainingRange", SceneManager.GetActiveScene().name);
        // Two of the kept slots are filled.
        Assert.Equal(2, director.FilledCount);
        Assert.NotNull(GameObject.Find("ar_Range1"));
        Assert.NotNull(GameObject.Find("smg_Range3"));

        Assert.True(Engine.ClickButton("GROUP"));                        // five targets at a time
        Assert.True(Engine.FramesUntil(() => Count("RangeTarget_") == 5, 120));
        Assert.True(Engine.FramesUntil(() => director.Meter.Kills >= 5, 600));
        Engine.Frames(15);
        Assert.Equal(director.Meter.Kills.ToString(), kills.text);       // the data panel shows the count
        // At least 5 kills of 100 hp each is 500 damage or more.
        Assert.True(director.Meter.TotalDamage >= 500f);
        Assert.Equal("0", breaches.text);
        Assert.True(Engine.ClickButton("SINGLE"));                       // another spawn mode: a new measurement
        Engine.Frames(15);
        // The meter is reset when the mode changes.
        Assert.Equal("0", kills.text);

        Assert.True(Engine.ClickButton("BACK"));
        Engine.Frame();
        Assert.True(hub.activeSelf);
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
        // The range scene is unloaded, not just hidden.
        Assert.False(SceneManager.GetSceneByName("TrainingRange").isLoaded);
        Assert.Equal(0, Count("RangeTarget_"));
        Assert.Equal(smg, TrainingRangeSelection.GetSlot(2));            // the lineup is kept for the next visit
    }

    [Fact]
    public void UpgradeScreenLaunchTakesItsUnitAndOnlyUsableUnitsStand()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar");
        UnitData smg = BattleScene.MakeUnit("smg");
        var boss = ScriptableObject.CreateInstance<BossData>();
        // The boss shares the rifle's prefab.
        boss.Set("id", "boss").Set("prefab", ar.Prefab);
        AddRangeScene(smg, BattleScene.MakeUnit("dummy"));
        AddHomeScene(fromHub: false);
        TrainingRangeSelection.SetSlot(0, smg);
        TrainingRangeSelection.SetSlot(1, boss);            // a boss not yet recruited
        SceneManager.LoadScene("HomeScene");
        Engine.Frame();
        var panel = Object.FindAnyObjectByType<UnitStatsPanelView>();

        panel.SetUnit(boss);
        Engine.Frame();
        Assert.False(Engine.ClickButton("TRAINING"));                   // a locked unit can't go
        panel.SetUnit(ar);
        Engine.Frame();
        Assert.True(Engine.ClickButton("TRAINING"));
        Engine.Frames(2);
        Assert.Equal(ar, director.GetSlotData(0));                       // the shown unit takes slot 1
        Assert.Equal(1, director.FilledCount);                           // the locked boss is dropped
        // The locked boss is cleared from the kept lineup too.
        Assert.Null(TrainingRangeSelection.GetSlot(1));

        director.SetSlotUnit(0, null);                                   // the last one can't be taken out
        Assert.Equal(1, director.FilledCount);
        Assert.True(Engine.ClickButton("x4"));
        // x4 sets Time.timeScale to 4.
        Assert.Equal(4f, Time.timeScale);

        Assert.True(Engine.ClickButton("BACK"));
        Engine.Frame();
        Assert.Equal(1f, Time.timeScale);                                // Home's speed comes back
        Assert.Equal(ar, TrainingRangeSelection.TakeReturnUnit());       // the upgrade screen selects it again
    }

    [Fact]
    public void FallenAllyComesBackAndTargetsThatGetThroughAreBreaches()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar", hp: 50f, attack: 1f, range: 1.5f);
        // The ally's 1 attack never brings down 1000 hp, and one 100-point hit downs its 50 hp.
        UnitData brute = BattleScene.MakeUnit("brute", hp: 1000f, attack: 100f, range: 1.5f, moveSpeed: 3f);
        AddRangeScene(ar, brute, spawnWidth: 0f);            // targets walk straight through the ally
        AddHomeScene();
        SceneManager.LoadScene("TrainingRange");
        Engine.Frame();
        Unit first = director.Ally;
        Assert.True(Engine.ClickButton("ATK FULL"));

        Assert.True(Engine.FramesUntil(() => first == null, 600));
        // The 100-point hit is counted only up to the 50 hp the ally had.
        Assert.Equal(50f, director.Meter.DamageTaken);
        Assert.True(Engine.FramesUntil(() => director.Meter.Breaches == 1, 300));
        Assert.Equal(0, Count("RangeTarget_"));                          // a breaching target is removed
        Assert.True(director.Ally == null);
        Assert.True(Engine.FramesUntil(() => director.Ally != null, 200));  // back after the respawn time
        // With no slot set, the fallback unit fills slot 1 and keeps its name after the respawn.
        Assert.Equal("ar_Range1", director.Ally.name);

        Assert.True(Engine.ClickButton("BACK"));                         // opened on its own: back loads Home
        Engine.Frame();
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
        // Home opens on the hub.
        Assert.Equal(HomeScreenId.Hub, HomeEntry.Take());
    }
}
