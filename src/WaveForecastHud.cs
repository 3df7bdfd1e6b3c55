/*
 * Shows, during a wave's prepare phase, a left-side panel previewing the upcoming waves, built
 * entirely in code on Awake and kept hidden otherwise. Each row comes from WaveGenerator.Plan for
 * a later wave number, so the modifier, favored enemy and boss omen shown match what that wave
 * will use. The number of rows is a facility bonus. Rows stop at the run's last wave. Phase-change
 * and game-end events drive visibility. Any other phase, the end of the game, or an empty forecast
 * hides the panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>遠征中: 次の区切りの戦いの予兆を画面の左に出す。施設が用意する段の分だけ先を見せる。
///            各行は区切りの番号・モディファイア(出やすい敵があればそれも)・ボスの予兆で、
///            WaveGenerator.Plan が引いた結果を素直に見せる(ロールを二重に持たない)。
///            引き返し戦の間とチュートリアルでは出さない。</summary>
public class WaveForecastHud : MonoBehaviour
{
    /// <summary>
    /// Because the panel is anchored and pivoted at the left middle, x is the left margin and y is
    /// the offset from the vertical centre.
    /// </summary>
    [Header("窓(画面 2133×1200 での値)")]
    [Tooltip("窓の位置。画面の左の真ん中から(左の余白、上下)")]
    [SerializeField] private Vector2 panelPosition = new Vector2(20f, 140f);
    [SerializeField] private float panelWidth = 420f;
    [SerializeField, Min(8f)] private float titleFontSize = 18f;
    [SerializeField, Min(8f)] private float lineFontSize = 20f;

    [Header("見た目の元(WaveForecastHudSetup が入れる)")]
    [SerializeField] private UiTheme theme;

    /// <summary>
    /// Created in Build during Awake; the event handlers dereference it, so they rely on Awake
    /// having run first.
    /// </summary>
    private RectTransform panel;
    private TMP_Text titleText;
    private TMP_Text bodyText;

    private void Awake()
    {
        Build();
        // Starts hidden until the first prepare phase produces a forecast.
        panel.gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable keeps a disabled or destroyed HUD from
        // receiving events.
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded        += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded        -= HandleGameEnded;
    }

    private void HandleGameEnded(bool isVictory) => panel.gameObject.SetActive(false);

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // 準備の間だけ出す。「次の戦い」以降を WavePlan で引く(今の区切りは引かない)
        if (phase != WavePhase.Prepare)
        {
            panel.gameObject.SetActive(false);
            return;
        }

        string forecast = BuildForecast(waveNumber);
        // An empty forecast (tutorial, retreat battle, no facility bonus, or no waves left) hides
        // the panel and leaves the old text untouched.
        panel.gameObject.SetActive(!string.IsNullOrEmpty(forecast));
        if (string.IsNullOrEmpty(forecast)) return;

        titleText.text = Loc.Get("run.forecast.title");
        bodyText.text = forecast;
    }

    /// <summary>区切りごとの予告の文。用意された予兆の段ぶん出す。引き返し戦は飛ばす。</summary>
    private static string BuildForecast(int waveNumber)
    {
        // Config is read only while a run is active; otherwise it is treated as absent and nothing
        // is forecast.
        RunConfig config = RunState.IsActive ? RunState.Config : null;
        if (config == null || config.IsTutorial) return string.Empty;
        if (RunState.IsRetreatBattle) return string.Empty;

        // The lookahead is the number of rows. For example, at wave 4 with lookahead 2 the rows
        // are waves 5 and 6, but if MaxWaves is 5 only wave 5 is listed.
        int lookahead = FacilityService.GetBattleBonus(FacilityEffect.WaveForecast);
        if (lookahead <= 0) return string.Empty;

        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        for (int offset = 1; offset <= lookahead; offset++)
        {
            int number = waveNumber + offset;
            if (number > config.MaxWaves) break;

            // Plan rebuilds its random streams from the seed and wave number, so calling it here
            // consumes no state and gives the same rolls the battle will get.
            WavePlan plan = WaveGenerator.Plan(config, RunState.Seed, number);
            string modifier = plan.ModifierName;
            if (plan.Modifier != null && plan.Modifier.FavoredEnemy != null)
                modifier += Loc.Get("run.retreat.favored_suffix", Loc.GetUnitName(plan.Modifier.FavoredEnemy));

            // A newline goes only between rows, so there is no trailing line break.
            if (builder.Length > 0) builder.Append('\n');
            builder.Append(Loc.Get("run.retreat.wave_line",
                number,
                modifier,
                plan.HasBoss ? Loc.Get("run.retreat.boss_omen") : ""));
        }
        return builder.ToString();
    }

    private void Build()
    {
        // 素の窓の形(色は UiTheme があればそれに従う)
        GameObject panelObject = new GameObject(
            "Panel",
            typeof(RectTransform), typeof(Image),
            typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        panel = (RectTransform)panelObject.transform;
        panel.SetParent(transform, false);
        // Left-middle anchor and pivot make panelPosition measure from the left edge's midpoint.
        panel.anchorMin = panel.anchorMax = new Vector2(0f, 0.5f);
        panel.pivot = new Vector2(0f, 0.5f);
        panel.anchoredPosition = panelPosition;
        // Height starts at zero; the ContentSizeFitter set below grows it to fit the title and
        // body.
        panel.sizeDelta = new Vector2(panelWidth, 0f);

        Image image = panelObject.GetComponent<Image>();
        image.color = theme != null ? theme.InstrumentPanelColor : new Color(0.07f, 0.075f, 0.085f, 0.9f);
        // Not a raycast target, so the panel never blocks clicks on what lies beneath it.
        image.raycastTarget = false;

        VerticalLayoutGroup layout = panelObject.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(18, 14, 10, 12);
        layout.spacing = 4f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        panelObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // 左の縦アクセントの帯(レイアウトの外に重ねる)
        GameObject accentObject = new GameObject(
            "Accent",
            typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        RectTransform accent = (RectTransform)accentObject.transform;
        accent.SetParent(panel, false);
        // Excluded from the layout group so it is not stacked with the texts; its anchors stretch
        // it over the panel's full height at the left edge.
        accentObject.GetComponent<LayoutElement>().ignoreLayout = true;
        accent.anchorMin = new Vector2(0f, 0f);
        accent.anchorMax = new Vector2(0f, 1f);
        accent.pivot = new Vector2(0f, 0.5f);
        // Four units wide; the zero height delta keeps it exactly as tall as the panel.
        accent.sizeDelta = new Vector2(4f, 0f);
        accent.anchoredPosition = Vector2.zero;

        Image accentImage = accentObject.GetComponent<Image>();
        accentImage.color = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f);
        accentImage.raycastTarget = false;

        titleText = CreateText("Title", titleFontSize,
            theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f), FontStyles.Bold);
        bodyText = CreateText("Body", lineFontSize,
            theme != null ? theme.TextColor : Color.white, FontStyles.Normal);
    }

    private TMP_Text CreateText(string name, float size, Color color, FontStyles style)
    {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(panel, false);
        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        // The theme font replaces the TextMeshPro default only when both theme and font are set.
        if (theme != null && theme.Font != null) text.font = theme.Font;
        text.fontSize = size;
        text.fontStyle = style;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        text.color = color;
        return text;
    }
}
