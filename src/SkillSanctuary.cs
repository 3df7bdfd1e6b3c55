/*
 * Places a stationary healing dome at the caster's feet and runs it from Update until it is
 * destroyed. Setup reads the skill settings, builds the hemisphere mesh and starts the ground
 * ring. After that, Update grows the dome with an ease-out curve and heals allies inside every
 * HealInterval. While barrierAmount is positive, each ally also gets a barrier on its first heal,
 * and Update polls the summed health inside so the dome flashes when it drops. Caster loss,
 * timeout or a non-immediate Despawn makes BeginShatter start a short fade; FinishDespawn then
 * destroys the object, and OnDestroy frees the generated mesh.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 聖域結界(一点放射):術者の足もとに、決まった時間だけ消えない結界を張る。
/// 広がりきった結界の中にいる味方は定期的に回復され、
/// 初めて入ったときにバリアも受ける。結界は設置しても術者に付き従わず、術者が倒れると
/// 時間いっぱいを待たずに割れて消える。
/// </summary>
public class SkillSanctuary : SkillSummon
{
    /// <summary>ドームの輪割りの数と、1割りの分割数。</summary>
    private const int Rings = 8;
    private const int Segments = 32;

    /// <summary>内部にいる味方を見直す間隔(秒)。毎フレームではなくこの間隔で 1 回。</summary>
    private const float WatchInterval = 0.1f;

    /// <summary>誰かに削られたときドームが淡く光る時間(秒)。</summary>
    private const float HitFlashTime = 0.15f;

    /// <summary>
    /// Null until Setup runs; Update returns early while it is null, so nothing happens before
    /// Setup.
    /// </summary>
    UnitSkillSanctuarySettings settings;
    Faction ownerFaction;
    Mesh domeMesh;
    Transform dome;
    MeshRenderer domeRenderer;
    MaterialPropertyBlock block;
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    float radius;
    /// <summary>
    /// Counts down from lifetime; its remaining value is also what AddBarrier receives as the
    /// barrier duration.
    /// </summary>
    float lifeTimer;
    float lifetime;
    float healAmount;
    float barrierAmount;

    float age;
    float healTimer;
    float watchTimer;
    float flashTimer;
    /// <summary>
    /// -1 marks that no sample exists yet, so the first WatchHits only records a baseline and
    /// cannot flash.
    /// </summary>
    float lastWatchSum = -1f;
    bool isDespawned;

    /// <summary>割れた際の縁広がりと退場タイマー(-1 は通常時)。</summary>
    float shatterTimer = -1f;

    float totalHealed;
    int barrierCount;

    int lifeRingHandle = -1;

    /// <summary>バリアを掛け済みの味方。出入りしても二重に積まない。</summary>
    readonly HashSet<Unit> shielded = new HashSet<Unit>();

    /// <summary>スキル定義から初期化する。<paramref name="domeRadius"/> は確定半径の実測値。</summary>
    public void Setup(Unit owner, UnitSkillData skill, float domeRadius, float seconds, float healPerTick, float barrier)
    {
        settings = skill.Sanctuary;
        ownerFaction = owner.Faction;
        // Radius and lifetime are clamped to at least 0.5, so a zero or negative input still gives
        // a visible dome that lasts half a second.
        radius = Mathf.Max(0.5f, domeRadius);
        lifetime = Mathf.Max(0.5f, seconds);
        lifeTimer = lifetime;
        healAmount = healPerTick;
        barrierAmount = barrier;
        // The first heal lands 0.2 s after Setup instead of waiting a full HealInterval.
        healTimer = 0.2f;

        BuildDome();
        RegisterSummon(owner, skill);

        // 張る瞬間の演出: 縦柱・着弾の波紋・持続円(持続終了で自動消去)
        UnitSkillFx fx = UnitSkillFx.Current;
        Vector3 foot = transform.position;
        if (fx != null)
        {
            fx.ShowLine(UnitSkillFx.LineStyle.Tracer, foot, foot + Vector3.up * 14f, 1.6f, settings.DomeColor, 0.6f);
            fx.PlayBurst(foot, radius, settings.DomeColor);
            lifeRingHandle = fx.ShowArea(foot, radius, settings.DomeColor, lifetime, true, false);
        }

        Debug.Log(string.Format("[スキル] {0} の聖域結界:半径 {1:F0}m、{2:F0}秒、回復 {3:F0}/{4:F1}秒、バリア {5:F0}",
            owner.name, radius, lifetime, healAmount, settings.HealInterval, barrierAmount), this);
    }

    void Update()
    {
        if (isDespawned || settings == null) return;
        float dt = Time.deltaTime;
        age += dt;

        // 割れる演出中: 縁が広がって薄れるだけ。回復・消滅の判定はもう無い
        if (shatterTimer >= 0f)
        {
            shatterTimer += dt;
            // Shatter progress p runs from 0 to 1 over ShatterTime. The scale grows by up to 8%
            // (radius 10 ends at 10.8) while alpha fades from HitFlashAlpha to zero, and at p = 1
            // the object is destroyed.
            float p = Mathf.Clamp01(shatterTimer / settings.ShatterTime);
            dome.localScale = Vector3.one * (radius * (1f + p * 0.08f));
            SetDomeAlpha(settings.HitFlashAlpha * (1f - p));
            if (p >= 1f) FinishDespawn();
            return;
        }

        // 展開: ease out
        float expand = Mathf.Clamp01(age / settings.ExpandTime);
        // Ease-out: at expand 0.5 the dome is at 1 − 0.5 × 0.5 = 0.75 of its radius, so most of
        // the growth happens early.
        float eased = 1f - (1f - expand) * (1f - expand);
        dome.localScale = Vector3.one * (radius * eased);

        // This check comes after the scale update but before lifetime and healing, so no heal is
        // applied on the frame the caster is found gone.
        if (IsOwnerGone)
        {
            BeginShatter();
            return;
        }

        lifeTimer -= dt;
        if (lifeTimer <= 0f)
        {
            BeginShatter();
            return;
        }

        // Healing does not follow the visible scale, because IsInside tests against the full
        // radius even while the dome is still expanding.
        healTimer -= dt;
        if (healTimer <= 0f)
        {
            healTimer = settings.HealInterval;
            HealInside();
        }

        // 誰かに削られたら淡く光る
        watchTimer -= dt;
        if (watchTimer <= 0f)
        {
            watchTimer = WatchInterval;
            WatchHits();
        }
        if (flashTimer > 0f) flashTimer -= dt;
        float flash = Mathf.Clamp01(flashTimer / HitFlashTime);
        SetDomeAlpha(Mathf.Lerp(settings.DomeAlpha, settings.HitFlashAlpha, flash));
    }

    /// <summary>結界内の味方に回復とバリアを掛ける。</summary>
    void HealInside()
    {
        IReadOnlyList<Unit> friends = SkillTargeting.GetFriends(ownerFaction);
        UnitSkillFx fx = UnitSkillFx.Current;
        for (int i = 0; i < friends.Count; i++)
        {
            Unit u = friends[i];
            if (!IsInside(u)) continue;

            // バリアは入ったときの 1 回だけ
            if (barrierAmount > 0f && shielded.Add(u))
            {
                u.AddBarrier(barrierAmount, lifeTimer);
                barrierCount++;
                SkillTally.AddGuard(Skill, barrierAmount);
                if (fx != null) BarrierDome.Attach(u, fx.SphereMesh, fx.DomeMaterial, settings.DomeColor);
            }

            float healed = u.Heal(healAmount);
            totalHealed += healed;
            SkillTally.AddHeal(Skill, healed);
        }
    }

    void WatchHits()
    {
        IReadOnlyList<Unit> friends = SkillTargeting.GetFriends(ownerFaction);
        float sum = 0f;
        for (int i = 0; i < friends.Count; i++)
        {
            Unit u = friends[i];
            // Each inside ally adds its HP plus its barrier ratio times this dome's barrier
            // amount. Any drop of more than 0.01 since the last poll restarts the flash, including
            // a drop caused by an ally leaving or dying.
            if (IsInside(u)) sum += u.CurrentHp + u.BarrierRatio * barrierAmount;
        }
        if (lastWatchSum >= 0f && sum < lastWatchSum - 0.01f) flashTimer = HitFlashTime;
        lastWatchSum = sum;
    }

    bool IsInside(Unit unit)
    {
        if (!SkillTargeting.IsAlive(unit)) return false;
        return SkillTargeting.PlanarDistance(unit.transform.position, transform.position) <= radius;
    }

    void BeginShatter()
    {
        if (shatterTimer >= 0f) return;
        shatterTimer = 0f;
        HideLifeRing();

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null) fx.PlayBurst(transform.position, radius * 1.1f, settings.DomeColor);
        Debug.Log(string.Format("[スキル] 聖域結界が消えた:回復 合計 {0:F0}、バリア {1}人", totalHealed, barrierCount), this);
    }

    public override void Despawn(bool immediate)
    {
        // Immediate skips the shatter fade and destroys at once; otherwise Update plays out the
        // shatter and then calls FinishDespawn.
        if (isDespawned) return;
        if (immediate)
        {
            FinishDespawn();
            return;
        }
        BeginShatter();
    }

    void FinishDespawn()
    {
        if (isDespawned) return;
        isDespawned = true;
        HideLifeRing();
        Object.Destroy(gameObject);
    }

    protected override void OnDestroy()
    {
        if (domeMesh != null) Object.Destroy(domeMesh);
        base.OnDestroy();
    }

    void HideLifeRing()
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null) fx.HideRing(lifeRingHandle);
        lifeRingHandle = -1;
    }

    void SetDomeAlpha(float alpha)
    {
        Color c = settings.DomeColor;
        c.a = alpha;
        block.SetColor(BaseColorId, c);
        domeRenderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// 上半球の点群。緯線と経線の三角形。法線は位置と同じ外向き。
    /// </summary>
    void BuildDome()
    {
        domeMesh = new Mesh { name = "SanctuaryDome" };

        // 9 rings × 33 vertices gives 297. The last column repeats the first so each ring closes
        // without wrapping indices. The top ring has radius 0, so all its vertices meet at the
        // apex.
        Vector3[] vertices = new Vector3[(Rings + 1) * (Segments + 1)];
        int[] triangles = new int[Rings * Segments * 6];

        int v = 0;
        for (int ring = 0; ring <= Rings; ring++)
        {
            float latitude = Mathf.PI * 0.5f * ring / Rings; // 0=底(赤道)→ PI/2=頂上
            float y = Mathf.Sin(latitude);
            float r = Mathf.Cos(latitude);
            for (int seg = 0; seg <= Segments; seg++)
            {
                float longitude = 2f * Mathf.PI * seg / Segments;
                vertices[v++] = new Vector3(Mathf.Cos(longitude) * r, y, Mathf.Sin(longitude) * r);
            }
        }

        int t = 0;
        int ringStride = Segments + 1;
        for (int ring = 0; ring < Rings; ring++)
        {
            for (int seg = 0; seg < Segments; seg++)
            {
                // a is a vertex on this ring and b is the one directly above it on the next ring;
                // the triangles a, b, a+1 and a+1, b, b+1 cover the quad between them.
                int a = ring * ringStride + seg;
                int b = a + ringStride;
                triangles[t++] = a;
                triangles[t++] = b;
                triangles[t++] = a + 1;
                triangles[t++] = a + 1;
                triangles[t++] = b;
                triangles[t++] = b + 1;
            }
        }

        domeMesh.vertices = vertices;
        domeMesh.triangles = triangles;
        domeMesh.normals = vertices; // 単位球なので位置=外向き法線
        domeMesh.RecalculateBounds();

        GameObject go = new GameObject("Dome");
        go.transform.SetParent(transform, false);
        go.transform.localScale = Vector3.zero;
        MeshFilter filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = domeMesh;

        domeRenderer = go.AddComponent<MeshRenderer>();
        domeRenderer.sharedMaterial = UnitSkillFx.Current != null ? UnitSkillFx.Current.DomeMaterial : null;
        domeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        domeRenderer.receiveShadows = false;
        dome = go.transform;

        block = new MaterialPropertyBlock();
        SetDomeAlpha(settings.DomeAlpha);
    }
}
