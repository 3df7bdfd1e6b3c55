/*
 * Writes a single debug log entry describing the lighting that affects a model seen through a
 * camera. Each Append method adds its own section to one StringBuilder, in a fixed order: camera,
 * quality and URP asset, ambient light, nearby lights, post-processing, then the model's
 * materials. It only reads scene and render state. Nothing is logged when the model is null or the
 * watch setting is off.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// 染めた施設の色が実機と editor でちがう原因を調べるためのスナップショット(仮置き)。
///
/// 監視が有効な時だけログに出す。情報の目安で動作は変えない。
///
/// 取れるもの:
///   ・カメラとURP(有効かどうか・影・ポストプロセスの有無・どの層を映すか)
///   ・描画の品質設定と URP アセット(影の距離・追加ライトの数)
///   ・環境光(色・反射)と、太陽
///   ・施設の近いライト(色・明るさ・範囲・影)
///   ・ブルームと色の調整の現在値
///   ・施設の材質(シェーダ名・色の値・個別にもらった値)
/// </summary>
public static class LightingSnapshot
{
    private const string LogPrefix = "[光の記録]";
    private const int MaxMaterials = 6;
    /// <summary>
    /// Extra distance in metres beyond a light's range within which non-directional lights are
    /// still listed.
    /// </summary>
    private const float LightMargin = 2f;

    /// <summary>
    /// These IDs are resolved once. A property a material's shader lacks is simply skipped in the
    /// output.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int ShadeColorId = Shader.PropertyToID("_ShadeColor");
    private static readonly int ShadingShiftId = Shader.PropertyToID("_ShadingShiftFactor");
    private static readonly int ShadingToonyId = Shader.PropertyToID("_ShadingToonyFactor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int RimColorId = Shader.PropertyToID("_RimColor");
    private static readonly int RimLightingMixId = Shader.PropertyToID("_RimLightingMix");
    private static readonly int GiEqualizationId = Shader.PropertyToID("_GiEqualization");

    public static void Log(string label, GameObject model, Camera camera)
    {
        if (model == null || !ModelSafetySettings.Get().WatchEnabled) { return; }

        StringBuilder text = new();
        text.Append(LogPrefix).Append(' ').Append(label).Append('\n');

        AppendCamera(text, camera);
        AppendQuality(text);
        AppendAmbient(text);
        AppendLights(text, model.transform.position);
        AppendPost(text, camera);
        AppendMaterials(text, model);

        // A single Debug.Log keeps the whole snapshot together in one console entry.
        Debug.Log(text.ToString());
    }

    private static void AppendCamera(StringBuilder text, Camera camera)
    {
        if (camera == null)
        {
            text.Append("カメラ:無し\n");
            return;
        }

        // The camera may have no URP data. In that case only the basic camera fields are written.
        UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
        text.Append($"カメラ:{camera.name} 有効 {camera.enabled} " +
            $"映す層 {camera.cullingMask} HDR {camera.allowHDR} 背景 {camera.clearFlags}");
        if (data != null)
        {
            text.Append($" 影 {data.renderShadows} ポストプロセス {data.renderPostProcessing} " +
                $"Volumeの層 {data.volumeLayerMask.value}");
        }
        text.Append('\n');
    }

    private static void AppendQuality(StringBuilder text)
    {
        int level = QualitySettings.GetQualityLevel();
        // Guards against a quality index past the names array by printing the number instead.
        string name = level < QualitySettings.names.Length ? QualitySettings.names[level] : level.ToString();
        text.Append("画質:" + name);

        // When the active pipeline is not a URP asset the cast yields null, and the URP details
        // are left out.
        UniversalRenderPipelineAsset urp = GraphicsSettings.currentRenderPipeline
            as UniversalRenderPipelineAsset;
        if (urp != null)
        {
            text.Append($" URP {urp.name} 影の距離 {urp.shadowDistance:0.#} " +
                $"追加ライトの上限 {urp.maxAdditionalLightsCount}");
        }
        text.Append('\n');
    }

    private static void AppendAmbient(StringBuilder text)
    {
        SphericalHarmonicsL2 probe = RenderSettings.ambientProbe;
        text.Append($"環境光:{RenderSettings.ambientMode} " +
            $"平均の色 ({probe[0, 0]:0.###}, {probe[1, 0]:0.###}, {probe[2, 0]:0.###})");
        text.Append($" 反射 {RenderSettings.reflectionIntensity:0.##} 太陽 {(RenderSettings.sun != null ? RenderSettings.sun.name : "なし")}\n");
    }

    private static void AppendLights(StringBuilder text, Vector3 position)
    {
        text.Append("ライト:\n");
        // The search is unsorted and includes only active objects. isActiveAndEnabled below also
        // drops disabled Light components.
        foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (!light.isActiveAndEnabled) { continue; }
            float distance = Vector3.Distance(light.transform.position, position);
            // Directional lights are always listed. Other lights are listed when within range plus
            // margin. Example: with range 5, a light 6.5 m away is kept (6.5 ≤ 7), and one 7.5 m
            // away is skipped.
            if (light.type != LightType.Directional && distance > light.range + LightMargin)
            {
                continue;
            }

            Color c = light.color;
            text.Append($"  {PathOf(light.transform)}({light.type}) " +
                $"色 ({c.r:0.##}, {c.g:0.##}, {c.b:0.##}) 明るさ {light.intensity:0.##}");
            text.Append($" 範囲 {light.range:0.#} 距離 {distance:0.#} 影 {light.shadows}\n");
        }
    }

    private static void AppendPost(StringBuilder text, Camera camera)
    {
        if (camera == null) { return; }

        UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
        // Without camera data, every layer is used, so all volumes in the scene are considered.
        LayerMask mask = data != null ? data.volumeLayerMask : (LayerMask)(~0);

        // A throwaway stack is evaluated at the camera's position, giving the blended Bloom and
        // Color Adjustments values at that spot.
        VolumeStack stack = VolumeManager.instance.CreateStack();
        try
        {
            VolumeManager.instance.Update(stack, camera.transform, mask);

            Bloom bloom = stack.GetComponent<Bloom>();
            if (bloom != null)
            {
                Color tint = bloom.tint.value;
                text.Append($"ブルーム:強さ {bloom.intensity.value:0.##} " +
                    $"しきい値 {bloom.threshold.value:0.##} " +
                    $"色 ({tint.r:0.##}, {tint.g:0.##}, {tint.b:0.##})\n");
            }

            ColorAdjustments adjust = stack.GetComponent<ColorAdjustments>();
            if (adjust != null)
            {
                Color filter = adjust.colorFilter.value;
                text.Append($"色の調整:露出 {adjust.postExposure.value:0.##} " +
                    $"色フィルター ({filter.r:0.##}, {filter.g:0.##}, {filter.b:0.##})");
                text.Append($" 色相 {adjust.hueShift.value:0.#} 彩度 {adjust.saturation.value:0.#}\n");
            }
        }
        finally
        {
            // The stack is destroyed in finally, so it is released even if reading a component
            // throws.
            VolumeManager.instance.DestroyStack(stack);
        }
    }

    private static void AppendMaterials(StringBuilder text, GameObject model)
    {
        text.Append("材質:\n");
        HashSet<Material> seen = new();
        // Inactive children are included so that hidden parts still show their materials. Particle
        // renderers are skipped below.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer is ParticleSystemRenderer) { continue; }

            foreach (Material material in renderer.sharedMaterials)
            {
                // Materials shared by several renderers are listed once, under the first renderer
                // that uses them.
                if (material == null || !seen.Add(material)) { continue; }

                text.Append($"  {renderer.name}/{material.name}({material.shader.name}) 層 {renderer.gameObject.layer}");
                // If this is true, a property block overrides some values on this renderer, and
                // the material values below may not be what is drawn.
                text.Append($" 個別の値 {renderer.HasPropertyBlock()}");
                AppendColor(text, material, ColorId, "色");
                AppendColor(text, material, ShadeColorId, "影の色");
                AppendFloat(text, material, ShadingShiftId, "影のずらし");
                AppendFloat(text, material, ShadingToonyId, "影のくっきり");
                AppendColor(text, material, EmissionColorId, "光る色");
                AppendColor(text, material, RimColorId, "縁の色");
                AppendFloat(text, material, RimLightingMixId, "縁の光の混ぜ方");
                AppendFloat(text, material, GiEqualizationId, "環境光のならし");
                text.Append('\n');

                // Listing stops after six distinct materials, even in the middle of a renderer's
                // material list.
                if (seen.Count >= MaxMaterials) { return; }
            }
        }
    }

    private static void AppendColor(StringBuilder text, Material material, int id, string name)
    {
        if (!material.HasProperty(id)) { return; }
        Color c = material.GetColor(id);
        text.Append($" {name} ({c.r:0.##}, {c.g:0.##}, {c.b:0.##})");
    }

    private static void AppendFloat(StringBuilder text, Material material, int id, string name)
    {
        if (!material.HasProperty(id)) { return; }
        text.Append($" {name} {material.GetFloat(id):0.##}");
    }

    private static string PathOf(Transform target)
    {
        // Builds the path from the object up to the root, for example "Lab/Room/Lamp".
        string path = target.name;
        for (Transform current = target.parent; current != null; current = current.parent)
        {
            path = current.name + "/" + path;
        }
        return path;
    }
}
