/*
 * Holds the global finisher switches and the list of definitions, and picks one definition for an
 * enemy/ally pair. TryPick tries up to three matching levels from strict to loose;
 * CollectCandidates fills the shared candidates list with the best-scoring definitions at a level,
 * and PickFromCandidates drops motions this ally has already shown before WeightedPick draws one
 * by weight. The per-ally motion history lives on the asset at runtime and is only cleared by
 * ResetHistory.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// フィニッシャー演出カタログ【仮置き】。
/// Asset メニューの「Defense/Finisher/Catalog」から作る。
/// </summary>
[CreateAssetMenu(fileName = "FinisherCatalog", menuName = "Defense/Finisher/Catalog")]
public class FinisherCatalog : ScriptableObject
{
    [Header("全体の設定")]
    [Tooltip("オフにすると、フィニッシャー演出をまったく出さない")]
    [SerializeField] bool isEnabled = true;

    [Tooltip("味方が敵に倒された時に、演出を出す確率(0〜1)。【仮置き】1")]
    [SerializeField, Range(0f, 1f)] float chance = 1f;

    [Tooltip("同時に再生する演出の上限。これを超える時は、新しい演出を出さない(重くならないように)。【仮置き】2")]
    [SerializeField, Min(1)] int maxConcurrent = 2;

    [Tooltip("演出の長さに足す、予備の時間(秒)。何かの理由で終わらなかった時も、長さ+この時間で必ず片付ける")]
    [SerializeField, Min(0f)] float safetyExtraTime = 2f;

    [Header("演出の一覧")]
    [Tooltip("使う演出。条件が細かく合うもの(敵と味方の両方を指定したもの)が優先され、同じくらいなら選ばれやすさで抽選する")]
    [SerializeField] List<FinisherDefinition> definitions = new List<FinisherDefinition>();

    /// <summary>同じ味方のモーションが続けて出ないようにするための履歴(味方ごと)。</summary>
    readonly Dictionary<UnitData, List<AnimationClip>> usedMotions
        = new Dictionary<UnitData, List<AnimationClip>>();

    /// <summary>
    /// Scratch list shared by the three picking methods; TryPick empties it when done.
    /// </summary>
    readonly List<FinisherDefinition> candidates = new List<FinisherDefinition>();

    public bool IsEnabled { get { return isEnabled; } }
    public float Chance { get { return chance; } }
    public int MaxConcurrent { get { return maxConcurrent; } }
    public float SafetyExtraTime { get { return safetyExtraTime; } }
    public IReadOnlyList<FinisherDefinition> Definitions { get { return definitions; } }

    /// <summary>
    /// プレイ(試合)の始まりで呼ぶ。同じモーションが続けて出ないようにする履歴を消す。
    /// </summary>
    public void ResetHistory()
    {
        usedMotions.Clear();
    }

    /// <summary>
    /// 倒した敵・倒された味方で、出す演出を選ぶ。
    /// 条件が細かく合うものから順に探す(合うものが無ければ、合う度合いを1段ずつ緩める)。
    /// </summary>
    public bool TryPick(UnitData enemyData, UnitData allyData, out FinisherDefinition picked)
    {
        picked = null;
        // Level 0 checks both enemy and ally slots, level 1 only the ally slot, level 2 accepts
        // any playable definition; the loop stops at the first level that yields a pick.
        for (int relax = 0; relax < 3 && picked == null; relax++)
        {
            CollectCandidates(enemyData, allyData, relax);
            if (candidates.Count > 0)
            {
                picked = PickFromCandidates(allyData);
            }
        }

        candidates.Clear();
        return picked != null;
    }

    void CollectCandidates(UnitData enemyData, UnitData allyData, int relax)
    {
        candidates.Clear();
        int best = -1;
        for (int i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            if (definition == null || !definition.IsEnabled || definition.Weight <= 0f) continue;
            string reason;
            if (!definition.IsPlayable(out reason)) continue; // 動きが未設定などは候補にしない
            int score;
            if (relax == 0)
            {
                score = definition.GetMatchScore(enemyData, allyData);
            }
            else if (relax == 1)
            {
                // 味方だけが合う演出(敵の指定は見ない)
                score = definition.Ally == null ? 0 : (definition.Ally == allyData ? 1 : -1);
            }
            else
            {
                score = 0; // どの組み合わせでも合う演出(「誰でも」)
            }

            if (score < 0) continue;
            // Only the top score survives. Example at level 0 for enemy X and ally Y: a definition
            // naming both scores 2, one naming only Y scores 1, a wildcard scores 0, and only the
            // first is kept.
            if (score < best) continue;
            if (score > best)
            {
                best = score;
                candidates.Clear();
            }

            candidates.Add(definition);
        }
    }

    FinisherDefinition PickFromCandidates(UnitData allyData)
    {
        if (allyData == null) return WeightedPick();

        if (!usedMotions.TryGetValue(allyData, out var used))
        {
            used = new List<AnimationClip>();
            usedMotions[allyData] = used;
        }

        // 直近と同じモーションを避ける(別のモーションが1つも無い時だけ、続けて出す)。
        bool hasFresh = false;
        // Looks for a candidate whose ally clip this ally has not shown since its history was last
        // trimmed.
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!used.Contains(candidates[i].AllyClip))
            {
                hasFresh = true;
                break;
            }
        }

        if (!hasFresh)
        {
            // 全部出しているなら、この味方の履歴を作り直す
            for (int i = 0; i < candidates.Count; i++)
            {
                // Every candidate clip is already in the history, so those clips are forgotten and
                // all candidates become eligible again.
                used.Remove(candidates[i].AllyClip);
            }
        }

        // At least one candidate remains, since either a fresh one existed or these clips were
        // just removed from the history.
        candidates.RemoveAll(definition => used.Contains(definition.AllyClip));
        var picked = WeightedPick();
        if (picked != null) used.Add(picked.AllyClip);
        return picked;
    }

    FinisherDefinition WeightedPick()
    {
        float total = 0f;
        for (int i = 0; i < candidates.Count; i++) total += candidates[i].Weight;
        // Candidates reaching here all have Weight above 0 because CollectCandidates filters them,
        // so only an empty list returns null.
        if (candidates.Count == 0 || total <= 0f) return null;

        // Example: weights 1 and 3, total 4, Random.value 0.5 gives point 2; subtracting 1 leaves
        // 1, subtracting 3 goes below 0, so the second is chosen.
        float point = Random.value * total;
        for (int i = 0; i < candidates.Count; i++)
        {
            point -= candidates[i].Weight;
            if (point <= 0f) return candidates[i];
        }

        // Fallback for when rounding leaves point just above 0 after the last subtraction.
        return candidates[candidates.Count - 1];
    }
}
