/*
 * Plays a one-shot effect around a lab station: a dust burst, a spark burst, a short point-light
 * flash, and a flicker of the lights under this object. Awake builds both particle systems and the
 * flash light as children, with nothing running. Play moves them to the station, emits each burst,
 * and records the current brightness of every light it found. Update then runs the flicker and the
 * flash fade on unscaled time. RestoreLights is the only place that puts the recorded brightness
 * back, and it runs at the next Play, at flicker end and on disable.
 */
using UnityEngine;

/// <summary>
/// 施設の染色が済んだ時に出す、ほこりと火花と光(仮置き)。
///
/// ・施設プレハブごとに出す場所がちがうと困るので、粒の出し方は
///   コードで決める(ビルダーが入れるのは粒のマテリアルだけ)。
/// ・自分の子にある有効なライトだけを、出す時に一瞬チラつかせる。
/// ・光と粒は相談中の見た目。値は後で変わる。
/// </summary>
public class LabUpgradeFx : MonoBehaviour
{
    [Header("粒のマテリアル(ビルダーが入れる)")]
    [Tooltip("ほこりの粒(半透明)")]
    [SerializeField] private Material dustMaterial;
    [Tooltip("火花の粒(加算)")]
    [SerializeField] private Material sparkMaterial;

    [Header("光のチラつき(仮置き)")]
    [Tooltip("チラつく時間(秒)。後ろの 35% は、だんだん元の明るさへ戻る")]
    [SerializeField, Min(0.1f)] private float flickerDuration = 1.1f;
    [Tooltip("一番暗い時の明るさ(元の何倍か)")]
    [SerializeField, Range(0f, 1f)] private float flickerFloor = 0.08f;
    [Tooltip("チラつきの速さ(大きいほど細かく)")]
    [SerializeField, Min(1f)] private float flickerSpeed = 28f;

    [Header("閃光(仮置き)")]
    [SerializeField, Min(0f)] private float flashIntensity = 5f;
    [SerializeField, Min(0.1f)] private float flashRange = 5.5f;
    [SerializeField, Min(0.05f)] private float flashDuration = 0.8f;
    [SerializeField] private Color flashColor = new(1f, 0.85f, 0.6f);

    [Header("粒(仮置き)")]
    [Tooltip("ほこりの粒の数")]
    [SerializeField, Min(0)] private int dustCount = 90;
    [Tooltip("ほこりが出る高さ(施設の床から・m)")]
    [SerializeField, Min(0f)] private float dustHeight = 2.8f;
    [Tooltip("ほこりが出る広さ(m。施設の真ん中から左右・奥行き)")]
    [SerializeField, Min(0.1f)] private float dustSpread = 2.4f;
    [Tooltip("火花の数")]
    [SerializeField, Min(0)] private int sparkCount = 45;
    [Tooltip("火花が出る高さ(施設の床から・m)")]
    [SerializeField, Min(0f)] private float sparkHeight = 1f;

    // ほこりの粒
    private ParticleSystem dust;
    // 火花の粒
    private ParticleSystem sparks;
    // 施設の中だけを明るくする、最初だけの光
    private Light flash;     // 閃光
    /// <summary>
    /// Counts down in Update, and the flash fades only while this is above zero.
    /// </summary>
    private float flashTimer;    // 閃光の残り時間(秒)
    /// <summary>
    /// These start as empty arrays rather than null, so RestoreLights does nothing if it runs
    /// before the first Play.
    /// </summary>
    private Light[] lights = new Light[0]; // チラつかせている作業室のライト
    private float[] baseIntensities = new float[0]; // チラつく前の明るさ
    private float flickerTimer;  // チラつきの残り時間(秒)
    /// <summary>
    /// A random offset from 0 to 100 into the noise field, so each Play gets a different flicker
    /// pattern.
    /// </summary>
    private float flickerSeed;   // チラつきの模様をずらす

    private void Awake()
    {
        // Both systems read the serialized materials, spread and counts, so they are built here
        // rather than in a field initializer.
        dust = CreateDust();
        sparks = CreateSparks();

        GameObject flashObject = new("UpgradeFlash");
        flashObject.transform.SetParent(transform, false);
        flash = flashObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = flashColor;
        flash.range = flashRange;
        flash.shadows = LightShadows.None;
        // The flash light is created off. Play turns it on and Update turns it off again.
        flash.intensity = 0f;
        flash.enabled = false;
    }

    /// <summary>
    /// 施設を染め終わった時だけ呼ぶ。
    /// </summary>
    public void Play(LabStationView station)
    {
        // A null station does nothing at all. The lights are not touched and no particles are
        // emitted.
        if (station == null) { return; }

        Vector3 basePosition = station.transform.position;

        // もう一回出した時に、いちばん明るい状態のまま残さない
        RestoreLights();

        // ライトは、作業室に置かれているものだけ。自分の閃光は除く。
        Light[] found = GetComponentsInChildren<Light>(false);
        int count = 0;
        foreach (Light light in found)
        {
            if (light != flash) { count++; }
        }
        // Two passes: the first counts the non-flash lights, so each array is allocated once at
        // its exact size.
        lights = new Light[count];
        baseIntensities = new float[count];
        int index = 0;
        foreach (Light light in found)
        {
            if (light == flash) { continue; }
            lights[index] = light;
            baseIntensities[index] = light.intensity;
            index++;
        }
        // Restarting the timer also restarts the return to full brightness described on
        // flickerDuration.
        flickerTimer = flickerDuration;
        flickerSeed = Random.Range(0f, 100f);

        // 中央だけを、その前にひと呼吸明るくする
        if (flash != null)
        {
            flash.transform.position = basePosition + Vector3.up * 1.6f;
            // The range is set again on every Play, so an edit to flashRange after Awake still
            // applies. The colour is only set in Awake.
            flash.range = flashRange;
            flash.intensity = flashIntensity;
            flash.enabled = true;
            flashTimer = flashDuration;
        }

        if (dust != null && dustCount > 0)
        {
            dust.transform.position = basePosition + Vector3.up * dustHeight;

            ParticleSystem.ShapeModule shape = dust.shape;
            // The box is sized again here, so a change to dustSpread after Awake takes effect. The
            // 0.2 m height keeps the dust in a thin layer.
            shape.scale = new Vector3(dustSpread, 0.2f, dustSpread);

            // Emission is disabled in CreateSystem, so Emit is the only source of particles. Clear
            // removes leftovers from an earlier burst, and maxParticles caps each system at 300.
            dust.Clear();
            dust.Play();
            dust.Emit(dustCount);
        }

        if (sparks != null && sparkCount > 0)
        {
            sparks.transform.position = basePosition + Vector3.up * sparkHeight;

            sparks.Clear();
            sparks.Play();
            sparks.Emit(sparkCount);
        }
    }

    private void Update()
    {
        // 実時間で進める — Time.timeScale=0 の間もチラつきが進むように
        float dt = Time.unscaledDeltaTime;

        if (flickerTimer > 0f)
        {
            flickerTimer -= dt;
            if (flickerTimer <= 0f)
            {
                RestoreLights();
            }
            else
            {
                // 真っ暗のまま終わらないように、最後は元に戻す
                float restore = Mathf.Clamp01((1f - (flickerTimer / flickerDuration) - 0.65f) / 0.35f);
                for (int i = 0; i < lights.Length; i++)
                {
                    // A light destroyed mid-flicker is skipped, not dereferenced.
                    if (lights[i] == null) { continue; }
                    // 細かくガタつく。時々は一瞬ぐっと暗くなる
                    float flicker = Mathf.Clamp01((Mathf.PerlinNoise(
                        flickerSeed + (i * 3.7f),
                        Time.unscaledTime * flickerSpeed) - 0.38f) * 4f);
                    float level = Mathf.Lerp(flickerFloor, 1f, flicker);
                    lights[i].intensity = baseIntensities[i] * Mathf.Lerp(level, 1f, restore);
                }
            }
        }

        // 閃光は最初だけ。残っている間だけ、だんだん落とす
        if (flashTimer > 0f && flash != null)
        {
            flashTimer -= dt;
            if (flashTimer <= 0f)
            {
                flash.intensity = 0f;
                flash.enabled = false;
            }
            else
            {
                float rate = flashTimer / flashDuration;
                // Squaring the remaining fraction makes the flash drop fast and then tail off.
                // With half the time left, the default 5 becomes 5 × 0.25 = 1.25.
                flash.intensity = flashIntensity * rate * rate;
            }
        }
    }

    private void OnDisable()
    {
        // Without this, disabling mid-flicker would leave the lights dimmed, because Update stops
        // running while disabled.
        RestoreLights();
        flickerTimer = 0f;

        if (flash != null) { flash.enabled = false; }
        flashTimer = 0f;
    }

    private void RestoreLights()
    {
        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i] != null) { lights[i].intensity = baseIntensities[i]; }
        }
        // Emptying the arrays makes a second call harmless. It also stops Update or OnDisable from
        // restoring stale values.
        lights = new Light[0];
        baseIntensities = new float[0];
    }

    private ParticleSystem CreateDust()
    {
        ParticleSystem system = CreateSystem("UpgradeDust", dustMaterial);
        ParticleSystem.MainModule main = system.main;
        // Slow, small, long-lived specks with almost no gravity (0.06), so the dust drifts and
        // hangs in the air.
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.05f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.07f);
        main.gravityModifier = 0.06f;
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.85f, 0.8f, 0.7f, 0.7f),
            new Color(0.7f, 0.7f, 0.7f, 0.35f));

        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(dustSpread, 0.2f, dustSpread);

        ParticleSystem.NoiseModule noise = system.noise;
        noise.enabled = true;
        noise.strength = 0.12f;
        noise.frequency = 0.5f;

        ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
        color.enabled = true;
        Gradient fade = new();
        fade.SetKeys(
            new GradientColorKey[] { new(Color.white, 0f), new(Color.white, 1f) },
            new GradientAlphaKey[]
            {
                new(0f, 0f), new(1f, 0.1f), new(0.8f, 0.6f), new(0f, 1f)
            });
        color.color = fade;

        return system;
    }

    private ParticleSystem CreateSparks()
    {
        ParticleSystem system = CreateSystem("UpgradeSparks", sparkMaterial);
        ParticleSystem.MainModule main = system.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.035f);
        // The strong gravity pulls sparks down quickly, in contrast to the floating dust.
        main.gravityModifier = 1.2f;
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.9f, 0.6f, 1f),
            new Color(1f, 0.6f, 0.2f, 1f));

        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.3f;
        shape.rotation = new Vector3(-90f, 0f, 0f);

        // 冷めていくにつれて色が変わる
        ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
        color.enabled = true;
        Gradient heat = new();
        // Colour runs white, then orange at mid-life, then dark red. Alpha holds until half-life
        // and then fades out.
        heat.SetKeys(
            new GradientColorKey[]
            {
                new(Color.white, 0f), new(new Color(1f, 0.5f, 0.15f), 0.5f),
                new(new Color(0.6f, 0.1f, 0.02f), 1f)
            },
            new GradientAlphaKey[] { new(1f, 0f), new(1f, 0.5f), new(0f, 1f) });
        color.color = heat;

        ParticleSystemRenderer rend = system.GetComponent<ParticleSystemRenderer>();
        // Stretch mode draws the sparks as streaks. Their length grows with their speed through
        // velocityScale.
        rend.renderMode = ParticleSystemRenderMode.Stretch;
        rend.velocityScale = 0.03f;
        rend.lengthScale = 2f;

        return system;
    }

    private ParticleSystem CreateSystem(string name, Material material)
    {
        GameObject obj = new(name);
        obj.transform.SetParent(transform, false);
        ParticleSystem system = obj.AddComponent<ParticleSystem>();
        // Stopped and cleared right away, so the new system shows nothing until Play emits.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = system.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 1f;
        // World space keeps emitted particles where they spawned, even if this object moves
        // afterwards.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Unscaled time matches Update, so the particles and the light effects keep playing while
        // Time.timeScale is 0.
        main.useUnscaledTime = true;
        main.maxParticles = 300;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = false;

        ParticleSystemRenderer renderer = obj.GetComponent<ParticleSystemRenderer>();
        // With no material assigned, the renderer keeps whatever material it had. Nothing is
        // forced.
        if (material != null) { renderer.sharedMaterial = material; }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        return system;
    }
}
