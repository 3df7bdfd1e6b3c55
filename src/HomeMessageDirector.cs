/*
 * Decides, once per return from a raid, whether one child sends a message, and posts it as a
 * notice that opens a window when pressed. MarkRaidReturn sets a static flag that outlives the
 * scene. Update waits until Setup has supplied a gate and that gate reports quiet, then clears the
 * flag and starts MessageRoutine. The routine gives up if a close-up target is due. Otherwise it
 * counts down the message delay in quiet time only, picks a sender, rolls that sender's stage
 * chance, and shows the notice. Every exit of the routine clears the routine field, which is what
 * lets Update start the next one.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// ためらうメッセージ。レイドから戻ってハブが落ち着いたら、好感度が HomeLifeData のメッセージ段階以上の子が、
/// 段階ごとの確率でメッセージを送ってくる。ハブの隅に着信の通知(<see cref="HomeMessageNotice"/>)を出し、
/// 押すとメッセージの窓(<see cref="HomeMessageWindow"/>)で、打っては消す文を流す。
/// 最近近づく演出に来た子(お出迎えなど)は送ってこない。1回の帰還で1通まで。
/// </summary>
public class HomeMessageDirector : MonoBehaviour
{
    private const string LogPrefix = "[メッセージ]";

    /// <summary>次にハブが落ち着いた時に、メッセージを決める番か(シーンをまたいで残す)。</summary>
    private static bool pending;

    /// <summary>
    /// Stays null until Setup runs, and Update does nothing while it is null, so a pending return
    /// simply waits.
    /// </summary>
    private HomeLiveEventGate gate;
    private HomeMessageNotice notice;
    private HomeMessageWindow window;
    /// <summary>
    /// Non-null only while MessageRoutine runs. Update checks it so two routines never overlap.
    /// </summary>
    private Coroutine routine;

    /// <summary>
    /// Runs when play mode starts, so a flag left from an earlier play session does not carry over
    /// when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        pending = false;
    }

    /// <summary>レイドから戻った時に呼ばれる。次にハブが落ち着いた時にメッセージを決める。</summary>
    public static void MarkRaidReturn()
    {
        // Calling this several times before the hub settles still gives only one try, because it
        // is a single flag.
        pending = true;
    }

    /// <summary>積まれているメッセージを取り消す。</summary>
    public static void CancelRaidReturn()
    {
        pending = false;
    }

    /// <summary>メッセージの窓を開いて読んでいる間。</summary>
    public bool IsReading => window != null && window.IsOpen;

    /// <summary>ゲートを受け取り、通知と窓を作る(どちらも初めは隠しておく)。</summary>
    public void Setup(HomeLiveEventGate liveGate, UiTheme theme, TMP_FontAsset font)
    {
        gate = liveGate;
        notice = HomeMessageNotice.Create(transform, theme, font);
        window = HomeMessageWindow.Create(transform, theme, font);
    }

    private void OnEnable()
    {
        GameEvents.OnHomeScreenChanged += HandleScreenChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnHomeScreenChanged -= HandleScreenChanged;
    }

    private void HandleScreenChanged(HomeScreenId screen)
    {
        // An unread message waits on the hub only. SetVisible does nothing once it has been read.
        if (notice != null) notice.SetVisible(screen == HomeScreenId.Hub);
    }

    private void Update()
    {
        if (!pending || routine != null || gate == null || !gate.IsQuiet) return;
        // Cleared before the routine starts, so one return gives at most one try.
        pending = false;
        routine = StartCoroutine(MessageRoutine());
    }

    private IEnumerator MessageRoutine()
    {
        // The life data is read once, and the whole routine uses that one reference.
        HomeLifeData life = gate.Life;

        // おねだりで迫る子がいる番なら、メッセージは出さない
        string closeUpTarget = RequestNeglectService.FindCloseUpTarget(life);
        if (!string.IsNullOrEmpty(closeUpTarget))
        {
            Debug.Log($"{LogPrefix} {closeUpTarget} が迫る番なので、メッセージは届きません。");
            routine = null;
            yield break;
        }

        // Only quiet time counts down, so the greeting (with its shorter delay) is decided first.
        float left = life.MessageDelay;
        // The loop ends only when the delay is used up and the gate is quiet at the same time.
        // With a 3 s delay, a break after 1 s pauses the count at 2 s until quiet returns.
        // Unscaled time keeps the count going while timeScale is 0.
        while (left > 0f || !gate.IsQuiet)
        {
            if (gate.IsQuiet) left -= Time.unscaledDeltaTime;
            yield return null;
        }

        UnitData unit = PickSender(life, out HomeChatterTalk talk);
        if (unit == null)
        {
            Debug.Log($"{LogPrefix} 「{AffectionService.GetStageName(life.MessageStage)}」以上で、最近来ていなくて、"
                      + "メッセージの台本がある子がいないので、メッセージは届きません。");
            routine = null;
            yield break;
        }

        AffectionStage stage = gate.GetStage(unit);
        float chance = life.GetMessageChance(stage);
        // Random.value is at least 0, so a chance of 0 never sends. With a chance of 0.3, about
        // seven rolls in ten end here.
        if (Random.value >= chance)
        {
            Debug.Log($"{LogPrefix} {unit.name}({AffectionService.GetStageName(stage)})のメッセージは、今回は届きません"
                      + $"(届く確率 {chance:P0})。");
            routine = null;
            yield break;
        }

        Debug.Log($"{LogPrefix} {unit.name} からメッセージが届きました(会話 {talk.Id})。");
        // The callback captures unit, talk and life, so the window opens later, on the press, with
        // the values picked now. The routine ends right after the notice is shown.
        notice.Show(Loc.GetDisplayName(unit), () => Open(unit, talk, life));
        routine = null;
    }

    /// <summary>送ってくる子: 段階を満たし、最近来ていなくて、台本がある子のうち、好感度がいちばん高い子。</summary>
    private UnitData PickSender(HomeLifeData life, out HomeChatterTalk talk)
    {
        var candidates = new List<UnitData>();
        var talks = new Dictionary<UnitData, HomeChatterTalk>();
        foreach (UnitData unit in gate.BuildRoster())
        {
            // Units that came recently and units below the message stage are dropped before their
            // talk is looked up.
            if (gate.IsRecent(unit) || gate.GetStage(unit) < life.MessageStage) continue;
            HomeChatterTalk picked = gate.PickTalk(HomeChatterKind.Message, unit);
            if (picked == null) continue;
            candidates.Add(unit);
            // The talk is stored per unit so the chosen sender's talk is returned without a second
            // PickTalk call.
            talks[unit] = picked;
        }
        UnitData sender = gate.FindTopAffection(candidates, life.MessageStage);
        // When no sender comes back, talk is null as well, and MessageRoutine logs and stops.
        talk = sender != null ? talks[sender] : null;
        return sender;
    }

    private void Open(UnitData unit, HomeChatterTalk talk, HomeLifeData life)
    {
        Debug.Log($"{LogPrefix} {unit.name} からのメッセージを開きました。");
        window.Open(unit, talk, life, () => Debug.Log($"{LogPrefix} {unit.name} からのメッセージを閉じました。"));
    }
}
