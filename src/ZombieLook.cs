/*
 * Gives a zombie its look by tinting its materials and optionally attaching a glowing particle
 * aura. Apply gets the settings once through GetSettings, multiplies each suitable material's base
 * and shade colors, and boosts the rim. If the aura is enabled, it builds one with CreateAura and
 * starts it. All auras share one lazily built material and texture, and the static caches are
 * cleared on subsystem registration.
 */
using UnityEngine;

/// <summary>
/// ゾンビの見た目(材質の色味・縁取り・まわりに漂うオーラ)。
///
/// 色味は材質の今の色に掛け合わせる。
/// </summary>
public static class ZombieLook
{
    // ゾンビの材質は影の色(_ShadeColor)も持つので、
    // _Colorだけかけても色が変わらない。
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int ShadeColorId = Shader.PropertyToID("_ShadeColor");

    // 縁取りの色。
    private static readonly int RimColorId = Shader.PropertyToID("_RimColor");

    // 縁取りの形と、当たり方との混ぜ具合。
    private static readonly int RimFresnelPowerId = Shader.PropertyToID("_RimFresnelPower");
    private static readonly int RimLightingMixId = Shader.PropertyToID("_RimLightingMix");

    private const string SettingsPath = "ZombieLookSettings";

    private static ZombieLookSettings settings;

    // オーラ用の材質と、光る玉の画像。作るのはここだけ(使い回す)。
    private static Material auraMaterial;
    private static Texture2D auraTexture;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Clearing the caches at startup keeps objects from a previous play session from being
        // reused.
        settings = null;
        auraMaterial = null;
        auraTexture = null;
    }

    /// <summary>ゾンビ1体に見た目を付ける。</summary>
    public static void Apply(Unit unit)
    {
        if (unit == null)
        {
            return;
        }

        var s = GetSettings();
        // Colors are multiplied against their current values, so calling Apply twice on the same
        // unit tints it twice and adds a second aura.
        TintMaterials(unit, s);

        if (s.AuraEnabled)
        {
            CreateAura(unit.transform, s).Play();
        }
    }

    public static ZombieLookSettings GetSettings()
    {
        if (settings == null)
        {
            // Loads the settings from a Resources asset. If none exists, a hidden instance with
            // the class defaults is created, so callers never get null.
            settings = Resources.Load<ZombieLookSettings>(SettingsPath);
            if (settings == null)
            {
                settings = ScriptableObject.CreateInstance<ZombieLookSettings>();
                settings.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        return settings;
    }

    private static void TintMaterials(Unit unit, ZombieLookSettings s)
    {
        // Inactive children are included, so disabled parts are tinted too.
        var renderers = unit.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            // Particle renderers are skipped so that auras and effects under the zombie keep their
            // own colors.
            if (renderer is ParticleSystemRenderer)
            {
                continue;
            }

            // Reading renderer.materials gives this renderer its own material copies, so the tint
            // affects only this zombie.
            foreach (var material in renderer.materials)
            {
                // Only materials that have _ShadeColor are treated as zombie materials, and others
                // are left alone.
                if (material == null || !material.HasProperty(ShadeColorId))
                {
                    continue;
                }

                MultiplyColor(material, ColorId, s.BaseTint);
                MultiplyColor(material, ShadeColorId, s.ShadeTint);

                if (material.HasProperty(RimColorId))
                {
                    var rim = material.GetColor(RimColorId);
                    // The rim color is added, not multiplied. A rim of (0.1,0.1,0.1) plus RimColor
                    // (1,0,0) at strength 0.5 becomes (0.6,0.1,0.1).
                    material.SetColor(RimColorId, rim + s.RimColor * s.RimStrength);
                    material.SetFloat(RimFresnelPowerId, s.RimFresnelPower);

                    // 縁取りの色を当たり方で消さない。
                    material.SetFloat(RimLightingMixId, 0f);
                }
            }
        }
    }

    private static void MultiplyColor(Material material, int propertyId, Color tint)
    {
        if (!material.HasProperty(propertyId))
        {
            return;
        }

        var color = material.GetColor(propertyId);
        // Alpha is kept unchanged. For example, (0.8,0.8,0.8) times the tint (0.5,1,0.5) gives
        // (0.4,0.8,0.4).
        material.SetColor(propertyId, new Color(color.r * tint.r, color.g * tint.g, color.b * tint.b, color.a));
    }

    public static ParticleSystem CreateAura(Transform parent, ZombieLookSettings s)
    {
        // ゾンビの子に置き、ゾンビについて行く目印にする。
        var go = new GameObject("ZombieAura");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, 0.2f, 0f);

        var particle = go.AddComponent<ParticleSystem>();
        // A newly added ParticleSystem may already be playing, so it is stopped and cleared before
        // setup. The caller starts it with Play afterward.
        particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = particle.main;
        main.loop = true;
        main.playOnAwake = false;
        // World simulation leaves emitted particles where they were born, so they trail behind a
        // moving zombie.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = s.AuraLifetime;
        // Start size is random between 60% and 100% of AuraParticleSize, which is 0.3 to 0.5 for a
        // size of 0.5.
        main.startSize = new ParticleSystem.MinMaxCurve(s.AuraParticleSize * 0.6f, s.AuraParticleSize);
        main.startSpeed = 0f;
        main.startColor = s.AuraColor;
        main.maxParticles = s.AuraMaxParticles;

        var emission = particle.emission;
        emission.rateOverTime = s.AuraRate;

        var shape = particle.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 0f;
        shape.radius = s.AuraRadius;
        // A zero-angle cone rotated -90° about X emits from a flat disc of AuraRadius around the
        // zombie. Particles have no start speed and rise only through the Y velocity below.
        shape.rotation = new Vector3(-90f, 0f, 0f);

        var velocity = particle.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = 0f;
        velocity.y = s.AuraRiseSpeed;
        velocity.z = 0f;

        // 生まれたとき弱く、消える間際も弱い。
        var color = particle.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        // Alpha goes from 0 at birth to 1 at 30% of the lifetime and back to 0 at death. The color
        // keys stay white, so startColor sets the tint.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.3f),
                new GradientAlphaKey(0f, 1f),
            });
        color.color = gradient;

        var size = particle.sizeOverLifetime;
        size.enabled = true;
        // The size multiplier grows linearly from 0.7 to 1.3, so a particle started at 0.5 goes
        // from 0.35 to 0.65.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.3f));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        // sharedMaterial uses the single cached material for every aura without making copies.
        renderer.sharedMaterial = GetAuraMaterial();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        return particle;
    }

    private static Material GetAuraMaterial()
    {
        if (auraMaterial != null)
        {
            return auraMaterial;
        }

        if (auraTexture == null)
        {
            auraTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
            };

            // half is 15.5, the center between pixels 15 and 16. Distance is divided by it so that
            // 1 falls at the edge.
            var half = 31f / 2f;
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    // まん中が明るく外に向かって薄い、光る玉。
                    var distance = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
                    var alpha = Mathf.Clamp01(1f - distance);
                    // Squaring makes the falloff steeper. Pixel (15,15) is about 0.046 away and
                    // gets an alpha of about 0.91, while corner (0,0) is about 1.41 away and
                    // clamps to 0.
                    alpha *= alpha;
                    auraTexture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            // Apply uploads the SetPixel changes, and without it the GPU does not use them.
            auraTexture.Apply();
        }

        // Uses the built-in Sprites/Default shader. The material and texture are hidden and never
        // saved.
        auraMaterial = new Material(Shader.Find("Sprites/Default"))
        {
            hideFlags = HideFlags.HideAndDontSave,
            mainTexture = auraTexture,
        };

        return auraMaterial;
    }
}
