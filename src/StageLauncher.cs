/*
 * Starts a single stage or a run by loading the BattleCore scene, after checking that the scene
 * can be loaded. Launch clears any run state and selects the stage, while LaunchRun checks the
 * squad for non-tutorial runs and then begins the run state. When a check fails, both log and
 * return false before changing any state.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// ステージやレイドを始める手続き(戦闘シーンを読み込む)。
/// 画面のボタンから直接シーンや記録を触らず、ここを通して始める。
/// </summary>
public static class StageLauncher
{
    /// <summary>
    /// The same name is used for the loadability check and for LoadScene.
    /// </summary>
    public const string CoreSceneName = "BattleCore";

    /// <summary>ステージを1つ選んで戦闘シーンを始める。始められなければ false。</summary>
    public static bool Launch(StageData stage)
    {
        if (stage == null)
        {
            Debug.LogError("[ステージ] 始めるステージが空です。");
            return false;
        }

        if (!Application.CanStreamedLevelBeLoaded(CoreSceneName))
        {
            Debug.LogError("[ステージ] シーン「BattleCore」を読み込めません。Build Profiles の Scene List に入っているか確認してください。");
            return false;
        }

        // レイドの状態を消してから、今のステージを選ぶ。
        RunState.Clear();
        StageSelection.Select(stage, false);

        Debug.Log($"[ステージ] {stage.Id} を始めます。");
        // LoadScene without a mode argument uses single mode and unloads the current scenes.
        SceneManager.LoadScene(CoreSceneName);
        return true;
    }

    /// <summary>
    /// レイドに出撃する。チュートリアルでなければ、部隊が出撃できる状態か
    /// (SquadService.IsValid)を先に確かめる。始められなければ false。
    /// </summary>
    public static bool LaunchRun(RunConfig config, int difficulty = 0, int startWave = 1)
    {
        if (config == null || config.BaseStage == null)
        {
            Debug.LogError("[レイド] RunConfig か、その Base Stage が空です。");
            return false;
        }

        if (!Application.CanStreamedLevelBeLoaded(CoreSceneName))
        {
            Debug.LogError("[レイド] シーン「BattleCore」を読み込めません。Build Profiles の Scene List に入っているか確認してください。");
            return false;
        }

        ForceConfig force = FindForceConfig();
        // The squad check is skipped for tutorials and when no ForceConfig is found, so in those
        // cases an empty squad can still launch.
        if (!config.IsTutorial && force != null && !SquadService.IsValid(force))
        {
            Debug.LogWarning($"[レイド] 部隊の使用戦力が上限を超えているか、1人もいないので出撃できません。{SquadService.Describe(force)}");
            return false;
        }

        RunState.Begin(config, false, difficulty, startWave);

        // チュートリアルを始めた印を残す。
        if (config.IsTutorial)
        {
            // Recorded only after RunState.Begin, and only for tutorial runs.
            TutorialProgress.MarkStarted();
        }

        Debug.Log($"[レイド] {config.Id} に出撃します。");
        SceneManager.LoadScene(CoreSceneName);
        return true;
    }

    // いまのゲームバランス設定から ForceConfig を探す(無ければ null で、部隊の判定をしない)。
    private static ForceConfig FindForceConfig()
    {
        GameBalanceConfig balance = GameEvents.CurrentConfig;
        return balance != null ? balance.ForceConfig : null;
    }
}
