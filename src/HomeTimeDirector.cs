/*
 * Shows one time-based reaction per launch on the home hub: a reunion after a long gap since the
 * last save, a late-night line, or a line for a newly crossed play-time milestone. Update waits
 * until the gate passed to Setup reports quiet, then starts CheckRoutine once with the stored save
 * timestamp. The routine waits a configured delay, checks the three cases in that priority order
 * and hands the chosen one to PlayAbsence or PlayBubble, both of which ask the gate to pick the
 * unit and the talk. Setup must therefore run before anything can happen. TestNowForDev runs the
 * same routine with one kind forced, for checking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 【ヒカリの記憶 章7】時刻に触れるひとこと・起動の再会 のディレクター。
///
/// 【この層がすること】
/// - 起動して最初のハブに入った時、前のセーブから数日以上たっていたら、その子が近づいてくる再会の演出を出す
/// - 深夜に開いていたら、その子のひとこと(会話表 kind=時刻・深夜。正規の置き場は `Assets/Sys_Welvara/Prefab/会話/Hub` と決めた・Unityエディタのメニュー Tools → Defense → 会話表を取り込む で作る)
/// - 遊んだ時間が章6で増設を決めた数字(遊んだ時間・6/12/24時間)を越えたら、その1回だけひとこと
/// - 章5の十分に親しんだ演出がほぼ無いと分かったため、章7でその子の相棒一枚絵の接近
///   (HomeCloseUpDirector)・ひとこと(会話 kind=親しい)・ためしの再生を作った。演出の章の残りの範囲では足りないのでゲートの範囲を広げ、
///   起動の再会の遅れが消えた時にも同じしくみで出すようにした
///
/// 【なぜハブの上でやるのではないか】
/// 起動の再会だけ、ハブではなくどの画面にいる時も(記録の小窓の中でも)出したい話なので、どの部材にもくっつかない
/// HomeDissolvePlayer の DontDestroyOnLoad の物の上に乗せた(HomeNavigator と同じ置き方)。
/// 登場ゲートはハブだけでなくゲート全体(HomeLiveEventGate)を使う。
/// 【表示開始時刻などは章8で設計する章7番外】ので、ほかの子が仕込んである間は行った先のハブに先に立つ子のひとことにする。
///
/// 【どの部材にもつけない理由】
/// シーンの子につけると、プレビュー(ブラウザの docs/home-assets.html・章4)の複製に乗らずプレビューで遊べなくなるため
/// (HomePreview のメモ)。HomeNavigator もどの部材にもつけていない。
///
/// 【Domain に入れない理由】
/// 話しかける・たずねる・変化する時間(会話案内計画の計画DCに「状態と Update はGameCoreに置く」)。今回は検証しやすいよう
/// 静的メソッド(CharacterBridgeStatus 等と同様)にしてはいるが、計画DC は Domain を新設したので、リプレイに含めたくなった
/// 時はそちらへ寄せる。
/// </summary>
public class HomeTimeDirector : MonoBehaviour
{
    private const string LogPrefix = "[時刻]";

    // ひとことの「{時間}」の書き換え(会話・正規の置き場のメモ → 章6で増設した text_replaces の usage)。
    // 【ハードコードな理由】書き換える側は UnitRankChatterBook.Rewrite(category / rankup)で、これは
    // カテゴリ也Uniqueと為しでは使われない(章6で実装した計画DC)。この層の章ではひとこと経由で他のカテゴリ
    // の使用状況は持たないと決め(よってここでやった)、書き換える文の「用途」は章8の領域
    private const string HoursMark = "{時間}";

    /// <summary>起動に判定できたかどうか(1回起動したら二度と見ない)</summary>
    private static bool checkedThisLaunch;

    /// <summary>
    /// Null until Setup is called; while it is null, both Update and TestNowForDev do nothing.
    /// </summary>
    private HomeLiveEventGate gate;

    /// <summary>
    /// Non-null while CheckRoutine runs. It blocks a second run from Update or TestNowForDev, and
    /// the routine clears it as its last step.
    /// </summary>
    private Coroutine routine;

    // ----- 状態 ----- シーンをまたいで残す部材に付くので、区切りで明示的に消す
    // (AffectionService の餌置き場と同じ理由。ブラウザでページに入るごとに起動し直すと再会が
    //  二度と出なくなる事故が起きていた)
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Runs at startup before the first scene loads, so the once-per-launch check happens again
        // even when static fields survive between play sessions.
        checkedThisLaunch = false;
    }

    /// <summary>DI の口(HomeLiveEventGate が付けて呼ぶ)</summary>
    public void Setup(HomeLiveEventGate liveGate)
    {
        gate = liveGate;
    }

    private void Update()
    {
        // 起動の再会は「初めてハブに入った時」。ゲートの準備が終わり、ほかの会話が出ていなければ見る
        if (checkedThisLaunch || routine != null) return;
        if (gate == null || !gate.IsQuiet) return;

        // Set before the coroutine starts, so the launch check runs at most once per launch even
        // when the routine ends up showing nothing.
        checkedThisLaunch = true;
        // Passes the timestamp stored at the last save; CheckRoutine turns it into days away.
        routine = StartCoroutine(CheckRoutine(SaveManager.Data.SavedAtUtcTicks));
    }

    /// <summary>
    /// 開発者パネルの口(プレビュー = docs/home-assets.html にも入っているが届かない。ブラウザで見る時は起動を模して・
    /// 遊んだ時間の表示と読みかえ・時刻とひとことの第1版の確認。章7番外)。決めたら出す(null を返す)・
    /// やめる理由を返す(null を返した時は、続きで理由の画面を出してくれたら置いておく)
    /// </summary>
    public string TestNowForDev(HomeChatterKind kind, float days)
    {
        if (routine != null) return "もう決めている途中です";
        if (gate == null || !gate.IsQuiet)
        {
            return "今は出せません(ハブ以外の画面・小窓・会話・おねだりの窓・ほかの演出のどれかが出ています)";
        }

        // 起動の再会は SavedAtUtcTicks を空けて今まで(=遅れなし)と判定させる(もともと遅れは起動の究極のひとことだけの話なので)
        long previous = kind == HomeChatterKind.LongAbsence ? DateTime.UtcNow.AddDays(-days).Ticks : 0;
        // Every kind except LongAbsence gets 0, which CheckRoutine reads as zero days, so the
        // reunion does not win. For LongAbsence with days = 5, the timestamp is five days ago and
        // the routine sees 5.0 days.
        routine = StartCoroutine(CheckRoutine(previous, kind));
        // Null means the check was started; a string is the reason it was not.
        return null;
    }

    /// <param name="forced">開発者パネルからのその場の検証(章7番外):選んだ物だけ・時刻と遊んだ時間は見ない(遊んだ時間の
    /// 既読だけ印をつける=検証のあとも通して無理に出ない)</param>
    private IEnumerator CheckRoutine(long previousSavedTicks, HomeChatterKind? forced = null)
    {
        HomeLifeData life = gate.Life;

        // もらいもの演出を見たあとならすぐ、そうでない起動なら時刻・遊んだ時間のひとことを少し後に出す(タイトル文が
        // 抜ける章4のホームへの到着の待ち(HomeEntryAnnouncer・【于】の7秒)とぶつからないように、editor-data.json の
        // TimeEventDelay から取る)。その後はゲートが使われている間だけ待つ(もらいもの/起動直後のおねだりとぶつからないように)
        float left = forced != null ? 0f : life.TimeEventDelay;
        // The delay only counts down while the gate is quiet, using unscaled time, and the loop
        // also holds until the gate is quiet. With a 2-second delay and 3 quiet-breaking seconds
        // in between, it ends 5 seconds in at the earliest. Forced runs start with no delay but
        // still wait for quiet.
        while (left > 0f || !gate.IsQuiet)
        {
            if (gate.IsQuiet) left -= Time.unscaledDeltaTime;
            yield return null;
        }

        // A zero timestamp gives 0 days, which passes the absence check only if AbsenceDays is 0
        // or less.
        double days = previousSavedTicks > 0
            ? (DateTime.UtcNow - new DateTime(previousSavedTicks, DateTimeKind.Utc)).TotalDays
            : 0;
        // Local hour, whereas the absence gap above is measured in UTC.
        int hour = DateTime.Now.Hour;
        bool lateNight = IsLateNight(hour, life.LateNightStartHour, life.LateNightEndHour);
        int milestone = FindNewMilestone(life);

        // Priority is absence, then late night, then milestone; only the first matching branch
        // plays. A forced kind picks its branch directly, except that a forced reunion still needs
        // days to reach AbsenceDays and otherwise falls through to the log at the end.
        if ((forced == null || forced == HomeChatterKind.LongAbsence) && days >= life.AbsenceDays)
        {
            PlayAbsence(life, days);
        }
        else if ((forced == null && lateNight) || forced == HomeChatterKind.LateNight)
        {
            PlayBubble(HomeChatterKind.LateNight, life, null, $"今は {hour} 時(深夜)");
        }
        else if ((forced == null && milestone > 0) || forced == HomeChatterKind.PlayMilestone)
        {
            // 越えた数字のうちいちばん大きいもの(章6で既読の印は最大が1つ・ここまでの会話案内計画の計画 DC)。
            // 検証だけのときは今の遊んだ時間をそのまま言う(既読の印は保存してあるぶん・実際に出た場合だけ進める)
            int hours = milestone > 0 ? milestone
                : Mathf.Max(1, Mathf.FloorToInt((float)(SaveManager.Data.PlaySeconds / 3600.0)));
            // 出ていなければ(司令部にだれも立っていない等)既読の印はつけない(次に立った時に間に合わせる)
            if (PlayBubble(HomeChatterKind.PlayMilestone, life,
                    text => text.Replace(HoursMark, hours.ToString()),
                    $"遊んだ時間が {hours} 時間を越えた"))
            {
                // Only a real milestone advances the shown mark. A forced test with no new
                // milestone just states the current whole hours, at least 1 (5400 seconds gives
                // 1).
                if (milestone > 0)
                {
                    // 出せたら既読にしてすぐ保存(ゲートの使用中でほかのひとこと・来訪がほぼ同じ回に出した場合も
                    // この会だけにする = 合わせ技で好感度演出が重なりにくいように)
                    SaveManager.Data.MarkPlayMilestoneShown(milestone);
                    // Saved at once, so the mark persists without waiting for another save.
                    SaveManager.Save();
                }
            }
        }
        else
        {
            Debug.Log($"{LogPrefix} 起動して最初のハブ:前のセーブから {days:0.0} 日・" +
                      $"今 {hour} 時・遊んだ時間 {SaveManager.Data.PlaySeconds / 3600.0:0.0} 時間なので、" +
                      "時刻のひとことはありません。");
        }

        // Cleared so TestNowForDev can run again; Update stays idle because checkedThisLaunch is
        // already set.
        routine = null;
    }

    private void PlayAbsence(HomeLifeData life, double days)
    {
        string reason = $"前のセーブから {days:0.0} 日ぶり";

        // A long enough gap first tries a close-up with the highest-affection unit from the whole
        // roster at AbsenceCloseUpStage. If there is no unit or no talk, or the close-up fails, it
        // falls through to the ordinary bubble among the units standing in the hub.
        if (days >= life.AbsenceCloseUpDays)
        {
            UnitData unit = gate.FindTopAffection(gate.BuildRoster(), life.AbsenceCloseUpStage);
            HomeChatterTalk talk = unit != null
                ? gate.PickTalk(HomeChatterKind.LongAbsence, unit, null)
                : null;
            if (talk != null && gate.TryPlayCloseUp(unit, talk, life.WarmCloseUp, $"{reason}の再会"))
            {
                return;
            }
            // 一枚絵・台柱が無い子なら(作画元が出揃うまでの計画活かす)ひとことだけに落とす
        }

        PlayBubble(HomeChatterKind.LongAbsence, life, null, reason);
    }

    /// <summary>
    /// ハブに立っている子のうち好感度がいちばん高い子がひとこと(時刻に触れる話)を言う(起動の再会の接近に失敗した
    /// 時と同じ選び方・ふだんのひとことと違い親しさだけは見る)
    /// </summary>
    /// <returns>出たかどうか</returns>
    private bool PlayBubble(HomeChatterKind kind, HomeLifeData life,
        Func<string, string> rewrite, string reason)
    {
        HomeHubCast cast = gate.Stage != null ? gate.Stage.Cast : null;
        HomeChatterDirector bubble = HomeChatterDirector.Current;
        if (cast == null || bubble == null || cast.Members.Count == 0)
        {
            Debug.Log($"{LogPrefix} {reason}ですが、司令部にだれも立っていないので、ひとことはありません。");
            return false;
        }

        // Only units in the hub cast count. slot is that unit's index in the cast and is passed to
        // the bubble director; with no qualifying unit, talk stays null and the method returns
        // false.
        UnitData unit = gate.FindTopAffection(cast.Members, life.TimeStage);
        int slot = -1;
        for (int i = 0; i < cast.Members.Count; i++)
        {
            if (cast.Members[i] == unit) slot = i;
        }
        HomeChatterTalk talk = unit != null ? gate.PickTalk(kind, unit, null) : null;

        // A false return makes the caller skip the milestone mark, so that milestone can still
        // play on a later launch.
        if (talk == null || !bubble.PlayLiveTalk(slot, talk, rewrite))
        {
            Debug.Log($"{LogPrefix} {reason}ですが、立っている子に「" +
                      $"{AffectionService.GetStageName(life.TimeStage)}」以上の子か、台本がないので、" +
                      "ひとことはありません。");
            return false;
        }

        Debug.Log($"{LogPrefix} {reason}なので、{unit.name} がひとこと(会話 {talk.Id})。");
        return true;
    }

    /// <summary>時刻が区間のなかか(開始が終了より遅ければ日付をまたぐ区間)</summary>
    private static bool IsLateNight(int hour, int start, int end)
    {
        // A window that wraps past midnight: with start 23 and end 5, hour 2 gives true and hour
        // 12 gives false. With start 1 and end 5, hour 3 is inside.
        if (start > end) return hour >= start || hour < end;
        return hour >= start && hour < end;
    }

    /// <summary>
    /// まだ見せていない、もう越えた数字のうちいちばん大きいもの(0 = 無い。越えた順に出す=飛ばした数字は二度と出さず)
    /// </summary>
    private static int FindNewMilestone(HomeLifeData life)
    {
        double hours = SaveManager.Data.PlaySeconds / 3600.0;
        int shown = SaveManager.Data.PlayMilestoneShownHours;

        int result = 0;
        foreach (int milestone in life.PlayMilestoneHours)
        {
            // With 13.5 hours played, a shown mark of 6 and milestones {6, 12, 24}: 6 is already
            // shown, 24 is not reached, so 12 is returned. If 25 hours pass first, 24 is returned,
            // and 6 and 12 are then never shown because the mark jumps past them.
            if (milestone <= shown || hours < milestone) continue;
            if (milestone > result) result = milestone;
        }
        return result;
    }
}
