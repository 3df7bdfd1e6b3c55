/*
 * Keeps a grid of ground heights for the open map and answers height, ray, sight, tunnel and slope
 * questions from it. The static entry points all go through Current, which is the most recently
 * enabled instance; with no instance they answer as flat ground. Heights between grid points come
 * from bilinear interpolation over the cell holding the point, and any point outside the grid
 * counts as having no ground. Raycast walks the ray in half-cell steps and bisects the first step
 * that crosses from above to below the ground. Line of sight samples the eye-height line at the
 * same spacing, and InsertSlopePoints edits an enemy route list in place.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 高低差のあるマップの地形の高さ。マップのシーンに1つ置く(平らなマップには置かない)。
/// 高さは、世界の決まった間隔の網の目(X・Z)ごとの表で持ち、間は4点から滑らかにつなぐ。
/// 表は地形を作るツールが入れる。網の目の外は「地形なし」として扱う。
///
/// 使い道:
/// ・地面の高さ(敵の出る位置・矢印・カメラの注視点)と、光線が地面に当たる所(クリック・カメラ)
/// ・見通し(山の向こうの相手は撃てない)
/// ・トンネル(地面より深い所にいる敵は狙われない)
/// ・坂の道(敵の道の点の間で、地面に沿うように点を足す)
/// </summary>
public class MapTerrainHeight : MonoBehaviour
{
    /// <summary>今のマップの地形。なければ null(平らなマップ)。</summary>
    public static MapTerrainHeight Current { get; private set; }

    [Header("高さの表(地形を作るツールが入れる)")]
    [Tooltip("表の最初の点(X・Z。ワールド座標)")]
    [SerializeField] private Vector2 origin = Vector2.zero;
    /// <summary>
    /// The Min of 0.1 keeps the divisions in Contains and HeightAt away from zero; half of this
    /// value is also the sampling step for rays and line of sight.
    /// </summary>
    [Tooltip("網の目の間隔(m)")]
    [SerializeField, Min(0.1f)] private float cellSize = 2f;
    [Tooltip("X の向きの点の数")]
    [SerializeField, Min(0)] private int countX;
    [Tooltip("Z の向きの点の数")]
    [SerializeField, Min(0)] private int countZ;
    /// <summary>
    /// Point (ix, iz) is at index iz * countX + ix, so with countX 5 the point (2, 3) is entry 17.
    /// Extra entries past countX * countZ are ignored, and too few entries make HasTable false.
    /// </summary>
    [Tooltip("点ごとの地面の高さ(ワールド座標)。Z の1列ぶん(X の点の数)ずつ、Z の小さい方から並べる")]
    [SerializeField] private float[] heights = new float[0];

    [Header("見通し")]
    [Tooltip("オンなら、山に隠れた相手は撃てない(見える相手を先に狙う)")]
    [SerializeField] private bool useLineOfSight = true;
    [Tooltip("見通しを調べる目の高さ(足もとから・m)。撃つ側と撃たれる側の両方に足す")]
    [SerializeField, Min(0f)] private float eyeHeight = 1.5f;

    [Header("トンネル")]
    [Tooltip("地面からこれより深い所にいる敵は、トンネルの中にいるとみなす(m)")]
    [SerializeField, Min(0f)] private float undergroundDepth = 1.5f;

    [Header("なめらかな高さ(カメラの注視点)")]
    [Tooltip("まわりの高さをならす半径(m)。でこぼこで注視点が跳ねないようにする")]
    [SerializeField, Min(0f)] private float smoothRadius = 4f;

    [Header("坂の道")]
    [Tooltip("道の点の間で、地面の高さを調べる間隔(m)")]
    [SerializeField, Min(0.5f)] private float slopeStep = 2f;
    [Tooltip("道の点の間の直線が、地面からこれ以上ずれたら、地面に沿う点を足す(m)")]
    [SerializeField, Min(0f)] private float slopeTolerance = 0.3f;
    [Tooltip("直線が地面からこれ以上離れる所は、橋・トンネル・台なので、点を足さない(m)")]
    [SerializeField, Min(0f)] private float slopeMaxGap = 3f;
    [Tooltip("道の点が地面の上にあるとみなす、高さのずれ(m)")]
    [SerializeField, Min(0f)] private float groundTolerance = 0.5f;

    /// <summary>Bisection steps that refine where a ray meets the ground.</summary>
    private const int RaycastRefineSteps = 12;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Current = null;
    }

    private void OnEnable()
    {
        // A newer instance takes over Current even when its table is empty, and then every query
        // answers as if there were no terrain.
        Current = this;
        if (!HasTable)
        {
            Debug.LogWarning($"[地形] {name} の高さの表が空か、点の数と合っていません。地形なしとして扱います。", this);
        }
    }

    private void OnDisable()
    {
        // Only cleared when this is still the current instance, so disabling an older terrain does
        // not remove a newer one.
        if (Current == this) Current = null;
    }

    // ───────────────── 静的な入口(地形が無いマップでは、平らな地面として答える)

    /// <summary>このマップで見通しを使うか。</summary>
    public static bool UsesLineOfSight => Current != null && Current.useLineOfSight && Current.HasTable;

    /// <summary>その点の地面の高さ。地形が無いか、表の外なら false。</summary>
    public static bool TryGetHeight(Vector3 point, out float height)
    {
        height = 0f;
        // Contains also checks that the table exists, so an empty table returns false here.
        if (Current == null || !Current.Contains(point.x, point.z)) return false;
        height = Current.HeightAt(point.x, point.z);
        return true;
    }

    /// <summary>その点のまわりをならした地面の高さ。地形が無いか、表の外なら false。</summary>
    public static bool TryGetSmoothHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (Current == null || !Current.Contains(point.x, point.z)) return false;
        height = Current.SmoothHeightAt(point.x, point.z);
        return true;
    }

    /// <summary>光線が地面に当たる所。地形が無いか、maxDistance までに当たらなければ false。</summary>
    public static bool Raycast(Ray ray, float maxDistance, out Vector3 point)
    {
        point = Vector3.zero;
        return Current != null && Current.RaycastTerrain(ray, maxDistance, out point);
    }

    /// <summary>a から b が見えるか(間の地面が、目の高さの線より上に出ていなければ見える)。地形が無ければいつも true。</summary>
    public static bool HasLineOfSight(Vector3 from, Vector3 to)
    {
        return Current == null || Current.IsLineClear(from, to);
    }

    /// <summary>その点が地面より深い所(トンネルの中)か。地形が無ければ false。</summary>
    public static bool IsUnderground(Vector3 point)
    {
        if (Current == null || !Current.Contains(point.x, point.z)) return false;
        // Depth is ground height minus y: with ground at 10 and an enemy at y 8 the depth is 2,
        // which is over the default 1.5, so the enemy counts as underground.
        return Current.HeightAt(point.x, point.z) - point.y > Current.undergroundDepth;
    }

    /// <summary>
    /// 敵の道(start の次から)の点の間に、坂の地面に沿う点を足す。
    /// 両端が地面の上にある区間だけを見る(台・橋・トンネルの区間は、そのまま)。
    /// </summary>
    public static void InsertSlopePoints(Vector3 start, List<Vector3> route)
    {
        if (Current == null || !Current.HasTable || route == null) return;

        // The first segment runs from start to route[0].
        Vector3 from = start;
        for (int i = 0; i < route.Count; i++)
        {
            Vector3 to = route[i];
            // Points are inserted before route[i], so the index skips past them to reach the
            // segment's end point again.
            i += Current.InsertSegmentPoints(from, to, route, i);
            // from takes the original route point, not an inserted one, so the next segment starts
            // at the old end point.
            from = to;
        }
    }

    // ───────────────── 高さの表

    private bool HasTable => countX >= 2 && countZ >= 2 && heights != null && heights.Length >= countX * countZ;

    private bool Contains(float x, float z)
    {
        if (!HasTable) return false;
        // u and v are grid coordinates in cells; both ends of the range are inclusive, so a point
        // exactly on the last row or column is inside.
        float u = (x - origin.x) / cellSize;
        float v = (z - origin.y) / cellSize;
        return u >= 0f && v >= 0f && u <= countX - 1 && v <= countZ - 1;
    }

    /// <summary>
    /// その X・Z の地面の高さ(4点から滑らかにつなぐ)。表の外は、いちばん近い縁の高さ。表が無ければ 0。
    /// </summary>
    public float HeightAt(float x, float z)
    {
        if (!HasTable) return 0f;

        // Clamped to the table, so points past the edge keep the edge height.
        float u = Mathf.Clamp((x - origin.x) / cellSize, 0f, countX - 1);
        float v = Mathf.Clamp((z - origin.y) / cellSize, 0f, countZ - 1);
        // Limiting the cell to count - 2 keeps the far corner inside the array on the last edge:
        // with countX 4 and u = 3, x0 is 2 and tx becomes 1.
        int x0 = Mathf.Min((int)u, countX - 2);
        int z0 = Mathf.Min((int)v, countZ - 2);
        float tx = u - x0;
        float tz = v - z0;

        float h00 = heights[z0 * countX + x0];
        float h10 = heights[z0 * countX + x0 + 1];
        float h01 = heights[(z0 + 1) * countX + x0];
        float h11 = heights[(z0 + 1) * countX + x0 + 1];
        // With corners 0, 2, 4 and 6 and tx = tz = 0.5, the rows give 1 and 5, and the result is
        // 3.
        return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
    }

    private float SmoothHeightAt(float x, float z)
    {
        if (smoothRadius <= 0f) return HeightAt(x, z);

        // The centre and eight points on the circle, each counted only inside the table.
        float sum = HeightAt(x, z);
        // The count starts at 1 for the centre, so there is never a division by zero; if all eight
        // circle points are outside, the centre height is returned unchanged.
        int count = 1;
        for (int i = 0; i < 8; i++)
        {
            // The eight angles are 45 degrees apart.
            float angle = i * Mathf.PI * 0.25f;
            float sx = x + Mathf.Cos(angle) * smoothRadius;
            float sz = z + Mathf.Sin(angle) * smoothRadius;
            if (!Contains(sx, sz)) continue;
            sum += HeightAt(sx, sz);
            count++;
        }
        return sum / count;
    }

    // ───────────────── 光線・見通し

    private bool RaycastTerrain(Ray ray, float maxDistance, out Vector3 point)
    {
        point = Vector3.zero;
        if (!HasTable || maxDistance <= 0f) return false;

        // With a 2 m cell the ray is tested every 1 m.
        float step = cellSize * 0.5f;
        float previous = 0f;
        // A ray that starts under the ground must come up first; only a crossing from above to
        // below counts as a hit.
        bool wasAbove = IsAbove(ray.GetPoint(0f));
        // The loop ends only by return: either on a hit, or after the step clamped to maxDistance
        // has been tested.
        for (float distance = step; ; distance += step)
        {
            float at = Mathf.Min(distance, maxDistance);
            bool above = IsAbove(ray.GetPoint(at));
            if (wasAbove && !above)
            {
                float low = previous;
                float high = at;
                // Twelve halvings narrow the bracket to 1/4096 of one step.
                for (int i = 0; i < RaycastRefineSteps; i++)
                {
                    float mid = (low + high) * 0.5f;
                    if (IsAbove(ray.GetPoint(mid))) low = mid;
                    else high = mid;
                }
                // high is always on the below-ground side; y is then set to the ground height, so
                // the returned point lies on the surface.
                point = ray.GetPoint(high);
                point.y = HeightAt(point.x, point.z);
                return true;
            }
            // A ray that starts under the ground can hit only after it has risen above the ground
            // and come down through it again.
            wasAbove = above;
            previous = at;
            if (at >= maxDistance) return false;
        }
    }

    /// <summary>Outside the table there is no ground, so every point there counts as above it.</summary>
    private bool IsAbove(Vector3 point)
    {
        return !Contains(point.x, point.z) || point.y > HeightAt(point.x, point.z);
    }

    private bool IsLineClear(Vector3 from, Vector3 to)
    {
        if (!HasTable) return true;

        Vector3 a = from + Vector3.up * eyeHeight;
        Vector3 b = to + Vector3.up * eyeHeight;
        float flat = new Vector2(b.x - a.x, b.z - a.z).magnitude;
        // With a flat distance of 10 m and a 2 m cell this gives 10 samples, and interior points 1
        // to 9 are tested. A distance of 0 gives 0 samples, so the line counts as clear.
        int samples = Mathf.CeilToInt(flat / (cellSize * 0.5f));
        // The ends themselves are not tested, so standing on a slope never blocks one's own view.
        for (int i = 1; i < samples; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, (float)i / samples);
            // Samples outside the table are skipped, because there is no ground there to block the
            // view.
            if (Contains(p.x, p.z) && HeightAt(p.x, p.z) > p.y) return false;
        }
        return true;
    }

    // ───────────────── 坂の道

    /// <summary>from → to の間に地面に沿う点を route の index の前へ足し、足した数を返す。</summary>
    private int InsertSegmentPoints(Vector3 from, Vector3 to, List<Vector3> route, int index)
    {
        // If either end is off the ground (a platform, bridge or tunnel mouth), the segment is
        // kept as a straight line.
        if (!IsOnGround(from) || !IsOnGround(to)) return 0;

        float flat = new Vector2(to.x - from.x, to.z - from.z).magnitude;
        // A flat distance of 9 m with a 2 m step gives 4 parts and 3 inner points; fewer than 2
        // parts leave no inner point.
        int parts = Mathf.FloorToInt(flat / slopeStep);
        if (parts < 2) return 0;

        // The straight line is left alone when it stays close to the ground everywhere, or when
        // it leaves the ground too far somewhere (a bridge or a tunnel).
        float maxGap = 0f;
        for (int k = 1; k < parts; k++)
        {
            Vector3 p = Vector3.Lerp(from, to, (float)k / parts);
            maxGap = Mathf.Max(maxGap, Mathf.Abs(HeightAt(p.x, p.z) - p.y));
        }
        // With the defaults of 0.3 and 3, a largest gap of 1 m adds points, while a gap of 0.2 m
        // or 4 m leaves the segment alone.
        if (maxGap <= slopeTolerance || maxGap > slopeMaxGap) return 0;

        for (int k = 1; k < parts; k++)
        {
            Vector3 p = Vector3.Lerp(from, to, (float)k / parts);
            p.y = HeightAt(p.x, p.z);
            // index + k - 1 keeps the new points in order and places them just before the
            // segment's end point, which moves on by one with each insert.
            route.Insert(index + k - 1, p);
        }
        return parts - 1;
    }

    private bool IsOnGround(Vector3 point)
    {
        // With a tolerance of 0.5, a point at y 10.4 over ground at 10 counts as on the ground; a
        // point at y 10.6 does not.
        return Contains(point.x, point.z) && Mathf.Abs(HeightAt(point.x, point.z) - point.y) <= groundTolerance;
    }
}
