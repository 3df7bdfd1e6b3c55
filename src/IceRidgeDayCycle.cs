/*
 * Drives the scene's time-of-day look from the wave number. IceRidgeDayCycleData turns a wave into
 * a fractional position across its looks and blends the two neighbouring looks for any position.
 * IceRidgeDayCycle listens for the Prepare phase of each wave and sets that position as its
 * target. Update then moves toward it and calls Apply each frame, which pushes the blended look
 * into the sun, RenderSettings, the sky material, lights, renderer property blocks, the reflection
 * probe and colour grading. Prepare must run before Apply so the glow list, sky copy, colour
 * override and blizzard reference exist.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// 氷の尾根の時間の変化(朝 → 昼 → 夕 → 夜)を動かす。
///
/// ウェーブの準備が始まるたびに、そのウェーブ番号から見た目の位置を決め
/// (<see cref="IceRidgeDayCycleData.PositionAt"/>)、数秒かけてそこへ動く。
///
/// 勝敗・サーバー・経済・スポーンには触れない。触るのは見た目だけ
/// (太陽・まわりの光・霧・空・明かり・光る表面・オーロラ・色味)。
/// </summary>
public class IceRidgeDayCycle : MonoBehaviour
{
    /// <summary>
    /// Awake disables the component when this is null, and Update, the wave handler and Apply all
    /// read it without checking.
    /// </summary>
    [Header("数値")]
    [SerializeField] IceRidgeDayCycleData data;

    /// <summary>
    /// Every reference below may be null or empty; Apply checks each one and skips what is missing.
    /// </summary>
    [Header("動かす物(IceRidgeLightingSetup が入れる)")]
    [Tooltip("太陽(Directional Light)")]
    [SerializeField] Light sun;
    [Tooltip("色味の Global Volume")]
    [SerializeField] Volume volume;
    [Tooltip("空のマテリアル(IceRidge/SkyBlend。▶ の間は写しを使う)")]
    [SerializeField] Material skyMaterial;
    /// <summary>
    /// Indexed by the floor of the position, so there is one texture per look in look order; a
    /// shorter array keeps showing its last texture.
    /// </summary>
    [Tooltip("空の絵(朝・昼・夕・夜の順)")]
    [SerializeField] Texture2D[] skyTextures;
    [Tooltip("施設の前の反射プローブと、時間ごとに焼いた反射の写真(朝・昼・夕・夜の順)")]
    [SerializeField] ReflectionProbe facilityProbe;
    /// <summary>
    /// Indexed by the rounded position; a null entry leaves the previously assigned bake in place.
    /// </summary>
    [SerializeField] Texture[] probeTextures;
    [Tooltip("氷の上の光だまり")]
    [SerializeField] Renderer poolRenderer;
    [Tooltip("オーロラのカーテン")]
    [SerializeField] Renderer[] auroraRenderers;
    [Tooltip("作業灯と小さな灯り、投光器(作った時の強さを覚えておく)")]
    [SerializeField] Light[] lamps;
    /// <summary>
    /// Parallel to lamps by index; ScaleLights stops at the shorter of the two arrays.
    /// </summary>
    [SerializeField] float[] lampBaseIntensities;
    [SerializeField] Light[] floods;
    [SerializeField] float[] floodBaseIntensities;

    /// <summary>
    /// Prepare keeps a renderer when its shared material's name ends with one of these, so a
    /// material name with a suffix such as "Foo_GlowCyan" also matches.
    /// </summary>
    static readonly string[] GlowMaterialNames = { "WindowWarm", "WindowCold", "GlowAmber", "GlowWhite", "GlowCyan" };
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    static readonly int TexAId = Shader.PropertyToID("_TexA");
    static readonly int TexBId = Shader.PropertyToID("_TexB");
    static readonly int BlendId = Shader.PropertyToID("_Blend");
    static readonly int ExposureId = Shader.PropertyToID("_Exposure");

    // 空の映り込みの計算し直しは重い処理。位置がこれだけ動いた時だけにして、
    // そのうえ EnvironmentUpdateSeconds の間をあける。
    const float EnvironmentUpdateStep = 0.2f;

    /// <summary>
    /// One reused instance that LookAt overwrites on every Apply, so nothing is allocated per
    /// frame; LookName reads from it.
    /// </summary>
    readonly IceRidgeDayCycleData.Look look = new IceRidgeDayCycleData.Look();
    /// <summary>
    /// Each emission colour is captured once in Prepare, and Apply always scales that stored
    /// colour, so repeated Apply calls do not compound.
    /// </summary>
    readonly List<(Renderer renderer, Color emission)> glows = new List<(Renderer, Color)>();
    /// <summary>
    /// Shared by every renderer; each use first reads that renderer's current block so its other
    /// overrides are kept.
    /// </summary>
    MaterialPropertyBlock block;
    Material skyInstance;                 // プレイ中の空の写し(共有の材質は直さない)
    ColorAdjustments colorAdjustments;
    IceRidgeBlizzard blizzard;

    /// <summary>
    /// SetTargets clears this so the next Prepare scans and builds everything again.
    /// </summary>
    bool prepared;
    /// <summary>
    /// While true, Update returns at once and nothing is reapplied.
    /// </summary>
    bool settled = true;
    float position;
    float targetPosition;
    /// <summary>
    /// Start far from any real value so the first play-mode Apply passes both gates: |0 − (−10)| ≥
    /// 0.2, and time + 100 is at least EnvironmentUpdateSeconds.
    /// </summary>
    float environmentPosition = -10f;
    float environmentTime = -100f;
    /// <summary>
    /// −1 matches no index, so the first Apply always assigns a bake.
    /// </summary>
    int probeIndex = -1;

    #region 公開

    /// 今の位置(0..3。0.4 なら 朝と昼のあいだで、朝に寄った見た目)。
    public float Position => position;

    /// 今の段階(朝・昼・夕・夜。途中なら近いほうの段階)。
    public string LookName => look.Name;

    /// 時間の変化が動かす物をまとめて入れる。
    public void SetTargets(IceRidgeDayCycleData cycleData, Light keyLight, Volume globalVolume,
        Material sky, Texture2D[] skies, ReflectionProbe probe, Texture[] probeBakes,
        Renderer pools, Renderer[] auroras)
    {
        // Only swaps references. prepared is reset below, so the next Prepare call rebuilds the
        // glow list, colour override and sky copy.
        data = cycleData;
        sun = keyLight;
        volume = globalVolume;
        skyMaterial = sky;
        skyTextures = skies;
        facilityProbe = probe;
        probeTextures = probeBakes;
        poolRenderer = pools;
        auroraRenderers = auroras;
        prepared = false;
    }

    /// <summary>作業灯と小さな 明かり、投光器を、作った時の強さを基にして動かす。</summary>
    public void SetLights(Light[] lampLights, Light[] floodLights)
    {
        lamps = lampLights;
        floods = floodLights;
        // Base intensities are the values the lights have right now, so call this before Apply has
        // scaled them. Both arrays must be non-null.
        lampBaseIntensities = new float[lampLights.Length];
        floodBaseIntensities = new float[floodLights.Length];
        for (int i = 0; i < lampLights.Length; i++) lampBaseIntensities[i] = lampLights[i].intensity;
        for (int i = 0; i < floodLights.Length; i++) floodBaseIntensities[i] = floodLights[i].intensity;
    }

    /// <summary>その場で 朝・昼・夕・夜のどれか(0..3)の 見た目に すぐする(Editor の確認用)。</summary>
    public void ApplyPhaseImmediate(int phase)
    {
        // An out-of-range phase is clamped; with four looks, 7 becomes 3 and −1 becomes 0.
        if (data == null) return;
        Prepare();
        SetPosition(Mathf.Clamp(phase, 0, (data.Looks.Length - 1)), immediate: true);
    }
    #endregion

    void Awake()
    {
        // Without data nothing can be computed, so the component disables itself and neither
        // Update nor the wave handler does any work.
        if (data == null)
        {
            Debug.LogWarning("[時間の変化] 数値(IceRidgeDayCycleData)が付いていないので、時間は変わりません。", this);
            enabled = false;
            return;
        }
        // With the default boundaries PositionAt(1) is 0, so the scene starts on the first look.
        Prepare();
        // はじめは ウェーブ 1 の見た目。
        SetPosition(data.PositionAt(1), immediate: true);
    }

    /// <summary>
    /// Subscribe and unsubscribe are paired so a disabled component receives no wave events.
    /// </summary>
    void OnEnable() { GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged; }
    void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        // The skybox is restored only if it still points at this copy, so a skybox set elsewhere
        // is left alone; the copy is then destroyed.
        if (skyInstance != null)
        {
            if (RenderSettings.skybox == skyInstance) RenderSettings.skybox = skyMaterial;
            Destroy(skyInstance);
            skyInstance = null;
        }
    }

    /// <summary>
    /// Every other phase is ignored, so the look changes only when a wave's preparation begins.
    /// </summary>
    void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // 準備の始まりで行き先を決める。そのあとは Update が少しずつ動かす。
        if (phase == WavePhase.Prepare) SetPosition(data.PositionAt(waveNumber), immediate: false);
    }

    void Update()
    {
        if (settled) return;
        // PhaseSeconds 秒で 段階を 1 つ ぶん動かす(往復もする)。
        float step = Time.deltaTime / data.PhaseSeconds;
        position = Mathf.MoveTowards(position, targetPosition, step);
        // Snapping removes any leftover float gap, and setting settled stops Update after this
        // frame.
        if (Mathf.Approximately(position, targetPosition)) { position = targetPosition; settled = true; }
        // Runs on every moving frame, including the frame it settles, so the final look is always
        // applied.
        Apply();
    }

    /// <summary>
    /// A non-immediate call only records the target; Update does the moving. If the position
    /// already equals the target, settled stays true and nothing is reapplied.
    /// </summary>
    public void SetPosition(float target, bool immediate)
    {
        targetPosition = target;
        if (immediate) { position = target; settled = true; Apply(); return; }
        settled = Mathf.Approximately(position, targetPosition);
    }

    void Prepare()
    {
        // This guard makes the scan and the sky copy happen once per SetTargets.
        if (prepared) return;
        prepared = true;
        if (block == null) block = new MaterialPropertyBlock();

        // よく光る表面(窓・光る管)。材質の名前の終わりで決める。
        glows.Clear();
        // Includes inactive objects, so glows hidden at scan time still get scaled later. Only
        // each renderer's first shared material is checked.
        foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var material = renderer.sharedMaterial;
            if (material == null || !material.HasProperty(EmissionColorId)) continue;
            foreach (string name in GlowMaterialNames)
            {
                if (material.name.EndsWith(name))
                {
                    glows.Add((renderer, material.GetColor(EmissionColorId)));
                    break;
                }
            }
        }

        if (volume != null)
        {
            // Volume が持つ プロファイルを 書き変える(Editor は sharedProfile)。
            var profile = Application.isPlaying ? volume.profile : volume.sharedProfile;
            if (profile != null) profile.TryGet(out colorAdjustments);
        }

        // 空は、プレイ中は共有の材質を直さないよう写しを作って差し替える(OnDisable で片づける)。
        // Editor では共有の材質をそのまま使う。
        if (skyMaterial != null)
        {
            if (Application.isPlaying)
            {
                // The copy receives every SetTexture and SetFloat in Apply; OnDisable destroys it.
                skyInstance = new Material(skyMaterial) { name = skyMaterial.name + " (写し)" };
                RenderSettings.skybox = skyInstance;
            }
            else RenderSettings.skybox = skyMaterial;
        }

        // May be null; Apply then writes the fog density straight to RenderSettings.
        blizzard = FindAnyObjectByType<IceRidgeBlizzard>(FindObjectsInactive.Include);
    }

    void Apply()
    {
        // Fills the reused look with the blend for the current position.
        data.LookAt(position, look);

        // 太陽。
        if (sun != null)
        {
            // LookRotation makes the light's forward the negation of ToSun, so it shines from the
            // sun toward the scene.
            sun.transform.rotation = Quaternion.LookRotation(-look.ToSun);
            sun.color = look.SunColor;
            sun.intensity = look.SunIntensity;
            sun.shadowStrength = look.ShadowStrength;
        }

        // まわりの光(プレイ中は AmbientFlash が上の色を基にするので、そっちへ渡す)。
        if (Application.isPlaying) AmbientFlash.SetBase(look.AmbientSky);
        else RenderSettings.ambientSkyColor = look.AmbientSky;   // Editor の確認は 即時に(AmbientFlash は書かない)
        RenderSettings.ambientEquatorColor = look.AmbientEquator;
        RenderSettings.ambientGroundColor = look.AmbientGround;

        // 霧(プレイ中は、吹雪が足す分の基として IceRidgeBlizzard へ渡す)。
        RenderSettings.fogColor = look.FogColor;
        // Fog colour is always written directly; only the density goes through the blizzard in
        // play mode.
        if (blizzard != null && Application.isPlaying) blizzard.SetBaseFogDensity(look.FogDensity);
        else RenderSettings.fogDensity = look.FogDensity;

        // 空の映り込み。
        RenderSettings.reflectionIntensity = look.SkyReflection;

        // 空は、絵と絵をブレンドして動かす。
        Material sky = skyInstance != null ? skyInstance : skyMaterial;
        if (sky != null && skyTextures != null && skyTextures.Length > 0)
        {
            int last = skyTextures.Length - 1;
            // position 1.3 gives a = 1, b = 2 and blend 0.3. position 3 with four textures gives a
            // = b = 3 and blend 0.
            int a = Mathf.Clamp(Mathf.FloorToInt(position), 0, last);
            int b = Mathf.Min(a + 1, last);
            sky.SetTexture(TexAId, skyTextures[a]);
            sky.SetTexture(TexBId, skyTextures[b]);
            sky.SetFloat(BlendId, Mathf.Clamp01(position - a));
            sky.SetFloat(ExposureId, look.SkyExposure);
        }

        // 明かり。
        ScaleLights(lamps, lampBaseIntensities, look.LampStrength);
        ScaleLights(floods, floodBaseIntensities, look.FloodStrength);

        // よく光る表面・氷の上の光だまり・オーロラ。
        foreach (var (renderer, emission) in glows)
        {
            // A destroyed renderer compares equal to null and is skipped.
            if (renderer == null) continue;
            renderer.GetPropertyBlock(block);
            // The night WindowGlow of 1.6 brightens the captured emission by 60%.
            block.SetColor(EmissionColorId, emission * look.WindowGlow);
            renderer.SetPropertyBlock(block);
        }
        if (poolRenderer != null)
        {
            poolRenderer.GetPropertyBlock(block);
            // RGB stays white and the strength goes in alpha; it can exceed 1, as with 2.2 at
            // night.
            block.SetColor(BaseColorId, new Color(1f, 1f, 1f, look.PoolStrength));
            poolRenderer.SetPropertyBlock(block);
        }
        if (auroraRenderers != null)
        {
            foreach (var renderer in auroraRenderers)
            {
                if (renderer == null) continue;
                renderer.GetPropertyBlock(block);
                block.SetFloat(IntensityId, look.AuroraStrength);
                renderer.SetPropertyBlock(block);
                // The default AuroraStrength is 0 for the first two looks, so auroras stay off
                // until the position passes 1 toward dusk.
                renderer.enabled = look.AuroraStrength > 0.001f;   // 見えない時は 切る(費用)
            }
        }

        // 施設の前の反射プローブは、いちばん近い時間の焼いた反射を使う(リアルタイムで描き直さない)。
        if (facilityProbe != null && probeTextures != null && probeTextures.Length > 0)
        {
            // Mathf.RoundToInt rounds exact halves to the even value: 1.4 gives 1, 1.6 gives 2,
            // 0.5 gives 0 and 1.5 gives 2.
            int index = Mathf.Clamp(Mathf.RoundToInt(position), 0, probeTextures.Length - 1);
            // Reassigns only when the index changes, so the probe does not receive the same
            // texture every frame.
            if (index != probeIndex && probeTextures[index] != null)
            {
                probeIndex = index;
                facilityProbe.customBakedTexture = probeTextures[index];
            }
        }

        // 色味。
        if (colorAdjustments != null)
        {
            // Writes to the profile chosen in Prepare, which in play mode is the volume's own
            // instance.
            colorAdjustments.postExposure.value = look.PostExposure;
            colorAdjustments.colorFilter.value = look.ColorFilter;
        }

        // プレイ中、位置が十分動いて間もあいた時だけ、空の映り込みを計算し直す。
        if (Application.isPlaying
            && Mathf.Abs(position - environmentPosition) >= EnvironmentUpdateStep
            && Time.unscaledTime - environmentTime >= data.EnvironmentUpdateSeconds)
        {
            environmentPosition = position;
            environmentTime = Time.unscaledTime;
            DynamicGI.UpdateEnvironment();
        }
    }

    /// <summary>
    /// Null lights are skipped; the loop covers only indices present in both arrays.
    /// </summary>
    static void ScaleLights(Light[] lights, float[] bases, float strength)
    {
        if (lights == null || bases == null) return;
        for (int i = 0; i < lights.Length && i < bases.Length; i++)
        {
            if (lights[i] != null) lights[i].intensity = bases[i] * strength;
        }
    }
}

/// <summary>
/// 時間の変化の見た目の数値。段階ごとの見た目(<see cref="Looks"/>。朝・昼・夕・夜)と、
/// 段階の境のウェーブ(<see cref="PhaseLastWave"/>)、境の前後でブレンドするウェーブ数、
/// 移る速さ、空の映り込みを計算し直す間隔を持つ。
/// </summary>
[CreateAssetMenu(fileName = "IceRidgeDayCycleData", menuName = "Defense/Ice Ridge Day Cycle Data")]
public class IceRidgeDayCycleData : ScriptableObject
{
    /// <summary>
    /// The order matters: position 0 is the first look and each whole number is the next.
    /// </summary>
    [Tooltip("4つの時間の見た目(朝・昼・夕・夜の順)")]
    [SerializeField] Look[] looks = DefaultLooks();
    /// <summary>
    /// One entry per boundary; PositionAt uses at most Looks.Length − 1 of them.
    /// </summary>
    [Tooltip("朝・昼・夕それぞれの最後のウェーブ(夜は、そのあと最後まで)")]
    [SerializeField] int[] phaseLastWave = { 15, 25, 35 };
    [Tooltip("段階の境の前後、何ウェーブかけて次の見た目へ移るか(例:4 なら、朝の最後の2ウェーブと昼の最初の2ウェーブで少しずつ変わる)")]
    [Min(1)]
    [SerializeField] float blendWaves = 4f;
    [Tooltip("見た目が1段階ぶん(朝→昼)移るのにかかる秒(ウェーブが始まった時に、この速さで動き出す)")]
    [Min(1f)]
    [SerializeField] float phaseSeconds = 12f;
    [Tooltip("空の映り込み(氷に映る空)を計算し直す間隔の最短の秒(重い処理なので、続けて呼ばない)")]
    [Min(0.5f)]
    [SerializeField] float environmentUpdateSeconds = 3f;

    public Look[] Looks => looks;
    public int[] PhaseLastWave => phaseLastWave;
    public float BlendWaves => blendWaves;
    public float PhaseSeconds => phaseSeconds;
    public float EnvironmentUpdateSeconds => environmentUpdateSeconds;

    /// ウェーブ番号での位置(0..段階数-1。0.4 なら 朝と昼のあいだで、朝に寄った見た目)。
    public float PositionAt(int wave)
    {
        // 段階 i の最後のウェーブの前後を ブレンドする: 位置 = Σ clamp01((wave − (last+0.5) + blend/2) / blend)。
        float position = 0f;
        // The position is a sum of ramps, one per boundary, each clamped to 0..1, so it never
        // decreases as the wave number grows.
        for (int i = 0; i < phaseLastWave.Length && i < looks.Length - 1; i++)
        {
            // With the defaults 15, 25, 35 and blend 4, the first ramp runs from wave 13.5 to
            // 17.5. Waves 14–17 give 0.125, 0.375, 0.625 and 0.875; wave 30 gives 2, and wave 40
            // gives 3.
            float boundary = phaseLastWave[i] + 0.5f;
            position += Mathf.Clamp01((wave - (boundary - blendWaves * 0.5f)) / blendWaves);
        }
        return position;
    }

    /// 位置の見た目(前後の段階をブレンドする)。
    public void LookAt(float position, Look result)
    {
        // Uses the same floor and clamp as the sky blend. 2.25 blends looks 2 and 3 at 0.25; 3.5
        // gives a = b = 3, so the last look is shown unchanged.
        int last = looks.Length - 1;
        int a = Mathf.Clamp(Mathf.FloorToInt(position), 0, last);
        int b = Mathf.Min(a + 1, last);
        Look.LerpInto(result, looks[a], looks[b], Mathf.Clamp01(position - a));
    }

    /// 4つの時間の 見た目のはじめの数。
    public static Look[] DefaultLooks()
    {
        // Returns new objects on every call, so each asset created from the field initializer gets
        // its own copies. Every default SkyExposure is 1, so the sky changes only through its
        // textures.
        return new[]
        {
            new Look            // 朝
            {
                Name = "朝", SunAzimuth = 23f, SunElevation = 12.4f, SunColor = new Color(1f, 0.8f, 0.58f), SunIntensity = 2.1f, ShadowStrength = 0.86f,
                AmbientSky = new Color(0.5f, 0.64f, 0.9f), AmbientEquator = new Color(0.82f, 0.7f, 0.66f), AmbientGround = new Color(0.6f, 0.64f, 0.72f),
                FogColor = new Color(0.74f, 0.8f, 0.9f), FogDensity = 0.0011f, SkyReflection = 0.85f, SkyExposure = 1f,
                LampStrength = 0.5f, FloodStrength = 0.5f, WindowGlow = 1f, PoolStrength = 1f, AuroraStrength = 0f,
                PostExposure = 0f, ColorFilter = new Color(1f, 0.985f, 0.97f)
            },
            new Look            // 昼
            {
                Name = "昼", SunAzimuth = -12f, SunElevation = 40f, SunColor = new Color(1f, 0.97f, 0.92f), SunIntensity = 1.8f, ShadowStrength = 0.8f,
                AmbientSky = new Color(0.5f, 0.62f, 0.9f), AmbientEquator = new Color(0.72f, 0.75f, 0.8f), AmbientGround = new Color(0.55f, 0.6f, 0.68f),
                FogColor = new Color(0.78f, 0.85f, 0.95f), FogDensity = 0.0009f, SkyReflection = 0.9f, SkyExposure = 1f,
                LampStrength = 0.3f, FloodStrength = 0.3f, WindowGlow = 0.9f, PoolStrength = 0.6f, AuroraStrength = 0f,
                PostExposure = -0.2f, ColorFilter = Color.white
            },
            new Look            // 夕
            {
                Name = "夕", SunAzimuth = 140f, SunElevation = 13f, SunColor = new Color(1f, 0.64f, 0.4f), SunIntensity = 1.7f, ShadowStrength = 0.82f,
                AmbientSky = new Color(0.42f, 0.48f, 0.68f), AmbientEquator = new Color(0.62f, 0.5f, 0.52f), AmbientGround = new Color(0.36f, 0.37f, 0.44f),
                FogColor = new Color(0.6f, 0.56f, 0.66f), FogDensity = 0.0014f, SkyReflection = 0.55f, SkyExposure = 1f,
                LampStrength = 0.85f, FloodStrength = 0.9f, WindowGlow = 1.2f, PoolStrength = 1.3f, AuroraStrength = 0.2f,
                PostExposure = -0.1f, ColorFilter = new Color(1f, 0.97f, 0.95f)
            },
            new Look            // 夜
            {
                Name = "夜", SunAzimuth = 200f, SunElevation = 50f, SunColor = new Color(0.5f, 0.62f, 0.9f), SunIntensity = 0.28f, ShadowStrength = 0.6f,
                AmbientSky = new Color(0.07f, 0.12f, 0.2f), AmbientEquator = new Color(0.08f, 0.1f, 0.17f), AmbientGround = new Color(0.04f, 0.05f, 0.09f),
                FogColor = new Color(0.03f, 0.05f, 0.1f), FogDensity = 0.0016f, SkyReflection = 0.45f, SkyExposure = 1f,
                LampStrength = 1.3f, FloodStrength = 1.3f, WindowGlow = 1.6f, PoolStrength = 2.2f, AuroraStrength = 1f,
                PostExposure = -0.2f, ColorFilter = new Color(0.85f, 0.9f, 1f)
            }
        };
    }

    /// <summary>
    /// Serializable so each entry can be edited in the inspector; the same class also serves as the
    /// reused blend result.
    /// </summary>
    [System.Serializable]
    public class Look
    {
        public string Name = "朝";

        [Header("太陽(向きは、東(+X)から北(+Z)へ回る角度と、地平線からの高さ。度)")]
        public float SunAzimuth = 23f;
        public float SunElevation = 12.4f;
        public Color SunColor = new Color(1f, 0.8f, 0.58f);
        [Min(0f)] public float SunIntensity = 2.1f;
        [Range(0f, 1f)] public float ShadowStrength = 0.86f;

        [Header("まわりの光(上・横・下)・霧・空の映り込みの強さ")]
        public Color AmbientSky = new Color(0.5f, 0.64f, 0.9f);
        public Color AmbientEquator = new Color(0.82f, 0.7f, 0.66f);
        public Color AmbientGround = new Color(0.6f, 0.64f, 0.72f);
        public Color FogColor = new Color(0.74f, 0.8f, 0.9f);
        [Min(0f)] public float FogDensity = 0.0011f;
        [Range(0f, 2f)] public float SkyReflection = 0.85f;

        [Header("空の絵の明るさ")]
        [Range(0f, 4f)] public float SkyExposure = 1f;

        [Header("明かりの強さ(倍率。作業灯と小さな灯り・投光器・窓の光・氷の上の光だまり)")]
        [Min(0f)] public float LampStrength = 0.5f;
        [Min(0f)] public float FloodStrength = 0.5f;
        [Min(0f)] public float WindowGlow = 1f;
        [Min(0f)] public float PoolStrength = 1f;

        [Header("オーロラの強さ(0 = 見えない)")]
        [Range(0f, 3f)] public float AuroraStrength;

        [Header("色味(露出の足し引きと、全体にかける色)")]
        [Range(-3f, 3f)] public float PostExposure;
        public Color ColorFilter = new Color(1f, 0.985f, 0.97f);

        public static void LerpInto(Look result, Look a, Look b, float t)
        {
            result.Name = t < 0.5f ? a.Name : b.Name;
            // LerpAngle takes the shorter way around the circle: 140→200 turns 60°, and 350→10
            // passes through 0 instead of turning 340°.
            result.SunAzimuth = Mathf.LerpAngle(a.SunAzimuth, b.SunAzimuth, t);
            result.SunElevation = Mathf.Lerp(a.SunElevation, b.SunElevation, t);
            result.SunColor = Color.Lerp(a.SunColor, b.SunColor, t);
            result.SunIntensity = Mathf.Lerp(a.SunIntensity, b.SunIntensity, t);
            result.ShadowStrength = Mathf.Lerp(a.ShadowStrength, b.ShadowStrength, t);
            result.AmbientSky = Color.Lerp(a.AmbientSky, b.AmbientSky, t);
            result.AmbientEquator = Color.Lerp(a.AmbientEquator, b.AmbientEquator, t);
            result.AmbientGround = Color.Lerp(a.AmbientGround, b.AmbientGround, t);
            result.FogColor = Color.Lerp(a.FogColor, b.FogColor, t);
            result.FogDensity = Mathf.Lerp(a.FogDensity, b.FogDensity, t);
            result.SkyReflection = Mathf.Lerp(a.SkyReflection, b.SkyReflection, t);
            result.SkyExposure = Mathf.Lerp(a.SkyExposure, b.SkyExposure, t);
            result.LampStrength = Mathf.Lerp(a.LampStrength, b.LampStrength, t);
            result.FloodStrength = Mathf.Lerp(a.FloodStrength, b.FloodStrength, t);
            result.WindowGlow = Mathf.Lerp(a.WindowGlow, b.WindowGlow, t);
            result.PoolStrength = Mathf.Lerp(a.PoolStrength, b.PoolStrength, t);
            result.AuroraStrength = Mathf.Lerp(a.AuroraStrength, b.AuroraStrength, t);
            result.PostExposure = Mathf.Lerp(a.PostExposure, b.PostExposure, t);
            result.ColorFilter = Color.Lerp(a.ColorFilter, b.ColorFilter, t);
        }

        /// 太陽へ向かう向き(並行光はこの逆を向く)。
        public Vector3 ToSun
        {
            get
            {
                // Azimuth turns from +X toward +Z and elevation rises toward +Y. Azimuth 0,
                // elevation 0 gives (1, 0, 0). The night values 200 and 50 give about (−0.60,
                // 0.77, −0.22).
                float azimuth = SunAzimuth * Mathf.Deg2Rad;
                float elevation = SunElevation * Mathf.Deg2Rad;
                return new Vector3(Mathf.Cos(elevation) * Mathf.Cos(azimuth),
                    Mathf.Sin(elevation),
                    Mathf.Cos(elevation) * Mathf.Sin(azimuth)).normalized;
            }
        }
    }
}
