/*
 * Story builds story assets the way the scenario importer lays them out: a catalog held as a
 * resource, events made of lines, choices and conditions, and per-language strings. StoryTests
 * combines those assets with HomeScene to check playback, affection, the event picker and the
 * records screen. Each test calls Engine.Boot first, then registers its catalog, strings and scene
 * before loading HomeScene or calling the picker or services directly. Results are read back
 * through the screen text, AffectionService, StoryProgress and the save file on disk. Handlers
 * added to the static GameEvents are removed in finally blocks, so a failed assertion leaves none
 * behind.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

/// <summary>Story assets as the scenario importer writes them (behind the trial, as the build ships), and the HomeScene the story director joins.</summary>
public static class Story
{
    /// <summary>
    /// Registers the catalog under StoryCatalog.ResourceName and also returns it, so picker tests
    /// can pass the same instance to StoryEventPicker.Pick.
    /// </summary>
    public static StoryCatalog Catalog(AffectionConfig config, params StoryEventData[] events)
    {
        TestKit.BehindTheTrial();                           // shipped in Resources beside the catalog
        var catalog = ScriptableObject.CreateInstance<StoryCatalog>()
            .Set("events", new List<StoryEventData>(events)).Set("affectionConfig", config);
        Engine.AddResource(StoryCatalog.ResourceName, catalog);
        return catalog;
    }

    /// <summary>
    /// A null choices argument becomes an empty list, so an event with no choices still has a
    /// non-null list; conditions may also be empty, as the chapter and raid-return events are.
    /// </summary>
    public static StoryEventData Event(string id, StoryEventKind kind, UnitData owner, StoryLine[] lines,
        StoryChoice[] choices = null, params StoryCondition[] conditions)
    {
        return ScriptableObject.CreateInstance<StoryEventData>().Set("id", id).Set("kind", kind).Set("owner", owner)
            .Set("lines", new List<StoryLine>(lines)).Set("choices", new List<StoryChoice>(choices ?? new StoryChoice[0]))
            .Set("conditions", new List<StoryCondition>(conditions));
    }

    /// <summary>
    /// Speaker may be null, which is how these tests write narration lines.
    /// </summary>
    public static StoryLine Line(UnitData speaker, string textKey)
    {
        return new StoryLine().Set("speaker", speaker).Set("textKey", textKey);
    }

    /// <summary>
    /// Builds one AffectionDelta holding the raw amount; scaling is applied later, so the +10
    /// choice in the first test moves affection from 20 to 35. Reactions are lines that play after
    /// the choice is clicked.
    /// </summary>
    public static StoryChoice Choice(string textKey, UnitData unit, int amount, params StoryLine[] reactions)
    {
        var delta = new AffectionDelta().Set("unit", unit).Set("amount", amount);
        return new StoryChoice().Set("textKey", textKey).Set("affection", new List<AffectionDelta> { delta })
            .Set("reactions", new List<StoryLine>(reactions));
    }

    /// <summary>
    /// The id names a unit for affection conditions and a flag for flag conditions, as the tests
    /// use it; stage defaults to Trust.
    /// </summary>
    public static StoryCondition Condition(StoryConditionType type, string id, AffectionStage stage = AffectionStage.Trust)
    {
        return new StoryCondition().Set("type", type).Set("id", id).Set("stage", stage);
    }

    /// <summary>Texts for the selected language, key and text in turn.</summary>
    public static void Strings(string table, params string[] pairs)
    {
        var strings = new Dictionary<string, string>();
        // Reads the arguments two at a time. With an odd count the last key has no text and is
        // dropped; for example, five items give the pairs (0,1) and (2,3). A repeated key keeps
        // its later text.
        for (int i = 0; i + 1 < pairs.Length; i += 2) strings[pairs[i]] = pairs[i + 1];
        // Stored under the currently selected locale's code, so lookups in the running language
        // find these texts.
        Engine.AddStrings(table, UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code, strings);
    }

    /// <summary>HomeScene: its navigator (the story director joins scenes that hold one) and the hub's RECORDS button.</summary>
    public static void AddHomeScene()
    {
        // The factory runs when HomeScene loads. It places a navigator for the story director to
        // join and a RECORDS button on a canvas named HubCanvas.
        Engine.AddScene("HomeScene", () =>
        {
            var home = new GameObject("Home");
            home.AddComponent<HomeNavigator>();
            var records = StoryKit.Button(StoryKit.Canvas("HubCanvas"), "RECORDS");
            // The opener is added to the button's own GameObject, and its Open method becomes the
            // click handler.
            records.onClick.AddListener(records.gameObject.AddComponent<StoryRecordsOpener>().Open);
        });
    }

    /// <summary>Presses Enter until the text shows (a press during the reveal only completes it).</summary>
    public static bool AdvanceUntil(string text, int presses = 8)
    {
        // The text is checked before each press, so text that is already shown costs no press.
        // With the default of 8, there can be up to 8 presses and 9 checks.
        for (int i = 0; i < presses; i++)
        {
            if (Engine.ScreenText().Contains(text)) return true;
            Engine.TapKey(Key.Enter);
            Engine.Frame();
        }
        return Engine.ScreenText().Contains(text);
    }

    public static SaveData SavedFile()
    {
        // Reads the file from disk rather than SaveManager.Data, so the assertions prove the value
        // was actually written.
        return JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveManager.FilePath));
    }
}

public class StoryTests
{
    /// <summary>
    /// Plays a bond event on the hub, line by line, then checks the effect of its choice, the
    /// autosave, and how the event appears in the records screen.
    /// </summary>
    [Fact]
    public void HubPlaysTheEventLineByLineAndTheChoiceChangesAffectionAndRecords()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar");
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        Story.Catalog(config, Story.Event("ar_bond", StoryEventKind.Bond, ar,
            new[] { Story.Line(ar, "s.ar.1"), Story.Line(null, "s.narr") },
            new[] { Story.Choice("s.stay", ar, 10, Story.Line(ar, "s.thanks")), Story.Choice("s.leave", ar, -5) },
            Story.Condition(StoryConditionType.AffectionAtLeast, "ar", AffectionStage.Trust)));
        Story.Strings("Story", "s.ar.1", "Commander, got a minute?", "s.narr", "She looks away.",
            "s.stay", "Stay with me", "s.leave", "Not now", "s.thanks", "I'm glad.");
        Story.Strings("UI", "ar", "AR", "story.kind.bond", "Bond", "records.tab.events", "EVENTS", "records.replay", "REPLAY");
        AffectionService.Add(config, "ar", 20);           // Trust: the event's condition holds
        Story.AddHomeScene();

        SceneManager.LoadScene("HomeScene");
        Engine.Frames(60);                                  // the hub is shown, the line types itself out
        string screen = Engine.ScreenText();
        Assert.Contains("AR", screen);
        Assert.Contains("Commander, got a minute?", screen);
        Assert.DoesNotContain("She looks away.", screen);
        Assert.True(Story.AdvanceUntil("She looks away."));
        Assert.True(Story.AdvanceUntil("[Stay with me]"));
        Assert.Contains("[Not now]", Engine.ScreenText());
        // The event is not yet marked seen, because its choice and reaction are still pending.
        Assert.False(StoryProgress.HasSeenEvent("ar_bond"));

        Assert.True(Engine.ClickButton("Stay with me"));
        Engine.Frame();
        Assert.Equal(35, AffectionService.Get("ar"));       // +10 scaled by 1.5
        Assert.True(Story.AdvanceUntil("I'm glad."));
        // Two presses follow AdvanceUntil's rule: the first may only complete the reveal of the
        // reaction line, and the second ends the event.
        Engine.TapKey(Key.Enter);
        Engine.Frame();
        Engine.TapKey(Key.Enter);
        Engine.Frame();
        Assert.DoesNotContain("I'm glad.", Engine.ScreenText());
        Assert.True(StoryProgress.HasSeenEvent("ar_bond"));
        // By the end of the event the save file already holds the scaled value.
        Assert.Equal(35, Story.SavedFile().GetAffection("ar"));

        // Leaving the hub and returning to it makes the hub look for an event to play again.
        GameEvents.RaiseHomeScreenRequested(HomeScreenId.RaidSelect);
        GameEvents.RaiseHomeScreenRequested(HomeScreenId.Hub);
        Engine.Frames(3);
        Assert.DoesNotContain("Commander", Engine.ScreenText());     // back on the hub: a seen event does not play again
        Assert.True(Engine.ClickButton("RECORDS"));
        Assert.True(Engine.ClickButton("EVENTS"));
        screen = Engine.ScreenText();
        Assert.Contains("Bond ・ AR", screen);
        Assert.Contains("Commander, got a minute?", screen);   // the first line as the excerpt
        Assert.Contains("[REPLAY]", screen);
    }

    /// <summary>
    /// Drives the picker directly against affection levels, seen marks and flags, with no scene
    /// loaded.
    /// </summary>
    [Fact]
    public void PickerTakesTheHighestPlayableEventAndSeenOnceEventsDrop()
    {
        Engine.Boot();
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        UnitData ar = BattleScene.MakeUnit("ar");
        var line = new[] { Story.Line(null, "x") };
        StoryEventData trust = Story.Event("trust", StoryEventKind.Bond, ar, line, null,
            Story.Condition(StoryConditionType.AffectionAtLeast, "ar", AffectionStage.Trust)).Set("priority", 1);
        StoryEventData distrust = Story.Event("distrust", StoryEventKind.Distrust, ar, line, null,
            Story.Condition(StoryConditionType.AffectionAtMost, "ar", AffectionStage.Distrust)).Set("priority", 5);
        StoryEventData chapter = Story.Event("chapter", StoryEventKind.ChapterStart, null, line, null,
            Story.Condition(StoryConditionType.FlagNotSet, "ch2")).Set("once", false);
        StoryCatalog catalog = Story.Catalog(config, trust, distrust, chapter);
        var hub = new[] { StoryEventKind.Bond, StoryEventKind.Distrust, StoryEventKind.ChapterStart };

        Assert.Null(StoryEventPicker.Pick(catalog, StoryEventKind.Bond));            // Normal: neither bond nor distrust
        Assert.Equal(chapter, StoryEventPicker.Pick(catalog, hub));
        // Plain Add is not scaled, so affection reaches 20, which is the Trust stage here.
        AffectionService.Add(config, "ar", 20);
        Assert.Equal(trust, StoryEventPicker.Pick(catalog, hub));                    // priority 1 over 0
        StoryProgress.MarkEventSeen("trust");
        StoryProgress.MarkEventSeen("chapter");
        Assert.Equal(chapter, StoryEventPicker.Pick(catalog, hub));                  // "once" off: seen still plays
        // From 20 this goes to -40, far enough down for the distrust condition to hold.
        AffectionService.Add(config, "ar", -60);
        Assert.Equal(distrust, StoryEventPicker.Pick(catalog, hub));
        StoryProgress.SetFlag("ch2");
        // This brings affection back to 0, where neither condition holds, and the flag blocks the
        // chapter event, so no event is left.
        AffectionService.Add(config, "ar", 40);
        Assert.Null(StoryEventPicker.Pick(catalog, hub));
    }

    /// <summary>
    /// Checks AddScaled rounding and clamping, the change events, the saved values, and the two
    /// ways the defection check can pass.
    /// </summary>
    [Fact]
    public void GainsAreScaledLossesAreNotAndTheRangeHolds()
    {
        Engine.Boot();
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        UnitData key = BattleScene.MakeUnit("key");
        // The defection check counts units in distrust against defectionDistrustCount, but the key
        // unit counts on its own, as the last assertions show.
        config.Set("defectionKeyUnit", key).Set("defectionDistrustCount", 2);
        var changes = new List<int>();
        // Only the new value is kept, so the list below reads as the sequence of resulting
        // affection values.
        System.Action<string, int, int> heard = (id, from, to) => changes.Add(to);
        GameEvents.OnAffectionChanged += heard;
        try
        {
            Assert.Equal(2, AffectionService.AddScaled(config, "a", 1));      // 1.5 rounds to 2
            Assert.Equal(4, AffectionService.AddScaled(config, "b", 3));      // 4.5 rounds to even
            Assert.Equal(-5, AffectionService.AddScaled(config, "a", -5));    // losses keep their size
            Assert.Equal(96, AffectionService.AddScaled(config, "b", 200));   // clamped at 100
            Assert.Equal(0, AffectionService.Add(config, "b", 5));            // nothing left: no change, no event
            // The steps are: a goes from 0 to 2, b from 0 to 4, a from 2 to -3, and b from 4 to
            // 100. The failed add at the cap adds nothing to the list.
            Assert.Equal(new[] { 2, 4, -3, 100 }, changes);
            Assert.Equal((int)AffectionStage.Bond, SaveManager.Data.GetBondReached("b"));
            Assert.Equal(100, Story.SavedFile().GetAffection("b"));

            Assert.False(AffectionService.IsDefectionReady(config));
            // This takes "a" from -3 to -43.
            AffectionService.Add(config, "a", -40);
            Assert.False(AffectionService.IsDefectionReady(config));          // one in distrust, two needed
            AffectionService.Add(config, "key", -30);
            Assert.True(AffectionService.IsDefectionReady(config));           // the key unit alone is enough
        }
        finally
        {
            GameEvents.OnAffectionChanged -= heard;
        }
    }

    /// <summary>
    /// A pending raid return plays its own event before the chapter event. A replay from the
    /// records then repeats the choice without changing affection.
    /// </summary>
    [Fact]
    public void ReplayFromTheRecordsChangesNothingAndARaidReturnPlaysItsEventFirst()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar");
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        Story.Catalog(config,
            Story.Event("chapter", StoryEventKind.ChapterStart, null, new[] { Story.Line(null, "s.chapter") }),
            Story.Event("back", StoryEventKind.PostRaid, ar, new[] { Story.Line(ar, "s.back") },
                new[] { Story.Choice("s.hug", ar, 10), Story.Choice("s.nod", ar, 0) }));
        Story.Strings("Story", "s.chapter", "Chapter one.", "s.back", "Welcome back.", "s.hug", "Hug", "s.nod", "Nod");
        Story.Strings("UI", "records.tab.events", "EVENTS", "records.replay", "REPLAY");
        Story.AddHomeScene();
        StoryProgress.MarkReturnPending();                  // back from a raid

        SceneManager.LoadScene("HomeScene");
        // The raid-return event plays even though the chapter event, which has no conditions, is
        // also playable.
        Assert.True(Story.AdvanceUntil("[Hug]"));
        Assert.True(SaveManager.GetSlotInfo(SaveManager.AutoSlot).Exists);   // autosaved on arrival
        Assert.True(Engine.ClickButton("Hug"));
        Engine.Frame();
        // The +10 is scaled by 1.5 from 0, giving 15.
        Assert.Equal(15, AffectionService.Get("ar"));
        // The chapter event did not play in this visit.
        Assert.False(StoryProgress.HasSeenEvent("chapter"));

        Assert.True(Engine.ClickButton("RECORDS"));
        Assert.True(Engine.ClickButton("EVENTS"));
        Assert.True(Engine.ClickButton("REPLAY"));
        Assert.True(Story.AdvanceUntil("[Hug]"));
        Assert.True(Engine.ClickButton("Hug"));
        Engine.Frame();
        Assert.Equal(15, AffectionService.Get("ar"));       // a replay keeps the record as it was
    }

    /// <summary>
    /// Starts a second event from inside the playing-changed handler raised when the first one
    /// stops. The test checks that the second event's callback waits for that event's own end.
    /// </summary>
    [Fact]
    public void AnEventStartedWhenPlaybackStopsFinishesOnlyAtItsOwnEnd()
    {
        Engine.Boot();
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        Story.Strings("Story", "s.first", "First.", "s.next", "Next.");
        StoryPlayer player = StoryPlayer.Create(null);
        StoryEventData next = Story.Event("next", StoryEventKind.ChapterStart, null, new[] { Story.Line(null, "s.next") });
        bool nextDone = false;
        // The handler unsubscribes itself before playing the next event, so the next event's own
        // playing changes do not start it again.
        System.Action<bool> startNext = null;
        startNext = playing =>
        {
            GameEvents.OnStoryPlayingChanged -= startNext;
            player.Play(next, config, () => nextDone = true);
        };
        // The first event starts before the handler is subscribed, so its own start does not
        // trigger the handler.
        player.Play(Story.Event("first", StoryEventKind.ChapterStart, null, new[] { Story.Line(null, "s.first") }), config, null);
        GameEvents.OnStoryPlayingChanged += startNext;
        try
        {
            // Enter ends the first event; the resulting playing change then starts the next one
            // from inside the handler.
            Assert.True(Story.AdvanceUntil("Next."));
            Assert.True(player.IsPlaying);
            Assert.False(nextDone);                         // the next event's callback waits for its own end
            // Up to three presses, enough to complete the reveal of the single line and then end
            // the event.
            for (int i = 0; i < 3 && !nextDone; i++)
            {
                Engine.TapKey(Key.Enter);
                Engine.Frame();
            }
            Assert.True(nextDone);
        }
        finally
        {
            GameEvents.OnStoryPlayingChanged -= startNext;
        }
    }
}
