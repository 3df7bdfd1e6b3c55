/*
 * Decides on the homecoming greeting after a raid. MarkRaidReturn stores the outcome, the
 * participants and the boss killer in statics. Update starts GreetRoutine the first time the hub
 * is quiet and a gate is set. The routine gives up on a defeat or when a request close-up is due,
 * waits for GreetingDelay of quiet time, picks a unit, rolls a stage-based chance and asks the
 * gate to play the close-up. The dev entry reuses the routine, treating the whole roster as
 * winning participants and skipping the delay, the chance, the recent-visit check and the close-up
 * check.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 出撃から勝って戻ったときの、お出迎えの演出。
/// 出撃した子のうち、好感度が HomeLifeData のお出迎え段階以上で、最近来ていない子から選び、
/// 好感度段階ごとの確率で出す。ボスを倒した子が段階を満たしていれば、その子を優先する。
/// 全滅して戻った時は出さない(負けた時の会話があるため)。
/// </summary>
public class HomeGreetingDirector : MonoBehaviour
{
    const string LogPrefix = "[お出迎え]";

    /// <summary>
    /// These are static so a return can be recorded before any director has been set up;
    /// ResetStatics clears them at the start of each play session.
    /// </summary>
    static bool pending;
    static bool victory;
    static readonly List<string> participants = new List<string>();
    static string bossKillerId;

    HomeLiveEventGate gate;
    Coroutine routine;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        pending = false;
        victory = false;
        participants.Clear();
        bossKillerId = null;
    }

    /// <summary>
    /// 出撃から戻ったときに呼ばれる。次にハブが静かになった時にお出迎えを決める。
    /// </summary>
    public static void MarkRaidReturn(bool isVictory, IEnumerable<string> participantIds, string killerId)
    {
        pending = true;
        victory = isVictory;
        participants.Clear();
        // The ids are copied into the list; a null list leaves no participants.
        if (participantIds != null) participants.AddRange(participantIds);
        bossKillerId = killerId;
    }

    /// <summary>積まれているお出迎えを取り消す。</summary>
    public static void CancelRaidReturn()
    {
        // This clears only the queued request; a routine that has already started keeps running.
        pending = false;
    }

    public void Setup(HomeLiveEventGate liveGate)
    {
        gate = liveGate;
    }

    void Update()
    {
        if (!pending || routine != null || gate == null) return;
        // ハブが静かになるまで貯めて置く
        if (!gate.IsQuiet) return;
        // pending is cleared before starting, so each recorded return yields at most one routine.
        pending = false;
        routine = StartCoroutine(GreetRoutine(false));
    }

    /// <summary>
    /// 開発用: メニュー項目から今すぐお出迎えを見る。
    /// 出した時は null、だめな時は理由(HUD に出す)を返す。
    /// </summary>
    public string GreetNowForDev()
    {
        if (routine != null) return "もうお出迎えを決めている途中です";
        if (gate == null || !gate.IsQuiet)
            return "今は出せません(ハブ以外の画面・小窓・会話・ホームの案内・おねだりの窓・ほかの演出のどれかが出ています)";
        // Clearing pending first keeps a queued real return from playing a second greeting
        // afterwards.
        pending = false; // 貯めてある実際の帰還があっても二度出ない
        // 勝ち帰還 × 手持ち全員として扱う
        victory = true;
        participants.Clear();
        foreach (UnitData unit in gate.BuildRoster()) participants.Add(unit.Id);
        bossKillerId = null;
        routine = StartCoroutine(GreetRoutine(true));
        return null;
    }

    IEnumerator GreetRoutine(bool forDev)
    {
        var life = gate.Life;

        // 全滅して戻った時は出さない
        if (!victory)
        {
            Debug.Log(LogPrefix + " 全滅して戻ったので、お出迎えはありません(負けた時の会話があるため)。");
            routine = null;
            yield break;
        }

        // おねだりで迫る子がいる番なら、お出迎えは出さない(開発用は出す)
        string closeUpTarget = RequestNeglectService.FindCloseUpTarget(life);
        // A due close-up takes precedence; dev runs ignore it.
        if (!string.IsNullOrEmpty(closeUpTarget) && !forDev)
        {
            Debug.Log(LogPrefix + " " + closeUpTarget + " が迫る番なので、お出迎えは出しません。");
            routine = null;
            yield break;
        }

        // ハブが静かな間だけ待ち時間を数える
        float left = forDev ? 0f : life.GreetingDelay;
        // Only quiet frames count, using unscaled time; unlike the friendship wait, this loop does
        // not stop when the visit changes.
        while (left > 0f || !gate.IsQuiet)
        {
            if (gate.IsQuiet) left -= Time.unscaledDeltaTime;
            yield return null;
        }

        UnitData unit = PickUnit(life, forDev);
        if (unit == null)
        {
            Debug.Log(LogPrefix + " 出撃した子に「" + AffectionService.GetStageName(life.GreetingStage)
                + "」以上の子がいない(か、最近来た子だけな)ので、お出迎えはありません。");
            routine = null;
            yield break;
        }

        AffectionStage stage = gate.GetStage(unit);
        // The chance depends on the picked unit's stage, so a boss killer at a higher stage rolls
        // with that stage's chance.
        float chance = life.GetGreetingChance(stage);
        // 開発用は確率で落選させない
        if (!forDev && Random.value >= chance)
        {
            Debug.Log(LogPrefix + " " + unit.name + "(" + AffectionService.GetStageName(stage)
                + ")のお出迎えは、今回はありません(出る確率 " + chance.ToString("P0") + ")。");
            routine = null;
            yield break;
        }

        var talk = gate.PickTalk(HomeChatterKind.Greeting, unit);
        if (talk == null)
        {
            Debug.LogWarning(LogPrefix + " " + unit.name + " のお出迎えの台本(HomeChatter.tsv の g の会話)がありません。");
            routine = null;
            yield break;
        }

        // The 0 passed last is the affection change shown with the close-up, since a greeting
        // moves none.
        if (!gate.TryPlayCloseUp(unit, talk, life.WarmCloseUp, "脱出から戻ったお出迎え", null,
                                 null, forDev, 0))
            Debug.Log(LogPrefix + " このハブでは、もうほかの演出を出したので、お出迎えはありません。");
        routine = null;
    }

    /// <summary>
    /// お出迎えする子の選び方。
    /// 1. ボスを倒した子がいて、好感度段階がお出迎え段階以上なら、その子。
    /// 2. それ以外は、出撃した子のうち最近来ていない子の中で、好感度の高い子。
    /// </summary>
    UnitData PickUnit(HomeLifeData life, bool forDev)
    {
        var roster = gate.BuildRoster();

        // The boss killer needs only to be in the roster and at the greeting stage; participation
        // and the recent-visit check are not applied to it.
        if (!string.IsNullOrEmpty(bossKillerId))
        {
            var killer = roster.Find(unit => unit.Id == bossKillerId);
            if (killer != null && gate.GetStage(killer) >= life.GreetingStage)
                return killer;
        }

        var mentionable = new List<UnitData>();
        foreach (UnitData unit in roster)
        {
            // Only units listed as participants are considered; the dev path lists the whole
            // roster.
            if (!participants.Contains(unit.Id)) continue;
            // 開発用は最近来た子も含める
            if (!forDev && gate.IsRecent(unit)) continue;
            mentionable.Add(unit);
        }

        // The minimum stage goes to gate.FindTopAffection, which chooses from the filtered list.
        return gate.FindTopAffection(mentionable, life.GreetingStage);
    }
}
