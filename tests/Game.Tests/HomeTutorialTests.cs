/*
 * Tests the home guide, the short tutorial shown per home screen. MakeGuide registers guide data
 * with a two-line hub section and a one-line upgrade section, plus the UI strings, and is called
 * again after each Boot. The guide waits until the training offer is declined, marks a topic seen
 * when it is finished or skipped but not when it is left midway, and keeps that in the save across
 * a reboot. The top bar's "?" replays a screen's guide, and the key guide opens beside it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityStandIn;
using Xunit;

public class HomeTutorialTests
{
    private static HomeTutorialSection Section(HomeGuideTopic topic, params string[] keys)
    {
        var lines = new List<TutorialLine>();
        // Each key serves as both the line id and its text key.
        foreach (string key in keys) lines.Add(new TutorialLine().Set("id", key).Set("textKey", key));
        return new HomeTutorialSection(topic, lines);
    }

    /// <summary>The home guide's data in Resources (a hub guide of two lines, an upgrade guide of one) and its texts.</summary>
    private static void MakeGuide()
    {
        // The test checks the second line right after clicking NEXT, without stepping frames, so
        // lines show in full at once here.
        var data = ScriptableObject.CreateInstance<HomeTutorialData>().Set("charactersPerSecond", 0f)
            .Set("sections", new List<HomeTutorialSection>
            {
                Section(HomeGuideTopic.Hub, "guide.hub.1", "guide.hub.2"),
                Section(HomeGuideTopic.UnitUpgrade, "guide.upgrade.1"),
            });
        Engine.AddResource(HomeTutorialData.ResourceName, data);
        Engine.AddStrings("UI", "ja", new Dictionary<string, string>
        {
            ["guide.hub.1"] = "This is the command room.", ["guide.hub.2"] = "Sortie from the right.",
            ["guide.upgrade.1"] = "Spend points here.",
            ["tutorial.comms.next"] = "NEXT", ["tutorial.comms.skip"] = "SKIP",
            ["keys.open"] = "KEYS", ["keys.title"] = "CONTROLS", ["keys.close"] = "CLOSE",
            ["keys.battle.place.key"] = "Left click", ["keys.battle.place.desc"] = "Place a unit",
        });
    }

    private static bool Shows(string text) => Engine.ScreenText().Contains(text);

    [Fact]
    public void FirstHubVisitPlaysItsGuideOnceAndQuestionMarkReplaysIt()
    {
        Engine.Boot();
        MakeGuide();
        SaveManager.Data.TutorialState = TutorialState.Skipped;     // the training offer was declined
        HomeScene.Open();
        // The guide starts within 120 frames of opening once the training offer is already
        // declined.
        Assert.True(Engine.FramesUntil(() => Shows("This is the command room."), 120));
        Assert.True(Engine.ClickButton("NEXT"));
        Assert.True(Shows("Sortie from the right."));
        Engine.TapKey(Key.Enter);                                    // Enter reads on too
        Engine.Frame();
        Assert.False(Shows("Sortie from the right."));
        // After the last line, the director no longer reports a guide on screen.
        Assert.False(HomeTutorialDirector.IsShowing);

        Engine.Boot(Engine.DataPath);                                // the next launch: seen, so no guide
        MakeGuide();
        // The seen flag for the hub topic came back from the save.
        Assert.True(SaveManager.Data.IsHomeGuideSeen(HomeGuideTopic.Hub));
        HomeScene.Open();
        Assert.False(Engine.FramesUntil(() => Shows("This is the command room."), 120));

        Assert.True(Engine.ClickButton("KEYS"));                      // the key guide beside it
        Assert.Contains("CONTROLS", Engine.ScreenText());
        // Each key entry shows its key and its description on separate lines.
        Assert.Contains("Left click\nPlace a unit", Engine.ScreenText());
        // Escape closes the key guide.
        Engine.TapKey(Key.Escape);
        Engine.Frame();
        Assert.DoesNotContain("CONTROLS", Engine.ScreenText());

        Assert.True(Engine.ClickButton("?"));                         // the top bar's help replays it
        Assert.True(Shows("This is the command room."));
    }

    [Fact]
    public void GuideWaitsForTheTrainingOfferAndComesBackWhenLeftMidway()
    {
        Engine.Boot();
        MakeGuide();
        HomeScene.Open();                                            // the training offer is still pending
        Assert.False(Engine.FramesUntil(() => Shows("This is the command room."), 120));
        // Declining the offer lets the pending hub guide start without reopening the scene.
        TutorialProgress.MarkSkipped();
        Assert.True(Engine.FramesUntil(() => Shows("This is the command room."), 120));

        GameEvents.RaiseHomeScreenRequested(HomeScreenId.UnitUpgrade); // left midway: closed, not seen
        Assert.False(Shows("This is the command room."));
        // Entering the upgrade screen starts that screen's own guide.
        Assert.True(Engine.FramesUntil(() => Shows("Spend points here."), 120));
        Assert.True(Engine.ClickButton("SKIP"));                      // skipping counts as seen
        Assert.True(SaveManager.Data.IsHomeGuideSeen(HomeGuideTopic.UnitUpgrade));
        // Skipping marks only its own topic seen; the hub guide that was left midway stays unseen.
        Assert.False(SaveManager.Data.IsHomeGuideSeen(HomeGuideTopic.Hub));

        GameEvents.RaiseHomeScreenRequested(HomeScreenId.RaidSelect);  // no guide there, and no "?"
        Engine.Frames(60);
        Assert.False(Engine.ClickButton("?"));
        GameEvents.RaiseHomeBackRequested();
        // Back on the hub, the still-unseen hub guide plays again.
        Assert.True(Engine.FramesUntil(() => Shows("This is the command room."), 120));
    }
}
