/*
 * Counts enemy deaths as a chain and as a burst, and reports both through GameEvents. A kill
 * within chainWindow of the previous one extends the chain; otherwise the count restarts at 1.
 * Update ends a chain once the window passes with no kill, and HandleUnitDied also ends a stale
 * chain before counting a new kill.
 */
using UnityEngine;

/// <summary>
/// 敵の撃破を数えて、連続撃破(CHAIN)の「開始・継続・終了・まとめて倒した」を
/// 通知する(GameEvents.RaiseKillChainChanged / RaiseKillChainEnded /
/// RaiseMultiKill)。
/// GameEvents.OnUnitDied を購読し、敵陣営の撃破だけを数える。
/// 制限時間は GameEvents.SetKillChainWindow で表示側にも伝える。
/// </summary>
public class KillChainTracker : MonoBehaviour
{
    [Tooltip("前の撃破からこの秒数の内に倒すと、連続撃破として数が増える(ゲームの時間。仮置き)")]
    [SerializeField] [Min(0.1f)] private float chainWindow = 2f;

    [Tooltip("【KF-3】最初の1体からこの秒数の内に倒した敵を、「まとめて倒した」と数える(ゲームの時間。爆発で同時に倒れた時など。仮置き)")]
    [SerializeField] [Min(0f)] private float multiKillWindow = 0.25f;

    private float lastKillTime = float.NegativeInfinity;
    private int chainCount;

    private float burstStartTime = float.NegativeInfinity;
    private int burstCount;

    private void OnEnable()
    {
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.SetKillChainWindow(chainWindow);
    }

    private void OnDisable()
    {
        GameEvents.OnUnitDied -= HandleUnitDied;
    }

    private void Update()
    {
        if (chainCount > 0 && Time.time - lastKillTime > chainWindow)
        {
            int endedCount = chainCount;
            chainCount = 0;
            GameEvents.RaiseKillChainEnded(endedCount);
        }
    }

    private void HandleUnitDied(Unit unit)
    {
        if (unit == null || unit.Faction != Faction.Enemy)
        {
            return;
        }

        float now = Time.time;
        if (chainCount > 0 && now - lastKillTime > chainWindow)
        {
            int endedCount = chainCount;
            chainCount = 0;
            GameEvents.RaiseKillChainEnded(endedCount);
        }

        // lastKillTime starts at negative infinity, so the first kill always gives a count of 1.
        chainCount = (now - lastKillTime <= chainWindow) ? chainCount + 1 : 1;
        lastKillTime = now;
        Vector3 position = unit.transform.position;
        GameEvents.RaiseKillChainChanged(chainCount, position);

        // A burst is measured from its first kill. With 0.25 s, kills at 0, 0.1 and 0.2 s report
        // multi-kills of 2 and 3, and a kill at 0.3 s starts a new burst.
        if (now - burstStartTime <= multiKillWindow)
        {
            burstCount++;
        }
        else
        {
            burstStartTime = now;
            burstCount = 1;
        }
        if (burstCount >= 2)
        {
            GameEvents.RaiseMultiKill(burstCount, position);
        }
    }
}
