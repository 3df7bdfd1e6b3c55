using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>Job 25: the trial limits hold (each test begins behind them, the settings asset registered).</summary>
public class TrialTests
{
    private static T Asset<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();

    /// <summary>The shipped trial: the academy raid is playable and limited; lastWave as given.</summary>
    private static (TrialSettings trial, RunConfig run) BehindTheLimits(int lastWave)
    {
        var run = Asset<RunConfig>().Set("id", "run_academy");
        var trial = Asset<TrialSettings>().Set("lastWave", lastWave).Set("bossWave", 0)
            .Set("limitedRun", run).Set("playableRuns", new[] { run });
        Engine.AddResource("TrialSettings", trial);
        return (trial, run);
    }

    private static Unit Prefab(string name)
    {
        var prefab = new GameObject(name).AddComponent<Unit>();
        Object.DontDestroyOnLoad(prefab.gameObject);   // a prefab is an asset: no scene load removes it
        return prefab;
    }

    [Fact]
    public void LimitedRunEndsAtItsLastWaveAndTheHubShowsTheNotice()
    {
        Engine.Boot();
        Engine.AddStrings("UI", "ja", new Dictionary<string, string> { { "trial.notice.lead", "体験版はウェーブ{0}まで遊べます" } });
        var (_, run) = BehindTheLimits(2);
        var entry = new EnemyPoolData.EnemyEntry().Set("enemy", Asset<UnitData>().Set("id", "grunt").Set("prefab", Prefab("Grunt"))).Set("cost", 20);
        run.Set("enemyPool", Asset<EnemyPoolData>().Set("enemies", new[] { entry }))
           .Set("fixedSeed", 7).Set("prepareDuration", 1f).Set("baseStage", Asset<StageData>());
        var balance = Asset<GameBalanceConfig>().Set("prepareDuration", 1f);

        Engine.AddScene(StageLauncher.CoreSceneName, () =>
        {
            new GameObject("Bootstrap").AddComponent<GameBootstrap>().Set("config", balance);
            var map = new GameObject("Map");
            var spawn = new GameObject("EnemySpawn").transform;
            map.AddComponent<MapContext>().Set("grid", map.AddComponent<DefenseGrid>()).Set("enemySpawnPoint", spawn);
            var battle = new GameObject("Battle");
            battle.AddComponent<WaveManager>().Set("defectionSystem", battle.AddComponent<DefectionSystem>());
        });
        Assert.True(StageLauncher.LaunchRun(run));

        // The player fights: every enemy that comes is shot down, until the retreat point shows.
        bool shown = Engine.FramesUntil(() =>
        {
            foreach (Unit enemy in UnitRegistry.Enemies.ToArray()) enemy.TakeDamage(1e6f);
            return Engine.ScreenText().Contains("[trial.end.extract]");
        }, 2000, 0.1f);
        Assert.True(shown, Engine.ScreenText());
        Assert.Equal(2, RunState.CurrentWave);
        Assert.DoesNotContain("[run.retreat.advance]", Engine.ScreenText());   // no way on past the last wave

        Assert.True(Engine.ClickButton("trial.end.extract"));
        Engine.Frames(3);
        Assert.Equal(RunOutcome.Retreated, RunState.Outcome);
        Assert.True(StoryProgress.HasFlag(TrialMode.EndReachedFlag));
        Engine.Frames(100, 0.1f);
        Assert.Equal(2, RunState.CurrentWave);                                  // the raid did not go on to wave 3

        // Back home: the hub shows the trial notice with the last wave.
        Engine.AddResource(StoryCatalog.ResourceName, Asset<StoryCatalog>());
        new GameObject("Story").AddComponent<StoryHomeDirector>();
        GameEvents.RaiseHomeScreenChanged(HomeScreenId.Hub);
        Engine.Frames(2);
        Assert.Contains("体験版はウェーブ2まで遊べます", Engine.ScreenText());
    }

    private static StoryEventData Event(string id, int priority, StoryEventKind kind, params StoryCondition[] conditions)
    {
        return Asset<StoryEventData>().Set("id", id).Set("priority", priority).Set("kind", kind)
            .Set("conditions", conditions.ToList());
    }

    private static StoryCondition When(StoryConditionType type, string id, int count = 1)
    {
        return new StoryCondition().Set("type", type).Set("id", id).Set("count", count);
    }

    [Fact]
    public void StoryEventsBeyondTheTrialStayHiddenWhateverTheSaveHolds()
    {
        Engine.Boot();
        var trialBoss = Asset<BossData>().Set("id", "boss_sample");
        var (trial, _) = BehindTheLimits(10);
        trial.Set("boss", trialBoss);
        // A save carried over from the full game: far waves, another map, another boss, an ending seen.
        SaveData save = SaveManager.Data;
        save.ReportRun("run_academy", 30, true);
        save.SetLastRaid("run_factory", RunOutcome.Retreated);
        save.AddUnlockedBoss("boss_sample");
        save.AddUnlockedBoss("boss_other");
        save.AddSeenEnding("happy");

        var kept = Event("ev_kept", 10, StoryEventKind.ChapterStart,
            When(StoryConditionType.BestWaveAtLeast, "run_academy", 10), When(StoryConditionType.BossUnlocked, "boss_sample"));
        var catalog = Asset<StoryCatalog>().Set("events", new List<StoryEventData>
        {
            Event("ev_wave11", 50, StoryEventKind.ChapterStart, When(StoryConditionType.BestWaveAtLeast, "run_academy", 11)),
            Event("ev_factory", 40, StoryEventKind.Bond, When(StoryConditionType.LastRaidOutcome, "run_factory")),
            Event("ev_boss", 30, StoryEventKind.Recruit, When(StoryConditionType.BossUnlocked, "boss_other")),
            Event("ev_after_end", 20, StoryEventKind.ChapterStart, When(StoryConditionType.EndingSeen, "happy")),
            kept,
            Event("ev_ending", 99, StoryEventKind.Ending),
        });
        var hub = new[] { StoryEventKind.ChapterStart, StoryEventKind.Recruit, StoryEventKind.Bond };

        Assert.Same(kept, StoryEventPicker.Pick(catalog, hub));             // every higher one is blocked
        Assert.Null(StoryEventPicker.PickEnding(catalog, StoryEnding.Happy)); // endings never play in the trial
    }

    [Fact]
    public void HiddenOutfitsCanBeLookedAtButNeverWorn()
    {
        Engine.Boot();
        var (trial, _) = BehindTheLimits(10);
        var dress = Asset<OutfitData>().Set("id", "outfit_dress").Set("nameKey", "outfit.dress").Set("prefab", Prefab("Dress"));
        var swim = Asset<OutfitData>().Set("id", "outfit_swim").Set("nameKey", "outfit.swim").Set("prefab", Prefab("Swim"));
        trial.Set("hiddenOutfits", new[] { dress });
        Unit standard = Prefab("Elena");
        var unit = Asset<UnitData>().Set("id", "elena").Set("prefab", standard).Set("outfits", new[] { dress, swim });
        SaveManager.Data.SetOutfitId("elena", "outfit_dress");   // chosen before, in the full game
        Assert.Same(standard, unit.GetSelectedPrefab());        // ... and not worn in the trial

        // The outfit switcher of the unit detail, as the scene holds it.
        var root = new GameObject("UnitDetail", typeof(RectTransform));
        root.SetActive(false);
        GameObject Child(string name, params System.Type[] parts)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(parts).ToArray());
            go.transform.SetParent(root.transform, false);
            return go;
        }
        var previous = Child("Previous", typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
        var next = Child("Next", typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
        var switcher = root.AddComponent<OutfitSwitcherView>().Set("panel", Child("Panel"))
            .Set("previousButton", previous.GetComponent<UnityEngine.UI.Button>())
            .Set("nextButton", next.GetComponent<UnityEngine.UI.Button>())
            .Set("nameText", Child("Name", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>())
            .Set("countText", Child("Count", typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>());
        root.SetActive(true);
        switcher.SetUnit(unit);
        Assert.Contains("outfit.standard\n1 / 3", Engine.ScreenText());

        Engine.Click(next);                                      // the dress: shown, locked, not chosen
        Assert.Contains("outfit.dress\n2 / 3", Engine.ScreenText());
        Assert.Contains("trial.outfit_locked", Engine.ScreenText());
        Assert.Same(standard, unit.GetSelectedPrefab());

        Engine.Click(next);                                      // the swimsuit is worn
        Assert.Equal("outfit_swim", SaveManager.Data.GetOutfitId("elena"));
        Assert.DoesNotContain("trial.outfit_locked", Engine.ScreenText());
        Engine.Click(previous);                                  // back to the dress: still not worn
        Assert.Equal("outfit_swim", SaveManager.Data.GetOutfitId("elena"));
        Assert.Same(swim.Prefab, unit.GetSelectedPrefab());
    }

    [Fact]
    public void NoKeySettingOrStartPassesTheLimits()
    {
        Engine.Boot();
        var (_, run) = BehindTheLimits(10);
        PlayerPrefs.SetInt(TrialMode.PrefKey, 0);                     // developer switches left in the prefs
        PlayerPrefs.SetInt(DevUnlock.PrefKey, 1);
        SaveData save = SaveManager.Data;                             // a save that went far in the full game
        save.ReportRun("run_academy", 30, true, 0);
        save.ReportRun("run_academy", 30, true, 1);
        save.SetSelectedDifficulty("run_academy", 2);

        Assert.True(TrialMode.IsTrial);
        Assert.Equal(new[] { 1 }, RunStartWave.GetOptions(run, 0));  // no later start for the limited raid
        Assert.Equal(1, RunStartWave.Clamp(run, 0, 11));
        Assert.False(save.IsDifficultyUnlocked("run_academy", 1));   // no higher difficulty either
        Assert.Equal(0, save.GetSelectedDifficulty("run_academy"));
        Assert.True(RunUnlock.IsUnlocked(run));
        Assert.True(TrialMode.IsLastWave(run, 11));                   // a raid begun past the last wave ends at once
    }
}
