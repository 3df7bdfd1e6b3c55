/*
 * Lists the places a player can deploy to in a panel on the home screen and starts the one they
 * pick. When a run catalog is assigned, it lists raids with the tutorial row first and a
 * boss-shard progress text below them. Otherwise it lists the stages from the stage catalog, with
 * map headers between them. Opening, closing and going back are first offered to the home-screen
 * switcher through GameEvents, and this panel only acts on its own when nobody handles the
 * request. The rows are built once on the first open and redrawn on every open. The isStarting
 * flag keeps any launch from starting twice.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ホームの「STAGE SELECT」で開く、出撃先を並べて選ばせる画面。
///
/// runCatalog が設定されていればレイド(チュートリアルは先頭)を並べ、
/// 無ければ StageCatalog のステージをマップ名の見出しつきで並べる。
/// </summary>
public class StageSelectController : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("全ステージの一覧(Assets/Data/Stages/StageCatalog)")]
    [SerializeField]
    private StageCatalog catalog;

    [Tooltip("【R-6】出撃できるレイドの一覧。設定されていれば、ステージの代わりにレイドを並べる")]
    [SerializeField]
    private RunCatalog runCatalog;

    [Header("部品")]
    [Tooltip("開いたり閉じたりするパネル")]
    [SerializeField]
    private GameObject panel;

    [Tooltip("行と見出しを入れる親(Vertical Layout Group 付き)")]
    [SerializeField]
    private Transform listContainer;

    [Tooltip("ステージの行の見本。非表示にしておき、ステージの数だけ複製して使う")]
    [SerializeField]
    private StageSelectRow rowTemplate;

    [Tooltip("マップ名の見出しの見本。非表示にしておき、マップの数だけ複製して使う")]
    [SerializeField]
    private TMP_Text mapHeaderTemplate;

    [Tooltip("パネルを閉じるボタン")]
    [SerializeField]
    private Button backButton;

    [Tooltip("【RV-2】右の偵察記録。行にマウスを乗せたレイドを出す。空なら出さない(前の見た目のまま)")]
    [SerializeField]
    private RaidReconPanel reconPanel;

    [Tooltip("【RV-2】ボスの欠片の一覧の高さ。窓を2列にして左の列が短くなったので、行の下に収まる高さにする(仮置き)")]
    [SerializeField]
    [Min(40f)]
    private float shardListHeight = 200f;

    private readonly List<StageSelectRow> rows = new List<StageSelectRow>();
    /// <summary>
    /// Each header is kept with its map so RenderHeaders can look up the map's name again in the
    /// current language. A null map gives an empty header.
    /// </summary>
    private readonly List<(TMP_Text Text, MapData Map)> headers = new List<(TMP_Text, MapData)>();
    private bool isBuilt;
    /// <summary>
    /// Set from the launcher's result, so after a launch succeeds every later Start or Prepare call
    /// is ignored. After a failed launch the player can try again.
    /// </summary>
    private bool isStarting;

    /// <summary>ボスの欠片の集まり具合を出す欄(レイドを並べるときだけ作る。書くのは RenderShards)。</summary>
    private TMP_Text shardLabel;

    private void Awake()
    {
        if (panel != null)
        {
            // The panel starts hidden and is only shown through OpenPanel.
            panel.SetActive(false);
        }
    }

    /// <summary>
    /// チュートリアルのレイドがあり、まだ勧めるべきときは、チュートリアルへの誘いを出す。
    /// </summary>
    private void Start()
    {
        var tutorial = runCatalog != null ? runCatalog.TutorialRun : null;
        if (tutorial != null && TutorialProgress.ShouldOffer)
        {
            // The second argument tells the offer whether the tutorial is already in progress.
            // Accepting starts the tutorial raid directly, and declining records it as skipped.
            TutorialOfferPanel.Create(rowTemplate != null ? rowTemplate.Theme : null,
                TutorialProgress.State == TutorialState.InProgress,
                () => StartRun(tutorial), () => TutorialProgress.MarkSkipped());
        }
    }

    /// <summary>
    /// 言語が変わったら見出しの文字を引き直す(行は StageSelectRow が自分で引き直す)。
    /// </summary>
    private void OnEnable()
    {
        Loc.OnLanguageChanged += RenderHeaders;
        // Subscriptions are removed in OnDisable in the same pairs, so a disabled controller does
        // not react to language or screen changes.
        GameEvents.OnHomeScreenChanged += HandleHomeScreenChanged;
        if (backButton != null)
        {
            backButton.onClick.AddListener(HandleBackClicked);
        }
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= RenderHeaders;
        GameEvents.OnHomeScreenChanged -= HandleHomeScreenChanged;
        if (backButton != null)
        {
            backButton.onClick.RemoveListener(HandleBackClicked);
        }
    }

    /// <summary>
    /// 「STAGE SELECT」ボタンに割り当てる(画面の切り替えが引き受けたら、そちらに任せる)。
    /// </summary>
    public void Open()
    {
        // A true result means the screen switcher took the request and will call back through
        // HandleHomeScreenChanged. Opening here as well would open the panel twice.
        if (GameEvents.RaiseHomeScreenRequested(HomeScreenId.RaidSelect))
        {
            return;
        }

        OpenPanel();
    }

    private void HandleHomeScreenChanged(HomeScreenId screen)
    {
        // Nothing happens when the panel is already in the requested state, so a repeated
        // RaidSelect event does not redraw the rows.
        bool isOpen = panel != null && panel.activeSelf;
        if (screen == HomeScreenId.RaidSelect && !isOpen)
        {
            OpenPanel();
            return;
        }

        if (screen != HomeScreenId.RaidSelect && isOpen)
        {
            Close();
        }
    }

    private void HandleBackClicked()
    {
        // Back is handled locally only when nobody else takes the request.
        if (!GameEvents.RaiseHomeBackRequested())
        {
            Close();
        }
    }

    private void OpenPanel()
    {
        if (panel == null)
        {
            Debug.LogError("[ステージ選択] Panel が未設定です。", this);
            return;
        }

        BuildIfNeeded();
        foreach (var row in rows)
        {
            row.Render();
        }
        // This also redraws the shard text, so its counts are current each time the panel opens.
        RenderHeaders();
        panel.SetActive(true);
        // This runs after SetActive, so the recon panel fills in while the list is visible.
        ShowDefaultRecon();
    }

    /// <summary>行から。その行の上に指が乗ったときに呼ぶ(行側が呼ぶ)。</summary>
    public void ShowRecon(RunConfig run, int difficulty, bool isTutorial)
    {
        if (reconPanel != null)
        {
            reconPanel.Show(run, difficulty, isTutorial);
        }
    }

    /// <summary>開いた直後は、いちばん下の遊べるレイドの行を出す(無ければ先頭の行)。</summary>
    private void ShowDefaultRecon()
    {
        if (reconPanel == null || rows.Count == 0)
        {
            return;
        }
        // The list is searched from the bottom. For example, with rows [tutorial, A playable, B
        // locked], B is skipped and A is shown. If no row qualifies, the first row is shown, which
        // may be the tutorial.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            if (rows[i] != null && rows[i].IsPlayableRun && !rows[i].IsTutorialRow)
            {
                rows[i].ShowInRecon();
                return;
            }
        }
        rows[0].ShowInRecon();
    }

    public void Close()
    {
        if (panel != null)
        {
            panel.SetActive(false);
        }
    }

    public void StartStage(StageData stage)
    {
        if (isStarting)
        {
            return;
        }
        isStarting = StageLauncher.Launch(stage);
    }

    /// <summary>
    /// レイドを始める前の準備(行のボタンから)。選びを RaidPrepSelection へ渡して準備画面へ移る。
    /// 準備画面へ移れなければ、そのまま始める。
    /// </summary>
    public void PrepareRun(RunConfig run, int difficulty = 0)
    {
        if (run == null || isStarting)
        {
            return;
        }
        RaidPrepSelection.Select(run, difficulty);
        if (!GameEvents.RaiseHomeScreenRequested(HomeScreenId.RaidPrep))
        {
            // When no preparation screen takes the request, the raid starts right away with the
            // same difficulty.
            StartRun(run, difficulty);
        }
    }

    public void StartRun(RunConfig run, int difficulty = 0)
    {
        if (isStarting)
        {
            return;
        }
        // 味方チーム1つで始める
        isStarting = StageLauncher.LaunchRun(run, difficulty, 1);
    }

    private void BuildIfNeeded()
    {
        if (isBuilt)
        {
            return;
        }
        // The flag is set before the references are checked, so a missing reference is reported
        // once and later opens do not try to build again.
        isBuilt = true;

        if ((catalog == null && runCatalog == null) || listContainer == null || rowTemplate == null)
        {
            Debug.LogError("[ステージ選択] Catalog(または Run Catalog) / List Container / Row Template のどれかが未設定です。", this);
            return;
        }

        // The templates stay hidden so that only their active clones show up in the list.
        rowTemplate.gameObject.SetActive(false);
        if (mapHeaderTemplate != null)
        {
            mapHeaderTemplate.gameObject.SetActive(false);
        }

        // レイドを並べる
        if (runCatalog != null)
        {
            // チュートリアルは一覧の最初に、特別な行として置く
            if (runCatalog.TutorialRun != null)
            {
                var tutorialRow = Instantiate(rowTemplate, listContainer, false);
                tutorialRow.name = "RunRow_" + runCatalog.TutorialRun.Id;
                tutorialRow.SetupTutorialRun(runCatalog.TutorialRun, this);
                tutorialRow.gameObject.SetActive(true);
                rows.Add(tutorialRow);
            }

            // Null entries are skipped, so the row count can be lower than the catalog's length.
            foreach (var run in runCatalog.Runs)
            {
                if (run == null)
                {
                    continue;
                }
                var row = Instantiate(rowTemplate, listContainer, false);
                row.name = "RunRow_" + run.Id;
                row.SetupRun(run, this);
                row.gameObject.SetActive(true);
                rows.Add(row);
            }

            // ボスの欠片の集まり具合を出す欄を行の下に作る(ここではまだ書かない。書くのは RenderShards)
            if (mapHeaderTemplate != null && catalog != null)
            {
                shardLabel = Instantiate(mapHeaderTemplate, listContainer, false);
                shardLabel.name = "ShardList";
                shardLabel.gameObject.SetActive(true);
                shardLabel.alignment = TextAlignmentOptions.TopLeft;
                shardLabel.enableAutoSizing = false;
                shardLabel.textWrappingMode = TextWrappingModes.Normal;
                shardLabel.rectTransform.sizeDelta = new Vector2(
                    shardLabel.rectTransform.sizeDelta.x, shardListHeight);
                // LayoutElement を噛ませないと Vertical Layout Group に高さを潰される
                var shardLayout = shardLabel.gameObject.AddComponent<LayoutElement>();
                shardLayout.minHeight = shardListHeight;
                shardLayout.preferredHeight = shardListHeight;
            }

            Debug.Log($"[ステージ選択] レイドを {rows.Count}つ並べました。", this);
            // In raid mode the stage list is never built and no map headers are made.
            return;
        }

        MapData previous = null;
        bool isFirst = true;
        // Execution reaches this point only when runCatalog is null, so the earlier check ensures
        // catalog is not null here.
        foreach (var stage in catalog.Stages)
        {
            if (stage == null)
            {
                continue;
            }

            // Headers group only consecutive stages. Maps A, A, B, A give three headers: A, B and
            // A again. Null stages are skipped without resetting previous.
            if (mapHeaderTemplate != null && (isFirst || stage.Map != previous))
            {
                var header = Instantiate(mapHeaderTemplate, listContainer, false);
                header.name = "MapHeader_" + (stage.Map != null ? stage.Map.Id : "none");
                header.gameObject.SetActive(true);
                headers.Add((header, stage.Map));
            }
            previous = stage.Map;
            isFirst = false;

            var row = Instantiate(rowTemplate, listContainer, false);
            row.name = "StageRow_" + stage.Id;
            row.Setup(stage, catalog, this);
            row.gameObject.SetActive(true);
            rows.Add(row);
        }

        Debug.Log($"[ステージ選択] ステージを {rows.Count}つ並べました。", this);
    }

    /// <summary>
    /// ボスの欠片がどこまで集まったかを書く(ステージで解放されるボスごとに1行。加入済みのボスは加入済みと出す)。
    /// </summary>
    private void RenderShards()
    {
        if (shardLabel == null || catalog == null)
        {
            return;
        }
        StringBuilder sb = new StringBuilder(Loc.Get("home.shards.title"));
        // Several stages can unlock the same boss, so the set keeps one line per boss, in the
        // order each boss first appears.
        HashSet<BossData> seenBosses = new HashSet<BossData>();
        foreach (var stage in catalog.Stages)
        {
            BossData boss = stage != null ? stage.UnlockBoss : null;
            if (boss == null || !seenBosses.Add(boss))
            {
                continue;
            }
            bool isUnlocked = SaveManager.Data.IsBossUnlocked(boss.Id);
            string bossName = Loc.GetDisplayName(boss);
            // An unlocked boss shows its name with the joined label. Otherwise the line is built
            // from the boss name, the shards collected and the shards required.
            sb.Append('\n').Append(isUnlocked
                ? bossName + "  " + Loc.Get("home.shards.joined")
                : Loc.Get("home.shards.line", bossName,
                    SaveManager.Data.GetBossShards(boss.Id), boss.ShardsRequired));
        }
        shardLabel.text = sb.ToString();
    }

    /// <summary>見出しと欠片の欄を現在の言語で書き直す。</summary>
    private void RenderHeaders()
    {
        // 言語が変われば欠片の欄の文字も変わるので、ここでも書き直す
        RenderShards();
        foreach (var (text, map) in headers)
        {
            if (text != null)
            {
                // Each header's text is looked up again from its map's name key, which is why the
                // headers list keeps the map next to the text.
                text.text = map != null ? Loc.Get(map.NameKey) : string.Empty;
            }
        }
    }
}
