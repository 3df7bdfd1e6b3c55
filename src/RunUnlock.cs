/// <summary>
/// Whether a <see cref="RunConfig"/> is unlocked, and the progress shown on a locked one.
/// Extraction counts and best waves are read from the save data; the unlocked state itself
/// is recomputed from those figures on each call.
/// A run can require an extraction tally in its required run's map (<see cref="RunConfig.RequiredExtractions"/>)
/// or a best wave (<see cref="RunConfig.RequiredBestWave"/>); the best-wave rule wins when set.
/// </summary>
public static class RunUnlock
{
    /// <summary>
    /// Whether the run can be selected. A run the trial build excludes is never selectable.
    /// Otherwise the starter run (no requirement of its own, or one that points at itself)
    /// and every run while the developer unlock is on always answer true.
    /// </summary>
    public static bool IsUnlocked(RunConfig run)
    {
        if (run == null) return false;
        // Checked before the starter and developer overrides, so neither of them opens a map the
        // trial excludes.
        if (IsTrialLocked(run)) return false;
        // A run that requires itself counts as a starter, so it can never wait on its own
        // progress.
        if (run.RequiredRun == null || run.RequiredRun == run || DevUnlock.AllCharacters) return true;

        // Example: RequiredBestWave 10 with a best wave of 9 stays locked, and 10 unlocks.
        return UsesBestWave(run)
            ? GetBestWave(run) >= run.RequiredBestWave
            : GetExtractions(run) >= run.RequiredExtractions;
    }

    /// <summary>
    /// True when the trial build's playable-runs list excludes this map. The list outranks the
    /// map's own unlock rule, so a map with no rule of its own is still locked in the trial.
    /// </summary>
    public static bool IsTrialLocked(RunConfig run)
    {
        TrialSettings trial = TrialMode.Settings;
        // No trial settings means no trial list, so nothing is locked here.
        return trial != null && run != null && !trial.IsPlayable(run);
    }

    /// <summary>True when the run unlocks on a best wave rather than an extraction tally.</summary>
    public static bool UsesBestWave(RunConfig run)
    {
        // Zero or negative falls back to the extraction rule.
        return run != null && run.RequiredBestWave > 0;
    }

    /// <summary>Extractions from the required run's map so far; 0 with no save.</summary>
    public static int GetExtractions(RunConfig run)
    {
        if (run == null || run.RequiredRun == null || SaveManager.Data == null) return 0;
        return SaveManager.Data.GetExtractedCount(run.RequiredRun.Id);
    }

    /// <summary>Highest wave reached in the required run's map; 0 with no save.</summary>
    public static int GetBestWave(RunConfig run)
    {
        if (run == null || run.RequiredRun == null || SaveManager.Data == null) return 0;
        RunRecordEntry record = SaveManager.Data.GetRunRecord(run.RequiredRun.Id);
        // A map never played has no record and reads as wave 0.
        return record == null ? 0 : record.GetHighestBestWave();
    }
}
