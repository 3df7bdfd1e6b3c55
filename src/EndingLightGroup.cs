/*
 * Gathers every Light and Renderer under scene objects whose names are in sourceNames, ranks them
 * by flat distance from origin, and recolors them toward eveColor as a 0–1 progress value rises,
 * nearest first. Collect must run before SetProgress: it fills the two lamp lists, turns the
 * distances into ranks from 0 to 1, and applies progress 0. SetProgress writes Light.color
 * directly but sends material colors through one shared MaterialPropertyBlock, so the shared
 * materials themselves stay unchanged. Restore puts both back from the saved originals.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// 色を変える灯りを一箇所にまとめて見張る窓口。
/// シーンの「灯り」(Light と Renderer)を集め、進み具合に合わせて近い灯りから順に EVE の色へ変える。
/// </summary>
public class EndingLightGroup : MonoBehaviour
{
    [Tooltip("色を変える灯りが入っている、景色のシーンの物の名前(この下の Light と Renderer を全部使う)")]
    [SerializeField] string[] sourceNames = { "NightLights" };
    [Tooltip("EVE の色(赤い一つ目の核の色)。仮置き")]
    [SerializeField] Color eveColor = new Color(1f, 0.08f, 0.12f, 1f);
    [Tooltip("灯の形の光り方の強さ(EVE の色に掛ける)。仮置き")]
    [SerializeField, Min(0f)] float emissionIntensity = 3f;
    [Tooltip("ここから近い灯りから順に色を変える")]
    [SerializeField] Transform origin;
    [Tooltip("1つの灯りが変わり切るまでの幅(進み具合の割合)。小さいほど、パッと切り替わる。仮置き")]
    [SerializeField, Range(0.01f, 1f)] float blendWidth = 0.12f;

    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    class LampLight
    {
        public Light Light;
        public Color Original;
        /// <summary>
        /// Holds the flat distance from the center at Collect. NormalizeOrder then replaces it with
        /// a rank from 0 (nearest) to 1 (farthest).
        /// </summary>
        public float Order;
    }

    class LampRenderer
    {
        public Renderer Renderer;
        public bool HasBase;
        public bool HasEmission;
        public Color OriginalBase;
        public Color OriginalEmission;
        public float Order;
    }

    readonly List<LampLight> lights = new List<LampLight>();
    readonly List<LampRenderer> renderers = new List<LampRenderer>();
    MaterialPropertyBlock block;
    /// <summary>
    /// The value -1 lies outside the clamped 0–1 range, so the next SetProgress always repaints
    /// after Collect or Restore.
    /// </summary>
    float lastProgress = -1f;

    public int Count => lights.Count + renderers.Count;

    /// <summary>シーンの灯りを集める(origin からの近い順)。もう一度呼ぶとやり直し</summary>
    public void Collect(Scene scene)
    {
        lights.Clear();
        renderers.Clear();
        if (block == null) block = new MaterialPropertyBlock();
        if (!scene.IsValid()) return;

        var roots = new List<Transform>();
        foreach (var root in scene.GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (System.Array.IndexOf(sourceNames, t.name) >= 0) roots.Add(t);

        var center = origin != null ? origin.position : transform.position;
        foreach (var root in roots)
        {
            foreach (var l in root.GetComponentsInChildren<Light>(true))
                lights.Add(new LampLight { Light = l, Original = l.color, Order = Distance(center, l.transform.position) });

            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mat = r.sharedMaterial;
                // Renderers without a material are left out, and so are particle renderers.
                if (mat == null || r is ParticleSystemRenderer) continue;
                renderers.Add(new LampRenderer
                {
                    Renderer = r,
                    HasBase = mat.HasProperty(BaseColorId),
                    HasEmission = mat.HasProperty(EmissionColorId),
                    OriginalBase = mat.HasProperty(BaseColorId) ? mat.GetColor(BaseColorId) : Color.white,
                    OriginalEmission = mat.HasProperty(EmissionColorId) ? mat.GetColor(EmissionColorId) : Color.black,
                    Order = Distance(center, r.bounds.center),
                });
            }
        }

        NormalizeOrder();
        lastProgress = -1f;
        // At progress 0 every lamp's amount is 0, so this call writes the original colors into
        // each renderer's property block.
        SetProgress(0f);
    }

    public void SetProgress(float progress)
    {
        progress = Mathf.Clamp01(progress);
        if (Mathf.Approximately(progress, lastProgress)) return;
        lastProgress = progress;

        foreach (var l in lights)
        {
            if (l.Light != null) l.Light.color = Color.Lerp(l.Original, eveColor, Amount(progress, l.Order));
        }

        var emission = eveColor * emissionIntensity;
        foreach (var r in renderers)
        {
            if (r.Renderer == null) continue;
            float a = Amount(progress, r.Order);
            // Reading the current block first keeps any other overrides already on the renderer.
            r.Renderer.GetPropertyBlock(block);
            if (r.HasBase) block.SetColor(BaseColorId, Color.Lerp(r.OriginalBase, eveColor, a));
            if (r.HasEmission) block.SetColor(EmissionColorId, Color.Lerp(r.OriginalEmission, emission, a));
            r.Renderer.SetPropertyBlock(block);
        }
    }

    /// <summary>プレビューを止めても色が残らないように、触った物を戻す</summary>
    public void Restore()
    {
        foreach (var l in lights)
            if (l.Light != null) l.Light.color = l.Original;

        foreach (var r in renderers)
            if (r.Renderer != null) r.Renderer.SetPropertyBlock(null);

        lastProgress = -1f;
    }

    float Amount(float progress, float order)
    {
        // With blendWidth 0.12, a lamp ranked 0.5 starts at 0.44 and is fully EVE-colored at 0.56.
        // A lamp ranked 0 finishes at 0.12, and one ranked 1 finishes at exactly 1.
        float start = order * (1f - blendWidth);
        return Mathf.Clamp01((progress - start) / blendWidth);
    }

    static float Distance(Vector3 from, Vector3 to)
    {
        // Height is ignored: from (0,5,0) to (3,0,4) the distance is 5.
        to.y = from.y;
        return Vector3.Distance(from, to);
    }

    /// <summary>近い灯りから 0→1 に並び替える</summary>
    void NormalizeOrder()
    {
        var all = new List<float>(lights.Count + renderers.Count);
        foreach (var l in lights) all.Add(l.Order);
        foreach (var r in renderers) all.Add(r.Order);
        all.Sort();
        // Ranks are index divided by (count − 1). With a single lamp the divisor stays 1, so that
        // lamp's rank is 0.
        float max = Mathf.Max(1, all.Count - 1);
        // IndexOf returns the first match, so lamps at equal distance share the lowest rank.
        foreach (var l in lights) l.Order = all.IndexOf(l.Order) / max;
        foreach (var r in renderers) r.Order = all.IndexOf(r.Order) / max;
    }
}
