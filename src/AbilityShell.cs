/*
 * Moves a spawned projectile from a start point to a target point over a set time, then reports
 * the landing and destroys itself. Setup and SetupMissile both go through Begin, which stores the
 * path and callback and tilts the object along the flight line. Each then builds a look: a single
 * capsule, or a missile assembled from primitives by Part, with a trail added by BuildTrail.
 * Update advances an eased position every frame until the fall time is used up, then Land passes
 * the stored ability and target to the callback and destroys the object. Each instance keeps its
 * own state, so shells fired together do not interact.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 投げつける型のスキルで空から落ちる塊。
/// 太いもの(Setup)と、大きさを変えられる細いミサイル(SetupMissile)の両方を作れる。
/// いずれも単品オブジェクトとして動くため、呼び出し側で連射しても弾どうしが影響しない。
/// </summary>
public class AbilityShell : MonoBehaviour {
    private const float BodyDiameter = 0.35f;
    private const float BodyLength = 1.1f;
    private const float TrailTime = 0.25f;
    private const float TrailWidth = 0.45f;
    // <summary>中型ミサイル用</summary>
    private const float MissileDiameter = 0.3f;
    private const float MissileLength = 1.6f;
    private const float MissileTrailTime = 0.4f;
    private const float MissileTrailWidth = 0.5f;
    /// <summary>
    /// Property ID cached once for the _BaseColor shader property that Part and BuildVisual set
    /// through a MaterialPropertyBlock.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// Path, timing and callback are set by Begin and read by Update and Land; elapsed counts up
    /// from zero, and hasLanded stops all movement once set.
    /// </summary>
    private AbilityData data;
    private Vector3 startPoint;
    private Vector3 targetPoint;
    private float fallTime;
    private float elapsed;
    private bool hasLanded;
    /// <summary>
    /// Invoked once on landing with the stored ability and the target point; it may be null, in
    /// which case the shell just disappears.
    /// </summary>
    private Action<AbilityData, Vector3> landed;

    /// <summary>
    /// スキルを初期化する。start から落とし、fallTime 秒かけて target に着いたら
    /// onLanded を呼んで終わる。
    /// </summary>
    public void Setup(
        AbilityData ability,
        Vector3 start,
        Vector3 target,
        float duration,
        Material trailMaterial,
        Action<AbilityData, Vector3> onLanded,
        Material bodyMaterial = null) {
        // Begin sets position and rotation first; the parts are then attached in local space, so
        // they follow the tilt toward the target.
        Begin(ability, start, target, duration, onLanded);
        BuildVisual(
            ability != null ? ability.EffectColor : Color.white,
            trailMaterial,
            bodyMaterial);
    }

    /// <summary>
    /// ミサイル用。sizeScale 倍の大きさのミサイルで落とし、着弾したら消える。
    /// </summary>
    public void SetupMissile(
        AbilityData ability,
        Vector3 start,
        Vector3 target,
        float duration,
        Material trailMaterial,
        Action<AbilityData, Vector3> onLanded,
        Material bodyMaterial,
        float sizeScale) {
        Begin(ability, start, target, duration, onLanded);
        // A sizeScale below 0.1 is raised to 0.1, so a zero or negative scale still yields a
        // visible missile.
        BuildMissileVisual(
            ability != null ? ability.EffectColor : Color.white,
            trailMaterial,
            bodyMaterial,
            Mathf.Max(0.1f, sizeScale));
    }

    private void Begin(
        AbilityData ability,
        Vector3 start,
        Vector3 target,
        float duration,
        Action<AbilityData, Vector3> onLanded) {
        data = ability;
        startPoint = start;
        targetPoint = target;
        // The duration is floored at 0.01 seconds so Update never divides by zero; a zero or
        // negative duration makes the shell land on its first Update.
        fallTime = Mathf.Max(duration, 0.01f);
        landed = onLanded;
        // Placing and facing the shell here means its first rendered frame already shows it at the
        // start, pointed along the flight line.
        transform.position = start;
        FaceDirection();
    }

    private void Update() {
        if (hasLanded) {
            return;
        }

        elapsed += Time.deltaTime;
        // normalized runs from 0 to 1 over fallTime and is clamped, so a long frame never carries
        // the shell past the target.
        float normalized = Mathf.Clamp01(elapsed / fallTime);
        // 序盤はゆっくり、終わりに向かって速く落ちる
        float eased = normalized * (0.5f + 0.5f * normalized);
        // eased = n(0.5 + 0.5n) moves at half the average speed at the start and 1.5 times it at
        // the end; at n = 0.5 the shell has covered 0.375 of the way, and at n = 1 exactly all of
        // it, so it ends on the target.
        transform.position = Vector3.LerpUnclamped(startPoint, targetPoint, eased);

        // Landing happens on the same frame the target is reached, after the final position has
        // been set.
        if (normalized >= 1f) {
            Land();
        }
    }

    private void Land() {
        // The flag is set before the callback so Update does nothing further while Destroy is
        // pending until the end of the frame.
        hasLanded = true;
        landed?.Invoke(data, targetPoint);
        // Destroying the root also removes the child parts and the trail component built on it.
        Destroy(gameObject);
    }

    private void FaceDirection() {
        Vector3 direction = targetPoint - startPoint;
        // A start and target closer than 0.01 units give no usable direction, so the rotation is
        // left unchanged.
        if (direction.sqrMagnitude <= 0.0001f) {
            return;
        }

        // 胴体(Y軸方向に伸びた形)を飛ぶ向きに立てる
        transform.rotation = Quaternion.FromToRotation(Vector3.up, direction.normalized);
    }

    /// <summary>
    /// 中型のミサイル。円柱の胴体に球の先端、赤い帯と4枚の尾翼を付ける。
    /// </summary>
    private void BuildMissileVisual(
        Color color,
        Material trailMaterial,
        Material bodyMaterial,
        float sizeScale) {
        // Every size below scales with sizeScale; at a scale of 1 the missile is 0.3 wide and 1.6
        // long.
        float diameter = MissileDiameter * sizeScale;
        float length = MissileLength * sizeScale;
        // Body and band colors are fixed; the ability color only tints the trail.
        Color bodyColor = new Color(0.16f, 0.17f, 0.18f, 1f);
        Color bandColor = new Color(0.8f, 0.12f, 0.08f, 1f);

        // 円柱の胴体
        Part(PrimitiveType.Cylinder, "Body",
            new Vector3(0f, -length * 0.1f, 0f),
            new Vector3(diameter, length * MissileTrailTime, diameter), Quaternion.identity,
            bodyMaterial, bodyColor);
        // 先端の丸いノーズ
        Part(PrimitiveType.Sphere, "Nose",
            new Vector3(0f, length * MissileDiameter, 0f),
            new Vector3(diameter, diameter * 2.2f, diameter), Quaternion.identity,
            bodyMaterial, bodyColor);

        // 赤い帯
        Part(PrimitiveType.Cylinder, "Band",
            new Vector3(0f, length * 0.12f, 0f),
            new Vector3(diameter * 1.04f, diameter * 0.12f, diameter * 1.04f), Quaternion.identity,
            bodyMaterial, bandColor);

        // 尻側の尾翼(4枚十字)
        for (int wingIndex = 0; wingIndex < 4; wingIndex++) {
            // The yaws are 45, 135, 225 and 315 degrees, and the same rotation turns each fin's
            // offset, so the fins stand diagonally around the axis at 0.75 of the diameter out and
            // 0.42 of the length toward the tail.
            Quaternion spin = Quaternion.Euler(0f, 45f + wingIndex * 90f, 0f);
            Part(PrimitiveType.Cube, "Fin",
                spin * new Vector3(0f, -length * 0.42f, diameter * 0.75f),
                new Vector3(diameter * 0.12f, diameter * 1.4f, diameter * BodyLength), spin,
                bodyMaterial, bodyColor);
        }

        // The trail width grows with sizeScale, but its lifetime does not.
        BuildTrail(trailMaterial, color, MissileTrailTime, MissileTrailWidth * sizeScale);
    }

    private void Part(
        PrimitiveType type,
        string partName,
        Vector3 localPosition,
        Vector3 localScale,
        Quaternion localRotation,
        Material material,
        Color color) {
        // Creates one primitive as a child of the shell, with position, rotation and scale
        // relative to the already tilted shell.
        GameObject partObject = GameObject.CreatePrimitive(type);
        partObject.name = partName;

        // The primitive's collider is removed so the visual takes no part in physics or raycasts;
        // Destroy removes it at the end of the frame.
        Collider collider = partObject.GetComponent<Collider>();
        if (collider != null) {
            Destroy(collider);
        }

        // Passing false keeps the given values as local ones rather than preserving a world pose.
        partObject.transform.SetParent(transform, false);
        partObject.transform.SetLocalPositionAndRotation(localPosition, localRotation);
        partObject.transform.localScale = localScale;

        Renderer renderer = partObject.GetComponent<Renderer>();
        if (renderer != null) {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            if (material != null) {
                // Without a material, the primitive keeps its default material.
                renderer.sharedMaterial = material;
            }

            // The color goes into a property block, so parts sharing one material can each show
            // their own color without creating material copies.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, color);
            renderer.SetPropertyBlock(block);
        }
    }

    private void BuildTrail(Material trailMaterial, Color color, float time, float width) {
        // With no trail material the shell still flies and lands, only without a trail, and a
        // warning is logged.
        if (trailMaterial == null) {
            Debug.LogWarning("[アビリティ] 砲弾の尾のマテリアルが空なので、尾を描きません。", this);
            return;
        }

        // The trail sits on the moving root itself, so it traces the whole flight path.
        TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
        trail.sharedMaterial = trailMaterial;
        trail.time = time;
        trail.minVertexDistance = 0.2f;
        // The width runs from full at the head to zero at the tail.
        trail.widthCurve = AnimationCurve.Linear(0f, width, 1f, 0f);
        trail.shadowCastingMode = ShadowCastingMode.Off;
        trail.receiveShadows = false;
        // The head is white and shifts to the ability color at 0.4 of the trail, holding it to the
        // end; alpha goes from 1 to 0.6 at the same point, then to 0.
        trail.colorGradient = new Gradient {
            colorKeys = new[] {
        new GradientColorKey(Color.white, 0f),
        new GradientColorKey(color, MissileTrailTime),
        new GradientColorKey(color, 1f)
    },
            alphaKeys = new[] {
        new GradientAlphaKey(1f, 0f),
        new GradientAlphaKey(0.6f, MissileTrailTime),
        new GradientAlphaKey(0f, 1f)
    }
        };
    }

    private void BuildVisual(
        Color color,
        Material trailMaterial,
        Material bodyMaterial) {
        // The plain shell is one capsule with no collider, a fixed near-black color, and a trail
        // in the ability color.
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.name = "Body";

        Collider collider = body.GetComponent<Collider>();
        if (collider != null) {
            Destroy(collider);
        }

        body.transform.SetParent(transform, false);
        // Unity's capsule is 2 units tall, so a Y scale of BodyLength * 0.5 makes the body 1.1
        // long and 0.35 wide.
        body.transform.localScale = new Vector3(BodyDiameter, BodyLength * 0.5f, BodyDiameter);

        Renderer renderer = body.GetComponent<Renderer>();
        if (renderer != null) {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            if (bodyMaterial != null) {
                renderer.sharedMaterial = bodyMaterial;
            }

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, new Color(0.12f, 0.12f, 0.12f, 1f));
            renderer.SetPropertyBlock(block);
        }

        BuildTrail(trailMaterial, color, TrailTime, TrailWidth);
    }
}
