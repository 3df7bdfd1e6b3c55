/*
 * Shows a running kill-chain counter panel on the right edge of the screen and a separate slanted
 * multi-kill title, both built in code at Awake and driven by GameEvents callbacks. Chain-changed
 * events show and recolor the panel once the count reaches minChainToShow, while score events add
 * kill score to a running total for as long as a chain is active. A chain-ended event switches the
 * panel into a CHAIN END layout with the summed score, then it fades out. Update runs the
 * slide-in, count pop, end fade, timer gauge and title animations on unscaled time. The timer
 * gauge itself uses scaled game time.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using TMPro;

/// CHAIN 表示(連続撃破のリアルタイム表示)。
/// - 場所: 画面の右の真ん中から。パネルは計器パネルの見た目で作る。
/// - 見た目の元(UiTheme)は KillChainHudSetup が入れる。入っていない時は
///   下のフォールバックの色で表示する。
/// 色の変化: 初期=アクセント色 / magentaFrom 体以上=マゼンタ / whiteFrom 体以上=白
/// 称号: まとめて倒したら、パネルとは別に斜めのピルを表示
///   (左に細い色のバー+白い太字イタリック。色は数に応じて変わる)。
///   別オブジェクトの MultiKillTitle として作り、終わったら消えている。位置と
///   大きさは Inspector の titleOffset / titleSize
/// 音: 称号と CHAIN END で鳴らす(KillChainHudSetup が設定)
public class KillChainHud : MonoBehaviour
{
    [Header("見た目の元(KillChainHudSetup が入れる)")]
    [SerializeField] private UiTheme theme;

    [Header("音(KillChainHudSetup が入れる)")]
    [SerializeField] private AudioClip multiKillClip;
    [SerializeField] private AudioClip chainEndClip;
    [SerializeField] private AudioMixerGroup outputGroup;

    [Header("CHAIN パネル(画面 2133×1200 での値)")]
    [Tooltip("パネルの位置。画面の右の真ん中から(右の余白、上下)")]
    [SerializeField] private Vector2 panelPosition = new Vector2(-20f, 60f);
    [SerializeField] private Vector2 panelSize = new Vector2(300f, 132f);
    [Tooltip("【CL-3】パネルと称号の大きさの倍率(画面をすっきりさせるため、約2/3に。右の端を中心に縮む)。仮置き")]
    [SerializeField] [Range(0.3f, 1f)] private float panelScale = 0.66f;
    [Tooltip("この数から CHAIN を出す(1体だけでは出さない)")]
    [SerializeField] [Min(2)] private int minChainToShow = 2;
    [Tooltip("この数から、色をマゼンタにする")]
    [SerializeField] [Min(2)] private int magentaFrom = 5;
    [Tooltip("この数から、色を白にする")]
    [SerializeField] [Min(2)] private int whiteFrom = 10;
    [Tooltip("倒した瞬間に数字を大きくする倍率と、戻る時間(秒)")]
    [SerializeField] [Min(1f)] private float popScale = 1.35f;
    [SerializeField] [Min(0.01f)] private float popSeconds = 0.16f;
    [Tooltip("パネルが出る時に、右から滑り込む距離と時間")]
    [SerializeField] [Min(0f)] private float slideDistance = 60f;
    [SerializeField] [Min(0.01f)] private float slideSeconds = 0.15f;
    [Tooltip("CHAIN END を出しておく時間と、消えていく時間(秒)")]
    [SerializeField] [Min(0.1f)] private float endHoldSeconds = 1f;
    [SerializeField] [Min(0.01f)] private float endFadeSeconds = 0.3f;

    [Header("称号")]
    [Tooltip("まとめて倒した数ごとの称号。1つ目が2体、2つ目が3体…。数がこれより多い時は最後のものを使う")]
    [SerializeField] private string[] multiKillTitles = { "DOUBLE KILL", "TRIPLE KILL", "QUAD KILL", "MASSACRE" };
    [Tooltip("この数から、称号をマゼンタにする(MASSACRE)")]
    [SerializeField] [Min(2)] private int titleMagentaFrom = 5;
    [Tooltip("称号の位置(CHAIN パネルの真ん中からの距離)")]
    [SerializeField] private Vector2 titleOffset = new Vector2(0f, -112f);
    [SerializeField] private Vector2 titleSize = new Vector2(320f, 58f);
    [SerializeField] [Min(1f)] private float titleFontSize = 34f;
    [Tooltip("称号が出ている時間と、消え始める時間(秒)")]
    [SerializeField] [Min(0.1f)] private float titleSeconds = 1f;
    [SerializeField] [Min(0f)] private float titleFadeStart = 0.75f;
    [Tooltip("称号が出た瞬間の大きさ(ここから 1 に縮んで決まる)と、決まるまでの時間")]
    [SerializeField] [Min(1f)] private float titleStartScale = 1.5f;
    [SerializeField] [Min(0.01f)] private float titleSnapSeconds = 0.1f;

    [SerializeField] [Range(0f, 1f)] private float multiKillVolume = 0.6f;
    [SerializeField] [Range(0f, 1f)] private float chainEndVolume = 0.45f;

    // 数字の大きさ(通常時と CHAIN END の時)
    private const float CountFontSize = 76f;
    private const float EndCountFontSize = 52f;

    private RectTransform panel;
    private CanvasGroup panelGroup;
    private Image accentLine;

    private TMP_Text tagText;
    private TMP_Text countText;
    private TMP_Text endScoreText;
    private RectTransform timerTrack;
    private Image timerFill;

    private RectTransform title;
    private CanvasGroup titleGroup;
    private Image titleBar;
    private TMP_Text titleText;

    private AudioSource audioSource;

    private bool chainActive;
    private bool panelShown;
    private int chainCount;
    private float lastKillTime;
    private bool ending;
    private float endElapsed;
    private int chainScore;
    private int frameScoreSum;

    /// <summary>
    /// float.MaxValue marks an animation as finished, so nothing plays until a handler resets its
    /// elapsed value to zero.
    /// </summary>
    private float popElapsed = float.MaxValue;
    private float slideElapsed = float.MaxValue;
    private float titleElapsed = float.MaxValue;
    /// <summary>
    /// -1 never equals Time.frameCount, so the first call to each frame-guarded handler always
    /// counts as a new frame.
    /// </summary>
    private int lastTitleSoundFrame = -1;
    private int lastScoreFrame = -1;

    /// <summary>
    /// Build must run first, because HidePanel and the title alpha need the objects it creates.
    /// </summary>
    private void Awake()
    {
        Build();
        HidePanel();
        titleGroup.alpha = 0f;

        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        // A spatialBlend of 0 plays the clips as 2D sound, so the listener's position makes no
        // difference.
        audioSource.spatialBlend = 0f;
        audioSource.outputAudioMixerGroup = outputGroup;
    }

    private void OnEnable()
    {
        GameEvents.OnKillChainChanged += HandleKillChainChanged;
        GameEvents.OnKillChainEnded += HandleKillChainEnded;
        GameEvents.OnMultiKill += HandleMultiKill;
        // CHAIN END に出す合計は、世界スコアではなく撃破スコアだけを数える
        GameEvents.OnKillScoreAdded += HandleKillScoreAdded;
    }

    private void OnDisable()
    {
        GameEvents.OnKillChainChanged -= HandleKillChainChanged;
        GameEvents.OnKillChainEnded -= HandleKillChainEnded;
        GameEvents.OnMultiKill -= HandleMultiKill;
        GameEvents.OnKillScoreAdded -= HandleKillScoreAdded;
    }

    private void Build()
    {
        // With no theme the font stays null, and CreateText then keeps the TextMeshPro default
        // font.
        TMP_FontAsset font = theme != null ? theme.Font : null;
        Color textColor = theme != null ? theme.TextColor : Color.white;

        Image panelImage = UiRuntimeKit.CreateImage("ChainPanel", transform, null, Color.black);
        UiRuntimeKit.StyleInstrumentPanel(panelImage, theme, false, -1f);
        panel = panelImage.rectTransform;
        // The anchor and pivot are both on the right-middle edge, so a negative panelPosition.x
        // moves the panel left from the screen edge and localScale shrinks it toward that edge.
        panel.anchorMin = new Vector2(1f, 0.5f);
        panel.anchorMax = new Vector2(1f, 0.5f);
        panel.pivot = new Vector2(1f, 0.5f);
        panel.anchoredPosition = panelPosition;
        panel.sizeDelta = panelSize;
        // 全体を縮める(画面がすっきり。右の端を中心に縮む)
        panel.localScale = new Vector3(panelScale, panelScale, 1f);
        panelGroup = panel.gameObject.AddComponent<CanvasGroup>();
        panelGroup.blocksRaycasts = false;

        accentLine = UiRuntimeKit.CreateImage("AccentLine", panel, null, AccentColor());
        // Anchors both vertical edges to the panel top with offsets of -4 to 0, which gives a
        // full-width strip 4 units tall along the top.
        PlaceBand(accentLine.rectTransform, 1f, 1f, -4f, 0f, 0f, 0f);

        tagText = CreateText("Tag", panel, font, 15f, TextAlignmentOptions.TopLeft, AccentColor());
        tagText.characterSpacing = 6f;
        // The tag sits in a band from 10 to 40 units below the top edge, inset 18 units on the
        // left and 12 on the right.
        PlaceBand(tagText.rectTransform, 1f, 1f, -40f, -10f, 18f, 12f);

        countText = CreateText("Count", panel, font, CountFontSize, TextAlignmentOptions.MidlineRight, textColor);
        countText.rectTransform.pivot = new Vector2(1f, 0.5f);
        PlaceCount(false);

        endScoreText = CreateText("EndScore", panel, font, 28f,
            TextAlignmentOptions.MidlineRight, textColor);
        // The end score and the timer track share the bottom of the panel. ShowPanel and
        // HandleKillChainEnded switch which one is active, so they are never visible together.
        PlaceBand(endScoreText.rectTransform, 0f, 0f, 8f, 42f, 18f, 20f);

        Image track = UiRuntimeKit.CreateImage("TimerTrack", panel, null,
            new Color(1f, 1f, 1f, 0.12f));
        timerTrack = track.rectTransform;
        PlaceBand(timerTrack, 0f, 0f, 12f, 18f, 18f, 20f);

        timerFill = UiRuntimeKit.CreateImage("TimerFill", timerTrack, null, AccentColor());
        RectTransform fillRect = timerFill.rectTransform;
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        // The fill stretches over the track from its left edge, and UpdatePanel shrinks it by
        // setting anchorMax.x to the remaining ratio.
        fillRect.pivot = new Vector2(0f, 0.5f);
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;

        // 称号(パネルとは別のオブジェクトとして表示。終わったら消えている)
        Sprite slant = theme != null ? theme.SlantSprite : null;
        Color panelColor = theme != null ? theme.InstrumentPanelColor
            : new Color(0.07f, 0.075f, 0.085f, 0.9f);
        Image titleImage = UiRuntimeKit.CreateImage("MultiKillTitle", transform, slant,
            UiRuntimeKit.WithAlpha(panelColor, 0.92f));
        title = titleImage.rectTransform;
        title.anchorMin = new Vector2(1f, 0.5f);
        title.anchorMax = new Vector2(1f, 0.5f);
        title.pivot = new Vector2(0.5f, 0.5f);
        title.sizeDelta = titleSize;
        // CHAIN と同じ比率で縮める(全体を panelScale 倍に。右端を中心に縮む)
        title.anchoredPosition = panelPosition
            + (new Vector2(-panelSize.x * 0.5f, 0f) + titleOffset) * panelScale;
        titleGroup = title.gameObject.AddComponent<CanvasGroup>();
        titleGroup.blocksRaycasts = false;

        titleBar = UiRuntimeKit.CreateImage("Bar", title, null, AccentColor());
        RectTransform bar = titleBar.rectTransform;
        bar.anchorMin = new Vector2(0f, 0f);
        bar.anchorMax = new Vector2(0f, 1f);
        bar.pivot = new Vector2(0f, 0.5f);
        bar.offsetMin = new Vector2(14f, 8f);
        bar.offsetMax = new Vector2(20f, -8f);

        titleText = CreateText("Text", title, font, titleFontSize, TextAlignmentOptions.Center, textColor);
        titleText.fontStyle = FontStyles.Italic | FontStyles.Bold;
        titleText.characterSpacing = 4f;
        RectTransform label = titleText.rectTransform;
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        label.offsetMin = new Vector2(24f, 0f);
        label.offsetMax = new Vector2(-16f, 0f);
    }

    /// <summary>
    /// The normal layout fills the panel from 24 above the bottom to 34 below the top. The end
    /// layout raises the bottom to 40 to make room for the end score, and uses a smaller font.
    /// </summary>
    private void PlaceCount(bool isEnd)
    {
        countText.fontSize = isEnd ? EndCountFontSize : CountFontSize;
        PlaceBand(countText.rectTransform, 0f, 1f,
            isEnd ? 40f : 24f, isEnd ? -30f : -34f, 18f, 20f);
    }

    /// <summary>
    /// Stretches the rect across the full parent width, between the vertical anchors anchorY0 and
    /// anchorY1. The left and right values inset it from the sides. The bottom and top values are
    /// added to the anchor positions, so a negative top moves the upper edge down.
    /// </summary>
    private static void PlaceBand(RectTransform rect, float anchorY0, float anchorY1,
        float bottom, float top, float left, float right)
    {
        rect.anchorMin = new Vector2(0f, anchorY0);
        rect.anchorMax = new Vector2(1f, anchorY1);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, top);
    }

    private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font,
        float size, TextAlignmentOptions alignment, Color color)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);
        TextMeshProUGUI text = obj.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }
        text.fontSize = size;
        text.fontStyle = FontStyles.Bold;
        text.alignment = alignment;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Turning off raycastTarget lets clicks pass through the HUD text to the UI underneath.
        text.raycastTarget = false;
        text.color = color;
        return text;
    }

    private Color AccentColor()
    {
        return theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f);
    }

    private Color MagentaColor()
    {
        return theme != null ? theme.SelectColor : new Color(0.88f, 0.3f, 0.69f, 1f);
    }

    private Color WhiteColor()
    {
        return theme != null ? theme.TextColor : Color.white;
    }

    /// <summary>
    /// White is checked first, so it wins if whiteFrom is at or below magentaFrom. With the
    /// defaults, 4 gives the accent color, 5 to 9 give magenta, and 10 or more give white.
    /// </summary>
    private Color ChainColor(int count)
    {
        if (count >= whiteFrom)
        {
            return WhiteColor();
        }
        return count >= magentaFrom ? MagentaColor() : AccentColor();
    }

    // 撃破スコアだけを積む(同じフレームの合計と、CHAIN 中の合計)
    private void HandleKillScoreAdded(Vector3 position, int value)
    {
        // Scores are summed per frame so that a chain starting later in the same frame can pick up
        // scores that arrived before it began. Scores that arrive after the chain has started are
        // added directly through chainActive.
        int frame = Time.frameCount;
        if (frame != lastScoreFrame)
        {
            lastScoreFrame = frame;
            frameScoreSum = 0;
        }
        frameScoreSum += value;
        if (chainActive)
        {
            chainScore += value;
        }
    }

    private void HandleKillChainChanged(int count, Vector3 position)
    {
        // 最初の1体で合計を始める。合計はこの時点の「同じフレームの合計」から始める
        if (count == 1)
        {
            // If the score events for this kill fired before this call in the same frame, their
            // total seeds the chain score. Otherwise the chain starts at zero.
            chainScore = Time.frameCount == lastScoreFrame ? frameScoreSum : 0;
            chainActive = true;
        }
        chainCount = count;
        lastKillTime = Time.time;
        // Kills below the threshold still update chainCount and lastKillTime but show nothing.
        // With the default of 2, the first kill is silent.
        if (count < minChainToShow)
        {
            return;
        }
        // If ending is set, a new chain started while the previous CHAIN END was still on screen.
        // ShowPanel restores the normal layout and replays the slide-in.
        if (!panelShown || ending)
        {
            ShowPanel();
        }
        Color color = ChainColor(count);
        tagText.text = "CHAIN";
        countText.SetText("×{0}", count);
        countText.color = color;
        accentLine.color = color;
        timerFill.color = color;
        // Restarts the count pop on every visible kill.
        popElapsed = 0f;
    }

    private void HandleKillChainEnded(int count)
    {
        chainActive = false;
        // A chain that never reached the panel ends quietly. HidePanel only resets the panel's
        // state.
        if (!panelShown || count < minChainToShow)
        {
            HidePanel();
            return;
        }
        ending = true;
        endElapsed = 0f;
        Color color = ChainColor(count);
        tagText.text = "CHAIN END";
        PlaceCount(true);
        countText.SetText("×{0}", count);
        countText.color = color;
        // The total is scaled by the display multiplier. The N0 format prints it with no decimals
        // and with the current culture's group separators.
        endScoreText.text = "+" + (chainScore * GameBalanceConfig.CurrentScoreDisplayMultiplier()).ToString("N0");
        endScoreText.gameObject.SetActive(true);
        timerTrack.gameObject.SetActive(false);
        // Stops any pop in progress and resets the count to its normal size, so the end layout
        // does not stay enlarged.
        popElapsed = float.MaxValue;
        countText.rectTransform.localScale = Vector3.one;
        PlayOneShot(chainEndClip, chainEndVolume);
    }

    private void HandleMultiKill(int count, Vector3 position)
    {
        if (multiKillTitles == null || multiKillTitles.Length == 0)
        {
            return;
        }
        // Count 2 picks the first title and count 3 the second. Any count above the array length
        // uses the last entry, and a count of 1 or less uses the first.
        int index = Mathf.Clamp(count - 2, 0, multiKillTitles.Length - 1);
        titleText.text = multiKillTitles[index];
        Color color = count >= titleMagentaFrom ? MagentaColor() : AccentColor();
        titleBar.color = color;
        // Below titleMagentaFrom the bar takes the accent color and the text is white. From that
        // count on, both are magenta.
        titleText.color = count >= titleMagentaFrom ? color : WhiteColor();
        int frame = Time.frameCount;
        // The text and color update on every call, so the highest count in a frame is the one
        // shown. The restart and the sound happen only once per frame, so several kills in one
        // frame play a single clip.
        if (frame != lastTitleSoundFrame)
        {
            lastTitleSoundFrame = frame;
            titleElapsed = 0f;
            PlayOneShot(multiKillClip, multiKillVolume);
        }
    }

    private void PlayOneShot(AudioClip clip, float volume)
    {
        if (clip != null && audioSource != null)
        {
            audioSource.PlayOneShot(clip, volume);
        }
    }

    /// <summary>
    /// Resets the panel to its normal layout at full opacity and starts the slide-in from
    /// slideDistance to the right.
    /// </summary>
    private void ShowPanel()
    {
        panelShown = true;
        ending = false;
        panelGroup.alpha = 1f;
        slideElapsed = 0f;
        PlaceCount(false);
        endScoreText.gameObject.SetActive(false);
        timerTrack.gameObject.SetActive(true);
    }

    private void HidePanel()
    {
        panelShown = false;
        ending = false;
        panelGroup.alpha = 0f;
        // Resets the position so that a slide interrupted partway leaves no offset behind.
        panel.anchoredPosition = panelPosition;
    }

    private void Update()
    {
        // 画面の動きはゲームの時計では数えない
        float deltaTime = Time.unscaledDeltaTime;
        if (panelShown)
        {
            UpdatePanel(deltaTime);
        }
        // Runs only while the title is animating. The MaxValue sentinel keeps it off until
        // HandleMultiKill sets titleElapsed to zero.
        if (titleElapsed < titleSeconds)
        {
            UpdateTitle(deltaTime);
        }
    }

    private void UpdatePanel(float deltaTime)
    {
        if (slideElapsed < slideSeconds)
        {
            slideElapsed += deltaTime;
            float t = Mathf.Clamp01(slideElapsed / slideSeconds);
            // ease-out
            float eased = 1f - (1f - t) * (1f - t);
            panel.anchoredPosition = panelPosition
                + new Vector2(slideDistance * (1f - eased), 0f);
        }
        if (popElapsed < popSeconds)
        {
            popElapsed += deltaTime;
            // The scale falls linearly from popScale to 1. Halfway through, it is 1 + 0.35 × 0.5 =
            // 1.175.
            float t = Mathf.Clamp01(1f - popElapsed / popSeconds);
            countText.rectTransform.localScale = Vector3.one * (1f + (popScale - 1f) * t);
        }
        if (ending)
        {
            endElapsed += deltaTime;
            // With the defaults, the panel stays fully visible for 1 s, then fades linearly. At
            // 1.15 s its alpha is 0.5, and at 1.3 s it is hidden.
            if (endElapsed >= endHoldSeconds + endFadeSeconds)
            {
                HidePanel();
            }
            else
            {
                panelGroup.alpha = endElapsed <= endHoldSeconds
                    ? 1f : 1f - (endElapsed - endHoldSeconds) / endFadeSeconds;
            }
            // The end state skips the gauge, because its track is already hidden.
            return;
        }
        // 制限時間の残りをゲージに(ゲームの時間で数える)
        float window = Mathf.Max(0.01f, GameEvents.KillChainWindow);
        float elapsed = Time.time - lastKillTime;
        float ratio = Mathf.Clamp01(1f - elapsed / window);
        timerFill.rectTransform.anchorMax = new Vector2(ratio, 1f);
    }

    private void UpdateTitle(float deltaTime)
    {
        titleElapsed += deltaTime;
        if (titleElapsed >= titleSeconds)
        {
            titleGroup.alpha = 0f;
            return;
        }
        float snapT = Mathf.Clamp01(titleElapsed / titleSnapSeconds);
        // This cubic ease-out settles quickly. With the default 0.1 s snap time, at 0.05 s the
        // eased value is 0.875, so the scale is 1.0625 × panelScale.
        float snapEased = 1f - (1f - snapT) * (1f - snapT) * (1f - snapT);
        title.localScale = Vector3.one * Mathf.Lerp(titleStartScale, 1f, snapEased) * panelScale;
        titleGroup.alpha = titleElapsed <= titleFadeStart
            ? 1f
            : 1f - (titleElapsed - titleFadeStart) / Mathf.Max(0.01f, titleSeconds - titleFadeStart);
    }
}
