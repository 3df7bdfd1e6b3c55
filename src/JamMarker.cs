/*
 * Puts a child object under a jammed unit that draws a spinning, jittering ring above its head,
 * and destroys it once the unit is gone, dead or no longer attack-disabled. Attach creates the
 * LineRenderer and this component together and sets their target and line fields, which Update
 * relies on. Head height is measured once, at attach time, from the unit's renderers.
 */
using UnityEngine;

/// <summary>
/// 妨害が **かかっている相手の頭の周り** に、回る輪を出す。付くのはかかった時だけ
/// (マテリアルは作らない。ユニットの子に1つまで)。
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class JamMarker : MonoBehaviour
{
    /// <summary>印のオブジェクト名</summary>
    private const string MarkerName = "JamMarker";

    /// <summary>円の角</summary>
    private const int Points = 14;

    /// <summary>揺れる間隔</summary>
    private const float ReshapeInterval = 0.06f;

    /// <summary>輪の半径</summary>
    private const float Radius = 0.32f;

    /// <summary>揺れる幅</summary>
    private const float Jitter = 0.09f;

    /// <summary>太さ</summary>
    private const float LineWidth = 0.05f;

    /// <summary>頭から浮かせる高さ</summary>
    private const float HeadPadding = 0.35f;

    /// <summary>描くものが無い時の高さ</summary>
    private const float FallbackHeight = 2f;

    /// <summary>回る速さ</summary>
    private const float SpinSpeed = 90f;

    private Unit target;
    private LineRenderer line;
    private float reshapeTimer;

    /// <summary>
    /// その相手に印を付ける。もういるなら何もしない(1ユニット1つだけ)。
    /// </summary>
    public static void Attach(Unit unit, Material material, Color color)
    {
        if (unit == null || unit.IsDead || material == null)
            return;
        // The fixed child name doubles as the one-per-unit check, so a second Attach while a
        // marker exists does nothing.
        if (unit.transform.Find(MarkerName) != null)
            return;

        // 印はユニットの子(死んだら一緒に消える)。
        GameObject marker = new GameObject(MarkerName);
        marker.transform.SetParent(unit.transform, false);
        // The height is set once here; the ring does not move if the unit's size changes later.
        marker.transform.localPosition = new Vector3(0f, GetHeadHeight(unit) + HeadPadding, 0f);

        LineRenderer lr = marker.AddComponent<LineRenderer>();
        // Local space lets the ring follow the unit and spin with this transform without its
        // points being rewritten.
        lr.useWorldSpace = false;
        lr.loop = true;
        lr.positionCount = Points;
        lr.widthMultiplier = LineWidth;
        // カメラを振り向く(正面から見えるように)。
        lr.alignment = LineAlignment.View;
        lr.numCapVertices = 0;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.sharedMaterial = material;
        lr.startColor = color;
        lr.endColor = color;

        JamMarker jam = marker.AddComponent<JamMarker>();
        jam.target = unit;
        jam.line = lr;
    }

    /// <summary>
    /// 印が付く高さ = そのユニットで見える一番高い所(ルートの位置から測る)。
    /// 印やエフェクトの線は数えない。
    /// </summary>
    private static float GetHeadHeight(Unit unit)
    {
        Renderer[] renderers = unit.GetComponentsInChildren<Renderer>();
        float top = float.MinValue;
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] is LineRenderer || renderers[i] is ParticleSystemRenderer)
                continue; // 印・エフェクトの線は数えない
            // Bounds are in world space, so the top is converted below to a height relative to the
            // unit's root.
            top = Mathf.Max(top, renderers[i].bounds.max.y);
        }
        if (top == float.MinValue)
            return FallbackHeight; // 描くものが無い相手は目安の高さ
        // Example: a root at y = 1 and a highest renderer top at y = 2.8 give 1.8; any result
        // under 0.5 is raised to 0.5.
        return Mathf.Max(0.5f, top - unit.transform.position.y);
    }

    private void Update()
    {
        // The marker lives only as long as the jam, so it is destroyed as soon as the unit stops
        // being attack-disabled.
        if (target == null || target.IsDead || !target.IsAttackDisabled)
        {
            Destroy(gameObject);
            return;
        }

        transform.Rotate(0f, SpinSpeed * Time.deltaTime, 0f, Space.Self);

        reshapeTimer -= Time.deltaTime;
        if (reshapeTimer > 0f)
            return;
        // Points are rebuilt every 0.06 s instead of every frame, while the spin above still runs
        // each frame.
        reshapeTimer = ReshapeInterval;

        // 円いままにせず、点ごとに少し揺らす。
        const float step = 2f * Mathf.PI / Points;
        for (int i = 0; i < Points; i++)
        {
            float angle = step * i;
            // Each point's radius and height vary by up to ±Jitter, so the radius falls between
            // 0.23 and 0.41.
            float radius = Radius + Random.Range(-Jitter, Jitter);
            line.SetPosition(i, new Vector3(
                Mathf.Cos(angle) * radius,
                Random.Range(-Jitter, Jitter),
                Mathf.Sin(angle) * radius));
        }
    }
}
