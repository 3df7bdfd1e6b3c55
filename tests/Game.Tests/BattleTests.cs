/*
 * Plays whole stages frame by frame through BattleScene and Engine, then checks the visible
 * results: the wave phases raised on GameEvents, funds, the stage's cleared state, saved meta
 * points and the result screen text. Each test boots the engine fresh and builds units, waves and
 * a stage from helpers. It opens the battle, places a rifle with PlaceByCard and advances frames
 * until a condition holds or a frame cap runs out. Static event handlers are removed in finally
 * blocks, so a failed assertion leaves nothing attached for later tests. The last test covers the
 * speed key, pause and the reset of time scale when a battle ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityStandIn;
using Xunit;

public class BattleTests
{
    [Fact]
    public void StageIsPlayedWaveByWaveToVictoryClearedAndScored()
    {
        Engine.Boot();
        BattleScene.AddUiStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        StageData stage = BattleScene.MakeStage("s1",
            BattleScene.MakeWave(100, BattleScene.Group(grunt, 2)),
            BattleScene.MakeWave(50, BattleScene.Group(grunt, 1)));
        var phases = new List<string>();
        // Each entry records the phase, the wave number and the wave count, so the expected list
        // below fixes both the order of the phases and numbering from 1.
        Action<WavePhase, int, int> log = (phase, wave, total) => phases.Add($"{phase} {wave}/{total}");
        GameEvents.OnWavePhaseChanged += log;
        BattleScene b;
        try
        {
            b = BattleScene.Open(stage, placeable: new[] { rifle });
            Assert.Equal(WavePhase.Prepare, b.Phase);
            Assert.Equal(500, b.Funds);
            b.PlaceByCard(rifle, 1);
            // FramesUntil returns false if 1200 frames pass first; the panel must not open at wave
            // 1, or the wait would stop before the second wave shown in the log below.
            Assert.True(Engine.FramesUntil(() => b.ResultRoot.activeInHierarchy, 1200));
        }
        finally
        {
            GameEvents.OnWavePhaseChanged -= log;
        }

        // Wave 1 raises Result too, before Prepare of wave 2, without the result panel opening.
        Assert.Equal(new[] { "Prepare 1/2", "Combat 1/2", "Result 1/2", "Prepare 2/2", "Combat 2/2", "Result 2/2" }, phases);
        Assert.Equal(500 - 100 + 3 * 10 + 100 + 50, b.Funds);          // card, three bounties, two clear rewards
        Assert.True(StageProgress.IsCleared(stage));
        Assert.Equal(3 * 10 + 100, SaveManager.Data.MetaPoints);         // kills + one standing line, first clear in full
        string screen = Engine.ScreenText();
        Assert.Contains("STAGE CLEAR", screen);
        Assert.Contains("Score 13000", screen);                          // shown ×100
        Assert.Contains("Points +130", screen);

        // Played again from the result: a cleared stage gives half the points.
        Assert.True(Engine.ClickButton("RETRY"));
        // Two frames let the retry take effect before the panel is checked as closed.
        Engine.Frames(2);
        Assert.False(b.ResultRoot.activeInHierarchy);
        b.PlaceByCard(rifle, 1);
        Assert.True(Engine.FramesUntil(() => b.ResultRoot.activeInHierarchy, 1200));
        // The replay adds 65, half of the 130 earned on the first clear, on top of the saved
        // total.
        Assert.Equal(130 + 65, SaveManager.Data.MetaPoints);
        Assert.Contains("Replay: 50% of the points", Engine.ScreenText());
    }

    [Fact]
    public void LostBaseBreachesTheLineAndTheEnemyTakesTheHqForADefeat()
    {
        Engine.Boot();
        BattleScene.AddUiStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        // With 100000 HP the brute survives the whole fight, so it can take the base and then go
        // on to the HQ.
        UnitData brute = BattleScene.MakeUnit("brute", hp: 100000f, attack: 100f, range: 4f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        StageData stage = BattleScene.MakeStage("s1",
            BattleScene.MakeWave(100, BattleScene.Group(grunt, 1), BattleScene.Group(brute, 1)),
            BattleScene.MakeWave(100, BattleScene.Group(grunt, 1)));
        BattleScene b = BattleScene.Open(stage, placeable: new[] { rifle });
        b.PlaceByCard(rifle, 1);

        // The cap here is 3000 frames, since after the base falls the enemy must still reach and
        // destroy the HQ.
        Assert.True(Engine.FramesUntil(() => b.ResultRoot.activeInHierarchy, 3000));
        Assert.True(b.Base.IsOccupied);
        Assert.Equal(1, b.Base.FallenUnitCount);                          // the defender fell and its body stays
        Assert.True(b.Line.IsBreached);
        Assert.True(b.Hq.IsDestroyed);
        Assert.Equal(WavePhase.Combat, b.Phase);                          // the first wave never ended
        Assert.False(StageProgress.IsCleared(stage));
        Assert.Equal(4, SaveManager.Data.MetaPoints);                     // 10 kill points × defeat carry 0.4
        string screen = Engine.ScreenText();
        Assert.Contains("DEFEAT", screen);
        Assert.Contains("No line bonus", screen);
        Assert.Contains("Points kept +4", screen);
    }

    [Fact]
    public void NextLineHoldsAndTheFallenOfTheLostBaseTurnOnItNextWave()
    {
        Engine.Boot();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData raider = BattleScene.MakeUnit("raider", hp: 150f, attack: 100f, range: 4f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 10f);
        UnitData guard = BattleScene.MakeUnit("guard", hp: 1000f, attack: 100f, range: 10f, cost: 0);
        // A chance of 1 makes spawning from the occupied base certain, so the second wave's enemy
        // count does not vary.
        GameBalanceConfig config = BattleScene.MakeConfig().Set("occupiedSpawnChance", 1f);
        StageData stage = BattleScene.MakeStage("s1",
            BattleScene.MakeWave(0, BattleScene.Group(raider, 1)),
            BattleScene.MakeWave(0, BattleScene.Group(grunt, 1)));
        // lines: 2 opens two bases and two lines; Bases[1] and Lines[1] below are the second ones.
        BattleScene b = BattleScene.Open(stage, config, new[] { rifle, guard }, lines: 2);
        // The fallen rifle's body rises as this grunt data when it turns.
        b.Defection.Set("standardEnemyData", grunt);
        b.PlaceByCard(rifle, 1);
        // The guard costs 0, so the 500 starting funds less the rifle's 100 leave 400 before any
        // bounty.
        b.PlaceByCard(guard, 1, b.Bases[1]);

        // Waits for wave 1's Result phase rather than the result panel, which only opens after the
        // last wave.
        Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Result, 1200));
        Assert.True(b.Base.IsOccupied);
        Assert.True(b.Lines[0].IsBreached);
        Assert.False(b.Lines[1].IsBreached);
        Assert.Equal(1, b.Base.FallenUnitCount);
        Assert.Equal(410, b.Funds);                                        // the raider's bounty

        // Next wave: the rifle's body rises as an enemy, two enemies come out of the lost base.
        Assert.True(Engine.FramesUntil(() => b.ResultRoot.activeInHierarchy, 1200));
        Assert.Equal(0, b.Base.FallenUnitCount);
        // 3 * 10 counts the wave's own grunt and the two that come out of the lost base.
        Assert.Equal(410 + 15 + 3 * 10, b.Funds);                          // a defected ally pays half again
        Assert.True(StageProgress.IsCleared(stage));
        Assert.Equal(10 + 10 + 3 * 10 + 100, SaveManager.Data.MetaPoints); // one standing line of two
    }

    [Fact]
    public void SpeedKeyDoublesTimePauseHoldsTheCountdownAndTheEndRestoresTime()
    {
        Engine.Boot();
        BattleScene.AddUiStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        StageData stage = BattleScene.MakeStage("s1", BattleScene.MakeWave(0, BattleScene.Group(grunt, 1)));
        // MakeConfig(2f) sets the factor that the Space key switches to, as the 2 asserted below
        // shows.
        BattleScene b = BattleScene.Open(stage, BattleScene.MakeConfig(2f), new[] { rifle });
        b.PlaceByCard(rifle, 1);

        Engine.TapKey(Key.Space);
        Engine.Frame();
        Assert.Equal(2f, Time.timeScale);
        Assert.Contains("[x2]", Engine.ScreenText());

        Assert.True(Engine.ClickButton("PAUSE"));
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("PAUSED", Engine.ScreenText());
        // At ×2, 300 frames would be about 10 s of game time, so only the pause keeps the phase at
        // Prepare.
        Engine.Frames(300);
        Assert.Equal(WavePhase.Prepare, b.Phase);                          // the countdown waits
        b.PlaceByCard(rifle, 0);                                           // and so does the field
        // The rifle already holds slot 1, so slot 0 stays empty only because the paused field
        // refuses the card.
        Assert.Null(b.Base.GetSlotUnit(0));

        Assert.True(Engine.ClickButton("PAUSE"));
        Assert.DoesNotContain("PAUSED", Engine.ScreenText());
        // Unpausing brings back the ×2 chosen before the pause, not ×1.
        Assert.Equal(2f, Time.timeScale);
        Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Combat, 70));   // 2 s at ×2

        Assert.True(Engine.FramesUntil(() => b.ResultRoot.activeInHierarchy, 600));
        // The end of the battle puts the time scale back to 1 even though ×2 was selected.
        Assert.Equal(1f, Time.timeScale);
        Assert.Contains("[x1] (disabled)", Engine.ScreenText());
        // ClickButton returns false: once the result shows, the pause button can no longer be
        // used.
        Assert.False(Engine.ClickButton("PAUSE"));
    }
}
