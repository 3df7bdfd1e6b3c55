/*
 * Runs a timed volley of stun grenades from one cast. Setup copies the skill's numbers, stores one
 * landing point per grenade, works out how long the object lives, builds a pool of hidden star
 * outlines and registers the object as a summon. Each frame, Update throws grenade i at i ×
 * ThrowGap and detonates it FlightTime later. A detonation stuns ordinary enemies in range, slows
 * bosses, deals credited damage and makes every hit unit take more damage. Stars spin over stunned
 * units until the stun ends, and the object destroys itself at endTime or when Despawn is called.
 */
using UnityEngine;

/// <summary>
/// スタングレネード（星マーク）。山なり連続で複数箇所に着弾し、当たった敵を気絶させて行動停止させる。
/// 気絶中の敵の頭上に金の星マークが回る。状態異常が分かりやすいのが特徴。
/// いたりつくせり流:
/// - ボスエネミーは行動停止させられない。代わりに移動速度を下げる。
/// - 当たった敵は被ダメージが増える。
/// </summary>
public class SkillStunGrenade : SkillSummon
{
    /// <summary>
    /// Ten vertices, alternating between the StarOuter and StarInner radii and spaced 36 degrees
    /// apart, trace a five-pointed outline.
    /// </summary>
    private const int StarPoints = 10;
    private const float StarOuter = 0.35f;
    private const float StarInner = 0.15f;

    // 星をくるくる回して、気絶が進行中だと分かるようにする
    private const float StarSpin = 240f;

    private static readonly Color StarColor = new Color(1f, 0.92f, 0.3f, 1f);

    private UnitSkillStunSettings settings;
    private Faction ownerFaction;
    private float power;
    private float radius;
    private float stunSeconds;
    private Color color;

    /// <summary>
    /// These arrays run in parallel: index i holds grenade i's landing point and whether it has
    /// been thrown and whether it has landed. Each flag flips once, so each grenade is shown once
    /// and detonates once.
    /// </summary>
    private Vector3[] points = new Vector3[0];
    private bool[] launched = new bool[0];
    private bool[] detonated = new bool[0];

    private bool isDespawned;
    private float age;
    private float endTime;

    // 投擲の始点（出現位置＝発射元の頭上）。山なり連続で次々投げるため、各飛翔弾が
    // 個別に動くグレネードではなく、発射は下のタイマーで一括管理する。
    private Vector3 throwStart;

    /// <summary>
    /// Every detonation reuses this list. CollectWithin clears it first, so it only holds the
    /// targets of the latest impact.
    /// </summary>
    private readonly System.Collections.Generic.List<Unit> hits = new System.Collections.Generic.List<Unit>();

    // 頭上に出す星マーク（スタン中の敵につき1つ）
    private LineRenderer[] stars = new LineRenderer[0];
    /// <summary>
    /// starUnits[i] is the unit that stars[i] follows; null marks a free slot.
    /// </summary>
    private Unit[] starUnits = new Unit[0];
    private float starAngle;

    #region 初期化
    public void Setup(
        Unit owner,
        UnitSkillData skill,
        System.Collections.Generic.IReadOnlyList<Vector3> targets,
        float damage)
    {
        settings = skill.Stun;
        ownerFaction = owner.Faction;
        power = damage;
        radius = skill.Radius;
        stunSeconds = skill.Duration;
        color = skill.EffectColor;
        // The throw point is fixed at Setup time, 1.5 units above the owner, and does not follow
        // the owner afterwards.
        throwStart = owner.transform.position + Vector3.up * 1.5f;

        int count = targets.Count;
        points = new Vector3[count];
        launched = new bool[count];
        detonated = new bool[count];
        for (int i = 0; i < count; i++)
        {
            points[i] = targets[i];
        }

        // 最後のグレネードの着弾から、気絶の持続時間だけ残す
        endTime = (count - 1) * settings.ThrowGap + settings.FlightTime + stunSeconds + 0.3f;
        // BuildStars reads settings.MaxStars, so it has to run after settings is assigned.
        BuildStars();
        RegisterSummon(owner, skill);
    }
    #endregion

    #region 進行
    private void Update()
    {
        // settings stays null until Setup runs, so an object that was never set up does nothing.
        if (isDespawned || settings == null)
        {
            return;
        }

        age += Time.deltaTime;

        UnitSkillFx fx = UnitSkillFx.Current;
        for (int i = 0; i < points.Length; i++)
        {
            // Both checks compare against age, not frame counts. A long frame can therefore throw
            // and detonate the same grenade in one Update, in that order.
            float launchTime = i * settings.ThrowGap;
            if (!launched[i] && age >= launchTime)
            {
                launched[i] = true;
                if (fx != null)
                {
                    // The projectile is only a visual aimed 0.3 above the landing point. The hit
                    // itself comes from Detonate on the timer.
                    fx.PlayProjectile(throwStart, points[i] + Vector3.up * 0.3f,
                        settings.ArcHeight, settings.FlightTime, new Color(0.85f, 0.9f, 0.8f, 1f), 0.22f);
                }
            }

            if (!detonated[i] && age >= launchTime + settings.FlightTime)
            {
                detonated[i] = true;
                Detonate(points[i]);
            }
        }

        UpdateStars(Time.deltaTime);

        if (age >= endTime)
        {
            FinishDespawn();
        }
    }

    private void Detonate(Vector3 point)
    {
        SkillTargeting.CollectWithin(
            UnitRegistry.GetOpponents(ownerFaction), point, radius, hits);

        int stunnedCount = 0;
        int slowedCount = 0;
        for (int i = 0; i < hits.Count; i++)
        {
            Unit target = hits[i];
            // Bosses are slowed for the stun duration instead of stunned. They get no star and are
            // not counted by AddControl.
            if (target.Form == UnitForm.Boss)
            {
                // いたりつくせり流：ボスは行動停止させられない。移動速度を下げる
                target.ApplySlow(settings.BossSlow, stunSeconds);
                slowedCount++;
            }
            else
            {
                target.ApplyStun(stunSeconds);
                AddStar(target);
                stunnedCount++;
                SkillTally.AddControl(Skill, 1);
            }
        }

        // Damage goes through SkillTally.HitAll so that the enemies' losses are credited to this
        // skill. It is applied after the stun or slow and before the vulnerability, and only when
        // power is above zero.
        if (power > 0f)
        {
            SkillTally.HitAll(Skill, hits, power);
        }

        // いたりつくせり流：当たった敵は気絶時間の間、被ダメージが増える
        for (int i = 0; i < hits.Count; i++)
        {
            // This loop covers every unit in hits, bosses included, and the effect lasts as long
            // as the stun.
            hits[i].ApplyVulnerability(settings.StunnedVulnerability, stunSeconds);
        }

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.PlayFlash(point + Vector3.up, radius * 1.3f, settings.FlashColor, 0.25f);
            fx.PlayBurst(point, radius, settings.FlashColor);
            fx.PlayBurst(point, radius * 0.6f, color);
        }
        UnitSkillFx.Shake(0.1f, StarInner);

        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);

        Debug.Log(
            $"[スキル] スタングレネード着弾:{stunnedCount}体を気絶({stunSeconds:F1}秒)、" +
            $"ボス {slowedCount}体を減速",
            this);
    }
    #endregion

    #region 星マーク
    private void BuildStars()
    {
        Material lineMat = UnitSkillFx.Current != null ? UnitSkillFx.Current.LineMaterial : null;

        // 同時に表示する数は上限まで用意しておく（超えた敵には表示しない）
        int slots = settings.MaxStars;
        // A fixed pool of MaxStars renderers is created once and parented under this object, so
        // the pool goes away when the object is destroyed. All renderers start hidden.
        stars = new LineRenderer[slots];
        starUnits = new Unit[slots];
        for (int i = 0; i < slots; i++)
        {
            GameObject go = new GameObject($"Star{i}");
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // World-space positions let UpdateStars place each star over its unit no matter where
            // this object is. loop joins the last vertex back to the first.
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = StarPoints;
            lr.widthMultiplier = 0.07f;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sharedMaterial = lineMat;
            lr.startColor = StarColor;
            lr.endColor = StarColor;
            lr.enabled = false;
            stars[i] = lr;
        }
    }

    private void AddStar(Unit target)
    {
        // A unit hit by two grenades keeps its single star.
        for (int i = 0; i < stars.Length; i++)
        {
            if (starUnits[i] == target)
            {
                return;
            }
        }
        // Takes the first free slot. Slots are freed in UpdateStars once a unit dies or stops
        // being stunned.
        for (int i = 0; i < stars.Length; i++)
        {
            if (starUnits[i] == null)
            {
                starUnits[i] = target;
                stars[i].enabled = true;
                return;
            }
        }
        // 上限を超えた分は表示しない（気絶自体は効く）
    }

    private void UpdateStars(float dt)
    {
        // All stars share one angle that advances 240 degrees per second, so they turn in step.
        starAngle += StarSpin * dt;

        for (int i = 0; i < stars.Length; i++)
        {
            Unit unit = starUnits[i];
            if (unit == null)
            {
                continue;
            }
            if (unit.IsDead || !unit.IsStunned)
            {
                // 気絶が解けたら星も消す
                starUnits[i] = null;
                stars[i].enabled = false;
                continue;
            }

            // The star lies flat in the XZ plane, StarHeight above the unit's position.
            Vector3 c = unit.transform.position + Vector3.up * settings.StarHeight;
            LineRenderer lr = stars[i];
            for (int p = 0; p < StarPoints; p++)
            {
                // Example: with starAngle 0, vertex 1 sits at 36 degrees on the inner radius 0.15,
                // and vertex 2 sits at 72 degrees on the outer radius 0.35.
                float a = (starAngle + p * (360f / StarPoints)) * Mathf.Deg2Rad;
                float r = (p % 2 == 0) ? StarOuter : StarInner;
                lr.SetPosition(p, c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
        }
    }
    #endregion

    #region 消滅
    public override void Despawn(bool immediate)
    {
        FinishDespawn();
    }

    /// <summary>
    /// FinishDespawn can be reached both from the timer in Update and from Despawn. The flag makes
    /// a second call do nothing, and the immediate argument is ignored.
    /// </summary>
    private void FinishDespawn()
    {
        if (isDespawned)
        {
            return;
        }
        isDespawned = true;
        Destroy(gameObject);
    }
    #endregion
}
