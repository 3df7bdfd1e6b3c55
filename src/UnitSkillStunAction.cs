/*
 * Plans and throws the stun-grenade skill. TryPlan picks the densest opponent cluster as the first
 * landing point, then keeps adding points until it reaches the grenade count or runs out of
 * candidates. Each added point is the in-range live opponent whose surroundings hold the most
 * opponents while staying at least MinSeparation from every point already chosen. The points list
 * is shared state: BeginTelegraph draws one area ring per point, and Execute passes the list to a
 * new SkillStunGrenade and returns the first point. TryPlan must therefore succeed before the
 * other two run. UnitSkillStunSettings holds the inspector-tuned values for count, spacing,
 * flight, stun and visuals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// スタングレネード。敵が固まった場所を、離れた順に投げる数だけ選び、そこへ投げる。
/// </summary>
public class UnitSkillStunAction : UnitSkillAction
{
    // 投げる場所(1つ目は敵がいちばん固まった場所、2つ目以降は離れた順)。
    private readonly List<Vector3> points = new List<Vector3>();

    /// <summary>
    /// Handle from fx.PlayCharge, or -1 when no charge effect is being shown; both hide paths set
    /// it back to -1.
    /// </summary>
    private int chargeHandle = -1;

    // 投げる場所ごとの範囲表示(points と同じ順番)。
    private readonly List<int> ringHandles = new List<int>();

    /// <summary>
    /// Returns false only when no dense first point exists. On success, points holds between one
    /// and total entries; for example, with total 3 but only one separated opponent left, two
    /// grenades are planned.
    /// </summary>
    public override bool TryPlan()
    {
        var opponents = UnitRegistry.GetOpponents(Owner.Faction);
        Vector3 found;
        int size;
        if (
            !SkillTargeting.FindDensestPoint(
                opponents,
                OwnerPosition,
                SearchRange,
                Skill.Radius,
                Skill.MinTargets,
                out found,
                out size
            )
        )
        {
            return false;
        }
        // Each planning attempt starts empty, so points from an earlier plan are not thrown again.
        points.Clear();
        points.Add(found);
        // AddExtraCount adjusts the configured count for this owner; if the result is 1 or less,
        // the loop below never runs.
        int total = UnitSkillData.AddExtraCount(Skill.Stun.GrenadeCount, Owner);
        while (points.Count < total)
        {
            if (!TryFindSeparatedPoint(opponents, out var next))
            {
                // Nothing new joins points when this fails, so a retry would fail the same way;
                // stopping here leaves fewer grenades.
                break;
            }
            points.Add(next);
        }
        return true;
    }

    /// <summary>
    /// 選んだ場所から MinSeparation 以上離れた敵のうち、範囲内の敵がいちばん多い位置を探す。
    /// </summary>
    private bool TryFindSeparatedPoint(IReadOnlyList<Unit> opponents, out Vector3 point)
    {
        // Candidates are only live opponent positions, not arbitrary spots. Because best starts at
        // 0, the method returns false if no candidate passes the filters or every count is 0.
        // Because the comparison is strict, ties keep the earlier opponent in the list.
        point = Vector3.zero;
        int best = 0;
        float separation = Skill.Stun.MinSeparation;
        for (int i = 0; i < opponents.Count; i++)
        {
            var opponent = opponents[i];
            if (!SkillTargeting.IsAlive(opponent))
            {
                continue;
            }
            var candidate = opponent.transform.position;
            if (SkillTargeting.PlanarDistance(candidate, OwnerPosition) > SearchRange)
            {
                continue;
            }
            if (IsNearChosen(candidate, separation))
            {
                continue;
            }
            // The count covers all opponents within Radius, including any already covered by
            // earlier points, so overlapping coverage is not subtracted.
            int count = SkillTargeting.CountWithin(opponents, candidate, Skill.Radius);
            if (count > best)
            {
                best = count;
                point = candidate;
            }
        }
        return best > 0;
    }

    /// <summary>既に選んだ場所のどれかから separation 未満の距離なら true(高さは見ない)。</summary>
    private bool IsNearChosen(Vector3 position, float separation)
    {
        // Example: separation 6 with a chosen point at (0,0,0); a candidate at (4,10,3) is 5 m
        // away on the plane, so it counts as near.
        for (int i = 0; i < points.Count; i++)
        {
            if (SkillTargeting.PlanarDistance(position, points[i]) < separation)
            {
                return true;
            }
        }
        return false;
    }

    public override void BeginTelegraph(float castTime)
    {
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // The charge effect plays at the owner for the cast time. The rings are added in
            // points order, so ringHandles[i] belongs to points[i].
            chargeHandle = fx.PlayCharge(OwnerPosition, 1.5f, Skill.EffectColor, castTime);
            for (int i = 0; i < points.Count; i++)
            {
                // 飛んでいく秒数のぶん、範囲表示も長く出す。
                ringHandles.Add(
                    fx.ShowArea(
                        points[i],
                        Skill.Radius,
                        Skill.EffectColor,
                        castTime + Skill.Stun.FlightTime,
                        true,
                        true
                    )
                );
            }
        }

        // The sound is raised even when no fx instance exists.
        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            for (int i = 0; i < ringHandles.Count; i++)
            {
                fx.HideRing(ringHandles[i]);
            }
        }

        // Reset happens even without fx, so a repeated cancel does not hide the same handles
        // twice.
        chargeHandle = -1;
        ringHandles.Clear();
    }

    /// <summary>
    /// スタングレネードを投げる。範囲表示はグレネードが着くまで残す。
    /// </summary>
    public override Vector3 Execute()
    {
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // Only the charge is hidden. Clearing ringHandles without hiding them lets the rings
            // expire on their own, and a later CancelTelegraph cannot remove them early.
            fx.HideRing(chargeHandle);
        }

        chargeHandle = -1;
        ringHandles.Clear();

        float power = Skill.GetPower(Owner);
        var root = new GameObject("StunGrenade_" + Owner.name);
        root.transform.position = OwnerPosition;
        root.AddComponent<SkillStunGrenade>()
            .Setup(
                Owner,
                Skill,
                points,
                power
            );
        Debug.Log(string.Format("[スキル] {0} のスタングレネード:{1}個", Owner.name, points.Count), Owner);
        // points[0] is the densest point from TryPlan; an empty list would fail here, so Execute
        // needs a successful plan first.
        return points[0];
    }
}

/// <summary>
/// スタングレネード用の値。
/// </summary>
[Serializable]
public class UnitSkillStunSettings
{
    [Tooltip("投げる数(敵が固まった場所を、離れた順に選ぶ。場所が足りなければ少なく投げる)")]
    [SerializeField, Range(1, 4)]
    private int grenadeCount = 2;

    [Tooltip("2個目以降の落ちる場所を、前の場所から何m以上離すか")]
    [SerializeField, Min(0f)]
    private float minSeparation = 6f;

    [Tooltip("飛んでいく秒数と、放物線の高さ(m)。2個目以降は、少し遅れて投げる")]
    [SerializeField, Min(0.1f)]
    private float flightTime = 0.6f;

    [SerializeField, Min(0f)]
    private float arcHeight = 4f;

    [SerializeField, Min(0f)]
    private float throwGap = 0.15f;

    [Tooltip("ボスは気絶させず、遅くするだけ。その時の移動の倍率(0.5 なら半分の速さ)")]
    [SerializeField, Range(0.05f, 1f)]
    private float bossSlow = 0.5f;

    [Tooltip("閃光を浴びた敵(ボスも)が、気絶の秒数の間に味方から受けるダメージの倍率(1.3 なら +30%。1 なら無し)")]
    [SerializeField, Range(1f, 3f)]
    private float stunnedVulnerability = 1.3f;

    [Tooltip("気絶の印(頭の上で回る星)の、足元からの高さ(m)と、一度に出す数の上限")]
    [SerializeField, Min(0.5f)]
    private float starHeight = 2.4f;

    [SerializeField, Range(1, 16)]
    private int maxStars = 10;

    [Tooltip("閃光の色")]
    [SerializeField]
    private Color flashColor = new Color(1f, 1f, 0.85f, 1f);

    /// <summary>
    /// Read-only accessors; the values are set only through the inspector fields above.
    /// </summary>
    public int GrenadeCount => grenadeCount;
    public float MinSeparation => minSeparation;
    public float FlightTime => flightTime;
    public float ArcHeight => arcHeight;
    public float ThrowGap => throwGap;
    public float BossSlow => bossSlow;
    public float StunnedVulnerability => stunnedVulnerability;
    public float StarHeight => starHeight;
    public int MaxStars => maxStars;
    public Color FlashColor => flashColor;
}
