/*
 * Builds the upgrade screen's left-hand unit list from the serialized units followed by each
 * catalog boss. It keeps one selected unit in sync across the upgrade row, stats panel, outfit
 * switcher, preview stage and finisher viewer. Start creates the buttons, prepares every model
 * once and picks the first unit. Until Start finishes, the started flag is false, and requests
 * through SelectRequested and OpenBondMotions are stored and replayed at its end. Select is the
 * only path that changes the selection, and canGreet decides whether a change plays the switch
 * animation, placement voice and greeting motion.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 強化画面の司令塔(11章)。
///   左: ユニット選択ボタンの一覧 / 中央: 選んだユニットの回転モデル /
///   右: 強化の行(24章)。
/// データは、シーンに並べた UnitData アセットの配列から、上から順に並ぶ(ボスは Catalog から後ろに足す)。
/// </summary>
public class UpgradeScreenController : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("強化画面に出す通常のユニット(AR・SMG など)。上から順に左の一覧に並ぶ。"
           + "【S-5】ボスはここに入れない(下の Catalog から自動で足す)")]
    [SerializeField] private List<UnitData> units = new List<UnitData>();

    [Tooltip("【S-5】全ステージの一覧。各ステージのボスを、ステージの順に、通常のユニットの後ろへ自動で並べる")]
    [SerializeField] private StageCatalog catalog;

    [Header("部品")]
    [Tooltip("右側の強化の行")]
    [SerializeField] private UpgradeRowView upgradeRow;
    [Tooltip("中央のモデルを出す撮影台")]
    [SerializeField] private UnitPreviewStage previewStage;
    [Tooltip("【U-5】左側のステータスの表示。空でもよい")]
    [SerializeField] private UnitStatsPanelView statsPanel;
    [Tooltip("【UQ-5】ユニットを選び直した時の、紙の入れ替わりの演出。空でもよい")]
    [SerializeField] private RecordSwitchAnimator switchAnimator;
    [Tooltip("【X-6】モデルの下の、服を切り替える部品。空でもよい(空なら服は変えられない)")]
    [SerializeField] private OutfitSwitcherView outfitSwitcher;

    [Tooltip("【FV-1】フィニッシャーを見る鑑賞モード。空でもよい(空なら見られない)")]
    [SerializeField] private FinisherViewer finisherViewer;

    [Tooltip("左の一覧のボタンを入れる親(Vertical Layout Group 付き)")]
    [SerializeField] private Transform buttonContainer;
    [Tooltip("左の一覧のボタンの見本。非表示にしておき、ユニットの数だけ複製して使う")]
    [SerializeField] private UnitSelectButton buttonTemplate;

    /// <summary>
    /// Last unit passed to Select; the equality check in Select ignores a repeated selection of the
    /// same unit.
    /// </summary>
    private UnitData selected;
    private bool canGreet;   // 画面が開く前は、喜ぶ動きをさせない(撮影台の Start より後に動くため)
    /// <summary>
    /// Spawned list buttons in display order; a button's index plus one is the record number shown
    /// in the stats panel.
    /// </summary>
    private readonly List<UnitSelectButton> buttons = new List<UnitSelectButton>();

    private void Awake()
    {
        TutorialAnchor.Mark(buttonContainer, TutorialHighlightTarget.UpgradeUnitList);
        TutorialAnchor.Mark(upgradeRow, TutorialHighlightTarget.UpgradeRows);
    }

    // 一覧ができた後に画面が開き直された時も、戻るまでの時間を測る
    private void OnEnable()
    {
        // Unity calls OnEnable before Start on first activation, when buttons is still empty, so
        // this branch only runs when the screen is enabled again after the list exists. A negative
        // SecondsSinceReturn skips it, because the code treats that as no return timing in
        // progress.
        if (buttons.Count > 0 && TrainingRangeSelection.SecondsSinceReturn >= 0f)
        {
            // 練習場から戻って来たなら、そのユニットを選び直す(一覧に無い子なら今の選択のまま)
            var returned = TrainingRangeSelection.TakeReturnUnit();
            // Only a unit that has a button is reselected; otherwise the current selection stays.
            if (returned != null && buttons.Exists(b => b.Unit == returned))
            {
                Select(returned);
            }
            StartCoroutine(LogReturnReady());
        }
    }

    private void Start()
    {
        // If any required reference is missing, Start stops here and started stays false, so later
        // requests keep being stored instead of applied.
        if (upgradeRow == null || buttonContainer == null || buttonTemplate == null)
        {
            Debug.LogError("[強化画面] Upgrade Row / Button Container / Button Template のどれかが未設定です。", this);
            return;
        }

        buttonTemplate.gameObject.SetActive(false);   // 見本を複製するだけ(template 自体は出さない)

        // Example: units [AR, SMG, AR] with catalog bosses [B1, SMG] gives AR, SMG, B1, and button
        // order and record numbers follow that list.
        var shown = BuildShownUnits();

        foreach (var unit in shown)
        {
            if (unit == null) continue;
            // Each copy keeps the template's hidden state until the SetActive(true) below, which
            // runs after Setup has bound the unit and this controller.
            var button = Instantiate(buttonTemplate, buttonContainer, false);
            button.name = "UnitButton_" + unit.Id;
            button.Setup(unit, this);
            button.gameObject.SetActive(true);
            buttons.Add(button);
        }

        // 全ユニットのモデルを先に読み込んで作っておく(選ぶたびに作ると、1体ごとに少し止まる)
        float sinceReturn = TrainingRangeSelection.SecondsSinceReturn;
        // The stopwatch times only the Prepare call, so the log separates model preparation from
        // the scene load measured by sinceReturn.
        var prepareTimer = System.Diagnostics.Stopwatch.StartNew();
        if (previewStage != null)
        {
            previewStage.Prepare(shown);
        }
        if (sinceReturn >= 0f)
        {
            Debug.Log($"[戻る時間] シーンの読み込み〜強化画面の開始まで {sinceReturn:F2}秒 / 撮影台の準備 {prepareTimer.Elapsed.TotalSeconds:F2}秒", this);
            StartCoroutine(LogReturnReady());
        }

        // 出撃画面から戻って来たなら、そのユニットを最初から選ぶ
        var returned = TrainingRangeSelection.TakeReturnUnit();
        // The first choice goes in this order: a returned unit that is in the list, then a unit
        // requested before Start finished, then the first button. An empty list selects nothing.
        if (returned != null && buttons.Exists(b => b.Unit == returned))
        {
            Select(returned);
        }
        else if (pendingSelect != null && buttons.Exists(b => b.Unit == pendingSelect))
        {
            // 起動直後・準備中に届いていた指名(31-1)
            Select(pendingSelect);
        }
        else if (buttons.Count > 0)
        {
            Select(buttons[0].Unit);
        }

        // canGreet is still false during the first Select above, so the first selection shows no
        // switch animation, voice or greeting. Turning it on afterwards makes later picks play
        // them.
        canGreet = true;
        // Cleared even when it was not used, for example when a returned unit took priority.
        pendingSelect = null;

        // 起動直後・準備中に指名されていた絆モーション(4-4c)
        started = true;
        if (pendingBondUnit != null)
        {
            // The stored request is copied and cleared first, so it runs only once.
            var panel = pendingBondUnit;
            var closed = pendingBondClosed;
            pendingBondUnit = null;
            pendingBondClosed = null;
            OpenBondMotions(panel, closed);
        }
    }

    // 絆モーションの再生(4-4c)
    //   他画面からの指名なので、選択(選ぶと喜ぶ動きも出る)は静かに行い、
    //   そのユニットの鑑賞の絆モーションの再生を直接開く。閉じた時は onClosed。
    //   開けなかった時は、警告だけ出す。
    private bool started;
    /// <summary>
    /// Only the latest bond request made before Start is kept; an earlier one is overwritten.
    /// </summary>
    private UnitData pendingBondUnit;
    private System.Action pendingBondClosed;

    /// <summary>絆モーションを再生する(鑑賞の絆モーションの指名)。</summary>
    public void OpenBondMotions(UnitData unit, System.Action onClosed)
    {
        if (unit == null) return;

        if (!started)   // 既定の選択がまだ後から走るので、開くのは準備の後に回す
        {
            pendingBondUnit = unit;
            pendingBondClosed = onClosed;
            return;
        }

        // Select runs with canGreet off and the previous value is restored afterwards, so the
        // switch animation and greeting are skipped without changing later picks. If the unit is
        // already selected, Select does nothing and only the viewer is opened.
        bool wasCanGreet = canGreet;
        canGreet = false;   // 選び直しの演出・挨拶(ボイス・モーション)を抑える
        Select(unit);
        canGreet = wasCanGreet;

        // A missing viewer and a false result from EnterBondMotions end in the same warning;
        // onClosed is passed only to the viewer.
        if (finisherViewer == null || !finisherViewer.EnterBondMotions(onClosed))
        {
            Debug.LogWarning($"[強化画面] {unit.name} の絆モーションを開けませんでした"
                             + "(絆モーションが無いか、まだ仲間になっていません)。", this);
        }
    }

    // ---------- ユニット選択 ----------
    private UnitData pendingSelect;   // 起動直後・準備中に届いた選択要求

    /// <summary>他画面からのユニット選択。準備中なら、準備の後に選ぶ。</summary>
    public void SelectRequested(UnitData unit)
    {
        if (unit == null) return;
        // Before Start finishes, only the last requested unit is kept; Start checks that it has a
        // button before selecting it.
        if (!started)
        {
            pendingSelect = unit;   // 準備が終わってから選ぶ
            return;
        }
        Select(unit);
    }

    private IEnumerator LogReturnReady()
    {
        // Waiting one frame lets the opened screen draw its first frame before the total time is
        // logged and the timing cleared.
        yield return null;   // 開いて最初の表示まで待つ
        Debug.Log($"[戻る時間] 「戻る」を押してから、強化画面が出るまで 合計 {TrainingRangeSelection.SecondsSinceReturn:F2}秒", this);
        TrainingRangeSelection.ClearReturnTiming();
    }

    // 左の一覧に並べるユニット(30-2)。
    // ボスは「units」に入れなくても、Catalog のステージの順に自動で並ぶ。
    // 【重複】同じアセットが units と Catalog の両方に入っていても、増えない(1体だけ出る)。
    private List<UnitData> BuildShownUnits()
    {
        // Contains drops duplicates, so a unit's first occurrence decides its position; null
        // entries in units are skipped.
        var list = new List<UnitData>();
        foreach (var unit in units)
        {
            if (unit != null && !list.Contains(unit)) list.Add(unit);
        }

        // Without a catalog, the list holds only the serialized units and no bosses.
        if (catalog == null)
        {
            Debug.LogWarning("[強化画面] Catalog が未設定なので、ボスを一覧に足せません。", this);
            return list;
        }

        // Bosses are appended after all regular units, in the order GetAllBosses returns them.
        foreach (var boss in catalog.GetAllBosses())
        {
            if (!list.Contains(boss)) list.Add(boss);
        }

        return list;
    }

    /// <summary>一覧のボタンから呼ぶ(選ばれた行が光る)。</summary>
    public void Select(UnitData unit)
    {
        // Null and the current unit return early, so clicking the button that is already selected
        // refreshes no panel and repeats no animation or voice.
        if (unit == null || unit == selected) return;
        selected = unit;

        // Only the buttons whose unit matches are highlighted; all others are turned off.
        foreach (var button in buttons) button.SetSelected(button.Unit == unit);

        upgradeRow.SetUnit(unit);

        // 左のステータスの表示
        if (statsPanel != null)
        {
            // A unit without a button gives FindIndex -1, so the number shown is 0; the first
            // button shows 1.
            int number = buttons.FindIndex(b => b.Unit == unit) + 1;
            statsPanel.SetRecordNumber(number);
            statsPanel.SetUnit(unit);
        }

        // モデルの下の、服を切り替える部品
        if (outfitSwitcher != null)
        {
            outfitSwitcher.SetUnit(unit);
        }

        if (previewStage != null)
        {
            previewStage.Show(unit);
        }

        // フィニッシャーを見る鑑賞モード
        if (finisherViewer != null)
        {
            finisherViewer.SetUnit(unit);
        }

        // 紙の入れ替わりと、モデルの入れ替わりの演出
        if (canGreet)
        {
            // These switch animations depend only on canGreet; the placement voice and greeting
            // motion below also need MetaUpgradeService to report the unit as unlocked.
            if (switchAnimator != null)
            {
                switchAnimator.Play();
            }
            if (previewStage != null)
            {
                previewStage.PlaySwitchIn();
            }
        }

        // 解放済みのユニットなら、配置のセリフと喜ぶ動きを出す
        if (canGreet && MetaUpgradeService.IsUnlocked(unit))
        {
            // Raised through GameEvents instead of played here; the listeners of OnVoiceRequested
            // decide whether it is heard.
            GameEvents.RaiseVoiceRequested(unit, VoiceCategory.Place);

            if (previewStage != null)
            {
                previewStage.PlaySelectMotion();
            }
        }
    }
}
