/*
 * Defines the runtime side of unit skills. Create maps a UnitSkillType to a concrete action and
 * binds the owner and skill data to it. Unlisted types give null. Each action keeps its chosen
 * target in private fields, so the order of calls matters. TryPlan picks and stores the target.
 * BeginTelegraph draws rings or lines at that target and keeps their handles. CancelTelegraph
 * hides them and clears the handles. Execute first cancels the telegraph, then spawns a new
 * GameObject whose component carries out the effect and returns the stored position. The
 * serializable settings classes hold tuning values that the actions and spawned components read
 * through the skill data.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>ユニット能力の実行オブジェクトの親。発動計画(TryPlan)・予告(BeginTelegraph)・
/// 実行(Execute)を、UnitSkillType 1 つ分ずつの具象クラスに分ける。</summary>
public abstract class UnitSkillAction
{
    /// <summary>能力の対象を探し、「発動できるか」を答える。発動しない時は false を返す。</summary>
    public abstract bool TryPlan();
    /// <summary>予告(チャージ・範囲・対象マーカー)を出す。</summary>
    public abstract void BeginTelegraph(float castTime);
    /// <summary>予告を消す(準備のキャンセル)。</summary>
    public abstract void CancelTelegraph();
    /// <summary>能力を実行する。戻り値は実行した位置。</summary>
    public abstract Vector3 Execute();

    /// <summary>能力を持つユニット。</summary>
    protected Unit Owner { get; private set; }
    /// <summary>素材(UnitSkillData)。</summary>
    protected UnitSkillData Skill { get; private set; }
    /// <summary>対象を探す起点の位置。</summary>
    protected Vector3 OwnerPosition => Owner.transform.position;
    /// <summary>対象を探す範囲(射程 × 倍率)。</summary>
    protected float SearchRange => Owner.AttackRange * Skill.SearchRangeMultiplier;

    /// <summary>
    /// Owner and Skill have private setters, so this is the only place they get set. A caller must
    /// check for null, because a skill type with no case here yields no action.
    /// </summary>
    public static UnitSkillAction Create(Unit owner, UnitSkillData skill)
    {
        UnitSkillAction action = skill.Type switch
        {
            UnitSkillType.ArtilleryCall => new UnitSkillArtilleryAction(),
            UnitSkillType.GuillotineLine => new UnitSkillGuillotineAction(),
            UnitSkillType.Barricade => new UnitSkillBarricadeAction(),
            UnitSkillType.TurretDeploy => new UnitSkillTurretAction(),
            UnitSkillType.DroneEscort => new UnitSkillDroneAction(),
            UnitSkillType.ShadowClones => new UnitSkillCloneAction(),
            UnitSkillType.StunGrenade => new UnitSkillStunAction(),
            UnitSkillType.HuntMark => new UnitSkillHuntAction(),
            UnitSkillType.ChainBlast => new UnitSkillChainAction(),
            UnitSkillType.Sanctuary => new UnitSkillSanctuaryAction(),
            _ => null
        };

        // With a null action there is nothing to bind, and null is passed back unchanged.
        if (action != null)
        {
            action.Owner = owner;
            action.Skill = skill;
        }

        return action;
    }
}

/// <summary>砲撃の要請(ArtilleryCall):敵の密集点へ砲弾を連続で降らせる。</summary>
public class UnitSkillArtilleryAction : UnitSkillAction
{
    /// <summary>
    /// FindDensestPoint looks among living opponents within SearchRange, which is attack range
    /// times the skill multiplier (for example 12 × 1.5 = 18). It writes the chosen centre to
    /// target, which the telegraph and Execute use afterwards.
    /// </summary>
    public override bool TryPlan()
    {
        return SkillTargeting.FindDensestPoint(
            UnitRegistry.GetOpponents(Owner.Faction), OwnerPosition,
            SearchRange, Skill.Radius, Skill.MinTargets,
            out target, out _);
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillFx fx = UnitSkillFx.Current;

        if (fx != null)
        {
            chargeHandle = fx.PlayCharge(OwnerPosition, 2.2f, Skill.EffectColor, castTime);
            areaHandle = fx.ShowArea(target, Skill.Radius, Skill.EffectColor, castTime, true, true);
        }

        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;

        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            fx.HideRing(areaHandle);
        }

        // The handles are cleared to -1 so that this action no longer holds any ring. Execute goes
        // through this path as well.
        chargeHandle = -1;
        areaHandle = -1;
    }

    /// <summary>
    /// The strike component receives its power value once, here, from Skill.GetPower(Owner). The
    /// returned position is the same target that TryPlan chose.
    /// </summary>
    public override Vector3 Execute()
    {
        CancelTelegraph();

        // 弾の演出と時間差ダメージは、能力の素材(UnitSkillData)から組み込む
        GameObject root = new GameObject("ArtilleryStrike_" + Owner.name);
        root.transform.position = target;
        SkillArtilleryStrike strike = root.AddComponent<SkillArtilleryStrike>();
        strike.Setup(Owner, Skill, target, Skill.GetPower(Owner));

        return target;
    }

    private Vector3 target;
    private int chargeHandle = -1;
    private int areaHandle = -1;
}

/// <summary>砲撃の要請の調整値。アセット(UnitSkillData の ArtilleryStrike 節)から読む。</summary>
[System.Serializable]
public class UnitSkillArtillerySettings
{
    /// <summary>
    /// Read-only tuning for the artillery strike, with the inspector Min and Range attributes
    /// limiting the values that can be entered.
    /// </summary>
    [Tooltip("落とす砲弾の数。1発目は狙った中心に、残りは範囲の中のばらばらの場所に落ちる")]
    [SerializeField, Min(1)] private int shellCount = 6;

    [Tooltip("砲弾を撃つ間隔(秒)。順番に落ちてくる感じを出す")]
    [SerializeField, Min(0.02f)] private float shellInterval = 0.3f;

    [Tooltip("砲弾が空から落ちてくるまでの秒数。この間、落ちる場所に赤い円が出る(敵が逃げる時間にもなる)")]
    [SerializeField, Min(0.05f)] private float fallTime = 0.7f;

    [Tooltip("砲弾1発の爆発の半径(m)")]
    [SerializeField, Min(0.1f)] private float shellRadius = 3.5f;

    [Tooltip("最後に残る煙の秒数。0 なら煙を出さない")]
    [SerializeField, Min(0f)] private float smokeDuration = 4f;

    [Tooltip("煙の中の敵の、移動の速さの倍率(0.6 なら6割の速さ)")]
    [SerializeField, Range(0.05f, 1f)] private float smokeSlow = 0.6f;

    [Tooltip("ボスへの足止めの効き目(0.5 なら半分だけ効く。プレイヤーの足止めと同じ決まり)")]
    [SerializeField, Range(0f, 1f)] private float bossEffectScale = 0.5f;

    [Tooltip("着弾1発ごとの、画面の揺れの強さ")]
    [SerializeField, Min(0f)] private float shakeStrength = 0.15f;

    public int ShellCount => shellCount;
    public float ShellInterval => shellInterval;
    public float FallTime => fallTime;
    public float ShellRadius => shellRadius;
    public float SmokeDuration => smokeDuration;
    public float SmokeSlow => smokeSlow;
    public float BossEffectScale => bossEffectScale;
    public float ShakeStrength => shakeStrength;
}

/// <summary>バリケードの設置(Barricade):狙った敵の進路に防壁を立てる。</summary>
public class UnitSkillBarricadeAction : UnitSkillAction
{
    /// <summary>
    /// Scans opponents for the nearest living enemy inside SearchRange that also yields a valid
    /// wall point. Because the check uses distance &gt;= best, the earlier enemy wins when two are
    /// at equal distance.
    /// </summary>
    public override bool TryPlan()
    {
        IReadOnlyList<Unit> enemies = UnitRegistry.GetOpponents(Owner.Faction);
        Unit focus = null;
        float best = float.MaxValue;
        Vector3 candidate = Vector3.zero;

        for (int i = 0; i < enemies.Count; i++)
        {
            Unit enemy = enemies[i];

            if (!SkillTargeting.IsAlive(enemy))
                continue;

            float distance = SkillTargeting.PlanarDistance(enemy.transform.position, OwnerPosition);

            // Rejecting by distance first means the costlier wall-point search runs only for
            // enemies that could beat the current best.
            if (distance > SearchRange || distance >= best)
                continue;

            if (!TryFindWallPoint(enemy, out Vector3 wallPoint))
                continue;

            focus = enemy;
            best = distance;
            candidate = wallPoint;
        }

        if (focus == null)
            return false;

        point = candidate;
        // Looks opposite to the enemy's facing, so the wall's forward side turns toward the enemy
        // coming at it.
        rotation = Quaternion.LookRotation(-focus.FacingDirection, Vector3.up);
        return true;
    }

    /// <summary>防壁を立てる場所を探します。敵の進む線の上で、
    /// 使ったユニットの立ててよい範囲に入る地点(ただし最低でも AheadDistance 先)に置く。
    /// 拠点の敷地にかかる時は、敵の側へ引き戻す。</summary>
    private bool TryFindWallPoint(Unit enemy, out Vector3 candidate)
    {
        // Every early return below leaves candidate at zero, and the false result tells the caller
        // to ignore it.
        candidate = Vector3.zero;

        UnitSkillBarricadeSettings s = Skill.Barricade;
        Vector3 enemyPos = enemy.transform.position;
        Vector3 facing = enemy.FacingDirection;
        Vector3 toOwner = OwnerPosition - enemyPos;

        toOwner.y = 0f;
        facing.y = 0f;

        // An enemy with no horizontal facing gives no direction to place a wall along, so it is
        // skipped.
        if (facing.sqrMagnitude < 0.0001f)
            return false;

        facing.Normalize();

        // This is how far along the enemy's path the point of closest approach to the owner lies.
        // Zero or less means the owner is beside or behind the enemy.
        float projection = Vector3.Dot(toOwner, facing);

        if (projection <= 0f)
            return false; // 敵が使ったユニットの方へ進んでいない(防壁を置いても敵は当たらない)

        float placeRange = Owner.AttackRange * s.PlaceRangeRatio;
        // This is the discriminant of the ray against a circle of radius placeRange around the
        // owner. Example: owner 10 m straight ahead, attack range 10, ratio 0.85. Then placeRange
        // is 8.5, and a = 100 − (100 − 72.25) = 72.25.
        float a = projection * projection - (toOwner.sqrMagnitude - placeRange * placeRange);

        if (a < 0f)
            return false; // 敵の進む線が、立ててよい範囲に入らない

        // Continuing the example, the entry is 10 − √72.25 = 1.5 m ahead. If the enemy is already
        // inside the circle, this comes out negative and AheadDistance decides alone.
        float entryRatio = projection - Mathf.Sqrt(a);           // 範囲に最初に入る地点
        float limitAhead = projection - s.FrontMargin;           // ここより先へは前へ出すぎ
        // Continuing with the defaults, placeAhead = max(4, 1.5) = 4, and limitAhead = 10 − 1.5 =
        // 8.5. Since 4 ≤ 8.5, the wall goes 4 m in front of the enemy, which is 6 m from the
        // owner.
        float placeAhead = Mathf.Max(s.AheadDistance, entryRatio);

        if (placeAhead > limitAhead)
            return false;

        candidate = enemyPos + facing * placeAhead;

        // 敵から置き場所までの線が拠点の敷地にかかるなら、敵の側へ引き戻す
        IReadOnlyList<DefenseBase> bases = DefenseBase.ActiveBases;

        for (int i = 0; i < bases.Count; i++)
        {
            DefenseBase defenseBase = bases[i];

            // For each base whose footprint the enemy-to-candidate segment touches, the candidate
            // is pulled back to 70% of the reported hit ratio along that segment. A ratio of 0.5
            // gives 0.35. Bases apply one after another, each to the already adjusted point.
            if (defenseBase != null && defenseBase.TryGetFootprintHit(enemyPos, candidate, out float hitRatio))
                candidate = Vector3.Lerp(enemyPos, candidate, Mathf.Clamp01(hitRatio * 0.7f));
        }

        // 引き戻した後も、使ったユニットから離れすぎていないか見る
        if (SkillTargeting.PlanarDistance(candidate, OwnerPosition) > placeRange)
            return false;

        // A pulled-back point could still land on a base walkway, so such a spot is rejected
        // outright.
        if (IsOnAnyBase(candidate))
            return false;

        return true;
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillFx fx = UnitSkillFx.Current;

        if (fx != null)
        {
            chargeHandle = fx.PlayCharge(OwnerPosition, 2f, Skill.EffectColor, castTime);
            // The area ring uses half the wall width as its radius, so it spans the wall's length.
            areaHandle = fx.ShowArea(point, Skill.Barricade.Size.x * 0.5f, Skill.EffectColor, castTime, true, true);
        }

        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;

        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            fx.HideRing(areaHandle);
        }

        chargeHandle = -1;
        areaHandle = -1;
    }

    public override Vector3 Execute()
    {
        CancelTelegraph();

        UnitSkillBarricadeSettings s = Skill.Barricade;
        // Wall HP and burst damage both scale with this value. With attack 10 and the default
        // ratios, the HP is 400 and the burst is 50.
        float attack = Owner.CurrentAttack * Owner.SkillPowerMultiplier;

        GameObject root = new GameObject("Barricade_" + Owner.name);
        root.transform.SetPositionAndRotation(point, rotation);

        SkillBarricade barricade = root.AddComponent<SkillBarricade>();
        barricade.Setup(
            Owner, Skill,
            attack * s.HpAttackRatio,
            Skill.Duration,
            attack * s.BurstAttackRatio);

        return point;
    }

    /// <summary>
    /// True if any active base reports the point as on its walkway. Null entries in the base list
    /// are skipped.
    /// </summary>
    private static bool IsOnAnyBase(Vector3 position)
    {
        IReadOnlyList<DefenseBase> bases = DefenseBase.ActiveBases;

        for (int i = 0; i < bases.Count; i++)
        {
            if (bases[i] != null && bases[i].IsOnWalkway(position))
                return true;
        }

        return false;
    }

    private Vector3 point;
    private Quaternion rotation;
    private int chargeHandle = -1;
    private int areaHandle = -1;
}

/// <summary>バリケードの調整値。アセット(UnitSkillData の Barricade 節)から読む。</summary>
[System.Serializable]
public class UnitSkillBarricadeSettings
{
    [Tooltip("防壁の耐久 = 使ったユニットの攻撃力 × この倍率")]
    [SerializeField, Min(1f)] private float hpAttackRatio = 40f;

    [Tooltip("狙った敵の、進む向きの何m先に立てるか")]
    [SerializeField, Min(0f)] private float aheadDistance = 4f;

    [Tooltip("【DV-4】防壁を立ててよい距離 = 使ったユニットの射程 × この倍率。足止めした敵を、自分の銃で撃てる所に立てるため")]
    [SerializeField, Range(0.1f, 1f)] private float placeRangeRatio = 0.85f;

    [Tooltip("【DV-4】敵の進む線の上で、使ったユニットに一番近づく地点より、この距離(m)だけ手前までに立てる。自分の横や後ろに立てないため")]
    [SerializeField, Min(0f)] private float frontMargin = 1.5f;

    [Tooltip("防壁の横幅・高さ・厚み(m)")]
    [SerializeField] private Vector3 size = new Vector3(4.5f, 1.8f, 0.8f);

    [Tooltip("地面からせり上がるまでの秒数")]
    [SerializeField, Min(0.05f)] private float riseTime = 0.4f;

    [Tooltip("壊された時に、周りの敵へ飛び散る破片の半径(m)")]
    [SerializeField, Min(0f)] private float burstRadius = 4f;

    [Tooltip("破片のダメージ = 使ったユニットの攻撃力 × この倍率(0 なら破片は出ない)")]
    [SerializeField, Min(0f)] private float burstAttackRatio = 5f;

    [Tooltip("防壁の色(傷つくほど、赤く光る)")]
    [SerializeField] private Color color = new Color(0.82f, 0.78f, 0.7f, 1f);

    public float HpAttackRatio => hpAttackRatio;
    public float AheadDistance => aheadDistance;
    public float PlaceRangeRatio => placeRangeRatio;
    public float FrontMargin => frontMargin;
    public Vector3 Size => size;
    public float RiseTime => riseTime;
    public float BurstRadius => burstRadius;
    public float BurstAttackRatio => burstAttackRatio;
    public Color Color => color;
}

/// <summary>連鎖爆発の砲撃(ChainBlast):弾が当たった所で爆発し、爆発が近くの敵へ
/// 順に連鎖する。最後は火の海になり、敵を焼き続ける。</summary>
public class UnitSkillChainAction : UnitSkillAction
{
    private const float MuzzleHeight = 1.5f;

    /// <summary>
    /// Uses the blast radius from the chain settings rather than Skill.Radius, so the chosen
    /// cluster matches the size of the first explosion.
    /// </summary>
    public override bool TryPlan()
    {
        return SkillTargeting.FindDensestPoint(
            UnitRegistry.GetOpponents(Owner.Faction), OwnerPosition,
            SearchRange, Skill.Chain.BlastRadius, Skill.MinTargets,
            out point, out _);
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillFx fx = UnitSkillFx.Current;

        if (fx != null)
        {
            Color tone = Skill.Chain.FireColor;

            chargeHandle = fx.PlayCharge(OwnerPosition, 2f, tone, castTime);
            areaHandle = fx.ShowArea(point, Skill.Chain.BlastRadius, tone, castTime, true, true);
            // Start and end are the same muzzle point, so this draws a flash in place over the
            // owner rather than a beam toward the target.
            glowHandle = fx.ShowLine(
                UnitSkillFx.LineStyle.Flash,
                OwnerPosition + Vector3.up * MuzzleHeight,
                OwnerPosition + Vector3.up * MuzzleHeight,
                1.2f, tone, castTime);
        }

        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;

        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            fx.HideRing(areaHandle);
            fx.HideLine(glowHandle);
        }

        chargeHandle = -1;
        areaHandle = -1;
        glowHandle = -1;
    }

    public override Vector3 Execute()
    {
        CancelTelegraph();

        // Power is taken once at firing time and handed to the blast component. The rocket starts
        // from the same muzzle height that the telegraph glow used.
        float attack = Skill.GetPower(Owner);

        GameObject root = new GameObject("ChainBlast_" + Owner.name);
        root.transform.position = point;

        SkillChainBlast blast = root.AddComponent<SkillChainBlast>();
        blast.Setup(Owner, Skill, OwnerPosition + Vector3.up * MuzzleHeight, point, attack);

        return point;
    }

    private Vector3 point;
    private int chargeHandle = -1;
    private int areaHandle = -1;
    private int glowHandle = -1;
}

/// <summary>連鎖爆発の調整値。アセット(UnitSkillData の ChainBlast 節)から読む。</summary>
[System.Serializable]
public class UnitSkillChainSettings
{
    [Tooltip("ロケットが飛んでいく秒数")]
    [SerializeField, Min(0.05f)] private float rocketTime = 0.45f;

    /// <summary>
    /// One means only the first impact explodes, with no chain after it.
    /// </summary>
    [Tooltip("爆発の回数の上限(最初の命中も含む)")]
    [SerializeField, Range(1, 10)] private int chainCount = 6;

    [Tooltip("次の爆発へ連鎖できる距離(m)と、連鎖の間隔(秒)")]
    [SerializeField, Min(0.5f)] private float chainRange = 6f;
    /// <summary>
    /// Seconds between one explosion in the chain and the next, at least 0.02.
    /// </summary>
    [SerializeField, Min(0.02f)] private float chainInterval = 0.15f;

    [Tooltip("爆発1回の半径(m)")]
    [SerializeField, Min(0.1f)] private float blastRadius = 2.5f;

    [Tooltip("燃える床の半径(m)と、焼く間隔(秒)")]
    [SerializeField, Min(0.1f)] private float fireRadius = 3.5f;
    /// <summary>
    /// Seconds between burn ticks on enemies standing in the fire, at least 0.1.
    /// </summary>
    [SerializeField, Min(0.1f)] private float burnInterval = 0.5f;

    [Tooltip("焼く1回のダメージ = 攻撃力 × この倍率")]
    [SerializeField, Min(0f)] private float burnAttackRatio = 0.25f;

    [Tooltip("爆発1回ごとの画面の揺れ")]
    [SerializeField, Min(0f)] private float shakeStrength = 0.15f;

    [Tooltip("ロケット・連鎖の光の色")]
    [SerializeField] private Color fireColor = new Color(1f, 0.45f, 0.1f, 1f);

    public float RocketTime => rocketTime;
    public int ChainCount => chainCount;
    public float ChainRange => chainRange;
    public float ChainInterval => chainInterval;
    public float BlastRadius => blastRadius;
    public float FireRadius => fireRadius;
    public float BurnInterval => burnInterval;
    public float BurnAttackRatio => burnAttackRatio;
    public float ShakeStrength => shakeStrength;
    public Color FireColor => fireColor;
}
