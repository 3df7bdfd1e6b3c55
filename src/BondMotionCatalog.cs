/*
 * Holds the list of bond motion rows as an asset that Get loads by name from Resources. The loaded
 * asset is kept in a static field, which is reset at subsystem registration so that a play session
 * starting without a domain reload loads it again. CollectFor filters rows for one unit while
 * keeping the asset's order.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 【好感度】絆モーションの一覧(L14-M)。
/// Resources/BondMotionCatalog に置き、<see cref="Get"/> で読む。
/// 1行 = <see cref="BondMotionEntry"/>(キャラ・解放の段階・動きの中身)。
/// </summary>
[CreateAssetMenu(fileName = "BondMotionCatalog", menuName = "Defense/Bond Motion Catalog")]
public class BondMotionCatalog : ScriptableObject
{
    public const string ResourceName = "BondMotionCatalog";

    static BondMotionCatalog cached;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        cached = null;
    }

    [Tooltip("絆モーションの一覧。キャラごとの並び(記録の画面・鑑賞の前へ/次へ)は、この上からの順")]
    [SerializeField] List<BondMotionEntry> entries = new List<BondMotionEntry>();

    public IReadOnlyList<BondMotionEntry> Entries { get { return entries; } }

    /// <summary>Resources にある一覧(無ければ null)。</summary>
    public static BondMotionCatalog Get()
    {
        // A missing asset leaves cached null, so every later Get tries the load again.
        if (cached == null) cached = Resources.Load<BondMotionCatalog>(ResourceName);
        return cached;
    }

    /// <summary>
    /// このキャラの行を、一覧の順に results へ入れる(results は先に空にする)。
    /// 空の行と、キャラが違う行は入れない。解放されているかは見ない。
    /// </summary>
    public void CollectFor(UnitData unit, List<BondMotionEntry> results)
    {
        results.Clear();
        if (unit == null) return;
        foreach (BondMotionEntry entry in entries)
        {
            // Units are matched by reference to the same UnitData asset, and the rows keep their
            // list order.
            if (entry != null && entry.Unit == unit) results.Add(entry);
        }
    }
}
