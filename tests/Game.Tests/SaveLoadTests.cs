/*
 * Integration tests for SaveManager. They cover slot saves from the home options panel and loads
 * from the title, recovery of a broken or half-written main save, recovery of slot files, version
 * migration, the JSON round trip and the auto-save made on quit. Files live under
 * Engine.DataPath/Trial. Relaunch simulates a restart by booting a fresh engine on the same
 * folder, and Setup must follow every Boot, because the strings and scene builders go with the old
 * engine. The buttons are found by their label text, which Setup's string table fills in.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

public class SaveLoadTests
{
    [Fact]
    public void SlotSavedFromHomeOptionsLoadsBackFromTitle()
    {
        Engine.Boot();
        // Registers the strings and scene builders before any scene is loaded.
        Setup();
        SceneManager.LoadScene("HomeScene");
        Engine.Frame();
        SaveManager.AddMetaPoints(120);
        // 150 seconds of frames, which the slot detail later shows as 0:02, hours and whole
        // minutes.
        Engine.Frame(150f);                                   // two and a half minutes of play
        // Escape opens the options panel, whose SAVE/LOAD button leads to the slot list.
        Engine.TapKey(Key.Escape);
        Engine.Frame();
        Assert.True(Engine.ClickButton("SAVE/LOAD"));
        // The auto slot is listed but cannot be picked for a manual save.
        Assert.Contains("[AUTO] (disabled)", Engine.ScreenText());
        Assert.True(Engine.ClickButton("SLOT 02"));
        Assert.True(Engine.ClickButton("YES"));
        string screen = Engine.ScreenText();
        Assert.Contains("Saved to SLOT 2", screen);
        Assert.Contains("0:02 played, 120 pt", screen);      // play time counted up to the save
        // Manual slot 2 is written as defense_slot_2.json.
        Assert.True(File.Exists(TrialFile("defense_slot_2.json")));
        // Points earned after the save must not survive loading slot 2.
        SaveManager.AddMetaPoints(1000);                      // played on past the save

        Relaunch();
        SceneManager.LoadScene("TitleScene");
        // These 30 title seconds must not reach the loaded play time.
        Engine.Frame(30f);                                    // half a minute on the title
        Assert.True(Engine.ClickButton("LOAD"));
        Assert.True(Engine.ClickButton("SLOT 02"));
        Assert.True(Engine.ClickButton("YES"));
        Engine.Frame();
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
        Assert.Equal(120, SaveManager.Data.MetaPoints);
        // The load also rewrites the main save with the slot's contents.
        Assert.Equal(120, Read(TrialFile("defense_save.json")).MetaPoints);
        Engine.Frame(60f);
        SaveManager.SaveToSlot(1);                            // the clock runs on from the load, not from launch
        // 150 from the slot plus 60 after the load gives 210; the margin allows for the frames of
        // the load itself.
        Assert.InRange(SaveManager.Data.PlaySeconds, 210.0, 211.0);

        Engine.Frame(120f);
        // Resetting progress zeroes the clock, so only the next 60 seconds count.
        SaveManager.ResetProgress();                          // NEW GAME → YES: the clock starts again
        Engine.Frame(60f);
        SaveManager.SaveToSlot(1);
        Assert.InRange(SaveManager.Data.PlaySeconds, 60.0, 61.0);
    }

    [Fact]
    public void BrokenMainSaveFallsBackToTheSaveBefore()
    {
        Engine.Boot();
        Setup();
        string main = TrialFile("defense_save.json");
        // Two saves leave the main file at 15 and its .bak at the previous state, 10.
        SaveManager.AddMetaPoints(10);
        SaveManager.AddMetaPoints(5);
        File.WriteAllText(main, "{ broken");
        Relaunch();
        Assert.Equal(10, SaveManager.Data.MetaPoints);        // from .bak
        // The unreadable main file is kept beside the save as .broken, with its contents
        // unchanged.
        Assert.Equal("{ broken", File.ReadAllText(main + ".broken"));

        File.WriteAllText(main + ".bak", "also broken");
        Relaunch();
        // With .bak also unreadable, the load starts from new data instead of failing.
        Assert.Equal(0, SaveManager.Data.MetaPoints);         // nothing readable: a fresh start
        Assert.True(File.Exists(main + ".broken"));
    }

    [Fact]
    public void LeftoverTmpIsUsedOnlyWhenTheSaveIsGoneAndReadable()
    {
        Engine.Boot();
        Setup();
        string main = TrialFile("defense_save.json");
        Directory.CreateDirectory(Path.GetDirectoryName(main));
        // A readable .tmp with no main file beside it is adopted: it is loaded and renamed to the
        // main file.
        File.WriteAllText(main + ".tmp", Json(42));           // stopped between delete and rename
        Relaunch();
        Assert.Equal(42, SaveManager.Data.MetaPoints);
        Assert.True(File.Exists(main));
        Assert.False(File.Exists(main + ".tmp"));

        // When the main file reads fine, a .tmp next to it is ignored and its 99 never loads.
        File.WriteAllText(main + ".tmp", Json(99));           // a stale .tmp beside a good save
        Relaunch();
        Assert.Equal(42, SaveManager.Data.MetaPoints);

        File.Delete(main);
        File.WriteAllText(main + ".tmp", "{ cut");
        Relaunch();
        Assert.Equal(0, SaveManager.Data.MetaPoints);
        // An unreadable .tmp is neither loaded nor deleted.
        Assert.True(File.Exists(main + ".tmp"));              // left for a look, not deleted
    }

    [Fact]
    public void SlotRecoveryAndWhatALoadKeeps()
    {
        Engine.Boot();
        Setup();
        SaveManager.AddMetaPoints(7);
        Assert.True(SaveManager.SaveToSlot(1));
        SaveManager.AddMetaPoints(1);
        // The second save to slot 1 turns the first into slot 1's .bak.
        SaveManager.SaveToSlot(1);                            // slot 1 holds 8, its .bak 7
        SaveManager.SaveToSlot(3);
        File.WriteAllText(SaveManager.GetSlotPath(1), "{");
        File.WriteAllText(SaveManager.GetSlotPath(3), "{");
        File.WriteAllText(SaveManager.GetSlotPath(2) + ".tmp", Json(5));
        // SaveToSlot reports failure for slot 4 with false rather than throwing.
        Assert.False(SaveManager.SaveToSlot(4));

        // Slot 1's main file is corrupt, so its info is read from .bak, which holds 7.
        Assert.Equal(7, SaveManager.GetSlotInfo(1).MetaPoints);
        // Slot 2 has only a .tmp; reading its info adopts it and writes the slot file.
        Assert.Equal(5, SaveManager.GetSlotInfo(2).MetaPoints);
        Assert.True(File.Exists(SaveManager.GetSlotPath(2)));
        Assert.True(SaveManager.GetSlotInfo(3).IsBroken);
        Assert.False(SaveManager.LoadFromSlot(3));
        Assert.Equal(1, SaveManager.GetNewestSlot());         // slot 3, written last, is broken and passed over

        // State set before the load, so the assertions below can show what a slot load keeps,
        // merges or clears.
        SaveManager.Data.BgmVolume = 0.3f;
        SaveManager.Data.AddEndingToGallery("end_a");
        SaveManager.Data.SessionEnded = true;
        Assert.True(SaveManager.LoadFromSlot(1));
        SaveData data = SaveManager.Data;
        Assert.Equal(7, data.MetaPoints);
        Assert.Equal(0.3f, data.BgmVolume);                   // options stay as they are
        Assert.True(data.IsEndingInGallery("end_a"));         // the gallery is merged
        Assert.False(data.SessionEnded);
    }

    [Fact]
    public void OlderSavesMigrateAndNewerOnesAreLeftAlone()
    {
        Engine.Boot();
        Setup();
        string main = TrialFile("defense_save.json");
        Directory.CreateDirectory(Path.GetDirectoryName(main));
        // A version 1 save; each migration step it must pass is checked below.
        File.WriteAllText(main, "{\"version\":1,\"metaPoints\":5,\"unlockedBossIds\":[\"Boss_Sample\"],\"bgmVolume\":0.2," +
            "\"runRecords\":[{\"runId\":\"r1\",\"completedCount\":2,\"extraCompletedCounts\":[0,1]}]}");
        Relaunch();
        SaveData data = SaveManager.Data;
        Assert.Equal(SaveData.CurrentVersion, data.Version);
        Assert.Equal(SaveData.DefaultVolume, data.BgmVolume);       // v2: options set to defaults
        Assert.True(data.IsStageCleared("stage1"));                 // v3: the sample boss means stage1 is cleared
        Assert.Equal(TutorialState.Skipped, data.TutorialState);    // v12: play under way skips the tutorial
        Assert.Equal(3, data.GetExtractedCount("r1"));              // v13: extractions from completions
        Assert.True(data.LanguagePicked);                           // v18
        // A migrated main save is also copied to the auto slot.
        Assert.Equal(5, Read(SaveManager.GetSlotPath(SaveManager.AutoSlot)).MetaPoints); // copied to the auto slot

        // Starting at version 2, the step that reset volume does not run, so 0.2 stays, while the
        // later stage-clear step still runs.
        File.WriteAllText(main, "{\"version\":2,\"metaPoints\":5,\"unlockedBossIds\":[\"Boss_Sample\"],\"bgmVolume\":0.2}");
        Relaunch();
        Assert.Equal(0.2f, SaveManager.Data.BgmVolume);             // a v2 save skips the v2 step ...
        Assert.True(SaveManager.Data.IsStageCleared("stage1"));     // ... and takes the later ones

        // Version 20 is kept as it is and no step runs on it, which is why LanguagePicked stays
        // false.
        File.WriteAllText(main, "{\"version\":20,\"metaPoints\":9,\"bgmVolume\":0.2}");
        Relaunch();
        Assert.Equal(20, SaveManager.Data.Version);
        Assert.Equal(0.2f, SaveManager.Data.BgmVolume);
        Assert.False(SaveManager.Data.LanguagePicked);
    }

    /// <summary>
    /// Covers nested data: affixes inside weapons, run records, affection, squad counts and the
    /// promise state.
    /// </summary>
    [Fact]
    public void SaveDataKeepsItsNestedListsThroughJson()
    {
        Engine.Boot();
        var data = new SaveData();
        data.AddWeapon(new WeaponInstance("rifle", ItemRarity.Rare, 0.2f,
            new List<WeaponAffix> { new WeaponAffix(UpgradeType.AttackSpeed, 0.1f) }));
        data.ReportRun("r1", 12, true, 2);
        data.SetAffection("u1", 30);
        data.SetSquadCount("u1", 2);
        data.SetPromise("u1", HomePromiseState.Waiting);
        data.AddPlaySeconds(90.5f);
        data.MarkSavedNow();

        string json = JsonUtility.ToJson(data, true);
        SaveData back = JsonUtility.FromJson<SaveData>(json);
        // Writing the read-back object out again gives identical JSON, so nothing was lost or
        // reordered in the round trip.
        Assert.Equal(json, JsonUtility.ToJson(back, true));
        WeaponAffix affix = Assert.Single(Assert.Single(back.Weapons).Affixes);
        Assert.Equal(UpgradeType.AttackSpeed, affix.Stat);
        // The best wave reported as 12 is read back under the same last argument, 2.
        Assert.Equal(12, back.GetRunRecord("r1").GetBestWave(2));
        Assert.Equal(HomePromiseState.Waiting, back.PromiseState);
        Assert.Equal(2, back.GetSquadCount("u1"));
        Assert.Equal(90.5, back.PlaySeconds);
        Assert.Equal(data.SavedAtUtcTicks, back.SavedAtUtcTicks);
    }

    [Fact]
    public void QuittingAutoSavesOnlyAtHome()
    {
        Engine.Boot();
        Setup();
        string auto = SaveManager.GetSlotPath(SaveManager.AutoSlot);
        // On the title scene a quit writes no auto slot, even with a manual save made.
        SceneManager.LoadScene("TitleScene");
        Engine.Frame();
        SaveManager.AddMetaPoints(3);
        SaveManager.SaveToSlot(1);
        Application.Quit();
        Assert.False(File.Exists(auto));

        Relaunch();
        SceneManager.LoadScene("HomeScene");
        Engine.Frame();
        // With an ending pending, quitting from home still writes no auto slot.
        SaveManager.Data.SetPendingEnding("end_a");           // an ending waits to be shown
        Application.Quit();
        Assert.False(File.Exists(auto));

        Relaunch();
        SceneManager.LoadScene("HomeScene");
        Engine.Frame();
        // With the navigator's object deactivated, the quit writes the auto slot, which holds the
        // 3 points saved before.
        Object.FindAnyObjectByType<HomeNavigator>().gameObject.SetActive(false);
        Application.Quit();
        Assert.Equal(3, Read(auto).MetaPoints);
    }

    // ---- the scenes and a relaunch ----

    private static string TrialFile(string name) => Path.Combine(Engine.DataPath, "Trial", name);

    /// <summary>
    /// Reads a save file straight from disk, without SaveManager's recovery steps.
    /// </summary>
    private static SaveData Read(string path) => JsonUtility.FromJson<SaveData>(File.ReadAllText(path));

    /// <summary>
    /// Makes the JSON of new save data that holds only the given points, as used for the .tmp
    /// files.
    /// </summary>
    private static string Json(int points)
    {
        var data = new SaveData();
        data.AddMetaPoints(points);
        return JsonUtility.ToJson(data);
    }

    /// <summary>Quit and start again: fresh engine and statics, the same save folder.</summary>
    private static void Relaunch()
    {
        // Boots on the same data path so the saved files remain, then registers everything again.
        Engine.Boot(Engine.DataPath);
        Setup();
    }

    private static void Setup()
    {
        // The slot detail fills only {1} and {2}; it is given to both languages so either one the
        // engine picks can resolve the labels.
        var ui = new Dictionary<string, string>
        {
            ["save.slot.auto"] = "AUTO", ["save.slot.manual"] = "SLOT {0}", ["save.slot.empty"] = "EMPTY",
            ["save.slot.detail"] = "{1} played, {2} pt", ["save.name.manual"] = "SLOT {0}",
            ["save.done.save"] = "Saved to {0}", ["common.yes"] = "YES", ["common.no"] = "NO",
        };
        Engine.AddStrings("UI", "ja", ui);
        Engine.AddStrings("UI", "en", ui);
        Engine.AddScene("HomeScene", BuildHome);
        Engine.AddScene("TitleScene", BuildTitle);
    }

    /// <summary>
    /// Builds HomeScene with an EventSystem for clicks, a bare navigator, and an options panel
    /// whose root holds the SAVE/LOAD button.
    /// </summary>
    private static void BuildHome()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("HomeNavigator").AddComponent<HomeNavigator>();
        Transform canvas = Canvas("HomeCanvas");
        var options = new GameObject("OptionsPanel", typeof(RectTransform));
        options.transform.SetParent(canvas, false);
        var panel = options.AddComponent<OptionsPanel>();
        var root = new GameObject("PanelRoot", typeof(RectTransform));
        root.transform.SetParent(options.transform, false);
        panel.Set("panelRoot", root).Set("pauseGameWhileOpen", false)
            .Set("saveLoadButton", MakeButton(root.transform, "SAVE/LOAD"));
    }

    /// <summary>
    /// Builds TitleScene with a LOAD menu item that has a highlight and a label, and a SceneLoader
    /// for moving on to home.
    /// </summary>
    private static void BuildTitle()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        Transform canvas = Canvas("TitleCanvas");
        var ui = new GameObject("TitleScreen_UI", typeof(RectTransform));
        ui.transform.SetParent(canvas, false);
        var title = ui.AddComponent<TitleScreenController>();
        Button load = MakeButton(ui.transform, "LOAD");
        var item = load.gameObject.AddComponent<TitleMenuItem>();
        item.Set("highlight", new GameObject("Highlight")).Set("label", load.GetComponentInChildren<TMP_Text>());
        title.Set("loadItem", item).Set("sceneLoader", ui.AddComponent<SceneLoader>());
    }

    /// <summary>
    /// A screen-space overlay canvas with a GraphicRaycaster, so the UI under it can receive
    /// clicks.
    /// </summary>
    private static Transform Canvas(string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return go.transform;
    }

    /// <summary>
    /// Makes a button named after its label, with a TextMeshPro child that shows the label text.
    /// </summary>
    private static Button MakeButton(Transform parent, string label)
    {
        var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var text = new GameObject("Label", typeof(RectTransform));
        text.transform.SetParent(go.transform, false);
        text.AddComponent<TextMeshProUGUI>().text = label;
        return go.GetComponent<Button>();
    }
}
