/*
 * Carries out the stage actions that the watcher's Update triggers: a noticing talk, a single
 * knock close-up, falling asleep, periodic sleep talk and waking. Notice, Knock and FallAsleep
 * pick the highest-affection member through PickMember. Notice and Knock also ask the gate for a
 * talk of the matching kind, and they do nothing more when none comes back. FallAsleep and WakeUp
 * form a pair around phase Sleeping: one sets sleeperIndex, calls BeginHold and dims the room, and
 * the other clears the index, restores the light and calls EndHold. WakeUp returns early unless
 * the phase is Sleeping, so EndHold runs at most once per BeginHold.
 */
using UnityEngine;

/// <summary>
/// <see cref="HomeIdleWatcher"/>の三つの段と「寝ているあいだのようす」です。
/// ①声をかける・②ガラスをたたきに来る・③寝つく、と起こすところまで。
/// 寝ているメンバーがいなくなったときは、起こして片づけます。
/// </summary>
public partial class HomeIdleWatcher
{
    /// <summary>①声をかける。</summary>
    private void Notice()
    {
        int index = PickMember();
        HomeChatterTalk talk = index >= 0 ? gate.PickTalk(HomeChatterKind.IdleNotice, Cast.Members[index]) : null;
        // PlayLiveTalk's result only decides the log line. Update has already moved the phase to
        // Noticed, so a missing or failed talk is not retried.
        if (talk != null && Chatter != null && Chatter.PlayLiveTalk(index, talk))
        {
            Debug.Log($"{LogPrefix} {idleSeconds:0}秒なにも触られていないので、{Cast.Members[index].name} がこちらに気づきました(会話 {talk.Id})。");
        }
    }

    /// <summary>②ガラスをたたきに来る。近寄りの演出を使います。</summary>
    private void Knock()
    {
        // The flag survives touches and is cleared only on leaving the hub or by SkipAheadForDev,
        // so a visit gets at most one knock even if the stages repeat.
        if (knockedThisVisit)
        {
            return;
        }

        int index = PickMember();
        UnitData who = index >= 0 ? Cast.Members[index] : null;
        HomeChatterTalk talk = who != null ? gate.PickTalk(HomeChatterKind.IdleKnock, who) : null;
        if (talk == null)
        {
            return;
        }

        // The flag is set before the close-up is attempted, and TryPlayCloseUp's result is not
        // read, so an attempt counts as this visit's knock.
        knockedThisVisit = true;
        gate.TryPlayCloseUp(who, talk, gate.Life.KnockCloseUp,
            $"{idleSeconds:0}秒なにも触られていないので、ガラスをたたきに来ます");
    }

    /// <summary>③寝つく。顔をゆるめて居眠りさせ、ゲートを押さえ、部屋を暗くします。</summary>
    private void FallAsleep()
    {
        int index = PickMember();
        // With no member the phase stays Knocked, so Update calls this again on every quiet frame
        // until a member exists.
        if (index < 0)
        {
            return;
        }

        phase = Phase.Sleeping;
        sleeperIndex = index;
        gate.BeginHold();

        HomeHubCast cast = Cast;
        cast.SetFace(index, FinisherFace.Relaxed);
        cast.SetDozing(index, true);
        Chatter?.SetRoomDim(gate.Life.IdleSleepDim, DimFadeIn);
        // The first sleep talk waits until the 2.5-second dim has finished.
        nextSnore = Time.unscaledTime + DimFadeIn;

        Debug.Log($"{LogPrefix} {idleSeconds:0}秒なにも触られていないので、{cast.Members[index].name} が寝てしまいました(触ると起きます)。");
    }

    /// <summary>寝ているあいだの手入れ。顔つきを保ち、ほかの会話が終わっていれば、間をおいて寝言の台詞を一つ流します。</summary>
    private void KeepSleeping()
    {
        HomeHubCast cast = Cast;
        // If the cast is gone or has shrunk below the stored index, the sleeper is woken silently
        // instead of indexing out of range.
        if (cast == null || sleeperIndex < 0 || sleeperIndex >= cast.Members.Count)
        {
            WakeUp(speak: false);
            return;
        }

        cast.SetFace(sleeperIndex, FinisherFace.Relaxed);

        // Sleep talk waits for both the interval and the end of any live talk.
        if (Time.unscaledTime < nextSnore || Chatter == null || !Chatter.IsLiveTalkDone)
        {
            return;
        }

        // The interval restarts once the gates above pass, even if no IdleSleep talk is found.
        nextSnore = Time.unscaledTime + gate.Life.IdleSnoreInterval;
        HomeChatterTalk talk = gate.PickTalk(HomeChatterKind.IdleSleep, cast.Members[sleeperIndex]);
        if (talk != null)
        {
            Chatter.PlayLiveTalk(sleeperIndex, talk);
        }
    }

    /// <summary>起こす。居眠りをやめて驚いた顔にし、部屋の明かりを戻してゲートを放します。speak が true のときだけ、起きた一言を言わせます。</summary>
    private void WakeUp(bool speak)
    {
        if (phase != Phase.Sleeping)
        {
            return;
        }

        phase = Phase.None;

        HomeHubCast cast = Cast;
        int index = sleeperIndex;
        // The index is cleared before the range check, so it is invalid afterwards even when that
        // check fails.
        sleeperIndex = -1;
        if (cast != null && index >= 0 && index < cast.Members.Count)
        {
            cast.SetDozing(index, false);
            cast.SetFace(index, FinisherFace.Surprised);
        }

        Chatter?.SetRoomDim(0f, DimFadeOut);
        gate?.EndHold();

        // Only the touch path in Update passes speak as true; screen changes, disabling and a lost
        // sleeper wake without a line.
        HomeChatterTalk talk = speak && cast != null && index >= 0 && index < cast.Members.Count
            ? gate.PickTalk(HomeChatterKind.IdleWake, cast.Members[index])
            : null;
        if (talk != null && Chatter != null)
        {
            Chatter.PlayLiveTalk(index, talk);
            Debug.Log($"{LogPrefix} 起こしたので、{cast.Members[index].name} がはっとしました(会話 {talk.Id})。");
        }
    }

    /// <summary>
    /// (開発確認用)放置の時間を次の段の手前まで進めます。
    /// <see cref="HomeLiveEventGate.IsQuiet"/>を満たしているときだけ進み、進められないときはその理由を返します。
    /// </summary>
    public string SkipAheadForDev()
    {
        if (gate == null || !gate.IsQuiet)
        {
            return "今は進められません(ハブ以外の画面・小窓・会話・おねだりの窓・ほかの演出のどれかが出ています)";
        }

        HomeLifeData life = gate.Life;
        // From Knocked or Sleeping, the sleep threshold is the target.
        float wanted = phase == Phase.None ? life.IdleNoticeSeconds
            : phase == Phase.Noticed ? life.IdleKnockSeconds
            : life.IdleSleepSeconds;

        if (phase == Phase.Noticed)
        {
            knockedThisVisit = false; // 「声をかける→ガラスをたたきに来る」を見るために、印を立てなおします。
        }

        // Max never lowers a larger count. With IdleNoticeSeconds 30 and idleSeconds 10, the count
        // becomes 29.5, so the notice fires after about half a second of quiet time.
        idleSeconds = Mathf.Max(idleSeconds, wanted - 0.5f);
        // Lets counting continue while the window is unfocused; ResetIdle clears the flag on the
        // next touch or screen change.
        devIgnoreFocus = true;
        return null;
    }
}
