/*
 * Tests for the raid loop: a BattleScene run from a RunConfig, its seeded waves bought from an
 * enemy budget, and the cards, events and retreat points offered between waves. They also track
 * the loot that is insured, carried home or lost. Each battle test builds ScriptableObject assets
 * in code, sets their fields by name and opens the run. It then places one rifle that kills the 10
 * HP grunts and advances frames until a screen text shows or a RunRewardSummary is delivered.
 * Static GameEvents handlers are removed in finally blocks. The last test calls WaveGenerator
 * directly without running a battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>Job 13: the raid loop (WaveManager with RunState active) from the sortie to the loot brought home.</summary>
public class RaidTests
{
    /// <summary>
    /// Every call makes a new instance, so no two tests share an asset object.
    /// </summary>
    private static T Asset<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();

    /// <summary>A raid of grunts (cost 20 each from a flat budget of 40, no growth), a fixed seed, short prepare times.</summary>
    internal static RunConfig Raid(params EnemyPoolData.EnemyEntry[] enemies)
    {
        // 40 / 20 gives two enemies in each ordinary wave, the count the first test expects for
        // waves 1 and 3.
        return Asset<RunConfig>().Set("id", "run_test").Set("baseStage", BattleScene.MakeStage("raid_base"))
            .Set("enemyPool", Asset<EnemyPoolData>().Set("enemies", enemies))
            .Set("fixedSeed", 7).Set("prepareDuration", 1f).Set("baseBudget", 40f).Set("budgetGrowthPerWave", 0f).Set("statGrowthPerWave", 0f);
    }

    /// <summary>
    /// Other entry fields, such as firstWave, can still be set on the returned entry.
    /// </summary>
    internal static EnemyPoolData.EnemyEntry Entry(UnitData enemy, int cost = 20)
    {
        return new EnemyPoolData.EnemyEntry().Set("enemy", enemy).Set("cost", cost);
    }

    private static RunCardData Card(string name, RunCardEffect effect, float value)
    {
        // The description is empty, so a card's button reads "[name / text]", with run.card.gain
        // filled by the effect name as {0} and the value × 100 as {1}, e.g. 0.5 → "+50% ATK".
        return Asset<RunCardData>().Set("displayName", name).Set("description", "").Set("effect", effect).Set("effectValue", value);
    }

    private static void AddStrings()
    {
        BattleScene.AddUiStrings();
        // The strings are registered for whatever locale is selected at the time, so the button
        // texts the tests click are these English ones.
        string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code;
        Engine.AddStrings("UI", code, new Dictionary<string, string>
        {
            ["run.card.gain"] = "+{1}% {0}",
            ["run.effect.attack"] = "ATK",
            ["run.effect.attack_speed"] = "SPD",
            ["run.card.skip_loot"] = "Skip (+{0} loot)",
            ["event.horde.title"] = "HORDE AHEAD",
            ["event.accept"] = "TAKE IT",
            ["run.retreat.advance"] = "ADVANCE",
            ["run.retreat.retreat"] = "RETREAT",
        });
    }

    /// <summary>Counts the enemies that come, wave by wave (the retreat battle counts as its own wave).</summary>
    private static Action<Unit> CountEnemies(Dictionary<int, int> perWave)
    {
        return unit =>
        {
            if (unit.Faction != Faction.Enemy) return;
            // TryGetValue leaves n at 0 for a wave not seen yet, so the first enemy of a wave
            // stores 1. Spawns of other factions, such as the placed rifle, are skipped.
            perWave.TryGetValue(RunState.CurrentWave, out int n);
            perWave[RunState.CurrentWave] = n + 1;
        };
    }

    [Fact]
    public void RaidWavesComeFromTheBudgetCardsAndEventsApplyAndARetreatBringsTheLootHome()
    {
        Engine.Boot();
        AddStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        RunEventData horde = Asset<RunEventData>().Set("id", "horde").Set("type", RunEventType.Horde).Set("chance", 1f);
        // Six waves with a retreat point every second wave, a choice of two cards after each wave,
        // 30 loot for skipping a card, and a horde offered every time (chance 1).
        RunConfig run = Raid(Entry(grunt)).Set("maxWaves", 6).Set("retreatInterval", 2)
            .Set("cardInterval", 1).Set("cardChoiceCount", 2).Set("cardSkipLoot", 30)
            .Set("cardPool", new[] { Card("Sharp", RunCardEffect.Attack, 0.5f), Card("Quick", RunCardEffect.AttackSpeed, 0.5f) })
            .Set("events", new[] { horde });
        var perWave = new Dictionary<int, int>();
        Action<Unit> count = CountEnemies(perWave);
        RunRewardSummary summary = null;
        Action<RunRewardSummary> settled = s => summary = s;
        var bounties = new List<int>();
        Action<Vector3, int> paid = (at, amount) => bounties.Add(amount);
        // The handlers are attached before the run opens, so the spawns of wave 1 are counted too.
        GameEvents.OnUnitSpawned += count;
        GameEvents.OnRunRewardReady += settled;
        GameEvents.OnBountyPaid += paid;
        try
        {
            BattleScene b = BattleScene.OpenRun(run, placeable: new[] { rifle });
            Assert.True(RunState.IsActive);
            Assert.Equal(7, RunState.Seed);
            b.PlaceByCard(rifle, 1);
            Unit shooter = b.Base.GetSlotUnit(1);

            // Wave 1 cleared: two cards to choose from; the player takes the attack card.
            Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("[Sharp / +50% ATK]"), 1200));
            Assert.Contains("[Quick / +50% SPD]", Engine.ScreenText());
            Assert.True(Engine.ClickButton("Sharp / +50% ATK"));
            // 50 × 1.5 = 75 on the rifle that was already placed, so a chosen card reaches units
            // on the field.
            Assert.Equal(75f, shooter.CurrentAttack);

            // The other effects reach the units too: speed bought with a quarter of the range, and bounty.
            RunBuffs.Add(Card("Quick", RunCardEffect.AttackSpeed, 1f).Set("costEffect", RunCardEffect.Range).Set("costValue", 0.25f));
            RunBuffs.Add(Card("Rich", RunCardEffect.Bounty, 1f));
            Assert.Equal(0.25f, shooter.CurrentAttackInterval, 3);              // 0.5 s at twice the speed
            Assert.Equal(30f, shooter.AttackRange, 3);
            // Cleared so that only the bounties of wave 2 are checked.
            bounties.Clear();

            // Then the horde is offered for wave 2, and taken: half as many enemies again.
            Engine.Frame();
            Assert.Contains("HORDE AHEAD", Engine.ScreenText());
            // Taking the horde makes wave 2 three grunts, 2 × 1.5.
            Assert.True(Engine.ClickButton("TAKE IT"));

            // Wave 2 cleared: this time the card is skipped for loot, then the retreat point comes.
            Assert.True(Engine.FramesUntil(() => Engine.ClickButton("Skip (+30 loot)"), 1200));
            Assert.Equal(new[] { 20, 20, 20 }, bounties);                       // 10 a grunt, doubled
            Engine.Frame();
            Assert.Contains("[ADVANCE]", Engine.ScreenText());
            Assert.Equal(50 + 75 + 30, RunLoot.Unsecured);                       // wave loot, the horde's ×1.5, the skip
            Assert.True(Engine.ClickButton("RETREAT"));
            // 10% of 155 is 15.5, and 15 goes straight to MetaPoints when retreating.
            Assert.Equal(15, SaveManager.Data.MetaPoints);                        // 10% insured at once

            // The retreat battle, then home with the rest.
            Assert.True(Engine.FramesUntil(() => summary != null, 1200));
        }
        finally
        {
            GameEvents.OnUnitSpawned -= count;
            GameEvents.OnRunRewardReady -= settled;
            GameEvents.OnBountyPaid -= paid;
        }
        // Wave 3 is the retreat battle, with the normal two grunts.
        Assert.Equal(new Dictionary<int, int> { [1] = 2, [2] = 3, [3] = 2 }, perWave);
        Assert.Equal(RunOutcome.Retreated, RunState.Outcome);
        Assert.True(summary.IsVictory);
        // 155 − 15 insured = 140 carried, so MetaPoints end at 15 + 140. A retreat counts as a
        // victory and as one extraction for run_test.
        Assert.Equal(140, summary.Carried);
        Assert.Equal(155, SaveManager.Data.MetaPoints);
        Assert.Equal(1, SaveManager.Data.GetExtractedCount("run_test"));
    }

    [Fact]
    public void MarketSpendsUnsecuredLootASecuredPartSurvivesAndADefeatCutsTheRest()
    {
        Engine.Boot();
        AddStrings();
        string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code;
        Engine.AddStrings("UI", code, new Dictionary<string, string> { ["market.buy"] = "BUY {0}", ["event.market.short"] = "SHORT {0}" });
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        var scope = Asset<UpgradePartData>().Set("id", "scope").Set("rarity", ItemRarity.Rare);
        // One part drops every wave, all the rarity weight sits on a single rarity, and the
        // catalog's only part is the Rare scope.
        var drops = Asset<ItemDropTable>().Set("catalog", Asset<ItemCatalog>().Set("parts", new[] { scope }))
            .Set("dropsPerWave", 1f).Set("rarityWeights", new[] { 0f, 0f, 1f, 0f, 0f });
        // A box is paid for with unsecured loot and yields a part of the given rarity. The big one
        // costs more than this run ever holds.
        var small = new BlackMarketBox("box.small", 30, ItemRarity.Rare);
        var big = new BlackMarketBox("box.big", 1000, ItemRarity.Rare);
        RunEventData market = Asset<RunEventData>().Set("id", "market").Set("type", RunEventType.BlackMarket)
            .Set("chance", 1f).Set("acceptKey", "market.buy").Set("marketBoxes", new[] { small, big });
        // retreatInterval 1 brings a retreat point after every wave, and with it the market. A
        // stat growth of 100 per wave makes wave 2 too strong for one rifle.
        RunConfig run = Raid(Entry(grunt)).Set("maxWaves", 3).Set("retreatInterval", 1)
            .Set("statGrowthPerWave", 100f)                                         // wave 2 overruns the defence
            .Set("itemDropTable", drops).Set("events", new[] { market });
        RunRewardSummary summary = null;
        Action<RunRewardSummary> settled = s => summary = s;
        GameEvents.OnRunRewardReady += settled;
        try
        {
            BattleScene b = BattleScene.OpenRun(run, placeable: new[] { rifle });
            b.PlaceByCard(rifle, 1);

            // Wave 1 cleared (50 loot, one scope found): the market opens at the retreat point.
            Assert.True(Engine.FramesUntil(() => Engine.ScreenText().Contains("[box.small]"), 1200));
            Assert.Contains("[box.big] (disabled)", Engine.ScreenText());    // 1000 is more than the 50 carried
            Assert.Contains("SHORT 1000", Engine.ScreenText());
            Assert.Contains("BUY 30", Engine.ScreenText());
            // 50 − 30 leaves 20 unsecured, and the box adds a second part.
            Assert.True(Engine.ClickButton("box.small"));
            Assert.Equal(20, RunLoot.Unsecured);
            Assert.Equal(2, RunItems.TotalCount);

            // The retreat point: one scope is picked to secure, and the raid goes on.
            Engine.Frame();
            // Advancing secures one chosen scope and insures 10% of 20 = 2.
            Assert.True(Engine.ClickButton("ADVANCE"));
            Assert.Equal(1, SaveManager.Data.GetItemCount("scope"));
            Assert.Equal(2, SaveManager.Data.MetaPoints);                    // 10% of 20 insured

            Assert.True(Engine.FramesUntil(() => summary != null, 3000));
        }
        finally
        {
            GameEvents.OnRunRewardReady -= settled;
        }
        // After the wipe, the 18 left pay 15% = 2.7, of which 2 is carried and 16 is lost along
        // with the unsecured scope. MetaPoints come to 2 + 2 = 4, the secured scope stays, and no
        // extraction is counted.
        Assert.Equal(RunOutcome.Wiped, RunState.Outcome);
        Assert.False(summary.IsVictory);
        Assert.Equal(2, summary.Carried);                                    // 15% of the 18 left
        Assert.Equal(16, summary.Lost);
        Assert.Equal(1, summary.LostParts);
        Assert.Equal(4, SaveManager.Data.MetaPoints);
        Assert.Equal(1, SaveManager.Data.GetItemCount("scope"));
        Assert.Equal(0, SaveManager.Data.GetExtractedCount("run_test"));
    }

    [Fact]
    public void AcceptedBountyComesStrongerAndPaysInPartsAndTheLastWaveCompletesTheRaid()
    {
        Engine.Boot();
        AddStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        var scope = Asset<UpgradePartData>().Set("id", "scope").Set("rarity", ItemRarity.Rare);
        // No wave drops, so every part in this test comes from the bounty.
        var drops = Asset<ItemDropTable>().Set("catalog", Asset<ItemCatalog>().Set("parts", new[] { scope }))
            .Set("dropsPerWave", 0f).Set("rarityWeights", new[] { 1f, 1f, 1f, 0f, 0f });
        // The bounty marks one wave-2 enemy, multiplies its HP by 20 and pays two drops of at
        // least Rare.
        RunEventData bounty = Asset<RunEventData>().Set("id", "bounty").Set("type", RunEventType.Bounty).Set("chance", 1f)
            .Set("bountyHpMultiplier", 20f).Set("bountyRewardDrops", 2).Set("bountyMinRarity", ItemRarity.Rare);
        // With two waves, clearing wave 2 completes the raid and adds the 100 bonus.
        RunConfig run = Raid(Entry(grunt)).Set("maxWaves", 2).Set("retreatInterval", 1).Set("completionBonusLoot", 100)
            .Set("itemDropTable", drops).Set("events", new[] { bounty });
        RunRewardSummary summary = null;
        Action<RunRewardSummary> settled = s => summary = s;
        GameEvents.OnRunRewardReady += settled;
        try
        {
            BattleScene b = BattleScene.OpenRun(run, placeable: new[] { rifle });
            b.PlaceByCard(rifle, 1);

            // Wave 1 cleared: the player advances and takes the bounty offered for wave 2.
            Assert.True(Engine.FramesUntil(() => Engine.ClickButton("ADVANCE"), 1200));
            Assert.Equal(5, SaveManager.Data.MetaPoints);                    // 10% of 50 insured
            Engine.Frame();
            Assert.True(Engine.ClickButton("TAKE IT"));

            Unit marked = null;
            // Polls the registry each frame until an enemy carrying a Bounty has spawned.
            Assert.True(Engine.FramesUntil(() => (marked = UnitRegistry.Enemies.FirstOrDefault(u => u.Bounty != null)) != null, 600));
            Assert.Equal(200f, marked.MaxHp);                                  // 10 HP × 20
            Assert.Equal(1, UnitRegistry.Enemies.Count(u => u.Bounty != null));
            Assert.True(Engine.FramesUntil(() => marked.IsDead, 600));
            Assert.Equal(2, RunItems.TotalCount);                                // its two drops, Rare at least

            Assert.True(Engine.FramesUntil(() => summary != null, 1200));
        }
        finally
        {
            GameEvents.OnRunRewardReady -= settled;
        }
        // 45 is the 50 of wave 1 less the 5 insured; wave 2's 50 × 1.25 = 62.5 carries 62.
        // MetaPoints come to 5 + 107 + 100 = 212, and both bounty scopes reach the save.
        Assert.Equal(RunOutcome.Completed, RunState.Outcome);
        Assert.Equal(45 + 62, summary.Carried);                                 // wave 2 pays ×1.25 past one retreat point
        Assert.Equal(100, summary.CompletionBonus);
        Assert.Equal(5 + 107 + 100, SaveManager.Data.MetaPoints);
        Assert.Equal(2, SaveManager.Data.GetItemCount("scope"));
    }

    [Fact]
    public void WavesFollowTheSeedBossesComeNearTheirIntervalAndLateEnemiesWaitForTheirWave()
    {
        Engine.Boot();
        UnitData grunt = BattleScene.MakeUnit("grunt"), runner = BattleScene.MakeUnit("runner"), heavy = BattleScene.MakeUnit("heavy");
        BossData boss = Asset<BossData>().Set("id", "boss");
        // Grunts and runners cost 10 and heavies 30, the heavy only from wave 5. The budget grows
        // by half the base per wave, and a boss comes every tenth wave, give or take two.
        RunConfig run = Raid(Entry(grunt, 10), Entry(runner, 10), Entry(heavy, 30).Set("firstWave", 5))
            .Set("maxWaves", 30).Set("bossInterval", 10).Set("bossWaveJitter", 2).Set("budgetGrowthPerWave", 0.5f);
        run.EnemyPool.Set("bosses", new[] { new EnemyPoolData.BossEntry().Set("boss", boss) });

        // Plans and builds one wave, checks that its cost (10 per enemy plus 20 more per heavy)
        // fits the planned budget, and returns a text such as "grunt×2 runner×2 +boss".
        string Lineup(int seed, int wave)
        {
            WavePlan plan = WaveGenerator.Plan(run, seed, wave);
            WaveData data = WaveGenerator.Build(run, seed, plan);
            Assert.True(data.EnemyGroups.Sum(g => 10 * g.Count + (g.Enemy == heavy ? 20 * g.Count : 0)) <= plan.Budget);
            return string.Join(" ", data.EnemyGroups.Select(g => g.Enemy.Id + "×" + g.Count)) + (plan.HasBoss ? " +" + plan.Boss.Id : "");
        }

        Assert.Equal("grunt×2 runner×2", Lineup(7, 1));                     // wave 1: the whole 40
        bool differs = false;
        // Each of 20 seeds must repeat its 30 waves exactly, keep heavies out of waves 1–4 and
        // produce three boss waves. differs only needs one seed whose raid differs from that of
        // seed + 100.
        for (int seed = 1; seed <= 20; seed++)
        {
            var waves = Enumerable.Range(1, 30).Select(w => Lineup(seed, w)).ToList();
            Assert.Equal(waves, Enumerable.Range(1, 30).Select(w => Lineup(seed, w)));   // same seed, same raid
            differs |= !waves.SequenceEqual(Enumerable.Range(1, 30).Select(w => Lineup(seed + 100, w)));
            Assert.All(waves.Take(4), w => Assert.DoesNotContain("heavy", w));
            var bossWaves = Enumerable.Range(1, 30).Where(w => waves[w - 1].EndsWith("+boss")).ToList();
            Assert.Equal(3, bossWaves.Count);                                   // one near each tenth wave
            Assert.InRange(bossWaves[0], 8, 12);
            Assert.InRange(bossWaves[1], 18, 22);
            // The third window, 28–32, is cut to 28–30 by maxWaves.
            Assert.InRange(bossWaves[2], 28, 30);
            WavePlan bossPlan = WaveGenerator.Plan(run, seed, bossWaves[0]);
            // A boss wave's budget is 40 × (1 + 0.5 × (w − 1)) with 60% left for the escort; at
            // wave 10 that is 40 × 5.5 × 0.6 = 132.
            Assert.Equal(40f * (1f + 0.5f * (bossWaves[0] - 1)) * 0.6f, bossPlan.Budget, 3);   // the escort's share
        }
        Assert.True(differs);
    }
}
