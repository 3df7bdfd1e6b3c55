/*
 * Runs a summoned gun turret that waits out an optional delay, falls from above with accelerating
 * speed, then turns its head toward targets and fires from two barrels in turn until its lifetime
 * ends or its owner is gone, after which it shrinks, sinks and destroys itself. Setup must run
 * first: it builds the body, head, barrels and muzzles and hands the fire rate, range and glow
 * color to the base gun, and Update does nothing while settings is still null. Each frame Update
 * checks one phase at a time: sinking comes first, then dropping, then the owner and lifetime
 * checks, and only then TickGun and the recoil animation. The class overrides the base class's
 * muzzle, readiness, aiming and fired members, and those overrides share barrelIndex and isAimed.
 */
using UnityEngine;

/// <summary>
/// 砲台。上から降りてきて据え付けられ、寿命が尽きるまで近くの敵を撃ち続ける。
/// 砲身は2本で、交互に撃つ。
/// </summary>
public class SkillTurret : SkillGunSummon
{
    /// <summary>
    /// Length in seconds of the sink-out animation, in which the body shrinks to 40% of its size
    /// and moves 1.2 units down.
    /// </summary>
    private const float SinkTime = 0.4f;

    /// <summary>撃った時に砲身が後ろに引かれる距離。</summary>
    private const float RecoilDistance = 0.12f;

    /// <summary>
    /// Seconds the fired barrel takes to slide back to its rest position; the recoil factor falls
    /// from 1 to 0 over this time.
    /// </summary>
    private const float RecoilTime = 0.1f;

    /// <summary>これ以上ずれて向いているうちは撃たない。</summary>
    private const float FireAngle = 12f;

    /// <summary>
    /// Stays null until Setup runs, and Update returns early while it is null.
    /// </summary>
    private UnitSkillTurretSettings settings;

    /// <summary>
    /// Counts down only after landing, so the fall does not use up any of the lifetime.
    /// </summary>
    private float lifeTimer;

    /// <summary>
    /// A negative value means the turret is not sinking. A value of 0 or more is the time spent
    /// sinking, and BeginSink also uses it to run only once.
    /// </summary>
    private float sinkTimer = -1f;

    // 降りてくるまでの待ち時間と、降りている間の経過時間。
    private float dropDelay;
    private float dropTimer;

    /// <summary>降ってきて着いたかどうか。着くまでは撃たない。</summary>
    private bool landed;

    /// <summary>
    /// Handle returned by ShowArea for the lifetime ring; -1 means there is no ring to hide.
    /// </summary>
    private int lifeRingHandle = -1;
    private bool isDespawned;

    private float recoilTimer;

    /// <summary>次に撃つ砲身。交互に撃つ。</summary>
    private int barrelIndex;
    /// <summary>
    /// Set by AimAt each time it runs, and true while the head is within FireAngle of its target.
    /// </summary>
    private bool isAimed;

    private Transform body;
    private Transform head;
    /// <summary>
    /// These start as empty arrays, not null, so MuzzlePosition and UpdateRecoil work before
    /// BuildVisual fills them.
    /// </summary>
    private Transform[] barrels = new Transform[0];
    private Transform[] muzzles = new Transform[0];
    private Renderer eye;
    private MaterialPropertyBlock eyeBlock;

    /// <summary>
    /// BuildVisual must run before the body lines at the end, because it creates body.
    /// </summary>
    public void Setup(Unit owner, UnitSkillData skill, float lifetime, float damagePerShot, float delay)
    {
        settings = skill.Turret;
        // Lifetime is at least half a second: a lifetime of 0.2 becomes 0.5.
        lifeTimer = Mathf.Max(0.5f, lifetime);
        dropDelay = Mathf.Max(0f, delay);
        BuildVisual();
        SetupGun(owner, skill, damagePerShot, settings.FireInterval, settings.FireRange, settings.GlowColor);
        body.localPosition = Vector3.up * settings.DropHeight;
        // The body is shown at once only when there is no delay; otherwise UpdateDrop shows it
        // when the delay runs out.
        body.gameObject.SetActive(dropDelay <= 0f);
    }

    protected override Vector3 MuzzlePosition
    {
        get
        {
            // 次に撃つ砲身の口。
            if (muzzles.Length == 0) return transform.position + Vector3.up;
            // OnFired has already advanced barrelIndex, so this is the muzzle of the barrel that
            // fires next.
            return muzzles[barrelIndex].position;
        }
    }

    /// <summary>降りて着地し、撃つ向きをそろえた後だけ。</summary>
    protected override bool IsReadyToFire => landed && isAimed;

    private void Update()
    {
        if (isDespawned || settings == null) return;
        float dt = Time.deltaTime;

        // Sinking returns before every other branch, so a sinking turret neither drops nor fires.
        // For example, 0.2 s into a 0.4 s sink, f is 0.5, the scale is 0.7 and the body sits 0.6
        // units down.
        if (sinkTimer >= 0f)
        {
            sinkTimer += dt;
            float f = Mathf.Clamp01(sinkTimer / SinkTime);
            body.localScale = Vector3.one * (1f - f * 0.6f);
            body.localPosition = Vector3.down * (f * 1.2f);
            if (f >= 1f) FinishDespawn();
            return;
        }

        // 降りている間は撃たず、寿命も進めない。
        if (!landed)
        {
            UpdateDrop(dt);
            return;
        }

        // The owner check runs only after landing, so a turret whose owner goes away during the
        // fall keeps falling and then sinks.
        if (IsOwnerGone)
        {
            BeginSink();
            return;
        }

        lifeTimer -= dt;
        if (lifeTimer <= 0f)
        {
            BeginSink();
            return;
        }

        // TickGun runs before UpdateRecoil so that a shot fired this frame is already shown as
        // recoil.
        TickGun(dt);
        UpdateRecoil(dt);
    }

    /// <summary>
    /// 待ち時間の後、上から降ろす。着いたら演出を出し、撃てるようにする。
    /// </summary>
    private void UpdateDrop(float dt)
    {
        if (dropDelay > 0f)
        {
            dropDelay -= dt;
            // On the frame the delay runs out, the body is shown and the fall starts on that same
            // frame.
            if (dropDelay > 0f) return;
            body.gameObject.SetActive(true);
        }

        dropTimer += dt;
        float f = Mathf.Clamp01(dropTimer / settings.DropTime);

        // 高さを 1 - f² で減らし、だんだん速く落ちるようにする。
        body.localPosition = Vector3.up * (settings.DropHeight * (1f - f * f));

        if (f < 1f) return;
        // Set the position to exactly zero so that no rounding error is left in the landed
        // position.
        body.localPosition = Vector3.zero;
        landed = true;

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.PlayBurst(transform.position, 3f, settings.GlowColor);
            fx.PlayFlash(transform.position + Vector3.up * 0.3f, 2.2f, new Color(1f, 0.85f, 0.6f, 0.8f), 0.18f);
            // At landing lifeTimer still holds the full lifetime, so the ring is shown for as long
            // as the turret will stand.
            lifeRingHandle = fx.ShowArea(transform.position, 1.3f, settings.GlowColor, lifeTimer, true, false);
        }
        UnitSkillFx.Shake(RecoilDistance, 0.15f);
        GameEvents.RaiseSoundRequested(SoundId.Place);
    }

    protected override void AimAt(Vector3 point, float deltaTime)
    {
        // The height difference is zeroed so the head only turns around the vertical axis.
        Vector3 d = point - head.position;
        d.y = 0f;
        // When the target is almost straight above or below the head there is no horizontal
        // direction to turn to, so the turret counts as aimed.
        if (d.sqrMagnitude < 0.0001f)
        {
            isAimed = true;
            return;
        }
        Quaternion target = Quaternion.LookRotation(d.normalized, Vector3.up);
        head.rotation = Quaternion.RotateTowards(head.rotation, target, settings.TurnSpeed * deltaTime);
        // TurnSpeed is applied in degrees per second. A head still 20° off the target is not
        // aimed; one within 12° is.
        isAimed = Quaternion.Angle(head.rotation, target) <= FireAngle;
    }

    protected override void OnFired()
    {
        // With two muzzles the index goes 0, 1, 0, and so on. Max(1, ...) keeps the modulus above
        // zero when there are no muzzles.
        barrelIndex = (barrelIndex + 1) % Mathf.Max(1, muzzles.Length);
        recoilTimer = RecoilTime;
        // Called with a step of 0 so that full recoil shows on the same frame as the shot.
        UpdateRecoil(0f);
    }

    /// <summary>撃った砲身だけ後ろに引かれる。</summary>
    private void UpdateRecoil(float dt)
    {
        if (recoilTimer > 0f) recoilTimer -= dt;
        float f = Mathf.Clamp01(recoilTimer / RecoilTime);
        for (int i = 0; i < barrels.Length; i++)
        {
            // The barrel just fired is the one before barrelIndex. After barrel 0 fires,
            // barrelIndex is 1, and (1 + 2 - 1) % 2 gives 0.
            bool active = i == (barrelIndex + barrels.Length - 1) % barrels.Length;
            Vector3 p = barrels[i].localPosition;
            // 0.85 is the rest depth set in BuildVisual. At full recoil the fired barrel sits at
            // 0.73.
            p.z = 0.85f - (active ? RecoilDistance * f : 0f);
            barrels[i].localPosition = p;
        }
        // The eye's emission goes from 1.5 times the glow color at rest up to 4.5 times just after
        // a shot.
        SkillPartKit.Tint(eye, eyeBlock, settings.GlowColor, settings.GlowColor * (1.5f + f * 3f));
    }

    /// <summary>
    /// 沈み始める。沈み切ったら消す。
    /// </summary>
    private void BeginSink()
    {
        // Both the lifetime and Despawn lead here, so this guard keeps the sink from restarting.
        if (sinkTimer >= 0f) return;
        sinkTimer = 0f;
        HideLifeRing();
        LogSummary("砲台");
    }

    /// <param name="immediate">true なら沈まずにすぐ消す。</param>
    public override void Despawn(bool immediate)
    {
        if (isDespawned) return;
        if (immediate)
        {
            FinishDespawn();
            return;
        }
        BeginSink();
    }

    private void FinishDespawn()
    {
        // The guard stops a second run of the sink animation or of Despawn from destroying or
        // logging again.
        if (isDespawned) return;
        isDespawned = true;
        HideLifeRing();
        LogSummary("砲台");
        Destroy(gameObject);
    }

    private void HideLifeRing()
    {
        if (UnitSkillFx.Current != null) UnitSkillFx.Current.HideRing(lifeRingHandle);
        // The handle is reset so that later calls do not hide a ring that is already gone.
        lifeRingHandle = -1;
    }

    // -------- 部品 ----------------------------------------------------------

    private void BuildVisual()
    {
        // When no effects object exists, the material is null.
        Material material = UnitSkillFx.Current != null ? UnitSkillFx.Current.BarricadeMaterial : null;
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        Color body_c = settings.BodyColor;
        // The body color is darkened to 60%, and its alpha is reset to 1 so the parts stay opaque.
        Color dark = body_c * 0.6f;
        dark.a = 1f;

        // The head and barrels sit under body, so the drop and sink animations move the whole
        // turret.
        body = new GameObject("Body").transform;
        body.SetParent(transform, false);
        SkillPartKit.Tint(SkillPartKit.CreatePart(body, PrimitiveType.Cylinder,
            new Vector3(0f, 0.2f, 0f), new Vector3(1.4f, 0.2f, 1.4f), Quaternion.identity, material), block, dark, Color.black);
        SkillPartKit.Tint(SkillPartKit.CreatePart(body, PrimitiveType.Cylinder,
            new Vector3(0f, 0.7f, 0f), new Vector3(0.45f, 0.3f, 0.45f), Quaternion.identity, material), block, body_c, Color.black);

        // 首。縦軸で回す。
        head = new GameObject("Head").transform;
        head.SetParent(body, false);
        head.localPosition = new Vector3(0f, 1.15f, 0f);
        SkillPartKit.Tint(SkillPartKit.CreatePart(head, PrimitiveType.Cube,
            Vector3.zero, new Vector3(0.9f, 0.5f, 1f), Quaternion.identity, material), block, body_c, Color.black);

        barrels = new Transform[2];
        muzzles = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            float x = i == 0 ? -0.2f : 0.2f;
            Transform barrel = new GameObject($"Barrel{i}").transform;
            barrel.SetParent(head, false);
            barrel.localPosition = new Vector3(x, 0.02f, 0.85f);
            SkillPartKit.Tint(SkillPartKit.CreatePart(barrel, PrimitiveType.Cylinder,
                Vector3.zero, new Vector3(0.14f, 0.42f, 0.14f), Quaternion.Euler(90f, 0f, 0f), material), block, dark, Color.black);

            Transform muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(barrel, false);
            // The muzzle is placed 0.45 forward, just past the tip of the barrel at 0.42.
            muzzle.localPosition = new Vector3(0f, 0f, 0.45f);
            barrels[i] = barrel;
            muzzles[i] = muzzle;
        }

        // 照準の光る帯。撃つと明るくなる。
        eye = SkillPartKit.CreatePart(head, PrimitiveType.Cube,
            new Vector3(0f, 0.12f, 0.51f), new Vector3(0.55f, 0.12f, 0.04f), Quaternion.identity, material);
        // The eye gets its own property block because UpdateRecoil tints it again every frame,
        // while the shared block is used only for the static parts.
        eyeBlock = new MaterialPropertyBlock();
        SkillPartKit.Tint(eye, eyeBlock, settings.GlowColor, settings.GlowColor * 1.5f);
    }
}
