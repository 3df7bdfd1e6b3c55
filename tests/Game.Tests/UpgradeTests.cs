using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

/// <summary>UI pieces and data the meta screens' tests (jobs 18-20) build, as the editor holds them.</summary>
static class MetaKit
{
    /// <summary>
    /// Each call makes a fresh asset, so no test shares data with another.
    /// </summary>
    public static T Asset<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();

    public static GameObject Ui(string name, Transform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Passing false keeps the child's local layout instead of converting it to keep its world
        // position.
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    public static TMP_Text Text(Transform parent, string name)
    {
        return Ui(name, parent).AddComponent<TextMeshProUGUI>();
    }

    public static Button Button(Transform parent, string name)
    {
        GameObject go = Ui(name, parent);
        go.AddComponent<Image>();
        // The label carries the button's own name, so the row can read "Attack" from the button's
        // child text.
        Text(go.transform, "Label").text = name;
        return go.AddComponent<Button>();
    }

    public static UpgradePartData Part(string id, UpgradeType line, ItemRarity rarity)
    {
        return Asset<UpgradePartData>().Set("id", id).Set("line", line).Set("rarity", rarity);
    }

    /// <summary>The save as it stands on disk.</summary>
    public static SaveData Saved() => JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveManager.FilePath));

    public static void Load(string scene, System.Action build)
    {
        // The builder is registered under the scene name before loading, so the load finds what to
        // build.
        Engine.AddScene(scene, build);
        SceneManager.LoadScene(scene);
        // One frame runs so the screens have drawn before the test reads them.
        Engine.Frame();
    }
}

public class UpgradeTests
{
    // Cap 5 with the default grades: Lv1 is "C", which asks for an Uncommon part of the line.
    private static MetaUpgradeData Data(GameBalanceConfig config, ItemCatalog items, LimitBreakConfig limitBreak = null)
    {
        var parts = MetaKit.Asset<PartRequirementTable>().Set("catalog", items).Set("gradeTable", MetaKit.Asset<GradeTable>());
        // Level 0→1 costs 30, 1→2 costs 60 and 2→3 costs 90. Every later step also costs 90, the
        // table's last entry.
        return MetaKit.Asset<MetaUpgradeData>().Set("balanceConfig", config).Set("costTable", new[] { 30, 60, 90 })
            .Set("partRequirements", parts).Set("limitBreak", limitBreak);
    }

    private static GameBalanceConfig Config() => MetaKit.Asset<GameBalanceConfig>().Set("metaMaxLevel", 5);

    [Fact]
    public void UpgradeScreenRaisesAStatAndBreaksABossLimit()
    {
        Engine.Boot();
        GameBalanceConfig config = Config();
        var items = MetaKit.Asset<ItemCatalog>().Set("parts", new[] { MetaKit.Part("atk_u", UpgradeType.Attack, ItemRarity.Uncommon) });
        var limitBreak = MetaKit.Asset<LimitBreakConfig>().Set("maxBreaks", 2).Set("costs", new[] { 5, 10 });
        MetaUpgradeData data = Data(config, items, limitBreak);
        var ar = MetaKit.Asset<UnitData>().Set("id", "ar");
        var boss = MetaKit.Asset<BossData>().Set("id", "boss").Set("shardsRequired", 10);
        SaveManager.AddMetaPoints(100);
        SaveManager.AddItem("atk_u", 1);
        SaveManager.MarkBossUnlocked("boss");
        // First break costs 5, so the surplus of 6 leaves 1 after it, below the second cost of 10.
        SaveManager.AddBossShards("boss", 16);                      // 6 over the unlock

        Button attack = null;
        TMP_Text grade = null;
        UnitStatsPanelView stats = null;
        MetaKit.Load("HomeScene", () =>
        {
            new GameObject("Bootstrap").AddComponent<GameBootstrap>().Set("config", config);
            Transform screen = MetaKit.Ui("UpgradeScreen").transform;
            Transform list = MetaKit.Ui("List", screen).transform;
            Button template = MetaKit.Button(list, "UnitButton");
            var select = template.gameObject.AddComponent<UnitSelectButton>().Set("button", template);
            var row = MetaKit.Ui("Row", screen).AddComponent<UpgradeRowView>();
            attack = MetaKit.Button(row.transform, "Attack");
            grade = MetaKit.Text(row.transform, "AttackGrade");
            row.Set("upgradeData", data).Set("unit", ar).Set("gradeTable", MetaKit.Asset<GradeTable>())
                .Set("attackButton", attack).Set("attackLabel", attack.GetComponentInChildren<TMP_Text>()).Set("attackGrade", grade);
            stats = MetaKit.Ui("Stats", screen).AddComponent<UnitStatsPanelView>().Set("upgradeData", data);
            screen.gameObject.AddComponent<UpgradeScreenController>().Set("units", new List<UnitData> { ar })
                .Set("catalog", MetaKit.Asset<StageCatalog>().Set("extraBosses", new[] { boss }))
                .Set("upgradeRow", row).Set("statsPanel", stats).Set("buttonContainer", list).Set("buttonTemplate", select);
        });

        // Level 0 shows grade "D" before any purchase.
        Assert.Equal("D", grade.text);
        Assert.True(attack.interactable);
        Engine.Click(attack.gameObject);
        // 100 points minus the level 0→1 cost of 30.
        Assert.Equal(70, SaveManager.Data.MetaPoints);
        Assert.Equal(0, SaveManager.Data.GetItemCount("atk_u"));
        Assert.Equal(1, MetaKit.Saved().FindUpgrade("ar").AttackLevel);
        Assert.Equal("C", grade.text);

        // The list names each copy of the template after the unit id. The boss gets a button
        // because it is unlocked.
        Engine.Click(GameObject.Find("UnitButton_boss"));
        LimitBreakBandView band = stats.GetComponentInChildren<LimitBreakBandView>();
        Assert.NotNull(band);
        Assert.Contains("6 / 5", Engine.ScreenText());
        Assert.True(Engine.ClickButton("limitbreak.button"));
        Assert.Equal(1, MetaKit.Saved().FindUpgrade("boss").LimitBreakCount);
        Assert.Equal(16, SaveManager.Data.GetBossShards("boss"));   // shards stay; the surplus shrinks
        // One filled and one empty star, out of two breaks.
        Assert.Contains("★☆", Engine.ScreenText());
        Assert.Contains("[limitbreak.button] (disabled)", Engine.ScreenText());   // 1 left, 10 needed
    }

    [Fact]
    public void UpgradeIsRefusedWhenShortCappedOrLocked()
    {
        Engine.Boot();
        GameBalanceConfig config = Config();
        var items = MetaKit.Asset<ItemCatalog>().Set("parts", new[] { MetaKit.Part("atk_u", UpgradeType.Attack, ItemRarity.Uncommon) });
        MetaUpgradeData data = Data(config, items);
        var ar = MetaKit.Asset<UnitData>().Set("id", "ar");
        var boss = MetaKit.Asset<BossData>().Set("id", "boss");
        SaveManager.AddMetaPoints(100);

        // No part: refused before any point is spent.
        Assert.False(MetaUpgradeService.CanUpgradeNow(ar, UpgradeType.Attack, data));
        Assert.False(MetaUpgradeService.TryUpgrade("ar", UpgradeType.Attack, data));
        Assert.Equal(100, SaveManager.Data.MetaPoints);

        // Range needs no part at Lv1 here (no Uncommon range part in the catalog): points alone do.
        Assert.True(MetaUpgradeService.TryUpgrade("ar", UpgradeType.Range, data));
        Assert.Equal(70, SaveManager.Data.MetaPoints);

        // Too few points: the part is kept.
        SaveManager.AddItem("atk_u", 1);
        // 70 minus 50 leaves 20, short of the 60 that level 1→2 costs.
        SaveManager.Data.TrySpendMetaPoints(50);
        Assert.False(MetaUpgradeService.TryUpgrade("ar", UpgradeType.Attack, data));
        Assert.Equal(1, SaveManager.Data.GetItemCount("atk_u"));

        // At the cap nothing more is bought; the table's last cost serves past its end.
        SaveManager.AddMetaPoints(1000);
        for (int i = 0; i < 4; i++) Assert.True(MetaUpgradeService.TryUpgrade("ar", UpgradeType.Range, data));
        // Levels 1→5 cost 60, 90, 90 and 90, leaving 270.
        Assert.Equal(1020 - 60 - 90 - 90 - 90, SaveManager.Data.MetaPoints);
        Assert.False(MetaUpgradeService.TryUpgrade("ar", UpgradeType.Range, data));
        Assert.Equal(5, MetaKit.Saved().FindUpgrade("ar").RangeLevel);

        // A boss waits for its unlock.
        Assert.False(MetaUpgradeService.CanUpgradeNow(boss, UpgradeType.Range, data));
        SaveManager.MarkBossUnlocked("boss");
        Assert.True(MetaUpgradeService.CanUpgradeNow(boss, UpgradeType.Range, data));

        // Levels above a lowered cap go back to it, and their cost comes back as points.
        SaveManager.Data.GetOrCreateUpgrade("boss").AttackLevel = 7;
        int before = SaveManager.Data.MetaPoints;
        MetaUpgradeService.ReturnLevelsOverCap(data);
        // Levels 6 and 7 each refund 90, since both lie past the table's end.
        Assert.Equal(before + 90 + 90, SaveManager.Data.MetaPoints);
        Assert.Equal(5, MetaKit.Saved().FindUpgrade("boss").AttackLevel);
    }

    [Fact]
    public void LimitBreakSpendsOnlyTheSurplusOverTheUnlock()
    {
        Engine.Boot();
        var config = MetaKit.Asset<LimitBreakConfig>().Set("maxBreaks", 3).Set("costs", new[] { 4, 6 });
        var boss = MetaKit.Asset<BossData>().Set("id", "boss").Set("shardsRequired", 10);
        SaveManager.AddBossShards("boss", 30);

        Assert.False(LimitBreakService.TryBreak(boss, config));         // not recruited yet
        SaveManager.MarkBossUnlocked("boss");
        // 30 shards minus the 10 the unlock needs.
        Assert.Equal(20, LimitBreakService.GetSurplusShards(boss, config));
        Assert.True(LimitBreakService.TryBreak(boss, config));
        Assert.True(LimitBreakService.TryBreak(boss, config));
        // 20 minus the costs 4 and 6.
        Assert.Equal(10, LimitBreakService.GetSurplusShards(boss, config));
        Assert.True(LimitBreakService.TryBreak(boss, config));
        Assert.Equal(4, LimitBreakService.GetSurplusShards(boss, config)); // past the table: its last cost
        Assert.False(LimitBreakService.TryBreak(boss, config));         // at the cap, shards or not
    }
}
