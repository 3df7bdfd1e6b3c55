/*
 * Drives the story's ending flow behind the trial and with pending endings. Behind the trial, the
 * final raid and the final chapter director must open no choice and no defection and record no
 * ending. A pending ending must go straight into the end roll and then to the title scene. Setup
 * builds a story catalog with a final choice and one ending event, their strings, and the home,
 * title and battle scenes; AddFilm adds a timeline film for an ending so a test can show that it
 * is skipped. ShowsUntil gathers every frame's screen text into seen, so tests can also assert
 * that something never appeared. The saved file is read back to check seen endings, the pending
 * ending, the session flag and the autosave.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Timeline;
using UnityStandIn;
using Xunit;

public class EndingTests
{
    /// <summary>
    /// Set by the OnFinalChoiceDecided handler; xUnit makes a new instance for each test, so this
    /// field and seen start fresh each time.
    /// </summary>
    private FinalChoice decided = FinalChoice.None;

    /// <summary>
    /// The film of an ending as its tool builds it: a rig prefab whose director plays a timeline of
    /// subtitle clips (one a line, 2 s each) and the title at the end, bound to the rig; the set scene
    /// with its anchor; the film catalog in Resources.
    /// </summary>
    private static void AddFilm(StoryEnding ending, int lines)
    {
        // The holder is inactive and survives scene loads, so the rig inside acts as a prefab and
        // runs nothing until it is used.
        var holder = new GameObject("RigPrefab");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var go = new GameObject("Rig");
        go.transform.SetParent(holder.transform, false);
        var director = go.AddComponent<PlayableDirector>();
        var rig = go.AddComponent<EndingCinematicRig>().Set("director", director);
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        var subtitles = timeline.CreateTrack<EndingSubtitleTrack>("Subtitles");
        for (int i = 0; i < lines; i++)
        {
            TimelineClip clip = subtitles.CreateClip<EndingSubtitleClip>();
            // Line i plays from i × 2 s for 2 s; with 2 lines the subtitles cover 0 to 4 s.
            clip.start = i * 2;
            clip.duration = 2;
            ((EndingSubtitleClip)clip.asset).Setup(i, 0.2f, 0.2f, false);
        }
        var screen = timeline.CreateTrack<EndingScreenTrack>("Screen");
        TimelineClip title = screen.CreateClip<EndingScreenClip>();
        // The title follows the last line, at 4 s for 2 lines, and lasts 1.5 s.
        title.start = lines * 2;
        title.duration = 1.5;
        ((EndingScreenClip)title.asset).Setup(EndingScreenKind.Title, 0f, 1f, EndingEase.Linear, 0.2f, 0.2f);
        director.playableAsset = timeline;
        // Both tracks are bound to the rig, so it receives the subtitle clips and the screen clip.
        director.SetGenericBinding(subtitles, rig);
        director.SetGenericBinding(screen, rig);

        var definition = ScriptableObject.CreateInstance<EndingCinematicDefinition>();
        // The definition ties the ending to the EndingSet scene, the rig and the ending.title
        // string.
        definition.Setup(ending, new string[0], "EndingSet", rig, "ending.title", null, 1f, null);
        var films = ScriptableObject.CreateInstance<EndingCinematicCatalog>();
        films.Register(definition, null);
        Engine.AddResource(EndingCinematicCatalog.ResourcePath, films);
        Engine.AddScene("EndingSet", () => new GameObject("Deck").AddComponent<EndingSetAnchor>());
    }

    /// <summary>The final choice and one ending event, a short end roll, and the scenes around them.</summary>
    private static StoryCatalog Setup(UnitData ar, StoryEnding ending, params StoryEventData[] more)
    {
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
        // The final choice can be raised more than once, and the ending event's two lines are the
        // text the trial tests check never shows; more adds any events a test needs.
        var events = new System.Collections.Generic.List<StoryEventData>
        {
            Story.Event("final", StoryEventKind.FinalChoice, null, new[] { Story.Line(null, "s.final") },
                new[] { Story.Choice("s.retreat", ar, 0), Story.Choice("s.fight", ar, 0) }).Set("once", false),
            Story.Event("end", StoryEventKind.Ending, ar, new[] { Story.Line(ar, "s.end1"), Story.Line(null, "s.end2") })
                .Set("ending", ending),
        };
        events.AddRange(more);
        StoryCatalog catalog = Story.Catalog(config, events.ToArray())
            .Set("endRollScrollTime", 5f).Set("endRollThanksTime", 2f).Set("endRollLastHoldTime", 1f);
        Story.Strings("Story", "s.final", "Wave 45. Do we pull out?", "s.retreat", "Pull out", "s.fight", "Fight on",
            "s.end1", "We made it.", "s.end2", "Dawn breaks.");
        Story.Strings("UI", "ar", "AR", "ending.title", "TRUE END", "endroll.thanks", "Thank you for playing",
            "badend.title", "BAD END", "ending.fall", "Fallen");
        Story.AddHomeScene();
        Engine.AddScene("TitleScene", () => new GameObject("Title"));
        Engine.AddScene("BattleCore", () => new GameObject("Systems").AddComponent<BossUnlockManager>());
        return catalog;
    }

    private readonly System.Text.StringBuilder seen = new System.Text.StringBuilder();

    /// <summary>Runs frames until the text shows; all that showed meanwhile is kept in <see cref="seen"/>.</summary>
    private bool ShowsUntil(string text, int frames)
    {
        // Appending each frame's text, not just the last frame's, lets the DoesNotContain checks
        // catch text that showed for a single frame.
        return Engine.FramesUntil(() =>
        {
            string screen = Engine.ScreenText();
            seen.Append(screen);
            return screen.Contains(text);
        }, frames);
    }

    [Fact]
    public void BehindTheTrialTheFinalRaidOffersNoChoiceCarriesOnAndRecordsNoEnding()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar");
        UnitData rifle = BattleScene.MakeUnit("rifle", attack: 50f, range: 40f);
        var stats = new UnitStats().Set("maxHp", 60f).Set("attack", 5f);
        var boss = ScriptableObject.CreateInstance<BossData>().Set("id", "irina").Set("shardsRequired", 10)
            .Set("prefab", rifle.Prefab).Set("bossStats", stats).Set("enemyStats", stats);
        RunConfig run = BattleScene.MakeRun("final", BattleScene.MakeUnit("grunt", hp: 10f))
            .Set("isFinalChapter", true).Set("maxWaves", 2).Set("retreatInterval", 1).Set("cardInterval", 0)
            .Set("finalChoiceWave", 1).Set("finalBossWave", 2).Set("finalBoss", boss);
        TestKit.BehindTheTrial(run);                                        // the trial's settings, this raid playable
        Setup(ar, StoryEnding.True);

        var battle = BattleScene.OpenRun(run, placeable: new[] { rifle });   // the final raid
        battle.PlaceByCard(rifle, 1);
        // finalChoiceWave 1 would place the final choice here, but behind the trial the wave ends
        // at the ordinary retreat point.
        Assert.True(ShowsUntil("[run.retreat.advance]", 1800));             // wave 1 cleared: the usual retreat point
        Assert.DoesNotContain("Fight on", seen.ToString());                  // no final choice in the trial
        Assert.False(GameEvents.IsStoryPlaying);
        Assert.True(Engine.ClickButton("run.retreat.advance"));
        // Advancing from the retreat goes on to wave 2, the final boss wave, and the run
        // completes.
        Assert.True(Engine.FramesUntil(() => RunState.Outcome == RunOutcome.Completed, 1800));   // wave 2 won
        Assert.Equal("", SaveManager.Data.PendingEnding);                   // no ending decided
        // Winning the final boss wave gives the final boss no shards.
        Assert.Equal(0, BossShardService.GetShards(boss));                  // nor the last boss recruited
    }

    [Fact]
    public void BehindTheTrialTheDefectionDoesNotOpenEitherAndADefeatRecordsNoEnding()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar");
        StoryCatalog catalog = Setup(ar, StoryEnding.Fall,
            Story.Event("turn", StoryEventKind.FinalDefection, ar, new[] { Story.Line(ar, "s.end1") }));
        // ar becomes the key unit, whose affection the final defection depends on.
        catalog.AffectionConfig.Set("defectionKeyUnit", ar);
        AffectionService.Add(catalog.AffectionConfig, "ar", -50);           // the key unit in distrust would turn the squad
        SceneManager.LoadScene("BattleCore");
        Engine.Frame();
        FinalChapterDirector.Create(ScriptableObject.CreateInstance<RunConfig>());
        System.Action<FinalChoice> heard = c => decided = c;
        GameEvents.OnFinalChoiceDecided += heard;
        try
        {
            // Preset to Retreat, so the None asserted below shows that the decided event fired
            // with None, not that it never fired.
            decided = FinalChoice.Retreat;
            // RaiseFinalChoiceReached returns true for wave 45; the three frames give the director
            // time to answer.
            Assert.True(GameEvents.RaiseFinalChoiceReached(45));
            Engine.Frames(3);
            Assert.Equal(FinalChoice.None, decided);                        // the usual retreat point, no talk
            GameEvents.RaiseGameEnded(false);
            Assert.Equal("", SaveManager.Data.PendingEnding);               // no Fall, no Defection
        }
        finally
        {
            GameEvents.OnFinalChoiceDecided -= heard;
        }
    }

    [Fact]
    public void BehindTheTrialAPendingEndingSkipsItsFilmRollsAndLeadsToTheTitle()
    {
        Engine.Boot();
        Setup(BattleScene.MakeUnit("ar"), StoryEnding.True);
        // The film for True exists, so its absence from the screen below comes from the trial, not
        // from a missing film.
        AddFilm(StoryEnding.True, 2);
        StoryProgress.SetPendingEnding(StoryEnding.True);                   // as a save brings it in

        SceneManager.LoadScene("HomeScene");
        Assert.True(ShowsUntil("Thank you for playing", 400));               // the end roll straight away
        Assert.DoesNotContain("We made it.", seen.ToString());               // the trial hides the ending's film
        Assert.DoesNotContain("TRUE END", seen.ToString());
        // Once the roll's timing runs out, the game moves on to the title scene.
        Assert.True(Engine.FramesUntil(() => SceneManager.GetActiveScene().name == "TitleScene", 600));
        SaveData saved = Story.SavedFile();
        Assert.True(saved.HasSeenEnding("True"));
        Assert.Equal("", saved.PendingEnding);
        // The ending counts as seen, but its story event "end" is not marked seen.
        Assert.False(saved.HasSeenStoryEvent("end"));
        Assert.False(saved.SessionEnded);
        Assert.True(SaveManager.GetSlotInfo(SaveManager.AutoSlot).Exists);  // a good end is autosaved
    }

    [Fact]
    public void APendingAbductionWithoutItsEventRollsShowsTheBadEndCardAndEndsTheSession()
    {
        Engine.Boot();
        Setup(BattleScene.MakeUnit("ar"), StoryEnding.True);
        // Only the abduction card's label is added; Setup defines no Abduction ending event.
        Story.Strings("UI", "ending.abduction", "Taken");
        StoryProgress.SetPendingEnding(StoryEnding.Abduction);

        SceneManager.LoadScene("HomeScene");
        Assert.True(ShowsUntil("Thank you for playing", 400));
        // The key is held down, not tapped, through the frames below and released once the card
        // shows.
        Engine.PressKey(UnityEngine.InputSystem.Key.Escape);                // held Esc skips the roll
        // 90 frames are 1.5 s, far less than the 5 s scroll, so the card showing this soon means
        // the roll was skipped.
        Assert.True(ShowsUntil("BAD END", 90));
        Engine.ReleaseKey(UnityEngine.InputSystem.Key.Escape);
        Assert.Contains("Taken", Engine.ScreenText());
        Assert.True(Engine.FramesUntil(() => SceneManager.GetActiveScene().name == "TitleScene", 400));
        SaveData saved = Story.SavedFile();
        Assert.True(saved.HasSeenEnding("Abduction"));
        Assert.True(saved.SessionEnded);                                    // a bad end is not autosaved
        Assert.False(SaveManager.GetSlotInfo(SaveManager.AutoSlot).Exists);
    }
}
