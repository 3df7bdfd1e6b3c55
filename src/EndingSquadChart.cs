/*
 * Shows a roster of marks for the ending. Each index ties together a slot (or a fixed label key),
 * a dot renderer and a name label, so the four lists must stay in step. Apply takes one state per
 * index, rewrites label text only when what it shows changes, and lights live marks. It blinks
 * marks that are being lost, hides finished ones and updates the alive/total counter.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 人の数の図。印がつながる役(甲板の子)と、役につながらない決まった名前の印を並べて、
/// やられていない子は生きている色でついて、やられていく子は点滅しながら消える。
/// 名前の文字も色に合わせる。
/// 残りの人の数(「4/6」)を置いた時は、その数字と、残り1人になったら赤い色を付ける
/// </summary>
public class EndingSquadChart : MonoBehaviour
{
    [Tooltip("印がつながる役(甲板の子)。番号は、点滅のクリップの印の番号")]
    [SerializeField] private List<EndingActorSlot> slots = new List<EndingActorSlot>();
    [Tooltip("光るひし形(slots と同じ順)")]
    [SerializeField] private List<Renderer> dots = new List<Renderer>();
    [Tooltip("子の名前(slots と同じ順)")]
    [SerializeField] private List<TextMeshPro> labels = new List<TextMeshPro>();
    [Tooltip("【EK-1】役につながらない、決まった名前の印の文字のキー(表「UI」。例 ending.chart.commander)。役の印は空(slots と同じ順)")]
    [SerializeField] private List<string> fixedLabelKeys = new List<string>();
    [Tooltip("残っている印の数(「4/6」の形)")]
    [SerializeField] private TextMeshPro counter;
    [Tooltip("生きている子の印の色(明るさが 1 を超えると、光のにじみで光って見える)。仮置き")]
    [SerializeField, ColorUsage(false, true)] private Color liveColor = new Color(0.45f, 1.1f, 2.2f, 1f);
    [Tooltip("やられた子の印の、点滅の色。仮置き")]
    [SerializeField, ColorUsage(false, true)] private Color lostColor = new Color(2.6f, 0.15f, 0.12f, 1f);
    [Tooltip("消える間に、何回点滅するか。仮置き")]
    [SerializeField, Min(1)] private int blinkCount = 4;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>役につながる印を足す</summary>
    public void AddMark(EndingActorSlot slot, Renderer dot, TextMeshPro label)
    {
        slots.Add(slot);
        dots.Add(dot);
        labels.Add(label);
        // Padding runs after the slot is added. fixedLabelKeys therefore reaches slots.Count - 1,
        // and the key appended next lands at the new mark's index.
        PadFixedKeys();
        fixedLabelKeys.Add(string.Empty);
    }

    /// <summary>役につながらない、決まった名前の印を足す</summary>
    public void AddFixedMark(string labelKey, Renderer dot, TextMeshPro label)
    {
        slots.Add(null);
        dots.Add(dot);
        labels.Add(label);
        PadFixedKeys();
        fixedLabelKeys.Add(labelKey ?? string.Empty);
    }

    // 文字のキーの並びを、足した印の一つ前まで空で埋める
    private void PadFixedKeys()
    {
        while (fixedLabelKeys.Count < slots.Count - 1)
        {
            fixedLabelKeys.Add(string.Empty);
        }
    }

    public int Count => slots.Count;

    private MaterialPropertyBlock block;
    // 印の文字を、同じ中身で書き直さないための控え
    private UnitData[] shownUnits;
    private bool[] fixedShown;
    private int lastAlive = -1;
    private int lastTotal = -1;

    public void SetCounter(TextMeshPro text)
    {
        counter = text;
    }

    /// <summary>
    /// 今の場面での各印の状態(0 はついている、1 はいない、間はちらつく)。
    /// 状態の並びの番号が、印の番号と同じになっている。
    /// 子も決まった名前も無い印は消す
    /// </summary>
    public void Apply(IReadOnlyList<float> states)
    {
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }

        // The caches are rebuilt whenever the slot count changes, which forces every label to be
        // rewritten on this pass.
        if (shownUnits == null || shownUnits.Length != slots.Count)
        {
            shownUnits = new UnitData[slots.Count];
            fixedShown = new bool[slots.Count];
        }

        int total = 0;
        int alive = 0;
        for (int i = 0; i < slots.Count; i++)
        {
            UnitData unit = slots[i] != null ? slots[i].Unit : null;
            string fixedKey = i < fixedLabelKeys.Count ? fixedLabelKeys[i] : null;
            // A mark counts as fixed only when it has no slot and a non-empty key. A slot whose
            // unit is null is hidden and left out of the total.
            bool isFixed = slots[i] == null && !string.IsNullOrEmpty(fixedKey);
            // A missing state counts as 0, so a mark beyond the end of states is shown as alive.
            float state = states != null && i < states.Count ? states[i] : 0f;

            if (unit == null && !isFixed)
            {
                // 出ていない役・無い役の印は消したまま
                Show(i, false);
                continue;
            }

            total++;
            TextMeshPro label = Get(labels, i);
            // A fixed label is written once and never again, even if its key changes later.
            if (isFixed && !fixedShown[i] && label != null)
            {
                fixedShown[i] = true;
                label.text = Loc.Get(fixedKey);
            }
            else if (!isFixed && shownUnits[i] != unit && label != null)
            {
                shownUnits[i] = unit;
                label.text = Loc.GetDisplayName(unit);
            }

            if (state <= 0f)
            {
                alive++;
                Show(i, true);
                Paint(i, liveColor);
            }
            else if (state < 1f)
            {
                // The mark blinks blinkCount times as state goes from 0 to 1 and is visible for
                // the first 55% of each cycle. With blinkCount 4, state 0.3 gives 1.2 (fraction
                // 0.2, visible) and state 0.45 gives 1.8 (fraction 0.8, hidden). A blinking mark
                // still counts as alive.
                Show(i, (Mathf.Repeat(state * blinkCount, 1f) < 0.55f));
                Paint(i, lostColor);
                alive++;
            }
            else
            {
                Show(i, false);
            }
        }

        // The counter text and color are touched only when alive or total changes, and the counter
        // turns red once one or no marks remain.
        if (counter != null && (alive != lastAlive || total != lastTotal))
        {
            lastAlive = alive;
            lastTotal = total;
            counter.text = $"{alive}/{total}";
            counter.color = alive <= 1 ? new Color(1f, 0.3f, 0.25f, 1f) : new Color(0.6f, 0.85f, 1f, 1f);
        }
    }

    private void Show(int index, bool visible)
    {
        Renderer dot = Get(dots, index);
        if (dot != null)
        {
            dot.enabled = visible;
        }

        TextMeshPro label = Get(labels, index);
        if (label != null)
        {
            label.enabled = visible;
        }
    }

    private void Paint(int index, Color color)
    {
        Renderer dot = Get(dots, index);
        if (dot != null)
        {
            dot.GetPropertyBlock(block);
            block.SetColor(BaseColorId, color);
            dot.SetPropertyBlock(block);
        }

        // 名前の文字は、明るさを 1 以下に落として色だけ合わせる(にじみで光らせない)
        TextMeshPro label = Get(labels, index);
        if (label != null)
        {
            // Dividing by the brightest channel, floored at 1, keeps the hue but caps it for text.
            // liveColor (0.45, 1.1, 2.2) becomes about (0.20, 0.50, 1.0).
            float peak = Mathf.Max(1f, Mathf.Max(color.r, Mathf.Max(color.g, color.b)));
            label.color = new Color(color.r / peak, color.g / peak, color.b / peak, 1f);
        }
    }

    private static T Get<T>(List<T> list, int index) where T : class
    {
        // An index past the end of a list yields null, so shorter dot or label lists simply skip
        // those marks.
        return index < list.Count ? list[index] : null;
    }
}
