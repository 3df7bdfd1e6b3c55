// The start: does what Unity does at launch, and no more. Boots the stand-in engine, registers the title
// scene as the editor would hold it, loads it and runs frames; then each typed line presses the button of that
// label and the screen is printed.
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;

public static class Program
{
    private const float FrameTime = 1f / 60f;

    public static int Main()
    {
        // The save folder is named to Boot, so the game's start-up code already reads the saves there.
        Engine.Boot(Environment.GetEnvironmentVariable("GAME_DATA_DIR")
            ?? Path.Combine(Directory.GetCurrentDirectory(), "GameData"));
        // The trial's settings asset, as Assets/Resources/TrialSettings.asset holds it.
        Engine.AddResource("TrialSettings", ScriptableObject.CreateInstance<TrialSettings>());
        Engine.AddScene("TitleScene", BuildTitleScene);
        SceneManager.LoadScene("TitleScene");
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

    private static void Print()
    {
        Console.WriteLine("---- screen ----");
        Console.WriteLine(Engine.ScreenText());
        Console.WriteLine("----------------");
    }

    /// <summary>What TitleScene holds in the editor.</summary>
    private static void BuildTitleScene()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        var camera = new GameObject("Main Camera", typeof(Camera));
        camera.tag = "MainCamera";

        var bootstrap = new GameObject("GameBootstrap").AddComponent<GameBootstrap>();
        Set(bootstrap, "config", ScriptableObject.CreateInstance<GameBalanceConfig>());

        var canvasGo = new GameObject("TitleCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasGo.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Transform canvas = canvasGo.transform;

        var ui = new GameObject("TitleScreen_UI", typeof(RectTransform));
        ui.transform.SetParent(canvas, false);
        var title = ui.AddComponent<TitleScreenController>();
        var loader = ui.AddComponent<SceneLoader>();

        string[] labels = { "NEW GAME", "CONTINUE", "LOAD", "SETTINGS", "QUIT" };
        string[] fields = { "newGameItem", "continueItem", "loadItem", "settingsItem", "quitItem" };
        for (int i = 0; i < labels.Length; i++)
        {
            Button button = MakeButton(ui.transform, labels[i]);
            var highlight = new GameObject("Highlight", typeof(RectTransform));
            highlight.transform.SetParent(button.transform, false);
            var item = button.gameObject.AddComponent<TitleMenuItem>();
            Set(item, "highlight", highlight);
            Set(item, "label", button.GetComponentInChildren<TMP_Text>());
            Set(title, fields[i], item);
        }

        var dialog = new GameObject("ConfirmDialog", typeof(RectTransform));
        dialog.transform.SetParent(ui.transform, false);
        MakeText(dialog.transform, "Message", "Start a new game? Progress will be reset.");
        Set(title, "confirmDialog", dialog);
        Set(title, "confirmYesButton", MakeButton(dialog.transform, "YES"));
        Set(title, "confirmNoButton", MakeButton(dialog.transform, "NO"));

        Set(title, "versionText", MakeText(ui.transform, "VersionText", ""));
        Set(title, "sceneLoader", loader);
        Set(title, "optionsPanel", BuildOptionsPanel(canvas));
    }

    private static OptionsPanel BuildOptionsPanel(Transform canvas)
    {
        var go = new GameObject("OptionsPanel", typeof(RectTransform));
        go.transform.SetParent(canvas, false);
        var panel = go.AddComponent<OptionsPanel>();
        var root = new GameObject("PanelRoot", typeof(RectTransform));
        root.transform.SetParent(go.transform, false);
        MakeText(root.transform, "Title", "OPTIONS");
        Set(panel, "panelRoot", root);
        Set(panel, "closeButton", MakeButton(root.transform, "CLOSE"));
        Set(panel, "bgmSlider", MakeSlider(root.transform, "BGM"));
        Set(panel, "seSlider", MakeSlider(root.transform, "SE"));
        Set(panel, "qualityDropdown", MakeDropdown(root.transform, "Quality"));
        Set(panel, "frameRateDropdown", MakeDropdown(root.transform, "FrameRate"));
        Set(panel, "displayModeDropdown", MakeDropdown(root.transform, "DisplayMode"));
        Set(panel, "languageDropdown", MakeDropdown(root.transform, "Language"));
        return panel;
    }

    private static Button MakeButton(Transform parent, string label)
    {
        var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        MakeText(go.transform, "Label", label);
        return go.GetComponent<Button>();
    }

    private static TMP_Text MakeText(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        return tmp;
    }

    private static Slider MakeSlider(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<Slider>();
    }

    private static TMP_Dropdown MakeDropdown(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var dropdown = go.AddComponent<TMP_Dropdown>();
        dropdown.captionText = MakeText(go.transform, "Caption", "");
        return dropdown;
    }

    /// <summary>Sets a serialized field as the editor's inspector would.</summary>
    private static void Set(object target, string field, object value)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
            if (f == null) continue;
            f.SetValue(target, value);
            return;
        }
        throw new ArgumentException(target.GetType().Name + " has no field " + field);
    }
}
