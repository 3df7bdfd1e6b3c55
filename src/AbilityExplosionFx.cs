/*
 * Builds a fixed pool of explosion slots in Awake and hands them out in turn from Play. Each slot
 * is a root transform holding smoke, fire and spark particle systems plus a point light. Play
 * moves the next slot to the point and scales particle speed, size and spawn radius by the
 * explosion radius relative to referenceRadius. It emits burst counts scaled by power, halved at
 * low quality, and switches the light on. Update then fades each lit flash with a squared falloff
 * and switches it off when its timer runs out.
 */
using UnityEngine;

/// <summary>
/// 爆発の演出(燃える火 + もくもくした煙 + 飛び散る火花 + 一瞬の光)を、粒子で作って出す。
///
/// ■ なぜ「画像」ではなく「粒子」で作るのか
///   本物の火や煙の絵は画像として持っておかなければならない。
///
///   粒子なら、画像を1枚も使わない。
///     丸い粒(マテリアルは `AbilitySetup` が入れる)を、
///     まとめて・勢いよく・ばらまく。それだけで爆発に見える。
///
///   火と煙は別の粒子にして、順番をずらす。
/// </summary>
public class AbilityExplosionFx : MonoBehaviour
{
    /// <summary>
    /// Used by both the fire and the spark systems. If it or smokeMaterial is empty, Awake only
    /// warns and still builds the pool.
    /// </summary>
    [Header("マテリアル(AbilitySetup が入れる)")]
    [Tooltip("火の玉・火花のマテリアル(Particles/Unlit の加算。重なるほど明るくなる)")]
    [SerializeField] private Material fireMaterial;

    [Tooltip("煙のマテリアル(Particles/Unlit の半透明)")]
    [SerializeField] private Material smokeMaterial;

    [Header("全体")]
    [Tooltip("同時に出せる爆発の数")]
    [SerializeField, Min(1)] private int poolSize = 10;

    [Tooltip("この半径(m)の爆発を、大きさ1として作る。爆発の半径が大きいほど、演出も大きくなる")]
    [SerializeField, Min(0.1f)] private float referenceRadius = 6f;

    [Tooltip("大きさの下限と上限(小さすぎ・大きすぎを防ぐ)")]
    [SerializeField] private Vector2 scaleRange = new Vector2(0.5f, 1.6f);

    [Tooltip("地面から少し浮かせる高さ(m)。地面に埋まって見えないのを防ぐ")]
    [SerializeField, Min(0f)] private float heightOffset = 0.4f;

    [Tooltip("【LX-3】この画質の番号以下なら、粒の数を半分にする(0 = 低)")]
    [SerializeField] private int lowQualityLevel = 0;

    [Header("火の玉")]
    [SerializeField, Min(0)] private int fireCount = 26;
    /// <summary>
    /// Each Vector2 here is a min/max random range. Burst multiplies speed and size by the
    /// explosion scale but leaves lifetime unscaled.
    /// </summary>
    [SerializeField] private Vector2 fireLifetime = new Vector2(0.35f, 0.65f);
    [SerializeField] private Vector2 fireSpeed = new Vector2(2f, 7f);
    [SerializeField] private Vector2 fireSize = new Vector2(1.4f, 3f);
    /// <summary>
    /// Alpha runs from 1 at birth to 0.9 at 30% of the lifetime and then to 0; MakeGradient always
    /// ends at 0.
    /// </summary>
    [SerializeField] private Gradient fireColor = MakeGradient(
        new Color(1f, 0.95f, 0.7f), new Color(1f, 0.55f, 0.15f), new Color(0.6f, 0.12f, 0.05f), 1f, 0.9f);

    [Header("煙")]
    [SerializeField, Min(0)] private int smokeCount = 18;
    [SerializeField] private Vector2 smokeLifetime = new Vector2(1.2f, 2.2f);
    [SerializeField] private Vector2 smokeSpeed = new Vector2(1f, 3.5f);
    [SerializeField] private Vector2 smokeSize = new Vector2(2.2f, 4.2f);
    [SerializeField] private Gradient smokeColor = MakeGradient(
        new Color(0.35f, 0.32f, 0.3f), new Color(0.25f, 0.24f, 0.23f), new Color(0.2f, 0.2f, 0.2f), 0.7f, 0.45f);

    [Header("火花")]
    [SerializeField, Min(0)] private int sparkCount = 34;
    [SerializeField] private Vector2 sparkLifetime = new Vector2(0.5f, 1f);
    [SerializeField] private Vector2 sparkSpeed = new Vector2(7f, 15f);
    [SerializeField] private Vector2 sparkSize = new Vector2(0.08f, 0.18f);
    /// <summary>
    /// Turned into a gradient in Awake with middle alpha 0, so sparks are fully transparent from
    /// 30% of their lifetime onward.
    /// </summary>
    [SerializeField] private Color sparkColor = new Color(1f, 0.8f, 0.35f, 1f);

    [Header("光")]
    [SerializeField] private Color flashColor = new Color(1f, 0.6f, 0.25f, 1f);
    /// <summary>
    /// Peak brightness at scale 1. Play multiplies it by the slot's flash scale, and Update then
    /// fades it.
    /// </summary>
    [SerializeField, Min(0f)] private float flashIntensity = 8f;
    [SerializeField, Min(0.1f)] private float flashRange = 14f;
    /// <summary>
    /// The Min of 0.01 keeps the division in Update from being by zero.
    /// </summary>
    [SerializeField, Min(0.01f)] private float flashDuration = 0.3f;

    /// <summary>
    /// Parallel arrays indexed by slot. They stay empty until Awake sizes them to poolSize, and
    /// Play does nothing while they are empty.
    /// </summary>
    private Transform[] roots = new Transform[0];
    private ParticleSystem[] fires = new ParticleSystem[0];
    private ParticleSystem[] smokes = new ParticleSystem[0];
    private ParticleSystem[] sparks = new ParticleSystem[0];
    private Light[] flashes = new Light[0];
    private float[] flashTimers = new float[0];
    private float[] flashScales = new float[0];
    /// <summary>
    /// Slot the next Play will use. It wraps modulo the pool length.
    /// </summary>
    private int nextIndex = 0;

    private void Awake()
    {
        if (fireMaterial == null || smokeMaterial == null)
        {
            Debug.LogWarning($"[アビリティ] {nameof(AbilityExplosionFx)} の Fire Material か Smoke Material が空なので、爆発の粒がピンク色になったり見えなかったりします。メニュー「Tools → Defense → アビリティ → アビリティのデータを用意する」を実行してください。", this);
        }

        roots = new Transform[poolSize];
        fires = new ParticleSystem[poolSize];
        smokes = new ParticleSystem[poolSize];
        sparks = new ParticleSystem[poolSize];
        flashes = new Light[poolSize];
        flashTimers = new float[poolSize];
        flashScales = new float[poolSize];

        for (int i = 0; i < poolSize; i++)
        {
            var root = new GameObject($"Explosion{i}").transform;
            // Passing false keeps the root at local zero; Play later sets its world position.
            root.SetParent(transform, false);
            roots[i] = root;

            // 煙を先に出して、火はその手前で燃える。逆だと炎が煙に隠れる
            smokes[i] = CreateSystem("Smoke", root, smokeMaterial, smokeColor, false, -0.12f);
            fires[i] = CreateSystem("Fire", root, fireMaterial, fireColor, false, -0.25f);

            // 火花は長いしぶきで、重力で落ちていく
            sparks[i] = CreateSystem("Sparks", root, fireMaterial, MakeGradient(sparkColor, sparkColor, sparkColor, 1f, 0f), true, 1.6f);

            var lightObject = new GameObject("Flash");
            lightObject.transform.SetParent(root, false);
            // The light sits 1.5 m above the root, which is itself heightOffset above the hit
            // point.
            lightObject.transform.localPosition = new Vector3(0f, 1.5f, 0f);

            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = flashColor;
            light.shadows = LightShadows.None;
            // Lights start dark and disabled, so only Play turns them on.
            light.intensity = 0f;
            light.enabled = false;
            flashes[i] = light;
        }
    }

    private void Update()
    {
        for (int i = 0; i < flashes.Length; i++)
        {
            // A timer of zero or less marks an idle slot, so finished flashes cost nothing.
            if (flashTimers[i] <= 0f)
            {
                continue;
            }

            flashTimers[i] -= Time.deltaTime;
            if (flashTimers[i] <= 0f)
            {
                flashes[i].enabled = false;
                continue;
            }

            // rate falls from 1 to 0 and is squared. With duration 0.3, scale 1 and 0.15 s left,
            // rate is 0.5 and intensity is 8 × 0.25 = 2.
            float rate = flashTimers[i] / flashDuration;
            flashes[i].intensity = flashIntensity * flashScales[i] * rate * rate;
        }
    }

    /// <summary>指定した場所と半径で、爆発の演出を出す。</summary>
    public void Play(Vector3 point, float radius) => Play(point, radius, 1f);

    /// <summary>
    /// 指定した場所と半径で、爆発の演出を出す。
    /// power は出る粒の数と光の明るさに掛ける倍率。
    /// 大きさには clamp がついているが、光に掛ける power には上限が無い。
    /// </summary>
    public void Play(Vector3 point, float radius, float power)
    {
        if (roots.Length == 0)
        {
            return;
        }

        int index = nextIndex;
        // Round robin: with 10 slots, index 9 is followed by index 0.
        nextIndex = (nextIndex + 1) % roots.Length;

        float scale = Mathf.Clamp(radius / referenceRadius, scaleRange.x, scaleRange.y);
        // A negative power becomes 0, so no particles are emitted. The light still shows, because
        // flashScale uses at least 1. Power 2 doubles fireCount 26 to 52.
        float count = Mathf.Max(0f, power);

        // 低階層の画質では粒の数を半分にする
        // 見た目(大きさ・光)は残すので、派手さは落ち着く
        if (QualitySettings.GetQualityLevel() <= lowQualityLevel)
        {
            // At power 1 this gives 13 fire, 9 smoke and 17 spark particles after rounding.
            count *= 0.5f;
        }

        roots[index].position = point + Vector3.up * heightOffset;

        // Spawn radii 1.2, 0.6 and 0.3 are multiplied by scale, so smoke starts widest and sparks
        // come from near the centre.
        Burst(smokes[index], Mathf.RoundToInt(smokeCount * count), smokeLifetime, smokeSpeed, smokeSize, 1.2f, scale);
        Burst(fires[index], Mathf.RoundToInt(fireCount * count), fireLifetime, fireSpeed, fireSize, 0.6f, scale);
        Burst(sparks[index], Mathf.RoundToInt(sparkCount * count), sparkLifetime, sparkSpeed, sparkSize, 0.3f, scale);

        // Power below 1 never dims the light. Radius 6 with power 3 gives scale 3, range 42 and
        // starting intensity 24.
        float flashScale = scale * Mathf.Max(1f, power);
        flashScales[index] = flashScale;
        // Resetting the timer restarts the fade even if this slot's previous flash is still
        // running.
        flashTimers[index] = flashDuration;
        flashes[index].range = flashRange * flashScale;
        flashes[index].intensity = flashIntensity * flashScale;
        flashes[index].enabled = true;
    }

    private static void Burst(ParticleSystem system, int count, Vector2 lifetime, Vector2 speed, Vector2 size, float shapeRadius, float scale)
    {
        // When the count is zero, the system is not cleared, so a previous explosion in this slot
        // keeps playing.
        if (system == null || count <= 0)
        {
            return;
        }

        // 前の爆発の粒が残っていたら、最初に消す
        system.Clear();

        var main = system.main;
        // Two constants make each particle pick a random value between them.
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime.x, lifetime.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x * scale, speed.y * scale);
        main.startSize = new ParticleSystem.MinMaxCurve(size.x * scale, size.y * scale);

        var shape = system.shape;
        shape.radius = shapeRadius * scale;

        // The emission module is disabled in CreateSystem, so Emit is the only source of
        // particles. Play keeps the simulation running for them.
        system.Play();
        system.Emit(count);
    }

    /// <summary>
    /// 爆発用の粒子システムを、一から作る。
    /// stretch を true にすると、粒が動く向きに伸びる。火花が尾を引くのはこのため。
    /// gravity は重力の倍率。正なら落ち、負なら上がる。
    /// </summary>
    private static ParticleSystem CreateSystem(string name, Transform parent, Material material, Gradient color, bool stretch, float gravity)
    {
        // Builds one non-looping system with nothing emitted automatically. Burst supplies counts
        // and ranges on each use.
        var obj = new GameObject(name);
        obj.transform.SetParent(parent, false);

        var system = obj.AddComponent<ParticleSystem>();
        // Stopping and clearing right after AddComponent makes the new system start empty and
        // idle.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 1f;
        // World space leaves live particles where they were spawned when Play moves the root for
        // the next explosion.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = gravity;
        // Random start rotation between 0 and 2π radians, so round particles do not all look
        // aligned.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Caps live particles per system, so large power values stop adding particles beyond 200.
        main.maxParticles = 200;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;

        // 出る粒の数は Play() で決める
        var emission = system.emission;
        emission.enabled = false;

        // 爆発は上へ吹き上がるので、円柱ではなくドーム(上半分の球)から出す
        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        // Rotates the hemisphere −90° about X so it opens upward.
        shape.rotation = new Vector3(-90f, 0f, 0f);

        // 色を時間で変える(光る → 暗い炎 → 煙)
        var colors = system.colorOverLifetime;
        colors.enabled = true;
        colors.color = new ParticleSystem.MinMaxGradient(color);

        if (!stretch)
        {
            // 大きくなりながら消える
            var sizes = system.sizeOverLifetime;
            sizes.enabled = true;
            // Size multiplier eases from 0.5 at birth to 1.4 at death, so fire and smoke swell as
            // they fade.
            sizes.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.4f));

            // 速さが落ちるほど広がりは止まって見える
            var limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            // Speed above 0.5 is pulled down by the dampen fraction, which slows the outward
            // burst.
            limit.limit = 0.5f;
            limit.dampen = 0.15f;
        }

        var renderer = obj.GetComponent<ParticleSystemRenderer>();
        // sharedMaterial assigns the asset itself rather than a per-renderer copy; it may be null,
        // which Awake warns about.
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        if (stretch)
        {
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretch length grows with speed, so sparks at 7–15 × scale m/s draw visible streaks.
            renderer.velocityScale = 0.04f;
            renderer.lengthScale = 2f;
        }
        else
        {
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
        }

        return system;
    }

    /// <summary>
    /// 色の移り変わりを作る。始めと中と終わりの3色を、同じ向きの3段で表す。
    /// こうしておくと、火=黄色→オレンジ→暗い赤 と、同じ考え方で煙も火花も作れる。
    /// </summary>
    private static Gradient MakeGradient(Color start, Color middle, Color end, float startAlpha, float middleAlpha)
    {
        // Static so field initializers can call it. Colour keys sit at 0, 0.35 and 1, alpha keys
        // at 0, 0.3 and 1, and the last alpha is always 0, so every particle fades out.
        var gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(start, 0f),
                new GradientColorKey(middle, 0.35f),
                new GradientColorKey(end, 1f),
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(startAlpha, 0f),
                new GradientAlphaKey(middleAlpha, 0.3f),
                new GradientAlphaKey(0f, 1f),
            });
        return gradient;
    }
}
