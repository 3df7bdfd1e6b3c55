/*
 * Builds one UI row per objective, the headquarters first and then one row for each defense line
 * of the current grid, and keeps a parallel list of failed flags that game events set. Rows are
 * copied from a hidden template when a map becomes ready, or at enable time if a map already
 * exists. A second build for the same grid is ignored. Every change to failures, language or fold
 * state goes through Render, which rewrites each row and then calls RenderFolding. RenderFolding
 * decides which rows stay visible and fills the summary row with the hidden and failed counts.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 「守る物」の一覧(「何を守ればいい戦い?」に答える行)。
/// 左の列の一番上に置く。
/// </summary>
public class ObjectiveListDisplay : MonoBehaviour
{
    [Tooltip("行を並べる親(VerticalLayoutGroup を付けておく)")]
    [SerializeField] private Transform rowContainer;
    [Tooltip("行の見本(非表示にしておく)。これを複製して行を作る")]
    [SerializeField] private ObjectiveRowView rowTemplate;
    [Tooltip("色とアイコンを取る UiTheme")]
    [SerializeField] private UiTheme theme;

    [Header("【CL-2】たたむ表示(空なら、今までどおり全部の行を出す)")]
    [Tooltip("戦闘中にたたむ合図を出す部品(このパネルに付いている HudPhaseFold。Folded Scale は 1)")]
    [SerializeField] private HudPhaseFold fold;
    [Tooltip("たたんでいる間は隠す物(見出しの行・区切りの線など)")]
    [SerializeField] private GameObject[] hideWhenFolded;
    [Tooltip("隠した目標の数を出す、まとめの行。隠した物が無い時は、行ごと隠す")]
    [SerializeField] private GameObject summaryRow;
    [Tooltip("まとめの行の「+1」(隠した、まだ有効な目標の数)")]
    [SerializeField] private TMP_Text moreText;
    [Tooltip("まとめの行の ✕ の印と数の入れ物(失敗した目標が無い時は隠す)")]
    [SerializeField] private GameObject failedGroup;
    [Tooltip("まとめの行の、失敗した目標の数")]
    [SerializeField] private TMP_Text failedText;

    /// <summary>
    /// rows[i] and failed[i] describe the same objective: index 0 is the headquarters and index i
    /// is grid.Lines[i - 1].
    /// </summary>
    private readonly List<ObjectiveRowView> rows = new List<ObjectiveRowView>();
    private readonly List<bool> failed = new List<bool>();   // 行ごとの失敗(回線は「突破された時」)

    private bool folded;
    private DefenseGrid grid;
    /// <summary>
    /// Kept separately because the headquarters can fall before any rows exist; Build copies it
    /// into failed[0].
    /// </summary>
    private bool isHeadquartersDestroyed;

    private void OnEnable()
    {
        GameEvents.OnMapReady += HandleMapReady;
        GameEvents.OnLineBreached += HandleLineBreached;
        GameEvents.OnHeadquartersDestroyed += HandleHeadquartersDestroyed;
        Loc.OnLanguageChanged += Render;
        if (fold != null)
        {
            fold.OnFoldChanged += HandleFoldChanged;
            // Reads the current fold state now, since the event only reports later changes.
            folded = fold.IsFolded;
        }
        // 戦闘中にこの画面を出した経路では、地図は、この画面より前にできている。
        if (MapContext.Current != null) { Build(MapContext.Current.Grid); }
    }

    private void OnDisable()
    {
        GameEvents.OnMapReady -= HandleMapReady;
        GameEvents.OnLineBreached -= HandleLineBreached;
        GameEvents.OnHeadquartersDestroyed -= HandleHeadquartersDestroyed;
        Loc.OnLanguageChanged -= Render;
        if (fold != null) { fold.OnFoldChanged -= HandleFoldChanged; }
    }

    private void HandleFoldChanged(bool isFolded)
    {
        folded = isFolded;
        Render();
    }

    private void HandleMapReady(MapContext context)
    {
        if (context != null) { Build(context.Grid); }
    }

    private void Build(DefenseGrid newGrid)
    {
        // Returns early for the grid already shown, so re-enabling does not recreate the rows.
        if (newGrid == null || rowTemplate == null || newGrid == grid) { return; }
        grid = newGrid;

        foreach (ObjectiveRowView old in rows)
        {
            Destroy(old.gameObject);
        }
        rows.Clear();
        failed.Clear();

        // Example: a grid with 3 lines gives 4 rows, named Objective_HQ and Objective_Line1 to
        // Objective_Line3.
        var objectiveCount = newGrid.Lines.Count + 1;   // 本陣 + 各回線
        Transform container = rowContainer != null ? rowContainer : rowTemplate.transform.parent;
        for (var i = 0; i < objectiveCount; i++)
        {
            ObjectiveRowView view = Instantiate(rowTemplate, container);
            view.name = i == 0 ? "Objective_HQ" : $"Objective_Line{i}";
            view.gameObject.SetActive(true);
            rows.Add(view);
            // Initial flags come from the current state, so a build in the middle of a battle
            // already shows breached lines and a fallen headquarters.
            failed.Add(i == 0 ? isHeadquartersDestroyed
                              : newGrid.Lines[i - 1] != null && newGrid.Lines[i - 1].IsBreached);
        }
        Render();
    }

    private void HandleLineBreached(DefenseLine line)
    {
        if (grid == null) { return; }
        for (var i = 0; i < grid.Lines.Count; i++)
        {
            // The line at grid index i maps to row i + 1; a line that is not in this grid changes
            // nothing.
            if (grid.Lines[i] == line && i + 1 < failed.Count)
            {
                failed[i + 1] = true;
                Render();
                return;
            }
        }
    }

    private void HandleHeadquartersDestroyed()
    {
        isHeadquartersDestroyed = true;
        // Before any rows exist, only the flag is kept.
        if (failed.Count > 0)
        {
            failed[0] = true;
            Render();
        }
    }

    private void Render()
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (i == 0)
            {
                Color hq = theme != null ? theme.FrameColor : Color.white;
                rows[i].Show(Loc.Get("objective.hq"), hq, failed[i], theme);
            }
            else
            {
                Color line = theme != null ? theme.GetLineColor(i - 1) : Color.white;
                // The key gets the 1-based row number, which matches the row names given in Build.
                rows[i].Show(Loc.Get("objective.line", i), line, failed[i], theme);
            }
        }
        RenderFolding();
    }

    /// <summary>
    /// たたむ表示。失敗した行はいつも隠す。たたんでいる間は、今の目標
    /// (まだ突破されていない最初の回線)だけ出し、見出し・区切りの線も隠す。
    /// 隠した目標の数はまとめの行の「+1」、失敗した目標の数は ✕ の印のすぐ右に出す。
    /// 隠した物も失敗した物も無い時は、まとめの行ごと隠す。
    /// </summary>
    private void RenderFolding()
    {
        // Example: failed [false, true, false, false] gives currentIndex 2, the first line not
        // breached; if every line is breached it stays 0, the headquarters.
        var currentIndex = 0;   // 今の目標の行(突破されていない回線が無ければ 0 = 本陣)
        for (var i = 1; i < failed.Count; i++)
        {
            if (!failed[i]) { currentIndex = i; break; }
        }

        var hiddenCount = 0;
        var failedCount = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            // 失敗していない行だけ残し、たたんでいる間は今の目標だけ残す。
            var show = !failed[i] && (!folded || i == currentIndex);
            rows[i].gameObject.SetActive(show);
            if (failed[i]) { failedCount++; }
            else if (!show) { hiddenCount++; }
        }
        if (hideWhenFolded != null)
        {
            foreach (GameObject go in hideWhenFolded)
            {
                if (go != null) { go.SetActive(!folded); }
            }
        }
        if (moreText != null)
        {
            // The "+N" text shows only when something is hidden; the summary row itself also stays
            // up for failures alone.
            moreText.gameObject.SetActive(hiddenCount > 0);
            moreText.text = "+" + hiddenCount;
        }
        if (failedGroup != null) { failedGroup.SetActive(failedCount > 0); }
        if (failedText != null) { failedText.text = failedCount.ToString(); }
        if (summaryRow != null) { summaryRow.SetActive(hiddenCount > 0 || failedCount > 0); }
    }
}
