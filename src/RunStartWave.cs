/*
 * Computes the start waves a player may pick for a mission. Each retreat point at a multiple of
 * RetreatInterval offers a start one wave later. MaxStartWave limits these starts, and GetOptions
 * also limits them by the best wave recorded for the difficulty.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ウェーブ飛ばし（開始地点の選択）の計算をここにまとめておくので、
/// どこから参照しても同じ答えになる。
/// </summary>
public static class RunStartWave
{
    public static List<int> GetOptions(RunConfig run, int difficulty)
    {
        List<int> options = new List<int> { 1 };
        if (run == null || run.IsTutorial || TrialMode.IsLimitedRun(run) || run.RetreatInterval <= 0 || SaveManager.Data == null)
        {
            return options;
        }

        RunRecordEntry entry = SaveManager.Data.GetRunRecord(run.Id);
        int bestWave = entry != null ? entry.GetBestWave(difficulty) : 0;

        int maxStartWave = run.MaxStartWave;
        // Stops at the first locked point, since later points are larger: interval 5, MaxWaves 20,
        // best 12 and MaxStartWave 16 give [1, 6, 11], because point 15 exceeds 12.
        for (int p = run.RetreatInterval; p < run.MaxWaves; p += run.RetreatInterval)
        {
            int wave = p + 1;
            if (p > bestWave || wave > maxStartWave)
            {
                break;
            }

            options.Add(wave);
        }

        return options;
    }

    /// <summary>
    /// 解放状態を考えず、そのミッションにあり得る開始地点をすべて返す。
    /// </summary>
    public static List<int> GetAllStarts(RunConfig run)
    {
        List<int> all = new List<int> { 1 };
        if (run == null || run.IsTutorial || TrialMode.IsLimitedRun(run) || run.RetreatInterval <= 0)
        {
            return all;
        }

        int maxStartWave = run.MaxStartWave;
        for (int p = run.RetreatInterval; p < run.MaxWaves; p += run.RetreatInterval)
        {
            int wave = p + 1;
            if (wave > maxStartWave)
            {
                break;
            }

            all.Add(wave);
        }

        return all;
    }

    /// <summary>
    /// 開始地点 N を解放するのに必要な最高到達ウェーブ = N - 1。
    /// </summary>
    public static int GetUnlockWave(int startWave)
    {
        // Matches the p > bestWave test in GetOptions, since a start wave is its retreat point
        // plus one.
        return Mathf.Max(0, startWave - 1);
    }

    public static int Clamp(RunConfig run, int difficulty, int startWave)
    {
        List<int> options = GetOptions(run, difficulty);
        int result = 1;
        foreach (int option in options)
        {
            // Relies on the options ascending, so the last match is the largest start not above
            // the request; 9 against [1, 6, 11] gives 6.
            if (option <= startWave)
            {
                result = option;
            }
        }

        return result;
    }

    public static int GetBonusFunds(RunConfig run, int startWave)
    {
        if (run == null || startWave <= 1)
        {
            return 0;
        }

        // Each skipped wave pays StartFundsPerSkippedWave: start 11 at 30 per wave gives 300, and
        // a negative rate yields 0.
        return Mathf.Max(0, (startWave - 1) * run.StartFundsPerSkippedWave);
    }

    /// <summary>
    /// 開始地点で飛ばしたウェーブの間に通過したことになる撤退ポイントの数。
    /// </summary>
    public static int GetPassedRetreatPoints(RunConfig run, int startWave)
    {
        if (run == null || run.RetreatInterval <= 0 || startWave <= 1)
        {
            return 0;
        }

        // Integer division counts the points at or before the last skipped wave: start 11 with
        // interval 5 gives 2, for points 5 and 10.
        return (startWave - 1) / run.RetreatInterval;
    }
}
