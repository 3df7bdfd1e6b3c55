/*
 * Owns Time.timeScale. ApplyTimeScale combines the player's fast and pause toggles with timed
 * slow-motion and hit-stop effects requested through GameEvents, and every change to those inputs
 * goes through it. Update counts the effects down in unscaled time and reapplies the scale when
 * one expires; a keyboard key also toggles speed. Game end locks the toggles and returns time to
 * normal, and OnDisable clears any active effect.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// ゲーム速度の制御。倍速(×1/×2)と、一時停止の2つの機能をもつ。
///
/// ・speedButton を押すと ×1 ／ ×2(fastSpeed)を切り替える。
///   speedLabel に現在の倍率を表示する。
/// ・pauseButton を押すと 一時停止 を切り替える(speedButton と独立)。
///   一時停止中は Time.timeScale = 0 にして時間を進めず、
///   pauseOverlay(PausedOverlay)を表示して「一時停止中」と示す。
///
/// Time.fixedDeltaTime はここでは変更しない。
/// </summary>
public class GameSpeedController : MonoBehaviour
{
    [Header("倍速ボタン")]
    [SerializeField]
    private Button speedButton;
    [Tooltip("ボタンの地の画像。倍速中は選択中の色にする")]
    [SerializeField]
    private Image speedBackground;
    [Tooltip("「×1」「×2」を出す文字")]
    [SerializeField]
    private TMP_Text speedLabel;

    [Header("一時停止ボタン")]
    [SerializeField]
    private Button pauseButton;
    [Tooltip("ボタンの地の画像。止めている間は選択中の色にする")]
    [SerializeField]
    private Image pauseBackground;
    [Tooltip("ボタンのアイコン。止めている間は「再開(▶)」の絵にする")]
    [SerializeField]
    private Image pauseIcon;

    [SerializeField]
    [Tooltip("止めている間に出す、画面を暗くする幕と「一時停止中」の文字")]
    private GameObject pauseOverlay;

    [Header("速さ(仮置き)")]
    [SerializeField]
    [Min(1f)]
    [Tooltip("倍速ボタンを押した時の速さ")]
    private float fastSpeed = 2f;

    [Tooltip("【SK-1】倍速を切り替えるキー(仮置き:Space)。マウスを戦場から動かさずに切り替えられるように")]
    [SerializeField]
    private Key speedKey = Key.Space;

    [Header("見た目")]
    [SerializeField]
    [Tooltip("色とアイコンを取る UiTheme")]
    private UiTheme theme;

    /// <summary>倍速に切り替わったら true。倍速ボタンの強調表示用。</summary>
    private bool isFast;

    /// <summary>一時停止中なら true。pauseOverlay の表示切替に使う。</summary>
    private bool isPaused;

    /// <summary>ゲームが終了したら true。以後、倍速・一時停止ボタンを押せなくする。</summary>
    private bool isGameEnded;

    /// <summary>スローモーションの適用中倍率。1なら通常。</summary>
    private float slowScale = 1f;

    /// <summary>スローモーションの残り時間（実時間の秒）。0になると終了する。時間が止まっている間は減らさない。</summary>
    private float slowRemaining;

    /// <summary>ヒットストップの現在値。1なら通常。</summary>
    private float hitStopScale = 1f;

    /// <summary>ヒットストップの残り時間（実時間の秒）。0になると解除。</summary>
    private float hitStopRemaining;

    /// <summary>倍速ボタンのRectTransform。ボタンが無ければ null。</summary>
    public RectTransform SpeedButtonRect =>
        speedButton != null ? speedButton.transform as RectTransform : null;

    private void OnEnable()
    {
        if (speedButton != null)
        {
            speedButton.onClick.AddListener(ToggleSpeed);
        }

        if (pauseButton != null)
        {
            pauseButton.onClick.AddListener(TogglePause);
        }

        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnSlowMotionRequested += HandleSlowMotionRequested;
        GameEvents.OnHitStopRequested += HandleHitStopRequested;
        Loc.OnLanguageChanged += RefreshView;

        // Draws the label, overlay and button states once on enable, before any toggle happens.
        RefreshView();
    }

    private void OnDisable()
    {
        if (speedButton != null)
        {
            speedButton.onClick.RemoveListener(ToggleSpeed);
        }

        if (pauseButton != null)
        {
            pauseButton.onClick.RemoveListener(TogglePause);
        }

        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnSlowMotionRequested -= HandleSlowMotionRequested;
        GameEvents.OnHitStopRequested -= HandleHitStopRequested;
        Loc.OnLanguageChanged -= RefreshView;

        ResetTimeScaleEffects();
    }

    /// <summary>時間効果(倍速・一時停止)の状態と Time.timeScale を初期状態に戻す。
    /// リトライ後に前回の効果が残らないようにする。</summary>
    private void ResetTimeScaleEffects()
    {
        // Time.timeScale is written only when some effect is active; otherwise it is left as it
        // is.
        if (isFast || isPaused || slowRemaining > 0f || hitStopRemaining > 0f)
        {
            isFast = false;
            isPaused = false;
            slowScale = 1f;
            slowRemaining = 0f;
            hitStopScale = 1f;
            hitStopRemaining = 0f;
            Time.timeScale = 1f;
        }
    }

    /// <summary>
    ///  倍速ボタン用。押すたびに ×1 ／ ×2(fastSpeed)を切り替える。
    ///  OnClick(Button)から呼ぶと、押した時にこれが実行される。
    /// </summary>
    public void ToggleSpeed()
    {
        if (isGameEnded)
        {
            return;
        }

        // ApplyTimeScale also refreshes the view, so the label and highlight follow the new state.
        isFast = !isFast;
        ApplyTimeScale();
        ClearSelection();
    }

    /// <summary>
    ///  一時停止ボタン用。押すたびに 一時停止中 ／ 通常 を切り替える。
    /// </summary>
    public void TogglePause()
    {
        if (isGameEnded)
        {
            return;
        }

        isPaused = !isPaused;
        ApplyTimeScale();
        ClearSelection();
    }

    /// <summary>
    ///  押したボタンが選択状態のまま残らないように、選択を外す。
    /// </summary>
    private static void ClearSelection()
    {
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>ゲーム終了時。状態を止め、ボタンを押せなくし、時間も元に戻す。</summary>
    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;

        // 停止中に終了しても、結果画面が動くように時間を進める。
        isFast = false;
        isPaused = false;
        slowScale = 1f;
        slowRemaining = 0f;
        hitStopScale = 1f;
        hitStopRemaining = 0f;
        ApplyTimeScale();
    }

    /// <summary>ユニットのスキル発動によるスローモーション要求を受け取る。
    /// scale はゲームスピード（Time.timeScale）への乗数。</summary>
    private void HandleSlowMotionRequested(float scale, float seconds)
    {
        // Only scales strictly between 0 and 1 slow things down; when the player has turned
        // ImpactTimeEffects off, the request is dropped.
        if (isGameEnded || seconds <= 0f || scale <= 0f || scale >= 1f) return;
        if (!SaveManager.Data.ImpactTimeEffects) return;

        // 重なった時は、遅い方の倍率と長い方の残り時間を取る。
        bool wasActive = slowRemaining > 0f;
        // Example: an active 0.5 with 0.3 s left, followed by a request of 0.3 for 0.1 s, becomes
        // 0.3 for 0.3 s.
        slowScale = wasActive ? Mathf.Min(slowScale, scale) : scale;
        slowRemaining = wasActive ? Mathf.Max(slowRemaining, seconds) : seconds;

        // When time is stopped by something other than pause, the effect is recorded but timeScale
        // is left at zero.
        if (Time.timeScale > 0f || isPaused)
        {
            ApplyTimeScale();
        }
    }

    /// <summary>ユニットのヒットストップ要求を受け取る。
    /// scale はゲームスピード（Time.timeScale）への乗数。</summary>
    private void HandleHitStopRequested(float scale, float seconds)
    {
        if (isGameEnded ||
            seconds <= 0f ||
            scale <= 0f ||
            scale >= 1f ||
            !SaveManager.Data.ImpactTimeEffects)
            return;

        // 重なった時は、強い方の倍率と長い方の残り時間を取る。
        bool wasActive = hitStopRemaining > 0f;
        // Max works without wasActive because hitStopRemaining is 0 when inactive.
        hitStopScale = Mathf.Min(scale, wasActive ? hitStopScale : 1f);
        hitStopRemaining = Mathf.Max(hitStopRemaining, seconds);

        // 一時停止以外で時間が止まっている時は反映しない。
        if (Time.timeScale > 0f || isPaused)
            ApplyTimeScale();
    }

    private void Update()
    {
        HandleSpeedKey();

        // && binds tighter than ||, so this returns when no effect is active, or whenever time is
        // stopped; countdowns therefore freeze while paused.
        if (slowRemaining <= 0f && hitStopRemaining <= 0f ||
            Time.timeScale <= 0f) return;

        bool releasedSlow = false;
        if (slowRemaining > 0f)
        {
            // Unscaled time keeps the slow-motion from slowing its own countdown.
            slowRemaining -= Time.unscaledDeltaTime;
            if (slowRemaining <= 0f)
            {
                // slowScale is left as it is; the next request overwrites it because wasActive
                // will be false.
                slowRemaining = 0f;
                releasedSlow = true;
            }
        }

        if (hitStopRemaining > 0f)
        {
            hitStopRemaining -= Time.unscaledDeltaTime;
            if (hitStopRemaining <= 0f)
            {
                hitStopRemaining = 0f;
                hitStopScale = 1f;
                // The same flag covers both expiries, since either one needs the scale recomputed.
                releasedSlow = true;
            }
        }

        if (releasedSlow)
        {
            // 解除した分を Time.timeScale に反映する。
            ApplyTimeScale();
        }
    }

    //  倍速の切り替えキー。仮置き：Space。
    //   変更しやすいよう SerializeField。
    private void HandleSpeedKey()
    {
        if (speedKey == Key.None) return;

        var keyboard = Keyboard.current;
        if (keyboard == null) return;

        // wasPressedThisFrame fires once per press, so holding the key does not keep toggling.
        if (!keyboard[speedKey].wasPressedThisFrame) return;

        //  一時停止以外で時間が止まっている時(結果画面など)は受けない。
        if (Time.timeScale <= 0f && !isPaused) return;

        ToggleSpeed();
    }

    /// <summary>
    ///  isFast(倍速か)・isPaused(一時停止か)・
    ///  スロー/ヒットストップを、Time.timeScale に反映する。
    ///  一時停止が最優先（timeScale = 0）、次に「通常×倍速」に
    ///  スロー/ヒットストップの現在倍率を乗じる。
    /// </summary>
    private void ApplyTimeScale()
    {
        // Example: fast 2, slow 0.5 and hit-stop 0.1 take the smaller effect, 0.1, giving 0.2;
        // pause overrides everything with 0.
        float baseScale = isFast ? fastSpeed : 1f;
        float effectScale = Mathf.Min(slowRemaining > 0f ? slowScale : 1f,
                                      hitStopRemaining > 0f ? hitStopScale : 1f);
        Time.timeScale = isPaused ? 0f : baseScale * effectScale;

        RefreshView();
    }

    /// <summary>
    ///  isFast・isPaused の状態を、ボタン上のUIに表示する。
    /// </summary>
    private void RefreshView()
    {

        // 速度ラベル：現在の倍率を表示する
        if (speedLabel != null)
        {
            // The current multiplier is passed as a number and formatted by the localized string.
            speedLabel.text = Loc.Get("hud.speed", isFast ? fastSpeed : 1f);
        }

        // 一時停止中オーバーレイ
        if (pauseOverlay != null)
        {
            pauseOverlay.SetActive(isPaused);
        }

        if (speedButton != null)
        {
            speedButton.interactable = !isGameEnded;
        }

        if (pauseButton != null)
        {
            pauseButton.interactable = !isGameEnded;
        }

        // Without a theme, only the text, overlay and interactability are updated.
        if (theme == null)
        {
            return;
        }

        if (speedBackground != null)
        {
            speedBackground.color = isFast ? theme.ActionColor : theme.InstrumentButtonColor;
        }

        if (pauseBackground != null)
        {
            pauseBackground.color = isPaused ? theme.ActionColor : theme.InstrumentButtonColor;
        }

        //  アイコンは中身がない時は触らない。
        if (pauseIcon != null)
        {
            Sprite icon = isPaused ? theme.PlayIcon : theme.PauseIcon;
            // A missing sprite in the theme leaves the current icon unchanged.
            if (icon != null)
            {
                pauseIcon.sprite = icon;
            }
        }
    }
}
