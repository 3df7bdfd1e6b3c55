/*
 * One row of the stage-select list, working in one of two modes. Stage mode is filled by Setup
 * with a StageData and a catalog. Run mode is filled by SetupRun or SetupTutorialRun with a
 * RunConfig. Render checks run first, so once a run is set the stage data is ignored. The row
 * re-renders on every setup call, on OnEnable and on each language change while enabled, reading
 * save data, unlock rules and the optional UiTheme. Clicks and pointer hover go back to the owning
 * StageSelectController, which starts the stage, prepares or starts the run, or shows the recon
 * panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// ステージ選択の一覧に出す1行。ステージ名・状態・出てくるボス(ロック中は伏せる)を出す。
/// </summary>
public class StageSelectRow : MonoBehaviour, IPointerEnterHandler
{
    [Header("部品")]
    [SerializeField] private Button button;     // クリックで選ぶ。無くても選択はできる
    [SerializeField] private TMP_Text nameLabel;
    [SerializeField] private TMP_Text statusLabel;
    [SerializeField] private TMP_Text bossLabel;
    [Tooltip("色を変える背景。空なら Button の Target Graphic を使う")]
    [SerializeField] private Image background;

    [Header("色")]
    [Tooltip("クリア済みの行の色")]
    [SerializeField] private Color clearedColor = new Color(0.55f, 0.85f, 1f, 1f);
    [Tooltip("挑戦できる(まだクリアしていない)行の色。目立たせる")]
    [SerializeField] private Color playableColor = new Color(1f, 0.8f, 0.35f, 1f);
    [Tooltip("ロック中の行の色")]
    [SerializeField] private Color lockedColor = new Color(0.35f, 0.35f, 0.4f, 0.8f);
    [Tooltip("【S-6】ステージ名が長くて入りきらない時に、ここまで文字を小さくする")]
    [SerializeField, Min(8)] private float minNameFontSize = 22f;

    [Header("【U-6】新しい見た目(空なら、上の色で背景を塗る前の見た目)")]
    [Tooltip("行の左の縦線。状態の色(クリア済み=緑、挑戦できる=アンバー、ロック中=灰色)にする")]
    [SerializeField] private Image statusAccent;
    [Tooltip("色を取る UiTheme。これがある時は、背景はいつも暗いパネルの色にして、状態は縦線と文字の色で見せる")]
    [SerializeField] private UiTheme theme;

    [Header("【RV-2】偵察写真の小窓(空なら出さない)")]
    [Tooltip("行の左に出す、偵察写真の小さな版。ロック中は粗いドットの絵にする")]
    [SerializeField] private Image thumbnail;
    [Tooltip("ロック中だけ出す、カギの印")]
    [SerializeField] private Image lockIcon;

    /// <summary>
    /// Only one of stage and run drives the row: Render and OnClicked test run first, so a row that
    /// has been given a run ignores stage.
    /// </summary>
    private StageData stage;
    private RunConfig run;
    private bool isTutorialRow;
    /// <summary>
    /// Index of the shown difficulty, which is also passed to the owner. SetupRun clamps it into
    /// range, and afterwards only CycleDifficulty changes it.
    /// </summary>
    private int difficulty;
    /// <summary>
    /// Created at runtime only for non-tutorial runs with two or more difficulties. While it and
    /// difficultyLabel stay null, RenderRun skips the difficulty label and button.
    /// </summary>
    private Button difficultyButton;
    private TMP_Text difficultyLabel;
    private StageCatalog catalog;
    private StageSelectController owner;

    public UiTheme Theme => theme;
    public bool IsTutorialRow => isTutorialRow;
    /// <summary>
    /// Uses the same unlocked test as RenderRun and OnClicked: a run must be set, and it must be
    /// the tutorial row or be unlocked by RunUnlock.
    /// </summary>
    public bool IsPlayableRun => run != null && (isTutorialRow || RunUnlock.IsUnlocked(run));

    private void Awake()
    {
        // The fallback only works when the button's target graphic is an Image; any other Graphic
        // leaves background null, and the row's background color is then never changed.
        if (background == null && button != null)
        {
            background = button.targetGraphic as Image;
        }
        if (nameLabel != null)
        {
            // The inspector font size becomes the auto-size maximum, so the name only ever
            // shrinks. The minimum is capped at that maximum: an inspector size of 36 gives a 22
            // to 36 range, while a size of 18 gives 18 to 18.
            float maxSize = nameLabel.fontSize;
            nameLabel.enableAutoSizing = true;
            nameLabel.fontSizeMax = maxSize;
            nameLabel.fontSizeMin = Mathf.Min(minNameFontSize, maxSize);
        }
    }

    private void OnEnable()
    {
        // Paired with the removal in OnDisable so a disabled row stops re-rendering. The immediate
        // Render picks up any language change made while the row was disabled.
        Loc.OnLanguageChanged += Render;
        if (button != null)
        {
            // Paired with RemoveListener in OnDisable, so enabling the row again does not add a
            // second OnClicked.
            button.onClick.AddListener(OnClicked);
        }
        Render();
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;
        if (button != null)
        {
            button.onClick.RemoveListener(OnClicked);
        }
    }

    /// <summary>
    /// Stores the catalog that StageProgress.IsPlayable needs and the owner that receives clicks.
    /// It does not clear run, so a stage is only shown on a row that was never given a run.
    /// </summary>
    public void Setup(StageData newStage, StageCatalog newCatalog, StageSelectController newOwner)
    {
        stage = newStage;
        catalog = newCatalog;
        owner = newOwner;
        Render();
    }

    public void SetupRun(RunConfig newRun, StageSelectController newOwner)
    {
        run = newRun;
        owner = newOwner;
        // The saved choice is clamped to the last index: a saved 3 on a run with 2 difficulties
        // becomes 1. The Max with 0 keeps a run that reports 0 difficulties at index 0.
        difficulty = run != null ? Mathf.Min(SaveManager.Data.GetSelectedDifficulty(run.Id), Mathf.Max(0, run.DifficultyCount - 1)) : 0;
        // Built before Render so that RenderRun finds difficultyLabel and fills it on the first
        // pass.
        BuildDifficultyButton();
        Render();
    }

    // チュートリアル行。難易度は最初のものに固定し、難易度ボタンは作らない。
    public void SetupTutorialRun(RunConfig newRun, StageSelectController newOwner)
    {
        run = newRun;
        owner = newOwner;
        difficulty = 0;
        // This flag makes the row count as unlocked everywhere, and it makes a click start the run
        // directly instead of preparing it.
        isTutorialRow = true;
        Render();
    }

    private void BuildDifficultyButton()
    {
        // Returns for single-difficulty runs and when the button already exists, so repeated
        // SetupRun calls keep a single button.
        if (run == null || run.DifficultyCount < 2 || difficultyButton != null)
        {
            return;
        }

        // Built in code as a child of the row, anchored to the right edge 16 units in, 150 by 64.
        // Its stretched label ignores raycasts so that clicks reach the button.
        GameObject buttonObject = new GameObject("DifficultyButton", typeof(RectTransform), typeof(Image), typeof(Button));
        buttonObject.transform.SetParent(transform, false);
        Image image = buttonObject.GetComponent<Image>();
        image.color = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f);

        // 枠の絵があれば、計器盤の枠組みに替える。無ければ今の色のまま
        if (theme != null && theme.ButtonFillSprite != null)
        {
            image.sprite = theme.ButtonFillSprite;
            image.type = Image.Type.Sliced;
            // When the sliced sprite is used, the fill takes the panel color and the accent moves
            // to the frame overlay.
            image.color = theme.InstrumentPanelColor;
            AddDifficultyFrame(buttonObject.transform);
        }

        difficultyButton = buttonObject.GetComponent<Button>();
        difficultyButton.targetGraphic = image;
        difficultyButton.onClick.AddListener(CycleDifficulty);
        RectTransform rect = (RectTransform)buttonObject.transform;
        rect.anchorMin = new Vector2(1f, .5f);
        rect.anchorMax = new Vector2(1f, .5f);
        rect.pivot = new Vector2(1f, .5f);
        rect.anchoredPosition = new Vector2(-16f, 0f);
        rect.sizeDelta = new Vector2(150f, 64f);
        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(buttonObject.transform, false);
        difficultyLabel = labelObject.GetComponent<TextMeshProUGUI>();
        if (nameLabel != null)
        {
            // Copies the name label's font so the generated label matches the row; without a name
            // label it keeps the TextMeshPro default.
            difficultyLabel.font = nameLabel.font;
        }
        difficultyLabel.fontSize = 22f;
        difficultyLabel.color = theme != null ? theme.TextColor : Color.white;
        difficultyLabel.alignment = TextAlignmentOptions.Center;
        difficultyLabel.raycastTarget = false;
        RectTransform labelRect = difficultyLabel.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
    }

    private void AddDifficultyFrame(Transform parent)
    {
        // Only called when theme is non-null, which is why theme is used here without a check. A
        // missing frame sprite leaves the plain sliced fill.
        if (theme.ButtonFrameSprite == null)
        {
            return;
        }
        GameObject frameObject = new GameObject("Frame", typeof(RectTransform), typeof(Image));
        frameObject.transform.SetParent(parent, false);
        Image frame = frameObject.GetComponent<Image>();
        frame.sprite = theme.ButtonFrameSprite;
        frame.type = Image.Type.Sliced;
        // The frame uses the accent color at 0.35 alpha, so it stays faint over the panel fill.
        frame.color = new Color(theme.AccentColor.r, theme.AccentColor.g, theme.AccentColor.b, 0.35f);
        frame.raycastTarget = false;
        RectTransform frameRect = (RectTransform)frameObject.transform;
        frameRect.anchorMin = Vector2.zero;
        frameRect.anchorMax = Vector2.one;
        frameRect.offsetMin = Vector2.zero;
        frameRect.offsetMax = Vector2.zero;
    }

    private void CycleDifficulty()
    {
        // Walks forward from the current index with wrap-around and takes the first unlocked
        // difficulty. With 3 difficulties, current index 1, and only 0 and 1 unlocked: offset 1
        // gives 2, which is locked; offset 2 gives 0, which is taken. The last offset lands back
        // on the current index, so with nothing else unlocked the choice stays put.
        for (int offset = 1; offset <= run.DifficultyCount; offset++)
        {
            int candidate = (difficulty + offset) % run.DifficultyCount;
            if (SaveManager.Data.IsDifficultyUnlocked(run.Id, candidate))
            {
                difficulty = candidate;
                break;
            }
        }
        // Saved at once so that SetupRun reads it back later. The row and the recon panel are then
        // refreshed for the new difficulty.
        SaveManager.Data.SetSelectedDifficulty(run.Id, difficulty);
        SaveManager.Save();
        Render();
        ShowInRecon();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        ShowInRecon();
    }

    public void ShowInRecon()
    {
        // Stage-mode rows and rows without an owner do nothing here. Hover and difficulty changes
        // both come through this method.
        if (run != null && owner != null)
        {
            owner.ShowRecon(run, difficulty, isTutorialRow);
        }
    }

    private static string DifficultyName(RunConfig config, int index)
    {
        RunDifficultyData data = config.GetDifficulty(index);
        // Falls back to the normal-difficulty text key when the run has no data for the index.
        return Loc.Get(data != null ? data.NameKey : "run.difficulty.normal");
    }

    private void RenderRun()
    {
        // A run with no saved record shows 0 for both best wave and clear count.
        RunRecordEntry record = SaveManager.Data.GetRunRecord(run.Id);
        int wave = record != null ? record.GetBestWave(difficulty) : 0;
        int clears = record != null ? record.GetCompletedCount(difficulty) : 0;
        if (nameLabel != null)
        {
            nameLabel.text = run.LocalizedName;
        }
        if (isTutorialRow)
        {
            bool done = TutorialProgress.IsCompleted;
            // チュートリアルは、完了したかどうかをクリア数として扱う(文字の色に使う)
            clears = done ? 1 : 0;
            if (statusLabel != null)
            {
                statusLabel.text = Loc.Get(done ? "run.tutorial.status_done" : "run.tutorial.status_new");
            }
            // The text written to bossLabel here and in the else branch is only a fallback.
            // RenderRecon overwrites it and keeps it only when the run has no recon summary key.
            if (bossLabel != null)
            {
                bossLabel.text = Loc.Get("run.tutorial.info", run.MaxWaves);
            }
        }
        else
        {
            if (statusLabel != null)
            {
                statusLabel.text = Loc.Get("run.row.stats", wave, clears);
            }
            if (bossLabel != null)
            {
                bossLabel.text = Loc.Get("run.row.info", run.MaxWaves, run.RetreatInterval);
            }
        }
        if (difficultyLabel != null)
        {
            // When the run has several difficulties but index 1 is not unlocked, the label shows
            // the first difficulty's name with a smaller locked hint on a second line, whatever
            // the current index is.
            bool lockedByUnit = run.DifficultyCount > 1 && !SaveManager.Data.IsDifficultyUnlocked(run.Id, 1);
            string lockedHintKey = TrialMode.IsTrial ? "trial.locked" : "run.difficulty.locked_hint";
            difficultyLabel.text = lockedByUnit ? DifficultyName(run, 0) + "\n<size=60%>" + Loc.Get(lockedHintKey) + "</size>" : DifficultyName(run, difficulty);
        }
        // Tutorial rows are always unlocked and never trial-locked; RunUnlock is consulted only
        // for other runs.
        bool unlocked = isTutorialRow || RunUnlock.IsUnlocked(run);
        bool trialLocked = !isTutorialRow && RunUnlock.IsTrialLocked(run);
        if (!unlocked && statusLabel != null)
        {
            // Replaces the stats text on locked runs. A trial lock wins; otherwise the text shows
            // progress toward the required run, as best wave or as extraction count, whichever
            // RunUnlock.UsesBestWave selects.
            statusLabel.text = trialLocked
                ? Loc.Get("trial.locked")
                : RunUnlock.UsesBestWave(run)
                    ? Loc.Get("run.row.locked_wave", run.RequiredRun.LocalizedName, RunUnlock.GetBestWave(run), run.RequiredBestWave)
                    : Loc.Get("run.row.locked", run.RequiredRun.LocalizedName, RunUnlock.GetExtractions(run), run.RequiredExtractions);
        }
        RenderRecon(unlocked, trialLocked);
        if (difficultyButton != null)
        {
            // Hidden on locked runs, so CycleDifficulty can only be reached from an unlocked row.
            difficultyButton.gameObject.SetActive(unlocked);
        }
        // 新しい見た目。背景は暗い色のままにして、状態は縦線と文字の色で伝える
        if (theme != null)
        {
            if (background != null)
            {
                background.color = unlocked ? theme.InstrumentButtonColor : theme.InstrumentPanelColor;
            }
            if (statusAccent != null)
            {
                statusAccent.color = unlocked ? theme.AccentColor : theme.DisabledColor;
            }
            if (statusLabel != null)
            {
                // Gray when locked, OK color once this difficulty has at least one clear (or the
                // tutorial is done), accent color otherwise.
                statusLabel.color = !unlocked ? theme.DisabledColor : (clears > 0 ? theme.OkColor : theme.AccentColor);
            }
        }
        else if (background != null)
        {
            // Without a theme, run rows use only the playable and locked colors; clearedColor is
            // used by stage rows alone.
            background.color = unlocked ? playableColor : lockedColor;
        }
        if (button != null)
        {
            button.interactable = unlocked;
        }
    }

    private void RenderRecon(bool unlocked, bool trialLocked)
    {
        if (bossLabel != null)
        {
            // Locked runs get a generic locked line instead of any run detail. Unlocked runs use
            // the recon summary key, or keep the text RenderRun just wrote when that key is empty.
            string summary = !unlocked
                ? Loc.Get(trialLocked ? "trial.recon.row_locked" : "run.recon.row_locked")
                : (string.IsNullOrEmpty(run.ReconSummaryKey) ? bossLabel.text : Loc.Get(run.ReconSummaryKey));
            if (run.IsFinalChapter && theme != null)
            {
                // The final-chapter tag is prepended as TextMeshPro rich text in the theme's
                // danger color, so it only appears when a theme is set.
                summary = "<color=#" + ColorUtility.ToHtmlStringRGB(theme.DangerColor) + ">" + Loc.Get("run.recon.final") + "</color>   " + summary;
            }
            bossLabel.text = summary;
        }
        if (thumbnail != null)
        {
            // Locked runs show the redacted image when there is one, and the normal image
            // otherwise. With no sprite at all the thumbnail is disabled. Locked thumbnails are
            // also tinted gray.
            Sprite image = unlocked || run.ReconRedactedImage == null ? run.ReconImage : run.ReconRedactedImage;
            thumbnail.sprite = image;
            thumbnail.enabled = image != null;
            thumbnail.color = unlocked ? Color.white : new Color(.55f, .55f, .55f);
        }
        if (lockIcon != null)
        {
            lockIcon.gameObject.SetActive(!unlocked);
        }
    }

    public void Render()
    {
        // Run mode takes priority. With neither run nor stage set, as on an OnEnable before any
        // setup call, nothing in the UI is touched.
        if (run != null)
        {
            RenderRun();
            return;
        }

        if (stage == null)
        {
            return;
        }

        bool cleared = StageProgress.IsCleared(stage);
        bool playable = StageProgress.IsPlayable(catalog, stage);

        if (nameLabel != null)
        {
            nameLabel.text = Loc.Get(stage.NameKey);
        }

        if (statusLabel != null)
        {
            // Cleared is checked first, so it wins over playable.
            string statusKey = cleared ? "stage.status.cleared" :
                playable ? "stage.status.playable" : "stage.status.locked";
            statusLabel.text = Loc.Get(statusKey);
        }

        if (bossLabel != null)
        {
            BossData boss = stage.UnlockBoss;
            // The boss name stays hidden as ??? until the stage is cleared, and also when the
            // stage has no unlock boss.
            string bossName = cleared && boss != null ? Loc.GetDisplayName(boss) : "???";
            bossLabel.text = Loc.Get("stage.boss", bossName);
        }

        // UiTheme があれば、新しい見た目で行を塗り分ける(縦線・文字の色で状態を出す)
        if (theme != null)
        {
            Color statusColor = cleared ? theme.OkColor : playable ? theme.AccentColor : theme.DisabledColor;
            if (background != null)
            {
                // Background brightness follows playable only, while the accent bar and status
                // text use the three-way cleared, playable or locked color.
                background.color = playable ? theme.InstrumentButtonColor : theme.InstrumentPanelColor;
            }
            if (statusAccent != null)
            {
                statusAccent.color = statusColor;
            }
            if (statusLabel != null)
            {
                statusLabel.color = statusColor;
            }
        }
        else if (background != null)
        {
            background.color = cleared ? clearedColor :
                playable ? playableColor : lockedColor;
        }

        if (button != null)
        {
            button.interactable = playable;
        }
    }

    private void OnClicked()
    {
        // Unlock state is checked again here, separately from button.interactable. Tutorial rows
        // start the run at once, while other runs go to PrepareRun with the chosen difficulty. Run
        // rows return even when locked, so they never reach the stage path.
        if (run != null)
        {
            if (owner != null && (isTutorialRow || RunUnlock.IsUnlocked(run)))
            {
                if (isTutorialRow)
                {
                    owner.StartRun(run, difficulty);
                }
                else
                {
                    owner.PrepareRun(run, difficulty);
                }
            }
            return;
        }

        if (owner != null && stage != null && StageProgress.IsPlayable(catalog, stage))
        {
            owner.StartStage(stage);
        }
    }
}
