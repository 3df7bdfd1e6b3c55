/*
 * Scrolls two texture layers on one renderer every frame. It writes tiling-and-offset vectors for
 * the base and detail maps into a MaterialPropertyBlock. Awake reads the tiling once from the
 * shared material. Update keeps that tiling and replaces only the offsets with speed × elapsed
 * time, wrapped into 0..1. Because it uses a property block, the shared material asset itself is
 * never modified.
 */
using UnityEngine;

/// <summary>
/// 足場「水面」の上で、波の模様がながれるのを動かす。
/// 大きい波と小さい波の2つの模様を、それぞれちがう速さ・ちがう向きでずらしながら重ねる。
///
/// 模様の見える大きさ（_BaseMap_ST ／ _DetailAlbedoMap_ST のタイリング）はマテリアルそのものの
/// 値から取るので、マテリアル側で大きさを変えると、この部品が読む値もいっしょに変わる。
/// </summary>
[RequireComponent(typeof(Renderer))]
public class WaterSurface : MonoBehaviour
{
    private static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
    private static readonly int DetailMapStId = Shader.PropertyToID("_DetailAlbedoMap_ST");

    [Tooltip("大きな波の模様が流れる速さ(模様1枚ぶん/秒)。X と Y で向きを決める(仮置き)")]
    [SerializeField] private Vector2 largeWaveSpeed = new Vector2(0.012f, 0.006f);

    [Tooltip("小さな波の模様が流れる速さ(模様1枚ぶん/秒)。大きな波と違う向きにすると、波が重なって見える(仮置き)")]
    [SerializeField] private Vector2 smallWaveSpeed = new Vector2(-0.020f, 0.015f);

    private Renderer surfaceRenderer;
    private MaterialPropertyBlock block;
    /// <summary>
    /// Stays (1,1) when the renderer has no material or the material lacks the property.
    /// </summary>
    private Vector2 largeTiling = Vector2.one;
    private Vector2 smallTiling = Vector2.one;

    private void Awake()
    {
        surfaceRenderer = GetComponent<Renderer>();
        block = new MaterialPropertyBlock();

        // 模様の見える大きさは、マテリアルに保存されている値から取る。
        Material material = surfaceRenderer.sharedMaterial;
        // Tiling is read here only once, so tiling changed on the material during play is not
        // picked up.
        if (material != null)
        {
            if (material.HasProperty(BaseMapStId))
            {
                Vector4 st = material.GetVector(BaseMapStId);
                largeTiling = new Vector2(st.x, st.y);
            }

            if (material.HasProperty(DetailMapStId))
            {
                Vector4 st = material.GetVector(DetailMapStId);
                smallTiling = new Vector2(st.x, st.y);
            }
        }
    }

    private void Update()
    {
        // Offsets are computed from absolute time rather than summed per frame, so frame-rate
        // changes cause no drift. For example, speed (0.012, 0.006) at 100 s gives (1.2, 0.6),
        // which wraps to (0.2, 0.6).
        float time = Time.time;
        Vector2 largeOffset = Repeat(largeWaveSpeed * time);
        Vector2 smallOffset = Repeat(smallWaveSpeed * time);

        // The existing block is read first so that other properties already set on this renderer
        // stay in place.
        surfaceRenderer.GetPropertyBlock(block);
        block.SetVector(BaseMapStId,
            new Vector4(largeTiling.x, largeTiling.y, largeOffset.x, largeOffset.y));
        block.SetVector(DetailMapStId,
            new Vector4(smallTiling.x, smallTiling.y, smallOffset.x, smallOffset.y));
        surfaceRenderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// ずれる量を 0〜1 に戻す。値を大きくためないのは、長く動かしても細かさを保つため。
    /// </summary>
    private static Vector2 Repeat(Vector2 value)
    {
        // Mathf.Repeat also wraps negatives into 0..1, so the small wave's negative X works. For
        // example, -0.06 becomes 0.94.
        return new Vector2(Mathf.Repeat(value.x, 1f), Mathf.Repeat(value.y, 1f));
    }
}
