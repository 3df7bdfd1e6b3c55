/*
 * Runs one orbiting drone. Setup reads the drone settings, builds the primitive model, configures
 * the inherited gun and places the drone at the top of its descent. Each frame Update ages it,
 * spins the rotors, moves it to OrbitPoint, turns it and ticks the gun, until its lifetime ends or
 * the owner is gone. Leaving is a separate phase marked by a non-negative leaveTimer, in which the
 * gun stops ticking and the drone rises and shrinks until FinishDespawn destroys it.
 */
using UnityEngine;

/// <summary>
/// 撃ち屋のドローン:小型機が上空から持ち主の横へ降りてきて、周りを回りながら近くの敵を撃つ。
/// 撃つ部分は <see cref="SkillGunSummon"/> に任せ、ここは「ゆっくり回る」ことと「来る・帰る」の見た目を受け持つ
/// (帰るときはその場から飛び上がりながら縮んで消える)。
/// </summary>
public class SkillDrone : SkillGunSummon
{
    /// <summary>
    /// Arrival starts on a ring of ArriveRadius, ArriveHeight units above the orbit height;
    /// OrbitPoint eases both toward the settled orbit.
    /// </summary>
    private const float ArriveRadius = 4f;
    private const float ArriveHeight = 7f;
    private const float LeaveHeight = 8f;
    private const float BobAmount = 0.15f;
    private const float BobSpeed = 1.6f;
    /// <summary>
    /// Rotor spin and the maximum turn rate for Face, in degrees per second; at 540 a half-turn
    /// takes about a third of a second.
    /// </summary>
    private const float RotorSpeed = 1440f;
    private const float TurnSpeed = 540f;

    private UnitSkillDroneSettings settings;

    private float lifeTimer;
    private float angle;
    private float age;
    private bool isDespawned;

    /// <summary>
    /// Negative means still orbiting; BeginLeave sets it to 0, and from then on it counts leaving
    /// time and keeps IsReadyToFire false.
    /// </summary>
    private float leaveTimer = -1f;
    private Vector3 leaveStart;

    private Transform body;
    private Transform[] rotors = new Transform[0];
    private Transform muzzle;
    private Renderer eye;
    private MaterialPropertyBlock eyeBlock;
    private float flashTimer;

    public void Setup(Unit owner, UnitSkillData skill, int index, int count, float lifetime, float damagePerShot, float range)
    {
        settings = skill.Drone;
        // Lifetime is floored at 0.5 s, and the starting angle spreads drones evenly: index 1 of 4
        // gets 360 × 1 / 4 = 90 degrees, and a count of 0 is treated as 1.
        lifeTimer = Mathf.Max(0.5f, lifetime);
        angle = 360f * index / Mathf.Max(1, count);

        BuildVisual();
        SetupGun(owner, skill, damagePerShot, settings.FireInterval, range, settings.GlowColor);
        // OrbitPoint(0) is the top of the descent, at radius ArriveRadius and ArriveHeight above
        // the orbit height.
        transform.position = OrbitPoint(0f);
    }

    /// <summary>到着し終えてから帰り始めるまでの間だけ撃つ。帰りは撃たない。</summary>
    protected override bool IsReadyToFire
    {
        get { return age >= settings.ArriveTime && leaveTimer < 0f; }
    }

    protected override Vector3 MuzzlePosition
    {
        get { return muzzle != null ? muzzle.position : transform.position; }
    }

    private void Update()
    {
        if (isDespawned || settings == null) { return; }
        float dt = Time.deltaTime;
        age += dt;

        SpinRotors(dt);

        if (leaveTimer >= 0f)
        {
            UpdateLeave(dt);
            return;
        }

        if (IsOwnerGone) { BeginLeave(); return; }
        lifeTimer -= dt;
        if (lifeTimer <= 0f) { BeginLeave(); return; }
        angle += settings.OrbitSpeed * dt;

        // Arrival progress runs from 0 to 1 over ArriveTime. TickGun already aims during arrival,
        // but IsReadyToFire holds shots back until age reaches ArriveTime.
        float arrive = Mathf.Clamp01(age / settings.ArriveTime);
        transform.position = OrbitPoint(arrive);

        // With no target the drone turns to (-sin, 0, cos) of its angle. That is the tangent of
        // the orbit, so it faces the way it moves when OrbitSpeed is positive.
        if (CurrentTarget == null)
        {
            Vector3 outward = new Vector3(-Mathf.Sin(angle * Mathf.Deg2Rad), 0f, Mathf.Cos(angle * Mathf.Deg2Rad));
            Face(outward, dt);
        }
        TickGun(dt);
        if (flashTimer > 0f) { flashTimer -= dt; }

        // Emission is GlowColor × (2 + flash × 30). Right after a shot that is 2 + 0.06 × 30 =
        // 3.8, and it returns to 2 once flashTimer reaches zero or below.
        SkillPartKit.Tint(eye, eyeBlock, settings.GlowColor, settings.GlowColor * (2f + Mathf.Max(0f, flashTimer) * 30f));
    }

    /// <summary>持ち主を中心にした、回っている位置。到着の間は高く大きな輪から定位置の輪へ降りてきて、
    /// 降り切ったあとはゆっくり浮き沈みしながら回る。</summary>
    private Vector3 OrbitPoint(float arrive)
    {
        Vector3 center = Owner != null ? Owner.transform.position : transform.position;
        // Ease-out: arrive 0.5 gives 0.75, so most of the descent happens early. The height adds a
        // sine bob of ±0.15 at 1.6 cycles per second, phase-shifted by each drone's angle.
        float eased = 1f - (1f - arrive) * (1f - arrive);
        float radius = Mathf.Lerp(ArriveRadius, settings.OrbitRadius, eased);
        float height = settings.OrbitHeight + Mathf.Lerp(ArriveHeight, 0f, eased) + Mathf.Sin(age * BobSpeed * Mathf.PI * 2f + angle * Mathf.Deg2Rad) * BobAmount;
        float rad = angle * Mathf.Deg2Rad;
        return center + new Vector3(Mathf.Cos(rad) * radius, height, Mathf.Sin(rad) * radius);
    }

    protected override void AimAt(Vector3 point, float deltaTime)
    {
        Face(point - transform.position, deltaTime);
    }

    protected override void OnFired()
    {
        flashTimer = 0.06f;
    }

    private void Face(Vector3 direction, float dt)
    {
        direction.y = 0f;
        // The direction is flattened to the ground plane so the drone only yaws. Near-zero vectors
        // are ignored so LookRotation never gets a zero direction.
        if (direction.sqrMagnitude < 0.0001f) { return; }
        Quaternion wanted = Quaternion.LookRotation(direction.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, wanted, TurnSpeed * dt);
    }

    private void SpinRotors(float dt)
    {
        for (int i = 0; i < rotors.Length; i++)
        {
            // Even-indexed rotors spin one way and odd ones the other; with the corner layout in
            // BuildVisual, diagonal pairs share a direction.
            float direction = (i % 2 == 0) ? 1f : -1f;
            rotors[i].Rotate(0f, RotorSpeed * direction * dt, 0f, Space.Self);
        }
    }

    private void BeginLeave()
    {
        if (leaveTimer >= 0f) { return; }
        leaveTimer = 0f;
        leaveStart = transform.position;
        // LogSummary writes only once, so whichever of this call and FinishDespawn runs first
        // produces the summary.
        LogSummary("ドローン");
    }

    private void UpdateLeave(float dt)
    {
        leaveTimer += dt;
        float t = Mathf.Clamp01(leaveTimer / settings.LeaveTime);
        // The drone rises by LeaveHeight × t² and its body shrinks by 1 − t, so at t = 0.5 it is 2
        // units up at half size.
        transform.position = leaveStart + Vector3.up * (LeaveHeight * t * t);
        body.localScale = Vector3.one * (1f - t);
        if (t >= 1f) { FinishDespawn(); }
    }

    public override void Despawn(bool immediate)
    {
        if (isDespawned) { return; }
        if (immediate) { FinishDespawn(); return; }
        BeginLeave();
    }

    private void FinishDespawn()
    {
        if (isDespawned) { return; }
        isDespawned = true;
        LogSummary("ドローン");
        Destroy(gameObject);
    }

    /// <summary>球の胴体+十字の腕+羽4枚+目、それに銃口。素材は <see cref="UnitSkillFx"/> のを借りる。</summary>
    private void BuildVisual()
    {
        Material base0 = UnitSkillFx.Current != null ? UnitSkillFx.Current.BarricadeMaterial : null;
        MaterialPropertyBlock block = new MaterialPropertyBlock();

        Color bodyColor = settings.BodyColor;
        Color bodyEmission = bodyColor * 1.4f;
        bodyEmission.a = 1f;
        Color rotorColor = new Color(0.75f, 0.78f, 0.82f, 1f);

        body = new GameObject("Body").transform;
        body.SetParent(transform, false);
        SkillPartKit.Tint(SkillPartKit.CreatePart(body, PrimitiveType.Sphere, Vector3.zero, new Vector3(0.6f, 0.22f, 0.6f), Quaternion.identity, base0), block, bodyColor, Color.black);

        SkillPartKit.Tint(SkillPartKit.CreatePart(body, PrimitiveType.Cube, new Vector3(0f, 0.03f, 0f), new Vector3(1.05f, 0.05f, 0.08f), Quaternion.Euler(0f, 45f, 0f), base0), block, bodyEmission, Color.black);
        SkillPartKit.Tint(SkillPartKit.CreatePart(body, PrimitiveType.Cube, new Vector3(0f, 0.03f, 0f), new Vector3(1.05f, 0.05f, 0.08f), Quaternion.Euler(0f, -45f, 0f), base0), block, bodyEmission, Color.black);

        rotors = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            float sx = (i == 0 || i == 3) ? 0.37f : -0.37f;
            float sz = (i < 2) ? 0.37f : -0.37f;
            Transform arm = new GameObject(string.Format("Rotor{0}", i)).transform;
            arm.SetParent(body, false);
            arm.localPosition = new Vector3(sx, 0.09f, sz);
            SkillPartKit.Tint(SkillPartKit.CreatePart(arm, PrimitiveType.Cube, Vector3.zero, new Vector3(0.42f, 0.015f, 0.05f), Quaternion.identity, base0), block, rotorColor, Color.black);
            rotors[i] = arm;
        }

        eye = SkillPartKit.CreatePart(body, PrimitiveType.Sphere, new Vector3(0f, -0.03f, 0.27f), new Vector3(0.16f, 0.16f, 0.16f), Quaternion.identity, base0);
        eyeBlock = new MaterialPropertyBlock();
        SkillPartKit.Tint(eye, eyeBlock, settings.GlowColor, settings.GlowColor * 2f);

        muzzle = new GameObject("Muzzle").transform;
        muzzle.SetParent(body, false);
        muzzle.localPosition = new Vector3(0f, -0.03f, 0.38f);
    }
}
