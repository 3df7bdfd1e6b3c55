/*
 * Draws a translucent dome around a unit while the unit has a barrier. Attach creates a child
 * object with the given mesh and material, sizes it from the unit's body height and starts it at
 * zero scale. Update then grows the dome in and adds a slight pulse. It sets the alpha from the
 * remaining barrier ratio, with a brief flash whenever the ratio changes, and destroys the object
 * once the unit is gone, dead or without a barrier.
 */
using UnityEngine;

/// <summary>
/// バリアを張ったユニットを包む半透明のドーム
///
/// バリアの残りが多いほど濃く見せ、バリアが増減したときには一瞬明るく光らせる。
/// ユニットが倒れるかバリアが無くなると、自分で消える。
/// </summary>
[RequireComponent(typeof(MeshRenderer))]
public class BarrierDome : MonoBehaviour
{
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private const string DomeName = "BarrierDome";
    private const float WidthRatio = 0.75f;
    private const float HeightRatio = 1.15f;
    private const float FallbackHeight = 1.8f;
    private const float FullAlpha = 0.35f;
    private const float EmptyAlpha = 0.08f;
    private const float HitFlashAlpha = 0.5f;
    private const float HitFlashTime = 0.15f;
    private const float ShimmerSpeed = 3f;
    private const float ShimmerAmount = 0.05f;
    private const float GrowTime = 0.2f;

    private Unit target;
    private MeshRenderer meshRenderer;
    private MaterialPropertyBlock propertyBlock;
    private Color color;
    private Vector3 fullScale;
    private float lastRatio;
    private float flashTimer;
    private float age;

    /// <summary>ユニットにドームを付ける(既に付いていれば何もしない)。身体の高さに合わせて包む</summary>
    public static void Attach(Unit unit, Mesh mesh, Material material, Color color)
    {
        if (unit == null || unit.IsDead || mesh == null || material == null) return;
        // A direct child named BarrierDome means a dome already exists, which keeps repeated calls
        // from stacking domes.
        if (unit.transform.Find(DomeName) != null) return;

        float bodyHeight = GetBodyHeight(unit);
        GameObject domeObject = new GameObject(DomeName);
        domeObject.transform.SetParent(unit.transform, false);
        domeObject.transform.position = unit.transform.position + Vector3.up * bodyHeight * 0.5f;

        MeshFilter filter = domeObject.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        MeshRenderer renderer = domeObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        BarrierDome dome = domeObject.AddComponent<BarrierDome>();
        dome.target = unit;
        dome.meshRenderer = renderer;
        dome.color = color;
        // This is seeded with the current ratio so the first Update sees no change and does not
        // flash.
        dome.lastRatio = unit.BarrierRatio;
        // 親の大きさで割り、親がどんな大きさでも同じ見た目の大きさにする
        Vector3 parentScale = unit.transform.lossyScale;
        Vector3 worldScale = new Vector3(bodyHeight * WidthRatio, bodyHeight * HeightRatio, bodyHeight * WidthRatio);
        // Example: a body height of 2 under a parent scaled 2 gives a world size of (1.5, 2.3,
        // 1.5) and a local scale of (0.75, 1.15, 0.75). The 0.0001 floor avoids dividing by a zero
        // scale.
        dome.fullScale = new Vector3(
            worldScale.x / Mathf.Max(0.0001f, parentScale.x),
            worldScale.y / Mathf.Max(0.0001f, parentScale.y),
            worldScale.z / Mathf.Max(0.0001f, parentScale.z));
        domeObject.transform.localScale = Vector3.zero;
    }

    /// <summary>身体の高さ(足元から、体の中で一番高い部分まで)</summary>
    private static float GetBodyHeight(Unit unit)
    {
        // Only skinned mesh bounds count. With none, the height is FallbackHeight; otherwise it is
        // the top above the unit's origin, at least 0.5.
        Renderer[] renderers = unit.GetComponentsInChildren<Renderer>();
        float top = float.MinValue;
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] is SkinnedMeshRenderer)
            {
                top = Mathf.Max(top, renderers[i].bounds.max.y);
            }
        }
        if (top == float.MinValue) return FallbackHeight;
        return Mathf.Max(0.5f, top - unit.transform.position.y);
    }

    private void Awake()
    {
        // A property block sets the color per renderer without changing the shared material.
        propertyBlock = new MaterialPropertyBlock();
    }

    private void Update()
    {
        if (target == null || target.IsDead || !target.HasBarrier)
        {
            Destroy(gameObject);
            return;
        }

        float dt = Time.deltaTime;
        age += dt;
        float grow = Mathf.Clamp01(age / GrowTime);
        // The pulse runs ShimmerSpeed cycles per second and scales the dome up and down by
        // ShimmerAmount.
        float shimmer = 1f + Mathf.Sin(age * ShimmerSpeed * Mathf.PI * 2f) * ShimmerAmount;
        transform.localScale = fullScale * (grow * shimmer);

        float ratio = target.BarrierRatio;
        if (ratio < lastRatio - 0.0001f)
        {
            flashTimer = HitFlashTime;
        }
        else if (ratio > lastRatio + 0.0001f)
        {
            flashTimer = HitFlashTime;
        }
        lastRatio = ratio;

        // Example: a ratio of 0.5 gives 0.08 + 0.27 × 0.5 = 0.215. A fresh flash adds up to 0.5,
        // fading linearly over HitFlashTime, and the total is clamped to 1.
        float alpha = Mathf.Lerp(EmptyAlpha, FullAlpha, ratio);
        if (flashTimer > 0f)
        {
            flashTimer -= dt;
            alpha += HitFlashAlpha * Mathf.Clamp01(flashTimer / HitFlashTime);
        }
        Color current = color;
        current.a = Mathf.Clamp01(alpha);
        propertyBlock.SetColor(BaseColorId, current);
        meshRenderer.SetPropertyBlock(propertyBlock);
    }
}
