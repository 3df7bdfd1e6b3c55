/*
 * Timeline mixer that runs each frame and, for every spawned member, picks the covering clip with
 * the latest start at or before the current time, then lets that clip pose the member. Time comes
 * from the graph's root playable, and members that no clip covers are hidden.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// 1 体ずつ、受け持つ クリップを 選び、<see cref="EndingCrowd.Pose"/> で 群れに 渡す。
///
/// 重なる クリップのうち、いちばん 遅く 始まった物を 使う。どの クリップも 受け持たない 子は 隠す。
/// 時刻は、グラフの ルートの 再生位置を 使う。
/// </summary>
public class EndingCrowdMixer : PlayableBehaviour
{
    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        EndingCrowd crowd = playerData as EndingCrowd;
        if (crowd == null || crowd.SpawnedCount == 0)
        {
            return;
        }

        // A clip keeps winning past its end until a later one starts, so members hold their pose
        // or keep walking instead of vanishing.
        double time = playable.GetGraph().GetRootPlayable(0).GetTime();
        int inputs = playable.GetInputCount();

        for (int i = 0; i < crowd.SpawnedCount; i++)
        {
            EndingCrowdBehaviour winner = null;
            for (int input = 0; input < inputs; input++)
            {
                ScriptPlayable<EndingCrowdBehaviour> child = (ScriptPlayable<EndingCrowdBehaviour>)playable.GetInput(input);
                EndingCrowdBehaviour behaviour = child.GetBehaviour();
                if (behaviour == null || time < behaviour.Start || !behaviour.Covers(i))
                {
                    continue;
                }

                // Ties on start go to the later input because of >=. Example: clips starting at 0
                // s and 5 s both cover member 3; at 7 s, the 5 s clip poses it.
                if (winner == null || behaviour.Start >= winner.Start)
                {
                    winner = behaviour;
                }
            }

            if (winner == null)
            {
                crowd.Pose(i, false, Vector3.zero, Quaternion.identity, null, 0f);
                continue;
            }

            winner.PoseMember(crowd, i, time);
        }
    }
}
