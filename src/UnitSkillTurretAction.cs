/*
 * Plans and deploys a row of turrets. TryPlan faces the nearest opponent in range and searches
 * outward along that direction. At each step it lays out a row centred across that direction and
 * accepts the first row in which no spot is within BaseClearance of a base. The points and
 * rotation found are shared: BeginTelegraph marks each spot, and Execute spawns a SkillTurret at
 * each with staggered drop delays, then returns the row's centre. UnitSkillTurretSettings holds
 * the inspector values for count, spacing, search distances, firing, drop and colours.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 鋼鉄の砲台。いちばん近い敵の方へ、置ける地面を探して砲台を横に並べて降らせる。
/// </summary>
public class UnitSkillTurretAction : UnitSkillAction
{
    /// <summary>
    /// Outward search step in metres; with the defaults 5 to 16 m, rows are tried at 5, 6, …, 16,
    /// which is 12 attempts.
    /// </summary>
    private const float SearchStep = 1f;
    /// <summary>
    /// Turret i waits i × 0.12 s before dropping; for three turrets that is 0, 0.12 and 0.24 s.
    /// </summary>
    private const float DropStagger = 0.12f;

    // 砲台を置く場所。
    private readonly List<Vector3> points = new List<Vector3>();

    // 砲台の向き。
    private Quaternion rotation;

    private int chargeHandle = -1;

    // 置く場所ごとの表示。
    private readonly List<int> spotHandles = new List<int>();
    /// <summary>
    /// Radius of each spot marker shown during the telegraph.
    /// </summary>
    private const float SpotRadius = 1.3f;

    /// <summary>砲台の置き場所を探す。近い敵の方へ、MinDistance から MaxDistance まで外へ向かって探す。</summary>
    public override bool TryPlan()
    {
        var opponents = UnitRegistry.GetOpponents(Owner.Faction);
        // At least MinTargets opponents must be within SearchRange before a direction is even
        // chosen.
        if (
            SkillTargeting.CountWithin(opponents, OwnerPosition, SearchRange)
            < Skill.MinTargets
        )
        {
            return false;
        }
        var nearest = SkillTargeting.FindNearest(opponents, OwnerPosition, SearchRange);
        if (nearest == null)
        {
            return false;
        }
        var to = nearest.transform.position - OwnerPosition;
        to.y = 0f;
        // If the nearest opponent is within 0.1 m horizontally, no direction can be formed, so
        // planning fails.
        if (to.sqrMagnitude < 0.01f)
        {
            return false;
        }
        var forward = to.normalized;
        // Cross(up, forward) gives a horizontal vector to the right of forward; for forward
        // (0,0,1) it is (1,0,0).
        var side = Vector3.Cross(Vector3.up, forward);
        var skill = Skill.Turret;
        // Ground height is sampled once under the owner, and every spot at every distance uses
        // that same y.
        float groundY = SkillTargeting.GroundHeightUnder(OwnerPosition);
        int width = UnitSkillData.AddExtraCount(skill.TurretCount, Owner);
        for (float d = skill.MinDistance; d <= skill.MaxDistance; d += SearchStep)
        {
            var anchor = OwnerPosition + forward * d;
            anchor.y = groundY;
            points.Clear();
            bool clear = true;
            for (int i = 0; i < width; i++)
            {
                // Centres the row on the anchor: width 3 with spacing 5 gives offsets −5, 0 and 5,
                // and width 2 gives −2.5 and 2.5.
                var p = anchor + side * ((i - (width - 1) * 0.5f) * skill.Spacing);
                // A single blocked spot rejects the whole row, and the search moves one step
                // farther out.
                if (SkillTargeting.IsNearAnyBase(p, skill.BaseClearance))
                {
                    clear = false;
                    break;
                }
                points.Add(p);
            }
            if (clear)
            {
                rotation = Quaternion.LookRotation(forward, Vector3.up);
                return true;
            }
        }
        // On failure points is left empty, so a telegraph or Execute would place nothing. rotation
        // keeps its earlier value.
        points.Clear();
        return false;
    }

    public override void BeginTelegraph(float castTime)
    {
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            chargeHandle = fx.PlayCharge(
                OwnerPosition,
                2f,
                Skill.EffectColor,
                castTime
            );
            for (int i = 0; i < points.Count; i++)
            {
                spotHandles.Add(fx.ShowArea(points[i], SpotRadius, Skill.EffectColor, castTime, true, true));
            }
        }
        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            for (int i = 0; i < spotHandles.Count; i++)
            {
                fx.HideRing(spotHandles[i]);
            }
        }
        chargeHandle = -1;
        spotHandles.Clear();
    }

    public override Vector3 Execute()
    {
        // Reuses the cancel path to hide the charge and spot markers before the turrets appear.
        CancelTelegraph();
        float power = Skill.GetPower(Owner);
        var center = Vector3.zero;
        for (int i = 0; i < points.Count; i++)
        {
            var go = new GameObject(string.Format("Turret_{0}_{1}", Owner.name, i));
            go.transform.SetPositionAndRotation(points[i], rotation);
            go.AddComponent<SkillTurret>()
                .Setup(
                    Owner,
                    Skill,
                    Skill.Duration,
                    power,
                    i * DropStagger
                );
            center += points[i];
        }
        Debug.Log(
            string.Format("[スキル] {0} の鋼鉄の砲台:{1}基、1発 {2:F0}、{3:F0}秒", Owner.name, points.Count, power, Skill.Duration),
            Owner
        );

        // Returns the average spot position, falling back to the owner's position when nothing was
        // planned.
        return points.Count > 0 ? center / points.Count : OwnerPosition;
    }
}

/// <summary>
/// 鋼鉄の砲台用の値。
/// </summary>
[Serializable]
public class UnitSkillTurretSettings
{
    [Tooltip("1回で降ろす砲台の数。砲台は1基ずつ数えるので、上の Max Active をこの数以上にする(少ないと、古い砲台から消える)")]
    [SerializeField, Range(1, 4)]
    private int turretCount = 2;

    [Tooltip("砲台どうしの横の間隔(m)")]
    [SerializeField, Min(0.5f)]
    private float spacing = 5f;

    [Tooltip("イリーナから、敵の方へ何m以上離れた地面に置くか(この距離から外へ向かって、置ける場所を探す)")]
    [SerializeField, Min(0f)]
    private float minDistance = 5f;

    /// <summary>
    /// If minDistance exceeds maxDistance, the search loop never runs and TryPlan always fails.
    /// </summary>
    [Tooltip("イリーナから、敵の方へ何mまでの地面に置けるか")]
    [SerializeField, Min(1f)]
    private float maxDistance = 16f;

    [Tooltip("基地の台から、少なくとも何m離して置くか(台にめり込まないように)")]
    [SerializeField, Min(0f)]
    private float baseClearance = 1.5f;

    [Tooltip("撃つ間隔(秒)")]
    [SerializeField, Min(0.05f)]
    private float fireInterval = 0.35f;

    [Tooltip("砲台の射程(m。砲台から測る)")]
    [SerializeField, Min(1f)]
    private float fireRange = 16f;

    [Tooltip("首を回す速さ(度/秒)")]
    [SerializeField, Min(10f)]
    private float turnSpeed = 360f;

    [Tooltip("空から落ちてくる高さ(m)と、落ちきるまでの秒数")]
    [SerializeField, Min(0f)]
    private float dropHeight = 12f;

    [SerializeField, Min(0.05f)]
    private float dropTime = 0.35f;

    [Tooltip("砲台の体の色")]
    [SerializeField]
    private Color bodyColor = new Color(0.33f, 0.36f, 0.40f, 1f);

    [Tooltip("目(センサー)の光と、弾の光の色")]
    [SerializeField]
    private Color glowColor = new Color(1f, 0.6f, 0.2f, 1f);

    public int TurretCount => turretCount;
    public float Spacing => spacing;
    public float MinDistance => minDistance;
    public float MaxDistance => maxDistance;
    public float BaseClearance => baseClearance;
    public float FireInterval => fireInterval;
    public float FireRange => fireRange;
    public float TurnSpeed => turnSpeed;
    public float DropHeight => dropHeight;
    public float DropTime => dropTime;
    public Color BodyColor => bodyColor;
    public Color GlowColor => glowColor;
}
