/*
 * Holds the saved shard count per boss, the report of one shard addition, and the service that
 * adds shards. Add writes the new total through SaveManager. When the total reaches the
 * requirement for a boss not yet unlocked, it raises the recruit event. BossUnlockManager handles
 * that event by unlocking and saving the boss.
 */
using UnityEngine;

/// <summary>
/// 1ボスぶんの、欠片(=仲間にするまでの進み具合)の保存データ。
/// </summary>
[System.Serializable]
public class BossShardEntry
{
    [SerializeField] private string bossId;
    [SerializeField] private int count;

    /// <summary>対応するボスのId。</summary>
    public string BossId => bossId;

    /// <summary>持っている欠片の数。0未満にはしない。</summary>
    public int Count
    {
        get => count;
        // Negative values clamp to zero.
        set => count = Mathf.Max(0, value);
    }

    /// <summary>コンストラクタ(新しい行を作る時用)。</summary>
    public BossShardEntry(string bossId)
    {
        this.bossId = bossId;
    }
}

/// <summary>
/// 欠片を足した知らせ(表示側が参照するだけの入れ物。増やした後の状態を持つ)。
/// 足す前の合計は、Total から Gained を引けば分かる。
/// </summary>
public class BossShardGain
{
    /// <summary>欠片を足したボス。</summary>
    public BossData Boss { get; }

    /// <summary>今回足した数。</summary>
    public int Gained { get; }

    /// <summary>足した後の持ち数。</summary>
    public int Total { get; }

    /// <summary>必要な数。</summary>
    public int Required { get; }

    /// <summary>今回の加算で、必要数に届いて(今まで届いていなくて)仲間になったならtrue。</summary>
    public bool Recruited { get; }

    /// <summary>
    /// コンストラクタ。
    /// </summary>
    /// <param name="boss">ボス。</param>
    /// <param name="gained">今回足した数。</param>
    /// <param name="total">足した後の持ち数。</param>
    /// <param name="required">必要な数。</param>
    /// <param name="recruited">今回の加算で初めて必要数に届いたならtrue。</param>
    public BossShardGain(BossData boss, int gained, int total, int required, bool recruited)
    {
        Boss = boss;
        Gained = gained;
        Total = total;
        Required = required;
        Recruited = recruited;
    }
}

/// <summary>
/// 欠片の取り扱い。
/// 足りたら味方になる(BossUnlockManager.cs)。
/// </summary>
public static class BossShardService
{
    /// <summary>
    /// 今持っている、ボスの欠片の数。
    /// </summary>
    /// <param name="boss">ボス。</param>
    /// <returns>持っている数。</returns>
    public static int GetShards(BossData boss)
    {
        if (boss == null) return 0;
        return SaveManager.Data.GetBossShards(boss.Id);
    }

    /// <summary>
    /// 欠片を足す。必要数に届いていて、まだ解放されていなければ、
    /// 仲間にする知らせを出す。
    /// </summary>
    /// <param name="boss">ボス。</param>
    /// <param name="amount">足す数。</param>
    /// <returns>足した結果。</returns>
    public static BossShardGain Add(BossData boss, int amount)
    {
        // boss must not be null, because its Id and ShardsRequired are read directly.
        int total = SaveManager.AddBossShards(boss.Id, amount);

        // 必要数に届いていて、まだ解放されていない時だけ仲間入りを知らせる
        bool recruited = false;
        // Example: with a requirement of 10 and eight held, adding 3 gives a total of 11, so the
        // check passes. Once the unlock is saved, later additions see the boss as unlocked and
        // report false.
        if (total >= boss.ShardsRequired)
        {
            bool already = SaveManager.Data.IsBossUnlocked(boss.Id);
            if (!already)
            {
                recruited = true;
                Debug.Log($"[欠片] {boss.Id} の欠片が {total}/{boss.ShardsRequired} に届いたので、味方に加入します。");
                GameEvents.RaiseBossRecruited(boss);
            }
        }
        // The report is returned whether or not the boss was recruited.
        return new BossShardGain(boss, amount, total, boss.ShardsRequired, recruited);
    }
}
