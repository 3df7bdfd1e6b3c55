/*
 * Turns gameplay events into screen effects: a tinted vignette around the screen edge, a queued
 * title banner with scrolling ticker strips, letterbox bars during a boss camera glide, a red hit
 * flash, a blizzard countdown chip, and requests to other systems for shake, slow motion, sound
 * and BGM changes. Create adds the component, stores the theme and settings, and then calls Build,
 * which creates one screen-space overlay canvas per layer under this object. The handlers
 * subscribed in OnEnable mark effect kinds active in activeKinds and push BannerRequests onto a
 * queue. A single PlayQueue coroutine plays the queued banners one at a time. Each Update reads
 * activeKinds to choose the edge colour and the BGM override, and runs the chip, flash and breach
 * timers. Once the game ends, isGameEnded stops most handlers from starting new effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WaveEventPresenter : MonoBehaviour
{
    /// <summary>
    /// Overlay canvases are drawn in sortingOrder order, so from back to front the layers are edge
    /// (-1, behind canvases left at 0), chip, pointer, letterbox, then banner on top.
    /// </summary>
    private const int EdgeSortingOrder = -1;
    private const int BannerSortingOrder = 140;
    private const int LetterboxSortingOrder = 135;
    private const int PointerSortingOrder = 130;
    private const int ChipSortingOrder = 125;
    /// <summary>
    /// The chip hangs this many canvas units below the top edge of the screen.
    /// </summary>
    private const float ChipTopOffset = 128f;
    private const float ChipHeight = 46f;
    private const float ChipFontSize = 26f;
    private const float ChipPaddingX = 28f;
    private const float BannerCenterY = 170f;
    private const float TickerHeight = 34f;
    private const float TickerFontSize = 22f;
    private const float TitleFontSize = 78f;
    private const float SubtitleFontSize = 30f;
    private const float FlashSeconds = 0.45f;
    /// <summary>
    /// The ticker text is this many copies of one unit, so the strip stays filled while it is
    /// shifted by up to one unit width.
    /// </summary>
    private const int TickerRepeat = 40;
    private const int EdgeTextureSize = 128;

    /// <summary>
    /// Phase shown on the blizzard chip: Warning counts down to the strong phase, Strong counts
    /// down its duration, and None hides the chip.
    /// </summary>
    private enum BlizzardStage
    {
        None,
        Warning,
        Strong
    }

    private WaveEventFxSettings settings;
    private UiTheme theme;
    private TMP_FontAsset font;

    private Image edgeImage;
    private float edgeStrength;
    private WaveEventFxStyle edgeStyle;
    private Color edgeColor;

    private CanvasGroup bannerGroup;
    private RectTransform bannerBody;
    private Image flashImage;
    private Image bodyBack;
    private Image lineTop;
    private Image lineBottom;
    private Image tickerTopBack;
    private Image tickerBottomBack;
    private TextMeshProUGUI tickerTop;
    private TextMeshProUGUI tickerBottom;
    private TextMeshProUGUI titleText;
    private TextMeshProUGUI subtitleText;
    private float tickerPeriod;

    private RectTransform letterboxTop;
    private RectTransform letterboxBottom;
    private Coroutine letterboxPlaying;

    private BountyPointer bountyPointer;
    private Image hitFlashImage;
    private float hitFlashRemaining;

    /// <summary>
    /// Indexed by the WaveEventFxKind value cast to int, with one slot per enum value. The lowest
    /// index that is active wins in FindTopActiveStyle (after LineBreached) and in UpdateBgm.
    /// </summary>
    private readonly bool[] activeKinds = new bool[Enum.GetValues(typeof(WaveEventFxKind)).Length];
    private WaveEventFxStyle bgmStyle;
    private readonly Queue<BannerRequest> queue = new Queue<BannerRequest>();
    /// <summary>
    /// Non-null while PlayQueue is running. Enqueue uses it to keep only one queue player at a
    /// time.
    /// </summary>
    private Coroutine playing;
    /// <summary>
    /// Armed by an accepted Horde run event. It is consumed on the next switch to the Combat phase,
    /// which is when the Horde banner actually plays.
    /// </summary>
    private bool hordePending;
    private bool isGameEnded;

    /// <summary>
    /// Seconds of unscaled time left before the LineBreached kind is ended. Unlike the other kinds,
    /// this one ends on a timer and not on an event.
    /// </summary>
    private float breachEdgeRemaining;
    /// <summary>
    /// The last weather range multiplier received. During the Strong phase, a value of about 1
    /// makes the chip show the cancelled (radar) text.
    /// </summary>
    private float weatherMultiplier = 1f;

    private BlizzardStage blizzardStage = BlizzardStage.None;
    private float blizzardRemaining;
    private int blizzardPenalty;
    /// <summary>
    /// -1 never equals CeilToInt of a non-negative remaining time, so resetting to -1 forces the
    /// next UpdateBlizzardChip to rewrite the text.
    /// </summary>
    private int shownChipSeconds = -1;
    private bool shownChipCancelled;
    private RectTransform chipRect;
    private TextMeshProUGUI chipText;

    /// <summary>
    /// パレットと演出設定を受け取って presenter を作る。
    /// </summary>
    public static WaveEventPresenter Create(UiTheme theme, WaveEventFxSettings settings)
    {
        // Build reads both theme and settings, so it runs only after they are assigned and after
        // the null settings have been replaced.
        var go = new GameObject("WaveEventPresenter");
        var presenter = go.AddComponent<WaveEventPresenter>();
        presenter.theme = theme;
        presenter.settings = settings;
        // 設定が渡されなかった場合でも演出が出るよう、初期値の設定を用意して警告を出す。
        if (presenter.settings == null)
        {
            Debug.LogWarning("[演出] WaveManager の Event Fx Settings が空なので、初期値で演出します。");
            presenter.settings = ScriptableObject.CreateInstance<WaveEventFxSettings>();
        }
        presenter.Build();
        return presenter;
    }

    /// <summary>
    /// Each handler added here is removed in OnDisable, so a disabled presenter stops reacting to
    /// events. Keep the two lists paired.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnBossSpawned += HandleBossSpawned;
        GameEvents.OnBossDefeated += HandleBossDefeated;
        GameEvents.OnRetreatBattleStarted += HandleRetreatBattleStarted;
        GameEvents.OnRunEventResolved += HandleRunEventResolved;
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnWaveCleared += HandleWaveCleared;
        GameEvents.OnRunBountySpawned += HandleBountySpawned;
        GameEvents.OnRunBountyDefeated += HandleBountyDefeated;
        GameEvents.OnRunBountyLootLost += HandleBountyLootLost;
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnBlizzardWarned += HandleBlizzardWarned;
        GameEvents.OnBlizzardStarted += HandleBlizzardStarted;
        GameEvents.OnBlizzardEnded += HandleBlizzardEnded;
        GameEvents.OnWeatherRangeChanged += HandleWeatherRangeChanged;
        GameEvents.OnReinforcementWarned += HandleReinforcementWarned;
        GameEvents.OnLineBreached += HandleLineBreached;
    }

    private void OnDisable()
    {
        GameEvents.OnBossSpawned -= HandleBossSpawned;
        GameEvents.OnBossDefeated -= HandleBossDefeated;
        GameEvents.OnRetreatBattleStarted -= HandleRetreatBattleStarted;
        GameEvents.OnRunEventResolved -= HandleRunEventResolved;
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnWaveCleared -= HandleWaveCleared;
        GameEvents.OnRunBountySpawned -= HandleBountySpawned;
        GameEvents.OnRunBountyDefeated -= HandleBountyDefeated;
        GameEvents.OnRunBountyLootLost -= HandleBountyLootLost;
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnBlizzardWarned -= HandleBlizzardWarned;
        GameEvents.OnBlizzardStarted -= HandleBlizzardStarted;
        GameEvents.OnBlizzardEnded -= HandleBlizzardEnded;
        GameEvents.OnWeatherRangeChanged -= HandleWeatherRangeChanged;
        GameEvents.OnReinforcementWarned -= HandleReinforcementWarned;
        GameEvents.OnLineBreached -= HandleLineBreached;
    }

    #region イベントの受け取り

    private void HandleBossSpawned(Unit boss)
    {
        // The boss name becomes the subtitle. A null boss passes null, so the style's own subtitle
        // key is used instead.
        Begin(WaveEventFxKind.Boss, boss != null ? Loc.GetUnitName(boss.Data) : null);

        // The camera glide and letterbox run only while the game is running, for a live boss, and
        // only when a positive glide time is configured.
        if (isGameEnded || boss == null || settings.BossGlideSeconds <= 0f) return;

        GameEvents.RaiseCameraGlideRequested(boss.transform, settings.BossGlideDistance, settings.BossGlideSeconds);
        // A second boss restarts the letterbox timing rather than leaving two coroutines writing
        // to the same bars.
        if (letterboxPlaying != null) StopCoroutine(letterboxPlaying);
        letterboxPlaying = StartCoroutine(PlayLetterbox(settings.BossGlideSeconds));
    }

    private void HandleBossDefeated(BossData boss)
    {
        // The Boss kind is ended even after the game is over, but shake and slow motion are
        // requested only while it is running.
        End(WaveEventFxKind.Boss);
        if (isGameEnded) return;

        GameEvents.RaiseCameraShakeRequested(settings.BossDefeatShakeStrength, settings.BossDefeatShakeSeconds);
        GameEvents.RaiseSlowMotionRequested(settings.BossDefeatSlowScale, settings.BossDefeatSlowSeconds);
        Debug.Log("[演出] ボス撃破のスローを始めます。");
    }

    private void HandleRetreatBattleStarted(float multiplier)
    {
        // The multiplier is not used here; the banner comes from the RetreatBattle style.
        Begin(WaveEventFxKind.RetreatBattle);
    }

    private void HandleRunEventResolved(RunEventData data, bool accepted)
    {
        if (!accepted || data == null) return;
        // Only accepted Horde events arm hordePending. The banner is deferred until combat starts.
        if (data.Type == RunEventType.Horde) hordePending = true;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        if (phase != WavePhase.Combat || !hordePending) return;

        hordePending = false;
        Begin(WaveEventFxKind.Horde);
    }

    private void HandleWaveCleared(int waveNumber, int reward)
    {
        // The flag is read before End clears it, so the Horde-cleared banner appears only if a
        // horde was actually in progress. Boss and Bounty end here without a result banner.
        bool showResult = activeKinds[(int)WaveEventFxKind.Horde];
        End(WaveEventFxKind.Horde);
        End(WaveEventFxKind.Bounty);
        End(WaveEventFxKind.Boss);
        StopBountyPointer();
        if (showResult) ShowResult(settings.HordeCleared);
    }

    private void HandleBountySpawned(Unit unit)
    {
        Begin(WaveEventFxKind.Bounty);
        if (!isGameEnded && unit != null && bountyPointer != null) bountyPointer.Track(unit);
    }

    private void HandleBountyDefeated(RunEventData data)
    {
        // Same pattern as wave clear: the result banner plays only if the Bounty kind was active
        // when the bounty was defeated.
        bool showResult = activeKinds[(int)WaveEventFxKind.Bounty];
        End(WaveEventFxKind.Bounty);
        StopBountyPointer();
        if (showResult) ShowResult(settings.BountyDefeated);
    }

    private void HandleBountyLootLost(int amount)
    {
        if (isGameEnded) return;

        // Restarts the flash from full strength, even if one is already fading. The lost amount is
        // not used.
        hitFlashRemaining = settings.BountyHitFlashSeconds;
        GameEvents.RaiseCameraShakeRequested(settings.BountyHitShakeStrength, settings.BountyHitShakeSeconds);
    }

    private void StopBountyPointer()
    {
        if (bountyPointer != null) bountyPointer.Stop();
    }

    private void HandleBlizzardWarned(float secondsUntilStrong, int rangePenaltyPercent)
    {
        if (isGameEnded) return;

        // The flag is set directly instead of through Begin, because this banner needs a formatted
        // subtitle and its own slow-motion choice.
        activeKinds[(int)WaveEventFxKind.Blizzard] = true;

        Debug.Log("[演出] Blizzard の演出を始めます。");
        // The countdown is rounded for the text; for example, 9.6 seconds until the strong phase
        // shows as 10.
        string subtitle = Loc.Get("fx.blizzard.sub", Mathf.RoundToInt(secondsUntilStrong), rangePenaltyPercent);
        Enqueue(new BannerRequest
        {
            Kind = WaveEventFxKind.Blizzard,
            Style = settings.Get(WaveEventFxKind.Blizzard),
            Subtitle = subtitle,
            NoSlow = !settings.BlizzardBannerSlow
        });
        SetBlizzard(BlizzardStage.Warning, secondsUntilStrong, rangePenaltyPercent);
    }

    private void HandleBlizzardStarted(float durationSeconds, int rangePenaltyPercent)
    {
        if (isGameEnded) return;

        activeKinds[(int)WaveEventFxKind.Blizzard] = true;
        // No banner is shown at the strong phase. Only the chip switches to count down the
        // blizzard's duration.
        SetBlizzard(BlizzardStage.Strong, durationSeconds, rangePenaltyPercent);
    }

    private void HandleBlizzardEnded()
    {
        End(WaveEventFxKind.Blizzard);
        SetBlizzard(BlizzardStage.None, 0f, 0);
    }

    private void HandleWeatherRangeChanged(float multiplier)
    {
        weatherMultiplier = multiplier;
    }

    private void HandleReinforcementWarned(string subtitleKey)
    {
        if (isGameEnded) return;

        Debug.Log("[演出] Reinforcement の帯を出します。");
        Enqueue(new BannerRequest
        {
            Kind = WaveEventFxKind.Reinforcement,
            Style = settings.Get(WaveEventFxKind.Reinforcement),
            Subtitle = string.IsNullOrEmpty(subtitleKey) ? null : Loc.Get(subtitleKey)
        });
    }

    private void HandleLineBreached(DefenseLine line)
    {
        if (isGameEnded || line == null) return;

        // どのラインが抜かれたかを出す。MapContext が無ければ並びは分からない。
        DefenseGrid grid = MapContext.Current != null ? MapContext.Current.Grid : null;
        int lineNumber = 0;
        if (grid != null)
        {
            for (int i = 0; i < grid.Lines.Count; i++)
            {
                if (grid.Lines[i] == line)
                {
                    lineNumber = i + 1;
                    break;
                }
            }
        }
        // When every line is breached, the subtitle announces that the HQ is next; otherwise the
        // style's subtitle key is used.
        bool noDefenseLeft = grid != null && grid.IsAllLinesBreached;

        string title = lineNumber > 0 ? Loc.Get("fx.breach.title", lineNumber) : Loc.Get("fx.breach.title.plain");
        // ライン番号つきの流れる文字は、キーではなく文字列で直接渡す。
        string ticker = lineNumber > 0 ? $"LINE {lineNumber:00} BREACHED" : null;

        activeKinds[(int)WaveEventFxKind.LineBreached] = true;
        // Restarting the timer on every breach extends the red edge from the latest breach.
        breachEdgeRemaining = settings.BreachEdgeSeconds;

        Debug.Log($"[演出] LineBreached の帯を出します(第{lineNumber}ライン、HQ へ:{noDefenseLeft})。");
        Enqueue(new BannerRequest
        {
            Kind = WaveEventFxKind.LineBreached,
            Style = settings.Get(WaveEventFxKind.LineBreached),
            Title = title,
            Ticker = ticker,
            Subtitle = noDefenseLeft ? Loc.Get("fx.breach.sub.hq") : null,
            NoSlow = settings.BreachSlowSeconds <= 0f,
            SlowSeconds = settings.BreachSlowSeconds
        });
    }

    private void UpdateBreachEdge()
    {
        if (breachEdgeRemaining <= 0f) return;

        // Unscaled time is used, so the slow motion this banner requests does not stretch how long
        // the edge stays.
        breachEdgeRemaining -= Time.unscaledDeltaTime;
        if (breachEdgeRemaining <= 0f)
        {
            breachEdgeRemaining = 0f;
            End(WaveEventFxKind.LineBreached);
        }
    }

    private void SetBlizzard(BlizzardStage stage, float seconds, int penalty)
    {
        blizzardStage = stage;
        blizzardRemaining = seconds;
        blizzardPenalty = penalty;
        // Forces the chip text to be rebuilt for the new stage, even when the rounded seconds
        // happen to match.
        shownChipSeconds = -1;
        if (chipRect != null) chipRect.gameObject.SetActive(stage != BlizzardStage.None);
    }

    private void UpdateBlizzardChip()
    {
        if (blizzardStage == BlizzardStage.None || chipText == null) return;

        // Uses scaled time, so the countdown slows under slow motion and freezes at timeScale 0,
        // unlike the banner timers. It stops at 0 and waits there for the ended event.
        blizzardRemaining = Mathf.Max(0f, blizzardRemaining - Time.deltaTime);
        // Rounds up, so 2.1 seconds left shows as 3 until the remaining time reaches exactly 2.
        int seconds = Mathf.CeilToInt(blizzardRemaining);

        // The 0.999 threshold treats a multiplier of about 1 as no range penalty, which allows for
        // float error.
        bool cancelled = blizzardStage == BlizzardStage.Strong && weatherMultiplier >= 0.999f;
        // The text and layout are rebuilt only when the shown second or the cancel state changes,
        // not on every frame.
        if (seconds == shownChipSeconds && cancelled == shownChipCancelled) return;

        shownChipSeconds = seconds;
        shownChipCancelled = cancelled;

        if (blizzardStage == BlizzardStage.Warning)
        {
            chipText.text = Loc.Get("fx.blizzard.chip.warning", seconds, blizzardPenalty);
        }
        else
        {
            chipText.text = cancelled
                ? Loc.Get("fx.blizzard.chip.radar", seconds)
                : Loc.Get("fx.blizzard.chip.strong", blizzardPenalty, seconds);
        }

        // The width fits the text plus padding on both sides; a preferred width of 300 gives 356.
        chipRect.sizeDelta = new Vector2(
            chipText.GetPreferredValues(chipText.text).x + ChipPaddingX * 2f,
            ChipHeight
        );
        Color accent = settings.Get(WaveEventFxKind.Blizzard).Color;
        // Cancelled text keeps more of the accent colour (20% white); active text is paler (60%
        // white).
        chipText.color = Color.Lerp(accent, Color.white, cancelled ? 0.2f : 0.6f);
    }

    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;
        hordePending = false;
        breachEdgeRemaining = 0f;
        SetBlizzard(BlizzardStage.None, 0f, 0);

        // Clearing every kind lets Update fade the edge out over EdgeFadeSeconds. The BGM override
        // is cleared on the next UpdateBgm.
        for (int i = 0; i < activeKinds.Length; i++) activeKinds[i] = false;
        queue.Clear();
        if (playing != null)
        {
            StopCoroutine(playing);
            playing = null;
        }
        // The stopped coroutine never reaches its own cleanup, so the banner and its flash are
        // hidden here.
        bannerGroup.alpha = 0f;
        flashImage.enabled = false;

        if (letterboxPlaying != null)
        {
            StopCoroutine(letterboxPlaying);
            letterboxPlaying = null;
        }
        SetLetterbox(0f);

        StopBountyPointer();
        hitFlashRemaining = 0f;
        hitFlashImage.enabled = false;
    }

    #endregion

    #region 再生

    /// <summary>
    /// 区間に入った。画面端を出し、帯を再生待ちに積む。
    /// </summary>
    private void Begin(WaveEventFxKind kind, string subtitle = null)
    {
        // Kinds that use the style's own text come through here. Blizzard and LineBreached set
        // their flag and build their own request, and Reinforcement queues a banner without
        // marking any kind active.
        if (isGameEnded) return;

        activeKinds[(int)kind] = true;
        Debug.Log($"[演出] {kind} の演出を始めます。");
        Enqueue(new BannerRequest { Kind = kind, Style = settings.Get(kind), Subtitle = subtitle });
    }

    /// <summary>
    /// 区間が終わった結果。再生待ちの帯の後から再生する。
    /// </summary>
    private void ShowResult(WaveEventFxStyle style)
    {
        if (isGameEnded || style == null) return;

        Debug.Log($"[演出] {style.TitleKey} の帯を出します。");
        // The request carries only the style, so the title, subtitle and ticker all come from its
        // keys.
        Enqueue(new BannerRequest { Style = style });
    }

    private struct BannerRequest
    {
        /// <summary>
        /// Copied by value into the queue. Kind is set by the handlers; PlayBanner reads only Style
        /// and the text, slow-motion and timing fields.
        /// </summary>
        public WaveEventFxKind Kind;
        public WaveEventFxStyle Style;
        public string Subtitle;
        /// <summary>
        /// True means this banner never requests slow motion.
        /// </summary>
        public bool NoSlow;
        /// <summary>非空なら style の題字キーより優先して表示する。</summary>
        public string Title;
        /// <summary>非空なら style の流れる文字より優先して表示する。</summary>
        public string Ticker;
        /// <summary>スローの秒数。0 以下なら帯のアニメーションと同じ。</summary>
        public float SlowSeconds;
    }

    private void Enqueue(BannerRequest request)
    {
        queue.Enqueue(request);
        // Requests added while a banner is playing are picked up by the running loop, which checks
        // the queue again after each banner.
        if (playing == null) playing = StartCoroutine(PlayQueue());
    }

    private void End(WaveEventFxKind kind)
    {
        // Logs only on a real transition. Nothing is hidden here: the edge and BGM follow
        // activeKinds in Update.
        if (!activeKinds[(int)kind]) return;

        activeKinds[(int)kind] = false;
        Debug.Log($"[演出] {kind} の演出を終えます。");
    }

    private IEnumerator PlayQueue()
    {
        // Banners play strictly in FIFO order, and each one waits for the previous banner to
        // finish.
        while (queue.Count > 0)
        {
            BannerRequest request = queue.Dequeue();
            yield return PlayBanner(request);
        }

        // Cleared on normal completion. HandleGameEnded clears it when it stops the coroutine
        // early.
        playing = null;
    }

    private IEnumerator PlayBanner(BannerRequest request)
    {
        WaveEventFxStyle style = request.Style;
        // The style must not be null here. Begin passes settings.Get, and ShowResult filters out
        // null.
        ApplyBannerStyle(style, request.Title, request.Subtitle, request.Ticker);

        if (style.PlaySound) GameEvents.RaiseSoundRequested(style.Sound);
        GameEvents.RaiseCameraShakeRequested(style.ShakeStrength, style.ShakeSeconds);

        float open = settings.BannerOpenSeconds;
        float hold = style.BannerSeconds;
        // Open, hold, then close; for example, open 0.25 and hold 1.5 give 2.0 seconds.
        float total = open + hold + open;
        if (settings.BannerSlowScale < 1f && !request.NoSlow)
        {
            // Slow motion covers the whole banner unless SlowSeconds is positive. In that case it
            // uses the smaller value, so 0.8 with a total of 2.0 gives 0.8.
            float slowSeconds = request.SlowSeconds > 0f ? Mathf.Min(request.SlowSeconds, total) : total;
            GameEvents.RaiseSlowMotionRequested(settings.BannerSlowScale, slowSeconds);
        }

        // Unscaled time keeps the banner at its real-time length under the slow motion it just
        // requested.
        for (float elapsed = 0f; elapsed < total; elapsed += Time.unscaledDeltaTime)
        {
            ApplyBannerFrame(elapsed, open, hold, style);
            yield return null;
        }

        // The loop can end with weight slightly above 0, so the banner is hidden outright.
        bannerGroup.alpha = 0f;
        flashImage.enabled = false;
    }

    #endregion

    #region 見た目

    private void ApplyBannerStyle(WaveEventFxStyle style, string title, string subtitle, string ticker)
    {
        Color accent = style.Color;
        // Dark fallback panel colour, used when no theme is given. BuildBlizzardChip uses the same
        // one.
        Color panel = theme != null ? theme.PanelColor : new Color(0.075f, 0.082f, 0.095f, 1f);

        bodyBack.color = UiRuntimeKit.WithAlpha(panel, 0.86f);
        lineTop.color = accent;
        lineBottom.color = accent;
        tickerTopBack.color = UiRuntimeKit.WithAlpha(accent, 0.92f);
        tickerBottomBack.color = UiRuntimeKit.WithAlpha(accent, 0.92f);
        tickerTop.color = UiRuntimeKit.WithAlpha(panel, 1f);
        tickerBottom.color = UiRuntimeKit.WithAlpha(panel, 1f);
        flashImage.color = UiRuntimeKit.WithAlpha(accent, 0f);

        titleText.color = Color.Lerp(accent, Color.white, 0.75f);
        // An explicit title wins, then the style's localized title key, and otherwise the text is
        // empty.
        titleText.text = !string.IsNullOrEmpty(title)
            ? title
            : (string.IsNullOrEmpty(style.TitleKey) ? string.Empty : Loc.Get(style.TitleKey));
        subtitleText.color = accent;
        subtitleText.text = !string.IsNullOrEmpty(subtitle)
            ? subtitle
            : (string.IsNullOrEmpty(style.SubtitleKey) ? string.Empty : Loc.Get(style.SubtitleKey));

        // The separator prefix keeps the unit non-empty, even with no ticker text.
        string unit = "  ▲  " + (!string.IsNullOrEmpty(ticker) ? ticker : style.TickerText);
        tickerTop.text = Repeat(unit);
        tickerBottom.text = tickerTop.text;
        // One unit's width is the wrap length used when scrolling. It is at least 1, so the wrap
        // length stays positive.
        tickerPeriod = Mathf.Max(1f, tickerTop.GetPreferredValues(unit).x);
    }

    private void ApplyBannerFrame(float elapsed, float open, float hold, WaveEventFxStyle style)
    {
        // reveal rises 0 to 1 over the first open period, hide rises over the last one, and weight
        // is their product. With open 0.25 and hold 1.5, weight is 0.75 at 0.125 seconds, 1
        // through the hold, and 0.25 at 1.875 seconds.
        float reveal = EaseOut(Mathf.Clamp01(elapsed / open));
        float hide = EaseOut(Mathf.Clamp01((elapsed - open - hold) / open));
        float weight = reveal * (1f - hide);

        // The band opens vertically from a thin line; the floor keeps the scale above zero.
        bannerBody.localScale = new Vector3(1f, Mathf.Max(0.001f, weight), 1f);
        bannerGroup.alpha = weight;
        // The title letters start spread out (40) and tighten to 6 as the banner opens.
        titleText.characterSpacing = Mathf.Lerp(40f, 6f, reveal);

        // Because the text repeats every tickerPeriod, wrapping the offset is seamless. The top
        // strip moves left and the bottom strip moves right. With speed 100, period 250 and 3
        // seconds elapsed, the offset is 50: top at -50 and bottom at -200.
        float offset = Mathf.Repeat(elapsed * settings.TickerSpeed, tickerPeriod);
        tickerTop.rectTransform.anchoredPosition = new Vector2(-offset, 0f);
        tickerBottom.rectTransform.anchoredPosition = new Vector2(offset - tickerPeriod, 0f);

        // The flash starts at FlashAlpha, fades linearly to 0 over FlashSeconds of unscaled time,
        // and is then disabled.
        float flash = settings.FlashAlpha * (1f - Mathf.Clamp01(elapsed / FlashSeconds));
        flashImage.enabled = flash > 0.001f;
        flashImage.color = UiRuntimeKit.WithAlpha(style.Color, flash);
    }

    private static float EaseOut(float t)
    {
        // Quadratic ease-out: fast at first, then settling; 0.5 maps to 0.75.
        return 1f - (1f - t) * (1f - t);
    }

    private static string Repeat(string unit)
    {
        // Capacity is reserved for all copies up front.
        var builder = new StringBuilder(unit.Length * TickerRepeat);
        for (int i = 0; i < TickerRepeat; i++) builder.Append(unit);
        return builder.ToString();
    }

    #endregion

    #region レターボックス

    /// <summary>
    /// Uses the same open, hold and close envelope as the banner, with LetterboxSlideSeconds as the
    /// slide time, in unscaled time.
    /// </summary>
    private IEnumerator PlayLetterbox(float hold)
    {
        float slide = settings.LetterboxSlideSeconds;
        float total = slide + hold + slide;

        for (float elapsed = 0f; elapsed < total; elapsed += Time.unscaledDeltaTime)
        {
            float reveal = EaseOut(Mathf.Clamp01(elapsed / slide));
            float hide = EaseOut(Mathf.Clamp01((elapsed - slide - hold) / slide));
            SetLetterbox(reveal * (1f - hide));
            yield return null;
        }

        SetLetterbox(0f);
        letterboxPlaying = null;
    }

    private void SetLetterbox(float amount)
    {
        float height = settings.LetterboxHeight * amount;
        // Bars under half a unit tall are deactivated, so idle bars are not drawn at all.
        bool visible = height > 0.5f;
        letterboxTop.gameObject.SetActive(visible);
        letterboxBottom.gameObject.SetActive(visible);
        // An x of 0 keeps each bar at the full width of its anchors; only the height changes.
        letterboxTop.sizeDelta = new Vector2(0f, height);
        letterboxBottom.sizeDelta = new Vector2(0f, height);
    }

    #endregion

    private void Update()
    {
        UpdateHitFlash();
        UpdateBgm();
        UpdateBlizzardChip();
        // The timers run first, so a breach timer that expires this frame clears LineBreached
        // before the edge style is chosen.
        UpdateBreachEdge();

        WaveEventFxStyle wanted = FindTopActiveStyle();
        // The last style is kept when nothing is active, so the fade-out keeps its colour.
        if (wanted != null) edgeStyle = wanted;

        float deltaTime = Time.unscaledDeltaTime;
        float target = wanted != null ? 1f : 0f;
        // Strength moves 1/EdgeFadeSeconds per second; with 0.5, a full fade takes half a second.
        edgeStrength = Mathf.MoveTowards(edgeStrength, target, deltaTime / settings.EdgeFadeSeconds);

        if (edgeStrength <= 0f || edgeStyle == null)
        {
            edgeImage.enabled = false;
            return;
        }

        // 切り替わるときも色は滑らかに追う。
        edgeColor = Color.Lerp(edgeColor, edgeStyle.Color, 1f - Mathf.Exp(-6f * deltaTime));

        float pulse = 1f;
        if (edgeStyle.EdgePulsePerSecond > 0f)
        {
            // A cosine pulse with EdgePulsePerSecond cycles per second. It swings between
            // EdgePulseFloor and full, and starts at full.
            float sine = 0.5f + 0.5f * Mathf.Cos(Time.unscaledTime * edgeStyle.EdgePulsePerSecond * Mathf.PI * 2f);
            pulse = Mathf.Lerp(settings.EdgePulseFloor, 1f, sine);
        }

        edgeImage.enabled = true;
        // Final alpha is the style's edge alpha times the fade strength times the pulse.
        edgeImage.color = UiRuntimeKit.WithAlpha(edgeColor, edgeStyle.EdgeAlpha * edgeStrength * pulse);
    }

    private void UpdateBgm()
    {
        WaveEventFxStyle wanted = null;
        for (int i = 0; i < activeKinds.Length; i++)
        {
            // After game end the loop exits at once, so wanted stays null and any override is
            // cleared a single time.
            if (isGameEnded) break;

            var kind = (WaveEventFxKind)i;
            var style = settings.Get(kind);
            // The first active kind, in enum order, that changes the BGM wins.
            if (activeKinds[i] && style.ChangeBgm) { wanted = style; break; }
        }

        // Styles are compared by reference. Events are raised only when the chosen style changes,
        // not on every frame.
        if (wanted == bgmStyle) return;
        bgmStyle = wanted;

        if (wanted != null)
        {
            Debug.Log($"[演出] BGM を {wanted.TitleKey} 用にします(ピッチ {wanted.BgmPitch}、曲 {(wanted.BgmClip != null ? wanted.BgmClip.name : "いつもの曲")})。");
            GameEvents.RaiseBgmOverrideRequested(wanted.BgmClip, wanted.BgmPitch, wanted.BgmVolumeScale);
        }
        else
        {
            Debug.Log("[演出] BGM をいつもの曲に戻します。");
            GameEvents.RaiseBgmOverrideCleared();
        }
    }

    private void UpdateHitFlash()
    {
        if (hitFlashRemaining <= 0f)
        {
            hitFlashImage.enabled = false;
            return;
        }

        hitFlashRemaining = Mathf.Max(0f, hitFlashRemaining - Time.unscaledDeltaTime);
        // Goes from 1 to 0 as the flash runs out. Alpha falls with its square, so at half the time
        // left the flash is at a quarter of its strength.
        float normalized = hitFlashRemaining / settings.BountyHitFlashSeconds;
        Color color = theme != null ? theme.DangerColor : new Color(1f, 0.25f, 0.2f, 1f);

        hitFlashImage.enabled = true;
        hitFlashImage.color = UiRuntimeKit.WithAlpha(color, settings.BountyHitFlashAlpha * normalized * normalized);
    }

    private WaveEventFxStyle FindTopActiveStyle()
    {
        // 突破は他の区間より優先して見せる。
        if (activeKinds[(int)WaveEventFxKind.LineBreached])
            return settings.Get(WaveEventFxKind.LineBreached);

        for (int i = 0; i < activeKinds.Length; i++)
        {
            // If LineBreached is not active, the lowest active enum index sets the edge.
            if (activeKinds[i]) return settings.Get((WaveEventFxKind)i);
        }
        return null;
    }

    #region 組み立て

    private void Build()
    {
        // If the theme has no font, the first TMP_Text in the scene is used, inactive ones
        // included. If none is found, CreateText keeps the TextMeshPro default.
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            var anyText = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (anyText != null) font = anyText.font;
        }

        BuildEdge();
        // BuildPointer can leave bountyPointer null; every use of it checks for null.
        BuildPointer();
        BuildLetterbox();
        BuildBanner();
        BuildBlizzardChip();
    }

    private void BuildBlizzardChip()
    {
        Transform canvas = CreateCanvas("BlizzardChipCanvas", ChipSortingOrder);
        Color panel = theme != null ? theme.PanelColor : new Color(0.075f, 0.082f, 0.095f, 1f);
        Color accent = settings.Get(WaveEventFxKind.Blizzard).Color;

        // Anchored to the top centre and hanging down from its top edge. The 600 width holds only
        // until UpdateBlizzardChip sizes the chip to its text.
        Image back = UiRuntimeKit.CreateImage("BlizzardChip", canvas, null, UiRuntimeKit.WithAlpha(panel, 0.86f));
        back.raycastTarget = false;
        chipRect = back.rectTransform;
        chipRect.anchorMin = new Vector2(0.5f, 1f);
        chipRect.anchorMax = new Vector2(0.5f, 1f);
        chipRect.pivot = new Vector2(0.5f, 1f);
        chipRect.anchoredPosition = new Vector2(0f, -ChipTopOffset);
        chipRect.sizeDelta = new Vector2(600f, ChipHeight);

        // A 6-unit accent strip stretched along the chip's full height at its left edge.
        Image accentBar = UiRuntimeKit.CreateImage("Accent", chipRect, null, accent);
        accentBar.raycastTarget = false;
        RectTransform barRect = accentBar.rectTransform;
        barRect.anchorMin = new Vector2(0f, 0f);
        barRect.anchorMax = new Vector2(0f, 1f);
        barRect.pivot = new Vector2(0f, 0.5f);
        barRect.anchoredPosition = Vector2.zero;
        barRect.sizeDelta = new Vector2(6f, 0f);

        chipText = CreateText("Text", chipRect, ChipFontSize, TextAlignmentOptions.Center);
        chipText.fontStyle = FontStyles.Bold;
        chipText.textWrappingMode = TextWrappingModes.NoWrap;
        UiRuntimeKit.Stretch(chipText.rectTransform, 0f);

        // Hidden until SetBlizzard enters a stage other than None.
        chipRect.gameObject.SetActive(false);
    }

    private void BuildLetterbox()
    {
        Transform canvas = CreateCanvas("LetterboxCanvas", LetterboxSortingOrder);

        letterboxTop = CreateLetterboxBar("LetterboxTop", canvas, true);
        letterboxBottom = CreateLetterboxBar("LetterboxBottom", canvas, false);
        SetLetterbox(0f);
    }

    private static RectTransform CreateLetterboxBar(string name, Transform canvas, bool isTop)
    {
        Image image = UiRuntimeKit.CreateImage(name, canvas, null, Color.black);
        RectTransform rect = image.rectTransform;
        // Spans the full width, pinned to the top or bottom edge. SetLetterbox sets its height.
        rect.anchorMin = new Vector2(0f, isTop ? 1f : 0f);
        rect.anchorMax = new Vector2(1f, isTop ? 1f : 0f);
        rect.pivot = new Vector2(0.5f, isTop ? 1f : 0f);
        rect.anchoredPosition = Vector2.zero;
        return rect;
    }

    private void BuildEdge()
    {
        Transform canvas = CreateCanvas("EdgeCanvas", EdgeSortingOrder);
        Sprite sprite = CreateEdgeSprite();

        // The edge and the hit flash share one sprite and canvas. The flash is created later, so
        // it draws above the edge.
        edgeImage = UiRuntimeKit.CreateImage("Edge", canvas, sprite, Color.clear);
        UiRuntimeKit.Stretch(edgeImage.rectTransform, 0f);
        edgeImage.enabled = false;

        hitFlashImage = UiRuntimeKit.CreateImage("HitFlash", canvas, sprite, Color.clear);
        UiRuntimeKit.Stretch(hitFlashImage.rectTransform, 0f);
        hitFlashImage.enabled = false;
    }

    private void BuildPointer()
    {
        // When the setting is off, no pointer is created and the bounty handlers skip tracking.
        if (!settings.ShowBountyPointer) return;

        var canvas = (RectTransform)CreateCanvas("PointerCanvas", PointerSortingOrder);
        bountyPointer = BountyPointer.Create(
            canvas,
            settings.Get(WaveEventFxKind.Bounty).Color,
            font,
            settings.BountyPointerSize,
            settings.BountyPointerMargin);
    }

    private static Sprite CreateEdgeSprite()
    {
        // 中央は透明で、外周へ向けて濃くする。
        var texture = new Texture2D(EdgeTextureSize, EdgeTextureSize, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "WaveEventEdge"
        };

        float half = EdgeTextureSize * 0.5f;
        var pixels = new Color32[EdgeTextureSize * EdgeTextureSize];
        for (int y = 0; y < EdgeTextureSize; y++)
        {
            for (int x = 0; x < EdgeTextureSize; x++)
            {
                // dx and dy map pixel centres into about -1 to 1 around the texture centre.
                float dx = (x + 0.5f - half) / half;
                float dy = (y + 0.5f - half) / half;
                // A power-4 distance gives rounded-rectangle contours that hug the screen edges
                // more closely than a circle would.
                float balance = Mathf.Pow(Mathf.Pow(Mathf.Abs(dx), 4f) + Mathf.Pow(Mathf.Abs(dy), 4f), 0.25f);
                // Alpha is 0 inside 0.62 and ramps smoothly to 1 at 1.02. The centre is clear,
                // mid-edge pixels reach about 0.99, and corners, at about 1.19, are fully opaque.
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.62f, 1.02f, balance));
                pixels[y * EdgeTextureSize + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // Uploads the texture without mipmaps and drops the CPU copy, since the pixels are never
        // read again.
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0f, 0f, EdgeTextureSize, EdgeTextureSize), new Vector2(0.5f, 0.5f));
    }

    private void BuildBanner()
    {
        Transform canvas = CreateCanvas("BannerCanvas", BannerSortingOrder);

        // A full-screen flash tinted by ApplyBannerFrame. It is created before the banner body, so
        // it draws behind it.
        flashImage = UiRuntimeKit.CreateImage("Flash", canvas, null, Color.clear);
        UiRuntimeKit.Stretch(flashImage.rectTransform, 0f);
        flashImage.enabled = false;

        var bodyObject = new GameObject("Banner", typeof(RectTransform), typeof(CanvasGroup));
        bodyObject.transform.SetParent(canvas, false);
        bannerBody = bodyObject.GetComponent<RectTransform>();
        bannerBody.anchorMin = new Vector2(0f, 0.5f);
        bannerBody.anchorMax = new Vector2(1f, 0.5f);
        bannerBody.pivot = new Vector2(0.5f, 0.5f);
        bannerBody.anchoredPosition = new Vector2(0f, BannerCenterY);
        // Total height is the configured banner height plus one ticker strip above and one below.
        bannerBody.sizeDelta = new Vector2(0f, settings.BannerHeight + TickerHeight * 2f);

        bannerGroup = bodyObject.GetComponent<CanvasGroup>();
        bannerGroup.alpha = 0f;
        // The banner never catches clicks, so it cannot block input underneath.
        bannerGroup.blocksRaycasts = false;
        bannerGroup.interactable = false;

        bodyBack = UiRuntimeKit.CreateImage("Body", bannerBody, null, Color.clear);
        // The body is inset by one ticker height at the top and bottom, leaving those strips to
        // the tickers.
        SetBand(bodyBack.rectTransform, TickerHeight, TickerHeight);

        lineTop = UiRuntimeKit.CreateImage("LineTop", bodyBack.transform, null, Color.clear);
        SetEdgeLine(lineTop.rectTransform, true);
        lineBottom = UiRuntimeKit.CreateImage("LineBottom", bodyBack.transform, null, Color.clear);
        SetEdgeLine(lineBottom.rectTransform, false);

        titleText = CreateText("Title", bodyBack.transform, TitleFontSize, TextAlignmentOptions.Center);
        titleText.fontStyle = FontStyles.Bold;
        // The title takes the upper 58% of the body and the subtitle the lower 42%.
        SetTextArea(titleText.rectTransform, 0.42f, 1f);

        subtitleText = CreateText("Subtitle", bodyBack.transform, SubtitleFontSize, TextAlignmentOptions.Center);
        SetTextArea(subtitleText.rectTransform, 0f, 0.42f);

        tickerTopBack = CreateTickerStrip("TickerTop", true, out tickerTop);
        tickerBottomBack = CreateTickerStrip("TickerBottom", false, out tickerBottom);
    }

    private Transform CreateCanvas(string name, int sortingOrder)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        // Parented to the presenter, so destroying it removes every layer with it.
        go.transform.SetParent(transform, false);

        Canvas canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;

        UiRuntimeKit.SetupScaler(go.GetComponent<CanvasScaler>());
        return go.transform;
    }

    private Image CreateTickerStrip(string name, bool isTop, out TextMeshProUGUI text)
    {
        // Parented to the banner body, so the strips scale and fade with the banner.
        Image back = UiRuntimeKit.CreateImage(name, bannerBody, null, Color.clear);
        RectTransform rect = back.rectTransform;
        rect.anchorMin = new Vector2(0f, isTop ? 1f : 0f);
        rect.anchorMax = new Vector2(1f, isTop ? 1f : 0f);
        rect.pivot = new Vector2(0.5f, isTop ? 1f : 0f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(0f, TickerHeight);

        // 流れる文字をバー内に収める。
        back.gameObject.AddComponent<RectMask2D>();

        text = CreateText("Text", rect, TickerFontSize, TextAlignmentOptions.MidlineLeft);
        text.fontStyle = FontStyles.Bold;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;

        RectTransform textRect = text.rectTransform;
        // Anchored at the left with a fixed 8000 width, so the long repeated text stays on one
        // line. ApplyBannerFrame shifts it horizontally.
        textRect.anchorMin = new Vector2(0f, 0f);
        textRect.anchorMax = new Vector2(0f, 1f);
        textRect.pivot = new Vector2(0f, 0.5f);
        textRect.sizeDelta = new Vector2(8000f, 0f);
        return back;
    }

    private TextMeshProUGUI CreateText(string name, Transform parent, float size, TextAlignmentOptions alignment)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);

        var text = go.GetComponent<TextMeshProUGUI>();
        // With no font found, the component keeps TextMeshPro's default.
        if (font != null) text.font = font;
        text.fontSize = size;
        text.alignment = alignment;
        text.raycastTarget = false;
        return text;
    }

    private static void SetBand(RectTransform rect, float top, float bottom)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // The top and bottom values are insets from the parent's edges.
        rect.offsetMin = new Vector2(0f, bottom);
        rect.offsetMax = new Vector2(0f, -top);
    }

    private static void SetEdgeLine(RectTransform rect, bool isTop)
    {
        rect.anchorMin = new Vector2(0f, isTop ? 1f : 0f);
        rect.anchorMax = new Vector2(1f, isTop ? 1f : 0f);
        rect.pivot = new Vector2(0.5f, isTop ? 1f : 0f);
        rect.anchoredPosition = Vector2.zero;
        // A 3-unit accent line along the body's top or bottom edge.
        rect.sizeDelta = new Vector2(0f, 3f);
    }

    private static void SetTextArea(RectTransform rect, float minY, float maxY)
    {
        // minY and maxY are fractions of the parent height, and the zero offsets make the area
        // fill exactly that slice.
        rect.anchorMin = new Vector2(0f, minY);
        rect.anchorMax = new Vector2(1f, maxY);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
    #endregion
}
