/*
 * Builds a full-screen overlay in code that shows the run cards offered for a wave and reports the
 * player's pick. Create adds the component and calls Build once. Build makes the canvas, a dimmed
 * root, one button per configured card slot and a skip button, then hides the root. While enabled,
 * the panel listens for offers, language changes and game end; an offer copies the cards, fills
 * the texts and shows the root. Clicking a card or skip hides the root and raises the chosen card,
 * or null for skip.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RunCardPanel : MonoBehaviour
{
    /// <summary>
    /// Upper bound on card slots; Build clamps the configured choice count into the range 1 to 5.
    /// </summary>
    private const int MaxButtons = 5;
    private const float TitleSize = 46f;
    private const float DimAlpha = 0.75f;

    private GameObject root;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text skipLabel;
    private Button skipButton;
    private UiTheme theme;

    private readonly List<Button> cardButtons = new List<Button>();
    private readonly List<TMP_Text> cardTexts = new List<TMP_Text>();
    private readonly List<RunCardData> offered = new List<RunCardData>();
    /// <summary>
    /// Wave of the current offer, -1 until the first one arrives; only a positive value lets a
    /// language change re-render the texts.
    /// </summary>
    private int shownWave = -1;

    /// <summary>
    /// Returns the colour the delegate picks from the theme when Create was given one, else the
    /// fixed fallback, so the panel also builds without a theme.
    /// </summary>
    private Color Themed(Func<UiTheme, Color> pick, Color fallback)
    {
        if (theme == null)
        {
            return fallback;
        }

        return pick(theme);
    }

    public static RunCardPanel Create(UiTheme theme = null)
    {
        var go = new GameObject("RunCardPanel");
        var panel = go.AddComponent<RunCardPanel>();
        panel.theme = theme;
        // AddComponent already ran OnEnable and subscribed the handlers; Build fills the root and
        // text fields those handlers read.
        panel.Build();
        return panel;
    }

    private void OnEnable()
    {
        // Static events are subscribed here and removed in OnDisable, so a disabled panel neither
        // reacts nor stays referenced by them.
        GameEvents.OnRunCardOffered += HandleOffered;
        Loc.OnLanguageChanged += HandleLanguageChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnRunCardOffered -= HandleOffered;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleOffered(IReadOnlyList<RunCardData> cards, int waveNumber)
    {
        // Copies the cards into the panel's own list, which Choose later indexes by button slot.
        offered.Clear();
        offered.AddRange(cards);
        shownWave = waveNumber;
        RenderTexts();
        root.SetActive(true);
    }

    private void HandleLanguageChanged()
    {
        // Re-renders only while an offer is on screen; a hidden panel gets fresh text with the
        // next offer anyway.
        if (root != null && root.activeSelf && shownWave > 0)
        {
            RenderTexts();
        }
    }

    private void RenderTexts()
    {
        titleText.text = Loc.Get("run.card.title", shownWave);
        subText.text = Loc.Get("sub.run_card");

        IReadOnlyList<RunCardData> cards = offered;
        // Loops over the built buttons, not the offer: slots past the card count are hidden and
        // cards past the slot count get no button, e.g. 3 buttons and 2 cards hide the third.
        for (int i = 0; i < cardButtons.Count; i++)
        {
            var visible = i < cards.Count;
            cardButtons[i].gameObject.SetActive(visible);
            if (visible)
            {
                cardTexts[i].text = BuildCardText(cards[i]);
            }
        }

        // The skip label prefers the loot reward over funds; with no config both are 0 and the
        // plain skip text is used.
        var skipLoot = RunState.Config != null ? RunState.Config.CardSkipLoot : 0;
        var skipFunds = RunState.Config != null ? RunState.Config.CardSkipFunds : 0;
        if (skipLoot > 0)
        {
            skipLabel.text = Loc.Get("run.card.skip_loot", skipLoot);
        }
        else if (skipFunds > 0)
        {
            skipLabel.text = Loc.Get("run.card.skip_funds", skipFunds);
        }
        else
        {
            skipLabel.text = Loc.Get("run.card.skip");
        }
    }

    private static string BuildCardText(RunCardData card)
    {
        // Uses TextMeshPro rich-text tags: a larger bold name line, then the description.
        var text = "<size=34><b>" + card.LocalizedName + "</b></size>\n" + card.LocalizedDescription;
        if (card.Effect != RunCardEffect.None)
        {
            // Effect values are fractions shown as whole percents, e.g. 0.15 becomes "15".
            text += "\n\n" + Loc.Get("run.card.gain", EffectName(card.Effect), (card.EffectValue * 100f).ToString("F0"));
        }

        if (card.HasCost)
        {
            // After a gain line a cost needs only one line break; without a gain it starts its own
            // block.
            text += (card.Effect == RunCardEffect.None ? "\n\n" : "\n")
                + Loc.Get("run.card.cost", EffectName(card.CostEffect), (card.CostValue * 100f).ToString("F0"));
        }

        if (card.IsRisky)
        {
            text += "\n\n<color=#FF4D40>" + Loc.Get("run.card.risk") + "</color>";
            // Loot and enemy bonus lines appear only on risky cards and only when positive.
            if (card.LootBonus > 0f)
            {
                text += "\n" + Loc.Get("run.card.loot", (card.LootBonus * 100f).ToString("F0"));
            }

            if (card.EnemyStatBonus > 0f)
            {
                text += "\n" + Loc.Get("run.card.enemy", (card.EnemyStatBonus * 100f).ToString("F0"));
            }
        }

        return text;
    }

    private static string EffectName(RunCardEffect effect)
    {
        switch (effect)
        {
            case RunCardEffect.Attack:
                return Loc.Get("run.effect.attack");
            case RunCardEffect.AttackSpeed:
                return Loc.Get("run.effect.attack_speed");
            case RunCardEffect.Range:
                return Loc.Get("run.effect.range");
            case RunCardEffect.Bounty:
                return Loc.Get("run.effect.bounty");
            case RunCardEffect.HqDurability:
                return Loc.Get("run.effect.hq");
            // None and any unlisted effect give an empty name.
            default:
                return "";
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        root.SetActive(false);
    }

    private void Choose(int index)
    {
        // Hides the panel before raising the event, so a listener that makes a new offer at once
        // can show it again.
        root.SetActive(false);
        // Any index outside the offer, including -1 from skip, sends null.
        GameEvents.RaiseRunCardChosen(index >= 0 && index < offered.Count ? offered[index] : null);
    }

    private void Build()
    {
        var font = theme != null ? theme.Font : null;
        // With no theme font, borrows the font of any text already in the scene, inactive ones
        // included; if there is none, CreateText keeps the default font.
        var existingText = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
        if (font == null && existingText != null)
        {
            font = existingText.font;
        }

        var canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        var canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 200 draws this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 200;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());

        root = new GameObject("Root", typeof(RectTransform), typeof(Image));
        root.transform.SetParent(canvasObject.transform, false);
        Stretch(root.GetComponent<RectTransform>());
        // The theme's dim colour keeps its own alpha only if it is above 0.75.
        root.GetComponent<Image>().color = Themed(
            t => WithAlpha(t.DimColor, Mathf.Max(t.DimColor.a, DimAlpha)),
            new Color(0.01f, 0.012f, 0.016f, 0.72f));

        titleText = CreateText("Title", root.transform, font, TitleSize, Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f)));
        titleText.fontStyle = FontStyles.Bold;
        SetRect(titleText.rectTransform, new Vector2(0f, 456f), new Vector2(1780f, 80f));

        subText = CreateText("Sub", root.transform, font, 20f, Color.white);
        UiRuntimeKit.StyleSubLabel(subText, theme, TitleSize);
        UiRuntimeKit.StyleInstrumentTag(subText, theme);
        SetRect(subText.rectTransform, new Vector2(0f, 408f), new Vector2(1780f, 26f));

        var divider = UiRuntimeKit.CreateDivider("Divider", root.transform, theme);
        SetRect(divider.rectTransform, new Vector2(0f, 384f), new Vector2(1100f, 4f));
        UiRuntimeKit.StyleInstrumentDivider(divider, theme);

        var config = RunState.Config;
        // The slot count is fixed here, defaulting to 3 with no config; a later config change adds
        // no buttons.
        var cardCount = Mathf.Clamp(config != null ? config.CardChoiceCount : 3, 1, MaxButtons);
        // Centres the row with 412-unit spacing: for 3 cards startX is -412, giving x = -412, 0
        // and 412.
        var startX = -((cardCount - 1) * 412f) * 0.5f;
        for (int i = 0; i < cardCount; i++)
        {
            var cardObject = CreateImage(string.Format("Card{0}", i), root.transform, Themed(t => WithAlpha(t.PanelLightColor, 0.97f), new Color(0.13f, 0.14f, 0.16f, 0.97f)));
            SetRect(cardObject.GetComponent<RectTransform>(), new Vector2(startX + i * 412f, 30f), new Vector2(378f, 600f));
            var button = cardObject.AddComponent<Button>();
            button.targetGraphic = cardObject.GetComponent<Image>();
            UiRuntimeKit.StyleInstrumentCard(button, cardObject.GetComponent<Image>(), theme);

            var text = CreateText("Text", cardObject.transform, font, 28f, Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f)));
            text.alignment = TextAlignmentOptions.Top;
            Stretch(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(26f, 24f);
            text.rectTransform.offsetMax = new Vector2(-26f, -30f);

            // Copies the loop variable so each listener captures its own slot index.
            int index = i;
            button.onClick.AddListener(() => Choose(index));
            cardButtons.Add(button);
            cardTexts.Add(text);
        }

        var skipObject = CreateImage("SkipButton", root.transform, Themed(t => t.PanelColor, new Color(0.075f, 0.082f, 0.095f, 0.93f)));
        SetRect(skipObject.GetComponent<RectTransform>(), new Vector2(0f, -440f), new Vector2(580f, 88f));
        skipButton = skipObject.AddComponent<Button>();
        skipButton.targetGraphic = skipObject.GetComponent<Image>();
        skipLabel = CreateText("Label", skipObject.transform, font, 32f, Themed(t => t.SubTextColor, Color.white));
        Stretch(skipLabel.rectTransform);
        UiRuntimeKit.StyleSlantButton(skipButton, skipObject.GetComponent<Image>(), theme);
        skipButton.onClick.AddListener(() => Choose(-1));

        // Stays hidden until the first offer arrives.
        root.SetActive(false);
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    private static GameObject CreateImage(string name, Transform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        return go;
    }

    private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        // Text takes no raycasts, so clicks land on the card and skip images.
        text.raycastTarget = false;
        return text;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Centre anchors make the position an offset from the parent's centre and the size absolute.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
