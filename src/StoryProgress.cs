using UnityEngine;

/// <summary>
/// Persistent story state on top of SaveData. Which real-unlock scene events have
/// been watched, which endings have been seen, and which gatekeeping flags are set.
/// Also holds inter-run memory: the run id and outcome of the most recent raid.
/// </summary>
public static class StoryProgress
{
    // Legacy pre-multi-ending Seizure save id. Abduction is the old Seizure
    // content, so a save holding the old id counts as Abduction.
    const string LegacySeizureId = "Seizure";
    // One-shot flag held in memory only, never in the save; cleared on
    // subsystem registration.
    static bool returnPending;

    public static bool HasSeenEvent(string eventId)
    {
        return SaveManager.Data.HasSeenStoryEvent(eventId);
    }

    public static void MarkEventSeen(string eventId)
    {
        // The save is written only when the add returns true.
        if (SaveManager.Data.AddSeenStoryEvent(eventId)) SaveManager.Save();
    }

    public static bool HasSeenEnding(StoryEnding ending)
    {
        return SaveManager.Data.HasSeenEnding(ending.ToString()) ||
               (ending == StoryEnding.Abduction && SaveManager.Data.HasSeenEnding(LegacySeizureId));
    }

    public static void MarkEndingSeen(StoryEnding ending)
    {
        SaveManager.Data.AddEndingToGallery(ending.ToString());
        SaveManager.Data.AddSeenEnding(ending.ToString());
        SaveManager.Save();
    }

    public static bool IsEndingInGallery(StoryEnding ending)
    {
        return SaveManager.Data.IsEndingInGallery(ending.ToString()) ||
               (ending == StoryEnding.Abduction && SaveManager.Data.IsEndingInGallery(LegacySeizureId));
    }

    public static bool IsEventInGallery(string eventId)
    {
        return SaveManager.Data.IsEventInGallery(eventId);
    }

    public static void AddEventToGallery(string eventId)
    {
        SaveManager.Data.AddEventToGallery(eventId);
        SaveManager.Save();
    }

    public static int SeenEndingCount
    {
        get
        {
            int count = 0;
            foreach (var ending in System.Enum.GetValues(typeof(StoryEnding)))
            {
                // This counts gallery entries, not seen endings. A legacy Seizure entry counts
                // toward Abduction, and a save holding both still counts it once.
                if (IsEndingInGallery((StoryEnding)ending)) count++;
            }

            return count;
        }
    }

    public static bool HasFlag(string flag)
    {
        return SaveManager.Data.HasStoryFlag(flag);
    }

    public static void SetFlag(string flag, bool on = true)
    {
        if (SaveManager.Data.SetStoryFlag(flag, on)) SaveManager.Save();
    }

    public static string LastRaidRunId => SaveManager.Data.LastRaidRunId;
    public static RunOutcome LastRaidOutcome => SaveManager.Data.LastRaidOutcome;

    public static void RecordLastRaid(string runId, RunOutcome outcome)
    {
        // This does not call Save, so the raid is only written on the next SaveManager.Save.
        SaveManager.Data.SetLastRaid(runId, outcome);
    }

    public static bool TryGetPendingEnding(out StoryEnding ending)
    {
        ending = StoryEnding.Happy;
        string pending = SaveManager.Data.PendingEnding;
        // The legacy id is checked before parsing so an old pending Seizure resolves to Abduction.
        if (pending == LegacySeizureId)
        {
            ending = StoryEnding.Abduction;
            return true;
        }

        // An empty string means no ending is waiting, so parsing is skipped and false is returned.
        // A name that fails to parse also returns false.
        return pending.Length > 0 && System.Enum.TryParse(pending, out ending);
    }

    public static void SetPendingEnding(StoryEnding ending)
    {
        SaveManager.Data.SetPendingEnding(ending.ToString());
        SaveManager.Save();
    }

    public static void CompletePendingEnding(StoryEnding ending)
    {
        SaveManager.Data.AddSeenEnding(ending.ToString());
        SaveManager.Data.AddEndingToGallery(ending.ToString());
        // Clearing to an empty string is what TryGetPendingEnding reads as no pending ending.
        SaveManager.Data.SetPendingEnding("");
        SaveManager.Save();
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetState()
    {
        returnPending = false;
    }

    public static void MarkReturnPending()
    {
        returnPending = true;
    }

    public static bool TakeReturnPending()
    {
        // The cue is read and cleared together, so only the first caller after a mark gets true.
        bool wasPending = returnPending;
        returnPending = false;
        return wasPending;
    }
}
