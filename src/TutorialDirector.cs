/*
 * Runs a scripted tutorial by stepping through the lines of a TutorialData asset and advancing
 * when each line's trigger fires. Game notifications arrive through static GameEvents
 * subscriptions. Each handler checks the current line's AdvanceOn and calls ShowLine(lineIndex +
 * 1). ShowLine resets per-line counters, skips lines that are null or whose retreat condition does
 * not match, shows text and highlights, and applies controls. It then moves on again if the
 * trigger is already satisfied. Update drives Timer lines, front-line progress and the attack
 * alert, which pauses advancement. Prepare hold, camera lock and base protection are tracked by
 * flags so each change is sent once, and ReleaseControls undoes them.
 */
using System.Collections.Generic;

using UnityEngine;

// チュートリアル案内の進行役。セリフを順に出し、進行条件を見て次に進む。
//   ① 撤退を選ぶ/進む分岐(撤退ブランチ)— 撤退ポイントに着くと RetreatPointReached が
//      来てそこで足が止まり、RetreatDecided(撤退/進む)でどちらの列に乗るかが決まる。
//      Condition(AfterRetreat/AfterAdvance)の合う行だけを出す
//   ② カメラ操作の確認 — CameraMoved(カメラを合計 CameraMoveDistance m 動かしたら次へ)/
//      CameraZoomed(拡大縮小)
//   ③ 拠点の攻撃通知 — 守りの期間中に攻撃された空きベースを、
//      カメラを寄せて知らせる
//
// 進行条件(AdvanceOn):
//   Next ・・・ 「次へ」ボタンを押したとき
//   Timer ・・・ 出してから Seconds 秒たったとき
//   ほか ・・・ ゲームの通知が来たとき。出す時点で満たされている条件は IsAlreadySatisfied で飛ばす
//
// 案内中の制御(準備の一時停止・拠点の守り・カメラの固定)は、案内を閉じるときに必ず戻す。
// 終わる条件(TutorialProgress):
//   スキップ ・・・ MarkSkipped
//   通しきり ・・・ セリフを出し終えたとき、またはスキップされずに GameEnded が来たとき MarkCompleted

public class TutorialDirector : MonoBehaviour
{
    /// <summary>
    /// When null, no panel or highlight is created, so ShowLine returns at once and CurrentLine
    /// stays null for the whole run.
    /// </summary>
    TutorialData data;
    TutorialCommsPanel panel;
    TutorialHighlight highlight;
    /// <summary>
    /// Starts at -1 so CurrentLine is null until Start calls ShowLine(0); it equals Lines.Count
    /// after the last line has been shown.
    /// </summary>
    int lineIndex = -1;
    /// <summary>
    /// Unscaled seconds since the current line was shown, reset by ShowLine.
    /// </summary>
    float lineTimer;
    bool isSkipped;
    bool isFinished;
    /// <summary>
    /// Mirrors the hold state last sent through GameEvents, so only changes are sent and
    /// ReleaseControls knows what to undo.
    /// </summary>
    bool isHoldingPrepare;
    /// <summary>
    /// True while a camera focus request is in force; an unlock is raised only when this is true.
    /// </summary>
    bool isCameraFocused;
    /// <summary>
    /// Reset on every line, so only movement made while a CameraMoved line is current counts toward
    /// the distance.
    /// </summary>
    float cameraMovedMeters;
    /// <summary>
    /// Stays true once any ally is spawned, so a later UnitPlaced line is passed at once by
    /// IsAlreadySatisfied.
    /// </summary>
    bool hasPlacedAlly;
    bool isProtectingBases;
    /// <summary>
    /// While true, Update runs only UpdateAlert and the current line cannot advance on timers or
    /// front-line progress.
    /// </summary>
    bool isAlerting;
    DefenseBase alertBase;
    float alertTimer;
    /// <summary>
    /// Never cleared, so each base can trigger the attack alert at most once for the lifetime of
    /// the director.
    /// </summary>
    readonly HashSet<DefenseBase> alertedBases = new HashSet<DefenseBase>();
    // 最前線ガイドでカメラを寄せている拠点 — 拠点が埋まるたびに次に移す
    DefenseBase frontLineFocus;
    // 最後の撤退判断(撤退ブランチの条件付きセリフ用)
    bool? retreatChosen;
    // 撤退ポイントに着いて、まだ判断していないか
    bool isRetreatPointOpen;
    /// <summary>
    /// Last values from the phase event; currentWave is 0 before the first event, which
    /// UpdateBaseProtection treats as inside the protection window.
    /// </summary>
    WavePhase currentPhase;
    int currentWave;

    // 訓練レイドの案内を組む
    public static TutorialDirector Create(UiTheme theme, TutorialData data)
    {
        // Data is assigned before Start runs, so the ShowLine(0) call in Start sees it.
        var go = new GameObject("TutorialDirector");
        TutorialDirector director = go.AddComponent<TutorialDirector>();
        director.data = data;

        if (data != null)
        {
            // Panel buttons are wired here; both Next and Skip handlers go through the same guards
            // as the game events.
            director.panel = TutorialCommsPanel.Create(theme, data.CharactersPerSecond);
            director.panel.transform.SetParent(go.transform, false);
            director.panel.NextPressed += director.HandleNextPressed;
            director.panel.SkipPressed += director.HandleSkipPressed;

            director.highlight = TutorialHighlight.Create(theme, data.GroundRingMaterial);
            director.highlight.transform.SetParent(go.transform, false);
        }
        else
        {
            Debug.LogWarning(
                "[チュートリアル] Run_Tutorial の Tutorial Data が空なので、セリフを出せません。メニュー Tools → Defense → チュートリアル → 訓練レイドを用意する で入れられます。");
        }

        Debug.Log("[チュートリアル] 訓練レイドの案内を始めます。");
        return director;
    }

    /// <summary>
    /// Subscriptions are paired with OnDisable so a disabled director receives no game
    /// notifications; handlers cope with null data through CurrentLine.
    /// </summary>
    void OnEnable()
    {
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnAbilityUsed += HandleAbilityUsed;
        GameEvents.OnRetreatPointReached += HandleRetreatPointReached;
        GameEvents.OnRetreatDecided += HandleRetreatDecided;
        GameEvents.OnPlayerCameraMoved += HandlePlayerCameraMoved;
        GameEvents.OnPlayerCameraZoomed += HandlePlayerCameraZoomed;
        GameEvents.OnBaseDamaged += HandleBaseDamaged;
    }

    void OnDisable()
    {
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnAbilityUsed -= HandleAbilityUsed;
        GameEvents.OnRetreatPointReached -= HandleRetreatPointReached;
        GameEvents.OnRetreatDecided -= HandleRetreatDecided;
        GameEvents.OnPlayerCameraMoved -= HandlePlayerCameraMoved;
        GameEvents.OnPlayerCameraZoomed -= HandlePlayerCameraZoomed;
        GameEvents.OnBaseDamaged -= HandleBaseDamaged;
    }

    void OnDestroy()
    {
        // Ensures a destroyed director does not leave preparation held, the camera locked or bases
        // protected.
        ReleaseControls();
    }

    // 味方が置かれたら覚えておき、UnitPlaced の行なら次へ進む
    void HandleUnitSpawned(Unit unit)
    {
        // Only ally units count; other spawns neither set the flag nor advance.
        if (unit == null || unit.Form != UnitForm.Ally)
        {
            return;
        }
        hasPlacedAlly = true;
        TutorialLine line = CurrentLine;
        if (line == null || line.AdvanceOn != TutorialTrigger.UnitPlaced)
        {
            return;
        }
        Debug.Log($"[チュートリアル] {unit.Data?.Id} の配置を確認しました。次へ進みます。");
        // Lines past the one shown are reached through ShowLine, which may skip further lines.
        ShowLine(lineIndex + 1);
    }

    // フェーズ切替のたびに拠点の守りを入れ直し、CombatStarted の行を進める
    void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        currentPhase = phase;
        currentWave = waveNumber;

        // Rechecked on every phase change because the wave number may have crossed
        // ProtectUntilWave; with a limit of 2, the wave 3 event turns protection off.
        UpdateBaseProtection();

        TutorialLine line = CurrentLine;
        // MinWave lets a line wait for a later wave: with MinWave 3, combat in wave 2 does not
        // advance.
        if (line != null
            && line.AdvanceOn == TutorialTrigger.CombatStarted
            && IsCombatReached(line))
        {
            Debug.Log($"[チュートリアル] ウェーブ{waveNumber}の戦闘が始まりました。次へ進みます。");
            ShowLine(lineIndex + 1);
        }
    }

    // 戦闘(またはボス)フェーズで、行の MinWave 以降のウェーブか
    bool IsCombatReached(TutorialLine line)
    {
        // The Boss phase counts as combat too.
        return (currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss)
               && currentWave >= line.MinWave;
    }

    void HandleAbilityUsed(AbilityData ability, Vector3 point)
    {
        TutorialLine line = CurrentLine;
        if (line != null && line.AdvanceOn == TutorialTrigger.AbilityUsed)
        {
            Debug.Log($"[チュートリアル] {ability?.Id} が使われました。次へ進みます。");
            ShowLine(lineIndex + 1);
        }
    }

    // 撤退ポイントに着いた — 今の行から先にある RetreatPointReached の行の次へ進む
    void HandleRetreatPointReached(int waveNumber, int maxWaves)
    {
        // Set even with no current line, so a RetreatPointReached line shown later is passed at
        // once.
        isRetreatPointOpen = true;
        if (CurrentLine == null)
        {
            return;
        }
        for (int i = lineIndex; i < data.Lines.Count; i++)
        {
            TutorialLine line = data.Lines[i];
            if (line != null && line.AdvanceOn == TutorialTrigger.RetreatPointReached)
            {
                Debug.Log($"[チュートリアル] 撤退ポイントに着きました(ウェーブ{waveNumber})。{line.Id} の次へ進みます。");
                ShowLine(i + 1);
                return;
            }
        }
    }

    void HandleRetreatDecided(bool retreat)
    {
        isRetreatPointOpen = false;
        // Stored before advancing so MatchesCondition can pick the AfterRetreat or AfterAdvance
        // lines that ShowLine walks into.
        retreatChosen = retreat;
        TutorialLine line = CurrentLine;
        if (line != null && line.AdvanceOn == TutorialTrigger.RetreatDecided)
        {
            Debug.Log($"[チュートリアル] 撤退ポイントで「{(retreat ? "撤退" : "進む")}」を選びました。次へ進みます。");
            ShowLine(lineIndex + 1);
        }
    }

    // カメラを動かした距離を足していき、CameraMoveDistance に届いたら次へ
    void HandlePlayerCameraMoved(float meters)
    {
        TutorialLine line = CurrentLine;
        if (line == null || line.AdvanceOn != TutorialTrigger.CameraMoved)
        {
            return;
        }
        // With a distance of 10 and moves of 4, 4 and 3, the total reaches 11 on the third event
        // and the line advances.
        cameraMovedMeters += meters;
        if (cameraMovedMeters >= data.CameraMoveDistance)
        {
            Debug.Log($"[チュートリアル] カメラが {cameraMovedMeters:0.0}m 動きました。次へ進みます。");
            ShowLine(lineIndex + 1);
        }
    }

    void HandlePlayerCameraZoomed()
    {
        TutorialLine line = CurrentLine;
        if (line != null && line.AdvanceOn == TutorialTrigger.CameraZoomed)
        {
            Debug.Log("[チュートリアル] カメラのズームを確認しました。次へ進みます。");
            ShowLine(lineIndex + 1);
        }
    }

    // 案内中かつ ProtectUntilWave までは、拠点の耐久を BaseProtectFloor より下げない
    void UpdateBaseProtection()
    {
        // Protection needs a current line, a positive wave limit and floor, and a wave inside the
        // limit, so it lapses after the last line or past the limit.
        bool wantsProtection = CurrentLine != null
                               && data.ProtectUntilWave > 0
                               && data.BaseProtectFloor > 0f
                               && currentWave <= data.ProtectUntilWave;
        if (wantsProtection == isProtectingBases)
        {
            return;
        }
        isProtectingBases = wantsProtection;
        // A floor of 0 is sent to turn protection off.
        GameEvents.SetBaseProtection(wantsProtection ? data.BaseProtectFloor : 0f);
        Debug.Log(wantsProtection
            ? $"[チュートリアル] ベースの守りを入れました(ウェーブ{data.ProtectUntilWave}まで、耐久を {data.BaseProtectFloor:P0} より下げない)。"
            : "[チュートリアル] ベースの守りを外しました。ここからは、ふつうのレイドと同じです。");
    }

    // 守りの期間中に空いている拠点が攻撃されたら、拠点ごとに一度だけ知らせる
    void HandleBaseDamaged(DefenseBase defenseBase)
    {
        // This event can arrive when data is null, so the alert line is read defensively.
        TutorialLine alertLine = data != null ? data.AttackAlert : null;
        // Alerts fire only while protection is on, one at a time, only for unmanned bases and once
        // per base.
        if (!isProtectingBases
            || isAlerting
            || CurrentLine == null
            || panel == null
            || alertLine == null
            || string.IsNullOrEmpty(alertLine.TextKey)
            || !TutorialHighlight.IsUnmanned(defenseBase)
            || alertedBases.Contains(defenseBase))
        {
            return;
        }

        // Recorded before showing, so repeated damage to the same base cannot raise a second
        // alert.
        alertedBases.Add(defenseBase);
        isAlerting = true;
        alertBase = defenseBase;
        alertTimer = 0f;
        panel.ShowLine(alertLine.Speaker, alertLine.TextKey, showNext: false);
        if (highlight != null)
        {
            highlight.SetBaseTarget(defenseBase);
        }
        // カメラを固定していなければ、攻撃された拠点へ向ける
        if (!isCameraFocused)
        {
            GameEvents.RaiseCameraLookAtRequested(
                defenseBase.transform.position, alertLine.FocusDistance);
        }
        GameEvents.RaiseSoundRequested(SoundId.Click);
        if (alertLine.PlayVoice && alertLine.Speaker != null)
        {
            GameEvents.RaiseVoiceRequested(alertLine.Speaker, alertLine.VoiceCategory);
        }
        Debug.Log($"[チュートリアル] 空いている {defenseBase.name} が攻撃されたので、知らせました。");
    }

    // 攻撃された拠点に配置されるか、AttackAlert.Seconds 秒たったら
    // 知らせを閉じて元のセリフと目印に戻す
    void UpdateAlert()
    {
        // Unscaled time keeps the alert duration independent of the game's time scale.
        alertTimer += Time.unscaledDeltaTime;
        // A destroyed base compares equal to null, which closes the alert just as a placement
        // does.
        bool placedOrGone = alertBase == null || alertBase.IsOccupied || alertBase.PlacedUnitCount > 0;
        // With Seconds 5, the alert closes after 5 unscaled seconds unless a unit is placed
        // sooner.
        if (!placedOrGone && alertTimer < data.AttackAlert.Seconds)
        {
            return;
        }

        Debug.Log(placedOrGone ? "[チュートリアル] 攻撃されたベースに配置しました。元のセリフに戻ります。" : "[チュートリアル] 攻撃の知らせを閉じて、元のセリフに戻ります。");
        isAlerting = false;
        alertBase = null;

        // Only the text and highlights are restored; ApplyControls is not rerun, so camera and
        // hold state stay as they were.
        TutorialLine line = CurrentLine;
        if (line == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(line.TextKey))
        {
            panel.ShowLine(line.Speaker, line.TextKey, IsAdvancedByNext(line));
        }
        else
        {
            panel.HideLine();
        }
        if (highlight != null)
        {
            highlight.SetTargets(line.Highlights);
        }
    }

    // 最前線の拠点の配置状況
    static void CountFrontLine(out int manned, out int total)
    {
        manned = 0;
        total = 0;
        IReadOnlyList<DefenseBase> bases = TutorialHighlight.GetFrontLineBases();
        if (bases == null)
        {
            return;
        }
        foreach (DefenseBase defenseBase in bases)
        {
            // IsOccupied の拠点は数えない
            if (defenseBase == null || defenseBase.IsOccupied)
            {
                continue;
            }
            total++;
            if (defenseBase.PlacedUnitCount > 0)
            {
                manned++;
            }
        }
    }

    // 最前線の進捗を目標表示に出し、すべて埋まったかを返す
    bool UpdateFrontLineProgress()
    {
        CountFrontLine(out int manned, out int total);
        if (panel != null)
        {
            panel.SetObjectiveProgress(manned, total);
        }
        // With no counted bases, 0 >= 0 is true, so a FrontLineManned line advances immediately.
        return manned >= total;
    }

    // 撤退ブランチの条件に合う行かを返す
    bool MatchesCondition(TutorialLine line)
    {
        switch (line.Condition)
        {
            case TutorialLineCondition.AfterRetreat:
                // Before any decision retreatChosen is null, which matches neither branch, so both
                // conditional lines are skipped.
                return retreatChosen == true;
            case TutorialLineCondition.AfterAdvance:
                return retreatChosen == false;
            default:
                return true;
        }
    }

    // セリフを出す時点ですでに満たされている進行条件を拾い漏らさない
    bool IsAlreadySatisfied(TutorialLine line)
    {
        // Triggers not listed need a fresh event after the line is shown.
        switch (line.AdvanceOn)
        {
            case TutorialTrigger.CombatStarted:
                return IsCombatReached(line);
            case TutorialTrigger.RetreatPointReached:
                return isRetreatPointOpen;
            case TutorialTrigger.UnitPlaced:
                return hasPlacedAlly;
            case TutorialTrigger.FrontLineManned:
                // Also refreshes the progress display as a side effect.
                return UpdateFrontLineProgress();
            default:
                return false;
        }
    }

    // セリフに書かれた制御の適用。HoldPrepare はスイッチが切り替わったときだけ送る
    void ApplyControls(TutorialLine line)
    {
        bool wantsHold = line.HoldPrepare;
        if (wantsHold != isHoldingPrepare)
        {
            isHoldingPrepare = wantsHold;
            GameEvents.SetPrepareHold(wantsHold);
            Debug.Log($"[チュートリアル] 準備の時間を{(wantsHold ? "止めました" : "動かしました")}。");
        }

        // Cleared on each line so UpdateFrontLineFocus picks a base afresh rather than keeping one
        // from an earlier line.
        frontLineFocus = null;
        if (IsFrontLineGuide(line))
        {
            UpdateFrontLineFocus();
            // 最前線ガイドでカメラを固定したら、ほかの移送はしない
            if (isCameraFocused)
            {
                return;
            }
        }

        // 目印のうち最初に位置が取れたものへカメラを向ける。LockCamera なら固定する
        Vector3 focusPoint = Vector3.zero;
        // Only the first highlight that yields a world point is used.
        bool hasFocusPoint = false;
        if (line.FocusCamera && line.Highlights != null)
        {
            foreach (TutorialHighlightTarget target in line.Highlights)
            {
                if (TutorialHighlight.TryGetWorldPoint(target, out focusPoint))
                {
                    hasFocusPoint = true;
                    break;
                }
            }
        }

        // With a lock, the focus request stays in force and no look-at is sent.
        if (hasFocusPoint && line.LockCamera)
        {
            isCameraFocused = true;
            GameEvents.RaiseCameraFocusRequested(focusPoint, line.FocusDistance);
            return;
        }

        // A lock from an earlier line is released before the plain look-at so the camera can move
        // freely.
        if (isCameraFocused)
        {
            isCameraFocused = false;
            GameEvents.RaiseCameraFocusUnlocked();
        }
        if (hasFocusPoint)
        {
            GameEvents.RaiseCameraLookAtRequested(focusPoint, line.FocusDistance);
        }
    }

    // FrontLineManned で進み、空いた最前線(FrontLineEmpty)を目印にして
    // カメラを固定する行か
    static bool IsFrontLineGuide(TutorialLine line)
    {
        // A line counts as a front-line guide only when it advances on FrontLineManned, both
        // focuses and locks the camera, and highlights FrontLineEmpty.
        if (line == null
            || line.AdvanceOn != TutorialTrigger.FrontLineManned
            || !line.FocusCamera
            || !line.LockCamera
            || line.Highlights == null)
        {
            return false;
        }
        foreach (TutorialHighlightTarget target in line.Highlights)
        {
            if (target == TutorialHighlightTarget.FrontLineEmpty)
            {
                return true;
            }
        }
        return false;
    }

    // 寄せている拠点が埋まったら、いちばん左の空いている最前線の拠点へカメラを移す
    void UpdateFrontLineFocus()
    {
        TutorialLine line = CurrentLine;
        // A new base is chosen only when there is none or the focused one has been manned; if none
        // is empty, the old focus stays.
        if (frontLineFocus == null || !TutorialHighlight.IsUnmanned(frontLineFocus))
        {
            DefenseBase next = TutorialHighlight.FindLeftmostEmptyFrontBase(Camera.main);
            if (next != null && next != frontLineFocus)
            {
                frontLineFocus = next;
                isCameraFocused = true;
                GameEvents.RaiseCameraFocusRequested(
                    next.transform.position, line != null ? line.FocusDistance : 20f);
                Debug.Log($"[チュートリアル] 空いている {next.name} にカメラを寄せました。");
            }
        }
        if (highlight != null)
        {
            highlight.SetFrontLineFocus(frontLineFocus);
        }
    }

    // 案内を閉じるとき(スキップ・終了・消滅)— 準備の一時停止・カメラの固定・
    // 拠点の守りを戻す
    void ReleaseControls()
    {
        // Each step checks its flag, so calls from skip, game end and OnDestroy send nothing
        // twice; alertedBases is kept.
        if (isHoldingPrepare)
        {
            isHoldingPrepare = false;
            GameEvents.SetPrepareHold(false);
        }
        if (isCameraFocused)
        {
            isCameraFocused = false;
            GameEvents.RaiseCameraFocusUnlocked();
        }
        isAlerting = false;
        alertBase = null;
        if (isProtectingBases)
        {
            isProtectingBases = false;
            GameEvents.SetBaseProtection(0f);
            Debug.Log("[チュートリアル] ベースの守りを外しました(案内の終わり)。");
        }
    }

    void Start()
    {
        // The first line is shown before the protection check because UpdateBaseProtection needs a
        // current line.
        ShowLine(0);
        UpdateBaseProtection();
    }

    void Update()
    {
        TutorialLine line = CurrentLine;
        if (line == null)
        {
            return;
        }

        // 攻撃の知らせが出ている間は、行を進めない
        if (isAlerting)
        {
            UpdateAlert();
            return;
        }

        // 最前線ガイドの行では、カメラを次の空いた拠点へ移し続ける
        if (line.AdvanceOn == TutorialTrigger.FrontLineManned && IsFrontLineGuide(line))
        {
            // Keeps moving the camera as bases fill, before progress is tested below.
            UpdateFrontLineFocus();
        }

        // Also refreshes the progress display every frame while the line is current.
        if (line.AdvanceOn == TutorialTrigger.FrontLineManned
            && UpdateFrontLineProgress())
        {
            Debug.Log($"[チュートリアル] 最前線のすべてのベースに配置しました。次へ進みます。");
            ShowLine(lineIndex + 1);
            return;
        }

        if (line.AdvanceOn != TutorialTrigger.Timer)
        {
            return;
        }

        lineTimer += Time.unscaledDeltaTime;
        // With Seconds 3, the line advances on the first frame where the accumulated time reaches
        // 3; Next can also advance it sooner.
        if (lineTimer >= line.Seconds)
        {
            ShowLine(lineIndex + 1);
        }
    }

    /// <summary>
    /// Null after skip or game end, before Start, when data is missing, and once the index has run
    /// past the last line.
    /// </summary>
    TutorialLine CurrentLine =>
        (isSkipped || isFinished
         || data == null
         || lineIndex < 0
         || lineIndex >= data.Lines.Count)
            ? null
            : data.Lines[lineIndex];

    // 指定した行のセリフを表示(範囲外 = 最後まで行った)。条件が合わない行や
    // すでに満たされている行は、そのまま次へ進める
    void ShowLine(int index)
    {
        // The panel is null only when data is null, so nothing is shown without data.
        if (isSkipped || isFinished || data == null || panel == null)
        {
            return;
        }

        // Per-line state is reset here, which also drops any open alert when a line is replaced.
        lineIndex = index;
        lineTimer = 0f;
        isAlerting = false;
        alertBase = null;
        cameraMovedMeters = 0f;

        // Running past the end hides the panel, releases controls and records completion.
        if (index >= data.Lines.Count)
        {
            panel.HideLine();
            panel.SetOverPopups(false);
            ClearHighlight();
            ReleaseControls();

            Debug.Log("[チュートリアル] セリフをすべて出し終えました。");
            TutorialProgress.MarkCompleted();
            return;
        }

        TutorialLine line = data.Lines[index];
        if (line == null || !MatchesCondition(line))
        {
            ShowLine(index + 1);
            return;
        }

        // 目標表示は ClearObjective か新しいキーが来るまで残る
        if (line.ClearObjective)
        {
            panel.SetObjective(null);
        }
        if (!string.IsNullOrEmpty(line.ObjectiveKey))
        {
            panel.SetObjective(line.ObjectiveKey);
        }
        panel.SetOverPopups(line.OverPopups);

        bool hasText = !string.IsNullOrEmpty(line.TextKey);
        if (hasText)
        {
            panel.ShowLine(line.Speaker, line.TextKey, IsAdvancedByNext(line));
        }
        else
        {
            // テキストなしの行はセリフを隠す
            panel.HideLine();
        }
        if (highlight != null)
        {
            highlight.SetTargets(line.Highlights);
        }
        ApplyControls(line);

        // テキストなしの行では音・声を鳴らさない
        if (hasText)
        {
            GameEvents.RaiseSoundRequested(SoundId.Click);
            if (line.PlayVoice && line.Speaker != null)
            {
                GameEvents.RaiseVoiceRequested(line.Speaker, line.VoiceCategory);
            }
        }

        Debug.Log($"[チュートリアル] セリフ {index + 1}/{data.Lines.Count}:{line.Id}(進み方 {line.AdvanceOn})");

        // The line is still shown, logged and its controls applied before moving on, so a chain of
        // satisfied lines flashes through in one call.
        if (IsAlreadySatisfied(line))
        {
            ShowLine(index + 1);
        }
    }

    void ClearHighlight()
    {
        if (highlight != null)
        {
            highlight.Clear();
        }
    }

    void HandleNextPressed()
    {
        TutorialLine line = CurrentLine;
        if (line != null && IsAdvancedByNext(line))
        {
            ShowLine(lineIndex + 1);
        }
    }

    static bool IsAdvancedByNext(TutorialLine line)
    {
        // Timer lines also show the Next button and can be advanced early by it.
        return line.AdvanceOn == TutorialTrigger.Next
               || line.AdvanceOn == TutorialTrigger.Timer;
    }

    void HandleSkipPressed()
    {
        // Skipping does not set isFinished, so a later GameEnded still cleans up but will not mark
        // completion.
        if (isSkipped || isFinished)
        {
            return;
        }
        isSkipped = true;

        if (panel != null)
        {
            panel.HideAll();
        }
        ClearHighlight();
        ReleaseControls();
        TutorialProgress.MarkSkipped();

        Debug.Log($"[チュートリアル] 案内をスキップしました(セリフ {lineIndex + 1} のところ)。レイドはそのまま続きます。");
    }

    // レイドの終わり(帰還または全滅)。二度目以降の通知は無視する
    void HandleGameEnded(bool isVictory)
    {
        // A second end notification is ignored.
        if (isFinished)
        {
            return;
        }
        isFinished = true;

        if (panel != null)
        {
            panel.HideAll();
        }
        ClearHighlight();
        ReleaseControls();

        // スキップされていなければ「通しきった」
        if (!isSkipped)
        {
            TutorialProgress.MarkCompleted();
        }

        Debug.Log($"[チュートリアル] 訓練レイドが終わりました({(isVictory ? "帰還" : "全滅")}{(isSkipped ? "・案内はスキップ" : "")})。");
    }
}
