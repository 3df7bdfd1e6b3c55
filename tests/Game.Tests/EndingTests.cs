using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Timeline;
using UnityStandIn;
using Xunit;

public class EndingTests
{
    private FinalChoice decided = FinalChoice.None;

    /// <summary>
    /// The film of an ending as its tool builds it: a rig prefab whose director plays a timeline of
    /// subtitle clips (one a line, 2 s each) and the title at the end, bound to the rig; the set scene
    /// with its anchor; the film catalog in Resources.
    /// </summary>
    private static void AddFilm(StoryEnding ending, int lines, bool withSet = true)
    {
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
            clip.start = i * 2;
            clip.duration = 2;
            ((EndingSubtitleClip)clip.asset).Setup(i, 0.2f, 0.2f, false);
        }
        var screen = timeline.CreateTrack<EndingScreenTrack>("Screen");
        TimelineClip title = screen.CreateClip<EndingScreenClip>();
        title.start = lines * 2;
        title.duration = 1.5;
        ((EndingScreenClip)title.asset).Setup(EndingScreenKind.Title, 0f, 1f, EndingEase.Linear, 0.2f, 0.2f);
        director.playableAsset = timeline;
        director.SetGenericBinding(subtitles, rig);
        director.SetGenericBinding(screen, rig);

        var definition = ScriptableObject.CreateInstance<EndingCinematicDefinition>();
        definition.Setup(ending, new string[0], "EndingSet", rig, "ending.title", null, 1f, null);
        var films = ScriptableObject.CreateInstance<EndingCinematicCatalog>();
        films.Register(definition, null);
        Engine.AddResource(EndingCinematicCatalog.ResourcePath, films);
        if (withSet) Engine.AddScene("EndingSet", () => new GameObject("Deck").AddComponent<EndingSetAnchor>());
    }

    /// <summary>The final choice and one ending event, a short end roll, and the scenes around them.</summary>
    private static StoryCatalog Setup(UnitData ar, StoryEnding ending, params StoryEventData[] more)
    {
        var config = ScriptableObject.CreateInstance<AffectionConfig>();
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

    /// <summary>The final raid: its director as WaveManager makes it, the retreat point reached, a choice, the battle's end.</summary>
    private void PlayFinalRaid(RunConfig run, string choice, bool victory)
    {
        SceneManager.LoadScene("BattleCore");
        Engine.Frame();
        FinalChapterDirector.Create(run);
        System.Action<FinalChoice> heard = c => decided = c;
        GameEvents.OnFinalChoiceDecided += heard;
        decided = FinalChoice.None;
        Assert.True(GameEvents.RaiseFinalChoiceReached(45));
        if (choice != null)
        {
            Assert.True(Story.AdvanceUntil("[" + choice + "]"));
            Assert.True(Engine.ClickButton(choice));
        }
        else Story.AdvanceUntil("(no text)");
        Engine.Frame();
        GameEvents.OnFinalChoiceDecided -= heard;
        GameEvents.RaiseGameEnded(victory);
    }

    private static bool ShowsUntil(string text, int frames)
    {
        return Engine.FramesUntil(() => Engine.ScreenText().Contains(text), frames);
    }

    [Fact]
    public void FightingOnToVictoryEndsTrueAndTheFilmAndRollLeadToTheTitle()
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
        Setup(ar, StoryEnding.True);
        AddFilm(StoryEnding.True, 2);

        var battle = BattleScene.OpenRun(run, placeable: new[] { rifle });   // the final raid
        battle.PlaceByCard(rifle, 1);
        Assert.True(Engine.FramesUntil(() => GameEvents.IsStoryPlaying, 1800)); // wave 1 cleared: the final choice
        Assert.True(Story.AdvanceUntil("[Fight on]"));
        Assert.True(Engine.ClickButton("Fight on"));
        Assert.True(Engine.FramesUntil(() => SaveManager.Data.PendingEnding == "True", 1800));   // the last boss beaten
        Assert.Equal("True", Story.SavedFile().PendingEnding);              // decided and saved for Home
        Assert.Equal(10, BossShardService.GetShards(boss));                 // the true end recruits the last boss

        SceneManager.LoadScene("HomeScene");
        Assert.True(ShowsUntil("We made it.", 60));                          // the film's subtitles, line by line
        Assert.True(ShowsUntil("Dawn breaks.", 180));
        Assert.True(ShowsUntil("TRUE END", 180));
        Assert.True(ShowsUntil("Thank you for playing", 600));               // then the end roll
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
        Assert.True(Engine.FramesUntil(() => SceneManager.GetActiveScene().name == "TitleScene", 600));
        SaveData saved = Story.SavedFile();
        Assert.True(saved.HasSeenEnding("True"));
        Assert.Equal("", saved.PendingEnding);
        Assert.True(saved.HasSeenStoryEvent("end"));
        Assert.False(saved.SessionEnded);
    }

    [Fact]
    public void TheChoiceAndTheResultDecideTheEndingOnce()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar");
        StoryCatalog catalog = Setup(ar, StoryEnding.Happy,
            Story.Event("turn", StoryEventKind.FinalDefection, ar, new[] { Story.Line(ar, "s.end1") }));
        RunConfig run = ScriptableObject.CreateInstance<RunConfig>();

        PlayFinalRaid(run, "Pull out", true);
        Assert.Equal(FinalChoice.Retreat, decided);
        Assert.Equal("Happy", Story.SavedFile().PendingEnding);
        GameEvents.RaiseGameEnded(false);                                   // recorded once per raid
        Assert.Equal("Happy", SaveManager.Data.PendingEnding);

        PlayFinalRaid(run, "Fight on", false);
        Assert.Equal("Fall", SaveManager.Data.PendingEnding);               // fighting on and losing

        catalog.AffectionConfig.Set("defectionKeyUnit", ar);
        AffectionService.Add(catalog.AffectionConfig, "ar", -50);
        PlayFinalRaid(run, null, true);                                     // the key unit in distrust turns the squad
        Assert.Equal(FinalChoice.Defection, decided);
        Assert.Equal("Defection", SaveManager.Data.PendingEnding);

        StoryProgress.SetPendingEnding(StoryEnding.Happy);
        StageSelection.Select(ScriptableObject.CreateInstance<StageData>(), true);
        PlayFinalRaid(run, null, true);                                     // a test sortie records no ending
        Assert.Equal("Happy", SaveManager.Data.PendingEnding);
    }

    [Fact]
    public void ABadEndWithoutAPlayableFilmFallsBackToTheNovelAndEndsTheSession()
    {
        Engine.Boot();
        UnitData ar = BattleScene.MakeUnit("ar");
        Setup(ar, StoryEnding.Fall);
        AddFilm(StoryEnding.Fall, 2, withSet: false);                       // its set scene is not in the build
        PlayFinalRaid(ScriptableObject.CreateInstance<RunConfig>(), "Fight on", false);
        Assert.Equal("Fall", SaveManager.Data.PendingEnding);

        SceneManager.LoadScene("HomeScene");
        Assert.True(Story.AdvanceUntil("We made it."));                     // the novel screen, line by line
        Assert.True(Story.AdvanceUntil("Dawn breaks."));
        Engine.TapKey(UnityEngine.InputSystem.Key.Enter);
        Assert.True(ShowsUntil("Thank you for playing", 400));
        Engine.PressKey(UnityEngine.InputSystem.Key.Escape);                // held Esc skips the roll
        Assert.True(Engine.FramesUntil(() => SceneManager.GetActiveScene().name == "TitleScene", 90));
        Engine.ReleaseKey(UnityEngine.InputSystem.Key.Escape);
        SaveData saved = Story.SavedFile();
        Assert.True(saved.HasSeenEnding("Fall"));
        Assert.True(saved.SessionEnded);                                    // a bad end is not autosaved
        Assert.False(SaveManager.GetSlotInfo(SaveManager.AutoSlot).Exists);
    }

    [Fact]
    public void AnAbductionWithoutItsEventStillRollsShowsTheBadEndCardAndIsRecorded()
    {
        Engine.Boot();
        Setup(BattleScene.MakeUnit("ar"), StoryEnding.True);
        Story.Strings("UI", "ending.abduction", "Taken");
        StoryProgress.SetPendingEnding(StoryEnding.Abduction);

        SceneManager.LoadScene("HomeScene");
        Assert.True(ShowsUntil("Thank you for playing", 400));
        Assert.True(ShowsUntil("BAD END", 300));
        Assert.Contains("Taken", Engine.ScreenText());
        Assert.True(Engine.FramesUntil(() => SceneManager.GetActiveScene().name == "TitleScene", 400));
        Assert.True(Story.SavedFile().HasSeenEnding("Abduction"));
    }
}
