/*
 * Builds the home scene in code so tests can load it as if from the editor. Open registers Build
 * under the scene name, loads the scene and runs one frame, then hands back the same instance
 * whose public fields Build filled. Build makes the canvas and shared top bar first, then one
 * hidden, stretched panel for every HomeScreenId value, the hub's stage and backdrop, an optional
 * upgrade row, and last the navigator. Each component is added while its object is inactive and is
 * switched on only after its fields are set.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;

/// <summary>
/// What HomeScene holds in the editor, built in code: the home canvas with its top bar (title and
/// sub label) and one panel per screen, the HomeNavigator with a HomeScreenEntry row per screen
/// (the top bar is in every row), the hub panel with its backdrop RawImage and HomeHubBackdropView,
/// the HomeHubStage with the command-room prefab, and the upgrade panel with one UpgradeRowView.
/// </summary>
public sealed class HomeScene
{
    /// <summary>
    /// The same name is the key given to Engine.AddScene and the scene given to
    /// SceneManager.LoadScene, so both calls refer to one registration.
    /// </summary>
    public const string Name = "HomeScene";

    public HomeNavigator Navigator;
    public TMP_Text Title;
    public GameObject TopBar;
    public HomeHubStage Stage;
    public UpgradeRowView UpgradeRow;
    public Button UpgradeAttackButton;
    /// <summary>
    /// Build fills this for every HomeScreenId. IsShown indexes it directly, so asking before Open
    /// has built the scene throws KeyNotFoundException.
    /// </summary>
    public readonly Dictionary<HomeScreenId, GameObject> Panels = new Dictionary<HomeScreenId, GameObject>();

    /// <summary>Registers the scene (its rows titled "title.&lt;screen&gt;"), loads it and runs its first frames.</summary>
    public static HomeScene Open(UnitData upgradeUnit = null, MetaUpgradeData upgradeData = null)
    {
        // The instance exists before the scene loads so the builder lambda can fill its fields;
        // the caller gets this object back after the frame.
        var scene = new HomeScene();
        TestKit.BehindTheTrial();
        Engine.AddScene(Name, () => scene.Build(upgradeUnit, upgradeData));
        SceneManager.LoadScene(Name);
        // Tests check the shown screen right after Open, so they rely on this frame having let the
        // new components start up.
        Engine.Frame();
        return scene;
    }

    /// <summary>
    /// activeInHierarchy rather than activeSelf, so a panel counts as shown only while its canvas
    /// parents are active as well.
    /// </summary>
    public bool IsShown(HomeScreenId screen) => Panels[screen].activeInHierarchy;

    private void Build(UnitData upgradeUnit, MetaUpgradeData upgradeData)
    {
        // If the builder runs again for this instance, clearing keeps Panels to the objects of the
        // current load.
        Panels.Clear();
        var canvasObject = new GameObject("HomeCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Transform canvas = canvasObject.transform;

        TopBar = new GameObject("HomeTopBar", typeof(RectTransform));
        TopBar.transform.SetParent(canvas, false);
        Title = Text("Title", TopBar.transform);
        TMP_Text sub = Text("Sub", TopBar.transform);

        var stageObject = new GameObject("HomeHubStage");
        // Adding and setting the component on an inactive object defers its Awake until
        // SetActive(true) below, so it already sees roomPrefab when it wakes.
        stageObject.SetActive(false);
        var room = new GameObject("StoryBackdrop_CIC");
        // The room object stays inactive so it serves only as the prefab handed to the stage and
        // never shows by itself.
        room.SetActive(false);
        Stage = stageObject.AddComponent<HomeHubStage>().Set("roomPrefab", room);
        stageObject.SetActive(true);

        var rows = new List<HomeScreenEntry>();
        // Enum.GetValues yields every HomeScreenId, so a new enum value gets its own panel and
        // navigator row without changes here.
        foreach (HomeScreenId screen in Enum.GetValues(typeof(HomeScreenId)))
        {
            var panel = new GameObject(screen + "Panel", typeof(RectTransform));
            panel.transform.SetParent(canvas, false);
            Stretch(panel);
            // Every panel starts hidden; which one becomes visible is left to the navigator.
            panel.SetActive(false);
            Panels[screen] = panel;
            // Keys follow the enum name, e.g. HomeScreenId.Hub gives "title.Hub" and "sub.Hub".
            rows.Add(new HomeScreenEntry().Set("screen", screen).Set("titleKey", "title." + screen)
                .Set("subKey", "sub." + screen).Set("objects", new[] { TopBar, panel }));
        }

        GameObject hub = Panels[HomeScreenId.Hub];
        var backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(RawImage));
        backdrop.transform.SetParent(hub.transform, false);
        Stretch(backdrop);
        // The backdrop view lives on the hub panel and gets both the stage and the RawImage it
        // draws into.
        hub.AddComponent<HomeHubBackdropView>().Set("stage", Stage).Set("view", backdrop.GetComponent<RawImage>());

        // Without a unit no upgrade row is built, and UpgradeRow and UpgradeAttackButton stay
        // null.
        if (upgradeUnit != null)
        {
            var rowObject = new GameObject("UpgradeRow", typeof(RectTransform));
            rowObject.SetActive(false);
            rowObject.transform.SetParent(Panels[HomeScreenId.UnitUpgrade].transform, false);
            var button = new GameObject("AttackButton", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(rowObject.transform, false);
            UpgradeAttackButton = button.GetComponent<Button>();
            // The attack label is created under the button, so the button carries the text that
            // tests read and click.
            UpgradeRow = rowObject.AddComponent<UpgradeRowView>().Set("unit", upgradeUnit).Set("upgradeData", upgradeData)
                .Set("attackButton", UpgradeAttackButton).Set("attackLabel", Text("Label", button.transform));
            rowObject.SetActive(true);
        }

        // Built last, so every row, title label and sub label already exists when the navigator
        // wakes on SetActive(true).
        var navigatorObject = new GameObject("HomeNavigator");
        navigatorObject.SetActive(false);
        Navigator = navigatorObject.AddComponent<HomeNavigator>().Set("screens", rows.ToArray())
            .Set("titleLabel", Title).Set("subLabel", sub);
        navigatorObject.SetActive(true);
    }

    private static void Stretch(GameObject go)
    {
        var rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Anchors at 0 and 1 with a zero sizeDelta make the rect fill its parent exactly.
        rect.sizeDelta = Vector2.zero;
    }

    private static TMP_Text Text(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        // TextMeshProUGUI derives from TMP_Text, so this lookup finds the component added above.
        return go.GetComponent<TMP_Text>();
    }
}
