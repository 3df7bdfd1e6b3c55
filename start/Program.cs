// The start: does what Unity does at launch, and no more. Boots the stand-in engine, registers the title
// scene as the editor would hold it, loads it and runs frames; then each typed line presses the button of that
// label and the screen is printed.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;

public static class Program
{
    private const float FrameTime = 1f / 60f;

    public static int Main()
    {
        // The save folder is named to Boot, so the game's start-up code already reads the saves there.
        Engine.Boot(Environment.GetEnvironmentVariable("GAME_DATA_DIR")
            ?? Path.Combine(Directory.GetCurrentDirectory(), "GameData"), RegisterResources);
        Engine.AddScene(TitleScene.Name, TitleScene.Build);
        SceneManager.LoadScene(TitleScene.Name);
        Engine.Frames(30, FrameTime);
        Print();

        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string label = line.Trim();
            if (label.Length == 0) continue;
            if (!Engine.ClickButton(label)) Console.WriteLine("(no button \"" + label + "\" can be pressed)");
            Engine.Frames(60, FrameTime);
            if (Engine.QuitRequested) break;
            Print();
        }
        Console.WriteLine("(quit)");
        return 0;
    }

    /// <summary>The Resources assets the title reads, at their field defaults, as Assets/Resources holds them.</summary>
    private static void RegisterResources()
    {
        Engine.AddResource("TrialSettings", ScriptableObject.CreateInstance<TrialSettings>());
        Engine.AddResource("FrameRateSettings", ScriptableObject.CreateInstance<FrameRateSettings>());
        Engine.AddResource("DisplayModeSettings", ScriptableObject.CreateInstance<DisplayModeSettings>());
    }

    private static void Print()
    {
        Console.WriteLine("---- screen ----");
        Console.WriteLine(Engine.ScreenText());
        Console.WriteLine("----------------");
    }
}
