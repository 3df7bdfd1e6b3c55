using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityStandIn;
using Xunit;

/// <summary>Job 16: battle comms (hints and chatter in one bubble) and the tutorial raid's guide.</summary>
public class BattleCommsTests
{
    private static BattleHint Hint(string id, BattleHintTrigger trigger, int priority, params string[] lines)
    {
        return new BattleHint(id, trigger, priority, 0f, null, lines);
    }

    /// <summary>Registers the hint list (and the chatter lines, when given) where the game loads them from.</summary>
    private static void AddComms(BattleHint[] hints, params BattleChatterLine[] chatter)
    {
        Engine.AddResource(BattleHintData.ResourceName,
            ScriptableObject.CreateInstance<BattleHintData>().Set("hints", new List<BattleHint>(hints)));
        if (chatter.Length > 0)
        {
            Engine.AddResource(BattleChatterData.ResourceName,
                ScriptableObject.CreateInstance<BattleChatterData>().Set("lines", new List<BattleChatterLine>(chatter)));
        }
    }

    private static BattleChatterLine Chatter(BattleChatterEvent on, string key)
    {
        return new BattleChatterLine().Set("chatterEvent", on).Set("textKey", key);
    }

    /// <summary>Runs frames until the screen shows the text (a bubble types its line out first).</summary>
    private static bool Shows(string text, int frames = 600)
    {
        return Engine.FramesUntil(() => Engine.ScreenText().Contains(text), frames);
    }

    /// <summary>What the save file on disk holds.</summary>
    private static SaveData Saved()
    {
        return JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveManager.FilePath));
    }

    private static void Enter()
    {
        Engine.TapKey(Key.Enter);
        Engine.Frame();
    }

    [Fact]
    public void RaidCommsPlayByPriorityAdvanceOnEnterAndSeenHintsAreSaved()
    {
        Engine.Boot();
        AddComms(new[]
        {
            Hint("intro_b", BattleHintTrigger.RaidStart, 1, "hint.b"),
            Hint("intro_a", BattleHintTrigger.RaidStart, 5, "hint.a.1", "hint.a.2"),
            new BattleHint("heavy", BattleHintTrigger.EnemyAppeared, 0, 0f, null, new[] { "hint.heavy" }, filterId: "heavy"),
            new BattleHint("grunt", BattleHintTrigger.EnemyAppeared, 0, 0f, null, new[] { "hint.grunt" }, filterId: "grunt"),
        }, Chatter(BattleChatterEvent.WaveCleared, "chatter.cleared"));
        UnitData grunt = BattleScene.MakeUnit("grunt", hp: 10f);
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        var b = BattleScene.OpenRun(BattleScene.MakeRun("r1", grunt), placeable: new[] { rifle });
        b.PlaceByCard(rifle, 1);

        // The raid starts: the higher priority hint comes first, page by page on Enter, then the other.
        Assert.True(Shows("hint.a.1\n1/2"));
        Assert.DoesNotContain("hint.b", Engine.ScreenText());
        Enter();
        Assert.True(Shows("hint.a.2\n2/2", 30));
        Enter();
        Assert.True(Shows("hint.b", 90));
        Enter();

        // The fight: the first grunt calls its own hint (not the heavy's); the cleared wave, a line of chatter.
        Assert.True(Shows("hint.grunt"));
        Enter();
        Assert.True(Shows("chatter.cleared"));

        SaveData saved = Saved();
        Assert.True(saved.HasSeenBattleHint("intro_a") && saved.HasSeenBattleHint("intro_b") && saved.HasSeenBattleHint("grunt"));
        Assert.False(saved.HasSeenBattleHint("heavy"));
    }

    [Fact]
    public void HintsGoByPriorityThenByArrivalAndChatterWaitsBehindThem()
    {
        Engine.Boot();
        AddComms(new[]
        {
            Hint("occupied", BattleHintTrigger.BaseOccupied, 2, "hint.occupied"),
            Hint("defected", BattleHintTrigger.AllyDefected, 9, "hint.defected"),
            Hint("boss", BattleHintTrigger.BossAppeared, 2, "hint.boss"),
        }, Chatter(BattleChatterEvent.BaseOccupied, "chatter.occupied"));
        BattleChatterData.Get().Set("staleSeconds", 10f);
        var b = BattleScene.OpenRun(BattleScene.MakeRun("r1", BattleScene.MakeUnit("grunt")));

        // Three battle events in one frame: the boss first, then the base falls and its allies turn.
        GameEvents.RaiseBossSpawned(null);
        GameEvents.RaiseBaseOccupied(b.Base);
        GameEvents.RaiseAlliesDefected(b.Base, 1);
        string[] told = { "hint.defected", "hint.boss", "hint.occupied", "chatter.occupied" };
        var order = new List<string>();
        Engine.FramesUntil(() =>
        {
            string screen = Engine.ScreenText();
            foreach (string text in told)
            {
                if (!screen.Contains(text) || order.Contains(text)) continue;
                order.Add(text);
                Engine.TapKey(Key.Enter);                                   // read: on to the next
            }
            return order.Count == told.Length;
        }, 900);
        Assert.Equal(told, order);
    }

    [Fact]
    public void HintIsSavedAsSeenWhenItStartsAndNeverComesBackAfterARelaunch()
    {
        Engine.Boot();
        BattleHint[] hints = { Hint("intro", BattleHintTrigger.RaidStart, 0, "hint.intro"), Hint("second", BattleHintTrigger.RaidStart, 0, "hint.second") };
        AddComms(hints);
        BattleScene.OpenRun(BattleScene.MakeRun("r1", BattleScene.MakeUnit("grunt")));

        // The game is closed while the intro still shows.
        Assert.True(Shows("hint.intro"));
        // The next launch: the intro seen once is not told again; the unseen hint still is.
        Engine.Boot(Engine.DataPath);
        AddComms(hints);
        BattleScene.OpenRun(BattleScene.MakeRun("r1", BattleScene.MakeUnit("grunt")));
        bool intro = false;
        Assert.True(Engine.FramesUntil(() =>
        {
            string screen = Engine.ScreenText();
            intro |= screen.Contains("hint.intro");
            return screen.Contains("hint.second");
        }));
        Assert.False(intro);
    }

    private static RunConfig TutorialRun(UnitData enemy, params TutorialLine[] lines)
    {
        var data = ScriptableObject.CreateInstance<TutorialData>().Set("lines", new List<TutorialLine>(lines));
        return BattleScene.MakeRun("run_tutorial", enemy).Set("isTutorial", true).Set("tutorialData", data);
    }

    [Fact]
    public void TutorialLinesAdvanceOnTheirTriggersAndCompletionIsSaved()
    {
        Engine.Boot();
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        RunConfig run = TutorialRun(BattleScene.MakeUnit("grunt", hp: 10f),
            new TutorialLine("welcome", null, "tut.welcome", TutorialTrigger.Next, 4f),
            new TutorialLine("place", null, "tut.place", TutorialTrigger.UnitPlaced, 4f, objectiveKey: "tut.goal.place", holdPrepare: true),
            new TutorialLine("if_retreated", null, "tut.retreated", TutorialTrigger.Next, 4f, condition: TutorialLineCondition.AfterRetreat),
            new TutorialLine("fight", null, "tut.fight", TutorialTrigger.CombatStarted, 4f, minWave: 2),
            new TutorialLine("watch", null, "tut.watch", TutorialTrigger.Timer, 1f),
            new TutorialLine("last", null, "tut.last", TutorialTrigger.Next, 4f));
        var b = BattleScene.OpenRun(run, placeable: new[] { rifle });
        Assert.Equal(TutorialState.InProgress, Saved().TutorialState);

        Assert.True(Shows("tut.welcome"));
        Assert.True(Engine.ClickButton("tutorial.comms.next"));
        Assert.True(Shows("tut.place"));
        Assert.Contains("tut.goal.place", Engine.ScreenText());
        Engine.Frames(180);
        Assert.Equal(WavePhase.Prepare, b.Phase);                        // the prepare time waits for the player

        b.PlaceByCard(rifle, 1);
        Assert.True(Shows("tut.fight", 30));                              // the line for a retreat is passed over
        Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Combat, 90));
        Engine.Frame();
        Assert.Contains("tut.fight", Engine.ScreenText());               // the line waits for the second wave's fight
        Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Combat && RunState.CurrentWave == 2, 900));
        Assert.True(Shows("tut.watch", 30));
        Assert.True(Shows("tut.last", 70));
        Assert.Equal(TutorialState.InProgress, Saved().TutorialState);
        Enter();
        Assert.DoesNotContain("tut.last", Engine.ScreenText());
        Assert.Equal(TutorialState.Completed, Saved().TutorialState);
    }

    [Fact]
    public void SkippedTutorialLetsTheRaidGoOnAndStaysSkipped()
    {
        Engine.Boot();
        RunConfig run = TutorialRun(BattleScene.MakeUnit("grunt"),
            new TutorialLine("welcome", null, "tut.welcome", TutorialTrigger.Next, 4f, holdPrepare: true),
            new TutorialLine("last", null, "tut.last", TutorialTrigger.Next, 4f));
        var b = BattleScene.OpenRun(run);
        Assert.True(Shows("tut.welcome"));

        Assert.True(Engine.ClickButton("tutorial.comms.skip"));
        Assert.DoesNotContain("tut.", Engine.ScreenText());
        Assert.Equal(TutorialState.Skipped, Saved().TutorialState);
        Assert.True(Engine.FramesUntil(() => b.Phase == WavePhase.Combat, 90));   // the hold is let go

        b.Hq.TakeDamage(int.MaxValue);                                          // the raid ends: a skip is no completion
        Engine.Frame();
        Assert.Equal(TutorialState.Skipped, Saved().TutorialState);
    }

    [Fact]
    public void PopupSendsTheShownHintBackToItsLineAndItsOwnHintShowsOverIt()
    {
        Engine.Boot();
        AddComms(new[]
        {
            Hint("intro", BattleHintTrigger.RaidStart, 0, "hint.intro.1", "hint.intro.2"),
            new BattleHint("card", BattleHintTrigger.CardOffered, 0, 0f, null, new[] { "hint.card" }, overPopups: true),
        });
        BattleScene.OpenRun(BattleScene.MakeRun("r1", BattleScene.MakeUnit("grunt")));
        Assert.True(Shows("hint.intro.1"));
        Enter();
        Assert.True(Shows("hint.intro.2"));

        // The card choice opens over the battle: its own hint shows over it, the intro waits.
        GameEvents.RaiseRunCardOffered(new List<RunCardData>(), 1);
        Assert.True(Shows("hint.card", 30));
        Enter();
        Engine.Frames(120);
        Assert.DoesNotContain("hint.intro", Engine.ScreenText());

        // Closed: the intro comes back on the page it was cut off at.
        Assert.True(Engine.ClickButton("run.card.skip_loot"));
        Assert.True(Shows("hint.intro.2\n2/2", 100));
    }
}
