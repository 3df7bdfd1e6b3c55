/*
 * Marks UI objects as tutorial highlight targets and finds them again at runtime. Each enabled
 * anchor adds itself to a static list and removes itself on disable. Mark attaches an anchor from
 * code without duplicating a target on the same object. MarkArea builds an unmarked rect spanning
 * two siblings and marks it. FindRect returns the matching anchor that comes first in reading
 * order.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// チュートリアルが「ここを見せる」印。指す物(TutorialHighlightTarget)を持つだけの、
/// 中身のない目印。
/// </summary>
public class TutorialAnchor : MonoBehaviour
{
    [Tooltip("この物を、どの「指す物」として扱うか")]
    [SerializeField] private TutorialHighlightTarget target;

    public TutorialHighlightTarget Target => target;

    /// <summary>
    /// Holds only enabled anchors; OnEnable adds them and OnDisable removes them.
    /// </summary>
    private static readonly List<TutorialAnchor> active = new List<TutorialAnchor>();

    // 再生のたびに空にする(前の再生の印を引きずらないように)
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // SubsystemRegistration runs before the first scene loads, so the list is empty before any
        // anchor adds itself.
        active.Clear();
    }

    private void OnEnable()
    {
        // Guards against adding the same anchor twice if OnEnable runs again without an OnDisable
        // between.
        if (!active.Contains(this)) active.Add(this);
    }

    private void OnDisable()
    {
        active.Remove(this);
    }

    // コードから印を付ける。target が None なら何もしない。同じ印がもう付いていれば足さない
    public static void Mark(Component part, TutorialHighlightTarget target)
    {
        if (part == null || target == TutorialHighlightTarget.None) return;
        // Duplicates are checked per target, so one object can carry anchors for several different
        // targets.
        foreach (var existing in part.GetComponents<TutorialAnchor>())
            if (existing.target == target) return;
        // OnEnable registers the anchor before target is assigned; this works because FindRect
        // reads target only at lookup time.
        part.gameObject.AddComponent<TutorialAnchor>().target = target;
    }

    // 同じ親を持つ first と last を囲む枠を、その親の下に areaName で作って印を付ける。
    // 同じ名の枠がもうあれば、その枠に印を付けるだけ。
    // padLeft(px):枠の左端を、この分だけ広げる
    public static void MarkArea(RectTransform first, RectTransform last, TutorialHighlightTarget target, string areaName, float padLeft = 0f)
    {
        // Works only when both rects share the same RectTransform parent; otherwise nothing
        // happens.
        if (first == null || last == null || first.parent as RectTransform is not RectTransform parent || last.parent != parent) return;
        // An area found by name keeps its old size and position; it is only marked, not measured
        // again.
        var existing = parent.Find(areaName);
        if (existing != null)
        {
            Mark(existing, target);
            return;
        }
        var corners = new Vector3[4];
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
        foreach (var child in new[] { first, last })
        {
            child.GetWorldCorners(corners);
            for (int i = 0; i < corners.Length; i++)
            {
                // Corners are brought into the parent's local space, so the bounds and the new
                // area share one coordinate system.
                Vector2 p = parent.InverseTransformPoint(corners[i]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }
        // Only the left edge moves; e.g. min.x -100 with padLeft 20 becomes -120, widening the
        // area by 20 and shifting its centre 10 to the left.
        min.x -= padLeft;
        var go = new GameObject(areaName, typeof(RectTransform));
        var area = (RectTransform)go.transform;
        area.SetParent(parent, false);
        area.anchorMin = new Vector2(0.5f, 0.5f);
        area.anchorMax = new Vector2(0.5f, 0.5f);
        area.pivot = new Vector2(0.5f, 0.5f);
        area.sizeDelta = max - min;
        // With centred anchors and pivot, size and centre come straight from the bounds; e.g. min
        // (-100,-20) and max (100,40) give size (200,60) at centre (0,10).
        area.localPosition = (min + max) * 0.5f;
        Mark(area, target);
    }

    // 有効な印のうち、指す物が一致する RectTransform を返す(複数あれば読む順で前のもの)
    public static RectTransform FindRect(TutorialHighlightTarget target)
    {
        RectTransform best = null;
        // 破棄済みの印と、RectTransform を持たない印は数えない
        for (int i = 0; i < active.Count; i++)
        {
            var anchor = active[i];
            // The null check also catches anchors already destroyed, through Unity's object
            // comparison.
            if (anchor == null || anchor.target != target) continue;
            if (anchor.transform is not RectTransform rect) continue;
            // Compares world-space pivot positions, so rects under different parents can still be
            // ordered.
            if (best == null || IsBefore(rect.position, best.position)) best = rect;
        }
        return best;
    }

    // 読む順に「前」なほうを取る(画面上の高い場所を先に・同じ段なら左を先に)
    private static bool IsBefore(Vector3 a, Vector3 b)
    {
        // Heights within 1 unit count as the same row; e.g. y 300 vs 300.5 falls back to the left
        // one, while y 300 vs 250 picks the higher one.
        if (Mathf.Abs(a.y - b.y) > 1f) return a.y > b.y;
        return a.x < b.x;
    }
}
