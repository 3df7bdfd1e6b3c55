/*
 * Shows a modal over the game when a retreat point is reached, with the cleared wave, the loot at
 * risk, a preview of the next waves and a grid of weapons and parts the player may secure, then
 * reports whether the player advanced or retreated. Only Create calls Build, which makes the
 * canvas, the texts and the buttons and then hides the root. HandleReached stores the wave, works
 * out the secure limit, preselects the top choices and renders. Each grid click changes the shared
 * selected list and redraws the grid. Decide sends one secure request for each selected entry and
 * then the decision event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Retreat Point decision modal.</summary>
public class RetreatPointPanel : MonoBehaviour
{
    GameObject root;
    TMP_Text titleText;
    TMP_Text subText;
    TMP_Text infoText;
    TMP_Text advanceLabel;
    TMP_Text retreatLabel;
    Button advanceButton;
    Button retreatButton;
    UiTheme theme;
    /// <summary>
    /// Stays -1 until the first retreat point, so HandleLanguageChanged skips rendering before any
    /// wave has been shown.
    /// </summary>
    int shownWave = -1;
    int shownMaxWaves;
    /// <summary>
    /// Holds keys made by Key, either a WeaponInstance or an UpgradePartData, in the order they
    /// were picked; the oldest is at index 0, which is the one a full selection evicts.
    /// </summary>
    readonly List<object> selected = new();
    TMP_Text secureText;
    RectTransform secureGrid;
    TMP_FontAsset font;
    /// <summary>
    /// The most entries the player may select, recomputed on each retreat point as 1 plus the
    /// ExtraSecure bonus.
    /// </summary>
    int secureLimit = 1;

    const float TitleSize = 50f;
    const float BoxAlpha = 0.97f;
    const float RetreatButtonX = 200f;
    const float ButtonY = -352f;
    /// <summary>
    /// Eight fills the grid exactly: four columns by two rows.
    /// </summary>
    const int MaxSecureChoices = 8;
    static readonly Vector2 ChoiceSize = new(205f, 50f);
    const float ChoiceSpacing = 10f;
    const float ChoiceFontSize = 20f;

    // ----- Public API -----

    public RectTransform AdvanceButtonRect =>
        advanceButton != null ? (RectTransform)advanceButton.transform : null;
    public RectTransform RetreatButtonRect =>
        retreatButton != null ? (RectTransform)retreatButton.transform : null;

    /// <summary>
    /// The theme is stored before Build because Build reads it for the font and for every colour.
    /// </summary>
    public static RetreatPointPanel Create(UiTheme theme = null)
    {
        var go = new GameObject("RetreatPointPanel");
        var panel = go.AddComponent<RetreatPointPanel>();
        panel.theme = theme;
        panel.Build();
        return panel;
    }

    /// <summary>
    /// The handlers are subscribed only while the component is enabled and removed in OnDisable, so
    /// a disabled panel ignores these events.
    /// </summary>
    void OnEnable()
    {
        GameEvents.OnRetreatPointReached += HandleReached;
        GameEvents.OnGameEnded += HandleGameEnded;
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    void OnDisable()
    {
        GameEvents.OnRetreatPointReached -= HandleReached;
        GameEvents.OnGameEnded -= HandleGameEnded;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    void HandleReached(int waveNumber, int maxWaves)
    {
        shownWave = waveNumber;
        shownMaxWaves = maxWaves;
        // A negative bonus is clamped to zero, so the limit is never below 1; for example, a bonus
        // of 2 gives a limit of 3.
        secureLimit = 1 + Mathf.Max(0, FacilityService.GetBattleBonus(FacilityEffect.ExtraSecure));
        var choices = BuildChoices();
        selected.Clear();
        // Preselects the first choices in BuildChoices order, which are the highest rarity, up to
        // the limit; with fewer choices than the limit, all of them are selected.
        for (var i = 0; i < choices.Count && selected.Count < secureLimit; i++)
            selected.Add(Key(choices[i]));
        RenderTexts();
        root.SetActive(true);
    }

    /// <summary>
    /// Redraws only while the modal is open, so a hidden panel keeps its old text until the next
    /// retreat point.
    /// </summary>
    void HandleLanguageChanged()
    {
        if (root != null && root.activeSelf && shownWave > 0)
            RenderTexts();
    }

    void RenderTexts()
    {
        var finalChoice = TrialMode.IsLastWave(RunState.Config, shownWave);
        // Trial clear has no continue path: hide Advance and center Retreat
        // (which becomes Extract). Restored for the next ordinary event.
        advanceButton.gameObject.SetActive(!finalChoice);
        ((RectTransform)retreatButton.transform).anchoredPosition =
            new Vector2(finalChoice ? 0f : RetreatButtonX, ButtonY);
        secureText.gameObject.SetActive(!finalChoice);
        secureGrid.gameObject.SetActive(!finalChoice);
        if (finalChoice)
        {
            // An empty selection means Decide raises no secure requests when the player extracts.
            selected.Clear();
            titleText.text = Loc.Get("trial.end.title");
            subText.text = Loc.Get("sub.trial_end");
            retreatLabel.text = Loc.Get("trial.end.extract");
            // PassedRetreatPoints + 1 counts the point now being shown.
            infoText.text = Loc.Get("run.retreat.cleared",
                                    shownWave, shownMaxWaves,
                                    RunState.PassedRetreatPoints + 1) + "\n\n" +
                            Loc.Get("trial.end.body", shownMaxWaves);
            return;
        }
        titleText.text = Loc.Get("run.retreat.title");
        subText.text = Loc.Get("sub.retreat");
        advanceLabel.text = Loc.Get("run.retreat.advance");
        retreatLabel.text = Loc.Get("run.retreat.retreat");
        var cfg = RunState.Config;
        // The insured share is rounded down. For example, 250 unsecured at a rate of 0.3 gives 75
        // insured, and the battle multiplier is taken from the remaining 175.
        var insured = Mathf.FloorToInt(RunLoot.Unsecured * cfg.InsuranceRate);
        var battleMultiplier = cfg.GetRetreatBattleMultiplier(RunLoot.Unsecured - insured);
        infoText.text = Loc.Get("run.retreat.cleared",
                                shownWave, shownMaxWaves,
                                RunState.PassedRetreatPoints + 1) +
                        "\n" + Loc.Get("run.retreat.unsecured", RunLoot.Unsecured, insured) +
                        "\n" + Loc.Get("run.retreat.warning", battleMultiplier.ToString("F2")) +
                        "\n\n" + Loc.Get("run.retreat.preview");

        // Previews up to RetreatInterval upcoming waves and stops past the last one. With wave 5,
        // an interval of 3 and 7 waves, it lists waves 6 and 7.
        for (var i = 1; i <= cfg.RetreatInterval; i++)
        {
            var w = shownWave + i;
            if (w > shownMaxWaves) break;
            var plan = WaveGenerator.Plan(cfg, RunState.Seed, w);
            var omen = plan.HasBoss
                ? Loc.Get("run.retreat.boss_omen")
                : "";
            var modifierLabel = plan.ModifierName;
            // The favoured-enemy suffix is added only when the wave has a modifier and that
            // modifier names an enemy.
            if (plan.Modifier != null && plan.Modifier.FavoredEnemy != null)
                modifierLabel += Loc.Get("run.retreat.favored_suffix", Loc.GetUnitName(plan.Modifier.FavoredEnemy));
            infoText.text += "\n" + Loc.Get("run.retreat.wave_line", w, modifierLabel, omen);
        }
        RenderSecureArea();
    }

    void RenderSecureArea()
    {
        // Clears the grid and builds it again on every render, walking backwards so the removals
        // don't shift the indices still to be visited.
        for (var i = secureGrid.childCount - 1; i >= 0; i--)
        {
            var child = secureGrid.GetChild(i);
            // Destroy only takes effect at the end of the frame, so the child is detached first;
            // otherwise the GridLayoutGroup would still lay out the old cells next to the new
            // ones.
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }

        var choices = BuildChoices();
        if (choices.Count == 0)
        {
            secureText.text = Loc.Get("run.retreat.secure_none");
            return;
        }

        // The "n of limit" counter is shown only when more than one entry may be picked.
        secureText.text = secureLimit > 1
            ? Loc.Get("run.retreat.secure_n", selected.Count, secureLimit)
            : Loc.Get("run.retreat.secure");
        var catalog = RunState.ItemCatalog;
        var count = Mathf.Min(choices.Count, MaxSecureChoices);
        for (var i = 0; i < count; i++)
            CreateChoice(choices[i], catalog);
    }

    /// <summary>
    /// Merges the weapon and part candidates into one list, highest rarity first. Weapons are
    /// sorted here, and parts keep the order they came in. For example, weapons of rarity [1,3] and
    /// parts of rarity [2,0] give 3 (weapon), 2 (part), 1 (weapon), 0 (part).
    /// </summary>
    static List<RetreatSecureChoice> BuildChoices()
    {
        var weapons = RunItems.GetWeaponCandidates();
        var parts = RunItems.GetCandidates();
        var choices = new List<RetreatSecureChoice>();
        var order = new List<int>();
        for (var i = 0; i < weapons.Count; i++)
            order.Add(i);
        // Sorts by descending rarity and breaks ties by original index, which keeps equal-rarity
        // weapons in their given order even though List.Sort is not stable.
        order.Sort((a, b) =>
        {
            if (weapons[a].Rarity == weapons[b].Rarity)
                return a.CompareTo(b);
            return weapons[b].Rarity.CompareTo(weapons[a].Rarity);
        });

        var weaponIndex = 0;
        var partIndex = 0;
        while (weaponIndex < order.Count || partIndex < parts.Count)
        {
            // On equal rarity the weapon goes first; once one list runs out, the rest of the other
            // is appended.
            var chooseWeapon = partIndex >= parts.Count ||
                               (weaponIndex < order.Count &&
                                weapons[order[weaponIndex]].Rarity >= parts[partIndex].Part.Rarity);
            choices.Add(chooseWeapon
                ? new RetreatSecureChoice(weapons[order[weaponIndex++]])
                : new RetreatSecureChoice(parts[partIndex++]));
        }
        return choices;
    }

    void CreateChoice(RetreatSecureChoice choice, ItemCatalog catalog)
    {
        var part = choice.Part;
        var weapon = choice.Weapon;
        var picked = selected.Contains(Key(choice));
        // The "Weapon_" and "Part_" prefixes keep the object names of the two kinds apart in the
        // hierarchy.
        var id = weapon != null ? "Weapon_" + weapon.WeaponId : "Part_" + part.Id;
        var rarity = weapon != null ? weapon.Rarity : part.Rarity;
        var bg = picked ? Themed(t => t.ActionColor, new Color(0.12f, 0.42f, 0.86f, 1f))
                        : Themed(t => t.InstrumentButtonColor, new Color(0.13f, 0.14f, 0.16f, 0.96f));
        var go = CreateImage(id, secureGrid, bg);
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        UiRuntimeKit.StyleSlantButton(button, (Image)button.targetGraphic, theme);
        // The background is set again after styling, so the shown colour is always the picked or
        // unpicked one chosen above.
        go.GetComponent<Image>().color = bg;
        // Without a catalog, unpicked labels are white and show the raw id instead of a display
        // name.
        var rarityColor = catalog != null ? catalog.GetRarityColor(rarity) : Color.white;
        var labelColor = picked ? Themed(t => t.PrimaryTextColor, new Color(0.97f, 0.96f, 0.96f, 1f))
                                : rarityColor;
        var label = CreateText("Label", go.transform, font, ChoiceFontSize, labelColor);
        label.text = weapon != null
            ? (catalog != null ? catalog.GetWeaponDisplayName(weapon) : weapon.WeaponId)
            : Loc.Get("run.result.part", catalog != null ? catalog.GetDisplayName(part) : part.Id, choice.Count);
        label.enableAutoSizing = true;
        label.fontSizeMin = 14f;
        label.fontSizeMax = ChoiceFontSize;
        label.fontStyle = picked ? FontStyles.Bold : FontStyles.Normal;
        Stretch(label.rectTransform);
        label.rectTransform.offsetMin = new Vector2(8f, 0f);
        label.rectTransform.offsetMax = new Vector2(-8f, 0f);
        // The closure captures this choice, so each button keeps acting on its own entry after
        // later redraws.
        button.onClick.AddListener(() =>
        {
            var key = Key(choice);
            // With a limit above 1, clicking a picked entry unpicks it. With a limit of 1, the
            // short-circuit skips Remove, so clicking the picked entry leaves it picked and
            // clicking another entry replaces it. For example, with limit 2 and [A,B] picked,
            // clicking C gives [B,C].
            if (!(secureLimit > 1 && selected.Remove(key)) && !selected.Contains(key))
            {
                if (selected.Count >= secureLimit && selected.Count > 0)
                    selected.RemoveAt(0);
                selected.Add(key);
            }
            RenderSecureArea();
        });
    }

    /// <summary>
    /// Choices are matched through Equals on the weapon or part object, so two choices that carry
    /// the same part object share one key.
    /// </summary>
    static object Key(RetreatSecureChoice choice) =>
        (object)choice.Weapon ?? choice.Part;

    void HandleGameEnded(bool isVictory) => root.SetActive(false);

    /// <summary>
    /// Hides the modal first, then raises the secure requests in selection order. It clears the
    /// list so nothing carries over to the next point, and raises the decision event last.
    /// </summary>
    void Decide(bool retreat)
    {
        root.SetActive(false);
        foreach (var entry in selected)
            if (entry is WeaponInstance weapon)
                GameEvents.RaiseRunWeaponSecureRequested(weapon);
            else if (entry is UpgradePartData part)
                GameEvents.RaiseRunItemSecureRequested(part);
        selected.Clear();
        GameEvents.RaiseRetreatDecided(retreat);
    }

    /// <summary>
    /// Lets the panel work without a theme by using the hard-coded fallback colours.
    /// </summary>
    Color Themed(Func<UiTheme, Color> pick, Color fallback) =>
        theme != null ? pick(theme) : fallback;

    // ----- Build -----

    void Build()
    {
        // With no theme font, the font of any existing TMP_Text is used, inactive ones included;
        // if none exists, the TextMeshPro default applies.
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            var existing = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (existing != null) font = existing.font;
        }

        var canvasGo = new GameObject("Canvas",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasGo.transform.SetParent(transform, false);
        var canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order of 200 draws this overlay above screen-space canvases with a lower
        // order.
        canvas.sortingOrder = 200;
        UiRuntimeKit.SetupScaler(canvasGo.GetComponent<CanvasScaler>());

        // A full-screen dimmed Image. Its default raycast target lets it catch clicks aimed at the
        // UI beneath while the modal is open.
        root = new GameObject("Root", typeof(RectTransform), typeof(Image));
        root.transform.SetParent(canvasGo.transform, false);
        Stretch((RectTransform)root.transform);
        root.GetComponent<Image>().color = Themed(t => t.DimColor, new Color(0.01f, 0.012f, 0.016f, 0.72f));

        var box = CreateImage("Box", root.transform,
            Themed(t => WithAlpha(t.PanelColor, BoxAlpha), new Color(0.075f, 0.082f, 0.095f, 0.95f)));
        var boxRect = box.GetComponent<RectTransform>();
        boxRect.sizeDelta = new Vector2(955f, 840f);
        UiRuntimeKit.StyleInstrumentPanel(box.GetComponent<Image>(), theme, true, BoxAlpha);

        titleText = CreateText("Title", box.transform, font, TitleSize,
            Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f)));
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0, 360), new Vector2(880, 70));

        subText = CreateText("Sub", box.transform, font, ChoiceFontSize, Color.white);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        UiRuntimeKit.StyleInstrumentTag(subText, theme);
        SetRect(subText.rectTransform, new Vector2(0, 316), new Vector2(880, 26));
        var divider = UiRuntimeKit.CreateDivider("Divider", box.transform, theme);
        SetRect(divider.rectTransform, new Vector2(0, 292), new Vector2(860, 4));
        UiRuntimeKit.StyleInstrumentDivider(divider, theme);

        infoText = CreateText("Info", box.transform, font, 26,
            Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f)));
        SetRect(infoText.rectTransform, new Vector2(0, 80), new Vector2(880, 400));
        infoText.enableAutoSizing = true;
        infoText.fontSizeMin = 18f;
        infoText.fontSizeMax = 26f;

        // Sits between the info paragraph and the buttons, above the
        // button row. Fixed anchors regardless of the preview's height.
        secureText = CreateText("SecureLabel", box.transform, font, 24,
            Themed(t => t.AccentColor, new Color(0.94f, 0.64f, 0.23f, 1f)));
        SetRect(secureText.rectTransform, new Vector2(0, -144), new Vector2(880, 34));
        var gridGo = new GameObject("SecureGrid", typeof(RectTransform));
        gridGo.transform.SetParent(box.transform, false);
        secureGrid = gridGo.GetComponent<RectTransform>();
        // The height fits two grid rows: 50 × 2 + 10 = 110.
        SetRect(secureGrid, new Vector2(0, -226), new Vector2(880, ChoiceSize.y * 2f + ChoiceSpacing));
        var gridLayout = gridGo.AddComponent<GridLayoutGroup>();
        gridLayout.cellSize = ChoiceSize;
        gridLayout.spacing = new Vector2(ChoiceSpacing, ChoiceSpacing);
        gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        gridLayout.constraintCount = 4;
        gridLayout.childAlignment = TextAnchor.UpperCenter;

        advanceButton = CreateButton("AdvanceButton", box.transform, font,
            Themed(t => t.SelectColor, new Color(0.6f, 0.1f, 0.1f, 1f)),
            new Vector2(-RetreatButtonX, ButtonY), out advanceLabel);
        retreatButton = CreateButton("RetreatButton", box.transform, font,
            Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)),
            new Vector2(RetreatButtonX, ButtonY), out retreatLabel);
        UiRuntimeKit.StyleActionButton(advanceButton, (Image)advanceButton.targetGraphic, advanceLabel, theme);
        UiRuntimeKit.StyleSlantButton(retreatButton, (Image)retreatButton.targetGraphic, theme);

        advanceButton.onClick.AddListener(() => Decide(false));
        retreatButton.onClick.AddListener(() => Decide(true));
        // Stays hidden until HandleReached shows it.
        root.SetActive(false);
    }

    static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    static GameObject CreateImage(string name, Transform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        return go;
    }

    static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        // Text does not take raycasts, so clicks on a label reach the button behind it.
        text.raycastTarget = false;
        return text;
    }

    static Button CreateButton(string name, Transform parent, TMP_FontAsset font, Color color, Vector2 position, out TMP_Text label)
    {
        var go = CreateImage(name, parent, color);
        // The button is 340 × 96, centred at the given position.
        SetRect(go.GetComponent<RectTransform>(), position, new Vector2(340, 96));
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        label = CreateText("Label", go.transform, font, 40, Color.white);
        label.fontStyle = FontStyles.Bold;
        Stretch(label.rectTransform);
        return button;
    }

    /// <summary>
    /// Fills the parent rect completely, with zero margins.
    /// </summary>
    static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Centre anchors make the position an offset from the parent's centre.
    /// </summary>
    static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}

/// <summary>
/// One entry in the secure grid: either a part with its gained count, or a single weapon with a
/// count of 1; the other reference stays null.
/// </summary>
public class RetreatSecureChoice
{
    public UpgradePartData Part { get; }
    public int Count { get; }
    public WeaponInstance Weapon { get; }

    public RetreatSecureChoice(ItemGain gain)
    {
        Part = gain.Part;
        Count = gain.Count;
    }

    public RetreatSecureChoice(WeaponInstance weapon)
    {
        Weapon = weapon;
        Count = 1;
    }
}
