/*
 * Runs the title menu. At Start it wires each menu button and the confirm dialog's buttons,
 * enables CONTINUE and LOAD from the save state, builds wrap-around up/down navigation over the
 * usable items, and picks the first selection. Each frame, Update keeps keyboard focus on a menu
 * item: it clears that focus while the options panel, the confirm dialog or the save-slot panel is
 * open, and re-selects the remembered item when focus is lost. Every path into the game ends in
 * GoHome, which sets isLeaving once, optionally fades out through introAnimator, and then asks
 * sceneLoader for homeSceneName.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// タイトル画面(TitleScene)のメイン係。
//
// 【置き方】
//   キャンバスの下に TitleScreen_UI を作り、TitleScreenController をつける。
//   ⚙ ボタンで開く OptionsPanel をつける。
//
// 【メニュー】NEW GAME / CONTINUE / LOAD / SETTINGS / QUIT の 5 つ。
//   続きがあるとき、または保存した記録があるときは CONTINUE を最初に選んでおく。
//   NEW GAME は「破壊的な選択には確認」の対象に入る — だから確認の小窓を持つ。
//   キーボードで選んでいる部品がなくなる事故を防ぐため、
//   「今メニュー上で選んでいる部品」を覚えておき、消えたら戻す。
public class TitleScreenController : MonoBehaviour
{
    [Header("メニュー")]
    [SerializeField] private TitleMenuItem newGameItem;
    [SerializeField] private TitleMenuItem continueItem;
    [SerializeField] private TitleMenuItem loadItem;
    [SerializeField] private TitleMenuItem settingsItem;
    [SerializeField] private TitleMenuItem quitItem;

    [Header("NEW GAME の確認の小窓")]
    [Tooltip("「最初から始めますか?」の小窓(後ろを暗くする幕ごと)")]
    [SerializeField] private GameObject confirmDialog;
    [SerializeField] private Button confirmYesButton;
    [SerializeField] private Button confirmNoButton;

    [Header("ほかの部品")]
    [Tooltip("SETTINGS で開くオプション画面")]
    [SerializeField] private OptionsPanel optionsPanel;
    [Tooltip("シーンを移る係")]
    [SerializeField] private SceneLoader sceneLoader;
    [Tooltip("ホームのシーンの名前(Build Settings に入っている名前)")]
    [SerializeField] private string homeSceneName = "HomeScene";
    [Tooltip("左下のバージョンの文字。Application.version(Project Settings の Version)を出す")]
    [SerializeField] private TMP_Text versionText;
    [Tooltip("【T-3】画面の動きの係。ホームへ移る前に、黒い幕を下ろしてもらう(空なら、すぐに移る)")]
    [SerializeField] private TitleIntroAnimator introAnimator;

    // 体験版の案内を開くボタンの置き場所と大きさ
    private static readonly Vector2 TrialButtonPosition = new Vector2(140f, 110f);
    private static readonly Vector2 TrialButtonSize = new Vector2(470f, 60f);

    /// <summary>
    /// Last menu item that held focus. Update refreshes it and falls back to it when nothing is
    /// selected, and HideConfirmDialog uses it only when newGameItem is unset.
    /// </summary>
    private GameObject lastSelected;
    /// <summary>
    /// Set by GoHome once a scene change starts and never cleared here, so later GoHome calls
    /// return early and Update stops managing selection.
    /// </summary>
    private bool isLeaving;

    // 記録の小窓(LOAD を初めて押したときに作る)
    private SaveSlotPanel saveSlotPanel;

    // いま画面に出ているメニューの部品(消した部品・選べない部品は入っていない)
    private readonly List<TitleMenuItem> activeItems = new List<TitleMenuItem>();

    /// <summary>
    /// Subscribed here and removed in OnDisable, so a disabled controller is not asked to rewrite
    /// its version text.
    /// </summary>
    private void OnEnable()
    {
        // 言語が変わったら、出している文字を新しい言語へ揃え直す。
        Loc.OnLanguageChanged += RefreshVersionText;
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= RefreshVersionText;
    }

    private void Start()
    {
        AddClick(newGameItem, OnNewGame);
        AddClick(continueItem, OnContinue);
        AddClick(loadItem, OnLoad);
        AddClick(settingsItem, OnSettings);
        AddClick(quitItem, OnQuit);

        if (confirmYesButton != null)
        {
            confirmYesButton.onClick.AddListener(OnConfirmYes);
        }
        if (confirmNoButton != null)
        {
            confirmNoButton.onClick.AddListener(HideConfirmDialog);
        }

        // まだ一度も保存していないあいだは選べないと見せておく(入口を消さない)。
        bool hasRecord = SaveManager.GetNewestSlot() >= 0;

        // 続きから遊べるか。遊びを終えていないとき、または保存した記録があるとき。
        bool hasContinue = HasPlayToContinue | hasRecord;

        // CONTINUE needs either an unfinished session or a save slot, while LOAD needs a slot; a
        // negative GetNewestSlot result counts as no slot.
        if (continueItem != null)
        {
            continueItem.SetInteractable(hasContinue);
        }

        if (loadItem != null)
        {
            loadItem.SetInteractable(hasRecord);
        }

        // Runs after the interactable states are set, because BuildNavigation skips any item whose
        // button is not interactable.
        BuildNavigation();
        SetupDialogNavigation();

        // Hidden at start so IsMenuBlocked does not treat the dialog as open if it was left active
        // in the scene.
        if (confirmDialog != null)
        {
            confirmDialog.SetActive(false);
        }

        // 左下のバージョンの文字。
        RefreshVersionText();

        // 体験版の案内を開くボタンを、いちばん外のキャンバスに置く。
        if (versionText != null && versionText.canvas != null)
        {
            // Placed on the root canvas that holds versionText, so the button is not created when
            // versionText is unset or has no canvas.
            TrialNoticePanel.CreateOpenButton(
                versionText.canvas.rootCanvas.transform as RectTransform,
                Vector2.zero,
                TrialButtonPosition,
                TrialButtonSize);
        }

        // Focus starts on CONTINUE when it is usable, otherwise on NEW GAME; if both fields are
        // empty, nothing is selected and Select does nothing.
        lastSelected = hasContinue && continueItem != null
            ? continueItem.gameObject
            : (newGameItem != null ? newGameItem.gameObject : null);
        Select(lastSelected);
    }

    private void Update()
    {
        // 記録の小窓が開いているあいだと、閉じたそのフレームは、オプションの入力を止める
        // (同じ入力で再び開かない)。確認の小窓が開いているときはここでは触らない。
        if (saveSlotPanel != null && optionsPanel != null)
        {
            // OnNewGame turns the options panel off while the confirm dialog is up and
            // HideConfirmDialog turns it back on, so this line stays out of that window.
            if (confirmDialog == null || !confirmDialog.activeSelf)
            {
                // Example: if the save panel closes in frame 100, LastClosedFrame equals
                // Time.frameCount during frame 100 and options stays disabled, then it is
                // re-enabled in frame 101.
                optionsPanel.enabled = !saveSlotPanel.IsOpen
                    && saveSlotPanel.LastClosedFrame != Time.frameCount;
            }
        }

        EventSystem current = EventSystem.current;
        // After GoHome starts, selection is no longer tracked or restored.
        if (current == null || isLeaving)
        {
            return;
        }

        GameObject selected = current.currentSelectedGameObject;

        // 小窓が開いているあいだは、タイトルのメニューの部品を選ばせない。
        if (IsMenuBlocked())
        {
            // Only a menu item is deselected; focus on the dialog's own buttons is left as it is.
            if (IsMenuItem(selected))
            {
                current.SetSelectedGameObject(null); // 止めている間は、どこを選んでいる状態にもしない
            }
            return;
        }

        // Only active menu items are remembered, so focus moving to any other object does not
        // overwrite lastSelected.
        if (IsMenuItem(selected))
        {
            lastSelected = selected;
        }
        else if (selected == null)
        {
            Select(lastSelected); // 何もないと操作ができないので選び直す
        }
    }

    // いま操作を止めている小窓が開いているか
    private bool IsMenuBlocked()
    {
        bool optionsOpen = optionsPanel != null && optionsPanel.IsOpen;
        bool confirmOpen = confirmDialog != null && confirmDialog.activeSelf;
        bool loadOpen = saveSlotPanel != null && saveSlotPanel.IsOpen;
        return optionsOpen || confirmOpen || loadOpen;
    }

    // その部品がタイトルのメニューの項目か
    private bool IsMenuItem(GameObject target)
    {
        if (target == null)
        {
            return false;
        }

        // Only items collected by BuildNavigation count, so a disabled CONTINUE or LOAD is never
        // treated as a menu item.
        foreach (TitleMenuItem item in activeItems)
        {
            if (item.gameObject == target)
            {
                return true;
            }
        }

        return false;
    }

    private static void AddClick(TitleMenuItem item, UnityEngine.Events.UnityAction action)
    {
        if (item != null)
        {
            item.Button.onClick.AddListener(action);
        }
    }

    private static void Select(GameObject target)
    {
        if (target != null && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(target);
        }
    }

    // 上下の送りを作る(出ている項目だけを、最後と最初でつなぐ円形)
    private void BuildNavigation()
    {
        activeItems.Clear();
        // The array order fixes the up/down order (NEW GAME, CONTINUE, LOAD, SETTINGS, QUIT),
        // minus any item that is unset or not interactable.
        foreach (TitleMenuItem item in new[] { newGameItem, continueItem, loadItem, settingsItem, quitItem })
        {
            if (item != null && item.Button.interactable)
            {
                activeItems.Add(item);
            }
        }

        for (int i = 0; i < activeItems.Count; i++)
        {
            // Example with three usable items (NEW GAME, SETTINGS, QUIT): for i = 0, previous = (0
            // - 1 + 3) % 3 = 2, so up from NEW GAME wraps to QUIT; for i = 2, next = 3 % 3 = 0, so
            // down from QUIT wraps to NEW GAME. With an empty list the loop does not run, so the
            // modulo never divides by zero.
            int previous = (i - 1 + activeItems.Count) % activeItems.Count;
            int next = (i + 1) % activeItems.Count;

            Navigation navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = activeItems[previous].Button,
                selectOnDown = activeItems[next].Button,
            };
            activeItems[i].Button.navigation = navigation;
        }
    }

    // 確認の小窓の中の送り(Yes と No の左右)
    private void SetupDialogNavigation()
    {
        if (confirmYesButton == null || confirmNoButton == null)
        {
            return;
        }

        // Left and right both point at the other button, so either key toggles between Yes and No.
        confirmYesButton.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnLeft = confirmNoButton,
            selectOnRight = confirmNoButton,
        };
        confirmNoButton.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnLeft = confirmYesButton,
            selectOnRight = confirmYesButton,
        };
    }

    // 左下のバージョンの文字を、いま選んでいる言語で出す(起動時と、言語が変わったとき)。
    private void RefreshVersionText()
    {
        if (versionText != null)
        {
            // The trial key is chosen from TrialMode.IsTrial, and Application.version is passed to
            // Loc.Get as its argument.
            string key = TrialMode.IsTrial ? "title.version_trial" : "title.version";
            versionText.text = Loc.Get(key, Application.version);
        }
    }

    // NEW GAME: 続きがないときは、そのまま最初から始める。
    // 続きがあるときは、確認の小窓で聞く(破壊的な選択には確認)
    private void OnNewGame()
    {
        // Without an unfinished session no confirmation is asked, but progress left from an ended
        // session is still reset before going home.
        if (!HasPlayToContinue)
        {
            LoadTimer.Begin("NEW GAME");
            if (SaveManager.Data.HasProgress)
            {
                SaveManager.ResetProgress();
            }
            GoHome();
            return;
        }

        if (confirmDialog == null)
        {
            // 小窓がない状態で記録を消さない(確認を飛ばさない)
            Debug.LogWarning("[タイトル] 確認の小窓が未設定のため、NEW GAME を止めました(記録を確認なしで消さないため)。", this);
            return;
        }

        confirmDialog.SetActive(true);
        if (optionsPanel != null)
        {
            optionsPanel.enabled = false;
        }
        // Focus goes to No, so the default choice in the dialog keeps the progress.
        Select(confirmNoButton != null ? confirmNoButton.gameObject : null);
    }

    // 遊びが終わっていない(記録も残っている)とき。
    private static bool HasPlayToContinue => SaveManager.Data.HasProgress && !SaveManager.Data.SessionEnded;

    // CONTINUE: 遊びが終わっていないときは いまの記録のまま進む。
    // そうでなければ、いちばん新しい記録を読み込んで始める。
    private void OnContinue()
    {
        // An unfinished session continues with the data SaveManager already holds; otherwise the
        // newest slot is loaded, and with no slot (negative index) it goes home without loading.
        if (!HasPlayToContinue)
        {
            int slot = SaveManager.GetNewestSlot();
            if (slot >= 0 && !SaveManager.LoadFromSlot(slot))
            {
                return; // 読み込めなかったときは、ホームへ進まない
            }
        }
        LoadTimer.Begin("CONTINUE");
        GoHome();
    }

    // SETTINGS: オプション画面
    private void OnSettings()
    {
        if (optionsPanel == null)
        {
            Debug.LogWarning("[タイトル] OptionsPanel が未設定です。", this);
            return;
        }
        optionsPanel.Open();
    }

    // QUIT
    private void OnQuit()
    {
        Debug.Log("[タイトル] ゲームを終わります。", this);
        Application.Quit();
    }

    // LOAD: 記録の小窓(SaveSlotPanel)を開く。まだなければ、その場で作る。
    // 記録を読み込んだら、ホームへ進む。
    private void OnLoad()
    {
        // Built on the first LOAD and reused afterwards; the catalog's UI theme and versionText's
        // font are passed when available, and null otherwise.
        if (saveSlotPanel == null)
        {
            StoryCatalog catalog = StoryCatalog.Get();
            saveSlotPanel = SaveSlotPanel.Create(
                null,
                catalog != null ? catalog.UiTheme : null,
                versionText != null ? versionText.font : null);
        }
        // GoHome is handed to the panel as its callback, so leaving from a loaded record goes
        // through the same single-use guard.
        saveSlotPanel.Open(false, GoHome);
    }

    // 確認の小窓の Yes: 記録を消してから NEW GAME へ
    private void OnConfirmYes()
    {
        LoadTimer.Begin("NEW GAME(記録を消して)");
        // ResetProgress runs unconditionally here, unlike the no-session path in OnNewGame, which
        // checks HasProgress first.
        SaveManager.ResetProgress();
        GoHome();
    }

    // 確認の小窓を閉じる(No)
    private void HideConfirmDialog()
    {
        if (confirmDialog != null)
        {
            confirmDialog.SetActive(false);
        }
        if (optionsPanel != null)
        {
            optionsPanel.enabled = true;
        }
        // Focus returns to NEW GAME, the item that opened the dialog, and falls back to
        // lastSelected only when newGameItem is unset.
        Select(newGameItem != null ? newGameItem.gameObject : lastSelected);
    }

    // ホームへ進む。ただし、押したあとにメニューが動かないように止める(連打で二度読み込まない)。
    // ホームへ移る前に、黒い幕を下ろす。下ろし終えてから、ホームを読み込む。
    //        幕の係がない(introAnimator がない)ときは、そのまま移る。
    private void GoHome()
    {
        // Repeated calls stop here once leaving has started; when sceneLoader is missing,
        // isLeaving stays false, so the menu keeps working.
        if (isLeaving)
        {
            return;
        }
        if (sceneLoader == null)
        {
            Debug.LogError("[タイトル] SceneLoader が未設定のため、ホームへ移れません。", this);
            return;
        }

        isLeaving = true;
        // OnNewGame, OnContinue and OnConfirmYes start the timer with their own label before
        // calling here; OnLoad does not, so its path gets the label "LOAD".
        if (!LoadTimer.IsActive)
        {
            LoadTimer.Begin("LOAD");
        }
        LoadTimer.Mark("黒い幕を下ろし始める(記録の準備まで)");

        // FadeOut receives LoadHome as its completion callback; without an animator, the scene
        // load is requested right away.
        if (introAnimator != null)
        {
            introAnimator.FadeOut(LoadHome); // 幕を下ろし終えたら、ホームを読み込む
        }
        else
        {
            LoadHome();
        }
    }

    private void LoadHome()
    {
        LoadTimer.Mark("黒い幕を下ろし終えた。ホームの読み込みを頼む");
        // sceneLoader was checked for null in GoHome before this can run.
        sceneLoader.LoadSceneByName(homeSceneName);
    }
}
