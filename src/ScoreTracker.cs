/*
 * Adds up kill score from enemy deaths and, when the game ends, builds the final result. The
 * result is the kill score plus a per-line bonus on victory, together with a saved best kill score
 * inside a raid and the meta points carried home. Each kill raises a score-added event at the
 * unit's position and a score-changed event with the running total. The end handler runs at most
 * once and freezes the score, so later deaths change nothing. The GameResult is raised after the
 * meta points are added to the save.
 */
using UnityEngine;

/// <summary>
/// スコア。撃破したらスコアで、勝った時は生き残ったラインが多いほど上がる。
/// 終わった時に結果をまとめ、持ち帰るメタポイントを足して GameResult を送る。
/// </summary>
public class ScoreTracker : MonoBehaviour
{
    [Tooltip("ラインの突破状況を調べるために使う。【S-0】空なら、マップのシーンの MapContext から受け取る")]
    [SerializeField] private DefenseGrid grid;

    private int killScore;
    private bool isFinalized;
    private bool isReplay;

    public int KillScore => killScore;

    private void Start()
    {
        // A replay is a cleared stage played outside a raid. CalcEarnedMetaPoints lowers the rate
        // for it.
        isReplay = !RunState.IsActive && StageProgress.IsCleared(StageSelection.Current);
        if (isReplay)
            Debug.Log("[スコア] クリア済みのステージなので、持ち帰るメタポイントは遊び直しの割合になります。", this);
    }

    private void OnEnable()
    {
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    //  撃破報酬(撃破スコア)
    private void HandleUnitDied(Unit unit)
    {
        // 終了後は無視する（クリア・敗北の確定値を動かさない)
        if (isFinalized || unit == null || unit.Faction != Faction.Enemy || unit.Data == null) return;

        int reward = unit.Data.ScoreValue;
        // Units whose data gives zero or negative score add nothing and raise no events.
        if (reward <= 0) return;

        // 取ったスコアが散る
        GameEvents.RaiseKillScoreAdded(unit.transform.position, reward);
        killScore += reward;
        Debug.Log($"[スコア] +{reward}({unit.name})→ 撃破スコア {killScore}", this);

        GameEvents.RaiseScoreChanged(killScore);
    }

    //  リザルト(スコア = 撃破スコア + ラインボーナス)
    private void HandleGameEnded(bool isVictory)
    {
        if (isFinalized) return;
        // Set before any other work, so a second game-ended event, or a later death, cannot change
        // the result.
        isFinalized = true;

        int survivingLines = 0;
        int lineBonusTotal = 0;

        // 勝利時のみ残存ライン数に応じたスコアボーナスを加算する
        if (isVictory)
        {
            survivingLines = CountSurvivingLines();
            // Example: 3 unbreached lines with a LineBonusScore of 500 add 1500. On defeat, the
            // bonus and the line count both stay 0.
            lineBonusTotal = survivingLines * GetLineBonusScore();
        }

        int score = killScore + lineBonusTotal;

        int earned = CalcEarnedMetaPoints(score, isVictory);
        bool isNewBest = false;

        GameResult result;
        if (RunState.IsActive && RunState.Config != null)
        {
            // RunState があるなら、ここでスコアを最高記録(撃破スコアだけ)に照らして保存する
            string id = RunState.Config.Id;
            // Only the kill score is compared and saved, not the line bonus.
            int best = SaveManager.Data.GetBestKillScore(id);       // GameResult 用に、更新前の最高を退避
            if (SaveManager.Data.ReportKillScore(id, killScore))
            {
                // A first result against a best of 0 is saved but is not flagged as a new best.
                isNewBest = best > 0;                               // 初回は「更新」ではないので出さない
                SaveManager.Save();
                Debug.Log($"[スコア] 撃破スコアの最高記録を更新:{best} → {killScore}({id})", this);
            }
        }

        // Added before the result reads MetaPoints, so TotalMetaPoints already includes this
        // game's points.
        SaveManager.AddMetaPoints(earned);

        result = new GameResult(isVictory, killScore, survivingLines,
            lineBonusTotal, score, earned, SaveManager.Data.MetaPoints,
            isReplay, isNewBest);

        Debug.Log($"[スコア] 結果:{(isVictory ? "勝利" : "敗北")} / 撃破スコア {killScore} + ラインボーナス {lineBonusTotal}"
                + $"(残り{survivingLines}本)= 合計 {score} → 獲得ポイント {earned}(累計 {result.TotalMetaPoints})", this);
        GameEvents.RaiseGameResultReady(result);
    }

    private int CountSurvivingLines()
    {
        // The grid is taken from the map context on first use and then kept.
        if (grid == null && MapContext.Current != null)
            grid = MapContext.Current.Grid;
        if (grid == null)
        {
            Debug.LogWarning("[スコア] DefenseGrid が見つからないため、ラインボーナスを0にします。", this);
            return 0;
        }
        int count = 0;
        for (int i = 0; i < grid.Lines.Count; i++)
            if (!grid.Lines[i].IsBreached) count++;
        return count;
    }

    private int GetLineBonusScore()
    {
        var cfg = GameEvents.CurrentConfig;
        // Unity's bool conversion treats a missing config as false, which gives no bonus.
        return cfg ? cfg.LineBonusScore : 0;
    }

    /// <summary>
    /// 持ち帰るメタポイント。レイドに入っている時は 0。
    /// 初めての勝利ならスコアそのまま、それ以外は割合を掛ける。
    /// </summary>
    private int CalcEarnedMetaPoints(int totalScore, bool isVictory)
    {
        if (RunState.IsActive) return 0;
        // A first victory keeps the full total. Defeat uses DefeatCarryRate, and a replay
        // multiplies either rate by ReplayMetaPointRate.
        if (isVictory && !isReplay) return totalScore;

        var cfg = GameEvents.CurrentConfig;
        if (cfg == null)
        {
            Debug.LogError("[スコア] GameBalanceConfig が渡されていないため、持ち帰りを0にします。", this);
            return 0;
        }
        float rate = isVictory ? 1f : cfg.DefeatCarryRate;
        if (isReplay)
        {
            rate *= cfg.ReplayMetaPointRate;
            Debug.Log($"[スコア] クリア済みのステージなので、メタポイントは {cfg.ReplayMetaPointRate:P0} にしました(持ち帰りの割合 {rate:P0})。", this);
        }
        // Rounds half up, with a small epsilon so a product that float error puts just under .5
        // still rounds up; for example, 333 × 0.5 = 166.5 gives 167.
        return Mathf.FloorToInt(totalScore * rate + 0.5f + 0.0001f);
    }
}
