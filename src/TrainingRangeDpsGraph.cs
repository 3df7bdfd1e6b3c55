/*
 * Keeps a fixed-size ring of DPS samples and draws them as a UI mesh that scrolls from right to
 * left, with the newest value at the right edge. Feed keeps at most one value per sampleInterval
 * and hands it to Push. Push stores the value, recomputes the vertical scale from the current
 * maximum and marks the mesh dirty. OnPopulateMesh then rebuilds the grid, the shaded area and the
 * line from oldest to newest through SampleAt and Point. EnsureBuffer drops every stored sample
 * whenever it resizes the ring.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 「今の DPS の折れ線ぐらふ」（射撃練習場のみ）。
///
/// 何秒を横軸の「長さ」にするかは <see cref="windowSeconds"/>（仮置き）で決める。
/// 作り付け式の <see cref="MaskableGraphic"/> で、値を入れるたびに形を作り直す。
///
/// メモ：
///   ・値は <see cref="Feed"/> で入れた順に並べ、新しいものを右に出す（折れ線が
///     右へ流れる）。<see cref="sampleInterval"/> ごとに 1 つ覚える。
///   ・縦はなにも入れていない時は 0〜<see cref="minScale"/>、一番大きい値が出たら、
///     その <see cref="headroom"/> 倍を上端にする。上端の値は <see cref="scaleLabel"/>
///     に毎回書く。
///   ・線にして、その下はうすく色を乗せる。横の目盛りの線をうすく足す。
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public class TrainingRangeDpsGraph : MaskableGraphic
{
    [Tooltip("上端の値を書く文字(無くてもよい)")]
    [SerializeField] private TMPro.TMP_Text scaleLabel;

    [Tooltip("グラフに出す時間の長さ(秒)。仮置き")]
    [SerializeField] [Min(1f)] private float windowSeconds = 30f;
    [Tooltip("値を1つ覚える間隔(秒)。仮置き")]
    [SerializeField] [Min(0.05f)] private float sampleInterval = 0.5f;
    [Tooltip("縦の目盛りの最小の高さ(DPS)。まだ撃っていない時に、0 の線がまん中に来ないように")]
    [SerializeField] [Min(1f)] private float minScale = 10f;
    [Tooltip("一番大きい値の上に空けるすき間(1.2 なら 2割増しを上端にする)")]
    [SerializeField] [Min(1f)] private float headroom = 1.2f;
    [SerializeField] [Min(0.5f)] private float lineThickness = 2f;
    [SerializeField] private Color lineColor = new Color(1f, 0.69f, 0.20f, 1f);
    [SerializeField] private Color fillColor = new Color(1f, 0.69f, 0.20f, 0.22f);
    [SerializeField] private Color gridColor = new Color(1f, 1f, 1f, 0.07f);
    [Tooltip("横の目盛りの線の本数(上端と下端は除く)")]
    [SerializeField] [Min(0)] private int gridLines = 3;

    // 値の輪（newest が一番新しい値の位置）
    private float[] samples = new float[0];
    /// <summary>
    /// count is the number of valid samples, at most samples.Length. newest is the slot of the last
    /// pushed value and starts at 0, so the first push lands in slot 1.
    /// </summary>
    private int count;
    private int newest;
    /// <summary>
    /// Seconds left until the next value is kept; at 0 or below, the next Feed stores one.
    /// </summary>
    private float timer;
    private float scale;

    /// <summary>いま描いている縦の上端の値（上の文字に出しているのと同じ値）。</summary>
    public float Scale => scale;

    protected override void Awake()
    {
        base.Awake();
        EnsureBuffer();
        // The graph only displays data, so it must not catch clicks meant for the UI behind it.
        raycastTarget = false;
    }

    /// <summary>値を入れる（入れた順に右へ流れる。間を開けずに入れること）。</summary>
    public void Feed(float value, float deltaTime)
    {
        timer -= deltaTime;
        if (timer > 0f) return;
        timer += sampleInterval;
        // After a long frame, timer 0.2 minus deltaTime 1.3 plus 0.5 gives -0.6. It is clamped so
        // only one sample is stored instead of several owed ones, and the next Feed stores again.
        if (timer < 0f) timer = 0f;   // 重くて大きく進んだ時は今の値を置いて詰める

        // Negative input is stored as 0 so the shaded area never goes below the bottom edge.
        Push(Mathf.Max(0f, value));
    }

    /// <summary>空にする（リセット）。</summary>
    public void Clear()
    {
        count = 0;
        newest = 0;
        timer = 0f;
        UpdateScale();
        SetVerticesDirty();
    }

    private void Push(float value)
    {
        EnsureBuffer();
        // The slot is advanced before writing. Once the ring is full, this overwrites the oldest
        // value, which sits in the slot just after the previous newest.
        newest = (newest + 1) % samples.Length;
        samples[newest] = value;
        count = Mathf.Min(count + 1, samples.Length);

        UpdateScale();
        SetVerticesDirty();
    }

    private void EnsureBuffer()
    {
        // One slot per interval plus one, so both ends of the window have a point: 30 / 0.5 = 60,
        // plus 1 gives 61. The minimum of 2 lets a line be drawn.
        int want = Mathf.Max(2, Mathf.RoundToInt(windowSeconds / sampleInterval) + 1);
        // Changing windowSeconds or sampleInterval at run time changes the wanted size and
        // discards all stored samples.
        if (samples.Length == want) return;
        samples = new float[want];
        count = 0;
        newest = 0;
    }

    /// <summary>いま持っている値のうちの最大から縦の上端を決め、上の文字に書く。</summary>
    private void UpdateScale()
    {
        float top = 0f;
        for (int i = 0; i < count; i++)
            top = Mathf.Max(top, SampleAt(i));
        // A highest sample of 50 with headroom 1.2 gives a top of 60. With no samples, top is 0,
        // so the scale falls back to minScale.
        scale = Mathf.Max(minScale, top * headroom);

        if (scaleLabel != null)
            scaleLabel.text = scale.ToString("F0");
    }

    /// <summary>古い順 i 番目（0 が一番古い）の値。</summary>
    private float SampleAt(int i)
    {
        // The oldest sample sits count-1 slots before newest. With 61 slots, newest 1 and count
        // 61, i = 0 gives -59; C# % keeps it negative, so the next line wraps it to 2.
        int index = (newest - (count - 1) + i) % samples.Length;
        if (index < 0) index += samples.Length;
        return samples[index];
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = GetPixelAdjustedRect();

        // 横の目盛りの線（上端と下端には足さない）
        for (int i = 1; i <= gridLines; i++)
        {
            // Lines are evenly spaced inside the rect, so 3 lines sit at 25, 50 and 75 percent of
            // the height, each as a 1-pixel band.
            float y = r.yMin + r.height * i / (gridLines + 1);
            AddQuad(vh,
                new Vector2(r.xMin, y - 0.5f), new Vector2(r.xMax, y - 0.5f),
                new Vector2(r.xMax, y + 0.5f), new Vector2(r.xMin, y + 0.5f),
                gridColor, gridColor);
        }

        // The grid is still drawn when there is nothing to plot.
        if (count < 2 || scale <= 0f) return;

        // 横は、持っている値の数が埋める範囲にする（まだ流れだしたばかりの時も、
        // 右端から出す）
        float step = r.width / (samples.Length - 1);
        float firstX = r.xMax - step * (count - 1);

        Color fill = fillColor;     // 線の下の色（一番下は透明）
        // Each fill quad has transparent bottom vertices and fillColor on top, giving a fade down
        // to the bottom edge.
        fill.a = 0f;

        Vector2 before = Point(r, firstX, SampleAt(0));
        for (int i = 1; i < count; i++)
        {
            Vector2 after = Point(r, firstX + step * i, SampleAt(i));

            // 線の下（0=一番下〜線）
            AddQuad(vh,
                new Vector2(before.x, r.yMin), new Vector2(after.x, r.yMin), after, before,
                fill, fillColor);

            // 線（線分ごとに太さを付けた四角で描く）
            Vector2 dir = (after - before).normalized;
            // The normal is the segment's perpendicular scaled to half the thickness, so each
            // segment becomes its own quad centred on the line.
            Vector2 normal = new Vector2(-dir.y, dir.x) * (lineThickness * 0.5f);
            AddQuad(vh,
                before - normal, after - normal, after + normal, before + normal,
                lineColor, lineColor);

            before = after;
        }
    }

    private Vector2 Point(Rect rect, float x, float value)
    {
        // Maps 0..scale onto bottom..top of the rect; values above scale are clamped to the top.
        return new Vector2(x, rect.yMin + rect.height * Mathf.Clamp01(value / scale));
    }

    /// <summary>四角の面を 2 枚の三角ポリゴンで足す。a,b が下の辺、c,d が上の辺。</summary>
    private static void AddQuad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d,
                                Color bottom, Color top)
    {
        int v = vh.currentVertCount;
        vh.AddVert(a, bottom, Vector2.zero);
        vh.AddVert(b, bottom, Vector2.zero);
        vh.AddVert(c, top, Vector2.zero);
        vh.AddVert(d, top, Vector2.zero);
        // The two triangles a-b-c and a-c-d share the a-c diagonal. The indices are offsets from
        // the vertex count before these four were added.
        vh.AddTriangle(v, v + 1, v + 2);
        vh.AddTriangle(v, v + 2, v + 3);
    }
}
