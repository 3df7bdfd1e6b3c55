/*
 * While enabled, listens for the game-end event. On a win outside a run, with a selected stage, it
 * records the clear through StageProgress and raises the stage-cleared event, passing whether it
 * was the first clear.
 */
using UnityEngine;

/// <summary>
/// ステージの勝利を受けてクリアを記録し、伝える。
///
/// 今のステージ(StageSelection.Current)がある時だけ記録する。
/// レイド中の勝利はステージクリアとしては記録しない。
/// 記録そのものは StageProgress(SaveManager)が行う。
/// </summary>
public class StageClearHandler : MonoBehaviour
{
    private void OnEnable()
    {
        // Paired with the removal in OnDisable, so a disabled handler receives no game-end events.
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    /// <summary>
    /// ゲームの終わりを受け取る。負けの時は何もしない。
    /// 勝ちの時はステージのクリアを記録し、GameEvents.RaiseStageCleared で伝える。
    /// </summary>
    private void HandleGameEnded(bool isVictory)
    {
        if (!isVictory)
        {
            return;
        }

        // レイド中の勝利はステージクリアとして扱わない。
        if (RunState.IsActive)
        {
            Debug.Log("[ステージ] レイド制なので、ステージクリアの記録はしません。", this);
            return;
        }

        StageData stage = StageSelection.Current;
        if (stage == null)
        {
            // 勝ったが今のステージが分からない(ステージを選ばずにシーンに入った等)。
            Debug.LogWarning("[ステージ] 勝ちましたが、今のステージが分からないので、クリアを記録しませんでした。", this);
            return;
        }

        bool isFirstClear = StageProgress.MarkCleared(stage);
        Debug.Log($"[ステージ] {stage.Id} をクリア({(isFirstClear ? "初めて" : "クリア済み")})", this);

        // Raised only after MarkCleared has run, together with its first-clear result.
        GameEvents.RaiseStageCleared(stage, isFirstClear);
    }
}
