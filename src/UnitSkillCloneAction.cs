/*
 * Chooses where shadow clones appear and which enemy each one aims at first, shows those spots as
 * a telegraph, then hands the prepared lists to a SkillShadowClones component. TryPlan fills the
 * spawnPoints and firstTargets lists. BeginTelegraph draws one line and one ring per spot and
 * records their effect handles. Execute first removes those effects through CancelTelegraph and
 * then spawns the clones. The two lists are index-paired, so entry i of spawnPoints is where the
 * clone aimed at entry i of firstTargets appears.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 影分身(Shadow Clones)。
///
/// 使ったユニットから <c>SearchRange</c> 以内の敵を近い順に並べ、分身1体ごとに狙う敵を1体ずつ割り当てる。
/// 分身は、狙った敵から使ったユニットの方へ <c>StandOff</c> だけ手前の地点に出る。
/// 敵より分身が多い時は、同じ敵の周りで <c>ReuseAngle</c> ずつ左右にずらした地点を使う。
///
/// 発動の条件:
///  - <c>SearchRange</c> 以内の敵が <c>MinTargets</c> 体以上いる。
///
/// 【手順】
///  1. 予兆。チャージの光と、使ったユニットから各地点への線、各地点の輪を出す。
///  2. 発動。分身の動き(跳ぶ・撃つ・消える)は SkillShadowClones に任せる。
/// </summary>
public class UnitSkillCloneAction : UnitSkillAction
{
    /// <summary>
    /// Reused buffer of enemies within SearchRange; after TryPlan it is ordered nearest first by
    /// horizontal distance from the caster.
    /// </summary>
    private readonly List<Unit> candidates = new List<Unit>();
    /// <summary>
    /// Kept in step with firstTargets: both are cleared and appended together, one entry per clone.
    /// </summary>
    private readonly List<Vector3> spawnPoints = new List<Vector3>();
    private readonly List<Unit> firstTargets = new List<Unit>();
    /// <summary>
    /// -1 means no charge effect is recorded; CancelTelegraph restores this value.
    /// </summary>
    private int chargeHandle = -1;
    /// <summary>
    /// Handles from BeginTelegraph, kept so CancelTelegraph can hide exactly those rings and lines;
    /// both lists are emptied after hiding.
    /// </summary>
    private readonly List<int> ringHandles = new List<int>();
    private readonly List<int> lineHandles = new List<int>();

    // 同じ敵を2回目以降に割り当てる時、地点を左右交互にずらす角度(度)と、地点に出す輪の半径。
    private const float ReuseAngle = 75f;
    private const float SpotRadius = 1f;

    public override bool TryPlan()
    {
        SkillTargeting.CollectWithin(UnitRegistry.GetOpponents(Owner.Faction), OwnerPosition, SearchRange, candidates);
        // The zero check keeps the i % candidates.Count and i / candidates.Count below from
        // running on an empty list.
        if (candidates.Count < Skill.MinTargets || candidates.Count == 0)
        {
            return false;
        }
        Vector3 origin = OwnerPosition;
        // Nearest enemies come first, so when there are more enemies than clones, the closest ones
        // are chosen.
        candidates.Sort((a, b) => SkillTargeting.PlanarDistance(a.transform.position, origin)
            .CompareTo(SkillTargeting.PlanarDistance(b.transform.position, origin)));
        UnitSkillCloneSettings settings = Skill.Clone;
        spawnPoints.Clear();
        firstTargets.Clear();
        // Base count plus the owner's SkillExtraCount; for example 3 clones with 1 extra gives 4
        // spawn points.
        int cloneCount = UnitSkillData.AddExtraCount(settings.CloneCount, Owner);
        for (int i = 0; i < cloneCount; i++)
        {
            // Enemies are cycled in order: with 2 enemies A, B and 5 clones, i = 0..4 picks A, B,
            // A, B, A with round = 0, 0, 1, 1, 2.
            Unit target = candidates[i % candidates.Count];
            int round = i / candidates.Count;
            Vector3 enemyPosition = target.transform.position;
            Vector3 dir = origin - enemyPosition;
            dir.y = 0f;
            // dir points from the enemy toward the caster on the ground plane; if the two are
            // nearly at one spot, world forward is used so normalizing never sees a zero vector.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // Round 0 has no turn; later rounds alternate sides with growing steps: round 1 gives
            // +75°, 2 gives −75°, 3 gives +150°, 4 gives −150°, so repeat clones on one enemy do
            // not share a spot.
            float angle = round == 0 ? 0f : ReuseAngle * ((round + 1) / 2) * (round % 2 == 1 ? 1f : -1f);
            // The point is StandOff metres from the enemy, e.g. 2.5 m straight toward the caster
            // in round 0, or the same distance swung around the enemy in later rounds.
            Vector3 offset = Quaternion.Euler(0f, angle, 0f) * dir * settings.StandOff;
            spawnPoints.Add(enemyPosition + offset);
            firstTargets.Add(target);
        }
        return true;
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            Color color = Skill.Clone.CloneColor;
            // The configured clone color is semi-transparent; alpha is forced to 1 so the
            // telegraph draws at full strength.
            color.a = 1f;
            chargeHandle = fx.PlayCharge(OwnerPosition, 1.8f, color, castTime);
            for (int i = 0; i < spawnPoints.Count; i++)
            {
                // One ground band from the caster to each spot and one ring of SpotRadius on it,
                // both lasting castTime; handles are appended in spot order.
                lineHandles.Add(fx.ShowLine(UnitSkillFx.LineStyle.GroundBand, OwnerPosition, spawnPoints[i], 0.6f, color, castTime, 0f, 0f));
                ringHandles.Add(fx.ShowArea(spawnPoints[i], SpotRadius, color, castTime, true, true));
            }
        }
        // The sound is requested even when no effect system exists.
        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            for (int i = 0; i < ringHandles.Count; i++)
            {
                fx.HideRing(ringHandles[i]);
            }
            for (int i = 0; i < lineHandles.Count; i++)
            {
                fx.HideLine(lineHandles[i]);
            }
        }
        // Reset runs whether or not fx exists, so the next BeginTelegraph starts with empty handle
        // lists.
        chargeHandle = -1;
        ringHandles.Clear();
        lineHandles.Clear();
    }

    public override Vector3 Execute()
    {
        CancelTelegraph();
        float damage = Skill.GetPower(Owner);
        GameObject holder = new GameObject("ShadowClones_" + Owner.name);
        holder.transform.position = OwnerPosition;
        SkillShadowClones clones = holder.AddComponent<SkillShadowClones>();
        // Passes the paired lists built by TryPlan and the power computed once for this cast.
        clones.Setup(Owner, Skill, spawnPoints, firstTargets, damage);
        Vector3 center = Vector3.zero;
        for (int i = 0; i < spawnPoints.Count; i++)
        {
            center += spawnPoints[i];
        }
        Debug.Log($"[スキル] {Owner.name} の影分身:{spawnPoints.Count}体、散弾1回 {damage:F0}", Owner);
        // Mean of the spawn points, e.g. spots (0,0,0) and (4,0,2) give (2,0,1); with no spots it
        // falls back to the caster's position.
        return spawnPoints.Count > 0 ? center / spawnPoints.Count : OwnerPosition;
    }
}

/// <summary>
/// Per-skill clone numbers serialized inside the skill data asset; the Range and Min attributes
/// bound them only in the Unity inspector.
/// </summary>
[System.Serializable]
public class UnitSkillCloneSettings
{
    /// <summary>
    /// Range 1–5 bounds only the base; SkillExtraCount is added at cast time and can push the total
    /// above 5.
    /// </summary>
    [Tooltip("出す分身の数")]
    [SerializeField, Range(1, 5)]
    private int cloneCount = 3;

    [Tooltip("分身1体が撃つ回数(撃ち終わると霧になって消える)")]
    [SerializeField, Range(1, 6)]
    private int shotsPerClone = 3;

    [Tooltip("現れる・消える秒数")]
    [SerializeField, Min(0.05f)]
    private float appearTime = 0.35f;

    [SerializeField, Min(0.05f)]
    private float fadeTime = 0.6f;

    [Tooltip("次の敵へ跳ぶ秒数と、撃ってから次に跳ぶまでの秒数")]
    [SerializeField, Min(0.02f)]
    private float dashTime = 0.15f;

    [SerializeField, Min(0.1f)]
    private float shotInterval = 1.1f;

    [Tooltip("敵の何m手前に立って撃つか")]
    [SerializeField, Min(0.5f)]
    private float standOff = 2.5f;

    [Tooltip("分身が次の敵を探す距離(m。分身から測る)")]
    [SerializeField, Min(1f)]
    private float hopRange = 10f;

    [Tooltip("散弾が当たる、狙った敵の周りの半径(m)")]
    [SerializeField, Min(0.1f)]
    private float blastRadius = 2.5f;

    [Tooltip("散弾の光の本数と、広がる角度(度)")]
    [SerializeField, Range(1, 9)]
    private int pelletCount = 5;

    [SerializeField, Range(0f, 90f)]
    private float spreadAngle = 28f;

    [Tooltip("跳んだあとに残る残像が、消えるまでの秒数")]
    [SerializeField, Min(0.05f)]
    private float afterimageTime = 0.3f;

    [Tooltip("分身の色(半透明。a が濃さ)")]
    [SerializeField]
    private Color cloneColor = new Color(0.45f, 0.25f, 0.9f, 0.55f);

    public int CloneCount => cloneCount;
    public int ShotsPerClone => shotsPerClone;
    public float AppearTime => appearTime;
    public float FadeTime => fadeTime;
    public float DashTime => dashTime;
    public float ShotInterval => shotInterval;
    public float StandOff => standOff;
    public float HopRange => hopRange;
    public float BlastRadius => blastRadius;
    public int PelletCount => pelletCount;
    public float SpreadAngle => spreadAngle;
    public float AfterimageTime => afterimageTime;
    public Color CloneColor => cloneColor;
}
