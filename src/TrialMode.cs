/*
 * Answers trial-build questions from a TrialSettings asset, which is loaded through
 * TrialSettings.Load on every Settings read. When the load returns null, a warning is logged only
 * the first time, and every check then treats the run, story event or outfit as unrestricted and
 * gives no forced boss. IsStoryEventBlocked hides ending-type events and events whose conditions
 * refer to runs, wave counts or bosses outside the trial's playable set. IsLastWave and
 * GetForcedBoss apply only to runs that the settings mark as limited.
 */
using UnityEngine;

/// <summary>
/// 体験版の限定(小規模な体験版)。
/// 設定の正本はアセット Assets/Resources/TrialSettings.asset(一覧・削るもの・上限はここに書かない)。
/// </summary>
public static class TrialMode
{
    public const string DefineSymbol = "TOWERGIRLS_TRIAL";

    /// <summary>
    /// 開発用の体験版切り替えの保存キー。
    /// </summary>
    public const string PrefKey = "TowerGirls.DevTrialMode";
    public const string EndReachedFlag = "trial_end_reached";
    public const string NoticeShownFlag = "trial_notice_shown";

    // ── プロパティ ──────────────

    /// <summary>このビルドが体験用の作りかどうか。</summary>
    public static bool IsTrial => true;

    /// <summary>設定の正本(アセットがないときは、気づけるよう知らせを1回出してから null)。</summary>
    public static TrialSettings Settings
    {
        get
        {
            if (!IsTrial)
            {
                return null;
            }
            var settings = TrialSettings.Load();
            if (settings == null && !warnedMissing)
            {
                warnedMissing = true;
                Debug.LogWarning("[体験版] Assets/Resources/TrialSettings.asset が見つかりません。体験版の制限がかかりません。");
            }
            return settings;
        }
    }
    private static bool warnedMissing;

    // ── 公開メソッド ────────────

    /// <summary>その挑み方に体験版の制限がかかるかどうか。</summary>
    public static bool IsLimitedRun(RunConfig run)
    {
        var settings = Settings;
        return settings != null && settings.IsLimited(run);
    }

    /// <summary>その波が体験版の最後の波(以降)かどうか。</summary>
    public static bool IsLastWave(RunConfig run, int waveNumber)
    {
        // For example, with LastWave 5, waves 5 and 6 return true and wave 4 returns false.
        return IsLimitedRun(run) && waveNumber >= Settings.LastWave;
    }

    /// <summary>反応する話を、体験用の間は出さなくするかどうか(削るもの)。</summary>
    public static bool IsStoryEventBlocked(StoryEventData data)
    {
        var settings = Settings;
        if (settings == null || data == null)
        {
            return false;
        }
        // These kinds are blocked whatever their conditions are.
        if (data.Kind == StoryEventKind.Ending || data.Kind == StoryEventKind.FinalChoice || data.Kind == StoryEventKind.FinalDefection)
        {
            return true;
        }
        // The first condition that fails blocks the event; condition types not listed here never
        // block it.
        foreach (var condition in data.Conditions)
        {
            if (condition == null)
            {
                continue;
            }
            switch (condition.Type)
            {
                case StoryConditionType.ExtractedAtLeast:
                case StoryConditionType.LastRaidOutcome:
                    // 体験用で遊べない挑み方を条件にする話は出さない。
                    if (!IsPlayableRunId(settings, condition.Id))
                    {
                        return true;
                    }
                    break;
                case StoryConditionType.BestWaveAtLeast:
                    // For example, with LastWave 5, a condition asking for wave 6 is blocked,
                    // while one asking for wave 5 passes.
                    if (!IsPlayableRunId(settings, condition.Id) || condition.Count > settings.LastWave)
                    {
                        return true;
                    }
                    break;
                case StoryConditionType.EndingSeen:
                    return true;
                case StoryConditionType.BossUnlocked:
                    // Passes only when it names the trial's own Boss; with no Boss set, every
                    // condition of this type blocks.
                    if (settings.Boss == null || condition.Id != settings.Boss.Id)
                    {
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    /// <summary>挑み方の名前(RunConfig.Id)が、今の体験用の遊べる一覧にあるかどうか(名前が空なら true)。</summary>
    private static bool IsPlayableRunId(TrialSettings settings, string runId)
    {
        // A condition with no run id therefore never blocks on the run check.
        if (string.IsNullOrEmpty(runId))
        {
            return true;
        }
        // A null list means no run is playable, so any named run blocks.
        if (settings.PlayableRuns == null)
        {
            return false;
        }
        foreach (var run in settings.PlayableRuns)
        {
            if (run != null && run.Id == runId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>その衣装を、体験用の間は隠すかどうか。</summary>
    public static bool IsOutfitHidden(OutfitData outfit)
    {
        var settings = Settings;
        return settings != null && settings.IsOutfitHidden(outfit);
    }

    /// <summary>体験用の戦いで決まった波に出る敵(決まりが無ければ null)。</summary>
    public static BossData GetForcedBoss(RunConfig run, int waveNumber)
    {
        if (!IsLimitedRun(run))
        {
            return null;
        }
        var settings = Settings;
        // A BossWave of zero or below turns this off. For example, with BossWave 3 only wave 3
        // returns the Boss.
        return settings.BossWave > 0 && waveNumber == settings.BossWave ? settings.Boss : null;
    }
}
