using System.Collections.Generic;

/// <summary>
/// Boss shards collected during a run that are not yet secured, counted per boss.
/// </summary>
public static class RunBossShards
{
    public static int TotalCount
    {
        get
        {
            int n = 0;
            foreach (var p in unsecured) n += p.Value;
            return n;
        }
    }

    /// <summary>
    /// A live view, not a copy, so it follows later Add, Reset and TakeAll calls.
    /// </summary>
    public static IReadOnlyDictionary<BossData, int> Unsecured => unsecured;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetOnPlay() => Reset();

    public static void Reset() => unsecured.Clear();

    public static void Add(BossData boss, int amount)
    {
        // Null bosses and amounts of zero or less are ignored. Repeated adds for one boss
        // accumulate.
        if (boss == null || amount <= 0) return;
        unsecured.TryGetValue(boss, out int cur);
        unsecured[boss] = cur + amount;
    }

    /// <summary>Returns every collected shard and empties the list.</summary>
    public static List<KeyValuePair<BossData, int>> TakeAll()
    {
        // Copied before clearing, so the returned list stays filled.
        var all = new List<KeyValuePair<BossData, int>>(unsecured);
        unsecured.Clear();
        return all;
    }

    private static readonly Dictionary<BossData, int> unsecured = new Dictionary<BossData, int>();
}
