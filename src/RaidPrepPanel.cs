/*
 * Shows the raid chosen in RaidPrepSelection with its map, difficulty, records and wave scale,
 * along with the start-wave chips and the squad members, and starts the sortie. OnEnable first
 * records which start points are new, then renders and flashes the new chips; a language change
 * renders again. Chip clicks write the start wave back to RaidPrepSelection. The sortie runs
 * through an optional story, a save, an optional transition and finally StageLauncher, while
 * isLaunching blocks repeat presses throughout. Leaving the screen goes only through GameEvents.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 出撃準備画面。
/// ステージセレクトで選んだレイドの情報、出撃メンバー、開始点のふだを見せ、出撃ではそのステージへ行く。
/// ほかの画面を直に叩かない。
/// </summary>
public class RaidPrepPanel : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("【SQ-2】管理可能戦力の設定(Assets/Data/ForceConfig)")]
    [SerializeField] private ForceConfig forceConfig;
    [Tooltip("色を取る UiTheme")]
    [SerializeField] private UiTheme theme;

    [Header("レイドの情報")]
    [Tooltip("レイドの名前")]
    [SerializeField] private TMP_Text raidValue;
    [Tooltip("マップの名前")]
    [SerializeField] private TMP_Text mapValue;
    [Tooltip("難易度")]
    [SerializeField] private TMP_Text difficultyValue;
    [Tooltip("最高到達ウェーブと踏破回数")]
    [SerializeField] private TMP_Text recordValue;
    [Tooltip("ウェーブの数と、撤退ポイントの間隔")]
    [SerializeField] private TMP_Text scaleValue;

    [Header("【FB-5】始めるウェーブ")]
    [Tooltip("始めるウェーブ(と、足される開始資金)")]
    [SerializeField] private TMP_Text startWaveValue;
    [Tooltip("【SR-1】次に開く開始点のひとこと(すべて開いていれば、そう書く)")]
    [SerializeField] private TMP_Text startWaveNextText;
    [Tooltip("【SR-1】開始点の札を入れる親(Horizontal Layout Group 付き)")]
    [SerializeField] private Transform startWaveContainer;
    [Tooltip("【SR-1】開始点の札の見本(非表示にしておき、開始点の数だけ複製して使う)")]
    [SerializeField] private StartWaveChip startWaveChipTemplate;

    [Header("出撃メンバー")]
    [Tooltip("メンバーの見出しの横に出す、使用戦力 / 運用可能戦力")]
    [SerializeField] private TMP_Text memberCountText;
    [Tooltip("メンバーの札を入れる親(Grid Layout Group 付き)")]
    [SerializeField] private Transform memberContainer;
    [Tooltip("メンバーの札の見本(非表示にしておき、人数分だけ複製して使う)")]
    [SerializeField] private RaidPrepMemberTile memberTemplate;
    [Tooltip("【SQ-2】メンバーの下のひとこと。上限を超えている時は警告に変える")]
    [SerializeField] private TMP_Text noteText;

    [Header("ボタン")]
    [SerializeField] private Button backButton;
    [SerializeField] private Button sortieButton;
    [Tooltip("【SQ-2】部隊編成の画面を開くボタン")]
    [SerializeField] private Button squadButton;

    /// <summary>
    /// Tiles and chips are pooled: the lists only grow, and entries past the current count are
    /// hidden rather than destroyed.
    /// </summary>
    readonly List<RaidPrepMemberTile> tiles = new List<RaidPrepMemberTile>();
    readonly List<StartWaveChip> chips = new List<StartWaveChip>();
    /// <summary>
    /// Start waves newly opened since the last visit. CollectNewStarts fills this set, and
    /// RenderChips and FlashNewStarts read it.
    /// </summary>
    readonly HashSet<int> newStarts = new HashSet<int>();

    const float InfoLabelWidth = 230f; // 数字の欄の横幅

    /// <summary>
    /// True from a sortie press until a launch fails. While it is set, chip clicks return early and
    /// Render keeps the sortie button off.
    /// </summary>
    bool isLaunching;

    void Awake()
    {
        // 情報の欄をひとつの矩形で囲む。
        if (raidValue != null && scaleValue != null)
        {
            // The info area from raidValue down to scaleValue is marked as one rectangle for
            // tutorial highlights.
            TutorialAnchor.MarkArea(raidValue.rectTransform, scaleValue.rectTransform,
                TutorialHighlightTarget.PrepInfo, "GuideInfoArea", InfoLabelWidth);
        }

        TutorialAnchor.Mark(memberContainer, TutorialHighlightTarget.PrepMembers);
        TutorialAnchor.Mark(squadButton, TutorialHighlightTarget.PrepSquadButton);
        TutorialAnchor.Mark(sortieButton, TutorialHighlightTarget.PrepSortieButton);
    }

    void OnEnable()
    {
        Loc.OnLanguageChanged += Render;

        if (backButton != null)
            backButton.onClick.AddListener(HandleBackClicked);

        if (sortieButton != null)
            sortieButton.onClick.AddListener(HandleSortieClicked);

        if (squadButton != null)
            squadButton.onClick.AddListener(HandleSquadClicked);

        // Reset on every enable so that a reopened panel accepts a sortie press again.
        isLaunching = false;
        // Order matters here: new starts must be known before Render builds the chips, and the
        // chips must exist before FlashNewStarts runs.
        CollectNewStarts();
        Render();
        FlashNewStarts();
    }

    void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;

        if (backButton != null)
            backButton.onClick.RemoveListener(HandleBackClicked);

        if (sortieButton != null)
            sortieButton.onClick.RemoveListener(HandleSortieClicked);

        if (squadButton != null)
            squadButton.onClick.RemoveListener(HandleSquadClicked);
    }

    void HandleChipClicked(StartWaveChip chip)
    {
        RunConfig run = RaidPrepSelection.Run;

        if (run == null || isLaunching || chip == null)
            return;

        // Only a wave among the open options is accepted, so a press on a locked chip changes
        // nothing.
        if (!RunStartWave.GetOptions(run, RaidPrepSelection.Difficulty).Contains(chip.Wave))
            return;

        RaidPrepSelection.SetStartWave(chip.Wave);
        RenderStartWave(run);
    }

    /// <summary>
    /// まだ見ていない開始点を集め、いま開いている点までを見たものとして記録する。
    /// 初出撃(記録なし)はしるしを出さない。
    /// </summary>
    void CollectNewStarts()
    {
        // Cleared first so that a run without a record shows no marks.
        newStarts.Clear();

        RunConfig run = RaidPrepSelection.Run;

        if (run == null || SaveManager.Data == null)
            return;

        int difficulty = RaidPrepSelection.Difficulty;
        RunRecordEntry record = SaveManager.Data.GetRunRecord(run.Id);

        if (record == null)
            return;

        int seen = record.GetSeenStartWave(difficulty);
        int first = 1;

        foreach (int start in RunStartWave.GetOptions(run, difficulty))
        {
            // Wave 1 is never marked new. With seen at 5 and options 1, 5 and 10, only 10 is
            // marked.
            if (start > 1 && start > seen)
                newStarts.Add(start);

            first = Mathf.Max(first, start);
        }

        // The highest open start is stored as seen, so a mark shows only on the first visit after
        // that point opens.
        record.MarkSeenStartWave(difficulty, first);
    }

    void FlashNewStarts()
    {
        foreach (StartWaveChip chip in chips)
        {
            if (chip.gameObject.activeSelf && newStarts.Contains(chip.Wave))
                chip.StartFlash();
        }
    }

    void RenderStartWave(RunConfig run)
    {
        int difficulty = RaidPrepSelection.Difficulty;
        List<int> options = RunStartWave.GetOptions(run, difficulty);
        List<int> allStarts = RunStartWave.GetAllStarts(run);
        // The stored start wave is clamped to the open points and written back, so a start that no
        // longer fits falls back to a valid one before display and launch.
        int selected = RunStartWave.Clamp(run, difficulty, RaidPrepSelection.StartWave);

        RaidPrepSelection.SetStartWave(selected);

        if (startWaveValue != null)
        {
            int bonusFunds = RunStartWave.GetBonusFunds(run, selected);
            // A run with one start point shows the fixed text. Otherwise, a start above 1 shows
            // the value with its bonus funds, and at wave 1 the text depends on whether other
            // points are open.
            string key = allStarts.Count <= 1
                ? "prep.start_wave.fixed"
                : (selected > 1 ? "prep.start_wave.value" : (options.Count > 1 ? "prep.start_wave.first" : "prep.start_wave.first_only"));

            startWaveValue.text = Loc.Get(key, selected, bonusFunds);
            startWaveValue.color = selected > 1 && theme != null ? theme.AccentColor : (theme != null ? theme.TextColor : Color.white);
        }

        if (startWaveNextText != null)
        {
            // 次に開く点は、まだ開いていない最初の点。
            int nextStart = 0;

            // The first entry of allStarts that is not in options is the next one to open; 0 means
            // all of them are open.
            foreach (int start in allStarts)
            {
                if (!options.Contains(start))
                {
                    nextStart = start;
                    break;
                }
            }

            // A run with at most one start point shows no next text.
            startWaveNextText.text = allStarts.Count <= 1
                ? string.Empty
                : (nextStart > 0
                    ? Loc.Get("prep.start_wave.next", nextStart, RunStartWave.GetUnlockWave(nextStart))
                    : Loc.Get("prep.start_wave.all"));
        }

        RenderChips(allStarts, options, selected);
    }

    /// <summary>
    /// 開始点の札をならべる。開いている点の札は押して選び直せ、開けていない点の札は押せない。
    /// </summary>
    void RenderChips(List<int> allStarts, List<int> options, int selected)
    {
        if (startWaveContainer == null || startWaveChipTemplate == null)
            return;

        // The template stays hidden, and only its clones are shown.
        startWaveChipTemplate.gameObject.SetActive(false);

        while (chips.Count < allStarts.Count)
        {
            StartWaveChip chip = Instantiate(startWaveChipTemplate, startWaveContainer, false);
            chip.name = $"StartWave_{chips.Count}";
            chips.Add(chip);
            // The listener is added once, when the chip is made, and it captures that chip, whose
            // wave SetState sets again on each render.
            chip.Button.onClick.AddListener(() => HandleChipClicked(chip));
        }

        for (int i = 0; i < chips.Count; i++)
        {
            bool active = i < allStarts.Count;
            chips[i].gameObject.SetActive(active);

            if (active)
            {
                int start = allStarts[i];
                // The selected state wins over open, and any start not in options is shown as
                // locked.
                StartWaveChip.ChipState state = start == selected ? StartWaveChip.ChipState.Selected
                    : (options.Contains(start) ? StartWaveChip.ChipState.Open : StartWaveChip.ChipState.Locked);

                chips[i].SetState(start, state, newStarts.Contains(start), theme);
            }
        }
    }

    void Render()
    {
        RunConfig run = RaidPrepSelection.Run;

        if (run == null)
        {
            if (sortieButton != null)
                sortieButton.interactable = false;

            return;
        }

        // The difficulty index is clamped to the run's range for the labels and records. For
        // example, index 3 on a run with 2 difficulties reads difficulty 1, and a run with 0
        // difficulties gives 0.
        int difficulty = Mathf.Min(RaidPrepSelection.Difficulty, Mathf.Max(0, run.DifficultyCount - 1));
        RunDifficultyData diff = run.GetDifficulty(difficulty);
        RunRecordEntry record = SaveManager.Data.GetRunRecord(run.Id);
        MapData map = run.BaseStage != null ? run.BaseStage.Map : null;

        if (raidValue != null)
            raidValue.text = run.LocalizedName;

        if (mapValue != null)
            mapValue.text = map != null ? Loc.Get(map.NameKey) : "-";

        if (difficultyValue != null)
            difficultyValue.text = Loc.Get(diff != null ? diff.NameKey : "run.difficulty.normal");

        if (recordValue != null)
        {
            // Without a record, the best wave and the clear count both show as 0.
            int best = record != null ? record.GetBestWave(difficulty) : 0;
            int count = record != null ? record.GetCompletedCount(difficulty) : 0;
            recordValue.text = Loc.Get("run.row.stats", best, count);
        }

        if (scaleValue != null)
            scaleValue.text = Loc.Get("run.row.info", run.MaxWaves, run.RetreatInterval);

        RenderStartWave(run);
        bool memberValid = RenderMembers();

        // The sortie button needs no launch in progress, an unlocked run and a valid squad.
        if (sortieButton != null)
            sortieButton.interactable = !isLaunching && RunUnlock.IsUnlocked(run) && memberValid;
    }

    /// <summary>
    /// このレイドで使う出撃メンバーを並べ、編成が出撃できる形かを返す。
    /// 上限は自動で変えない。
    /// </summary>
    bool RenderMembers()
    {
        List<UnitData> members = SquadService.GetMembers(forceConfig);
        int used = SquadService.GetUsed(forceConfig);
        int capacity = SquadService.GetCapacity(forceConfig);
        bool valid = SquadService.IsValid(forceConfig);
        // over sets the count color and chooses the note text, while the note color follows
        // IsValid, so the two checks are made separately.
        bool over = used > capacity;
        Color warn = theme != null ? theme.DangerColor : Color.red;

        if (memberCountText != null)
        {
            memberCountText.text = Loc.Get("squad.used", used, capacity);
            memberCountText.color = over ? warn : (theme != null ? theme.TextColor : Color.white);
        }

        if (noteText != null)
        {
            // The over-capacity warning comes first, then the empty-squad warning, then the normal
            // note.
            noteText.text = over ? Loc.Get("squad.warning_over", used - capacity)
                : members.Count == 0 ? Loc.Get("squad.warning_empty")
                : Loc.Get("prep.note");
            noteText.color = valid ? (theme != null ? theme.SubTextColor : Color.gray) : warn;
        }

        // Without a container or a template, the tiles are skipped but validity is still returned.
        if (memberContainer == null || memberTemplate == null)
            return valid;

        memberTemplate.gameObject.SetActive(false);

        while (tiles.Count < members.Count)
        {
            RaidPrepMemberTile tile = Instantiate(memberTemplate, memberContainer, false);
            tile.name = $"Member_{tiles.Count}";
            tiles.Add(tile);
        }

        for (int i = 0; i < tiles.Count; i++)
        {
            bool active = i < members.Count;
            tiles[i].gameObject.SetActive(active);

            if (active)
                tiles[i].SetUnit(members[i], SquadService.GetCount(forceConfig, members[i]));
        }

        return valid;
    }

    void HandleBackClicked()
    {
        GameEvents.RaiseHomeBackRequested();
    }

    void HandleSquadClicked()
    {
        // 出撃準備画面は出口にしない。部隊の画面から戻ってくると、選んだレイドは残っている。
        GameEvents.RaiseHomeScreenRequested(HomeScreenId.Squad);
    }

    void HandleSortieClicked()
    {
        RunConfig run = RaidPrepSelection.Run;

        // The same checks as the button state are made again here, because a press can arrive
        // before the next Render.
        if (isLaunching || run == null || !RunUnlock.IsUnlocked(run) || !SquadService.IsValid(forceConfig))
            return;

        int difficulty = RaidPrepSelection.Difficulty;

        // 起動が直前にもう一度 RaidPrepSelection を読み直し、そのとき検証する。
        isLaunching = true;

        // Disabling the button, with isLaunching just set, keeps a second press during the story
        // or transition from starting another sortie.
        if (sortieButton != null)
            sortieButton.interactable = false;

        // 出撃前の演出があれば、その終わりに出撃へ入る。
        if (GameEvents.RaiseStoryRequested(StoryEventKind.PreSortie, () => BeginSortie(run, difficulty)))
            return;

        // 出る演出がなければ、演出のあとと同じところから入る。
        BeginSortie(run, difficulty);
    }

    /// <summary>
    /// セーブ → 演出 → 起動、の順で出撃する。
    /// </summary>
    void BeginSortie(RunConfig run, int difficulty)
    {
        // このあとの演出が終わるのを待たずに保存する。
        SaveManager.AutoSave("出撃(" + run.Id + ")");

        // A false result from SortieTransition.Play means no transition ran, so Launch is called
        // directly below; otherwise the transition calls Launch when it ends.
        if (SortieTransition.Play(() => Launch(run, difficulty)))
            return;

        // 演出を出せなければ、演出なしで起動する。
        Launch(run, difficulty);
    }

    /// <summary>
    /// 始めるウェーブを RaidPrepSelection から読み直し、開いている点に収めて起動へ渡す。
    /// </summary>
    bool Launch(RunConfig run, int difficulty)
    {
        int start = RunStartWave.Clamp(run, difficulty, RaidPrepSelection.StartWave);
        // isLaunching takes the launch result, so a failed launch clears it and turns the sortie
        // button back on.
        isLaunching = StageLauncher.LaunchRun(run, difficulty, start);

        if (sortieButton != null)
            sortieButton.interactable = !isLaunching;

        return isLaunching;
    }
}
