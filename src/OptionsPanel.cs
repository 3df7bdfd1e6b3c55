/*
 * Runs the options panel: it opens and closes one panel root, pausing the game through
 * Time.timeScale while it is open, and hosts the return-home, retry and save/load entry points.
 * Sliders and dropdowns write their values into SaveManager.Data, apply them at once (mixer
 * decibels, quality level, frame-rate limit, window mode, locale) and set hasUnsavedChange.
 * SaveIfNeeded then writes the file, immediately for dropdowns and on release, close or disable
 * for sliders. Start fills every control from the saved data without firing listeners, and the
 * language is applied later by a coroutine once Localization has initialized. The return-home and
 * retry buttons share one confirm dialog, and isRetryPending decides what its Yes button does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// UI references are checked for null where they are used, so an unassigned control is skipped and
/// does not stop the rest of the panel.
/// </summary>
public class OptionsPanel : MonoBehaviour
{
    [Header("表示")]
    [Tooltip("開閉するパネル(背景の暗幕とウィンドウをまとめた親)")]
    [SerializeField] private GameObject panelRoot;
    [Tooltip("オプションを開くボタン")]
    [SerializeField] private Button openButton;
    [Tooltip("オプションを閉じるボタン")]
    [SerializeField] private Button closeButton;

    [Header("ホームへ戻る(フェーズ11-0c)")]
    [Tooltip("「ホームへ戻る」ボタンを出すか。ゲーム画面ではオン、ホーム画面ではオフにする")]
    [SerializeField] private bool showReturnHomeButton = false;
    [Tooltip("「ホームへ戻る」ボタン")]
    [SerializeField] private Button returnHomeButton;
    [Tooltip("戻る先のシーンの名前(Build Settings に入っている名前)")]
    [SerializeField] private string homeSceneName = "HomeScene";
    [Tooltip("「ホームに戻りますか?」の確認の小窓")]
    [SerializeField] private GameObject confirmDialog;
    [SerializeField] private Button confirmYesButton;
    [SerializeField] private Button confirmNoButton;

    [Header("リトライ(EB-2)")]
    [Tooltip("同じレイドに最初から出撃し直すボタン。レイド中だけ出す。OptionsMenuStyler が作る")]
    [SerializeField] private Button retryButton;
    [Tooltip("リトライの確認の文のキー(確認の小窓は「ホームへ戻る」と同じ物を使い、文だけ入れ替える)")]
    [SerializeField] private string retryConfirmKey = "options.retry_confirm";

    [Header("セーブ・ロード(SL-3)")]
    [Tooltip("セーブ・ロードの窓を開くボタン。ホームにいる時だけ出す(戦闘中はレイドの途中なので出さない)。OptionsMenuStyler が作る")]
    [SerializeField] private Button saveLoadButton;

    [Header("音")]
    [Tooltip("BGMとSEの音量を操作する AudioMixer")]
    [SerializeField] private AudioMixer mixer;
    [Tooltip("AudioMixer で Expose(外から操作できるように)した、BGMの音量のパラメーター名")]
    [SerializeField] private string bgmParameterName = "BGMVolume";
    [Tooltip("AudioMixer で Expose した、SEの音量のパラメーター名")]
    [SerializeField] private string seParameterName = "SEVolume";
    [SerializeField] private Slider bgmSlider;
    [SerializeField] private Slider seSlider;
    [Tooltip("BGMスライダーから指を離した時に、保存とテスト音を行うための部品")]
    [SerializeField] private SliderReleaseNotifier bgmSliderRelease;
    [Tooltip("SEスライダーから指を離した時に、保存とテスト音を行うための部品")]
    [SerializeField] private SliderReleaseNotifier seSliderRelease;
    /// <summary>
    /// At the cutoff the formula in ApplyVolume already gives the floor: Log10(0.0001) × 20 = −4 ×
    /// 20 = −80 dB. Clamping below it therefore leaves no jump, and it also keeps Log10(0) from
    /// being called.
    /// </summary>
    private const float MinVolume = 0.0001f;
    private const float SilentDecibel = -80f;

    [Header("画質")]
    [SerializeField] private TMP_Dropdown qualityDropdown;
    [Tooltip("ドロップダウンの選択肢の順番に対応する、Unity の Quality Settings のレベルの名前")]
    [SerializeField] private string[] qualityLevelNames = { "Low", "Medium", "High" };
    [Tooltip("【フェーズ9-2】ドロップダウンの選択肢の順番に対応する、文字の表のキー")]
    [SerializeField] private string[] qualityOptionKeys = { "quality.low", "quality.medium", "quality.high" };

    [Header("フレームレート(FR-1)")]
    [Tooltip("1秒に描く絵の数の上限を選ぶドロップダウン。選択肢は Resources の FrameRateSettings から作る")]
    [SerializeField] private TMP_Dropdown frameRateDropdown;

    // 「全画面」と「ウィンドウ」を選ぶドロップダウンは画面には出さない(誤操作で窓をかえられる事故
    // を防ぐ)。このドロップダウンは値を持ち、保存・反映に使うだけ。「全画面ボタン」と「ウィンドウ」の
    // ボタンが値を入れる。選択肢は Resources の DisplayModeSettings から作る。
    [Header("画面表示(WD-2)")]
    [Tooltip("全画面か、ウィンドウの大きさを選ぶドロップダウン(画面には出さず、区切りボタンが値を入れる)。選択肢は Resources の DisplayModeSettings から作る")]
    [SerializeField] private TMP_Dropdown displayModeDropdown;

    [Header("言語")]
    [Tooltip("【フェーズ9-2】言語を選ぶドロップダウン。選択肢は Language Codes と同じ順にする(【LZ-1】日本語・English・简体中文・繁體中文・한국어)")]
    [SerializeField] private TMP_Dropdown languageDropdown;
    // 選択肢・自動判定に使うコードの並び。既存の添字の順は動かさない
    [Tooltip("【フェーズ9-2】ドロップダウンの選択肢の順番に対応する、言語のコード")]
    [SerializeField] private string[] languageCodes = { "ja", "en", "zh-Hans", "zh-Hant", "ko" };

    [Header("一時停止")]
    [Tooltip("開いている間、ゲームを止めるか。ゲーム画面ではオン、ホーム画面ではオフにする")]
    [SerializeField] private bool pauseGameWhileOpen = true;

    // 戦闘UIサイズを選ぶドロップダウンは画面には出さず、値を持つだけ。「小さく」「大きく」「自動」の
    // ボタンが値を入れる
    [Header("戦闘UIサイズ(DS-2)")]
    [Tooltip("戦闘の下のユニットカードとアビリティの台の大きさを選ぶドロップダウン(画面には出さず、区切りボタンが値を入れる)。選択肢は「小さく」「大きく」「自動」の順(文字は実行中に入れる)")]
    [SerializeField] private TMP_Dropdown battleUiSizeDropdown;
    [Tooltip("ドロップダウンの選択肢の文字の表のキー(小さく、大きく、自動の順)")]
    [SerializeField] private string[] battleUiSizeOptionKeys = { "options.battleuisize.small", "options.battleuisize.large", "options.battleuisize.auto" };
    // ドロップダウンの選択肢の順番に対応する、戦闘UIサイズの値
    private static readonly BattleUiSize[] BattleUiSizeOrder = { BattleUiSize.Small, BattleUiSize.Large, BattleUiSize.Auto };

    // まとめ倒し・ボス撃破の「時間が一瞬止まる→ゆっくり戻る」演出の切り替え(既定はオン)
    [Header("ヒットストップ・スロー(KF-4)")]
    [Tooltip("まとめ倒しやボス撃破で、時間が一瞬止まる・ゆっくりになる演出を出すか選ぶドロップダウン。選択肢は「オン」「オフ」の順(文字は実行中に入れる)")]
    [SerializeField] private TMP_Dropdown impactDropdown;
    [Tooltip("ドロップダウンの選択肢の文字の表のキー(オン、オフの順)")]
    [SerializeField] private string[] impactOptionKeys = { "options.impact.on", "options.impact.off" };

    /// <summary>
    /// Mirrors panelRoot's active state. Update and the display-mode refresh read it.
    /// </summary>
    private bool isOpen;
    /// <summary>
    /// Set once in Start from whether a HomeNavigator exists, including inactive ones. It gates
    /// save/load, retry visibility and the farewell path.
    /// </summary>
    private bool isHome;
    /// <summary>
    /// Created on the first save/load click and then reused. Update also reads it so that Esc does
    /// not fall through to this panel.
    /// </summary>
    private SaveSlotPanel saveSlotPanel;
    /// <summary>
    /// The time scale that was in force when Open paused the game, restored by ResumeGameIfPaused.
    /// </summary>
    private float previousTimeScale = 1f;
    /// <summary>
    /// Marks that this panel set Time.timeScale to 0, so the scale is restored only when this panel
    /// changed it.
    /// </summary>
    private bool isPausedByThis;
    /// <summary>
    /// Set by every control handler and cleared by SaveIfNeeded after a write, so each burst of
    /// changes is written once.
    /// </summary>
    private bool hasUnsavedChange;

    // リトライ。確認小窓の「はい」を押した時に、ホームへ戻るか、
    // 同じレイドに出撃し直すかを切り替えるための印。
    private bool isRetryPending;
    // リトライを始めた後(二重に押されないための印)
    private bool isLaunching;

    // 確認小窓の文は、開く度に「ホームに戻りますか?」へ戻す。リトライが文を入れ替える
    // ため、戻す係が必要
    private LocalizedLabel confirmMessageLabel;
    /// <summary>
    /// Captured in Start before anything can swap the label, so it holds the dialog's original text
    /// key. It stays null when no label is found, and SetConfirmMessage then ignores it.
    /// </summary>
    private string returnConfirmKey;

    // ホームから確認小窓の「はい」で抜ける時、送別の文の再表示が終わってから
    // シーンを移すための印
    private bool isLeavingWithFarewell;

    public bool IsOpen => isOpen;

    /// <summary>
    /// Each subscription here has a matching removal in OnDisable. Keeping the pairs symmetric
    /// stops a re-enabled panel from running a handler twice per event.
    /// </summary>
    private void OnEnable()
    {
        if (openButton != null) openButton.onClick.AddListener(Open);
        if (closeButton != null) closeButton.onClick.AddListener(Close);
        if (returnHomeButton != null) returnHomeButton.onClick.AddListener(OnReturnHomeClicked);
        if (retryButton != null) retryButton.onClick.AddListener(OnRetryClicked);
        if (saveLoadButton != null) saveLoadButton.onClick.AddListener(OnSaveLoadClicked);
        if (confirmYesButton != null) confirmYesButton.onClick.AddListener(OnConfirmYes);
        if (confirmNoButton != null) confirmNoButton.onClick.AddListener(HideConfirmDialog);
        if (bgmSlider != null) bgmSlider.onValueChanged.AddListener(OnBgmChanged);
        if (seSlider != null) seSlider.onValueChanged.AddListener(OnSeChanged);
        if (qualityDropdown != null) qualityDropdown.onValueChanged.AddListener(OnQualityChanged);
        if (frameRateDropdown != null) frameRateDropdown.onValueChanged.AddListener(OnFrameRateChanged);
        if (displayModeDropdown != null) displayModeDropdown.onValueChanged.AddListener(OnDisplayModeChanged);
        if (impactDropdown != null) impactDropdown.onValueChanged.AddListener(OnImpactChanged);
        if (battleUiSizeDropdown != null) battleUiSizeDropdown.onValueChanged.AddListener(OnBattleUiSizeChanged);
        if (languageDropdown != null) languageDropdown.onValueChanged.AddListener(OnLanguageDropdownChanged);
        if (bgmSliderRelease != null) bgmSliderRelease.OnReleased += OnBgmReleased;
        if (seSliderRelease != null) seSliderRelease.OnReleased += OnSeReleased;
        // Rebuilds the dropdown captions whenever the language changes, including the switch made
        // by ApplySavedLanguageRoutine.
        Loc.OnLanguageChanged += HandleLanguageChanged;
        // 画面表示の値は窓の実状から入れる。開いている間に窓を動かした時もこの表示を合わせる
        GameEvents.OnDisplayModeChanged += RefreshDisplayModeValue;
    }

    /// <summary>
    /// Disabling also covers the panel being destroyed with its scene, so the time scale and
    /// settings are restored and saved here even if Close never ran.
    /// </summary>
    private void OnDisable()
    {
        if (openButton != null) openButton.onClick.RemoveListener(Open);
        if (closeButton != null) closeButton.onClick.RemoveListener(Close);
        if (returnHomeButton != null) returnHomeButton.onClick.RemoveListener(OnReturnHomeClicked);
        if (retryButton != null) retryButton.onClick.RemoveListener(OnRetryClicked);
        if (saveLoadButton != null) saveLoadButton.onClick.RemoveListener(OnSaveLoadClicked);
        if (confirmYesButton != null) confirmYesButton.onClick.RemoveListener(OnConfirmYes);
        if (confirmNoButton != null) confirmNoButton.onClick.RemoveListener(HideConfirmDialog);
        if (bgmSlider != null) bgmSlider.onValueChanged.RemoveListener(OnBgmChanged);
        if (seSlider != null) seSlider.onValueChanged.RemoveListener(OnSeChanged);
        if (qualityDropdown != null) qualityDropdown.onValueChanged.RemoveListener(OnQualityChanged);
        if (frameRateDropdown != null) frameRateDropdown.onValueChanged.RemoveListener(OnFrameRateChanged);
        if (displayModeDropdown != null) displayModeDropdown.onValueChanged.RemoveListener(OnDisplayModeChanged);
        if (impactDropdown != null) impactDropdown.onValueChanged.RemoveListener(OnImpactChanged);
        if (battleUiSizeDropdown != null) battleUiSizeDropdown.onValueChanged.RemoveListener(OnBattleUiSizeChanged);
        if (languageDropdown != null) languageDropdown.onValueChanged.RemoveListener(OnLanguageDropdownChanged);
        if (bgmSliderRelease != null) bgmSliderRelease.OnReleased -= OnBgmReleased;
        if (seSliderRelease != null) seSliderRelease.OnReleased -= OnSeReleased;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
        GameEvents.OnDisplayModeChanged -= RefreshDisplayModeValue;

        // 開いたままシーンが消えた時に備え、止めていた時間と未保存の変更を戻す
        ResumeGameIfPaused();
        // Flushes slider changes that were never followed by a release, such as a scene change in
        // the middle of a drag.
        SaveIfNeeded();
    }

    /// <summary>
    /// The order matters: the dialog's original key is read before HideConfirmDialog runs, and
    /// ApplySavedSettings sets values without notifying, so startup marks nothing as unsaved.
    /// </summary>
    private void Start()
    {
        if (panelRoot != null) panelRoot.SetActive(false);

        if (returnHomeButton != null) returnHomeButton.gameObject.SetActive(showReturnHomeButton);
        // 枠の管理はホームにいる時だけ。戦闘中はレイドの途中なので出さない
        isHome = FindAnyObjectByType<HomeNavigator>(FindObjectsInactive.Include) != null;
        if (saveLoadButton != null) saveLoadButton.gameObject.SetActive(isHome);
        // リトライは、レイド中だけ(ホームへ戻る項目と見え方をそろえる)。
        // レイドが始まっていない時は出さない
        if (retryButton != null) retryButton.gameObject.SetActive(showReturnHomeButton && !isHome && RunState.IsActive && RunState.Config != null);
        // Looks up a fixed child path. If the dialog is laid out differently, no label is found
        // and the confirm text is never swapped.
        var messageText = confirmDialog != null ? confirmDialog.transform.Find("Box/MessageText") : null;
        confirmMessageLabel = messageText != null ? messageText.GetComponentInChildren<LocalizedLabel>(true) : null;
        returnConfirmKey = confirmMessageLabel != null ? confirmMessageLabel.Key : null;
        // Starts with the confirm dialog hidden whatever state the scene was saved in.
        HideConfirmDialog();
        ApplySavedSettings();
        // Language must wait for Localization to initialize, so it runs as a coroutine instead of
        // inside ApplySavedSettings.
        StartCoroutine(ApplySavedLanguageRoutine());
    }

    /// <summary>
    /// Update keeps running while Time.timeScale is 0, so Esc can also close the panel it paused.
    /// </summary>
    private void Update()
    {
        // Esc でも開閉できるようにする
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            // 他の窓を開いている時と、同じフレームにその窓を閉じた時は何もしない
            if (saveSlotPanel != null && (saveSlotPanel.IsOpen || saveSlotPanel.LastClosedFrame == Time.frameCount)) return;
            // Checking LastClosedFrame stops the Esc press that just closed another panel from
            // also opening this one in the same frame.
            if (TrialNoticePanel.IsAnyOpen || TrialNoticePanel.LastClosedFrame == Time.frameCount) return;
            if (KeyGuidePanel.IsAnyOpen || KeyGuidePanel.LastClosedFrame == Time.frameCount) return;
            // One Esc press toggles the panel: it closes when open and opens when closed.
            if (isOpen) Close();
            else Open();
        }
    }

    /// <summary>オプションを開く</summary>
    public void Open()
    {
        // The guard makes a second Open harmless, so an Esc press and a button click in the same
        // frame cannot pause twice and overwrite previousTimeScale with 0.
        if (panelRoot == null || isOpen) return;

        // 開く度に、実際の窓の状態へ合わせる
        RefreshDisplayModeValue();
        // RefreshDisplayModeValue runs just before this while isOpen is still false, so it only
        // sets the value and does not invoke listeners.
        panelRoot.SetActive(true);
        isOpen = true;

        if (pauseGameWhileOpen)
        {
            // Keeps the earlier scale, for example 0.5 during a slow-motion effect, so closing
            // returns to 0.5 and not to 1. If something else had already paused at 0, closing
            // restores 0.
            previousTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            isPausedByThis = true;
        }
    }

    /// <summary>オプションを閉じる</summary>
    public void Close()
    {
        // Closing an already closed panel does nothing and saves nothing.
        if (panelRoot == null || !isOpen) return;

        // Saves before the time scale is restored, so pending slider changes are written while the
        // game is still paused.
        SaveIfNeeded();
        HideConfirmDialog();
        panelRoot.SetActive(false);
        isOpen = false;
        // Restores only a pause this panel made. See isPausedByThis.
        ResumeGameIfPaused();
    }

    /// <summary>
    /// Returns early outside the home scene even if the button is somehow shown.
    /// </summary>
    private void OnSaveLoadClicked()
    {
        // 戦闘中は出していないが、念のため押せないようにしておく
        if (!isHome) return;
        // The slot panel is built once, using the story's UI theme and the font of this panel's
        // first text child (inactive ones included), so it matches this panel's look.
        if (saveSlotPanel == null)
        {
            var story = StoryCatalog.Get();
            var theme = story != null ? story.UiTheme : null;
            var referenceLabel = GetComponentInChildren<TMP_Text>(true);
            saveSlotPanel = SaveSlotPanel.Create(null, theme, referenceLabel != null ? referenceLabel.font : null);
        }
        // 開く前に、触ったばかりの設定(音量など)も保存しておく
        SaveIfNeeded();
        // ReloadAfterLoad is passed as the callback that runs after a slot has been loaded.
        saveSlotPanel.Open(true, ReloadAfterLoad);
    }

    /// <summary>
    /// 枠を読み込んだ後、今のシーンを開き直す(読み込んだ値で続きを再開する)。
    /// </summary>
    private void ReloadAfterLoad()
    {
        // Time.timeScale is global and survives a scene load, so the pause is lifted before
        // reloading. Otherwise the reloaded scene would start frozen.
        ResumeGameIfPaused();
        var scene = SceneManager.GetActiveScene();
        Debug.Log($"[オプション] 枠を読み込んだので、「{scene.name}」を開き直します。", this);
        // Reloads the active scene by name so every object starts again from the data that was
        // just loaded.
        SceneManager.LoadScene(scene.name);
    }

    /// <summary>
    /// Clears isRetryPending first, because the flag may still be set from a retry prompt that was
    /// dismissed with No.
    /// </summary>
    private void OnReturnHomeClicked()
    {
        // 確認小窓はリトライと共通のため、「ホームへ戻る」の文を必ず戻す
        isRetryPending = false;
        // Restores the return-home text that a retry prompt may have replaced.
        SetConfirmMessage(returnConfirmKey);
        // このスクリプト用の確認小窓がある時は、小窓で聞き直す。なければ、そのままホームへ戻る
        if (confirmDialog != null) confirmDialog.SetActive(true);
        else OnConfirmYes();
    }

    /// <summary>
    /// 「リトライ」を押したら、確認を出してからやり直す(確認小窓は「ホームへ戻る」と同じ物を使い、
    /// 文だけリトライの物へ入れ替える。確認小窓が付いていない時は、そのまま出撃し直す)
    /// </summary>
    private void OnRetryClicked()
    {
        // OnConfirmYes reads this flag to send the shared Yes button to Retry.
        isRetryPending = true;
        SetConfirmMessage(retryConfirmKey);
        if (confirmDialog != null) confirmDialog.SetActive(true);
        else Retry();
    }

    /// <summary>
    /// A null or empty key leaves the current text as it is, which happens for example when Start
    /// found no label.
    /// </summary>
    private void SetConfirmMessage(string key)
    {
        if (confirmMessageLabel != null && !string.IsNullOrEmpty(key)) confirmMessageLabel.SetKey(key);
    }

    /// <summary>
    /// 同じレイドに最初から出撃し直す
    /// </summary>
    private void Retry()
    {
        // isLaunching blocks a second launch from repeated Yes presses, and the RunState checks
        // repeat the visibility rule from Start.
        if (isLaunching || !RunState.IsActive || RunState.Config == null) return;

        // Settings are saved and the pause lifted before launching, since the launch may leave
        // this scene.
        SaveIfNeeded();
        ResumeGameIfPaused();
        Debug.Log($"[オプション] レイド「{RunState.Config.Id}」をリトライします(このレイドで集めた物は持ち帰りません)。", this);
        // On success isLaunching stays true for the rest of this panel's life, so later retry
        // presses are ignored.
        isLaunching = StageLauncher.LaunchRun(RunState.Config, RunState.Difficulty, RunState.StartWave);
        // On failure the panel is still open, so the game is paused again directly.
        // previousTimeScale still holds the value from Open, so a later Close restores the right
        // scale.
        if (!isLaunching)
        {
            // 出撃できなかった時は、開いたままの窓に合わせて時間をもう一度止め、確認小窓を閉じる
            Time.timeScale = 0f;
            isPausedByThis = true;
            HideConfirmDialog();
        }
    }

    /// <summary>
    /// Also wired as the No button's handler, so No simply hides the dialog and keeps the pending
    /// mode until the next button press resets it.
    /// </summary>
    private void HideConfirmDialog()
    {
        if (confirmDialog != null) confirmDialog.SetActive(false);
    }

    /// <summary>
    /// One handler serves both prompts. isRetryPending, set by the button that opened the dialog,
    /// picks the path.
    /// </summary>
    private void OnConfirmYes()
    {
        // リトライを確かめる小窓でも、同じ「はい(Confirm)」ボタンを使っている
        if (isRetryPending)
        {
            Retry();
            return;
        }

        // 戻る先の名前が空だと、いくら押しても同じシーンに入り直して無限に増えてしまう
        if (string.IsNullOrEmpty(homeSceneName) || !Application.CanStreamedLevelBeLoaded(homeSceneName))
        {
            // Loading an empty or unbuilt name is refused here, and the panel stays as it is.
            Debug.LogError($"[オプション] シーン「{homeSceneName}」を読み込めません。名前と Build Settings を確認してください。", this);
            return;
        }

        // 未保存の設定を書き、ホームにいる時は自動セーブもしておく
        SaveIfNeeded();
        // Looks for HomeNavigator again instead of using isHome, and autosaves the game only in
        // the home scene.
        if (FindAnyObjectByType<HomeNavigator>(FindObjectsInactive.Include) != null) SaveManager.AutoSave("ホームからタイトルへ戻る");
        // The pause is lifted before any farewell or scene load, because both need time to run.
        ResumeGameIfPaused();

        // ホームから確認小窓の「はい」で抜けるなら、送別の文を出せる時だけ出し、
        // 出し終わってからシーンを移す
        var gate = HomeLiveEventGate.Current;
        // isLeavingWithFarewell stops a second Yes press from starting another farewell. When
        // TryPlayFarewell declines, the flag is cleared and control falls through to an immediate
        // load.
        if (isHome && gate != null && !isLeavingWithFarewell)
        {
            Close();
            isLeavingWithFarewell = true;
            // TryPlayFarewell receives LoadHomeScene to call when the farewell ends, so the scene
            // change waits for it.
            if (gate.TryPlayFarewell(LoadHomeScene, forceForPresent: false)) return;
            isLeavingWithFarewell = false;
        }

        // Reached outside the home scene, when no gate exists, or when the farewell could not be
        // played.
        LoadHomeScene();
    }

    /// <summary>
    /// The single place that changes to homeSceneName. It is called directly or as the farewell
    /// callback.
    /// </summary>
    private void LoadHomeScene()
    {
        Debug.Log($"[オプション] 「{homeSceneName}」へ戻ります(ゲームの途中なら、このゲームのスコアは保存しません)。", this);
        SceneManager.LoadScene(homeSceneName);
    }

    /// <summary>
    /// Does nothing unless this panel made the pause, so a pause made elsewhere is not undone.
    /// </summary>
    private void ResumeGameIfPaused()
    {
        if (!isPausedByThis) return;

        Time.timeScale = previousTimeScale;
        isPausedByThis = false;
    }

    /// <summary>
    /// セーブ済みの音量・画質を、スライダーとドロップダウンに反映させる
    /// (値の反映だけで、保存はしない)
    /// </summary>
    private void ApplySavedSettings()
    {
        // A missing mixer only logs here. ApplyVolume then returns early, while the sliders still
        // show the saved values.
        if (mixer == null)
        {
            Debug.LogWarning("[オプション] Mixer が未設定のため、音量を反映できません。", this);
        }

        // Every control below is set with SetValueWithoutNotify, so loading values triggers no
        // handlers and no saves.
        var data = SaveManager.Data;
        // Sliders get their 0–1 range and saved value before the mixer is set from the same
        // numbers.
        PrepareSlider(bgmSlider, data.BgmVolume);
        PrepareSlider(seSlider, data.SeVolume);
        ApplyVolume(bgmParameterName, data.BgmVolume);
        ApplyVolume(seParameterName, data.SeVolume);

        if (qualityDropdown != null)
        {
            // A mismatch only warns. The clamp below still keeps the shown index valid.
            if (qualityDropdown.options.Count != qualityLevelNames.Length)
            {
                Debug.LogWarning($"[オプション] 画質ドロップダウンの選択肢の数({qualityDropdown.options.Count})が、" +
                    $"Quality Level Names の数({qualityLevelNames.Length})と違います。", this);
            }
            // 保存した選択肢の番号が、今の選択肢の数を超えていても動くようにする
            var maxIndex = Mathf.Max(0, qualityDropdown.options.Count - 1);
            // A saved index of 5 with 3 options gives maxIndex 2, so the dropdown shows option 2.
            // With no options, maxIndex is 0.
            qualityDropdown.SetValueWithoutNotify(Mathf.Clamp(data.QualityOption, 0, maxIndex));
        }
        // ApplyQuality receives the unclamped saved option and does its own name lookup and
        // clamping.
        ApplyQuality(data.QualityOption);

        // フレームレート: 選択肢は Resources の FrameRateSettings から作る
        var frameRateSettings = FrameRateSettings.Load();
        // Without a FrameRateSettings asset the frame-rate dropdown is left untouched.
        if (frameRateDropdown != null && frameRateSettings != null)
        {
            // Options are rebuilt as blanks only when the count differs.
            // RefreshFrameRateOptionTexts fills in the text below.
            EnsureFrameRateOptionCount(frameRateSettings.OptionCount);
            // ResolveIndex turns the saved option into the dropdown index.
            frameRateDropdown.SetValueWithoutNotify(frameRateSettings.ResolveIndex(data.FrameRateOption));
        }

        // 画面表示。画面上での値は窓の実状から入れる(保存した値はここでは反映しない)
        var displayModeSettings = DisplayModeSettings.Load();
        // The saved display option is not applied here. The dropdown only mirrors the current
        // window state.
        if (displayModeDropdown != null && displayModeSettings != null)
        {
            EnsureDisplayModeOptionCount(displayModeSettings.OptionCount);
            // isOpen is still false during Start, so this only sets the value and invokes no
            // listeners.
            RefreshDisplayModeValue();
        }

        // ヒットストップ・スロー: 既定はオン
        if (impactDropdown != null)
        {
            // Gives the dropdown exactly one option per key before an index is set.
            EnsureImpactOptionCount();
            // Saved true maps to option 0 (on) and false to option 1 (off).
            impactDropdown.SetValueWithoutNotify(data.ImpactTimeEffects ? 0 : 1);
        }

        // 戦闘UIサイズ: 保存した値が並びに無い時は先頭の選択肢にする
        if (battleUiSizeDropdown != null)
        {
            EnsureBattleUiSizeOptionCount();
            // A saved value missing from BattleUiSizeOrder gives −1, which Max turns into 0, the
            // Small option.
            var sizeIndex = Array.IndexOf(BattleUiSizeOrder, data.BattleUiSize);
            // A saved value of Large gives index 1.
            battleUiSizeDropdown.SetValueWithoutNotify(Mathf.Max(0, sizeIndex));
        }

        // 言語。セーブ済みの値をドロップダウンに反映する(セーブは触った時に行う)
        if (languageDropdown != null)
        {
            // A mismatch only warns. Indexes past the options are left to the dropdown.
            if (languageDropdown.options.Count != languageCodes.Length)
            {
                Debug.LogWarning($"[オプション] 言語ドロップダウンの選択肢の数({languageDropdown.options.Count})が、" +
                    $"Language Codes の数({languageCodes.Length})と違います。", this);
            }
            // An unknown saved code gives −1, which becomes 0, the first entry ("ja" by default).
            var langIndex = Array.IndexOf(languageCodes, data.LanguageCode);
            // Only the shown value is set here. The locale itself is applied later by
            // ApplySavedLanguageRoutine.
            languageDropdown.SetValueWithoutNotify(Mathf.Max(0, langIndex));
        }

        // Captions are filled after the option counts are fixed, so the blank options created
        // above get localized text.
        RefreshQualityOptionTexts();
        RefreshFrameRateOptionTexts();
        RefreshDisplayModeOptionTexts();
        RefreshImpactOptionTexts();
        RefreshBattleUiSizeOptionTexts();
    }

    /// <summary>
    /// The 0–1 range matches the linear volume that ApplyVolume converts to decibels.
    /// </summary>
    private static void PrepareSlider(Slider slider, float value)
    {
        if (slider == null) return;

        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
        // Setting the value without notifying keeps OnBgmChanged and OnSeChanged from marking a
        // change that is already saved.
        slider.SetValueWithoutNotify(value);
    }

    /// <summary>
    /// Runs on every step of a drag, so it applies the volume live and only marks the change. The
    /// file is written on release, on close or on disable.
    /// </summary>
    private void OnBgmChanged(float value)
    {
        SaveManager.Data.BgmVolume = value;
        ApplyVolume(bgmParameterName, value);
        hasUnsavedChange = true;
    }

    /// <summary>
    /// Same flow as BGM: the value is applied live and saved later.
    /// </summary>
    private void OnSeChanged(float value)
    {
        SaveManager.Data.SeVolume = value;
        ApplyVolume(seParameterName, value);
        hasUnsavedChange = true;
    }

    // BGMは、指を離したら保存する
    private void OnBgmReleased()
    {
        // Writes only when a drag actually changed something.
        SaveIfNeeded();
    }

    // SEは、指を離したら保存してテスト音を流す
    private void OnSeReleased()
    {
        // The test click plays after the new SE volume has already been applied.
        SaveIfNeeded();
        GameEvents.RaiseSoundRequested(SoundId.Click);
    }

    /// <summary>
    /// Dropdown choices are single events, so they are saved at once instead of waiting for close.
    /// </summary>
    private void OnQualityChanged(int option)
    {
        SaveManager.Data.QualityOption = option;
        ApplyQuality(option);
        hasUnsavedChange = true;
        SaveIfNeeded();
    }

    private void OnFrameRateChanged(int option)
    {
        SaveManager.Data.FrameRateOption = option;
        // Called after the option is stored in SaveManager.Data.
        FrameRateLimiter.Apply();
        hasUnsavedChange = true;
        SaveIfNeeded();
    }

    private void OnDisplayModeChanged(int option)
    {
        // The option is stored before DisplayModeApplier.Apply runs.
        SaveManager.Data.DisplayModeOption = option;
        // 選んだ値を窓へ反映する
        DisplayModeApplier.Apply();
        // RefreshDisplayModeValue removes this handler before invoking, so a window change made
        // elsewhere never comes back here to be applied or saved twice.
        hasUnsavedChange = true;
        SaveIfNeeded();
    }

    // 開いている間に窓を動かした時も、表示の値を実状へ合わせる。このスクリプトの OnDisplayModeChanged は
    // 外してから知らせる——値の反映と保存は二度と走らせない。
    // 「いま付いているのがどれか」の書き出し(DisplayModeApplier.CurrentOptionIndex)も二度持たぬよう、
    // ここは合わせる側だけを持つ
    private void RefreshDisplayModeValue()
    {
        // An empty option list would make the clamp's upper bound −1, so it returns first.
        if (displayModeDropdown == null || displayModeDropdown.options.Count == 0) return;

        // If CurrentOptionIndex returns 4 while only 3 options exist, the clamp shows option 2.
        var index = Mathf.Clamp(DisplayModeApplier.CurrentOptionIndex(), 0, displayModeDropdown.options.Count - 1);
        displayModeDropdown.SetValueWithoutNotify(index);
        // While the panel is open, the value is invoked to any other listeners. This handler is
        // removed for that one call and then re-added.
        if (isOpen)
        {
            displayModeDropdown.onValueChanged.RemoveListener(OnDisplayModeChanged);
            displayModeDropdown.onValueChanged.Invoke(index);
            displayModeDropdown.onValueChanged.AddListener(OnDisplayModeChanged);
        }
    }

    private void OnImpactChanged(int option)
    {
        // 0 = オン、1 = オフ
        SaveManager.Data.ImpactTimeEffects = option == 0;
        // Off is any option other than 0, so index 1 stores false.
        hasUnsavedChange = true;
        SaveIfNeeded();
    }

    private void OnBattleUiSizeChanged(int option)
    {
        // An out-of-range value stores nothing and is not saved.
        if (option < 0 || option >= BattleUiSizeOrder.Length) return;
        SaveManager.Data.BattleUiSize = BattleUiSizeOrder[option];
        hasUnsavedChange = true;
        SaveIfNeeded();
    }

    private void OnLanguageDropdownChanged(int index)
    {
        // An index with no matching code is ignored, so the dropdown can show an option that
        // changes nothing.
        if (index < 0 || index >= languageCodes.Length) return;

        var code = languageCodes[index];
        SaveManager.Data.LanguageCode = code;
        // Marks the language as chosen, so ApplySavedLanguageRoutine will not replace it with the
        // system language on a later start.
        SaveManager.Data.LanguagePicked = true;
        ApplyLanguage(code);
        hasUnsavedChange = true;
        SaveIfNeeded();
    }

    /// <summary>未保存の変更があれば、セーブファイルに書く(閉じる・終了する時に呼ぶ)</summary>
    private void SaveIfNeeded()
    {
        // Every save path goes through this flag, so repeated calls between changes write nothing.
        if (!hasUnsavedChange) return;

        SaveManager.Save();
        hasUnsavedChange = false;
    }

    /// <summary>
    /// Converts a linear 0–1 volume to decibels. For example, 1 gives 0 dB and 0.5 gives Log10(0.5)
    /// × 20 ≈ −6.02 dB.
    /// </summary>
    private void ApplyVolume(string parameterName, float volume)
    {
        if (mixer == null) return;

        // 値が小さすぎる時はほぼ無音(-80 dB)にする。0 の対数は求められないため
        float decibel = volume <= MinVolume ? SilentDecibel : Mathf.Log10(volume) * 20f;
        // SetFloat returns false when the mixer has no exposed parameter with this name.
        if (!mixer.SetFloat(parameterName, decibel))
        {
            Debug.LogWarning($"[オプション] AudioMixer にパラメーター「{parameterName}」がありません。" +
                "Expose したか、名前が合っているか確認してください。", this);
        }
    }

    /// <summary>
    /// Tries the level name first. Option 1 with the default names finds "Medium" in
    /// QualitySettings.names wherever that level sits in the list.
    /// </summary>
    private void ApplyQuality(int option)
    {
        var names = QualitySettings.names;
        int index = -1;

        if (option >= 0 && option < qualityLevelNames.Length)
        {
            index = Array.IndexOf(names, qualityLevelNames[option]);
        }

        // 名前が見つからない時は、並びが同じならその番号を使う
        if (index < 0)
        {
            // With no name match, the option is clamped into range, so option 7 with 3 levels uses
            // level 2.
            index = Mathf.Clamp(option, 0, names.Length - 1);
            Debug.LogWarning($"[オプション] 画質レベルの名前が Quality Settings に見つかりません。番号 {index} を使います。" +
                "Quality Level Names の綴り(大文字・小文字)を確認してください。", this);
        }

        // Passing applyExpensiveChanges as true also applies settings that are costly to switch,
        // such as anti-aliasing.
        QualitySettings.SetQualityLevel(index, applyExpensiveChanges: true);
        // Quality levels carry their own vSync setting, so the frame-rate limit is applied again
        // after each level change.
        FrameRateLimiter.Apply();
        Debug.Log($"[オプション] 画質を「{names[index]}」(レベル{index})にしました。", this);
    }

    /// <summary>
    /// セーブ済みの言語を反映する。Localization の準備が終わってから切り替える
    /// (準備中に切り替えると、その切替えが無かった事にされてしまう場合がある)。
    /// 初めて起動した時は(言語が決まっていない時は)、パソコンの言語を読んで合わせる
    /// (対応する言語は日本語・英語・简体中文・繁體中文・한국어)
    /// </summary>
    private IEnumerator ApplySavedLanguageRoutine()
    {
        // Waits for Localization to finish initializing before any locale is set.
        yield return LocalizationSettings.InitializationOperation;

        // First run: the system language is chosen, saved at once and shown in the dropdown
        // without firing OnLanguageDropdownChanged.
        if (!SaveManager.Data.LanguagePicked)
        {
            var code = DetectSystemLanguageCode();
            SaveManager.Data.LanguageCode = code;
            SaveManager.Data.LanguagePicked = true;
            hasUnsavedChange = true;
            SaveIfNeeded();
            if (languageDropdown != null)
            {
                // A detected code that is not in languageCodes cannot occur here, because
                // DetectSystemLanguageCode only returns listed codes or "ja".
                languageDropdown.SetValueWithoutNotify(Mathf.Max(0, Array.IndexOf(languageCodes, code)));
            }
            Debug.Log($"[オプション] 初めての起動なので、パソコンの言語({Application.systemLanguage})に合わせて「{code}」にしました。", this);
        }

        // Runs on every start, so the locale matches the saved code even when the dropdown was set
        // silently.
        ApplyLanguage(SaveManager.Data.LanguageCode);
    }

    /// <summary>
    /// パソコンの言語から、初期言語のコードを決める(準備できている言語は
    /// 日本語・英語・简体中文・繁體中文・한국어)。Language Codes に無いコードになった時は日本語にする。
    /// </summary>
    private string DetectSystemLanguageCode()
    {
        // Generic Chinese counts as Simplified. Every language not listed here, French for
        // example, falls back to "ja".
        var detected = Application.systemLanguage switch
        {
            SystemLanguage.ChineseSimplified or SystemLanguage.Chinese => "zh-Hans",
            SystemLanguage.ChineseTraditional => "zh-Hant",
            SystemLanguage.Korean => "ko",
            SystemLanguage.English => "en",
            _ => "ja"
        };
        // If the inspector list lacks the detected code, for example "ko" was removed, the result
        // is "ja" instead.
        return Array.IndexOf(languageCodes, detected) >= 0 ? detected : "ja";
    }

    /// <summary>
    /// Looks up the locale by code. A code with no locale only warns, and the current locale stays.
    /// </summary>
    private void ApplyLanguage(string code)
    {
        var locale = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier(code));
        if (locale == null)
        {
            Debug.LogWarning($"[オプション] 言語「{code}」が見つかりません。Project Settings の Localization で、Japanese (ja) と English (en) を追加したか確認してください。", this);
            return;
        }
        // The locale is assigned only when it differs from the current one, so reapplying the same
        // code changes nothing.
        if (LocalizationSettings.SelectedLocale != locale)
        {
            LocalizationSettings.SelectedLocale = locale;
        }
        Debug.Log($"[オプション] 言語を「{code}」にしました。", this);
    }

    /// <summary>言語が切り替わったら、各ドロップダウンの選択肢の文字も作り直す</summary>
    private void HandleLanguageChanged()
    {
        // The language dropdown is not rebuilt here. Only the five dropdowns whose captions come
        // from keys are refreshed.
        RefreshQualityOptionTexts();
        RefreshFrameRateOptionTexts();
        RefreshDisplayModeOptionTexts();
        RefreshImpactOptionTexts();
        RefreshBattleUiSizeOptionTexts();
    }

    /// <summary>
    /// 画質の選択肢の文字を、文字の表のキーから作り直す
    /// </summary>
    private void RefreshQualityOptionTexts()
    {
        // Overwrites the option text in place and keeps the selected index.
        if (qualityDropdown == null) return;

        // Taking the minimum keeps a mismatch between options and keys from going out of range.
        // Extra options keep their old text.
        var count = Mathf.Min(qualityDropdown.options.Count, qualityOptionKeys.Length);
        for (int i = 0; i < count; i++)
        {
            qualityDropdown.options[i].text = Loc.Get(qualityOptionKeys[i]);
        }
        // Changing option text does not update the caption, so the shown value is refreshed
        // explicitly.
        qualityDropdown.RefreshShownValue();
    }

    /// <summary>フレームレートの選択肢の数が違う時だけ作り直す(空の文字で作って、続けて文字を入れる)</summary>
    private void EnsureFrameRateOptionCount(int count)
    {
        // Any count mismatch discards the existing options and their text.
        // RefreshFrameRateOptionTexts must run afterwards to label them.
        if (frameRateDropdown.options.Count == count) return;
        frameRateDropdown.ClearOptions();
        var empty = new List<string>(count);
        for (int i = 0; i < count; i++) empty.Add("");
        frameRateDropdown.AddOptions(empty);
    }

    private void EnsureImpactOptionCount()
    {
        // Same rebuild rule as the frame-rate dropdown, with the count taken from
        // impactOptionKeys.
        if (impactDropdown.options.Count == impactOptionKeys.Length) return;
        impactDropdown.ClearOptions();
        var empty = new List<string>(impactOptionKeys.Length);
        for (int i = 0; i < impactOptionKeys.Length; i++) empty.Add("");
        impactDropdown.AddOptions(empty);
    }

    private void RefreshImpactOptionTexts()
    {
        if (impactDropdown == null) return;
        // Only options that have a key get new text.
        var count = Mathf.Min(impactDropdown.options.Count, impactOptionKeys.Length);
        for (int i = 0; i < count; i++)
        {
            impactDropdown.options[i].text = Loc.Get(impactOptionKeys[i]);
        }
        impactDropdown.RefreshShownValue();
    }

    private void EnsureBattleUiSizeOptionCount()
    {
        // One blank option is made per key, in Small, Large, Auto order.
        if (battleUiSizeDropdown.options.Count == battleUiSizeOptionKeys.Length) return;
        battleUiSizeDropdown.ClearOptions();
        var empty = new List<string>(battleUiSizeOptionKeys.Length);
        for (int i = 0; i < battleUiSizeOptionKeys.Length; i++) empty.Add("");
        battleUiSizeDropdown.AddOptions(empty);
    }

    private void RefreshBattleUiSizeOptionTexts()
    {
        if (battleUiSizeDropdown == null) return;
        // Only options that have a key get new text.
        var count = Mathf.Min(battleUiSizeDropdown.options.Count, battleUiSizeOptionKeys.Length);
        for (int i = 0; i < count; i++)
        {
            battleUiSizeDropdown.options[i].text = Loc.Get(battleUiSizeOptionKeys[i]);
        }
        battleUiSizeDropdown.RefreshShownValue();
    }

    /// <summary>選択肢の文字を、設定の文字の表のキーから作り直す</summary>
    private void RefreshFrameRateOptionTexts()
    {
        // Loads the settings on each call. If the settings or the dropdown are missing, nothing
        // changes.
        var settings = FrameRateSettings.Load();
        if (frameRateDropdown == null || settings == null) return;

        var count = Mathf.Min(frameRateDropdown.options.Count, settings.OptionCount);
        for (int i = 0; i < count; i++)
        {
            // Option i takes the text for the labelKey of settings entry i.
            frameRateDropdown.options[i].text = Loc.Get(settings.Get(i).labelKey);
        }
        frameRateDropdown.RefreshShownValue();
    }

    /// <summary>画面表示の選択肢の数が違う時だけ作り直す(空の文字で作って、続けて文字を入れる)</summary>
    private void EnsureDisplayModeOptionCount(int count)
    {
        // Same rebuild rule as the frame-rate dropdown, using DisplayModeSettings.OptionCount.
        if (displayModeDropdown.options.Count == count) return;
        displayModeDropdown.ClearOptions();
        var empty = new List<string>(count);
        for (int i = 0; i < count; i++) empty.Add("");
        displayModeDropdown.AddOptions(empty);
    }

    /// <summary>画面表示の選択肢の文字を、設定の文字の表のキーから作り直す</summary>
    private void RefreshDisplayModeOptionTexts()
    {
        // Loads the settings on each call. If the settings or the dropdown are missing, the
        // captions stay as they are.
        var settings = DisplayModeSettings.Load();
        if (displayModeDropdown == null || settings == null) return;

        // Taking the minimum keeps extra options or settings entries from going out of range.
        var count = Mathf.Min(displayModeDropdown.options.Count, settings.OptionCount);
        for (int i = 0; i < count; i++)
        {
            displayModeDropdown.options[i].text = Loc.Get(settings.Get(i).labelKey);
        }
        displayModeDropdown.RefreshShownValue();
    }
}
