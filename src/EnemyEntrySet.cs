/*
 * Holds one map's entry points and picks which of them a wave uses. ChooseForWave fills a list
 * owned by the caller. Available always-used entries go in first, and the other available entries
 * become candidates. A target count comes from the min and max settings and the wave number, and
 * random candidates are drawn until that count is met. The candidates list is a reused field whose
 * contents only matter during a single call.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 侵入口の並び。マップごとに置く。
/// ウェーブごとに、この中から使う入口を選ぶ。
/// </summary>
public class EnemyEntrySet : MonoBehaviour
{
    [Tooltip("このマップの入口。並びの順番は、ログの番号に使うだけ")]
    [SerializeField] private EnemyEntryPoint[] entries;

    [Tooltip("1つのウェーブで使う入口の数(少ない方)。仮置き:2")]
    [SerializeField, Min(1)] private int minActivePerWave = 2;

    [Tooltip("1つのウェーブで使う入口の数(多い方)。仮置き:3")]
    [SerializeField, Min(1)] private int maxActivePerWave = 3;

    [Tooltip("このウェーブから、入口の数が min〜max の間でランダムになる(それより前は min)。"
           + "序盤に攻め口が多すぎないように。仮置き:6")]
    [SerializeField, Min(1)] private int maxFromWave = 6;

    /// <summary>選べる入口の数(置いたが未配線のものは数えない)。</summary>
    public int Count
    {
        get
        {
            // Null slots left in the array are skipped, so this can be smaller than the array
            // length.
            int count = 0;
            if (entries != null)
            {
                foreach (EnemyEntryPoint entry in entries)
                {
                    if (entry != null) count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Returns the raw array including any null slots, unlike Count.
    /// </summary>
    public IReadOnlyList<EnemyEntryPoint> Entries => entries;

    /// <summary>
    /// このウェーブで使う入口を選んで result に入れる。
    /// - そのウェーブで使える入口(firstWave〜)の中から選ぶ
    /// - alwaysUsed の入口は必ず使う。これも使う本数に数える
    /// - 残りの候補からランダムに足して、決まった本数にする。maxFromWave 以降のウェーブでは
    ///   min〜max の間でその本数を引く
    /// - 使える入口が1つもない時は、すべての入口を候補にする(ウェーブが出なくならない)
    /// </summary>
    public void ChooseForWave(int waveNumber, List<EnemyEntryPoint> result)
    {
        // The caller's list is cleared and refilled, so anything already in it is lost.
        result.Clear();

        candidates.Clear();
        if (entries != null)
        {
            foreach (EnemyEntryPoint entry in entries)
            {
                if (entry == null || !entry.IsAvailable(waveNumber)) continue;
                if (entry.AlwaysUsed) result.Add(entry);
                else candidates.Add(entry);
            }
        }

        // そのウェーブで使う入口が1つもない(firstWave の設定ミス等)。すべてを候補に
        // 戻して、ウェーブが出なくならないようにしておく。
        if (candidates.Count == 0 && result.Count == 0)
        {
            // This fallback ignores both firstWave and alwaysUsed; if every slot is null, result
            // stays empty and the method returns before counting.
            foreach (EnemyEntryPoint entry in entries)
            {
                if (entry != null) candidates.Add(entry);
            }
            if (candidates.Count == 0)
            {
                return;
            }
        }

        // Taking Min and Max copes with the two limits being set in the wrong order in the
        // Inspector.
        int min = Mathf.Min(minActivePerWave, maxActivePerWave);
        int max = Mathf.Max(minActivePerWave, maxActivePerWave);
        // Integer Random.Range excludes its upper bound, hence max + 1; with 2 and 3, waves before
        // maxFromWave use 2 and later waves use 2 or 3.
        int count = waveNumber >= maxFromWave ? Random.Range(min, max + 1) : min;
        // The count never drops below the always-used entries already chosen (or 1) and never
        // exceeds what exists; e.g. min 2 with one always-used entry and no candidates gives 1.
        count = Mathf.Clamp(count, Mathf.Max(1, result.Count), result.Count + candidates.Count);

        // Each pick removes its candidate, so no entry is chosen twice.
        while (result.Count < count && candidates.Count > 0)
        {
            int index = Random.Range(0, candidates.Count);
            result.Add(candidates[index]);
            candidates.RemoveAt(index);
        }

        // 配列の順(置いた順)に並べ直して決まりにしておく。
        result.Sort((a, b) => System.Array.IndexOf(entries, a).CompareTo(System.Array.IndexOf(entries, b)));
    }

    /// <summary>
    /// Scratch list kept between calls so no new list is allocated per wave; it is cleared at the
    /// start of each ChooseForWave.
    /// </summary>
    private readonly List<EnemyEntryPoint> candidates = new List<EnemyEntryPoint>();
}
