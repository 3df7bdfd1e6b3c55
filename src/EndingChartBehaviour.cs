/*
 * Playback data for one chart-mark clip: the mark index and the clip's absolute timeline window,
 * which StateAt turns into 0 before, 1 after and a clamped fraction inside.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// 大写しの図の印の選択の中身
/// </summary>
public class EndingChartBehaviour : PlayableBehaviour
{
    public int MarkIndex { get; private set; }
    public double Start { get; private set; }
    public double End { get; private set; }

    public void Init(int markIndex, double start, double end)
    {
        MarkIndex = markIndex;
        Start = start;
        End = end;
    }

    /// <summary>この時刻での、印の出方(0 = 無い、1 = 出ている。クリップの間は途中の値)</summary>
    public float StateAt(double time)
    {
        if (time < Start)
        {
            return 0f;
        }
        // A zero-length or reversed window returns 1 as soon as its start is reached.
        if (time >= End || End <= Start)
        {
            return 1f;
        }
        // クリップの間は、0 と 1 ちょうどにならないよう少し内側に留める
        return Mathf.Clamp((float)((time - Start) / (End - Start)), 1e-3f, 1f - 1e-3f);
    }
}
