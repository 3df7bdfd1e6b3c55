/*
 * A destructible wall summon that opponents can attack. Setup builds a body from primitives plus a
 * line-based HP bar, and adds the wall to a static registry of standing walls that other code
 * queries through StandingCount and FindNearestInRange. Update plays a short rise animation,
 * counts down the lifetime and watches the owner. TakeDamage lowers the HP, and at zero Break
 * deals burst damage to nearby opponents and destroys the wall in the same frame. Running out of
 * time, losing the owner or a non-immediate Despawn instead starts a sink animation that lowers
 * the body before destruction. A wall leaves the registry as soon as it breaks or starts sinking,
 * which keeps the list consistent with IsStanding.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 骨の防壁:敵の攻撃を受け止める。壊れると破片が周りの敵に当たる。
/// </summary>
public class SkillBarricade : SkillSummon
{
    /// <summary>
    /// These are the seconds the wall takes to sink from full height until it is fully buried.
    /// </summary>
    const float SinkTime = 0.4f;
    const float HitFlashTime = 0.08f;

    static readonly Color HpBackColor = new Color(0.08f, 0.08f, 0.08f, 0.85f);
    static readonly Color HpFullColor = new Color(0.45f, 1f, 0.5f, 1f);
    static readonly Color HpLowColor = new Color(1f, 0.25f, 0.2f, 1f);
    /// <summary>
    /// Cached shader property IDs that UpdateLook writes into the property block.
    /// </summary>
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// A static list shared by every instance that holds only walls that have neither broken nor
    /// begun sinking.
    /// </summary>
    static readonly List<SkillBarricade> standing = new List<SkillBarricade>();

    /// <summary>
    /// Clears the registry at the start of play, so entries from an earlier play session do not
    /// carry over when statics survive.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        standing.Clear();
    }

    /// <summary>設置中の壁の数(骨の塔の上限判定用)</summary>
    public static int StandingCount { get { return standing.Count; } }

    /// <summary>範囲内(壁の面までの水平距離)で一番近い設置中の壁</summary>
    public static SkillBarricade FindNearestInRange(Vector3 position, float range)
    {
        SkillBarricade best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < standing.Count; i++)
        {
            var wall = standing[i];
            // Skips destroyed walls (Unity null) and walls that are no longer standing.
            if (wall == null || !wall.IsStanding) continue;
            // The distance is measured to the wall face, not its center. Example: a center 5 away
            // on a wall 4 wide gives 3. The value can go negative when the position is within half
            // the width.
            float dist = SkillTargeting.PlanarDistance(position, wall.transform.position) - wall.HalfWidth;
            // Because of the >= check, a wall at exactly the same distance as the current best
            // does not replace it, so the earlier one wins ties.
            if (dist > range || dist >= bestDist) continue;
            bestDist = dist;
            best = wall;
        }
        return best;
    }

    UnitSkillBarricadeSettings settings;
    Faction ownerFaction;
    float maxHp;
    float hp;
    float lifeTimer;
    float burstDamage;
    float riseTimer;
    float hitFlashTimer;

    /// <summary>
    /// A value of -1 means the wall is not sinking. Zero or more is the number of seconds spent
    /// sinking so far.
    /// </summary>
    float sinkTimer = -1f; // 沈む演出の経過
    bool isBroken;
    bool isDespawned;

    /// <summary>
    /// A value of -1 means no ring is shown or the ring has already been hidden.
    /// </summary>
    int lifeRingHandle = -1;

    Transform body;                // 壁本体(沈む演出の対象)
    /// <summary>
    /// An empty array instead of null lets UpdateLook loop over the renderers even if BuildVisual
    /// has made none.
    /// </summary>
    Renderer[] renderers = new Renderer[0]; // sharedMaterial を共有するので、光らせる色は MaterialPropertyBlock で渡す
    MaterialPropertyBlock block;
    LineRenderer hpBack;
    LineRenderer hpFill;
    readonly List<Unit> hits = new List<Unit>();

    /// <summary>設置中(生きていて、沈む演出に入っていない)か</summary>
    public bool IsStanding { get { return !isBroken && !isDespawned && sinkTimer < 0f; } }

    /// <summary>攻撃側が狙う先(壁の胸の高さ)</summary>
    public Vector3 AimPoint
    {
        // Without settings, the aim point falls back to 1 unit above the base. Otherwise it sits
        // at half the wall height.
        get { return transform.position + Vector3.up * (settings != null ? settings.Size.y * 0.5f : 1f); }
    }

    float HalfWidth
    {
        get { return settings != null ? settings.Size.x * 0.5f : 1f; }
    }

    public void Setup(Unit owner, UnitSkillData skill, float hitPoints, float lifetime, float burstPower)
    {
        settings = skill.Barricade;
        ownerFaction = owner.Faction;
        // HP is at least 1 and the lifetime at least 0.5 s. Example: hitPoints of 0 still gives a
        // wall that one hit breaks.
        maxHp = Mathf.Max(1f, hitPoints);
        hp = maxHp;
        lifeTimer = Mathf.Max(0.5f, lifetime);
        burstDamage = burstPower;
        riseTimer = 0f;

        BuildVisual();
        RegisterSummon(owner, skill);
        // The wall joins the registry only after its visuals and summon registration exist.
        standing.Add(this);

        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // The ring reaches 0.6 beyond the wall face and lasts for the wall's full lifetime.
            lifeRingHandle = fx.ShowArea(transform.position, HalfWidth + 0.6f, skill.EffectColor,
                lifeTimer, true, false);
            fx.PlayBurst(transform.position, HalfWidth + 1.5f, skill.EffectColor);
        }
        GameEvents.RaiseSoundRequested(SoundId.Place);
        Debug.Log($"[スキル] {owner.name} の骨の防壁:耐久 {maxHp:F0}、{lifeTimer:F0}秒", this);
    }

    /// <summary>
    /// 防壁の耐久を削る。設置中でなければ何もしない。
    /// </summary>
    public void TakeDamage(float damage)
    {
        // Damage is ignored once the wall is broken, sinking or despawned, and also when it is
        // zero or negative.
        if (!IsStanding || damage <= 0f) return;
        // The guard tally records only the HP actually absorbed, while the damage event reports
        // the full hit. Example: with hp 30 and damage 50, the tally gets 30 and the event gets
        // 50.
        SkillTally.AddGuard(Skill, Mathf.Min(hp, damage));
        hp = Mathf.Max(0f, hp - damage);
        hitFlashTimer = HitFlashTime;
        GameEvents.RaiseDamageDealt(AimPoint, damage, DamageTargetKind.StructureHit);
        if (hp <= 0f) Break();
    }

    void Update()
    {
        if (isDespawned || settings == null) return;

        float dt = Time.deltaTime;

        // While sinking, nothing else runs: no lifetime, no owner check and no colour update. When
        // t reaches 1, the object is destroyed.
        if (sinkTimer >= 0f)
        {
            // 沈む演出中はそれだけ
            sinkTimer += dt;
            float t = Mathf.Clamp01(sinkTimer / SinkTime);
            SetBodyHeight(1f - t);
            if (t >= 1f) FinishDespawn();
            return;
        }

        // 出現直後だけの伸び上がり
        if (riseTimer < settings.RiseTime)
        {
            riseTimer += dt;
            float t = Mathf.Clamp01(riseTimer / settings.RiseTime);
            // 少しだけ行き過ぎて戻る
            SetBodyHeight(1f + Mathf.Sin(t * Mathf.PI) * 0.12f * t);
            // Snaps to exactly full height so that rounding leaves no offset.
            if (t >= 1f) SetBodyHeight(1f);
        }

        if (IsOwnerGone)
        {
            BeginSink();
            return;
        }

        // The lifetime counts down during the rise animation as well.
        lifeTimer -= dt;
        if (lifeTimer <= 0f)
        {
            BeginSink();
            return;
        }

        // The flash timer is only counted down here, so the white flash lasts HitFlashTime seconds
        // of standing time.
        if (hitFlashTimer > 0f) hitFlashTimer -= dt;
        UpdateLook();
    }

    /// <summary>
    /// Breaking skips the sink animation. The wall leaves the registry first, so attackers stop
    /// finding it, and it is destroyed in this same call.
    /// </summary>
    void Break()
    {
        isBroken = true;
        standing.Remove(this);

        Vector3 point = transform.position;
        int hit = 0;
        // The burst needs both a positive damage and a positive radius. Otherwise hit stays 0 for
        // the log.
        if (burstDamage > 0f && settings.BurstRadius > 0f)
        {
            var opponents = UnitRegistry.GetOpponents(ownerFaction);
            SkillTargeting.CollectWithin(opponents, point, settings.BurstRadius, hits);
            hit = SkillTally.HitAll(Skill, hits, burstDamage);
        }

        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.PlayExplosion(point, settings.BurstRadius);
            fx.PlayBurst(point, settings.BurstRadius, settings.Color);
        }
        UnitSkillFx.Shake(0.2f, 0.25f);
        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
        Debug.Log($"[スキル] 骨の防壁が壊れた:破片が {hit}体に命中(1体 {burstDamage:F0})", this);

        FinishDespawn();
    }

    void BeginSink()
    {
        // Runs only once. The body then keeps sinking through Update, and the life ring and HP bar
        // are hidden right away.
        if (sinkTimer >= 0f) return;
        sinkTimer = 0f;
        standing.Remove(this);
        HideLifeRing();
        SetHpBarVisible(false);
    }

    public override void Despawn(bool immediate)
    {
        if (isDespawned) return;
        // An immediate despawn destroys the wall without the sink animation.
        if (immediate)
        {
            FinishDespawn();
            return;
        }
        BeginSink();
    }

    void FinishDespawn()
    {
        // Guards against running twice, for example when Break and a Despawn happen close
        // together. Removing from the registry again is harmless because List.Remove just returns
        // false.
        if (isDespawned) return;
        isDespawned = true;
        standing.Remove(this);
        HideLifeRing();
        Destroy(gameObject);
    }

    protected override void OnDestroy()
    {
        // Removes the wall from the registry even when the GameObject is destroyed by some other
        // path.
        standing.Remove(this);
        base.OnDestroy();
    }

    void HideLifeRing()
    {
        var fx = UnitSkillFx.Current;
        if (fx != null) fx.HideRing(lifeRingHandle);
        // The handle is reset so that a later call does not pass a stale handle to HideRing.
        lifeRingHandle = -1;
    }

    // ------------------------------------------------------------------ 見た目

    void BuildVisual()
    {
        // 地面に立てた塀。消えるときは地中へ沈める。
        Vector3 size = settings.Size;
        // Every visual part is parented to this child, so SetBodyHeight can raise or lower them
        // all together.
        body = new GameObject("Body").transform;
        body.SetParent(transform, false);

        var fx = UnitSkillFx.Current;
        Material boneMaterial = fx != null ? fx.BarricadeMaterial : null;
        var renderersList = new List<Renderer>();

        // The base block covers the lower 70% of the height. It is centered at 35%, so its bottom
        // sits at local y 0.
        renderersList.Add(CreatePart(PrimitiveType.Cube, new Vector3(0f, size.y * 0.35f, 0f),
            new Vector3(size.x, size.y * 0.7f, size.z), Quaternion.identity, boneMaterial));

        // 肋骨のような柱を数本立てる
        for (int i = 0; i < 4; i++)
        {
            // The four pillars are spread over 84% of the width. With i/3 giving 0, 1/3, 2/3 and
            // 1, x lands at -0.42, -0.14, 0.14 and 0.42 times the width. The tilt alternates
            // between +12 and -12 degrees.
            float x = Mathf.Lerp(-size.x * 0.42f, size.x * 0.42f, i / 3f);
            float tilt = (i % 2 == 0 ? 1f : -1f) * 12f;
            renderersList.Add(CreatePart(PrimitiveType.Cylinder,
                new Vector3(x, size.y * 0.55f, 0f),
                new Vector3(size.z * 0.45f, size.y * 0.55f, size.z * 0.45f),
                Quaternion.Euler(tilt, 0f, tilt * 0.5f), boneMaterial));
        }
        renderers = renderersList.ToArray();
        block = new MaterialPropertyBlock();

        BuildHpBar();

        // 最初は地中に沈めておく
        SetBodyHeight(0f);
        // Applies the starting colours and places the HP bar before the first Update.
        UpdateLook();
    }

    Renderer CreatePart(PrimitiveType type, Vector3 localPosition, Vector3 localScale,
        Quaternion localRotation, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        part.name = type.ToString();
        var col = part.GetComponent<Collider>(); // 子が当たり判定を持つと攻撃判定に混ざるので外す
        if (col != null) Destroy(col);
        part.transform.SetParent(body, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        part.transform.localRotation = localRotation;
        var rend = part.GetComponent<Renderer>();
        // Without an effects object, the primitive keeps its default material.
        if (material != null) rend.sharedMaterial = material;
        return rend;
    }

    void BuildHpBar()
    {
        var fx = UnitSkillFx.Current;
        Material lineMaterial = fx != null ? fx.LineMaterial : null;
        hpBack = CreateBarLine("HpBack", lineMaterial, 0.22f);
        hpFill = CreateBarLine("HpFill", lineMaterial, 0.16f);
        hpFill.sortingOrder = 1; // 背景の上へ
        // The background colour is set once here, while the fill colour is recomputed every
        // UpdateLook.
        hpBack.startColor = HpBackColor;
        hpBack.endColor = HpBackColor;
    }

    LineRenderer CreateBarLine(string objectName, Material material, float width)
    {
        var barObject = new GameObject(objectName);
        barObject.transform.SetParent(transform, false);
        var line = barObject.AddComponent<LineRenderer>();
        // The points are in world space, so UpdateLook writes absolute positions each frame. View
        // alignment makes the bar face the camera.
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.alignment = LineAlignment.View;
        line.widthMultiplier = width;
        line.numCapVertices = 0;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sharedMaterial = material;
        return line;
    }

    void SetHpBarVisible(bool visible)
    {
        if (hpBack != null) hpBack.enabled = visible;
        if (hpFill != null) hpFill.enabled = visible;
    }

    void SetBodyHeight(float ratio)
    {
        // Nothing happens before BuildVisual has created the body.
        if (body == null) return;
        // 本体の高さ分だけ下げて、ratio(0=完全に沈んだ ～1=地上)で出し入れする
        body.localPosition = new Vector3(0f, (ratio - 1f) * settings.Size.y, 0f);
    }

    void UpdateLook()
    {
        // The HP ratio runs from 0 to 1 and drives the base colour, the emission and the bar.
        float ratio = maxHp > 0f ? hp / maxHp : 0f;

        // 傷つくほど赤く灯る(被弾直後は白く光る)
        Color baseColor = Color.Lerp(new Color(0.45f, 0.2f, 0.18f), settings.Color, ratio);
        // The hit flash overrides the damage glow. Otherwise the red glow grows as HP falls.
        // Example: ratio 0.4 gives a multiplier of 0.6 × 1.5 = 0.9.
        Color emission = hitFlashTimer > 0f
            ? new Color(0.9f, 0.9f, 0.9f)
            : new Color(1f, 0.15f, 0.1f) * ((1f - ratio) * 1.5f);

        // One block per wall carries both colours to every renderer of that wall.
        block.SetColor(BaseColorId, baseColor);
        block.SetColor(EmissionColorId, emission);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null) renderers[i].SetPropertyBlock(block);
        }

        // HPバー(防壁の上)
        Vector3 top = transform.position + Vector3.up * (settings.Size.y + 0.6f);
        // The bar spans 80% of the wall width and is centered 0.6 above the top of the wall.
        Vector3 right = transform.right * (HalfWidth * 0.8f);
        Vector3 left = top - right;
        Vector3 full = top + right;
        hpBack.SetPosition(0, left);
        hpBack.SetPosition(1, full);
        hpFill.SetPosition(0, left);
        // The floor of 0.001 keeps the fill line from having zero length when HP is empty.
        hpFill.SetPosition(1, Vector3.Lerp(left, full, Mathf.Max(0.001f, ratio)));
        Color barColor = Color.Lerp(HpLowColor, HpFullColor, ratio);
        hpFill.startColor = barColor;
        hpFill.endColor = barColor;
    }
}
