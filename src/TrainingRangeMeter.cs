/*
 * A plain object that accumulates training-range combat stats: damage split into normal and skill,
 * hit and cast counts, kills, heals, damage taken and breaches. Each damage event is also queued
 * with its time stamp. Prune drops queued hits older than the window and subtracts them from a
 * running total, which gives the recent DPS. All times use Time.time, so they follow the scaled
 * game clock, and Reset clears every value for a new run.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 射撃練習場の計測器。シーンには置かないで new する。
///
/// 敵に与えたダメージ（通常／スキル）を数え、ずっとの 1 秒あたりと
/// 「直近」の 1 秒あたり（<see cref="RecentDps"/>）を出す。撃破・回復・
/// 被ダメージ・突破も覚えておき、<see cref="ToLogString"/> で 1 行にまとめる。
///
/// メモ：
///   ・「直近」は通りすぎたら忘れる値。直近 <see cref="RecentWindow"/> 秒の
///     ダメージの合計から計算する。
/// </summary>
public class TrainingRangeMeter
{
    /// <summary>「直近」の長さ（秒）。</summary>
    private readonly float recentWindow;

    public TrainingRangeMeter(float recentWindowSeconds)
    {
        // Windows shorter than half a second are raised to 0.5.
        recentWindow = Mathf.Max(0.5f, recentWindowSeconds);
    }

    // ── 与えたダメージ ────────────────

    /// <summary>通常攻撃で与えた分。</summary>
    public float NormalDamage { get; private set; }

    /// <summary>スキルで与えた分。</summary>
    public float SkillDamage { get; private set; }

    /// <summary>通常攻撃で与えた回数。</summary>
    public int NormalHits { get; private set; }

    /// <summary>スキルを使った回数。</summary>
    public int SkillCasts { get; private set; }

    /// <summary>撃破の回数。</summary>
    public int Kills { get; private set; }

    /// <summary>回復した量。</summary>
    public float Healed { get; private set; }

    /// <summary>受けた被害の量。</summary>
    public float DamageTaken { get; private set; }

    /// <summary>敵に突破された回数。</summary>
    public int Breaches { get; private set; }

    /// <summary>与えたダメージの合計（通常＋スキル）。</summary>
    public float TotalDamage => NormalDamage + SkillDamage;

    /// <summary>与えたダメージのうち、スキルの分のわりあい（0～1。合計が 0 なら 0）。</summary>
    public float SkillShare => TotalDamage > 0f ? SkillDamage / TotalDamage : 0f;

    /// <summary>最初にだめーじを与えてからの秒数。まだ一回も与えていないときは 0。</summary>
    public float Elapsed => firstHitTime < 0f ? 0f : Mathf.Max(0f, Time.time - firstHitTime);

    /// <summary>「ずっとの1秒あたり」（合計÷秒。秒は 1 未満なら 1 とする）。</summary>
    public float AverageDps => TotalDamage > 0f ? TotalDamage / Mathf.Max(1f, Elapsed) : 0f;

    /// <summary>「直近」の1秒あたり。通りすぎたダメージはこの中からは消える。</summary>
    public float RecentDps
    {
        get
        {
            Prune();
            // Divides by the window length, not by the time since the first hit. For example, with
            // a 5-second window, hits of 100 at t=10 and 50 at t=13, read at t=16: the first hit
            // is older than 11 and is dropped, giving 50 / 5 = 10.
            return recentTotal / recentWindow;
        }
    }

    /// <summary>「直近」が何秒ぶんか。</summary>
    public float RecentWindow => recentWindow;

    /// <summary>通常攻撃 1 発ぶんのだめーじの平均。数が 0 なら 0。</summary>
    public float AverageNormalHit => NormalHits > 0 ? NormalDamage / NormalHits : 0f;

    // ── 直近DPS（通りすぎたら忘れる値）──────────────

    private struct Hit
    {
        public float Time;
        public float Amount;
    }

    /// <summary>
    /// The oldest hit is at the front. Time.time never decreases within a run, so times stay
    /// ordered and Prune can stop at the first recent entry.
    /// </summary>
    private readonly Queue<Hit> recentHits = new Queue<Hit>();
    private float recentTotal;
    /// <summary>
    /// -1 means no damage has been dealt yet; Elapsed and AverageDps report 0 until the first hit.
    /// </summary>
    private float firstHitTime = -1f;

    // ─────────────────────────────────────────────

    /// <summary>開いた時（やりなおした時）に呼ぶ。覚えた値をぜんぶなくす。</summary>
    public void Reset()
    {
        recentHits.Clear();
        recentTotal = 0f;
        firstHitTime = -1f;
        NormalDamage = 0f;
        SkillDamage = 0f;
        NormalHits = 0;
        SkillCasts = 0;
        Kills = 0;
        Healed = 0f;
        DamageTaken = 0f;
        Breaches = 0;
    }

    /// <summary>敵に与えただめーじ。<paramref name="isNormal"/> なら通常、
    /// そうでなければスキルに分ける。</summary>
    public void AddEnemyDamage(float amount, bool isNormal)
    {
        // Zero or negative damage is ignored entirely, so it neither counts as a hit nor starts
        // the clock.
        if (amount <= 0f) return;
        float time = Time.time;
        // The first positive hit starts Elapsed. AverageDps divides by at least one second, so 300
        // damage 0.4 s in gives 300, not 750.
        if (firstHitTime < 0f) firstHitTime = time;

        if (isNormal)
        {
            NormalDamage += amount;
            // Only normal hits are counted here; skill uses are counted through AddSkillCast
            // instead.
            NormalHits++;
        }
        else
        {
            SkillDamage += amount;
        }

        recentHits.Enqueue(new Hit { Time = time, Amount = amount });
        recentTotal += amount;
        // Pruning on every add keeps the queue within one window even if RecentDps is never read.
        Prune();
    }

    /// <summary>スキルを使った回数を記録する（ダメージは別に数える）。</summary>
    public void AddSkillCast() { SkillCasts++; }

    public void AddKill() { Kills++; }
    public void AddBreach() { Breaches++; }

    /// <summary>回復した量（負の値は 0 とする）。</summary>
    public void AddHeal(float amount) { Healed += Mathf.Max(0f, amount); }

    /// <summary>受けた被害（負の値は 0 とする）。</summary>
    public void AddDamageTaken(float amount) { DamageTaken += Mathf.Max(0f, amount); }

    /// <summary>まとめて覚えておくためのかたち（1行）。</summary>
    public string ToLogString()
    {
        // Reading RecentDps here also prunes the queue. SkillShare is printed as a whole percent.
        return
            $"{Elapsed:F1}秒:合計 {TotalDamage:F0}" +
            $"(通常 {NormalDamage:F0} / スキル {SkillDamage:F0} = {SkillShare:P0})、" +
            $"DPS 通算 {AverageDps:F1} / 直近{recentWindow:F0}秒 {RecentDps:F1}、" +
            $"通常の命中 {NormalHits}発、スキル {SkillCasts}回、" +
            $"撃破 {Kills}、回復 {Healed:F0}、被ダメージ {DamageTaken:F0}、" +
            $"突破 {Breaches}";
    }

    private void Prune()
    {
        // A hit exactly at the limit is kept; only strictly older hits are removed.
        float limit = Time.time - recentWindow;
        while (recentHits.Count > 0 && recentHits.Peek().Time < limit)
        {
            recentTotal -= recentHits.Dequeue().Amount;
        }
        if (recentHits.Count == 0)
        {
            recentTotal = 0f;      // 足し引きの小さなずれを消す
        }
    }
}
