/*
 * Tests the lab's facilities. The first test builds the home scene by hand through MetaKit: a
 * LabPanel with category tabs and a row template, a LabFacilityPanel sheet, and a navigator with
 * just those two screens. It then clicks from the list into a facility, upgrades it, goes back,
 * and loads BattleCore to see the bonus in the starting funds. The second test calls
 * FacilityService directly to check the unlock by extractions, the point and part costs, the top
 * level and the summed bonus.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

public class LabTests
{
    private static FacilityData Facility(string id, FacilityEffect effect, params FacilityLevelRow[] levels) =>
        MetaKit.Asset<FacilityData>().Set("id", id).Set("nameKey", "lab." + id).Set("effect", effect).Set("levels", levels);

    private static HomeScreenEntry Screen(HomeScreenId id, params GameObject[] objects) =>
        new HomeScreenEntry().Set("screen", id).Set("objects", objects);

    [Fact]
    public void LabRowOpensTheFacilityWhoseUpgradeIsSavedAndCountsInBattle()
    {
        Engine.Boot();
        // The asserts bear out each FacilityLevelRow as point cost, bonus, part upgrade type, part
        // rarity and part count. Level 1 costs 50 points and one uncommon attack part and adds
        // 100; level 2 costs 500.
        var incubator = Facility("incubator", FacilityEffect.StartingFunds,
            new FacilityLevelRow(50, 100, UpgradeType.Attack, ItemRarity.Uncommon, 1),
            new FacilityLevelRow(500, 200, UpgradeType.Attack, ItemRarity.Uncommon, 0));
        var items = MetaKit.Asset<ItemCatalog>().Set("parts", new[] { MetaKit.Part("atk_u", UpgradeType.Attack, ItemRarity.Uncommon) });
        var catalog = MetaKit.Asset<FacilityCatalog>().Set("facilities", new[] { incubator }).Set("itemCatalog", items);
        // Starting funds of 500 plus level 1's bonus of 100 give the 600 checked in battle.
        var config = MetaKit.Asset<GameBalanceConfig>().Set("startingFunds", 500)
            .Set("forceConfig", MetaKit.Asset<ForceConfig>().Set("facilityCatalog", catalog));
        SaveManager.AddMetaPoints(200);
        SaveManager.AddItem("atk_u", 1);

        GameObject lab = null, sheet = null;
        // Requested before loading so the navigator opens on Lab instead of its default.
        HomeEntry.Request(HomeScreenId.Lab);
        MetaKit.Load("HomeScene", () =>
        {
            new GameObject("Bootstrap").AddComponent<GameBootstrap>().Set("config", config);
            lab = MetaKit.Ui("Lab");
            Transform list = MetaKit.Ui("List", lab.transform).transform;
            Button template = MetaKit.Button(list, "Row");
            template.gameObject.AddComponent<LabFacilityRowView>().Set("button", template)
                .Set("nameLabel", MetaKit.Text(template.transform, "Name")).Set("statusLabel", MetaKit.Text(template.transform, "Status"));
            // Tabs in this order; a StartingFunds facility is listed under Supply, not under the
            // first tab.
            var tabs = System.Array.ConvertAll(new[] { "Combat", "Squad", "Supply", "Intel" }, tab => MetaKit.Button(lab.transform, tab));
            lab.AddComponent<LabPanel>().Set("catalog", catalog).Set("categoryTabs", tabs).Set("rowContainer", list).Set("rowTemplate", template.GetComponent<LabFacilityRowView>());

            sheet = MetaKit.Ui("LabFacility");
            sheet.AddComponent<LabFacilityPanel>().Set("catalog", catalog).Set("nameLabel", MetaKit.Text(sheet.transform, "Name"))
                .Set("partLabel", MetaKit.Text(sheet.transform, "Part"))
                .Set("upgradeButton", MetaKit.Button(sheet.transform, "Upgrade")).Set("backButton", MetaKit.Button(sheet.transform, "Back"));
            new GameObject("HomeNavigator").AddComponent<HomeNavigator>()
                .Set("screens", new[] { Screen(HomeScreenId.Lab, lab), Screen(HomeScreenId.LabFacility, sheet) });
        });
        Assert.True(lab.activeSelf);
        Assert.False(sheet.activeSelf);
        Assert.DoesNotContain("lab.incubator", Engine.ScreenText());   // the combat tab comes first
        Assert.True(Engine.ClickButton("Supply"));
        // Its status is ready because 200 points and one part cover level 1.
        Assert.Contains("lab.incubator\nlab.ready", Engine.ScreenText());

        // The first row made from the template is found by the name Facility_0.
        Engine.Click(GameObject.Find("Facility_0"));
        Assert.Same(incubator, LabSelection.Facility);
        Assert.False(lab.activeSelf);
        Assert.Contains("lab.incubator", Engine.ScreenText());
        Assert.Contains("upgrade.part_need", Engine.ScreenText());

        Assert.True(Engine.ClickButton("Upgrade"));
        // Saved reads the stored save, so the checks below prove the upgrade was written out.
        SaveData saved = MetaKit.Saved();
        Assert.Equal(1, saved.GetFacilityLevel("incubator"));
        // 200 points minus level 1's cost of 50.
        Assert.Equal(150, saved.MetaPoints);
        Assert.Equal(0, saved.GetItemCount("atk_u"));
        Assert.Contains("[Upgrade] (disabled)", Engine.ScreenText());     // Lv2 costs 500

        Assert.True(Engine.ClickButton("Back"));
        Assert.True(lab.activeSelf);
        Assert.Contains("lab.incubator", Engine.ScreenText());          // back on the facility's tab
        // The next level costs 500 against 150 points, so the row is no longer ready.
        Assert.DoesNotContain("lab.ready", Engine.ScreenText());

        // BattleCore is loaded with the same config, so the economy reads the saved facility
        // level.
        MetaKit.Load("BattleCore", () =>
        {
            new GameObject("Bootstrap").AddComponent<GameBootstrap>().Set("config", config);
            new GameObject("Economy").AddComponent<EconomyManager>();
        });
        Assert.Equal(600, EconomyManager.Instance.Funds);
    }

    [Fact]
    public void FacilityUpgradeWaitsForItsRaidPointsAndPartsAndStopsAtTheTop()
    {
        Engine.Boot();
        var run = MetaKit.Asset<RunConfig>().Set("id", "run_a");
        var depot = Facility("depot", FacilityEffect.StartingFunds,
            new FacilityLevelRow(10, 30, UpgradeType.Range, ItemRarity.Rare, 2)).Set("requiredRun", run).Set("requiredExtractions", 2);
        var cache = Facility("cache", FacilityEffect.StartingFunds, new FacilityLevelRow(10, 20, UpgradeType.Range, ItemRarity.Rare, 0));
        var items = MetaKit.Asset<ItemCatalog>().Set("parts", new[] { MetaKit.Part("rng_r", UpgradeType.Range, ItemRarity.Rare) });
        var catalog = MetaKit.Asset<FacilityCatalog>().Set("facilities", new[] { depot, cache }).Set("itemCatalog", items);
        SaveManager.AddMetaPoints(100);
        SaveManager.AddItem("rng_r", 2);
        SaveManager.Data.ReportExtraction("run_a");

        Assert.False(FacilityService.TryUpgrade(depot, catalog));        // 1 of 2 extractions
        SaveManager.Data.ReportExtraction("run_a");
        // Spending one part leaves one of the two needed while the unlock is now met.
        SaveManager.Data.TrySpendItem("rng_r", 1);
        Assert.True(FacilityService.IsUnlocked(depot));
        Assert.False(FacilityService.TryUpgrade(depot, catalog));        // 1 of 2 parts
        // A failed upgrade takes no points.
        Assert.Equal(100, SaveManager.Data.MetaPoints);
        SaveManager.AddItem("rng_r", 1);
        Assert.True(FacilityService.TryUpgrade(depot, catalog));
        // The successful upgrade used both parts and 10 points.
        Assert.Equal(0, SaveManager.Data.GetItemCount("rng_r"));

        Assert.False(FacilityService.TryUpgrade(depot, catalog));        // at the top: no level beyond
        Assert.Equal(90, SaveManager.Data.MetaPoints);

        // 90 minus 85 leaves 5 points.
        SaveManager.Data.TrySpendMetaPoints(85);
        Assert.False(FacilityService.TryUpgrade(cache, catalog));        // 5 points, 10 needed
        SaveManager.AddMetaPoints(5);
        Assert.True(FacilityService.TryUpgrade(cache, catalog));
        // 30 from depot plus 20 from cache.
        Assert.Equal(50, FacilityService.GetBonus(catalog, FacilityEffect.StartingFunds));   // both facilities add up
        // No facility has this effect, so its bonus is 0.
        Assert.Equal(0, FacilityService.GetBonus(catalog, FacilityEffect.ExtraSecure));
    }
}
