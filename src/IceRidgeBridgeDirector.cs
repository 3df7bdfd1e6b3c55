/*
 * Coordinates the iron bridge charges listed on it. It tracks the current wave number from every
 * phase change, refuses blasts that would cut a crevasse's last crossing or exceed the number of
 * bridges committed at once, and repairs fallen bridges on schedule. Each charge calls CanBlast
 * before spending money, reads CurrentWave when it falls, and calls WavesUntilRepair for its
 * label. At each Prepare phase the director calls Repair on every listed charge that is down and
 * whose repair wave has come.
 */
using UnityEngine;

/// <summary>
/// 橋の爆破のまとめ役
///
/// 鉄橋ごとに IceRidgeBridgeCharge が付いている。まとめ役は、
///   ・裂け目を渡る最後の道を落とさせない(氷の橋がかかっている裂け目では、鉄橋を全部落としても道が残る)
///   ・同時に落とせる本数の上限(BridgeMaxDownAtOnce)
///   ・落ちた鉄橋を、落ちたウェーブから BridgeRepairWaves 後の準備時間に架け直す
/// を決める。
/// </summary>
public class IceRidgeBridgeDirector : MonoBehaviour
{
    [Tooltip("ギミックの数値(Assets/Data/IceRidgeGimmickData)")]
    [SerializeField] private IceRidgeGimmickData data;
    [Tooltip("鉄橋ごとの爆薬(落とせる橋)")]
    [SerializeField] private IceRidgeBridgeCharge[] charges;
    [Tooltip("氷の橋(落とせない橋)がかかっている裂け目の番号。その裂け目では、鉄橋を全部落としても道が残る")]
    [SerializeField] private int[] iceBridgeCrevasses;

    /// <summary>
    /// Updated on every phase change, not only on Prepare, so a bridge that falls mid-wave records
    /// the right wave number.
    /// </summary>
    private int currentWave = 0;

    /// <summary>今のウェーブ番号</summary>
    public int CurrentWave
    {
        get { return currentWave; }
    }

    private void Awake()
    {
        if (data == null)
        {
            Debug.LogWarning("[橋の爆破] まとめ役に数値(IceRidgeGimmickData)が付いていないので、橋は落とせません。", this);
            // While data is missing, CanBlast allows every blast and WavesUntilRepair returns 0.
            enabled = false;
        }
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        currentWave = waveNumber;

        if (phase != WavePhase.Prepare || charges == null)
        {
            return;
        }

        // 準備時間に、架け直しのウェーブが来た落ちた鉄橋を架け直す
        foreach (IceRidgeBridgeCharge charge in charges)
        {
            // For example, a bridge that fell in wave 3 with BridgeRepairWaves of 2 is repaired at
            // the Prepare phase of wave 5. The >= means any later Prepare phase also repairs it.
            if (charge != null && charge.IsDown && waveNumber >= charge.DownSinceWave + data.BridgeRepairWaves)
            {
                charge.Repair();
            }
        }
    }

    /// <summary>この鉄橋を落とせるか(落とせない時は refusal に理由を入れる)</summary>
    public bool CanBlast(IceRidgeBridgeCharge charge, out string refusal)
    {
        refusal = null;

        // 数値や鉄橋の一覧が無い時は、縛らない
        if (data == null || charges == null)
        {
            return true;
        }

        // raised = 点火済み・落ちている鉄橋の数
        // downCount = この鉄橋を落とした後も、同じ裂け目に残る道の数(氷の橋+まだ落ちていない他の鉄橋)
        int raised = 0;
        // For example, crevasse 0 has one ice bridge and two iron bridges, and the other iron
        // bridge is Ready: downCount is 1 + 1 = 2. If the other bridge were Armed or Down, it
        // would count in raised instead and downCount would be 1. With no ice bridge, that would
        // be 0 and the blast would be refused.
        int downCount = CountIceBridges(charge.CrevasseIndex);

        foreach (IceRidgeBridgeCharge other in charges)
        {
            if (other == null)
            {
                continue;
            }

            // Committed charges on any crevasse count toward the limit.
            if (other.IsCommitted)
            {
                raised++;
            }
            else if (other != charge && other.CrevasseIndex == charge.CrevasseIndex)
            {
                downCount++;
            }
        }

        // 裂け目を渡る最後の道は落とせない
        if (downCount <= 0)
        {
            refusal = Loc.Get("gimmick.bridge.last");
            return false;
        }

        // The last-crossing check runs first, so its message wins when both limits apply.
        if (raised >= data.BridgeMaxDownAtOnce)
        {
            refusal = Loc.Get("gimmick.bridge.too_many", data.BridgeMaxDownAtOnce);
            return false;
        }

        return true;
    }

    /// <summary>落とした橋を架け直すまで、あと何ウェーブか(0 = もう架け直せる)</summary>
    public int WavesUntilRepair(IceRidgeBridgeCharge charge)
    {
        if (data == null)
        {
            return 0;
        }

        // For example, a bridge that fell in wave 3, with 2 repair waves and current wave 4, gives
        // 1; from wave 5 on it stays 0.
        return Mathf.Max(0, charge.DownSinceWave + data.BridgeRepairWaves - currentWave);
    }

    /// <summary>裂け目にかかっている氷の橋の本数</summary>
    private int CountIceBridges(int crevasseIndex)
    {
        int count = 0;

        if (iceBridgeCrevasses != null)
        {
            foreach (int other in iceBridgeCrevasses)
            {
                // A crevasse number listed twice counts as two ice bridges.
                if (other == crevasseIndex)
                {
                    count++;
                }
            }
        }

        return count;
    }
}
