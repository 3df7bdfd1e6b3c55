/*
 * Draws a line's ground band as a LineRenderer through its bases and plays the band's break
 * animation. Create computes the points, places the object at their average and sets up the
 * renderer hidden. The band stays hidden until PlayBreak, which flickers it in the breach colour,
 * drives the shader's _Break value from 0 to 1 and then deactivates the object. Colour and break
 * amount go through one MaterialPropertyBlock, so the shared material itself is not modified.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 防衛ラインの地面の帯(青いスジ)
/// </summary>
public class DefenseLineStrip : MonoBehaviour
{
    /// <summary>
    /// The IDs are looked up once and reused for every SetColor and SetFloat call.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BreakId = Shader.PropertyToID("_Break");

    // 明滅の速さ(回/秒)
    private const float FlickerPerSecond = 14f;

    private LineRenderer lineRenderer;
    private MaterialPropertyBlock block;
    private WaveEventFxSettings settings;

    private bool isBroken;

    public bool IsBroken => isBroken;

    /// <summary>
    /// ラインから帯を作る。ラインに2つ以上の基地が並ばないと作らない
    /// (並び向きが決まらない)
    /// </summary>
    public static DefenseLineStrip Create(Transform parent, DefenseLine line, WaveEventFxSettings settings)
    {
        List<Vector3> points = BuildPoints(line, settings);
        if (points == null)
        {
            return null;
        }

        GameObject go = new GameObject("LineStrip_" + line.name);
        go.transform.SetParent(parent, false);
        // The points are in world space, so this position only acts as a pivot, set to the average
        // of the points.
        go.transform.position = Center(points);

        DefenseLineStrip strip = go.AddComponent<DefenseLineStrip>();
        strip.settings = settings;
        strip.Setup(points);

        // 作った時点でラインが抜かれていれば、崩した状態にしておく
        if (line.IsBreached)
        {
            // A line that is already breached gets no animation: the flag blocks any later
            // PlayBreak, and the object is simply hidden.
            strip.isBroken = true;
            go.SetActive(false);
        }

        return strip;
    }

    /// <summary>ラインが抜かれた時の崩し(1回だけ)</summary>
    public void PlayBreak()
    {
        if (isBroken)
        {
            return;
        }

        isBroken = true;

        // A coroutine cannot start on an inactive object, so an inactive strip goes straight to
        // its hidden end state.
        if (isActiveAndEnabled)
        {
            // The renderer stays off from Setup until this point, so the band is only seen during
            // the break.
            lineRenderer.enabled = true;
            StartCoroutine(Break());
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    private void Setup(List<Vector3> points)
    {
        lineRenderer = gameObject.AddComponent<LineRenderer>();
        lineRenderer.useWorldSpace = true;
        lineRenderer.positionCount = points.Count;
        lineRenderer.SetPositions(points.ToArray());
        lineRenderer.widthMultiplier = settings.LineStripWidth;

        // 角を丸くする
        lineRenderer.numCornerVertices = 4;
        lineRenderer.numCapVertices = 0;

        // 帯の面を transform の Z 向きに合わせ、X軸で90°倒して床に寝かせる
        lineRenderer.alignment = LineAlignment.TransformZ;
        transform.rotation = Quaternion.Euler(90f, 0f, 0f);

        // 模様を帯の長さに沿って繰り返す
        lineRenderer.textureMode = LineTextureMode.Tile;

        lineRenderer.sharedMaterial = settings.LineStripMaterial;
        lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer.receiveShadows = false;
        lineRenderer.allowOcclusionWhenDynamic = false;

        block = new MaterialPropertyBlock();
        // The block is filled once with the breach colour and zero break before the renderer is
        // hidden.
        Apply(settings.LineStripBreachColor, 0f);

        // 崩しが始まるまでは描かない
        lineRenderer.enabled = false;
    }

    /// <summary>崩し:明滅(LineStripFlickerSeconds)してから、_Break を進めて消える</summary>
    private IEnumerator Break()
    {
        // 明滅:明度を瞬時に切り替える
        Color red = settings.LineStripBreachColor;
        float flicker = settings.LineStripFlickerSeconds;
        float t = 0f;
        while (t < flicker)
        {
            Color c = red;
            // At 14 cycles per second, the first 60% of each cycle is bright and the rest drops to
            // a quarter of the alpha. For example, t = 0.05 s gives 0.7, which falls in the dim
            // part.
            bool bright = Mathf.Repeat(t * FlickerPerSecond, 1f) < 0.6f;
            c.a *= bright ? 1f : 0.25f;
            Apply(c, 0f);
            yield return null;
            // Unscaled time keeps the animation running even when timeScale is zero.
            t += Time.unscaledDeltaTime;
        }

        // 切断:色は赤のまま、_Break を0から1へ進める
        float breakSeconds = settings.LineStripBreakSeconds;
        t = 0f;
        while (t < breakSeconds)
        {
            // t / breakSeconds runs from 0 up to just under 1. If LineStripBreakSeconds is zero or
            // less, this loop is skipped.
            Apply(red, t / breakSeconds);
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        // Deactivating ends the band, but the object remains, so IsBroken still reads true.
        gameObject.SetActive(false);
    }

    private void Apply(Color color, float breakAmount)
    {
        block.SetColor(ColorId, color);
        block.SetFloat(BreakId, breakAmount);
        lineRenderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// 基地をラインを横切る向きに並べた点列。
    /// 両端はフットプリントの外へ少しだけ延ばす
    /// </summary>
    private static List<Vector3> BuildPoints(DefenseLine line, WaveEventFxSettings settings)
    {
        var bases = new List<DefenseBase>();
        foreach (DefenseBase defenseBase in line.Bases)
        {
            if (defenseBase != null)
            {
                bases.Add(defenseBase);
            }
        }

        if (bases.Count < 2)
        {
            return null; // 基地が2つ未満では帯を作らない
        }

        // ラインを横切る方向(基地群をつなぐ向き)
        Vector3 across = bases[bases.Count - 1].AttackPoint - bases[0].AttackPoint;
        // The direction runs from the first to the last non-null base in array order, flattened
        // onto XZ. The sort below then orders all the bases along it.
        across.y = 0f;
        // Bases on nearly the same XZ spot give no usable direction, so no strip is made.
        if (across.sqrMagnitude < 0.0001f)
        {
            return null;
        }

        across.Normalize();

        // ラインを横切る順に並べる
        bases.Sort((a, b) =>
            Vector3.Dot(a.AttackPoint, across).CompareTo(Vector3.Dot(b.AttackPoint, across)));

        // The list holds the bases plus two end points. Example: three bases give five points,
        // which are an overhanging start, the three feet and an overhanging end.
        var points = new List<Vector3>(bases.Count + 2);
        float lift = settings.LineStripLift;

        DefenseBase first = bases[0];
        DefenseBase last = bases[bases.Count - 1];

        // The start point is pushed back along -across by the first base's footprint radius plus
        // the overhang, so the band reaches past that base.
        points.Add(Foot(first, lift) - across * (first.FootprintRadius + settings.LineStripOverhang));
        foreach (DefenseBase defenseBase in bases)
        {
            points.Add(Foot(defenseBase, lift));
        }

        points.Add(Foot(last, lift) + across * (last.FootprintRadius + settings.LineStripOverhang));
        return points;
    }

    /// <summary>
    /// 基地の足元の点(高さは基地の地面の高さに浮かせる量を足した物)
    /// </summary>
    private static Vector3 Foot(DefenseBase b, float lift)
    {
        Vector3 p = b.AttackPoint;
        // The height comes from GroundY, not from AttackPoint, so the band sits at ground height
        // plus lift however high the attack point is.
        p.y = b.GroundY + lift;
        return p;
    }

    private static Vector3 Center(List<Vector3> points)
    {
        Vector3 center = Vector3.zero;
        foreach (Vector3 p in points)
        {
            center += p;
        }

        // Create calls this only with a non-null result of BuildPoints, which always has at least
        // four points, so the division never sees zero.
        return center / points.Count;
    }
}
