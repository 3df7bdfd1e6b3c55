/*
 * Tests weapon equipping, part synthesis, weapon dismantling and outfit switching against the
 * save, driving them both by UI clicks and by calling the services directly. Each test calls
 * Engine.Boot first, then seeds SaveManager with weapons and items before it builds views or calls
 * services. Assertions read the save through both SaveManager.Data and MetaKit.Saved(), and read
 * on-screen text by its localization keys.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

public class WeaponTests
{
    /// <summary>
    /// The tests expect this Uncommon Attack part both as the synthesis input and as what
    /// dismantling an Uncommon Attack-stat weapon gives back.
    /// </summary>
    private static UpgradePartData AttackUncommon() => MetaKit.Part("atk_u", UpgradeType.Attack, ItemRarity.Uncommon);

    /// <summary>
    /// Every weapon built here has Attack as its main stat, so the expected dismantle refunds and
    /// the attack multiplier checks all concern Attack.
    /// </summary>
    private static WeaponData Weapon(string id, WeaponClass type) =>
        MetaKit.Asset<WeaponData>().Set("id", id).Set("nameKey", "wpn." + id).Set("weaponClass", type).Set("mainStat", UpgradeType.Attack);

    /// <summary>
    /// Every catalog holds the same two weapons, carbine as AR and smg9 as SMG, plus whatever parts
    /// the test passes in.
    /// </summary>
    private static ItemCatalog Items(params UpgradePartData[] parts) => MetaKit.Asset<ItemCatalog>().Set("parts", parts)
        .Set("weapons", new[] { Weapon("carbine", WeaponClass.AR), Weapon("smg9", WeaponClass.SMG) });

    /// <summary>
    /// Only units built through this helper set canEquipWeapon, and the second test expects a plain
    /// unit without it to be refused.
    /// </summary>
    private static UnitData Gunner(string id) => MetaKit.Asset<UnitData>().Set("id", id).Set("canEquipWeapon", true);

    [Fact]
    public void WeaponIsEquippedFromTheSlotThenPartsAreMadeAndItIsDismantled()
    {
        Engine.Boot();
        var attackRare = MetaKit.Part("atk_r", UpgradeType.Attack, ItemRarity.Rare);
        ItemCatalog items = Items(AttackUncommon(), attackRare);
        UnitData ar = Gunner("ar");
        var carbine = new WeaponInstance("carbine", ItemRarity.Uncommon, 0.2f, null);
        SaveManager.AddWeapon(carbine);
        // Three atk_u match the synthesis cost of three that the click further down spends.
        SaveManager.AddItem("atk_u", 3);

        UnitStatsPanelView stats = null;
        TMP_Text weaponName = null;
        // The scene is built inside the load callback, so stats and weaponName are captured in
        // locals for the later assertions.
        MetaKit.Load("HomeScene", () =>
        {
            Transform canvas = MetaKit.Ui("Canvas").AddComponent<Canvas>().transform;
            stats = MetaKit.Ui("Stats", canvas).AddComponent<UnitStatsPanelView>();
            Transform slotRoot = MetaKit.Ui("WeaponSlot", stats.transform).transform;
            weaponName = MetaKit.Text(slotRoot, "Name");
            var slot = slotRoot.gameObject.AddComponent<WeaponSlotPanelView>().Set("weaponName", weaponName)
                .Set("emptyText", MetaKit.Text(slotRoot, "Empty")).Set("chooseButton", MetaKit.Button(slotRoot, "Choose"));
            // The stats panel and the synthesis table share one catalog, so equipped weapons, made
            // parts and dismantle refunds all resolve against the same parts list.
            stats.Set("itemCatalog", items).Set("weaponSlot", slot);
            MetaKit.Ui("Inventory", canvas).AddComponent<InventoryPanel>()
                .Set("table", MetaKit.Asset<PartSynthesisTable>().Set("catalog", items));
        });
        // No weapon is equipped yet, so the slot is expected to show its empty text.
        stats.SetUnit(ar);                                   // the upgrade screen's choice
        Assert.Contains("weapon.none", Engine.ScreenText());

        Assert.True(Engine.ClickButton("weapon.choose"));
        Assert.True(Engine.ClickButton("weapon.equip"));
        // Choosing opens the picker and equipping writes the weapon's Uid under the unit id "ar"
        // in the save.
        Assert.Equal(carbine.Uid, MetaKit.Saved().GetEquippedWeaponUid("ar"));
        Assert.Contains("[weapon.unequip]", Engine.ScreenText());    // the picker redrew
        Assert.True(weaponName.isActiveAndEnabled);                 // the slot shows it
        Assert.DoesNotContain("weapon.none", Engine.ScreenText());
        Assert.True(Engine.ClickButton("options.close"));

        Assert.True(Engine.ClickButton("inv.open"));
        Assert.True(Engine.ClickButton("synth.button"));             // 3 Uncommon -> 1 Rare
        // Traced: 3 atk_u minus the cost of 3 leaves 0, and atk_r goes from 0 to 1.
        Assert.Equal(0, SaveManager.Data.GetItemCount("atk_u"));
        Assert.Equal(1, MetaKit.Saved().GetItemCount("atk_r"));
        Assert.Contains("synth.done", Engine.ScreenText());

        Assert.True(Engine.ClickButton("inv.tab.weapons"));
        Assert.True(Engine.ClickButton("dismantle.button"));
        // The carbine is still worn, so dismantling it is expected to warn before the
        // confirmation.
        Assert.Contains("dismantle.equipped_warn", Engine.ScreenText());
        Assert.True(Engine.ClickButton("dismantle.ok"));
        SaveData saved = MetaKit.Saved();
        Assert.Empty(saved.Weapons);
        Assert.Null(saved.GetEquippedWeaponUid("ar"));
        // Traced: atk_u was 0 after synthesis, and dismantling the Uncommon carbine adds 1.
        Assert.Equal(1, saved.GetItemCount("atk_u"));                  // same line and rarity as the weapon
        Assert.Contains("dismantle.done", Engine.ScreenText());
        Assert.False(weaponName.isActiveAndEnabled);                // the slot heard the weapon go
        Assert.Contains("weapon.none", Engine.ScreenText());

        SaveManager.AddWeapon(new WeaponInstance("smg9", ItemRarity.Uncommon, 0.1f, null));
        // The weapon was added after the tab was drawn, so the tab is clicked again to show it.
        Assert.True(Engine.ClickButton("inv.tab.weapons"));            // redrawn with the new weapon
        Assert.True(Engine.ClickButton("dismantle.bulk.button"));
        Assert.True(Engine.ClickButton("dismantle.ok"));
        Assert.Empty(MetaKit.Saved().Weapons);
        Assert.Contains("dismantle.bulk.done", Engine.ScreenText());   // the result line after the redraw
    }

    [Fact]
    public void EquipFollowsClassAndMovesAWeaponBetweenUnits()
    {
        Engine.Boot();
        ItemCatalog items = Items(AttackUncommon());
        UnitData first = Gunner("first"), second = Gunner("second");
        var smg = new WeaponInstance("smg9", ItemRarity.Uncommon, 0.1f, null);
        var carbine = new WeaponInstance("carbine", ItemRarity.Uncommon, 0.1f, null);
        var spare = new WeaponInstance("carbine", ItemRarity.Uncommon, 0.1f, null);
        SaveManager.AddWeapon(smg);
        SaveManager.AddWeapon(carbine);
        SaveManager.AddWeapon(spare);

        // These refusals come before the listener is attached, so they cannot add entries to the
        // changed list.
        Assert.False(WeaponEquipService.Equip(first, smg, items));                         // an SMG on an AR
        Assert.False(WeaponEquipService.Equip(MetaKit.Asset<UnitData>().Set("id", "x"), carbine, items)); // no weapons at all
        Assert.False(WeaponEquipService.Equip(first, new WeaponInstance("carbine", ItemRarity.Rare, 1f, null), items)); // not owned

        var changed = new List<string>();
        System.Action<string> listen = changed.Add;
        GameEvents.OnWeaponEquipChanged += listen;
        Assert.True(WeaponEquipService.Equip(first, carbine, items));
        Assert.True(WeaponEquipService.Equip(second, carbine, items));                      // taken from the first
        GameEvents.OnWeaponEquipChanged -= listen;
        // Equipping the first unit raises "first"; moving the carbine to the second raises
        // "second", then "first" again for the unit that lost it.
        Assert.Equal(new[] { "first", "second", "first" }, changed);
        Assert.Null(MetaKit.Saved().GetEquippedWeaponUid("first"));
        Assert.Equal(carbine.Uid, MetaKit.Saved().GetEquippedWeaponUid("second"));
        WeaponEquipService.GetMultipliers("second", items, out float attack, out float interval, out _);
        // The carbine's bonus of 0.1 on its Attack main stat gives an attack multiplier of 1 + 0.1
        // = 1.1, while interval stays at 1.
        Assert.Equal(1.1f, attack, 4);
        Assert.Equal(1f, interval);

        // Bulk dismantling leaves the worn weapon alone; an instance already gone gives nothing.
        Assert.Equal(2, WeaponDismantleService.DismantleAllUnequipped(items, null));
        Assert.Equal(carbine.Uid, Assert.Single(SaveManager.Data.Weapons).Uid);
        Assert.Equal(2, SaveManager.Data.GetItemCount("atk_u"));
        // The spare was already dismantled above, so a second attempt fails and refunds nothing.
        Assert.False(WeaponDismantleService.TryDismantle(spare, items, out _, out _));
        Assert.Equal(2, SaveManager.Data.GetItemCount("atk_u"));
    }

    [Fact]
    public void SynthesisNeedsTheFullCostAndARarityAbove()
    {
        Engine.Boot();
        var legendary = MetaKit.Part("atk_l", UpgradeType.Attack, ItemRarity.Legendary);
        var rangeCommon = MetaKit.Part("rng_c", UpgradeType.Range, ItemRarity.Common);
        UpgradePartData uncommon = AttackUncommon();
        var table = MetaKit.Asset<PartSynthesisTable>().Set("catalog", Items(uncommon, legendary, rangeCommon));
        SaveManager.AddItem("atk_u", 2);
        SaveManager.AddItem("atk_l", 9);
        SaveManager.AddItem("rng_c", 9);

        // Each refusal must leave the counts untouched, which the checks below confirm, so no
        // failed attempt spends part of its cost.
        Assert.False(PartSynthesisService.TrySynthesize(table, uncommon, out _));   // 2 of 3
        Assert.False(PartSynthesisService.TrySynthesize(table, legendary, out _));        // nothing above
        Assert.False(PartSynthesisService.TrySynthesize(table, rangeCommon, out _));      // no Uncommon range part
        Assert.Equal(2, SaveManager.Data.GetItemCount("atk_u"));
        Assert.Equal(9, SaveManager.Data.GetItemCount("atk_l"));
        Assert.Equal(9, SaveManager.Data.GetItemCount("rng_c"));
    }

    [Fact]
    public void OutfitSwitcherWrapsToTheStandardOutfitAndKeepsIt()
    {
        Engine.Boot();
        var swim = MetaKit.Asset<OutfitData>().Set("id", "swim").Set("nameKey", "outfit.swim");
        // Only one outfit is listed, yet the counter shows two entries: the standard outfit counts
        // as the first and swim as the second.
        var unit = MetaKit.Asset<UnitData>().Set("id", "elena").Set("outfits", new[] { swim }).Set("defaultOutfit", swim);
        var boss = MetaKit.Asset<BossData>().Set("id", "boss").Set("outfits", new[] { swim });

        GameObject root = MetaKit.Ui("OutfitSwitcher");
        // In Unity, adding a component to an inactive object defers its Awake and OnEnable until
        // activation, so the switcher wakes with its fields already set.
        root.SetActive(false);
        GameObject panel = MetaKit.Ui("Panel", root.transform);
        Button next = MetaKit.Button(panel.transform, "Next");
        var switcher = root.AddComponent<OutfitSwitcherView>().Set("panel", panel).Set("nextButton", next)
            .Set("nameText", MetaKit.Text(panel.transform, "Name")).Set("countText", MetaKit.Text(panel.transform, "Count"));
        root.SetActive(true);

        switcher.SetUnit(unit);
        Assert.Contains("outfit.swim\n2 / 2", Engine.ScreenText());       // the default outfit before any choice
        // Next from entry 2 of 2 wraps to entry 1, the standard outfit.
        Engine.Click(next.gameObject);
        Assert.Contains("outfit.standard\n1 / 2", Engine.ScreenText());
        Assert.Equal(OutfitSelection.StandardOutfitId, MetaKit.Saved().GetOutfitId("elena"));   // not empty: that means the default
        // Index 0 is the standard outfit, matching the "1 / 2" shown.
        Assert.Equal(0, OutfitSelection.GetSelectedIndex(unit));

        // The boss is expected to hide the panel instead of offering outfits.
        switcher.SetUnit(boss);                                            // not recruited: nothing to change
        Assert.False(panel.activeSelf);
    }
}
