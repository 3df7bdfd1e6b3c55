using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

public class TitleMenuTests
{
    private static void OpenTitle()
    {
        // The title screen shows a trial version string.
        TestKit.BehindTheTrial();
        Engine.AddScene(TitleScene.Name, TitleScene.Build);
        Engine.AddScene("HomeScene", () => new GameObject("Home"));
        SceneManager.LoadScene(TitleScene.Name);
        Engine.Frames(5);
    }

    private static bool Interactable(string label)
    {
        // A disabled button shows in the screen text as "[label] (disabled)".
        return !Engine.ScreenText().Contains("[" + label + "] (disabled)");
    }

    [Fact]
    public void TitleMenuFollowsTheSaveAndLeavesForHome()
    {
        Engine.Boot();
        Engine.AddStrings("UI", "en", new Dictionary<string, string> { ["title.version_trial"] = "Trial v{0}" });
        OpenTitle();

        Assert.NotNull(GameEvents.CurrentConfig);                       // GameBootstrap published its config
        // A fresh boot has no saved slot, so CONTINUE and LOAD are shut.
        Assert.False(Interactable("CONTINUE"));
        Assert.False(Interactable("LOAD"));
        Assert.Contains("Trial v" + Application.version, Engine.ScreenText());

        // Unfinished play with a saved slot: CONTINUE and LOAD open up, NEW GAME asks first.
        SaveManager.AddMetaPoints(50);
        Assert.True(SaveManager.SaveToSlot(1));
        // The title is loaded again, so the menu reads the new save.
        SceneManager.LoadScene(TitleScene.Name);
        Engine.Frames(5);
        Assert.True(Interactable("CONTINUE"));
        Assert.True(Interactable("LOAD"));

        Assert.True(Engine.ClickButton("NEW GAME"));
        Engine.Frame();
        Assert.Contains("[YES]", Engine.ScreenText());
        Assert.True(Engine.ClickButton("NO"));
        Engine.Frame();
        Assert.DoesNotContain("[YES]", Engine.ScreenText());
        Assert.True(SaveManager.Data.HasProgress);

        Assert.True(Engine.ClickButton("NEW GAME"));
        Engine.Frame();
        Assert.True(Engine.ClickButton("YES"));
        Assert.False(SaveManager.Data.HasProgress);                     // progress reset at once
        var fader = GameObject.Find("Fader").GetComponent<CanvasGroup>();
        Assert.True(Engine.FramesUntil(() => fader.alpha >= 1f, 120));   // the screen goes dark first
        // While the fade runs, the title is still the active scene.
        Assert.Equal(TitleScene.Name, SceneManager.GetActiveScene().name);
        Assert.True(Engine.FramesUntil(() => SceneManager.GetActiveScene().name == "HomeScene", 5));
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        Engine.Boot();
        OpenTitle();
        Assert.True(Engine.ClickButton("QUIT"));
        // Quit is checked by the request flag, not by ending the test process.
        Assert.True(Engine.QuitRequested);
    }
}
