/*
 * Tests the squad: per-type counts set on the squad panel, their cost against the force capacity,
 * how they are saved and read back within each type's limit, and whether a run may launch. Helpers
 * build UnitData, ForceConfig entries and a squad screen from plain GameObjects, filling
 * serialized fields by name. Publish hands the force to the game through a balance config event,
 * and the screen reads the same ForceConfig. Counts flow through SquadService into
 * SaveManager.Data, which a reboot with the same data path reloads.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

public class SquadTests
{
    /// <summary>Small builders for the UI objects a screen holds in the editor.</summary>
    internal static class Ui
    {
        /// <summary>
        /// A screen-space overlay canvas, so the panel's texts are part of what Engine.ScreenText
        /// reads.
        /// </summary>
        public static Canvas Canvas()
        {
            var go = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            return go.GetComponent<Canvas>();
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // False keeps the child's local position, rotation and scale rather than its world
            // ones.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static TMP_Text Text(Transform parent, string name)
        {
            return Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        }

        public static Button Button(Transform parent, string label)
        {
            // The GameObject is named after its label, so RowButton can find "+" and "-" under a
            // row by name.
            var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Text(go.transform, "Label").text = label;
            return go.GetComponent<Button>();
        }

        public static void Strings(Dictionary<string, string> strings)
        {
            // Strings go in the "UI" table under the selected locale's code, so localized lookups
            // in the panel resolve to these formats.
            Engine.AddStrings("UI", LocalizationSettings.SelectedLocale.Identifier.Code, strings);
        }
    }

    internal static UnitData Unit(string id, bool boss = false)
    {
        // A boss needs BossData; the tests below treat such a unit as out of the squad until it is
        // unlocked in the save.
        UnitData unit = boss ? ScriptableObject.CreateInstance<BossData>() : ScriptableObject.CreateInstance<UnitData>();
        unit.name = id;
        // The id doubles as the save key, as GetSquadCount("rifle") reads it back.
        return unit.Set("id", id).Set("nameKey", "");
    }

    internal static ForceConfig.UnitEntry Entry(UnitData unit, int cost, int defaultCount, int maxCount)
    {
        // cost is what one unit uses of the capacity; defaultCount is used until a count is saved,
        // and maxCount is the per-type limit before upgrades.
        return new ForceConfig.UnitEntry().Set("unit", unit).Set("cost", cost)
            .Set("defaultCount", defaultCount).Set("maxCount", maxCount);
    }

    internal static ForceConfig Force(int capacity, params ForceConfig.UnitEntry[] entries)
    {
        return ScriptableObject.CreateInstance<ForceConfig>().Set("baseCapacity", capacity).Set("units", entries);
    }

    /// <summary>Publishes the balance config holding the force, as GameBootstrap does at start.</summary>
    internal static void Publish(ForceConfig force)
    {
        GameEvents.RaiseBalanceConfigChanged(ScriptableObject.CreateInstance<GameBalanceConfig>().Set("forceConfig", force));
    }

    internal static RunConfig Run(string id)
    {
        var stage = ScriptableObject.CreateInstance<StageData>().Set("id", id + "_stage");
        return ScriptableObject.CreateInstance<RunConfig>().Set("id", id).Set("displayName", id).Set("baseStage", stage);
    }

    /// <summary>The squad screen: SquadPanel with its row template (− and + with hover triggers), texts and gauge.</summary>
    private static GameObject BuildSquadScreen(ForceConfig force)
    {
        // The root stays inactive while its fields are wired, since Unity delays Awake and
        // OnEnable of components added to an inactive object until it is activated.
        var root = Ui.Rect(Ui.Canvas().transform, "SquadScreen").gameObject;
        root.SetActive(false);
        var panel = root.AddComponent<SquadPanel>();
        var list = Ui.Rect(root.transform, "Rows");
        var row = Ui.Rect(list, "RowTemplate").gameObject.AddComponent<SquadRowView>();
        Button minus = Ui.Button(row.transform, "-"), plus = Ui.Button(row.transform, "+");
        // Only the + button gets a hover trigger, and its delta of 1 is one more unit of that
        // row's type.
        plus.gameObject.AddComponent<SquadCountHoverTrigger>().Set("row", row).Set("delta", 1);
        row.Set("nameLabel", Ui.Text(row.transform, "Name")).Set("countLabel", Ui.Text(row.transform, "Count"))
            .Set("minusButton", minus).Set("plusButton", plus);
        var gauge = Ui.Rect(root.transform, "Gauge");
        var fill = Ui.Rect(gauge, "Fill");
        panel.Set("forceConfig", force).Set("rowContainer", list).Set("rowTemplate", row)
            .Set("usedText", Ui.Text(root.transform, "Used")).Set("warningText", Ui.Text(root.transform, "Warning"))
            .Set("gaugeFill", fill).Set("gaugeFillImage", fill.gameObject.AddComponent<Image>())
            .Set("previewTag", Ui.Text(gauge, "PreviewTag"));
        // Activation lets the panel build its rows from the template, reading the fields set
        // above.
        root.SetActive(true);
        return root;
    }

    private static GameObject RowButton(int row, string label)
    {
        // Rows are found by the name "SquadRow_" plus their index, in the order of the force's
        // entries.
        return GameObject.Find("SquadRow_" + row).transform.Find(label).gameObject;
    }

    private static void SquadStrings()
    {
        Ui.Strings(new Dictionary<string, string>
        {
            ["squad.used"] = "Force {0} / {1}",
            ["squad.used_preview"] = "Force {0} > {1} / {2}",
            ["squad.preview_add"] = "+{0}",
            ["squad.warning_over"] = "Over by {0}",
            ["squad.warning_empty"] = "Squad empty",
            ["squad.limit_full"] = "{0} full at {1}",
        });
    }

    [Fact]
    public void RowButtonsSetCountsThatAreSavedAndAFullSquadMayGo()
    {
        Engine.Boot();
        SquadStrings();
        UnitData rifle = Unit("rifle"), medic = Unit("medic");
        // Capacity 12; rifles cost 3 with 2 by default and a limit of 4; medics cost 2 with 1 by
        // default and a limit of 3.
        ForceConfig force = Force(12, Entry(rifle, 3, 2, 4), Entry(medic, 2, 1, 3));
        Publish(force);
        Engine.AddScene(StageLauncher.CoreSceneName, () => new GameObject("BattleCore"));
        GameObject screen = BuildSquadScreen(force);
        var fill = (RectTransform)screen.transform.Find("Gauge/Fill");

        Assert.Contains("Force 8 / 12", Engine.ScreenText());             // defaults: 2 rifles x 3 + 1 medic x 2
        // The gauge fill width is used over capacity: 8 / 12 ≈ 0.667.
        Assert.Equal(8f / 12f, fill.anchorMax.x, 3);

        Engine.PointerEnter(RowButton(0, "+"));                            // hovering + tells what a press would add
        // The preview adds one rifle's cost: 8 + 3 = 11.
        Assert.Contains("Force 8 > 11 / 12", Engine.ScreenText());
        Assert.Contains("+3", Engine.ScreenText());
        Assert.True(Engine.Click(RowButton(0, "+")));
        Assert.True(Engine.Click(RowButton(0, "+")));
        // Two more rifles make 4 × 3 + 2 = 14 of 12; the fill stops at 1.
        Assert.Equal(1f, fill.anchorMax.x, 3);
        Engine.Click(RowButton(0, "+"));                                   // rifles are at their limit of 4
        Assert.Contains("rifle full at 4", Engine.ScreenText());
        Assert.Equal(4, SquadService.GetCount(force, rifle));

        Engine.PointerExit(RowButton(0, "+"));
        Engine.Frames(160);                                                // the "full" notice lasts 2.5 s
        // The notice has expired; 4 rifles and 2 medics use 12 + 4 = 16, over by 4.
        Engine.Click(RowButton(1, "+"));                                   // 2 medics: 16 of 12
        Engine.PointerExit(RowButton(1, "+"));
        string shown = Engine.ScreenText();
        Assert.Contains("Force 16 / 12", shown);
        Assert.Contains("Over by 4", shown);
        // Going over capacity turns the fill red while its width stays at 1.
        Assert.Equal(Color.red, fill.GetComponent<Image>().color);
        Assert.Equal(1f, fill.anchorMax.x, 3);

        Engine.Click(RowButton(1, "-"));
        Engine.Click(RowButton(1, "-"));                                   // 0 medics, 4 rifles: 12 of 12
        Assert.DoesNotContain("Over by", Engine.ScreenText());
        // A squad using exactly its capacity is valid.
        Assert.True(StageLauncher.LaunchRun(Run("raid")));                 // a full squad may go

        // Rebooting with the same data path reloads the saved file instead of starting fresh.
        Engine.Boot(Engine.DataPath);                                      // the counts outlive a restart
        Assert.Equal(4, SaveManager.Data.GetSquadCount("rifle"));
        Assert.Equal(0, SaveManager.Data.GetSquadCount("medic"));
        Assert.True(SaveManager.Data.HasSquad);
    }

    [Fact]
    public void SavedCountsReplaceDefaultsWithinEachTypesLimit()
    {
        Engine.Boot();
        UnitData rifle = Unit("rifle"), medic = Unit("medic"), boss = Unit("titan", boss: true);
        // The default of 9 is above the limit of 4.
        ForceConfig.UnitEntry rifleEntry = Entry(rifle, 3, 9, 4);
        ForceConfig force = Force(40, rifleEntry, Entry(medic, 2, 1, 3), Entry(boss, 5, 1, 1));
        // These fields let upgrade levels raise each type's limit, with 6 as the ceiling.
        force.Set("levelsPerExtraCount", 3).Set("maxCountCap", 6);

        Assert.Equal(4, SquadService.GetCount(force, rifle));              // a default above the limit reads as the limit
        Assert.Equal(0, SquadService.GetCount(force, boss));               // a boss not yet recruited is out
        SquadService.SetCount(force, boss, 1);
        Assert.False(SaveManager.Data.HasSquad);                           // and cannot be written

        // Seeding saves rifles as 4, the clamped default, so later default changes no longer
        // matter.
        SquadService.SetCount(force, medic, 3);                            // the first write seeds the others from defaults
        rifleEntry.Set("defaultCount", 1);
        Assert.Equal(4, SquadService.GetCount(force, rifle));
        // 4 rifles × 3 + 3 medics × 2 = 18; the boss adds nothing.
        Assert.Equal(18, SquadService.GetUsed(force));

        SquadService.SetCount(force, rifle, 9);                            // writes are clamped to the limit
        Assert.Equal(4, SaveManager.Data.GetSquadCount("rifle"));
        UnitUpgradeEntry upgrades = SaveManager.Data.GetOrCreateUpgrade("rifle");
        // 4 levels at 3 per extra give one more: limit 5.
        upgrades.AttackLevel = 4;                                          // 4 levels: 1 more per type
        SquadService.SetCount(force, rifle, 9);
        Assert.Equal(5, SquadService.GetCount(force, rifle));
        // The added levels would take the limit past 6, so it stops at the cap.
        upgrades.AttackSpeedLevel = 9;                                     // growth stops at the cap of 6
        SquadService.SetCount(force, rifle, 9);
        Assert.Equal(6, SquadService.GetCount(force, rifle));
        rifleEntry.Set("maxCount", 2);
        // Counts are clamped when read as well as when written: the saved 6 shows as 3.
        force.Set("maxCountCap", 3);                                       // the limit shrinks: the saved 6 reads as 3
        Assert.Equal(3, SquadService.GetCount(force, rifle));

        SaveManager.Data.AddUnlockedBoss("titan");                         // a boss recruited after the squad was saved
        Assert.Equal(0, SquadService.GetCount(force, boss));               // joins the list with none deployed
        // Only deployed types are members; the boss at 0 is not listed.
        Assert.Equal(new[] { rifle, medic }, SquadService.GetMembers(force));
        SquadService.SetCount(force, boss, 1);
        Assert.Equal(1, SquadService.GetCount(force, boss));               // and may be deployed now
    }

    [Fact]
    public void AnEmptySquadIsRefusedButForTheTutorialAndAFacilityRaisesTheCap()
    {
        Engine.Boot();
        UnitData rifle = Unit("rifle");
        // Level 1 of this facility raises the force capacity, from the base 10 to the 15 asserted
        // below.
        var hq = ScriptableObject.CreateInstance<FacilityData>().Set("id", "hq").Set("effect", FacilityEffect.ForceCapacity)
            .Set("levels", new[] { new FacilityLevelRow(0, 5, UpgradeType.Attack, ItemRarity.Common, 0) });
        var catalog = ScriptableObject.CreateInstance<FacilityCatalog>().Set("facilities", new[] { hq });
        // A default of 0 means nobody is deployed until a count is set.
        ForceConfig force = Force(10, Entry(rifle, 3, 0, 5)).Set("facilityCatalog", catalog);
        Publish(force);
        Engine.AddScene(StageLauncher.CoreSceneName, () => new GameObject("BattleCore"));

        Assert.False(SquadService.IsValid(force));                         // nobody deployed
        RunConfig tutorial = Run("tutorial").Set("isTutorial", true);
        Assert.True(StageLauncher.LaunchRun(tutorial));                    // the tutorial brings its own troops
        Assert.Equal(TutorialState.InProgress, TutorialProgress.State);
        // In the tutorial the squad does not limit rifles in battle.
        Assert.Equal(12, SquadService.GetBattleLimit(rifle, GameEvents.CurrentConfig)); // no squad rule in the tutorial

        // 4 × 3 = 12 exceeds the capacity of 10, so a raid would be refused here.
        SquadService.SetCount(force, rifle, 4);                            // 12 of 10

        SaveManager.Data.SetFacilityLevel("hq", 1);                        // HQ level 1: capacity 15
        Assert.Equal(15, SquadService.GetCapacity(force));
        Assert.True(StageLauncher.LaunchRun(Run("raid")));
        // Outside the tutorial the battle limit is the deployed count.
        Assert.Equal(4, SquadService.GetBattleLimit(rifle, GameEvents.CurrentConfig)); // in a raid: as many as deployed
    }
}
