/*
 * Shows a timed banner in the top-right corner when the displayed score first passes each
 * milestone. When the raw kill score first beats the best saved for the current raid, it shows a
 * NEW RECORD banner instead. Awake builds the banner hierarchy and an audio source, and Start
 * reads the saved best. Each score change checks the record first and then the milestones; either
 * Show method restyles the one shared banner and calls Begin. Update then slides, holds and fades
 * the banner on unscaled time, and moves the shine only for records.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// スコアの「大台」と、このレイドでのスコアの最高記録を帯で知らせる。
///
/// 「一度きり」は、足して越えたかで決める。スコアは増えるだけなので、
/// 「今までの値 < 大台 <= 今のスコア」を満たす時が 1 回だけ来る。
/// 最高記録を超えたら、帯を出して OnScoreRecordBroken を送る
/// (ScoreDisplay は文字の色を変えるだけ)。
/// </summary>
public class ScoreMilestoneHud : MonoBehaviour
{
    [Header("節目(画面に出すスコアで数える)")]
    [SerializeField] private int[] milestones = { 10000, 25000, 50000, 100000, 150000, 200000 };

    [Header("帯(画面 2133×1200 での値)")]
    [Tooltip("帯の右上の位置。画面の右上から(SCORE のパネルの右端と、その下)")]
    [SerializeField] private Vector2 bannerPosition = new Vector2(-230f, -84f);
    [SerializeField] private Vector2 bannerSize = new Vector2(280f, 46f);
    [SerializeField] private Vector2 recordBannerSize = new Vector2(320f, 46f);
    [SerializeField, Min(1f)] private float fontSize = 26f;

    [Tooltip("右から滑り込む距離と時間、出しておく時間、消えていく時間(秒)")]
    [SerializeField, Min(0f)] private float slideDistance = 60f;
    [SerializeField, Min(0.01f)] private float slideSeconds = 0.18f;
    [SerializeField, Min(0.1f)] private float holdSeconds = 1.4f;
    [SerializeField, Min(0.01f)] private float fadeSeconds = 0.4f;

    [Tooltip("NEW RECORD の帯に流す光が、端から端まで動く時間(秒)")]
    [SerializeField, Min(0.1f)] private float shineSeconds = 0.8f;

    [Header("見た目の元(ScoreMilestoneHudSetup が入れる)")]
    [SerializeField] private UiTheme theme;

    [Header("音(ScoreMilestoneHudSetup が入れる)")]
    [SerializeField] private AudioClip fanfareClip;
    [SerializeField, Range(0f, 1f)] private float milestoneVolume = 0.45f;
    [SerializeField, Range(0f, 1f)] private float recordVolume = 0.7f;
    [Tooltip("NEW RECORD の時は、ファンファーレを少し高くする(倍率)")]
    [SerializeField, Min(0.5f)] private float recordPitch = 1.12f;
    [SerializeField] private AudioMixerGroup outputGroup;

    private RectTransform banner;
    private CanvasGroup bannerGroup;
    private Image bannerBack;
    private Image accentLine;
    private RectTransform shine;
    private TMP_Text label;
    private AudioSource audioSource;

    /// <summary>
    /// The index of the first milestone not yet passed. It only grows, so each milestone fires at
    /// most once.
    /// </summary>
    private int nextMilestone;
    /// <summary>
    /// The saved best kill score when Start ran, or 0 outside a raid. A value of 0 turns the record
    /// check off.
    /// </summary>
    private int previousBest;
    /// <summary>
    /// Set when the record banner fires, so it fires at most once for this component.
    /// </summary>
    private bool recordShown;
    private bool showing;
    private bool showingRecord;
    /// <summary>
    /// Seconds since the last Begin, counted in unscaled time.
    /// </summary>
    private float elapsed;

    private void Awake()
    {
        Build();
        // Starts hidden; Update leaves the banner alone until Begin sets showing.
        bannerGroup.alpha = 0f;

        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        // Pure 2D, so the fanfare's volume does not depend on where this object sits.
        audioSource.spatialBlend = 0f;
        audioSource.outputAudioMixerGroup = outputGroup;
    }

    private void Start()
    {
        // レイド中なら、始まった時点の最高記録を覚えておく
        previousBest = RunState.IsActive && RunState.Config != null
            ? SaveManager.Data.GetBestKillScore(RunState.Config.Id)
            : 0;
    }

    private void OnEnable()
    {
        GameEvents.OnScoreChanged += HandleScoreChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnScoreChanged -= HandleScoreChanged;
    }

    private void Build()
    {
        TMP_FontAsset font = theme != null ? theme.Font : null;
        Color accent = AccentColor();
        Sprite slant = theme != null ? theme.SlantSprite : null;
        Color panelColor = theme != null
            ? theme.InstrumentPanelColor
            : new Color(0.07f, 0.075f, 0.085f, 0.92f);

        // 背景が帯そのもの。帯の中身(アクセント・光・文字)は子に置く
        bannerBack = UiRuntimeKit.CreateImage("MilestoneBanner", transform, slant, panelColor, false);
        banner = bannerBack.rectTransform;

        // 右上から滑り込ませるため、右上の角に置く
        banner.anchorMin = Vector2.one;
        banner.anchorMax = Vector2.one;
        banner.pivot = Vector2.one;
        banner.anchoredPosition = bannerPosition;
        banner.sizeDelta = bannerSize;

        bannerGroup = banner.gameObject.AddComponent<CanvasGroup>();
        // The banner never takes clicks, even while it is invisible.
        bannerGroup.blocksRaycasts = false;

        // 光・アクセントは背景の内側だけに効かせる(はみ出さない)
        banner.gameObject.AddComponent<RectMask2D>();

        // アクセント(帯の上の縁)
        accentLine = UiRuntimeKit.CreateImage("AccentLine", banner, null, accent, false);
        RectTransform line = accentLine.rectTransform;
        // Anchored across the top edge with offsets (16, -3) and (0, 0), this gives a strip 3
        // units high that starts 16 units in from the left.
        line.anchorMin = new Vector2(0f, 1f);
        line.anchorMax = Vector2.one;
        line.offsetMin = new Vector2(16f, -3f);
        line.offsetMax = Vector2.zero;

        // NEW RECORD の光。細い帯にして、左から右へ流す
        Image shineImage = UiRuntimeKit.CreateImage("Shine", banner, slant,
            new Color(1f, 1f, 1f, 0.45f), false);
        shine = shineImage.rectTransform;
        // Anchored to the left edge and stretched to full height, 36 units wide. Its x position in
        // Update is therefore measured from the banner's left side.
        shine.anchorMin = new Vector2(0f, 0f);
        shine.anchorMax = new Vector2(0f, 1f);
        shine.pivot = new Vector2(0.5f, 0.5f);
        shine.sizeDelta = new Vector2(36f, 0f);

        // 文字
        var labelObject = new GameObject("Label",
            typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(banner, false);
        label = labelObject.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            label.font = font;
        }
        label.fontSize = fontSize;
        label.fontStyle = FontStyles.Bold | FontStyles.Italic;
        label.characterSpacing = 4f;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;

        RectTransform labelRect = label.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
    }

    private Color AccentColor()
    {
        return theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f);
    }

    private void HandleScoreChanged(int newScore)
    {
        // 最高記録。始まった時点の最高を超えた最初の 1 回
        if (!recordShown && previousBest > 0 && newScore > previousBest)
        {
            recordShown = true;
            ShowRecord();
            GameEvents.RaiseScoreRecordBroken();
        }

        // 一度にいくつも越えた時は、一番大きい大台だけ出す
        int value = newScore * GameBalanceConfig.CurrentScoreDisplayMultiplier();
        int reached = -1;
        while (milestones != null && nextMilestone < milestones.Length && value >= milestones[nextMilestone])
        {
            reached = milestones[nextMilestone];
            nextMilestone++;
        }

        // A milestone is skipped while a record banner is on screen, but it was already consumed
        // above, so it never shows later. If a record and a milestone come in the same change, the
        // record wins because it was checked first.
        if (reached > 0 && (!showing || !showingRecord))
        {
            ShowMilestone(reached);
        }
    }

    private void ShowMilestone(int value)
    {
        showingRecord = false;
        banner.sizeDelta = bannerSize;
        bannerBack.color = theme != null ? theme.InstrumentPanelColor : new Color(0.07f, 0.075f, 0.085f, 0.92f);
        accentLine.enabled = true;
        shine.gameObject.SetActive(false);

        label.color = theme != null ? theme.TextColor : Color.white;
        // N0 adds the current culture's group separators and no decimals.
        label.text = "SCORE " + value.ToString("N0");

        Begin(milestoneVolume, 1f);
    }

    private void ShowRecord()
    {
        showingRecord = true;
        banner.sizeDelta = recordBannerSize;
        bannerBack.color = AccentColor();
        accentLine.enabled = false;
        shine.gameObject.SetActive(true);

        // アクセント色の帯にしたので、文字はその上でも読める色にする
        label.color = new Color(0.23f, 0.14f, 0.02f, 1f);
        label.text = "NEW RECORD";

        Begin(recordVolume, recordPitch);
    }

    private void Begin(float volume, float pitch)
    {
        // Resetting elapsed means a banner that starts while another is showing slides in again
        // from the right.
        showing = true;
        elapsed = 0f;

        if (fanfareClip != null)
        {
            // The pitch is set on the source because PlayOneShot takes only a volume. Each Begin
            // sets it again.
            audioSource.pitch = pitch;
            audioSource.PlayOneShot(fanfareClip, volume);
        }
    }

    private void Update()
    {
        if (!showing) return;

        // Time.timeScale が 0 の間も、帯は出し切る
        elapsed += Time.unscaledDeltaTime;

        // With the defaults (hold 1.4, fade 0.4), the banner is hidden at 1.8 seconds.
        if (elapsed >= holdSeconds + fadeSeconds)
        {
            showing = false;
            bannerGroup.alpha = 0f;
            return;
        }

        // 右から滑り込む
        float slideT = Mathf.Clamp01(elapsed / slideSeconds);
        // A cubic ease-out. At slideT 0.5, eased is 0.875, so the banner sits 60 × 0.125 = 7.5
        // units right of its rest position. The slide runs inside the hold time, not before it.
        float eased = 1f - (1f - slideT) * (1f - slideT) * (1f - slideT);
        banner.anchoredPosition = bannerPosition
            + new Vector2(slideDistance * (1f - eased), 0f);

        // 出しておく間は不透明、あとは消える
        bannerGroup.alpha = elapsed <= holdSeconds
            ? 1f
            : 1f - (elapsed - holdSeconds) / fadeSeconds;

        // NEW RECORD の光が、帯を左から右へ通る
        if (showingRecord)
        {
            float width = banner.sizeDelta.x;
            // t repeats from 0 to 1 every shineSeconds, and x runs from 40 units left of the
            // banner to 40 units past its width, so the 36-wide shine starts and ends fully
            // clipped. For example, with a width of 320 and t at 0.5, x is 160.
            float t = (elapsed % shineSeconds) / shineSeconds;
            shine.anchoredPosition = new Vector2(Mathf.Lerp(-40f, width + 40f, t), 0f);
        }
    }
}
