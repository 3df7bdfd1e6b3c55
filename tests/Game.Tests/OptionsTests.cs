/*
 * Tests for the options panel, driven through Engine's simulated frames, key taps and clicks. The
 * panel is assembled by hand from UI objects and wired through its private fields. Each test boots
 * the engine and loads a scene whose factory builds the panel, then opens it with Escape. The
 * first test changes every control and checks both the live effect (mixer, quality, frame rate,
 * screen, locale, time scale) and what the JSON save file holds. The second covers the confirmed
 * return home, and the third reboots on the same data path to see saved display settings applied
 * at start-up.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

public class OptionsTests
{
    /// <summary>
    /// Passing false to SetParent keeps the new object's local position and scale as they are
    /// instead of adjusting them to preserve a world pose.
    /// </summary>
    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static TMP_Text Text(Transform parent, string name, string text)
    {
        var label = Child(parent, name).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// The button's GameObject and its Label text both carry the given label, so a test can refer
    /// to the button by that text, as in ClickButton("RETURN").
    /// </summary>
    private static Button MakeButton(Transform parent, string label)
    {
        var go = Child(parent, label);
        go.AddComponent<Image>();
        Text(go.transform, "Label", label);
        return go.AddComponent<Button>();
    }

    /// <summary>
    /// captionText is assigned before AddOptions so the dropdown already has a text to show its
    /// selected option in.
    /// </summary>
    private static TMP_Dropdown Dropdown(Transform parent, string name, params string[] options)
    {
        var dropdown = Child(parent, name).AddComponent<TMP_Dropdown>();
        dropdown.captionText = Text(dropdown.transform, "Caption", "");
        dropdown.AddOptions(new List<string>(options));
        return dropdown;
    }

    /// <summary>The options window as a scene holds it: controls, mixer, and the return-home confirm box.</summary>
    private static OptionsPanel BuildPanel(string homeScene, bool pause)
    {
        // The OptionsPanel sits on a child of the canvas and its visible content under PanelRoot;
        // the "OPTIONS" title is what the tests look for to tell whether the panel is open.
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        var panel = Child(canvas, "Options").AddComponent<OptionsPanel>();
        var root = Child(panel.transform, "PanelRoot").transform;
        Text(root, "Title", "OPTIONS");
        var bgm = Child(root, "BGM").AddComponent<Slider>();
        var dialog = Child(root, "Confirm");
        var message = Text(Child(dialog.transform, "Box").transform, "MessageText", "");
        // The confirm message has no text of its own; LocalizedLabel fills it from the
        // options.return_confirm key, which is why the return test registers that string.
        message.gameObject.AddComponent<LocalizedLabel>().Set("key", "options.return_confirm");
        // Set writes the panel's fields by name and returns the panel, so one chain wires every
        // control. The quality dropdown starts with three blank entries, and the first test
        // expects localized names to show there. The language dropdown's order makes index 0
        // Japanese. The frame-rate and display-mode dropdowns get no options here.
        panel.Set("panelRoot", root.gameObject).Set("pauseGameWhileOpen", pause)
            .Set("closeButton", MakeButton(root, "CLOSE"))
            .Set("showReturnHomeButton", true).Set("returnHomeButton", MakeButton(root, "RETURN")).Set("homeSceneName", homeScene)
            .Set("confirmDialog", dialog).Set("confirmYesButton", MakeButton(dialog.transform, "YES")).Set("confirmNoButton", MakeButton(dialog.transform, "NO"))
            .Set("mixer", Engine.CreateAudioMixer("MainMixer", "BGMVolume", "SEVolume"))
            .Set("bgmSlider", bgm).Set("bgmSliderRelease", bgm.gameObject.AddComponent<SliderReleaseNotifier>())
            .Set("seSlider", Child(root, "SE").AddComponent<Slider>())
            .Set("qualityDropdown", Dropdown(root, "Quality", "", "", ""))
            .Set("frameRateDropdown", Dropdown(root, "FrameRate"))
            .Set("displayModeDropdown", Dropdown(root, "DisplayMode"))
            .Set("languageDropdown", Dropdown(root, "Language", "日本語", "English", "简体中文", "繁體中文", "한국어"));
        return panel;
    }

    private static void TapEscape()
    {
        // The Frame after the tap lets the panel's update see the key before the caller checks the
        // screen.
        Engine.TapKey(Key.Escape);
        Engine.Frame();
    }

    /// <summary>
    /// Reads a field by name and casts it; a T that does not match the field's object throws
    /// InvalidCastException.
    /// </summary>
    private static T Control<T>(OptionsPanel panel, string field) => (T)panel.Get(field);

    /// <summary>
    /// Parses the file on disk on every call, so asserts check what was actually written rather
    /// than SaveManager.Data in memory.
    /// </summary>
    private static SaveData Saved() => JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveManager.FilePath));

    private static void AddProjectResources()
    {
        // Registers new, unconfigured settings assets under the resource names they are loaded by.
        Engine.AddResource("FrameRateSettings", ScriptableObject.CreateInstance<FrameRateSettings>());
        Engine.AddResource("DisplayModeSettings", ScriptableObject.CreateInstance<DisplayModeSettings>());
    }

    [Fact]
    public void EachControlIsSavedAndAppliedAtOnce()
    {
        Engine.Boot();
        AddProjectResources();
        // quality.low gets an English and a Japanese text so the language switch can be seen on
        // screen.
        Engine.AddStrings("UI", "en", new Dictionary<string, string> { ["quality.low"] = "Low" });
        Engine.AddStrings("UI", "ja", new Dictionary<string, string> { ["quality.low"] = "低" });
        OptionsPanel panel = null;
        // panel stays null until the scene factory runs while BattleScene is being built.
        Engine.AddScene("BattleScene", () => panel = BuildPanel("HomeScene", true));
        SceneManager.LoadScene("BattleScene");
        Engine.Frame();
        Assert.Equal("en", Saved().LanguageCode);                    // first launch follows the system language
        Assert.DoesNotContain("OPTIONS", Engine.ScreenText());

        // The time scale is set to a value other than 1 so the close step can show it is restored
        // rather than reset.
        Time.timeScale = 0.5f;                                        // a slow-down is running
        TapEscape();
        Assert.Contains("OPTIONS", Engine.ScreenText());
        // With pauseGameWhileOpen true, opening the panel stops time completely.
        Assert.Equal(0f, Time.timeScale);

        var mixer = Control<AudioMixer>(panel, "mixer");
        var bgm = Control<Slider>(panel, "bgmSlider");
        bgm.value = 0.5f;                                            // dragging sets the mixer, saves on release
        Assert.True(mixer.GetFloat("BGMVolume", out float bgmDb));
        // −6.02 is 20·log10(0.5), the slider's linear value in decibels, checked to two decimals.
        // The save still holds the old value until the slider is released.
        Assert.Equal(-6.02f, bgmDb, 2);
        Assert.NotEqual(0.5f, Saved().BgmVolume);
        // Clicking the slider counts as a release through its SliderReleaseNotifier, and that is
        // when the BGM value reaches the save file.
        Engine.Click(bgm.gameObject);
        Assert.Equal(0.5f, Saved().BgmVolume);
        Control<Slider>(panel, "seSlider").value = 0f;
        Assert.True(mixer.GetFloat("SEVolume", out float seDb));
        // A slider at 0 gives a floor of −80 dB where log10 has no finite value. The SE value is
        // deliberately left unsaved here.
        Assert.Equal(-80f, seDb);

        // Dropdown changes are applied and saved on the spot, unlike slider drags.
        Control<TMP_Dropdown>(panel, "qualityDropdown").value = 0;
        Assert.Equal(0, QualitySettings.GetQualityLevel());
        Assert.Equal(0, Saved().QualityOption);
        // Frame-rate option 1 means a 60 fps target with vSync off, because targetFrameRate is
        // ignored while vSyncCount is above 0.
        Control<TMP_Dropdown>(panel, "frameRateDropdown").value = 1;
        Assert.Equal(60, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(1, Saved().FrameRateOption);
        // Display-mode option 1 is a 1280×720 window.
        Control<TMP_Dropdown>(panel, "displayModeDropdown").value = 1;
        Assert.False(Screen.fullScreen);
        Assert.Equal((1280, 720), (Screen.width, Screen.height));
        Assert.Equal(1, Saved().DisplayModeOption);

        int languageEvents = 0;
        // Counts OnLanguageChanged so the test can require exactly one event for one switch.
        Loc.OnLanguageChanged += () => languageEvents++;
        Control<TMP_Dropdown>(panel, "languageDropdown").value = 0;
        Assert.Equal(1, languageEvents);
        Assert.Equal("ja", LocalizationSettings.SelectedLocale.Identifier.Code);
        Assert.Equal("ja", Saved().LanguageCode);
        Assert.Contains("低", Engine.ScreenText());                    // option texts follow the language

        TapEscape();
        Assert.DoesNotContain("OPTIONS", Engine.ScreenText());
        // Closing restores the time scale from before opening (0.5), not 1.
        Assert.Equal(0.5f, Time.timeScale);
        Assert.Equal(0f, Saved().SeVolume);                           // the unsaved SE change is written on close
    }

    [Fact]
    public void ReturnAsksFirstAndAutoSavesOnlyFromHome()
    {
        Engine.Boot();
        // Only an English text is given for the confirm message; the locale is en on first launch.
        Engine.AddStrings("UI", "en", new Dictionary<string, string> { ["options.return_confirm"] = "Return to title?" });
        OptionsPanel panel = null;
        // TitleScene only needs to exist as a loadable target.
        Engine.AddScene("TitleScene", () => new GameObject("Title"));
        Engine.AddScene("HomeScene", () =>
        {
            // The HomeNavigator marks this as the home scene, and returning auto-saves only when
            // one is present.
            new GameObject("HomeNavigator").AddComponent<HomeNavigator>();
            // The return target is a scene name that was never registered, so the first YES has
            // nowhere to go.
            panel = BuildPanel("NoSuchScene", false);
        });
        SceneManager.LoadScene("HomeScene");
        Engine.Frame();
        TapEscape();

        // RETURN opens the confirm box instead of leaving at once, and NO closes it again.
        Assert.True(Engine.ClickButton("RETURN"));
        Assert.Contains("Return to title?", Engine.ScreenText());
        Assert.True(Engine.ClickButton("NO"));
        Assert.DoesNotContain("Return to title?", Engine.ScreenText());
        Assert.True(Engine.ClickButton("RETURN"));
        Assert.True(Engine.ClickButton("YES"));                       // a target not in the build: nothing happens
        // The Frame gives any scene load time to run. The scene stays HomeScene, and no auto-save
        // slot file appears.
        Engine.Frame();
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
        Assert.False(File.Exists(SaveManager.GetSlotPath(SaveManager.AutoSlot)));

        // YES is clicked again without RETURN, so the confirm box is still open after the failed
        // attempt. With a real target, the auto-save file is written during the click, before the
        // next Frame finishes the load.
        panel.Set("homeSceneName", "TitleScene");
        Assert.True(Engine.ClickButton("YES"));
        Assert.True(File.Exists(SaveManager.GetSlotPath(SaveManager.AutoSlot)));
        Engine.Frame();
        Assert.Equal("TitleScene", SceneManager.GetActiveScene().name);

        // From a battle (no HomeNavigator) the run is left without an auto-save, and time runs again.
        File.Delete(SaveManager.GetSlotPath(SaveManager.AutoSlot));
        // In battle the panel is built with pause on, so time stops while it is open.
        Engine.AddScene("BattleScene", () => panel = BuildPanel("HomeScene", true));
        SceneManager.LoadScene("BattleScene");
        Engine.Frame();
        TapEscape();
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Engine.ClickButton("RETURN"));
        Assert.True(Engine.ClickButton("YES"));
        Engine.Frame();
        Assert.Equal("HomeScene", SceneManager.GetActiveScene().name);
        // Leaving a paused battle sets the time scale to 1, not to its value before opening.
        Assert.Equal(1f, Time.timeScale);
        Assert.False(File.Exists(SaveManager.GetSlotPath(SaveManager.AutoSlot)));
    }

    [Fact]
    public void SavedDisplayModeIsAppliedAtStartUpAndFollowsAltEnter()
    {
        // The first Boot creates the save, and setting option 2 then saving writes it to disk.
        Engine.Boot();
        SaveManager.Data.DisplayModeOption = 2;                       // 1600x900 chosen last time
        SaveManager.Save();
        // Rebooting on the same DataPath with the project resources reads that save back, so the
        // display mode is applied during start-up, before any frame.
        Engine.Boot(Engine.DataPath, AddProjectResources);
        Assert.False(Screen.fullScreen);
        Assert.Equal((1600, 900), (Screen.width, Screen.height));

        SaveManager.Data.DisplayModeOption = 4;                       // 2560x1440 does not fit a 1080p monitor
        SaveManager.Save();
        Engine.Boot(Engine.DataPath, AddProjectResources);
        Assert.Equal((1600, 900), (Screen.width, Screen.height));     // the largest window that fits
        Assert.Equal(4, SaveManager.Data.DisplayModeOption);          // the choice itself is kept

        int changes = 0;
        GameEvents.OnDisplayModeChanged += () => changes++;
        Engine.Frame();
        Screen.fullScreen = true;                                     // Alt+Enter
        Engine.Frame();
        // Going fullscreen outside the panel is noticed within a frame, saved as option 0, and
        // raised once through OnDisplayModeChanged.
        Assert.Equal(0, Saved().DisplayModeOption);
        Assert.Equal(1, changes);
        // Leaving fullscreen saves the option of the window actually applied, so the chosen 4
        // turns into 2.
        Screen.fullScreen = false;
        Engine.Frame();
        Assert.Equal(2, Saved().DisplayModeOption);                   // back to the fitted window
        Assert.Equal((1600, 900), (Screen.width, Screen.height));
    }
}
