/*
 * Each frame builds one value per chart mark from the clips and hands the whole list to the chart.
 * It reads the root timeline time and starts every mark at 0. For each clip, it raises that clip's
 * mark to the clip's StateAt value when higher. Because a passed clip reports 1, its mark stays
 * fully shown afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// 印ごとの出方を求めて図へ渡す。どのクリップも始まっていない印は 0。
/// 同じ印のクリップが重なった時は、いちばん大きい値を取る
/// </summary>
public class EndingChartMixer : PlayableBehaviour
{
    /// <summary>
    /// The list is reused across frames, and its length is rebuilt from chart.Count each frame.
    /// </summary>
    private readonly List<float> states = new();

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        if (playerData is not EndingSquadChart chart)
        {
            return;
        }

        double time = playable.GetGraph().GetRootPlayable(0).GetTime();

        states.Clear();
        for (int i = 0; i < chart.Count; i++)
        {
            states.Add(0f);
        }
        int count = playable.GetInputCount();
        for (int i = 0; i < count; i++)
        {
            var input = (ScriptPlayable<EndingChartBehaviour>)playable.GetInput(i);
            var behaviour = input.GetBehaviour();
            // Out-of-range indices are ignored; for example, index 5 on a chart with 3 marks is
            // skipped.
            if (behaviour == null || behaviour.MarkIndex < 0 || behaviour.MarkIndex >= states.Count)
            {
                continue;
            }
            float state = behaviour.StateAt(time);
            if (state > states[behaviour.MarkIndex])
            {
                states[behaviour.MarkIndex] = state;
            }
        }
        chart.Apply(states);
    }
}
