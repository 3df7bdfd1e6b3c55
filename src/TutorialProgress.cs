/*
 * Reads and writes the tutorial state kept in SaveManager.Data, reading it fresh on every access.
 * The mark methods funnel into SetState, which saves only on an actual change; MarkStarted and
 * MarkSkipped never leave Completed, while MarkCompleted has no guard.
 */
using UnityEngine;

/// <summary>
/// チュートリアルがどこまで進んでいるかを知る窓口。
///
/// 状態は SaveManager が持つ。ここはその窓口で、呼ぶ側が
/// SaveManager の構造に縛られないようにしている。
/// </summary>
public static class TutorialProgress
{
    /// <summary>いまの状態。</summary>
    public static TutorialState State
    {
        get { return SaveManager.Data.TutorialState; }
    }

    /// <summary>
    /// オファーを出す相手かどうか。未着手と、途中でやめた人。
    /// 済んだ人と自分でスキップした人には出さない。
    /// </summary>
    public static bool ShouldOffer
    {
        // A skipped player who later calls MarkStarted becomes InProgress and is offered again.
        get { return State == TutorialState.NotStarted || State == TutorialState.InProgress; }
    }

    /// <summary>済んだかどうか。</summary>
    public static bool IsCompleted
    {
        get { return State == TutorialState.Completed; }
    }

    /// <summary>訓練に入った。</summary>
    public static void MarkStarted()
    {
        if (State == TutorialState.Completed) return; // やり直しで戻さない
        SetState(TutorialState.InProgress);
    }

    /// <summary>終えた。</summary>
    public static void MarkCompleted()
    {
        SetState(TutorialState.Completed);
    }

    /// <summary>
    /// やめた。終えたものを「やめた」に戻さないよう、済んでいれば触らない。
    /// </summary>
    public static void MarkSkipped()
    {
        if (State == TutorialState.Completed) return;
        SetState(TutorialState.Skipped);
    }

    private static void SetState(TutorialState state)
    {
        // Setting the current state again writes nothing, saves nothing and logs nothing.
        if (State == state) return;
        SaveManager.Data.TutorialState = state;
        SaveManager.Save();
        Debug.Log("[チュートリアル] 状態を " + state + " にしました。");
    }
}
