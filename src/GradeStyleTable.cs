/*
 * Maps an upgrade-progress ratio from 0 to 1 to a grade letter and colour. Get loads the table
 * asset from Resources once, caches it in a static field, and creates an in-memory instance with
 * the built-in rows when the asset is missing. GetTier then scans every row and picks the highest
 * one whose threshold the ratio reaches.
 */
using System;
using UnityEngine;

/// <summary>
/// ユニット全体の評価の段1つ(GradeStyleTable の表の1行)
/// </summary>
[Serializable]
public class GradeTier
{
    [Tooltip("評価の文字(例:A)")]
    public string label = "D";

    [Tooltip("この評価になる、強化の進み具合(0〜1。1 = 全部の強化が上限)")]
    [Range(0f, 1f)]
    public float minRatio;

    [Tooltip("評価の文字の色")]
    public Color color = Color.white;
}

/// <summary>
/// ユニット全体の評価(バッジ・ツールチップ)の文字と色の表。
/// Resources の GradeStyleTable から読む。無ければ、ここの初期値の表を使う。
/// </summary>
[CreateAssetMenu(menuName = "Defense/Grade Style Table", fileName = "GradeStyleTable")]
public class GradeStyleTable : ScriptableObject
{
    private const string ResourcePath = "GradeStyleTable";
    /// <summary>
    /// Lets a ratio that falls just short of a threshold through float rounding, such as 0.69999
    /// against 0.7, still reach that row.
    /// </summary>
    private const float Epsilon = 0.0001f;

    /// <summary>
    /// Rows are matched by minRatio rather than by position, so order matters only between rows
    /// with equal thresholds, where the later row wins.
    /// </summary>
    [Tooltip("評価の段(低い順)。文字は強化の成績(GradeTable)と同じにする。割合と色はすべて【仮置き】")]
    [SerializeField]
    private GradeTier[] tiers = new GradeTier[]
    {
        new GradeTier { label = "D", minRatio = 0f, color = new Color(0.60f, 0.62f, 0.66f, 1f) },
        new GradeTier { label = "C", minRatio = 0.2f, color = new Color(0.44f, 0.82f, 0.55f, 1f) },
        new GradeTier { label = "C+", minRatio = 0.3f, color = new Color(0.44f, 0.82f, 0.55f, 1f) },
        new GradeTier { label = "B", minRatio = 0.4f, color = new Color(0.25f, 0.66f, 1f, 1f) },
        new GradeTier { label = "B+", minRatio = 0.55f, color = new Color(0.25f, 0.66f, 1f, 1f) },
        new GradeTier { label = "A", minRatio = 0.7f, color = new Color(0.94f, 0.64f, 0.23f, 1f) },
        new GradeTier { label = "A+", minRatio = 0.85f, color = new Color(0.94f, 0.64f, 0.23f, 1f) },
        new GradeTier { label = "S", minRatio = 1f, color = new Color(1f, 0.24f, 0.55f, 1f) },
    };

    private static GradeStyleTable loaded;
    /// <summary>
    /// Shared default row (label D, white). It is returned only when the table holds no non-null
    /// rows.
    /// </summary>
    private static readonly GradeTier Fallback = new GradeTier();

    /// <summary>
    /// Resources から読む(無ければ初期値の表を作る)。null は返さない
    /// </summary>
    public static GradeStyleTable Get()
    {
        if (loaded == null)
        {
            loaded = Resources.Load<GradeStyleTable>(ResourcePath);
        }
        if (loaded == null)
        {
            // Without the asset the built-in rows are used, so callers never need a null check.
            loaded = CreateInstance<GradeStyleTable>();
        }
        return loaded;
    }

    /// <summary>進み具合(0〜1)に合う評価の段。表が空なら白い D</summary>
    public GradeTier GetTier(float ratio)
    {
        GradeTier found = null;
        // Tracks the row with the smallest threshold, for a ratio that reaches no row at all, such
        // as a negative one.
        GradeTier lowest = null;
        if (tiers != null)
        {
            foreach (GradeTier tier in tiers)
            {
                if (tier == null)
                {
                    continue;
                }
                if (lowest == null || tier.minRatio < lowest.minRatio)
                {
                    lowest = tier;
                }
                // The highest reached row wins, so the rows need not be in order.
                if (ratio + Epsilon >= tier.minRatio && (found == null || tier.minRatio >= found.minRatio))
                {
                    // Example with the default rows: ratio 0.62 reaches D, C, C+, B and B+, so B+
                    // (0.55) is kept. Ratio 0.99995 still reaches S through Epsilon.
                    found = tier;
                }
            }
        }

        // Below every threshold the lowest row is used, so a table with any non-null row always
        // returns one of its own rows.
        return found ?? lowest ?? Fallback;
    }
}
