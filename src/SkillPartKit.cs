/*
 * Helps assemble summons from primitives. CreatePart builds a primitive without a collider or
 * shadow under a parent, with a given local transform and optional shared material. Tint and
 * TintBase then set its colors through a MaterialPropertyBlock.
 */
using UnityEngine;

/// <summary>
/// 召喚物をプリミティブの部品から組み立てるときの小道具。
/// 当たり判定と影を外した部品を作り、色と光りを PropertyBlock で付ける。
/// </summary>
public static class SkillPartKit
{
    /// <summary>
    /// Property ids are looked up once; the colors only show on shaders that have these properties.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    public static Renderer CreatePart(Transform parent, PrimitiveType type, Vector3 localPosition, Vector3 localScale, Quaternion localRotation, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        part.name = type.ToString();
        Collider c = part.GetComponent<Collider>();
        // Object.Destroy is deferred to the end of the frame, so the collider still exists briefly
        // after this returns.
        if (c != null) { Object.Destroy(c); }
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        part.transform.localRotation = localRotation;
        Renderer renderer = part.GetComponent<Renderer>();
        // 小物の部品は影を落とさない。
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // A null material keeps the primitive's default one.
        if (material != null) { renderer.sharedMaterial = material; }
        return renderer;
    }

    /// <summary>色(base) と 光り(emission) を PropertyBlock に入れる。共有マテリアルは書き換えない。</summary>
    public static void Tint(Renderer renderer, MaterialPropertyBlock block, Color baseColor, Color emission)
    {
        if (renderer == null || block == null) { return; }
        block.SetColor(BaseColorId, baseColor);
        block.SetColor(EmissionColorId, emission);
        renderer.SetPropertyBlock(block);
    }

    public static void TintBase(Renderer renderer, MaterialPropertyBlock block, Color color)
    {
        if (renderer == null || block == null) { return; }
        // Only the base color is written, so a block tinted earlier keeps its emission.
        block.SetColor(BaseColorId, color);
        renderer.SetPropertyBlock(block);
    }
}
