using System;
using UnityEngine;

/// <summary>
/// 成績の文字1つと、その成績になる段階の割合(GradeTable の表の1行)
/// </summary>
[Serializable]
public class GradeStep
{
    [Tooltip("成績の文字(例:C、B+)。PartRequirementTable の文字と同じにする")]
    [SerializeField] private string grade = "D";
    [Tooltip("この成績になる、上限の段階に対する割合(0〜1。1 = 上限)【仮置き】")]
    [SerializeField, Range(0f, 1f)] private float minRatio;

    public string Grade => grade;
    public float MinRatio => minRatio;

    public GradeStep(string grade, float minRatio)
    {
        this.grade = grade;
        this.minRatio = minRatio;
    }
}

/// <summary>
/// 強化の段階を、成績の文字(D〜S)に置きかえる表(ScriptableObject)。
/// 強化画面の成績の文字と、成績上げに要るパーツの表(PartRequirementTable)が同じ表を使います
/// </summary>
[CreateAssetMenu(menuName = "Defense/Grade Table", fileName = "GradeTable")]
public class GradeTable : ScriptableObject
{
    /// <summary>
    /// Lets a level that lands exactly on a boundary (for example 7 of 10 against 0.7) reach it
    /// despite float rounding.
    /// </summary>
    private const float Epsilon = 0.0001f;

    [Tooltip("成績の文字と、その成績になる割合(低い順)。割合はすべて【仮置き】")]
    [SerializeField] private GradeStep[] steps =
    {
        new GradeStep("D", 0f),
        new GradeStep("C", 0.2f),
        new GradeStep("C+", 0.3f),
        new GradeStep("B", 0.4f),
        new GradeStep("B+", 0.55f),
        new GradeStep("A", 0.7f),
        new GradeStep("A+", 0.85f),
        new GradeStep("S", 1f),
    };

    /// <summary>
    /// その段階の成績の文字。上限が 0 以下なら一番下の成績。表が空なら段階の数字
    /// </summary>
    public string GetGrade(int level, int maxLevel)
    {
        if (steps == null || steps.Length == 0)
        {
            return level.ToString();
        }

        // Example with a cap of 10: level 0 and 1 are D, 2 is C, 7 is A and 10 is S. Levels past
        // the cap (limit break) stay S.
        float ratio = maxLevel > 0 ? (float)level / maxLevel : 0f;
        GradeStep found = null;
        foreach (GradeStep step in steps)
        {
            if (step == null || ratio + Epsilon < step.MinRatio)
            {
                continue;
            }

            // The highest reached row wins, so the rows need not be in order.
            if (found == null || step.MinRatio >= found.MinRatio)
            {
                found = step;
            }
        }

        if (found == null)
        {
            // Every row is above the ratio: the lowest row is the grade.
            foreach (GradeStep step in steps)
            {
                if (step != null && (found == null || step.MinRatio < found.MinRatio))
                {
                    found = step;
                }
            }
        }

        return found != null ? found.Grade : level.ToString();
    }
}
