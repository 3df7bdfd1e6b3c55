/*
 * Draws floor markers for where a finisher places its actors. Awake builds seven LineRenderer
 * children, one per marker part, and hides them. Show rebuilds every position from an anchor, a
 * facing direction and the definition's offset and yaw for each actor. The enemy or ally circle
 * and its facing line appear only when that side has a clip. All lines are in world space, lifted
 * a little above the anchor height.
 */
using UnityEngine;

/// <summary>
/// 演出確認シーンで、演出が役者を置く位置を床に印で出す係。
/// 黄色の印は基準点と前の向き、赤は敵、水色は味方の位置と向き。
/// </summary>
public class FinisherStudioMarkers : MonoBehaviour
{
    [Header("色")]
    [SerializeField]
    private Color anchorColor = new Color(1f, 0.9f, 0.2f);

    [SerializeField]
    private Color enemyColor = new Color(1f, 0.3f, 0.25f);

    [SerializeField]
    private Color allyColor = new Color(0.3f, 0.85f, 1f);

    [Header("大きさ")]
    [Tooltip("十字の腕の長さ(m)")]
    [SerializeField, Min(0.05f)]
    private float crossSize = 0.4f;

    [Tooltip("前を示す矢印の長さ(m)")]
    [SerializeField, Min(0.1f)]
    private float arrowLength = 0.9f;

    [Tooltip("丸の半径(m)")]
    [SerializeField, Min(0.05f)]
    private float circleRadius = 0.35f;

    [Tooltip("向きを示す線の長さ(m)")]
    [SerializeField, Min(0.1f)]
    private float facingLength = 0.7f;

    [Tooltip("線の太さ(m)")]
    [SerializeField, Min(0.005f)]
    private float lineWidth = 0.03f;

    [Tooltip("地面から少し浮かす高さ(m)。地面と重なってちらつくのを防ぐ")]
    [SerializeField, Min(0f)]
    private float lift = 0.02f;

    /// <summary>
    /// Sets the number of points on each circle and also bounds the loop in PlaceActor, so the two
    /// stay matched.
    /// </summary>
    private const int CircleSegments = 32;

    private LineRenderer crossA;
    private LineRenderer crossB;
    private LineRenderer arrow;
    private LineRenderer enemyCircle;
    private LineRenderer enemyFacing;
    private LineRenderer allyCircle;
    private LineRenderer allyFacing;

    private void Awake()
    {
        Shader shader = Shader.Find("Sprites/Default");
        // There is one material per colour group, all on the same shader. The visible colour comes
        // from each line's start and end colour.
        Material anchorMaterial = new Material(shader);
        Material enemyMaterial = new Material(shader);
        Material allyMaterial = new Material(shader);

        crossA = CreateLine("CrossA", anchorMaterial, anchorColor, 2, false);
        crossB = CreateLine("CrossB", anchorMaterial, anchorColor, 2, false);
        arrow = CreateLine("ForwardArrow", anchorMaterial, anchorColor, 2, false);
        enemyCircle = CreateLine("EnemyCircle", enemyMaterial, enemyColor, CircleSegments, loop: true);
        enemyFacing = CreateLine("EnemyFacing", enemyMaterial, enemyColor, 2, false);
        allyCircle = CreateLine("AllyCircle", allyMaterial, allyColor, CircleSegments, loop: true);
        allyFacing = CreateLine("AllyFacing", allyMaterial, allyColor, 2, false);

        // The markers stay hidden until Show is called.
        Hide();
    }

    /// <summary>マーカーを消す（パネルを閉じた時）。</summary>
    public void Hide()
    {
        SetAllActive(false);
    }

    /// <summary>演出を流した結果として置かれる位置に印を出す。</summary>
    public void Show(FinisherDefinition definition, Vector3 anchor, Vector3 forward)
    {
        // A null crossA means Awake has not yet built the lines.
        if (definition == null || crossA == null)
        {
            Hide();
            return;
        }

        forward.y = 0f;
        // A forward that is near zero after flattening (a view straight down) falls back to +Z, so
        // LookRotation gets a usable direction.
        if (forward.sqrMagnitude < 0.0001f)
        {
            forward = Vector3.forward;
        }
        Quaternion rotation = Quaternion.LookRotation(forward.normalized);
        Vector3 lifted = Vector3.up * lift;
        Vector3 lifted2 = anchor + lifted;

        // Everything is hidden first, so an actor whose clip is now null loses its old marker.
        // Place and PlaceActor re-enable only what they set.
        SetAllActive(false);

        // Each cross arm runs crossSize to each side of the anchor. Example: with 0.4, each arm is
        // 0.8 m long. One arm follows the facing and one runs across it.
        Place(crossA, lifted2 - (rotation * Vector3.right * crossSize), lifted2 + (rotation * Vector3.right * crossSize));
        Place(crossB, lifted2 - (rotation * Vector3.forward * crossSize), lifted2 + (rotation * Vector3.forward * crossSize));
        Place(arrow, lifted2, lifted2 + (rotation * Vector3.forward * arrowLength));

        if (definition.EnemyClip != null)
        {
            PlaceActor(enemyCircle, enemyFacing, anchor, rotation, definition.EnemyOffset, definition.EnemyYaw);
        }
        if (definition.AllyClip != null)
        {
            PlaceActor(allyCircle, allyFacing, anchor, rotation, definition.AllyOffset, definition.AllyYaw);
        }
    }

    private void PlaceActor(LineRenderer circle, LineRenderer facing, Vector3 anchor, Quaternion rotation, Vector3 offset, float yaw)
    {
        // The actor offset is local to the anchor facing. Its y is replaced by the anchor height
        // plus lift, so an offset's own height is ignored.
        Vector3 local = anchor + (rotation * offset);
        local.y = anchor.y + lift;
        for (int index = 0; index < CircleSegments; index++)
        {
            // Example: with 32 segments, the points are 11.25° apart. The line's loop flag closes
            // the last gap.
            float angle = index * Mathf.PI * 2f / CircleSegments;
            circle.SetPosition(index, local + (new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * circleRadius));
        }

        // The actor yaw is added on top of the anchor facing. Example: yaw 180 makes the facing
        // line point back against the anchor's forward.
        Vector3 direction = rotation * Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Place(facing, local, local + (direction * facingLength));

        // Place has already enabled the facing line, so only the circle is switched on here.
        circle.gameObject.SetActive(true);
    }

    private static void Place(LineRenderer line, Vector3 from, Vector3 to)
    {
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.gameObject.SetActive(true);
    }

    private void SetAllActive(bool active)
    {
        // The null checks let Hide run safely before Awake has created the lines.
        LineRenderer[] lines = new LineRenderer[] { crossA, crossB, arrow, enemyCircle, enemyFacing, allyCircle, allyFacing };
        for (int index = 0; index < lines.Length; index++)
        {
            if (lines[index] != null)
            {
                lines[index].gameObject.SetActive(active);
            }
        }
    }

    private LineRenderer CreateLine(string objectName, Material material, Color color, int pointCount, bool loop)
    {
        GameObject holder = new GameObject(objectName);
        // The lines use world positions, so this parent's transform does not shift them.
        holder.transform.SetParent(transform, false);
        LineRenderer line = holder.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        line.useWorldSpace = true;
        line.loop = loop;
        line.positionCount = pointCount;
        line.startWidth = lineWidth;
        line.endWidth = lineWidth;
        line.startColor = color;
        line.endColor = color;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;

        return line;
    }
}
