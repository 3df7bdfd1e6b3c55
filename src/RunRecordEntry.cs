/*
 * Keeps one mission's saved run records: best wave and clear count per difficulty, start waves
 * seen per difficulty, the last chosen difficulty, extraction count and best kill score.
 * Difficulty 0 lives in the scalar fields, while higher difficulties go into lists indexed by
 * difficulty minus one. Get and Set let those lists grow lazily, so a difficulty never reported
 * reads as 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RunRecordEntry
{
    [SerializeField]
    private string runId;

    [SerializeField]
    private int bestWave;

    [SerializeField]
    private int completedCount;

    /// <summary>
    /// 難易度 1 以降の記録だけを配列で持つ。難易度 0 の記録は bestWave / completedCount のまま。
    /// </summary>
    [SerializeField]
    private List<int> extraBestWaves = new List<int>();

    [SerializeField]
    private List<int> extraCompletedCounts = new List<int>();

    /// <summary>
    /// ミッションごとに最後に選んだ難易度。
    /// </summary>
    [SerializeField]
    private int selectedDifficulty;

    /// <summary>
    /// 持ち帰りに成功した回数。
    /// </summary>
    [SerializeField]
    private int extractedCount;

    /// <summary>
    /// Indexed by the difficulty itself, including 0, unlike the extra lists above.
    /// </summary>
    [SerializeField]
    private List<int> seenStartWaves = new List<int>();

    /// <summary>
    /// キル報酬の最高値。
    /// </summary>
    [SerializeField]
    private int bestKillScore;

    public string RunId => runId;

    public int GetSeenStartWave(int difficulty)
    {
        // Negative difficulties read slot 0.
        return Get(seenStartWaves, Mathf.Max(0, difficulty));
    }

    public void MarkSeenStartWave(int difficulty, int startWave)
    {
        int index = Mathf.Max(0, difficulty);
        // Only raises the stored value, so marking a lower start wave later leaves the record
        // unchanged.
        if (startWave > Get(seenStartWaves, index))
        {
            Set(seenStartWaves, index, startWave);
        }
    }

    public int SelectedDifficulty
    {
        get { return selectedDifficulty; }
        set { selectedDifficulty = Mathf.Max(0, value); }
    }

    public int BestWave => bestWave;

    public int CompletedCount => completedCount;

    public int ExtractedCount => extractedCount;

    public int BestKillScore => bestKillScore;

    /// <summary>
    /// キル報酬が最高記録を更新したら、新記録として報告する。
    /// 最高記録を更新しなかったなら false が返される。
    /// </summary>
    public bool ReportKillScore(int killScore)
    {
        // A tie with the current best is not a new record.
        if (killScore <= bestKillScore)
        {
            return false;
        }

        bestKillScore = killScore;
        return true;
    }

    public RunRecordEntry(string runId)
    {
        this.runId = runId;
    }

    public void AddExtraction()
    {
        extractedCount++;
    }

    public void BackfillExtractionsFromCompletions()
    {
        int total = completedCount;
        for (int i = 0; i < extraCompletedCounts.Count; i++)
        {
            total += extraCompletedCounts[i];
        }
        // Sums completions across all difficulties and keeps the larger value, so this can raise
        // extractedCount but never lower it; e.g. 3 plus [2, 1] gives 6.
        extractedCount = Mathf.Max(extractedCount, total);
    }

    public int GetBestWave(int difficulty)
    {
        return difficulty > 0 ? Get(extraBestWaves, difficulty - 1) : bestWave;
    }

    /// <summary>
    /// どの難易度でも最高でどこまで行ったか。
    /// </summary>
    public int GetHighestBestWave()
    {
        int highest = bestWave;
        for (int i = 0; i < extraBestWaves.Count; i++)
        {
            highest = Mathf.Max(highest, extraBestWaves[i]);
        }

        return highest;
    }

    public int GetCompletedCount(int difficulty)
    {
        return difficulty > 0 ? Get(extraCompletedCounts, difficulty - 1) : completedCount;
    }

    /// <summary>
    /// Difficulty 0 or below goes to the scalar fields, and higher ones use slot difficulty - 1.
    /// With empty lists, Report(14, true, 3) leaves extraBestWaves as [0, 0, 14] and
    /// extraCompletedCounts as [0, 0, 1].
    /// </summary>
    public void Report(int reachedWave, bool completed, int difficulty = 0)
    {
        if (difficulty <= 0)
        {
            bestWave = Mathf.Max(bestWave, reachedWave);
            if (completed)
            {
                completedCount++;
            }

            return;
        }

        int index = difficulty - 1;
        Set(extraBestWaves, index, Mathf.Max(Get(extraBestWaves, index), reachedWave));
        if (completed)
        {
            Set(extraCompletedCounts, index, Get(extraCompletedCounts, index) + 1);
        }
    }

    private static int Get(List<int> list, int index)
    {
        // Any slot never written, whether negative or past the end, reads as 0.
        return index < 0 || index >= list.Count ? 0 : list[index];
    }

    private static void Set(List<int> list, int index, int value)
    {
        // Pads with zeros up to the index, so skipped difficulties read as 0 instead of throwing.
        while (list.Count <= index)
        {
            list.Add(0);
        }

        list[index] = value;
    }
}
