/*
 * Keeps two counters for this run's memory points. Unsecured grows with pickups and can be spent,
 * partly confiscated, or taken at settlement. SecureInsurance moves a share into Secured and
 * credits it to SaveManager at once. Every method except Reset raises RunLootChanged with both
 * values after changing them.
 */
using UnityEngine;

/// <summary>
/// 本局赃物记账：已拾取未结算 vs 已保险化为回忆点（计划 F7.4）。
/// 拾取只加 Unsecured；保险柜比例抽取 → Secured；
/// 撤离/死亡时未保险的一定丢失（MVP 单一销毁语义）。
/// </summary>
public static class RunLoot
{
    /// <summary>本局已拾取且未保险的回忆点（死亡会丢）</summary>
    public static int Unsecured { get; private set; }

    /// <summary>本局已保险化的回忆点（死亡也保留；已入元进度，仅 HUD 展示）</summary>
    public static int Secured { get; private set; }

    /// <summary>[RuntimeInitializeOnLoadMethod(SubsystemRegistration)] 解决 Domain Reload 关掉后
    /// 静态数字延续到下一次运行的问题。</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetOnPlay()
    {
        Reset();
    }

    /// <summary>
    /// 一局开始时清零。
    /// </summary>
    public static void Reset()
    {
        Unsecured = 0;
        Secured = 0;
    }

    /// <summary>拾取回忆：先挂“未结算”，不增加元进度。</summary>
    public static void AddUnsecured(int amount)
    {
        if (amount <= 0)
        {
            return;
        }
        Unsecured += amount;
        GameEvents.RaiseRunLootChanged(Unsecured, Secured);
    }

    /// <summary>
    /// 按比例保险：rate 0..1（如 0.4）。向下取整、不超过当前未结算、不为负。
    /// 成功则转入 Secured 并立即入元进度（与 RunItems.Secure 一致）。
    /// 返回本次实际保险的量。
    /// </summary>
    public static int SecureInsurance(float rate)
    {
        // Example: 25 unsecured at rate 0.4 floors to 10, leaving 15 unsecured and 10 more
        // secured. Rates above 1 clamp to the whole amount; negative rates give 0 and return
        // without an event.
        int amount = Mathf.Clamp(Mathf.FloorToInt(Unsecured * rate), 0, Unsecured);
        if (amount <= 0)
        {
            return 0;
        }
        Unsecured -= amount;
        Secured += amount;
        SaveManager.AddMetaPoints(amount);
        GameEvents.RaiseRunLootChanged(Unsecured, Secured);
        return amount;
    }

    /// <summary>
    /// 战术异常定损（计划 05 §异常4）：比例 0..1 直接没收未结算赃物。
    /// 返回实际损失。0 损失时不广播。
    /// </summary>
    public static int LoseUnsecured(float rate)
    {
        int amount = Mathf.Clamp(Mathf.FloorToInt(Unsecured * rate), 0, Unsecured);
        if (amount <= 0)
        {
            return 0;
        }
        Unsecured -= amount;
        GameEvents.RaiseRunLootChanged(Unsecured, Secured);
        return amount;
    }

    public static bool SpendUnsecured(int amount)
    {
        // Zero is accepted and still raises the event; asking for more than is held fails and
        // changes nothing.
        if (amount < 0 || amount > Unsecured)
        {
            return false;
        }

        Unsecured -= amount;
        GameEvents.RaiseRunLootChanged(Unsecured, Secured);
        return true;
    }

    /// <summary>撤离/死亡结算：把未结算量一次性取走并清零。</summary>
    public static int TakeAllUnsecured()
    {
        int taken = Unsecured;
        Unsecured = 0;
        // The event fires even when nothing was held.
        GameEvents.RaiseRunLootChanged(Unsecured, Secured);
        return taken;
    }
}
