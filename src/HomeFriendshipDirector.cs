/*
 * Drives friendship events in the hub. Once per hub visit, after the hub has stayed quiet for a
 * delay, it may pick one unit at the Normal or Trust stage and start a conversation with replies,
 * then applies the chosen reply to affection, to the answered-talk records and to the pending
 * promise. The static MarkRaidReturn reopens events, resolves a waiting promise by whether the
 * promised unit was deployed, and advances reconcile cooldowns. Update then shows that promise
 * result on a quiet visit before rolling any new event. The routine field keeps at most one
 * deciding coroutine alive. Setup must run first, since gate and life come only from it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 交友の出来事: ハブが静かな時に、好感度「普通」「信頼」の子が 1 人、返事のある会話を始める
/// (話題・頼みごと・約束)。出る確率は HomeLifeData にある。
/// 返事ごとの好感度の変化は、交友だけでは「普通」より下げない。
/// 約束は次のレイドに連れて行けば守ったことになり、次のハブで結果の会話が出る。
/// 「不信」の子は、ときおりハブに立って仲直りを待つ。
/// </summary>
public class HomeFriendshipDirector : MonoBehaviour
{
    const string LogPrefix = "[交友]";

    /// <summary>
    /// Kinds that PlayTestForDev tries for each unit, in this order; the first kind whose talk has
    /// replies is played.
    /// </summary>
    static readonly HomeChatterKind[] ChoiceKinds =
    {
        HomeChatterKind.FriendTopic,
        HomeChatterKind.FriendFavor,
        HomeChatterKind.FriendPromise,
        HomeChatterKind.FriendReconcile
    };

    // 帰還から次の訪問に入るまで立つ
    static bool raidJustReturned;

    // 交友の出来事を出せるか(出したら次のレイドから戻るまで出さない)
    static bool eventOpen = true;

    /// <summary>
    /// Running at SubsystemRegistration puts the statics back to their defaults at the start of
    /// each play session, even when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        eventOpen = true;
        raidJustReturned = false;
    }

    /// <summary>
    /// レイドから戻ったときに呼ばれる。仲直りの待ちを 1 回分進め、
    /// 待ち中の約束があれば、その子が参加したかで守った / 破ったを決める。
    /// </summary>
    public static void MarkRaidReturn(IEnumerable<string> participantIds)
    {
        eventOpen = true;
        raidJustReturned = true;
        var data = SaveManager.Data;
        // Cooldowns advance on every return, before the promise check, so they tick even when
        // there is no promise.
        data.TickReconcileCooldowns();
        // Only a Waiting promise is resolved here; a Kept or Broken one is left as it is until its
        // result has been shown.
        if (data.PromiseState != HomePromiseState.Waiting) return;
        string unitId = data.PromiseUnitId;
        bool participated = false;
        if (participantIds != null)
        {
            // Any single match marks the unit as deployed. With a null list, participated stays
            // false and the promise counts as broken.
            foreach (var id in participantIds) participated |= id == unitId;
        }
        data.SetPromise(unitId, participated ? HomePromiseState.Kept : HomePromiseState.Broken);
        Debug.Log(LogPrefix + " 約束:" + unitId + " を次のレイドに連れて行く約束を、"
                  + (participated ? "守りました(配置した)" : "破りました(配置しなかった)")
                  + "。次のハブで、その子が来ます。");
    }

    HomeLiveEventGate gate;
    HomeLifeData life;
    Coroutine routine;
    /// <summary>
    /// This field and resultTriedVisit are compared with gate.VisitCount so that each kind of
    /// attempt starts at most once per visit value.
    /// </summary>
    int rolledVisit;       // 出来事を決めた訪問
    int resultTriedVisit;  // 約束の結果を試した訪問
    /// <summary>
    /// Written by WaitQuiet, because a nested IEnumerator cannot return a value; callers read it
    /// right after the wait to learn whether it finished within the same visit.
    /// </summary>
    bool waitedOk;

    public void Setup(HomeLiveEventGate liveGate)
    {
        gate = liveGate;
        life = liveGate.Life;
    }

    void Update()
    {
        if (gate == null) return;
        // raidJustReturned stays set only while gate.VisitCount is at most 1; after that,
        // IsCloseUpComing no longer holds events back.
        if (gate.VisitCount > 1) raidJustReturned = false;

        // Nothing new starts while a coroutine is running, or while the hub is busy or the gate
        // has no budget left.
        if (routine != null || !gate.IsQuiet || !gate.HasBudget) return;

        // 約束の結果: 1 訪問に 1 回
        var promise = SaveManager.Data.PromiseState;
        // The promise result comes before any new event. The visit is recorded before the routine
        // starts, so a deferred or failed attempt waits for the next visit; the state is still
        // Kept or Broken then, because only ShowPromiseResult clears it.
        if ((promise == HomePromiseState.Kept || promise == HomePromiseState.Broken)
            && resultTriedVisit != gate.VisitCount)
        {
            resultTriedVisit = gate.VisitCount;
            routine = StartCoroutine(PromiseResultRoutine());
            return;
        }

        // 交友の出来事: 1 訪問に 1 回だけ決める
        if (eventOpen && rolledVisit != gate.VisitCount)
        {
            rolledVisit = gate.VisitCount;
            routine = StartCoroutine(DecideRoutine(false));
        }
    }

    /// <summary>
    /// 交友の会話を始める。選ばれた返事は ApplyChoice で反映する。
    /// </summary>
    public bool TryPlay(UnitData unit, HomeChatterTalk talk, string reason,
                        System.Action<HomeChatterLine> done = null,
                        bool ignoreBudget = false)
    {
        if (gate == null || unit == null || talk == null) return false;
        // The gate calls ApplyChoice with whichever reply the player picks, so the affection and
        // save changes happen only after the answer.
        return gate.TryPlayChoice(unit, talk, StyleFor(unit), reason,
                                  choice => ApplyChoice(unit, talk, choice), done, ignoreBudget);
    }

    /// <summary>
    /// 選ばれた返事を反映する。返すのは実際に動いた好感度。
    /// </summary>
    int ApplyChoice(UnitData unit, HomeChatterTalk talk, HomeChatterLine choice)
    {
        if (unit == null || choice == null) return 0;

        // Reconcile replies take their own path and skip the answered-once record and the promise
        // handling below.
        if (talk != null && talk.Kind == HomeChatterKind.FriendReconcile)
            return ApplyReconcile(unit, choice);

        // 答えたことの登録(同じ話題/頼みごとは一度だけ)
        if (IsOnceKind(talk))
        {
            // Once marked, the talk is filtered out by PickUnanswered and does not come back.
            SaveManager.Data.MarkFriendTalkAnswered(talk.Id);
            SaveManager.Save();
        }

        if (choice.ChoiceTag == HomeChatterChoiceTag.Promise)
        {
            // Only one promise is stored. It stays Waiting until MarkRaidReturn checks whether
            // this unit was deployed.
            SaveManager.Data.SetPromise(unit.Id, HomePromiseState.Waiting);
            SaveManager.Save();
            Debug.Log(LogPrefix + " 約束:" + unit.name + " を次のレイドに連れて行くと約束しました"
                      + "(1回でも配置すれば守ったことに。部隊編成に「約束」の札が出ます)。");
        }

        if (choice.ChoiceAmount == 0) return 0; // 文字だけの返事
        var config = gate.Config;
        // A loss is clamped first. The value AddScaled returns is what is logged and returned, so
        // it can differ from the reply's amount.
        int applied = LimitLoss(config, unit.Id, choice.ChoiceAmount);
        int amount = AffectionService.AddScaled(config, unit.Id, applied, true);
        // The note appears only when LimitLoss changed the amount.
        string limited = applied != choice.ChoiceAmount
            ? $"(交友だけでは「普通」より下げないので {choice.ChoiceAmount} → {applied})" : string.Empty;
        Debug.Log($"{LogPrefix} {unit.name} の好感度が {amount:+0;-0;0} 動きました{limited}。今は "
                  + $"{AffectionService.Get(unit.Id)}({AffectionService.GetStageName(gate.GetStage(unit))})。");
        return amount;
    }

    /// <summary>
    /// 交友で好感度が下がるとき、「不信」の段階まで下がらないように抑える。
    /// </summary>
    public static int LimitLoss(AffectionConfig config, string unitId, int amount)
    {
        // Gains, zero and a missing config pass through unchanged.
        if (amount >= 0 || config == null) return amount;
        int floor = config.DistrustAtMost + 1; // 「不信」より一つ上の値
        int current = AffectionService.Get(unitId);
        // Example, if DistrustAtMost were -30: the floor is -29. At -20 with -15, floor-current is
        // -9, so -9 is applied and the unit stops at -29. At -35, already under the floor, Min(0,
        // 6) is 0, so nothing is lost.
        return Mathf.Max(amount, Mathf.Min(0, floor - current));
    }

    /// <summary>
    /// 仲直りの返事。外れたら好感度はそのままで、しばらく仲直りを出さない。
    /// 当たったら仲直りの好感度まで上げ、仲直りのフラグを立てる。
    /// </summary>
    int ApplyReconcile(UnitData unit, HomeChatterLine choice)
    {
        var data = SaveManager.Data;
        // Any answer clears the stander, so the click path and IsReconcileStanding stop treating
        // this unit as waiting.
        standerId = null;

        if (choice.ChoiceTag != HomeChatterChoiceTag.Reconcile)
        {
            // A wrong answer leaves affection alone and blocks this unit for
            // ReconcileCooldownRaids returns, counted down by TickReconcileCooldowns.
            data.SetReconcileCooldown(unit.Id, life.ReconcileCooldownRaids);
            SaveManager.Save();
            Debug.Log($"{LogPrefix} 仲直り:{unit.name} への返事は外れました(好感度はそのまま)。"
                      + $"{life.ReconcileCooldownRaids}回のレイドの間、{unit.name} の仲直りは出ません。");
            return 0;
        }

        data.SetReconcileCooldown(unit.Id, 0);
        // This raises the unit only up to ReconcileAffection; a unit already at or above it gets
        // 0, and AddScaled is skipped. Example: target -10 and current -40 pass 30 to AddScaled.
        int toStage = Mathf.Max(0, life.ReconcileAffection - AffectionService.Get(unit.Id));
        int amount = toStage > 0 ? AffectionService.AddScaled(gate.Config, unit.Id, toStage, false) : 0;
        // The flag is set on a correct answer even when no affection moved.
        data.SetStoryFlag(GetReconcileFlag(unit.Id), true);
        SaveManager.Save();
        Debug.Log($"{LogPrefix} 仲直り:{unit.name} と仲直りできました。好感度が {amount:+0;-0;0} 動いて、今は "
                  + $"{AffectionService.Get(unit.Id)}({AffectionService.GetStageName(gate.GetStage(unit))})。");
        return amount;
    }

    // ===== 仲直り =====

    string standerId;         // 仲直りを待って立っている子(いないなら null)
    bool forceStander;        // 開発用: 確率を無視して立たせる

    /// <summary>
    /// 仲直りを待って立つ子を決める(いないなら null)。
    /// </summary>
    public UnitData PickReconcileStander()
    {
        standerId = null;
        // The force flag is used for one pick and then cleared.
        bool forced = forceStander;
        forceStander = false;
        if (gate == null || life == null) return null;
        // Unless forced, a roll at or above ReconcileChance means no unit stands.
        if (!forced && Random.value >= life.ReconcileChance) return null;

        var candidates = new List<UnitData>();
        foreach (UnitData unit in gate.BuildRoster())
        {
            if (gate.GetStage(unit) != AffectionStage.Distrust) continue;
            if (SaveManager.Data.IsReconcileCoolingDown(unit.Id)) continue;
            if (!HasSeenDistrustTalk(unit)) continue; // その子の「不信」の会話を見たあとだけ
            if (gate.PickTalk(HomeChatterKind.FriendReconcile, unit) == null) continue;
            candidates.Add(unit);
        }
        if (candidates.Count == 0) return null;

        // The pick is uniform among eligible units; standerId records it for the click and
        // standing checks.
        var picked = candidates[Random.Range(0, candidates.Count)];
        standerId = picked.Id;
        return picked;
    }

    public static string GetReconcileFlag(string unitId) => "ky_reconcile_" + unitId;

    /// <summary>
    /// その子の「不信」の会話を見たか。その会話が無いなら見たことにする。
    /// </summary>
    static bool HasSeenDistrustTalk(UnitData unit)
    {
        var catalog = StoryCatalog.Get();
        var talk = catalog != null ? catalog.FindByOwner(StoryEventKind.Distrust, unit.Id) : null;
        // With no catalog, or no Distrust talk for this unit, the unit counts as having seen it.
        return talk == null || StoryProgress.HasSeenEvent(talk.Id);
    }

    bool IsReconcileStanding()
    {
        // The stander counts only while it is actually in the stage cast, not just because
        // standerId is set.
        var cast = gate != null && gate.Stage != null ? gate.Stage.Cast : null;
        if (string.IsNullOrEmpty(standerId) || cast == null) return false;
        foreach (UnitData member in cast.Members)
        {
            if (member != null && member.Id == standerId) return true;
        }
        return false;
    }

    /// <summary>
    /// ハブで立っている子をクリックしたときに仲直りを始める。
    /// 仲直りを待つ子でなければ何も起きず false。
    /// </summary>
    public bool TryStartReconcileByClick(UnitData unit)
    {
        if (unit == null || unit.Id != standerId || gate == null || !gate.IsQuiet) return false;
        if (gate.GetStage(unit) != AffectionStage.Distrust) return false;
        var talk = gate.PickTalk(HomeChatterKind.FriendReconcile, unit);
        // ignoreBudget lets a click start reconciliation even after the visit's budget is used.
        return talk != null && TryPlay(unit, talk, "仲直り", ignoreBudget: true);
    }

    /// <summary>
    /// 交友の寄りの様式。好感度段階ごとの距離に合わせる。
    /// </summary>
    HomeLiveStyle StyleFor(UnitData unit)
    {
        var baseStyle = life.FriendCloseUp;
        float distance = life.GetFriendDistance(gate.GetStage(unit));
        // The shared base style is returned when the stage distance already matches; otherwise a
        // copy with that distance is used.
        return Mathf.Approximately(distance, baseStyle.distance) ? baseStyle : baseStyle.WithDistance(distance);
    }

    /// <summary>
    /// 帰還直後で、おねだりで迫る子がいるか(その時は交友を出さない)。
    /// </summary>
    bool IsCloseUpComing()
    {
        return raidJustReturned && RequestNeglectService.FindCloseUpTarget(life) != null;
    }

    IEnumerator WaitQuiet(float seconds)
    {
        // Time counts only while the hub is quiet and uses unscaled time, so time-scale changes do
        // not stretch the wait. Even with 0 seconds, the loop still waits for quiet.
        int visit = gate.VisitCount;
        float left = seconds;
        waitedOk = false;
        while (left > 0f || !gate.IsQuiet)
        {
            // A new visit count means the player left, so the wait ends with waitedOk still false.
            if (gate.VisitCount != visit) yield break;  // ハブを離れた
            if (gate.IsQuiet) left -= Time.unscaledDeltaTime;
            yield return null;
        }
        waitedOk = true;
    }

    IEnumerator DecideRoutine(bool forDev)
    {
        // お出迎えの後に回るよう、お出迎えの待ち時間も足す
        yield return WaitQuiet(forDev ? 0f : life.GreetingDelay + life.FriendDelay);
        // Read as !waitedOk || (!forDev && (...)): dev runs skip only the budget and close-up
        // checks, not a failed wait.
        if (!waitedOk || !forDev && (!gate.HasBudget || IsCloseUpComing()))
        {
            routine = null;
            yield break;
        }

        // A unit standing for reconciliation takes this visit's slot.
        if (!forDev && IsReconcileStanding())
        {
            Debug.Log(LogPrefix + " 仲直りを待つ子が立っているので、この訪問では、ほかの交友の出来事は出しません。");
            routine = null;
            yield break;
        }

        UnitData unit;
        HomeChatterTalk talk;
        // eventOpen is cleared only when the gate accepts the play.
        if (TryPickEvent(forDev, out unit, out talk))
        {
            if (TryPlay(unit, talk, forDev ? "開発用:交友の出来事" : "交友の出来事",
                        ignoreBudget: forDev))
                eventOpen = false;
        }
        routine = null;
    }

    /// <summary>
    /// 交友の出来事を出す子と台本を選ぶ。「普通」の子がいればその中から、
    /// いなければ「信頼」の子から、それぞれの確率で選ぶ。
    /// </summary>
    bool TryPickEvent(bool forDev, out UnitData unit, out HomeChatterTalk talk)
    {
        unit = null;
        talk = null;

        var normals = new List<UnitData>();
        var trusts = new List<UnitData>();
        var tops = new Dictionary<UnitData, HomeChatterTalk>();
        var roster = gate.BuildRoster();
        // Ascending affection, so in dev mode the lowest-affection eligible unit is taken first.
        roster.Sort((a, b) => AffectionService.Get(a.Id).CompareTo(AffectionService.Get(b.Id)));
        foreach (UnitData candidate in roster)
        {
            var stage = gate.GetStage(candidate);
            // Outside dev mode, units seen recently and units not at Normal or Trust are skipped.
            if (!forDev && (gate.IsRecent(candidate) || (stage != AffectionStage.Normal && stage != AffectionStage.Trust)))
                continue;
            var picked = PickFriendTalk(candidate);
            if (picked == null) continue;

            tops[candidate] = picked;
            (stage == AffectionStage.Trust ? trusts : normals).Add(candidate);
            if (forDev)
            {
                unit = candidate;
                talk = picked;
                return true;
            }
        }

        // Trust units are considered only when no Normal unit has a talk. The chance follows the
        // same choice.
        var pool = normals.Count > 0 ? normals : trusts;
        float chance = normals.Count > 0 ? life.FriendChanceNormal : life.FriendChanceTrust;
        if (pool.Count == 0)
        {
            Debug.Log(LogPrefix + " 「普通」「信頼」の子で、出せる台本がある子がいないので、"
                      + "交友の出来事はありません。");
            return false;
        }

        // Example: with FriendChanceNormal 0.4, a roll of 0.4 or more gives no event this visit.
        if (Random.value >= chance)
        {
            Debug.Log(LogPrefix + " この訪問では、交友の出来事はありません(確率 "
                      + chance.ToString("P0") + "。"
                      + (normals.Count > 0 ? "「普通」" : "「信頼」") + "の子 " + pool.Count + "人)。");
            return false;
        }

        // The pick is uniform within the pool; the talk was already chosen per unit in
        // PickFriendTalk.
        unit = pool[Random.Range(0, pool.Count)];
        talk = tops[unit];
        return true;
    }

    /// <summary>
    /// 答えたら二度と出ない種類(話題・頼みごと)か。
    /// </summary>
    static bool IsOnceKind(HomeChatterTalk talk)
    {
        return talk != null && (talk.Kind == HomeChatterKind.FriendTopic
                                || talk.Kind == HomeChatterKind.FriendFavor);
    }

    HomeChatterTalk PickUnanswered(HomeChatterKind kind, UnitData unit)
    {
        return gate.PickTalk(kind, unit,
                             candidate => !SaveManager.Data.HasAnsweredFriendTalk(candidate.Id));
    }

    /// <summary>
    /// どの種類の出来事を出すか: 話題・頼みごと・約束を重みの比で選ぶ。
    /// 台本がない種類は重み 0 として扱う。
    /// </summary>
    HomeChatterTalk PickFriendTalk(UnitData unit)
    {
        // A kind whose weight is 0 is not even looked up. A promise talk is offered only while no
        // promise is in progress.
        var topic = life.FriendWeightTopic > 0f ? PickUnanswered(HomeChatterKind.FriendTopic, unit) : null;
        var favor = life.FriendWeightFavor > 0f ? PickUnanswered(HomeChatterKind.FriendFavor, unit) : null;
        var promise = life.FriendWeightPromise > 0f && SaveManager.Data.PromiseState == HomePromiseState.None
            ? gate.PickTalk(HomeChatterKind.FriendPromise, unit) : null;

        float wTopic = topic != null ? life.FriendWeightTopic : 0f;
        float wFavor = favor != null ? life.FriendWeightFavor : 0f;
        float wPromise = promise != null ? life.FriendWeightPromise : 0f;
        float total = wTopic + wFavor + wPromise;
        if (total <= 0f) return null;

        // Example: weights 2, 1 and 1 give a total of 4. Below 2 gives a topic, below 3 a favor,
        // otherwise the promise. Random.value can be exactly 1, so pick can equal total; the
        // fallback then returns the last kind that is present.
        float pick = Random.value * total;
        if (pick < wTopic) return topic;
        return pick < wTopic + wFavor ? favor : (promise != null ? promise : (favor != null ? favor : topic));
    }

    /// <summary>
    /// 約束の結果: 帰還後のハブで 1 回だけ見せる。おねだりが先なら次の訪問に回す。
    /// </summary>
    IEnumerator PromiseResultRoutine()
    {
        // Deferring on a close-up leaves the promise state untouched, so Update tries again on the
        // next visit.
        yield return WaitQuiet(life.PromiseResultDelay);
        if (!waitedOk || !gate.HasBudget)
        {
            routine = null;
            yield break;
        }
        if (IsCloseUpComing())
        {
            Debug.Log(LogPrefix + " 約束の結果は、病みおねだりが先なので、次にハブへ戻った時に見せます。");
            routine = null;
            yield break;
        }
        ShowPromiseResult(false);
        routine = null;
    }

    /// <summary>
    /// 約束の結果で好感度を動かし、その子の結果の会話を見せて、約束を消す。
    /// </summary>
    void ShowPromiseResult(bool ignoreBudget)
    {
        var data = SaveManager.Data;
        string unitId = data.PromiseUnitId;
        bool kept = data.PromiseState == HomePromiseState.Kept;
        // The promise is cleared before anything else, so the result is shown at most once, even
        // when the unit is missing or the talk cannot play.
        data.SetPromise(null, HomePromiseState.None);

        UnitData unit = gate.BuildRoster().Find(candidate => candidate.Id == unitId);
        if (unit == null)
        {
            SaveManager.Save();
            Debug.Log(LogPrefix + " 約束の子 " + unitId + " が手持ちにいないので、約束を消しました。");
            return;
        }

        var config = gate.Config;
        // Keeping a promise gives PromiseKeptAffection. Breaking it removes PromiseBrokenLoss,
        // clamped by LimitLoss so that the loss alone cannot push the unit into Distrust.
        int amount = kept ? life.PromiseKeptAffection : LimitLoss(config, unitId, -life.PromiseBrokenLoss);
        int applied = AffectionService.AddScaled(config, unitId, amount, false);
        SaveManager.Save();
        Debug.Log(LogPrefix + " 約束を" + (kept ? "守った" : "破った") + "ので、" + unit.name + " の好感度が "
                  + applied.ToString("+0;-0;0") + " 動きました。今は " + AffectionService.Get(unitId) + "。");

        var resultKind = kept ? HomeChatterKind.FriendPromiseKept : HomeChatterKind.FriendPromiseBroken;
        var talk = gate.PickTalk(resultKind, unit);
        // Affection has already moved and been saved; failing to play only skips the scene.
        if (talk == null ||
            !gate.TryPlayCloseUp(unit, talk, StyleFor(unit),
                                 kept ? "約束を守ってもらえた" : "約束を破られた",
                                 null, null, ignoreBudget, applied))
            Debug.Log(LogPrefix + " " + unit.name + " の約束の" + (kept ? "fm" : "fb")
                      + "の台本が無いか、出せなかったので、見せずに好感度だけ動かしました。");
    }

    /// <summary>
    /// 開発用: メニューから返事のある交友の出来事を試す。始めたら null、だめな時は理由を返す。
    /// </summary>
    public string PlayTestForDev()
    {
        if (gate == null || !gate.IsQuiet)
            return "今は出せません(ハブ以外の画面・小窓・会話・ホームの案内・訓練のおすすめ・おねだりの窓・ほかの演出のどれかが出ています)";
        // Units are tried from lowest affection.
        var roster = gate.BuildRoster();
        roster.Sort((a, b) => AffectionService.Get(a.Id).CompareTo(AffectionService.Get(b.Id)));
        foreach (UnitData unit in roster)
        {
            foreach (var kind in ChoiceKinds)
            {
                var talk = gate.PickTalk(kind, unit);
                if (talk != null && talk.HasChoices)
                    return TryPlay(unit, talk, "開発用:交友の出来事を試します(" + kind + ")", ignoreBudget: true)
                        ? null : "出来事を始められませんでした";
            }
        }
        return "手持ちの子に、返事のある交友の台本"
               + "(HomeChatter.tsv の fw・ft・fy・fn)がありません"
               + "(Tools → Defense → ストーリー → ハブの雑談を取り込む を試してください)";
    }

    /// <summary>開発用: 約束の頼みを今すぐ始める。始めたら null、だめな時は理由を返す。</summary>
    public string PromiseNowForDev()
    {
        if (gate == null || !gate.IsQuiet || routine != null)
            return "今は出せません(ハブ以外の画面・小窓・会話・おねだりの窓・ほかの演出の"
                   + "どれかが出ているか、交友の出来事を決めている途中です)";
        // This refuses while any promise exists, so an existing one is never overwritten.
        if (SaveManager.Data.PromiseState != HomePromiseState.None)
            return "もう約束があります("
                   + SaveManager.Data.PromiseUnitId + "・"
                   + SaveManager.Data.PromiseState + ")。「交友:約束を消す」で消せます";
        var roster = gate.BuildRoster();
        roster.Sort((a, b) => AffectionService.Get(a.Id).CompareTo(AffectionService.Get(b.Id)));
        foreach (UnitData unit in roster)
        {
            var talk = gate.PickTalk(HomeChatterKind.FriendPromise, unit);
            if (talk != null)
                return TryPlay(unit, talk, "開発用:約束の頼み", ignoreBudget: true)
                    ? null : "出来事を始められませんでした";
        }
        return "手持ちの子に、約束の頼みの台本(fy)がありません";
    }

    /// <summary>
    /// 開発用: 指定した種類の、まだ答えていない交友の出来事を今すぐ始める。
    /// 始めたら null、だめな時は理由を返す。
    /// </summary>
    public string PlayOnceKindNowForDev(HomeChatterKind kind)
    {
        if (gate == null || !gate.IsQuiet || routine != null)
            return "今は出せません(ハブ以外の画面・小窓・会話・おねだりの窓・ほかの演出の"
                   + "どれかが出ているか、交友の出来事を決めている途中です)";
        var roster = gate.BuildRoster();
        roster.Sort((a, b) => AffectionService.Get(a.Id).CompareTo(AffectionService.Get(b.Id)));
        bool exists = false;
        foreach (UnitData unit in roster)
        {
            // exists tracks whether any talk of this kind exists at all, so the message can tell
            // "no scripts" apart from "all answered".
            exists |= gate.PickTalk(kind, unit) != null;
            var talk = PickUnanswered(kind, unit);
            if (talk != null)
                return TryPlay(unit, talk, "開発用:" + kind, ignoreBudget: true)
                    ? null : "出来事を始められませんでした";
        }
        if (!exists) return "手持ちの子に、この種類(" + kind + ")の台本がありません";
        return "手持ちの子の台本は、どれももう答えてあります(「交友:答えた話題と頼みごとを忘れる」で、"
               + "もう一度出せます)";
    }

    /// <summary>
    /// 開発用: 「不信」の子との仲直りを今すぐ始める。始めたら null、だめな時は理由を返す。
    /// </summary>
    public string ReconcileNowForDev()
    {
        if (gate == null || !gate.IsQuiet || routine != null)
            return "今は出せません(ハブ以外の画面・小窓・会話・おねだりの窓・ほかの演出の"
                   + "どれかが出ているか、交友の出来事を決めている途中です)";
        var roster = gate.BuildRoster();
        roster.Sort((a, b) => AffectionService.Get(a.Id).CompareTo(AffectionService.Get(b.Id)));
        foreach (UnitData unit in roster)
        {
            // Only Distrust units are tried, from lowest affection.
            var talk = gate.GetStage(unit) == AffectionStage.Distrust
                ? gate.PickTalk(HomeChatterKind.FriendReconcile, unit) : null;
            if (talk != null)
                return TryPlay(unit, talk, "開発用:仲直り", ignoreBudget: true)
                    ? null : "出来事を始められませんでした";
        }
        return "「不信」の子で、仲直りの台本(fn)がある子がいません"
               + "(Tools → Defense → 開発用:好感度 → エレナ −10 を、−30 以下になるまで押してください)";
    }

    /// <summary>
    /// 開発用: 確率を無視して、仲直りを待つ子をハブに立たせる。立てたら null、だめな時は理由を返す。
    /// </summary>
    public string StandReconcileForDev()
    {
        var cast = gate != null && gate.Stage != null ? gate.Stage.Cast : null;
        if (cast == null || !gate.IsQuiet)
            return "今は出せません(ハブ以外の画面・小窓・会話・ほかの演出のどれかが出ています)";
        // PickReconcileStander reads and clears the flag; resetting it here keeps it from carrying
        // into a later recast if nothing used it.
        forceStander = true;
        cast.RecastForDev();
        forceStander = false;
        // Success is judged by cast membership after the recast.
        if (!IsReconcileStanding())
            return "「不信」の子で、仲直りの台本(fn)があり、待ちの間でない子がいません"
                   + "(エレナ −10 で「不信」にするか、「交友:仲直りの待ちを消す」を試してください)。"
                   + "【EV-2】その子の物語の「不信」の会話(distrust_〇〇)を見る前も立ちません"
                   + "(ハブに戻って不信の会話を見てから試してください)";
        return null;
    }

    /// <summary>開発用: 仲直りの待ちを消す。消した数を返す。</summary>
    public static int ClearReconcileCooldownsForDev()
    {
        int cleared = SaveManager.Data.ClearReconcileCooldowns();
        SaveManager.Save();
        return cleared;
    }

    /// <summary>開発用: 答えた話題・頼みごとを忘れる。忘れた数を返す。</summary>
    public static int ClearAnsweredForDev()
    {
        int cleared = SaveManager.Data.ClearFriendTalksAnswered();
        SaveManager.Save();
        return cleared;
    }

    /// <summary>開発用: 約束を守った / 破ったことにして、その結果を今すぐ見せる。
    /// 約束が無ければ好感度の低い子で試す。始めたら null、だめな時は理由を返す。</summary>
    public string ResolvePromiseForDev(bool kept)
    {
        if (gate == null || !gate.IsQuiet || routine != null)
            return "今は出せません(ハブ以外の画面・小窓・会話・おねだりの窓・ほかの演出の"
                   + "どれかが出ています)";
        var data = SaveManager.Data;
        string unitId = data.PromiseUnitId;
        // With no stored promise, the lowest-affection unit in the roster is used.
        if (string.IsNullOrEmpty(unitId))
        {
            var roster = gate.BuildRoster();
            roster.Sort((a, b) => AffectionService.Get(a.Id).CompareTo(AffectionService.Get(b.Id)));
            unitId = roster.Count > 0 ? roster[0].Id : null;
        }
        if (string.IsNullOrEmpty(unitId)) return "手持ちの子がいません";

        data.SetPromise(unitId, kept ? HomePromiseState.Kept : HomePromiseState.Broken);
        // The state is set just before ShowPromiseResult, which reads it, clears it and saves.
        ShowPromiseResult(true);
        return null;
    }

    public static void ClearPromiseForDev()
    {
        SaveManager.Data.SetPromise(null, HomePromiseState.None);
        SaveManager.Save();
    }
}
