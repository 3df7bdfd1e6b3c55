using UnityEngine;

/// <summary>
/// 限界突破の設定(ScriptableObject)。
/// 仲間にしたボスだけが、余りかけらを払って突破できる。突破するたびに、
/// 固有スキルの効果が上がり、クールタイムが縮む。決まった段でスキルの数も増える。
/// 段ごとの費用と伸びはここで決め、段数は LimitBreakService がセーブから読む。
/// </summary>
[CreateAssetMenu(fileName = "LimitBreakConfig", menuName = "Defense/Limit Break Config")]
public class LimitBreakConfig : ScriptableObject
{
    [Header("段数と費用")]
    [Tooltip("突破できる段数の上限")]
    [SerializeField, Min(0)] private int maxBreaks = 5;

    [Tooltip("段ごとの費用(余りかけらの数)。0番目 = 0→1段目、1番目 = 1→2段目 … 表より上の段は、表の最後の値を使う。空なら費用なし")]
    [SerializeField] private int[] costs = { 5, 10, 15, 20, 30 };

    [Header("1段ごとの伸び")]
    [Tooltip("1段ごとに、スキルの効果に足す割合(0.1 = 1段ごとに +10%)")]
    [SerializeField, Min(0f)] private float powerPerBreak = 0.1f;

    [Tooltip("1段ごとに、スキルのクールタイムから引く割合(0.05 = 1段ごとに -5%)")]
    [SerializeField, Range(0f, 0.2f)] private float cooldownCutPerBreak = 0.05f;

    [Header("スキルの数")]
    [Tooltip("この段に届いたら、スキルの数(砲台・分身など)を増やす")]
    [SerializeField, Min(1)] private int countBonusBreak = 5;

    [Tooltip("その段から増やすスキルの数。0 なら増やさない")]
    [SerializeField, Min(0)] private int extraCount = 1;

    /// <summary>突破できる段数の上限。</summary>
    public int MaxBreaks => maxBreaks;

    /// <summary>スキルの数が増える段。</summary>
    public int CountBonusBreak => countBonusBreak;

    /// <summary>
    /// いまの段数から、次の段へ上げる費用。上限に届いていれば 0。
    /// </summary>
    public int GetNextCost(int currentBreaks)
    {
        if (currentBreaks < 0 || currentBreaks >= maxBreaks || costs == null || costs.Length == 0)
        {
            return 0;
        }

        // Steps past the table reuse its last value: with 3 entries, the 4th and 5th breaks cost
        // the same as the 3rd.
        int index = Mathf.Min(currentBreaks, costs.Length - 1);
        return Mathf.Max(0, costs[index]);
    }

    /// <summary>
    /// その段数までの突破で使ったかけらの合計(余りかけらから引く分)。
    /// </summary>
    public int GetSpentShards(int breakCount)
    {
        int count = Mathf.Clamp(breakCount, 0, maxBreaks);
        int spent = 0;
        for (int i = 0; i < count; i++)
        {
            spent += GetNextCost(i);
        }
        return spent;
    }

    /// <summary>スキルの効果にかける倍率(0段なら 1)。</summary>
    public float GetSkillPowerMultiplier(int breakCount)
    {
        return 1f + powerPerBreak * ClampBreaks(breakCount);
    }

    /// <summary>スキルのクールタイムにかける倍率(0段なら 1)。</summary>
    public float GetSkillCooldownMultiplier(int breakCount)
    {
        // The floor keeps a long table of breaks from driving the cooldown to zero.
        return Mathf.Max(0.1f, 1f - cooldownCutPerBreak * ClampBreaks(breakCount));
    }

    /// <summary>スキルの数に足す数(Count Bonus Break に届いていなければ 0)。</summary>
    public int GetSkillExtraCount(int breakCount)
    {
        return ClampBreaks(breakCount) >= countBonusBreak ? extraCount : 0;
    }

    // Counts past the cap (a lowered Max Breaks after the save was written) act as the cap.
    private int ClampBreaks(int breakCount)
    {
        return Mathf.Clamp(breakCount, 0, maxBreaks);
    }
}
