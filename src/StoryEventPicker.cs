/*
 * Chooses one story event to show. Both methods walk catalog.Events in list order and keep only
 * events of the requested kind, or Ending events with the requested ending value. Each kept event
 * must also pass CanPlay and not be blocked by TrialMode. The highest priority among them wins,
 * and null means none qualified.
 */
using System.Collections.Generic;

/// <summary>場面ごとの「出すイベントを1つ選ぶ」手順</summary>
public static class StoryEventPicker
{
    /// <summary>指定した種類のイベントの中で、今出せるものを優先度の高い順に1つ選ぶ(無ければ null)</summary>
    public static StoryEventData Pick(StoryCatalog catalog, params StoryEventKind[] kinds)
    {
        if (catalog == null || kinds == null || kinds.Length == 0) return null;
        // Builds a set, so a kind repeated in the call makes no difference.
        HashSet<StoryEventKind> wanted = new(kinds);
        AffectionConfig config = catalog.AffectionConfig;
        StoryEventData best = null;
        foreach (StoryEventData ev in catalog.Events)
        {
            if (ev == null || !wanted.Contains(ev.Kind)) continue;
            if (!ev.CanPlay(config)) continue;
            // イベントを絞った時(見てほしいイベントを見せる)は、ほかのイベントを出さない
            if (TrialMode.IsStoryEventBlocked(ev)) continue;
            // Strict > keeps the first of equal priorities. With A(5), B(5) and C(7) in that
            // order, C is chosen; without C, A is chosen.
            if (best == null || ev.Priority > best.Priority)
            {
                best = ev;
            }
        }
        return best;
    }

    /// <summary>指定したエンドの中で、今出せるものを優先度の高い順に1つ選ぶ</summary>
    public static StoryEventData PickEnding(StoryCatalog catalog, StoryEnding ending)
    {
        if (catalog == null) return null;
        AffectionConfig config = catalog.AffectionConfig;
        StoryEventData best = null;
        foreach (StoryEventData ev in catalog.Events)
        {
            if (ev == null || ev.Kind != StoryEventKind.Ending || ev.Ending != ending) continue;
            if (!ev.CanPlay(config)) continue;
            // 【TE-3】
            if (TrialMode.IsStoryEventBlocked(ev)) continue;
            if (best == null || ev.Priority > best.Priority)
            {
                best = ev;
            }
        }
        return best;
    }
}
