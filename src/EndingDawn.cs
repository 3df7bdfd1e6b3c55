/*
 * Lays a sunrise over the scene's existing lighting, driven by one progress value from 0 to 1. The
 * first call with progress above zero snapshots RenderSettings (ambient, fog, skybox, sun), swaps
 * in a copy of the skybox material, and records the intensities of other enabled directional
 * lights and of lights under named night-light objects. Each later call blends from those saved
 * values toward the morning values. Progress at or near zero, or disabling the component, puts the
 * saved state back and hides the sun light and disc. Capture and Restore share the captured flag,
 * so the snapshot is taken once per dawn and undone once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// 結末の夜明けの景の、光と空気を担う。景色の上に朝日を重ねる。
///
/// ▸ 進み具合 <see cref="SetProgress"/> (0〜1)。EndingDawnTrack から渡す。
/// ▸ 0 の間は朝日を消し、景色の光には触らない。
/// ▸ 0 より大きくなったら、別の「朝日の Light」を点け、RenderSettings.sun に登録する。
///    スカイボックスと霧が向きを朝日に合わせる。
///
/// ▸ 変えるのは、朝日と太陽の丸、朝の環境光・霧・スカイボックスの色と明るさ、
///    景色の平行な光(月の光)と夜の灯りの明るさ、色の調整の重み。
/// </summary>
[ExecuteAlways]
public class EndingDawn : MonoBehaviour
{
    [Header("朝日")]
    [Tooltip("朝日の平行な光(ふだんは消しておき、進み具合が 0 より大きい間だけ点ける)")]
    [SerializeField] private Light sun;
    [Tooltip("太陽の丸(遠くの光る球)。朝日の向きに合わせて動かす")]
    [SerializeField] private Transform sunDisk;
    [Tooltip("太陽の丸を置く距離(m)。夜の霧で消えない近さにする。仮置き")]
    [SerializeField, Min(10f)] private float sunDiskDistance = 220f;

    /// <summary>
    /// Elevation is lerped with raw progress, not the eased value, so with the defaults the sun
    /// crosses the horizon at progress 1/3 (−4 + 12 × 1/3 = 0).
    /// </summary>
    [Tooltip("進み具合 0 の時の、朝日の高さ(度。マイナスは水平線の下)。仮置き")]
    [SerializeField] private float startElevation = -4f;
    [Tooltip("進み具合 1 の時の、朝日の高さ(度)。仮置き")]
    [SerializeField] private float endElevation = 8f;
    [Tooltip("昇り始めの朝日の色(赤い橙)。仮置き")]
    [SerializeField] private Color startSunColor = new Color(1f, 0.42f, 0.20f, 1f);
    [Tooltip("昇り切った朝日の色(金色)。仮置き")]
    [SerializeField] private Color endSunColor = new Color(1f, 0.78f, 0.55f, 1f);
    [Tooltip("昇り切った朝日の明るさ。仮置き")]
    [SerializeField, Min(0f)] private float sunIntensity = 1.6f;

    [Header("空気")]
    [Tooltip("朝の環境光(上から当たる、空の色)。仮置き")]
    [SerializeField] private Color skyColor = new Color(0.55f, 0.52f, 0.62f, 1f);
    [Tooltip("朝の環境光(横から当たる、朝焼けの照り返し)。仮置き")]
    [SerializeField] private Color equatorColor = new Color(0.72f, 0.50f, 0.40f, 1f);
    [Tooltip("朝の環境光(下から当たる、海の照り返し)。仮置き")]
    [SerializeField] private Color groundColor = new Color(0.20f, 0.17f, 0.17f, 1f);

    [Tooltip("朝の霧の色(朝焼けにかすむ色)。仮置き")]
    [SerializeField] private Color fogColor = new Color(0.80f, 0.62f, 0.55f, 1f);
    [Tooltip("朝の霧の濃さ(夜より薄くして、遠くまで見えるようにする)。仮置き")]
    [SerializeField, Min(0f)] private float fogDensity = 0.0016f;

    [Tooltip("朝の空の絵に掛ける色(嵐の雲を、朝焼けの色に照らす)。仮置き")]
    [SerializeField] private Color skyboxTint = new Color(1f, 0.80f, 0.68f, 1f);
    [Tooltip("朝の空の絵の明るさ(嵐の雲の絵は暗いので、高めにする。写真 te1_132.1 で、赤黒い空になったため)。仮置き")]
    [SerializeField, Min(0f)] private float skyboxExposure = 2.1f;

    [Header("夜の光")]
    [Tooltip("夜の灯りが入っている、景色のシーンの物の名前(この下の Light を弱くする)")]
    [SerializeField] private string[] nightLightRoots = { "NightLights" };

    [Tooltip("進み具合 1 の時の、夜の灯りの明るさの割合。仮置き")]
    [SerializeField, Range(0f, 1f)] private float nightLightScale = 0.25f;
    [Tooltip("進み具合 1 の時の、月の光(景色の平行な光)の明るさの割合。仮置き")]
    [SerializeField, Range(0f, 1f)] private float moonScale = 0.1f;

    [Header("色の調整")]
    [Tooltip("朝の色の調整(重みを、進み具合と同じにする)")]
    [SerializeField] private Volume grade;

    /// <summary>
    /// True between Capture and Restore. It stops a second snapshot of the already changed
    /// RenderSettings, which would leave Restore returning to the dawn look.
    /// </summary>
    private bool captured;
    private AmbientMode savedMode;
    private Color savedSky, savedEquator, savedGround;
    private bool savedFog;
    private Color savedFogColor;
    private float savedFogDensity;
    private Material savedSkybox;
    private Light savedSun;
    private readonly List<SavedLight> moons = new List<SavedLight>();
    private readonly List<SavedLight> nightLights = new List<SavedLight>();
    /// <summary>
    /// Read only when the skybox copy has the matching property, and in that case Capture
    /// overwrites it first.
    /// </summary>
    private Color savedTint = new Color(0.5f, 0.5f, 0.5f, 1f);
    private float savedExposure = 1f;
    private Material skyboxCopy;
    private Renderer diskRenderer;
    private MaterialPropertyBlock block;
    /// <summary>
    /// Starts at −1 so the first SetProgress, even with 0, is not skipped by the equality check.
    /// </summary>
    private float lastProgress = -1f;
    /// <summary>
    /// Disc colour read from the shared material in Capture; Apply multiplies this value rather
    /// than the current block colour, so the tint does not build up frame after frame.
    /// </summary>
    private Color diskColor = Color.white;

    private static readonly int TintId = Shader.PropertyToID("_Tint");
    private static readonly int ExposureId = Shader.PropertyToID("_Exposure");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// Pairs a light with its intensity at capture, the base that Apply scales and Restore writes
    /// back.
    /// </summary>
    private class SavedLight
    {
        public Light Light;
        public float Intensity;
    }

    /// <summary>置き場の Builder から組んで渡す(コードで物を見つけない)。</summary>
    public void Setup(Light newSun, Transform newSunDisk, Volume newGrade)
    {
        sun = newSun;
        sunDisk = newSunDisk;
        grade = newGrade;
    }

    /// <summary>進み具合 0(朝日なし)〜 1(朝日の高さまで昇り切る)。</summary>
    public void SetProgress(float progress)
    {
        // Out-of-range input maps to the ends, so 1.3 behaves as 1 and −0.2 as 0.
        progress = Mathf.Clamp01(progress);
        // An unchanged timeline frame re-runs neither Apply nor Restore.
        if (Mathf.Approximately(progress, lastProgress)) return;
        lastProgress = progress;

        // Anything at or below 0.0001 counts as no sun. Restore still hides the sun, disc and
        // grade even when nothing was captured.
        if (progress <= 0.0001f)
        {
            Restore();
            return;
        }

        // Capture does nothing after its first call, so every blend starts from the pre-dawn
        // values.
        Capture();
        Apply(progress);
    }

    /// <summary>
    /// Runs in edit mode too, because the class is ExecuteAlways, so toggling the component in the
    /// editor hands the scene back.
    /// </summary>
    private void OnDisable() => Restore();

    // ---- 前の状態を残す ----------------------------------------------

    private void Capture()
    {
        if (captured) return;
        captured = true;

        savedMode = RenderSettings.ambientMode;
        savedSky = RenderSettings.ambientSkyColor;
        savedEquator = RenderSettings.ambientEquatorColor;
        savedGround = RenderSettings.ambientGroundColor;
        savedFog = RenderSettings.fog;
        savedFogColor = RenderSettings.fogColor;
        savedFogDensity = RenderSettings.fogDensity;
        savedSkybox = RenderSettings.skybox;
        savedSun = RenderSettings.sun;

        // スカイボックスの絵は書き換えず、複製した材質に色を掛ける
        if (savedSkybox != null)
        {
            // DontSave keeps the copy out of the saved scene; Restore destroys it after putting
            // the original skybox back.
            skyboxCopy = new Material(savedSkybox)
            {
                name = savedSkybox.name + " (夜明け)",
                hideFlags = HideFlags.DontSave
            };
            // The original tint and exposure become the start of the blend; values from the
            // previous capture stay when the shader lacks them.
            savedTint = skyboxCopy.HasProperty(TintId) ? skyboxCopy.GetColor(TintId) : savedTint;
            savedExposure = skyboxCopy.HasProperty(ExposureId) ? skyboxCopy.GetFloat(ExposureId) : savedExposure;
            RenderSettings.skybox = skyboxCopy;
        }

        // The disc renderer is looked up once per capture; without one the disc is still moved and
        // shown, just not tinted.
        diskRenderer = sunDisk != null ? sunDisk.GetComponent<Renderer>() : null;
        if (diskRenderer != null && diskRenderer.sharedMaterial != null
            && diskRenderer.sharedMaterial.HasProperty(BaseColorId))
        {
            diskColor = diskRenderer.sharedMaterial.GetColor(BaseColorId);
        }

        // 月の光(朝日 Light 以外の、点いている平行な光)を残しておき、Apply で弱くする
        moons.Clear();
        // Every enabled directional light other than the sun counts as moonlight, and this search
        // is not limited to this object's scene.
        foreach (Light l in FindObjectsByType<Light>())
        {
            if (l == sun) continue;
            if (l.type != LightType.Directional) continue;
            if (!l.enabled) continue;
            moons.Add(new SavedLight { Light = l, Intensity = l.intensity });
        }

        nightLights.Clear();
        // Night lights, by contrast, are looked up only in this object's scene.
        Scene scene = gameObject.scene;
        if (scene.IsValid())
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // A light under two nested matches is listed twice, which does no harm because
                // both entries hold the same saved intensity.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (Array.IndexOf(nightLightRoots, t.name) < 0) continue;
                    foreach (Light l in t.GetComponentsInChildren<Light>(true))
                    {
                        if (l.GetComponent<FireFlicker>() != null) continue; // かがり火は別の呼吸
                        if (l.type == LightType.Directional) continue;       // 月の光は上で扱う
                        nightLights.Add(new SavedLight { Light = l, Intensity = l.intensity });
                    }
                }
            }
        }
    }

    // ---- 塗る --------------------------------------------------------

    private void Apply(float progress)
    {
        // 昇りは、はじめと終わりをゆっくりにする
        float burst = progress * progress * (3f - 2f * progress);

        // 進み具合 0 → 水平線の下、1 → 朝日の高さ
        float elevation = Mathf.Lerp(startElevation, endElevation, progress);
        // With the defaults, progress 0.5 gives an elevation of 2°.
        float rad = elevation * Mathf.Deg2Rad;
        // Tilts this object's forward axis toward world up, so the sun rises in the direction this
        // object faces; the angle equals the elevation only when forward is horizontal.
        Vector3 toSun = (transform.forward * Mathf.Cos(rad) + Vector3.up * Mathf.Sin(rad)).normalized;

        if (sun != null)
        {
            sun.enabled = true;
            // The light's forward must point from the sun toward the scene, hence the negated
            // direction.
            sun.transform.rotation = Quaternion.LookRotation(-toSun, Vector3.up);
            sun.color = Color.Lerp(startSunColor, endSunColor, progress);
            // Brightness follows the eased value: at progress 0.5, burst = 0.25 × 2 = 0.5, so the
            // default 1.6 gives 0.8.
            sun.intensity = sunIntensity * burst;
            // Registering the sun lets the skybox and fog take their direction from it.
            RenderSettings.sun = sun;
        }

        if (sunDisk != null)
        {
            sunDisk.gameObject.SetActive(true);
            // The disc sits on the same ray the light comes along.
            sunDisk.position = transform.position + toSun * sunDiskDistance;
            if (diskRenderer != null)
            {
                if (block == null) block = new MaterialPropertyBlock();
                // Reading the current block first keeps any other per-renderer values already set
                // on it.
                diskRenderer.GetPropertyBlock(block);
                // 昇り始めは赤い橙を残し、昇り切ったら白に戻す(朝の空の金色は、スカイボックスと霧で出す)
                Color hot = Color.Lerp(new Color(1f, 0.35f, 0.15f, 1f), Color.white, progress);
                // At progress 0.5, hot is (1, 0.675, 0.575) and the brightness factor is
                // lerp(0.15, 1, 0.5) = 0.575, so the disc starts dim and orange and ends at its
                // own colour.
                block.SetColor(BaseColorId,
                    new Color(diskColor.r * hot.r, diskColor.g * hot.g, diskColor.b * hot.b, 1f) * Mathf.Lerp(0.15f, 1f, burst));
                diskRenderer.SetPropertyBlock(block);
            }
        }

        // Trilight is forced so the three colours below take effect whatever mode the scene used;
        // Restore puts the saved mode back.
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = Color.Lerp(savedSky, skyColor, burst);
        RenderSettings.ambientEquatorColor = Color.Lerp(savedEquator, equatorColor, burst);
        RenderSettings.ambientGroundColor = Color.Lerp(savedGround, groundColor, burst);

        RenderSettings.fogColor = Color.Lerp(savedFogColor, fogColor, burst);
        // Density follows raw progress, so the fog thins linearly while the colours ease.
        RenderSettings.fogDensity = Mathf.Lerp(savedFogDensity, fogDensity, progress);

        if (skyboxCopy != null)
        {
            // Only the copy is written, so the original skybox material keeps its values.
            if (skyboxCopy.HasProperty(TintId)) skyboxCopy.SetColor(TintId, Color.Lerp(savedTint, skyboxTint, burst));
            if (skyboxCopy.HasProperty(ExposureId)) skyboxCopy.SetFloat(ExposureId, Mathf.Lerp(savedExposure, skyboxExposure, burst));
        }

        foreach (SavedLight m in moons)
            if (m.Light != null) m.Light.intensity = m.Intensity * Mathf.Lerp(1f, moonScale, burst);
        foreach (SavedLight n in nightLights)
            if (n.Light != null) n.Light.intensity = n.Intensity * Mathf.Lerp(1f, nightLightScale, burst);

        // The grade's weight tracks the eased value, reaching 1 only at progress 1.
        if (grade != null) grade.weight = burst;
    }

    // ---- 元に戻す ----------------------------------------------------

    private void Restore()
    {
        // Set to 0 so a further SetProgress(0) is skipped, while any positive value applies again.
        lastProgress = 0f;

        // These four steps run even without a capture, so the sun and disc start hidden when the
        // first progress is 0.
        if (sun != null) sun.enabled = false;
        if (sunDisk != null) sunDisk.gameObject.SetActive(false);
        // Clearing the block returns the disc to its shared material colour.
        if (diskRenderer != null) diskRenderer.SetPropertyBlock(null);
        if (grade != null) grade.weight = 0f;

        // The saved fields are only meaningful after Capture.
        if (!captured) return;
        captured = false;

        RenderSettings.ambientMode = savedMode;
        RenderSettings.ambientSkyColor = savedSky;
        RenderSettings.ambientEquatorColor = savedEquator;
        RenderSettings.ambientGroundColor = savedGround;
        RenderSettings.fog = savedFog;
        RenderSettings.fogColor = savedFogColor;
        RenderSettings.fogDensity = savedFogDensity;
        RenderSettings.skybox = savedSkybox;
        RenderSettings.sun = savedSun;

        foreach (SavedLight m in moons)
            if (m.Light != null) m.Light.intensity = m.Intensity;
        foreach (SavedLight n in nightLights)
            if (n.Light != null) n.Light.intensity = n.Intensity;

        // Emptying the lists makes the next Capture record fresh intensities.
        moons.Clear();
        nightLights.Clear();

        if (skyboxCopy != null)
        {
            // Destroy is only allowed in play mode, so edit mode uses DestroyImmediate; the copy
            // is no longer the active skybox by this point.
            if (Application.isPlaying) Destroy(skyboxCopy);
            else DestroyImmediate(skyboxCopy);
            skyboxCopy = null;
        }
    }
}
