/*
 * Tests the way from raid or stage select, through preparation, to a sortie launched behind a
 * curtain that hides the scene change. HomeScene is rebuilt in code with its navigator, stage
 * select, raid prep panel and templates. Trial settings in Resources decide which runs can unlock
 * at all. Shared helpers from SquadTests make the runs, units and force config, and Publish is
 * called so the force config is published before the prep screen reads it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using Ui = SquadTests.Ui;

public class SortieTests
{
    private static void Strings()
    {
        // Format strings for row stats, stage status, boss name, start wave and force count, which
        // the tests match in the screen text.
        Ui.Strings(new Dictionary<string, string>
        {
            ["run.row.stats"] = "Best {0}, {1} clears",
            ["trial.locked"] = "Not in the trial",
            ["stage.status.cleared"] = "CLEARED",
            ["stage.status.playable"] = "OPEN",
            ["stage.status.locked"] = "LOCKED",
            ["stage.boss"] = "Boss: {0}",
            ["prep.start_wave.value"] = "Start at wave {0} (+{1})",
            ["squad.used"] = "Force {0} / {1}",
            ["squad.warning_over"] = "Over by {0}",
            ["squad.count"] = "x{0}",
        });
    }

    /// <summary>The trial build's settings (tests run behind its limits) listing the runs it lets play.</summary>
    private static void Trial(params RunConfig[] playable)
    {
        // Registered as a resource named TrialSettings; runs not in playableRuns stay locked
        // whatever their requirements.
        Engine.AddResource("TrialSettings", ScriptableObject.CreateInstance<TrialSettings>().Set("playableRuns", playable));
    }

    private static RunCatalog Runs(params RunConfig[] runs)
    {
        return ScriptableObject.CreateInstance<RunCatalog>().Set("runs", runs);
    }

    /// <summary>
    /// HomeScene's parts for this job: the HomeNavigator with its hub, raid select, prep and squad
    /// screens, the StageSelectController with its row template, and the RaidPrepPanel.
    /// </summary>
    private static StageSelectController OpenHome(RunCatalog runs, StageCatalog stages, ForceConfig force)
    {
        // Filled in by the scene builder when HomeScene loads and returned once the frame has run.
        StageSelectController select = null;
        Engine.AddScene("HomeScene", () =>
        {
            Transform canvas = Ui.Canvas().transform;
            var hub = Ui.Rect(canvas, "Hub").gameObject;
            select = Ui.Rect(canvas, "StageSelect").gameObject.AddComponent<StageSelectController>();
            var panel = Ui.Rect(select.transform, "Panel");
            var list = Ui.Rect(panel, "List");
            // A row with an empty label; it is the template the controller fills for each run or
            // stage.
            Button rowButton = Ui.Button(list, "");
            var row = rowButton.gameObject.AddComponent<StageSelectRow>().Set("button", rowButton)
                .Set("nameLabel", rowButton.GetComponentInChildren<TMPro.TMP_Text>(true))
                .Set("statusLabel", Ui.Text(rowButton.transform, "Status")).Set("bossLabel", Ui.Text(rowButton.transform, "Boss"));
            select.Set("runCatalog", runs).Set("catalog", stages).Set("panel", panel.gameObject)
                .Set("listContainer", list).Set("rowTemplate", row);

            var prepRoot = Ui.Rect(canvas, "RaidPrep").gameObject;
            // The prep root starts hidden; the navigator shows it when RaidPrep is requested.
            prepRoot.SetActive(false);
            Button chipButton = Ui.Button(prepRoot.transform, "");
            TMPro.TMP_Text newBadge = Ui.Text(chipButton.transform, "New");
            newBadge.text = "NEW";
            // Template for the start-wave chips, each with a NEW badge, which shows only on the
            // first visit.
            var chip = chipButton.gameObject.AddComponent<StartWaveChip>().Set("button", chipButton)
                .Set("waveLabel", chipButton.GetComponentInChildren<TMPro.TMP_Text>(true)).Set("newBadge", newBadge.gameObject);
            var members = Ui.Rect(prepRoot.transform, "Members");
            var tile = Ui.Rect(members, "Tile").gameObject.AddComponent<RaidPrepMemberTile>();
            tile.Set("nameLabel", Ui.Text(tile.transform, "Name")).Set("countLabel", Ui.Text(tile.transform, "Count"));
            prepRoot.AddComponent<RaidPrepPanel>().Set("forceConfig", force)
                .Set("raidValue", Ui.Text(prepRoot.transform, "Raid")).Set("startWaveValue", Ui.Text(prepRoot.transform, "StartWave"))
                .Set("startWaveContainer", Ui.Rect(prepRoot.transform, "Chips")).Set("startWaveChipTemplate", chip)
                .Set("memberCountText", Ui.Text(prepRoot.transform, "Force")).Set("noteText", Ui.Text(prepRoot.transform, "Note"))
                .Set("memberContainer", members).Set("memberTemplate", tile)
                .Set("sortieButton", Ui.Button(prepRoot.transform, "SORTIE")).Set("squadButton", Ui.Button(prepRoot.transform, "SQUAD"));

            var navigator = Ui.Rect(canvas, "Navigator").gameObject.AddComponent<HomeNavigator>();
            // RaidSelect and Squad have no objects of their own; they serve as navigation targets
            // that carry openers and back steps.
            navigator.Set("screens", new[]
            {
                ScreenEntry(HomeScreenId.Hub, hub), ScreenEntry(HomeScreenId.RaidSelect),
                ScreenEntry(HomeScreenId.RaidPrep, prepRoot), ScreenEntry(HomeScreenId.Squad),
            });
        });
        SceneManager.LoadScene("HomeScene");
        Engine.Frame();
        return select;
    }

    private static HomeScreenEntry ScreenEntry(HomeScreenId id, params GameObject[] objects)
    {
        return new HomeScreenEntry().Set("screen", id).Set("objects", objects);
    }

    /// <summary>The curtain's settings in Resources, with short fades.</summary>
    private static void Curtain()
    {
        // Short fades, about 0.6 seconds in all, and a 1 second limit while waiting for the map to
        // report ready.
        Engine.AddResource("SortieTransitionConfig", ScriptableObject.CreateInstance<SortieTransitionConfig>()
            .Set("fadeOutDuration", 0.2f).Set("holdDuration", 0.2f).Set("fadeInDelay", 0f)
            .Set("fadeInDuration", 0.2f).Set("soundFadeOutDuration", 0.2f).Set("mapReadyTimeout", 1f));
    }

    /// <summary>
    /// The curtain counts as down while a GameObject named SortieTransition exists.
    /// </summary>
    private static bool CurtainDown() => GameObject.Find("SortieTransition") != null;

    [Fact]
    public void ARaidIsPickedPreparedAndLaunchedBehindTheSortieCurtain()
    {
        Engine.Boot();
        Strings();
        RunConfig first = SquadTests.Run("r1").Set("maxWaves", 20);
        Trial(first);
        Curtain();
        // A force capacity of 10; two rifles at 3 each make the "Force 6 / 10" shown below.
        ForceConfig force = SquadTests.Force(10, SquadTests.Entry(SquadTests.Unit("rifle"), 3, 2, 4));
        SquadTests.Publish(force);
        Engine.AddScene(StageLauncher.CoreSceneName, () => new GameObject("BattleCore"));
        // A recorded best wave of 12 with no clear decides which start chips are open.
        SaveManager.Data.ReportRun("r1", 12, false);
        StageSelectController select = OpenHome(Runs(first), null, force);

        select.Open();
        Assert.Contains("[r1]\nBest 12, 0 clears", Engine.ScreenText());

        Assert.True(Engine.ClickButton("r1"));                            // on to the preparation screen
        string shown = Engine.ScreenText();
        Assert.DoesNotContain("[r1]", shown);
        Assert.Contains("Force 6 / 10", shown);
        Assert.Contains("rifle\nx2", shown);
        // Starts come every 5 waves: 6 and 11 lie within the best of 12, while 16 does not and is
        // disabled.
        Assert.Contains("[1]\n[6]\nNEW\n[11]\nNEW\n[16] (disabled)", shown); // best wave 12 opened the starts after waves 5 and 10
        Assert.True(Engine.ClickButton("11"));
        Assert.True(Engine.ClickButton("SQUAD"));
        // Squad was opened from prep, so going back returns to prep.
        GameEvents.RaiseHomeBackRequested();                               // back from the squad screen
        shown = Engine.ScreenText();
        Assert.Contains("Start at wave 11 (+1500)", shown);                // the choice is kept
        Assert.DoesNotContain("NEW", shown);                               // starts are new only on the first visit

        Assert.True(Engine.ClickButton("SORTIE"));
        // The curtain falls as soon as SORTIE is pressed, before the run begins.
        Assert.True(CurtainDown());
        Assert.False(RunState.IsActive);                                   // the screen goes dark first
        // The sortie writes the auto slot at launch.
        Assert.True(File.Exists(SaveManager.GetSlotPath(SaveManager.AutoSlot)));
        Assert.True(Engine.FramesUntil(() => SceneManager.GetActiveScene().name == StageLauncher.CoreSceneName, 60));
        Assert.True(RunState.IsActive);
        Assert.Equal("r1", RunState.Config.Id);
        Assert.Equal(11, RunState.StartWave);
        // Starting at wave 11 passes two retreat points, which count as already passed.
        Assert.Equal(2, RunState.PassedRetreatPoints);                     // the two retreat points skipped count as passed
        Assert.Same(first.BaseStage, StageSelection.Current);

        // The curtain stays down until the map reports ready; with no map ready, the test below
        // shows it lifting when the launch fails.
        GameEvents.RaiseMapReady(null);
        Assert.True(Engine.FramesUntil(() => !CurtainDown(), 30));         // the map is ready: the curtain lifts
    }

    [Fact]
    public void StageRowsShowClearedOpenAndLockedAndOnlyOpenStagesStart()
    {
        Engine.Boot();
        Strings();
        var boss = (BossData)SquadTests.Unit("titan", boss: true);
        var bossWave = ScriptableObject.CreateInstance<WaveData>().Set("boss", boss);
        // s1 and s2 share a boss wave; s3 has no waves.
        StageData[] stages = { Stage("s1", bossWave), Stage("s2", bossWave), Stage("s3") };
        Engine.AddScene(StageLauncher.CoreSceneName, () => new GameObject("BattleCore"));
        SaveManager.MarkStageCleared("s1");
        // A run begun earlier, which starting a single stage must end.
        RunState.Begin(SquadTests.Run("old"));
        // No run catalog and no force config, so the select screen lists stages from the catalog.
        StageSelectController select = OpenHome(null, ScriptableObject.CreateInstance<StageCatalog>().Set("stages", stages), null);

        select.Open();
        string shown = Engine.ScreenText();
        Assert.Contains("[s1]\nCLEARED\nBoss: titan", shown);
        Assert.Contains("[s2]\nOPEN\nBoss: ???", shown);                  // the boss stays hidden until cleared
        Assert.Contains("[s3] (disabled)\nLOCKED", shown);
        // A locked row's button is disabled and cannot be clicked.
        Assert.False(Engine.ClickButton("s3"));

        Assert.True(Engine.ClickButton("s2"));
        Engine.Frame();
        Assert.Equal(StageLauncher.CoreSceneName, SceneManager.GetActiveScene().name);
        Assert.Same(stages[1], StageSelection.Current);
        // Starting a single stage ended the earlier run, and none is active.
        Assert.False(RunState.IsActive);                                   // a single stage leaves no raid behind
    }

    private static StageData Stage(string id, params WaveData[] waves)
    {
        return ScriptableObject.CreateInstance<StageData>().Set("id", id).Set("nameKey", id).Set("waves", waves);
    }

    [Fact]
    public void AnOverfullSquadBlocksTheSortieAndAFailedLaunchLiftsTheCurtain()
    {
        Engine.Boot();
        Strings();
        RunConfig run = SquadTests.Run("r1");
        Trial(run);
        Curtain();
        UnitData rifle = SquadTests.Unit("rifle");
        ForceConfig force = SquadTests.Force(5, SquadTests.Entry(rifle, 3, 2, 4));
        SquadTests.Publish(force);
        // No BattleCore scene is registered, so the launch below has nothing to load.
        OpenHome(Runs(run), null, force);                                  // BattleCore is missing from the build
        RaidPrepSelection.Select(run, 0);
        GameEvents.RaiseHomeScreenRequested(HomeScreenId.RaidPrep);

        // 6 force against a capacity of 5 is over by 1, and SORTIE is disabled.
        Assert.Contains("Over by 1", Engine.ScreenText());
        Assert.False(Engine.ClickButton("SORTIE"));
        Assert.True(Engine.ClickButton("SQUAD"));                          // off to the squad screen, one rifle less
        // One rifle at 3 brings the force to 3 / 5.
        SquadService.SetCount(force, rifle, 1);
        GameEvents.RaiseHomeBackRequested();                               // back returns to the preparation
        Assert.Contains("Force 3 / 5", Engine.ScreenText());

        bool bgmBack = false;
        // The BGM override is expected to be cleared when a launch fails.
        GameEvents.OnBgmOverrideCleared += () => bgmBack = true;
        Assert.True(Engine.ClickButton("SORTIE"));
        Assert.True(Engine.FramesUntil(() => !CurtainDown(), 120));        // the launch fails and the curtain lifts
        Assert.True(bgmBack);
        Assert.False(RunState.IsActive);
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
        // After the failure SORTIE is shown enabled, with no "(disabled)" after its label.
        Assert.Contains("[SORTIE]\n", Engine.ScreenText());                // the button can be pressed again
    }

    [Fact]
    public void RunsUnlockOnExtractionsOrABestWaveAndOnlyInsideTheTrialList()
    {
        Engine.Boot();
        RunConfig first = SquadTests.Run("r1"), outside = SquadTests.Run("r4");
        RunConfig byExtractions = SquadTests.Run("r2").Set("requiredRun", first).Set("requiredExtractions", 2);
        // r3 asks for a best wave of 10 and for 1 extraction.
        RunConfig byWave = SquadTests.Run("r3").Set("requiredRun", first).Set("requiredBestWave", 10).Set("requiredExtractions", 1);
        Trial(first, byExtractions, byWave);

        Assert.True(RunUnlock.IsUnlocked(first));
        // r4 has no requirement of its own but is not in the trial list.
        Assert.False(RunUnlock.IsUnlocked(outside));                       // no requirement, but not in the trial
        SaveManager.Data.ReportExtraction("r1");
        Assert.False(RunUnlock.IsUnlocked(byExtractions));
        Assert.False(RunUnlock.IsUnlocked(byWave));                        // the best-wave rule wins over extractions
        SaveManager.Data.ReportExtraction("r1");
        // A best wave of 9 is one short of r3's rule, while the second extraction meets r2's need
        // for 2.
        SaveManager.Data.ReportRun("r1", 9, false);
        Assert.True(RunUnlock.IsUnlocked(byExtractions));
        Assert.False(RunUnlock.IsUnlocked(byWave));
        SaveManager.Data.ReportRun("r1", 10, false);
        Assert.True(RunUnlock.IsUnlocked(byWave));
    }
}
