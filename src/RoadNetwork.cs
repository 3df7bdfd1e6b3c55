/*
 * Holds a road graph of points and two-way links, and answers queries toward each defense base or
 * the HQ: nearest point, road distance and routes. It also lets links inside a box be closed or
 * reopened. BuildTables turns the serialized arrays into adjacency lists, a grid of 8 m cells and
 * empty per-target distance slots; it runs on enable, after SetData and whenever blocking changes.
 * Distance and shortest-path queries reuse one lazily computed Dijkstra field per target, while
 * TryAppendRoute reruns Dijkstra on every call with random per-segment scales. All queries share
 * one heap and one set of scratch arrays across calls.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 敵の道。「道の点」と「つながり」の表だけ(ゲームの中で作ったものを SetData で入れる)。
/// 点は、世界の決まった間隔の網の目(8 m ごと)に分けて、近い点を探す。点と点の間はまっすぐ。
/// 道のりはつながりの長さ。敵ごとにかける 1.0-1.3 倍のランダムな倍率は区間ごとで、HQ・拠点の階段の下の点から逆向きに解く。
/// 範囲の中のつながりは、通れなくできる(建屋を建てた/壊したとき)。
/// </summary>
public class RoadNetwork : MonoBehaviour
{
    /// <summary>今動いている道。なければ null。</summary>
    public static RoadNetwork Current { get; private set; }

    /// <summary>
    /// Indices into this array are the node numbers used by links, baseNodes and headquartersNode.
    /// </summary>
    [Tooltip("道の点(ワールド座標。高さ込み)。IceRidgeBaseLayout が作る")]
    [SerializeField] private Vector3[] nodes = new Vector3[0];
    [Tooltip("つながっている点の番号の組(両方向に歩ける)")]
    [SerializeField] private Vector2Int[] links = new Vector2Int[0];
    /// <summary>
    /// Links without an entry here fall back to segment 0; the largest segment number plus one sets
    /// how many random scales each route draws.
    /// </summary>
    [Tooltip("つながりごとの区間の番号(同じ道の一続きは同じ番号)。敵ごとのランダムな倍率を、区間ごとにかけるため。Links と同じ数")]
    [SerializeField] private int[] linkSegments = new int[0];
    [Tooltip("道につながる拠点")]
    [SerializeField] private DefenseBase[] bases = new DefenseBase[0];
    /// <summary>
    /// Paired with bases by index, so baseNodes[i] belongs to bases[i]; an out-of-range node makes
    /// that base unreachable.
    /// </summary>
    [Tooltip("拠点の、敵の側(+Z)の階段の下の点の番号。Bases と同じ数")]
    [SerializeField] private int[] baseNodes = new int[0];
    [Tooltip("HQ の階段の下の点の番号")]
    [SerializeField] private int headquartersNode = -1;
    /// <summary>
    /// Each segment gets a scale drawn between 1 and this value on every TryAppendRoute call, so at
    /// 1 every link keeps its plain length.
    /// </summary>
    [Tooltip("敵ごとに、区間の道のりにかけるランダムな倍率の上限(1 = いつも一番短い道)。仮置き:1.3")]
    [SerializeField, Range(1f, 2f)] private float routeVariety = 1.3f;

    public int NodeCount => nodes.Length;
    public System.Collections.Generic.IReadOnlyList<Vector3> Nodes => nodes;
    public System.Collections.Generic.IReadOnlyList<Vector2Int> Links => links;
    /// <summary>
    /// Increments only when a blocking call actually changes a link, so a stored copy that differs
    /// means the graph changed since it was read.
    /// </summary>
    public int Version => version;

    private const float CellSize = 8f;

    /// <summary>
    /// Built only from valid, unblocked links; each link appears in both endpoints' lists with its
    /// straight 3D length.
    /// </summary>
    private List<(int, float, int)>[] neighbors; // (相手, 道のり, 区間番号)
    /// <summary>
    /// The extra last slot is for the HQ; slots stay null until first requested and are discarded
    /// by every BuildTables.
    /// </summary>
    private float[][] distanceFields;            // [拠点][点] → そこまでの道のり(最後は HQ)
    private int segmentCount;
    /// <summary>
    /// Together with previous, receives the scaled Dijkstra result of TryAppendRoute; both are
    /// sized to the node count in BuildTables.
    /// </summary>
    private float[] work;
    // TryAppendRoute の作業用。
    private readonly List<int> pathNodes = new List<int>();
    /// <summary>
    /// Length is segmentCount but at least 1; it is refilled with random scales at the start of
    /// each TryAppendRoute.
    /// </summary>
    private float[] segmentScale;
    private int[] previous;
    /// <summary>
    /// Kept across BuildTables while the link count stays the same, so SetData with an equally long
    /// link array keeps the old blocked flags.
    /// </summary>
    private bool[] linkBlocked;                  // 通れなくしたつながり(Links と同じ数)
    private int version;
    private readonly MinHeap heap = new MinHeap();
    private readonly Dictionary<Vector2Int, List<int>> cells = new Dictionary<Vector2Int, List<int>>();

    /// <summary>
    /// Clears Current when play starts without a domain reload, so an instance from the previous
    /// session is not left in place.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Current = null;
    }

    private void OnEnable()
    {
        Current = this;
        BuildTables();
    }

    private void OnDisable()
    {
        // Only clears Current if it still points here, so disabling an older instance does not
        // unset a newer one.
        if (Current == this) Current = null;
    }

    /// <summary>道の表を入れ替えて、引くための表を作り直す。</summary>
    public void SetData(Vector3[] newNodes, Vector2Int[] newLinks, int[] newSegments, DefenseBase[] newBases, int[] newBaseNodes, int newHeadquartersNode)
    {
        // The arrays are stored by reference, not copied, so later edits by the caller only take
        // effect after the tables are rebuilt.
        nodes = newNodes;
        links = newLinks;
        linkSegments = newSegments;
        bases = newBases;
        baseNodes = newBaseNodes;
        headquartersNode = newHeadquartersNode;
        BuildTables();
    }

    private void BuildTables()
    {
        int count = nodes != null ? nodes.Length : 0;
        neighbors = new List<(int, float, int)>[count];
        for (int i = 0; i < count; i++)
            neighbors[i] = new List<(int, float, int)>(2);

        int linkCount = links != null ? links.Length : 0;
        // Blocked flags are kept unless the link count changes, because a rebuild after blocking
        // must still leave those links out.
        if (linkBlocked == null || linkBlocked.Length != linkCount)
            linkBlocked = new bool[linkCount];

        segmentCount = 0;
        for (int i = 0; links != null && i < links.Length; i++)
        {
            int nodeA = links[i].x;
            int nodeB = links[i].y;
            // Out-of-range, self and blocked links are skipped, but i still follows links, so
            // linkBlocked stays indexed by link.
            if (nodeA < 0 || nodeB < 0 || nodeA >= count || nodeB >= count || nodeA == nodeB || linkBlocked[i]) continue;
            int segment = linkSegments != null && i < linkSegments.Length ? linkSegments[i] : 0;
            // For example, segments 0, 0 and 3 give segmentCount 4, so scales for segments 1 and 2
            // are drawn but never read.
            segmentCount = Mathf.Max(segmentCount, segment + 1);
            float length = Vector3.Distance(nodes[nodeA], nodes[nodeB]);
            neighbors[nodeA].Add((nodeB, length, segment));
            neighbors[nodeB].Add((nodeA, length, segment));
        }

        // Each node goes into the 8 m cell of its x and z; height is ignored for bucketing.
        cells.Clear();
        for (int i = 0; i < count; i++)
        {
            Vector2Int cell = CellOf(nodes[i]);
            if (!cells.TryGetValue(cell, out List<int> list))
            {
                list = new List<int>();
                cells[cell] = list;
            }
            list.Add(i);
        }

        // Fresh null slots mean every cached field is recomputed after any rebuild.
        distanceFields = new float[(bases != null ? bases.Length : 0) + 1][];
        work = new float[count];
        previous = new int[count];
        segmentScale = new float[Mathf.Max(1, segmentCount)];
    }

    /// <summary>両端が範囲の中にあるつながりを、通れなく(または通れるように)する。変わった数を返す。</summary>
    public int SetLinksBlockedInBounds(Bounds bounds, bool blocked)
    {
        EnsureTables();
        int changed = 0;
        for (int i = 0; links != null && i < links.Length; i++)
        {
            int nodeA = links[i].x;
            int nodeB = links[i].y;
            if (nodeA < 0 || nodeB < 0 || nodeA >= nodes.Length || nodeB >= nodes.Length) continue;
            // Both ends must be inside the box; a link crossing its edge keeps its state.
            if (!bounds.Contains(nodes[nodeA]) || !bounds.Contains(nodes[nodeB])) continue;
            if (linkBlocked[i] == blocked) continue;
            linkBlocked[i] = blocked;
            changed++;
        }
        // Rebuilding drops the cached distance fields so later queries see the new graph; nothing
        // is rebuilt when no flag changed.
        if (changed > 0)
        {
            BuildTables();
            version++;
        }
        return changed;
    }

    /// <summary>両端が範囲の中にある、通れなくしたつながりの数。</summary>
    public int CountBlockedLinksInBounds(Bounds bounds)
    {
        EnsureTables();
        int count = 0;
        for (int i = 0; links != null && i < links.Length; i++)
        {
            int nodeA = links[i].x;
            int nodeB = links[i].y;
            if (nodeA < 0 || nodeB < 0 || nodeA >= nodes.Length || nodeB >= nodes.Length) continue;
            if (linkBlocked[i] && bounds.Contains(nodes[nodeA]) && bounds.Contains(nodes[nodeB])) count++;
        }
        return count;
    }

    private void EnsureTables()
    {
        // Lets queries run even when neither OnEnable nor SetData has built the tables yet.
        if (neighbors == null || distanceFields == null) BuildTables();
    }

    private int TargetIndex(DefenseBase targetBase)
    {
        EnsureTables();
        if (bases == null) return -1;
        for (int i = 0; i < bases.Length; i++)
        {
            // Returns -1 for a base not in the list, which TargetNode turns into -1 as well.
            if (bases[i] == targetBase) return i;
        }
        return -1;
    }

    // 番号が拠点の数なら HQ。
    private int TargetNode(int targetIndex)
    {
        if (targetIndex < 0) return -1;
        // Index equal to bases.Length selects the HQ; for example, with two bases, index 2 reads
        // headquartersNode.
        int node = targetIndex < bases.Length ? baseNodes[targetIndex] : headquartersNode;
        if (node < 0 || node >= nodes.Length) return -1;
        return node;
    }

    /// <summary>
    /// Passes the HQ index, which is 0 when bases is null.
    /// </summary>
    public bool HasHeadquarters => TargetNode(bases != null ? bases.Length : 0) >= 0;

    public bool HasBase(DefenseBase defenseBase)
    {
        return TargetNode(TargetIndex(defenseBase)) >= 0;
    }

    public bool TryGetBaseNode(DefenseBase defenseBase, out Vector3 point)
    {
        int node = TargetNode(TargetIndex(defenseBase));
        point = node >= 0 ? nodes[node] : Vector3.zero;
        return node >= 0;
    }

    /// <summary>一番近い道の点。まわりの網の目だけを探し、なければ全部の点から探す。</summary>
    public int FindNearestNode(Vector3 position)
    {
        EnsureTables();
        int best = -1;
        float bestDistance = float.MaxValue;
        Vector2Int cell = CellOf(position);
        // Only the 3×3 block of cells around the position is checked, so the pick is the nearest
        // node among those cells.
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!cells.TryGetValue(new Vector2Int(cell.x + dx, cell.y + dz), out List<int> list)) continue;
                foreach (int i in list) Consider(i, position, ref best, ref bestDistance);
            }
        }
        // Scans all nodes only when all nine cells are empty; -1 comes back only when there are no
        // nodes.
        if (best < 0)
        {
            for (int i = 0; i < nodes.Length; i++) Consider(i, position, ref best, ref bestDistance);
        }
        return best;
    }

    // 高さの差は、横の差の 2 倍に見る。
    private void Consider(int i, Vector3 position, ref int best, ref float bestDistance)
    {
        Vector3 d = nodes[i] - position;
        // Squared distance with height weighted four times, so 1 m of height counts like 2 m
        // sideways; d = (3, 1, 0) gives 9 + 4 = 13.
        float distance = d.x * d.x + d.z * d.z + d.y * d.y * 4f;
        if (distance < bestDistance)
        {
            bestDistance = distance;
            best = i;
        }
    }

    private static Vector2Int CellOf(Vector3 position)
    {
        // FloorToInt keeps negative coordinates in their own cells: x = -0.5 maps to cell -1, not
        // 0.
        return new Vector2Int(Mathf.FloorToInt(position.x / CellSize), Mathf.FloorToInt(position.z / CellSize));
    }

    /// <summary>その位置から拠点(null なら HQ)までの道のり。一番近い点までは水平の直線で足す。</summary>
    public bool TryGetRoadDistance(Vector3 position, DefenseBase targetBase, out float distance)
    {
        distance = float.MaxValue;
        int index = targetBase != null ? TargetIndex(targetBase) : (bases != null ? bases.Length : 0);
        int target = TargetNode(index);
        int start = FindNearestNode(position);
        if (target < 0 || start < 0) return false;

        float[] field = GetDistanceField(index, target);
        // Infinity means the nearest node has no unblocked path to the target.
        if (float.IsInfinity(field[start])) return false;

        Vector3 node = nodes[start];
        // The gap to the nearest node is measured flat; a field value of 40 with the node 3 m east
        // and 4 m north gives 45.
        distance = field[start] + Mathf.Sqrt((node.x - position.x) * (node.x - position.x) + (node.z - position.z) * (node.z - position.z));
        return true;
    }

    private float[] GetDistanceField(int index, int target)
    {
        if (distanceFields[index] != null) return distanceFields[index];
        float[] field = new float[nodes.Length];
        // Runs from the target outward over undirected links, so field[n] is the unscaled distance
        // from node n to the target.
        RunDijkstra(target, -1, field, null, null);
        distanceFields[index] = field;
        return field;
    }

    /// <summary>
    /// Fills distance with the cheapest cost from source; from, when given, gets predecessors, and
    /// scale, when given, multiplies each link by its segment's factor.
    /// </summary>
    private void RunDijkstra(int source, int stopAt, float[] distance, int[] from, float[] scale)
    {
        for (int i = 0; i < distance.Length; i++)
        {
            distance[i] = float.PositiveInfinity;
            if (from != null) from[i] = -1;
        }
        heap.Clear();
        distance[source] = 0f;
        heap.Push(source, 0f);

        while (heap.Count > 0)
        {
            heap.Pop(out int node, out float key);
            // The heap holds duplicates instead of updating keys; an entry whose key is above the
            // node's settled distance is stale and skipped.
            if (key > distance[node]) continue;
            // Stops as soon as stopAt is settled; the predecessors on its path are already final
            // at that point.
            if (node == stopAt) return;

            List<(int, float, int)> list = neighbors[node];
            for (int i = 0; i < list.Count; i++)
            {
                (int other, float length, int segment) = list[i];
                float cost = scale != null ? length * scale[segment] : length;
                float next = key + cost;
                if (next < distance[other])
                {
                    distance[other] = next;
                    if (from != null) from[other] = node;
                    heap.Push(other, next);
                }
            }
        }
    }

    /// <summary>出発点から拠点(null なら HQ)までの道の点を足す。区間ごとにランダムな倍率をかけるので、敵ごとに道が少し変わる。</summary>
    public bool TryAppendRoute(Vector3 start, DefenseBase targetBase, List<Vector3> route)
    {
        int index = targetBase != null ? TargetIndex(targetBase) : (bases != null ? bases.Length : 0);
        int target = TargetNode(index);
        int startNode = FindNearestNode(start);
        if (target < 0 || startNode < 0) return false;

        // Scales are redrawn per call, so two enemies from the same spot can take different
        // routes.
        for (int i = 0; i < segmentScale.Length; i++) segmentScale[i] = Random.Range(1f, routeVariety);
        // Searching from the target and stopping at the start makes previous lead from the start
        // toward the target, which gives the route in walking order.
        RunDijkstra(target, startNode, work, previous, segmentScale);
        if (float.IsInfinity(work[startNode])) return false;

        pathNodes.Clear();
        // safe caps the walk at the node count plus one.
        int at = startNode, safe = nodes.Length + 1;
        while (at >= 0 && safe-- > 0)
        {
            pathNodes.Add(at);
            if (at == target) break;
            at = previous[at];
        }

        // 出発点が最初の点より先にあるなら、最初の点へは戻らない。
        int first = 0;
        if (pathNodes.Count >= 2)
        {
            Vector3 q = nodes[pathNodes[0]];
            Vector3 dq = nodes[pathNodes[1]] - q;
            // A positive dot product means the start lies past the nearest node toward the second;
            // with nodes at x=0 and x=8 and a start at x=2, the first node is dropped.
            if (dq.sqrMagnitude > 1e-4f && Vector3.Dot(start - q, dq) > 0f) first = 1;
        }
        // Appends without clearing route, so points already in it stay in front.
        for (int i = first; i < pathNodes.Count; i++)
            route.Add(nodes[pathNodes[i]]);
        return true;
    }

    /// <summary>出発点から拠点(null なら HQ)までの一番短い道の点(倍率なし)。</summary>
    public bool TryGetShortestPath(Vector3 start, DefenseBase targetBase, List<Vector3> result)
    {
        result.Clear();
        int index = targetBase != null ? TargetIndex(targetBase) : (bases != null ? bases.Length : 0);
        int target = TargetNode(index);
        int at = FindNearestNode(start);
        if (target < 0 || at < 0) return false;

        float[] field = GetDistanceField(index, target);
        if (float.IsInfinity(field[at])) return false;

        // Walks downhill on the cached field instead of stored predecessors, picking at each step
        // a lower-valued neighbor with the smallest field plus link length.
        int safe = nodes.Length + 1;
        while (safe-- > 0)
        {
            result.Add(nodes[at]);
            if (at == target) return true;

            int next = -1;
            float best = float.PositiveInfinity;
            foreach ((int other, float length, int) item in neighbors[at])
            {
                int other = item.other;
                float total = field[other] + item.length;
                if (field[other] < field[at] && total < best)
                {
                    best = total;
                    next = other;
                }
            }
            // With no lower neighbor the walk ends with false and leaves the points gathered so
            // far in result.
            if (next < 0) return false;
            at = next;
        }
        return false;
    }

    private void OnDrawGizmosSelected()
    {
        if (nodes == null || links == null) return;
        Gizmos.color = new Color(1.0f, 0.6f, 0.1f, 0.9f);
        foreach (Vector2Int l in links)
        {
            if (l.x < 0 || l.y < 0 || l.x >= nodes.Length || l.y >= nodes.Length) continue;
            // Draws every link, blocked ones included, raised 0.3 m.
            Gizmos.DrawLine(nodes[l.x] + Vector3.up * 0.3f, nodes[l.y] + Vector3.up * 0.3f);
        }
    }

    /// <summary>
    /// Binary min-heap on key stored in a flat list, where the children of i are 2i+1 and 2i+2.
    /// </summary>
    private sealed class MinHeap
    {
        private readonly List<(int, float)> items = new List<(int, float)>(256);

        public int Count => items.Count;

        public void Clear()
        {
            items.Clear();
        }

        public void Push(int node, float key)
        {
            items.Add((node, key));
            int i = items.Count - 1;
            // Sift-up moves larger parents down into the gap and writes the new item once at its
            // final slot.
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (items[parent].Item2 <= key) break;
                items[i] = items[parent];
                i = parent;
            }
            items[i] = (node, key);
        }

        public void Pop(out int node, out float key)
        {
            (int, float) top = items[0];
            node = top.Item1;
            key = top.Item2;
            (int, float) last = items[items.Count - 1];
            items.RemoveAt(items.Count - 1);
            if (items.Count == 0) return;

            int i = 0;
            while (true)
            {
                int child = i * 2 + 1;
                if (child >= items.Count) break;
                int right = child + 1;
                if (right < items.Count && items[right].Item2 < items[child].Item2) child = right;
                if (items[child].Item2 >= last.Item2) break;
                items[i] = items[child];
                i = child;
            }
            items[i] = last;
        }
    }
}
