/*
 * Checks both ways a boss becomes placeable. Clearing a stage whose wave carries the boss unlocks
 * it, and raid runs gather its shards until the required count recruits it. Boss builds a BossData
 * with separate ally and enemy stats and a fixed drop of 4 shards, and AddStrings supplies the
 * boss button formats. SavedFile reads the save back from disk, so the tests see what was written
 * and not only what is held in memory. An unlocked boss then appears in the boss bar and is placed
 * with a button click followed by a click on a slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>Job 14: bosses unlocked by a stage clear or recruited with shards, then placed from the boss buttons.</summary>
public class BossTests
{
    /// <summary>A boss: 300 HP as an ally, 200 as the enemy boss; costs 200 to place.</summary>
    private static BossData Boss(string id, int shardsRequired = 10)
    {
        // These stats apply when the boss fights as an enemy; as an ally it keeps the 300 HP given
        // to MakeUnit, which the first test checks.
        UnitStats bossStats = new UnitStats().Set("maxHp", 200f).Set("attack", 0f).Set("attackInterval", 0.5f)
            .Set("range", 4f).Set("moveSpeed", 10f);
        // Min and max are both 4, fixing each kill at 4 shards, so with shardsRequired 8 two won
        // kills recruit the boss.
        return BattleScene.MakeUnit<BossData>(id, hp: 300f, cost: 200).Set("bossStats", bossStats)
            .Set("shardsPerKillMin", 4).Set("shardsPerKillMax", 4).Set("shardsRequired", shardsRequired);
    }

    private static void AddStrings()
    {
        BattleScene.AddUiStrings();
        string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code;
        // The button reads name and cost, giving "colossus (200)", and "{0} placed" once one is on
        // the field; the strings are added under the selected locale's code so the lookup finds
        // them.
        Engine.AddStrings("UI", code, new Dictionary<string, string>
        {
            ["boss.button"] = "{0} ({1})",
            ["boss.button_placed"] = "{0} placed",
        });
    }

    private static SaveData SavedFile() => JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveManager.FilePath));

    [Fact]
    public void StageClearUnlocksItsBossAndNextBattleItsButtonPlacesIt()
    {
        Engine.Boot();
        AddStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        BossData colossus = Boss("colossus");
        StageData stage = BattleScene.MakeStage("s1", BattleScene.MakeWave(0, BattleScene.Group(grunt, 1)).Set("boss", colossus));
        var unlocked = new List<BossData>();
        Action<BossData> record = unlocked.Add;
        GameEvents.OnBossUnlocked += record;
        try
        {
            BattleScene b = BattleScene.Open(stage, placeable: new[] { rifle });
            b.AddBossBar(colossus);
            Engine.Frame();
            // The bar is already added, but without the unlock it shows no button for the boss.
            Assert.DoesNotContain("colossus", Engine.ScreenText());              // not ours yet
            b.PlaceByCard(rifle, 1);
            Assert.True(Engine.FramesUntil(() => b.ResultRoot.activeInHierarchy, 1200));
        }
        finally
        {
            GameEvents.OnBossUnlocked -= record;
        }
        // OnBossUnlocked fired exactly once, and only for this stage's boss.
        Assert.Equal(new[] { colossus }, unlocked);
        Assert.True(SavedFile().IsBossUnlocked("colossus"));

        // The next battle: the boss has its button, and the button and a slot click place it.
        BattleScene next = BattleScene.Open(stage, BattleScene.MakeConfig().Set("maxBossPerType", 1), new[] { rifle });
        next.AddBossBar(colossus);
        Engine.Frame();
        Assert.True(Engine.ClickButton("colossus (200)"));
        // The button click only selects the boss; this world click on slot 0's anchor places it.
        next.ClickWorld(next.Base.SlotAnchors[0].position);
        Unit placed = next.Base.GetSlotUnit(0);
        Assert.Same(colossus, placed.Data);
        Assert.Equal(Faction.Ally, placed.Faction);
        Assert.Equal(300f, placed.MaxHp);                                          // as an ally, not with its boss stats
        Assert.Equal(500 - 200, next.Funds);
        Engine.Frame();
        Assert.Contains("[colossus placed] (disabled)", Engine.ScreenText());      // one of each boss on the field here
    }

    [Fact]
    public void RaidBossShardsAreKeptOnlyOnAWinAndRecruitTheBossAtTheRequiredCount()
    {
        Engine.Boot();
        AddStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData brute = BattleScene.MakeUnit("brute", hp: 100000f, attack: 100f, range: 4f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        BossData colossus = Boss("colossus", shardsRequired: 8);
        // Brutes join from wave 3 with weight 1000, so a 2-wave raid is won and a 3-wave raid is
        // lost; bossInterval 2 with no jitter puts the boss on wave 2.
        RunConfig Raid(int maxWaves)                                             // the boss comes on wave 2
        {
            RunConfig run = RaidTests.Raid(RaidTests.Entry(grunt), RaidTests.Entry(brute).Set("firstWave", 3).Set("weight", 1000f))
                .Set("maxWaves", maxWaves).Set("bossInterval", 2).Set("bossWaveJitter", 0);
            run.EnemyPool.Set("bosses", new[] { new EnemyPoolData.BossEntry().Set("boss", colossus) });
            return run;
        }
        RunRewardSummary summary = null;
        // The handler keeps the latest summary; Play resets it to null first, so each run waits
        // for its own summary.
        Action<RunRewardSummary> settled = s => summary = s;
        RunRewardSummary Play(RunConfig run)
        {
            summary = null;
            BattleScene b = BattleScene.OpenRun(run, placeable: new[] { rifle });
            b.AddBossBar(colossus);
            b.PlaceByCard(rifle, 1);
            // The summary arrives whether the run is won or lost, so this wait serves both cases.
            Assert.True(Engine.FramesUntil(() => summary != null, 4000));
            return summary;
        }
        GameEvents.OnRunRewardReady += settled;
        try
        {
            RunRewardSummary won = Play(Raid(2));
            Assert.True(won.IsVictory);
            Assert.Equal(4, won.ShardGains.Single().Total);
            Assert.False(won.ShardGains.Single().Recruited);

            RunRewardSummary lost = Play(Raid(3));                               // the boss falls, then the brutes overrun wave 3
            Assert.False(lost.IsVictory);
            Assert.Empty(lost.ShardGains);
            // Shards from a lost run are reported as lost and not added, so the count stays at the
            // 4 from the first win.
            Assert.Equal(4, lost.LostShards);
            Assert.Equal(4, BossShardService.GetShards(colossus));
            Assert.False(SaveManager.Data.IsBossUnlocked("colossus"));

            // This win adds 4 more and reaches shardsRequired 8, so the boss is recruited.
            RunRewardSummary recruited = Play(Raid(2));
            Assert.True(recruited.ShardGains.Single().Recruited);
        }
        finally
        {
            GameEvents.OnRunRewardReady -= settled;
        }
        Assert.Equal(8, SavedFile().GetBossShards("colossus"));
        Assert.True(SavedFile().IsBossUnlocked("colossus"));
        Engine.Frame();
        // The boss bar from the last run shows the recruited boss's button without a new battle.
        Assert.Contains("[colossus (200)]", Engine.ScreenText());                // its button is up at once
    }
}
