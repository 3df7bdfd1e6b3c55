/*
 * Shows the end-of-game panel. Each GameEvents callback (game end, score result, first clear, run
 * reward, affection changes) stores its data in a field and then calls Render. Render rebuilds the
 * heading, score text, join notice and button visibility from whatever has arrived so far, so the
 * events may come in any order. On a victory with a positive delay, the panel root stays hidden
 * until a realtime coroutine sets isRevealed; otherwise it is shown at once. The retry and next
 * buttons relaunch through StageLauncher, and isLaunching lets only one successful launch through.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// 結果表示。ゲーム終了（GameEvents.OnGameEnded）をうけて、
/// 勝利／敗北と、今回の得点を表示する。
///
/// resultRoot（勝利/敗北パネル）は最初は非表示にしておく。
/// </summary>
public class GameResultDisplay : MonoBehaviour
{
    [Tooltip("勝利・敗北を表示するパネル。ゲーム終了までは隠しておく")]
    [SerializeField]
    private GameObject resultRoot;

    [Tooltip("「勝利!」「敗北…」を表示するテキスト")]
    [SerializeField]
    private TMP_Text resultText;

    [Tooltip("スコアの内訳と獲得ポイントを表示するテキスト(パネルの子にしておく)")]
    [SerializeField]
    private TMP_Text scoreText;

    /// <summary>
    /// Used only by GetNextStage; when it is empty, the next button never appears.
    /// </summary>
    [Header("【S-4】ステージ")]
    [Tooltip("全ステージの一覧(次のステージを探すために使う)")]
    [SerializeField]
    private StageCatalog catalog;

    [Tooltip("「○○が仲間になった!」を表示するテキスト(パネルの子にしておく)")]
    [SerializeField]
    private TMP_Text joinText;

    [Tooltip("同じステージを最初から遊ぶボタン")]
    [SerializeField]
    private Button retryButton;

    [Tooltip("次のステージを遊ぶボタン(勝った時で、次のステージがある時だけ出す)")]
    [SerializeField]
    private Button nextButton;

    [Header("【U-4】見た目")]
    [Tooltip("見出しの後ろの帯。勝った時は水色、負けた時は赤にする。空でもよい")]
    [SerializeField]
    private Image accentBar;

    /// <summary>
    /// Only the bar's alpha is replaced by this value; its RGB comes from the theme's accent or
    /// danger color.
    /// </summary>
    [Tooltip("帯の透明度(0=透明、1=そのまま)")]
    [SerializeField]
    [Range(0f, 1f)]
    private float accentAlpha = 0.45f;

    [Tooltip("「○○が仲間になった!」の後ろの飾り。文字と一緒に出し入れする。空でもよい")]
    [SerializeField]
    private GameObject joinBanner;

    [Tooltip("色を取る UiTheme。空なら色は変えない")]
    [SerializeField]
    private UiTheme theme;

    /// <summary>
    /// A value of 0 skips the coroutine, so a victory reveals the panel immediately, just like a
    /// defeat.
    /// </summary>
    [Header("【H-4】脱出")]
    [Tooltip("勝った時、ヘリが飛び立つのを見せてから結果画面を出すまでの待ち時間(秒)。"
           + "飛び立つ時間(HelicopterLiftoff)と合わせる。【仮置き】3")]
    [SerializeField]
    [Min(0f)]
    private float victoryShowDelay = 3f;

    /// <summary>ゲーム終了を受けた。</summary>
    private bool hasEnded;

    /// <summary>結果パネルを出してよい。</summary>
    private bool isRevealed;

    /// <summary>結果パネルを出すまで待つコルーチン（勝利時、飛び立ちを見せている間）。null=待っていない。</summary>
    private Coroutine revealRoutine;

    /// <summary>这次是胜是败（Render 需要）。</summary>
    private bool isVictory;

    /// <summary>得分结果（GameEvents.OnGameResultReady で受ける）。</summary>
    private GameResult result;

    /// <summary>今回初めて仲間になったボス（OnStageCleared で受ける）。無ければ null。</summary>
    private BossData joinedBoss;

    /// <summary>移行ガード：StageLauncher 呼び出し後は再入不可。</summary>
    private bool isLaunching;

    /// <summary>周回の部品精算結果（OnRunRewardReady で受ける）。周回でない終了では届かない。</summary>
    private RunRewardSummary runReward;

    /// <summary>
    /// Stays null until OnRaidAffectionReady arrives; AppendAffection adds nothing while it is
    /// null.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<AffectionChange> affectionChanges;
    /// <summary>
    /// Hex RGB without '#'; the rich-text tags add the '#' when the colors are used.
    /// </summary>
    private const string AffectionUpColor = "6FD08C";
    private const string AffectionDownColor = "F07B6E";

    //  OnEnable

    private void OnEnable()
    {
        // Each subscription is paired with an unsubscribe in OnDisable so a disabled panel no
        // longer receives static GameEvents callbacks or redraws.
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnGameResultReady += HandleGameResultReady;
        GameEvents.OnRunRewardReady += HandleRunRewardReady;
        GameEvents.OnStageCleared += HandleStageCleared;
        GameEvents.OnRaidAffectionReady += HandleRaidAffectionReady;
        Loc.OnLanguageChanged += HandleLanguageChanged;

        if (retryButton != null)
        {
            retryButton.onClick.AddListener(HandleRetryClicked);
        }

        if (nextButton != null)
        {
            nextButton.onClick.AddListener(HandleNextClicked);
        }

        // 前回の結果を消す
        hasEnded = false;
        isRevealed = false;
        revealRoutine = null;
        result = null;
        joinedBoss = null;
        isLaunching = false;
        runReward = null;
        affectionChanges = null;

        if (resultRoot != null)
        {
            // Hidden until ShowRootIfRevealed runs with isRevealed true; the texts may still be
            // filled in while it is hidden.
            resultRoot.SetActive(false);
        }
    }

    //  OnDisable

    private void OnDisable()
    {
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnGameResultReady -= HandleGameResultReady;
        GameEvents.OnRunRewardReady -= HandleRunRewardReady;
        GameEvents.OnStageCleared -= HandleStageCleared;
        GameEvents.OnRaidAffectionReady -= HandleRaidAffectionReady;
        Loc.OnLanguageChanged -= HandleLanguageChanged;

        if (retryButton != null)
        {
            retryButton.onClick.RemoveListener(HandleRetryClicked);
        }

        if (nextButton != null)
        {
            nextButton.onClick.RemoveListener(HandleNextClicked);
        }
    }

    //  事件処理

    private void HandleGameEnded(bool victory)
    {
        // Example: a victory with a delay of 3 starts the coroutine and leaves isRevealed false,
        // so the next two calls fill the texts but keep the root hidden. A defeat sets isRevealed
        // and shows the root at once.
        hasEnded = true;
        isVictory = victory;

        //  勝利：ヘリが飛び立つのを見せてから結果・得点・仲間を出す。
        //   負け(全滅)の時はすぐ出す。
        if (victory && victoryShowDelay > 0f)
        {
            //  画面だけ少し待って出す(リアルタイムで数える)。
            revealRoutine = StartCoroutine(RevealAfterDelay());
        }
        else
        {
            isRevealed = true;
        }

        // The coroutine does not call Render, so the texts must be filled here and by the other
        // handlers before the reveal.
        ShowRootIfRevealed();
        Render();
    }

    private void HandleGameResultReady(GameResult gameResult)
    {
        // The result may arrive before OnGameEnded; in that case ShowRootIfRevealed does nothing
        // and Render fills only the score text.
        result = gameResult;
        ShowRootIfRevealed();
        Render();
    }

    /// <summary>
    ///  勝利の時、ヘリの飛び立ちを見せるぶん待ってから結果画面を出す。
    ///  待ち時間は unscaled（ゲームを止めたままでも数える）。
    /// </summary>
    private System.Collections.IEnumerator RevealAfterDelay()
    {
        yield return new WaitForSecondsRealtime(victoryShowDelay);
        // Clearing the handle marks that no wait is in progress.
        revealRoutine = null;
        isRevealed = true;
        ShowRootIfRevealed();
    }

    private void ShowRootIfRevealed()
    {
        if (!isRevealed || resultRoot == null)
        {
            return;
        }

        resultRoot.SetActive(true);
    }

    private void HandleStageCleared(StageData stage, bool isFirstClear)
    {
        // A repeat clear sets the boss to null, so the join notice disappears even if an earlier
        // event had set it.
        joinedBoss = isFirstClear && stage != null ? stage.UnlockBoss : null;
        Render();
    }

    private void HandleRunRewardReady(RunRewardSummary summary)
    {
        runReward = summary;
        Render();
    }

    private void HandleRaidAffectionReady(System.Collections.Generic.IReadOnlyList<AffectionChange> changes)
    {
        affectionChanges = changes;
        Render();
    }

    /// <summary>
    /// This runs after Render has assigned the base score text, because it only appends with +=.
    /// Entries that are null or have a zero delta are skipped. The delta format "+0;-0" turns 3
    /// into "+3" and -2 into "-2". Each color tag is opened before the delta and closed after the
    /// optional stage note, so the stage name takes the same color.
    /// </summary>
    private void AppendAffection()
    {
        if (affectionChanges == null) return;
        var lines = new System.Collections.Generic.List<string>();
        foreach (var c in affectionChanges)
        {
            if (c == null || c.Delta == 0) continue;
            string name = c.Unit != null ? Loc.GetDisplayName(c.Unit) : "?";
            string color = c.Delta > 0 ? AffectionUpColor : AffectionDownColor;
            string line = name + " <color=#" + color + ">" + c.Delta.ToString("+0;-0");
            if (c.StageChanged)
            {
                string stage = Loc.Get(GetStageKey(c.NewStage));
                line += " " + Loc.Get("run.result.affection_stage", stage);
            }
            lines.Add(line + "</color>");
        }
        if (lines.Count > 0)
            scoreText.text += "\n" + Loc.Get("run.result.affection") + "\n" +
                string.Join(Loc.Get("common.list_separator"), lines);

        // Called even when no delta lines were added, because a unit can unlock bond motions on
        // its own; affectionChanges is already known to be non-null here.
        AppendBondMotionUnlocks();
    }

    private void AppendBondMotionUnlocks()
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (var c in affectionChanges)
        {
            if (c == null || c.NewBondMotions <= 0 || c.Unit == null) continue;
            names.Add(Loc.GetDisplayName(c.Unit));
        }
        if (names.Count > 0)
            scoreText.text += "\n<color=#" + AffectionUpColor + ">" +
                Loc.Get("run.result.bond_motion", string.Join(Loc.Get("common.list_separator"), names)) + "</color>";
    }

    /// <summary>
    /// The enum member name is lowercased to form the key; a member named Abc gives
    /// "affection.stage.abc".
    /// </summary>
    private static string GetStageKey(AffectionStage stage)
    {
        return "affection.stage." + stage.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Each section is appended only when it has content. The parts headers use the summed gain
    /// counts: gains of 2 and 3 give a header count of 5 followed by two named entries. The weapon
    /// headers use the list length, one per instance.
    /// </summary>
    private void AppendParts(RunRewardSummary reward)
    {
        if (reward.ItemGains.Count > 0)
        {
            int count = CountParts(reward.ItemGains);
            scoreText.text += "\n" + Loc.Get("run.result.parts", count) + "\n" +
                JoinPartNames(reward.ItemGains);
        }

        if (reward.SecuredParts.Count > 0)
        {
            int count = CountParts(reward.SecuredParts);
            scoreText.text += "\n" + Loc.Get("run.result.secured_parts", count) + "\n" +
                JoinPartNames(reward.SecuredParts);
        }

        if (reward.LostParts > 0)
        {
            scoreText.text += "\n" + Loc.Get("run.result.lost_parts", reward.LostParts);
        }

        if (reward.WeaponGains.Count > 0)
        {
            scoreText.text += "\n" + Loc.Get("run.result.weapons", reward.WeaponGains.Count) + "\n" +
                JoinWeaponNames(reward.WeaponGains);
        }

        if (reward.SecuredWeapons.Count > 0)
        {
            scoreText.text += "\n" + Loc.Get("run.result.secured_weapons", reward.SecuredWeapons.Count) + "\n" +
                JoinWeaponNames(reward.SecuredWeapons);
        }

        if (reward.LostWeapons > 0)
        {
            scoreText.text += "\n" + Loc.Get("run.result.lost_weapons", reward.LostWeapons);
        }
    }

    /// <summary>
    /// With no ItemCatalog, each weapon falls back to its raw WeaponId shown in white.
    /// </summary>
    private static string JoinWeaponNames(System.Collections.Generic.IReadOnlyList<WeaponInstance> weapons)
    {
        var catalog = RunState.ItemCatalog;
        var names = new System.Collections.Generic.List<string>();

        foreach (var weapon in weapons)
        {
            string displayName = catalog != null ? catalog.GetWeaponDisplayName(weapon) : weapon.WeaponId;
            string color = catalog != null ? ColorUtility.ToHtmlStringRGB(catalog.GetRarityColor(weapon.Rarity)) : "FFFFFF";
            names.Add("<color=#" + color + ">" + displayName + "</color>");
        }

        return string.Join(Loc.Get("common.list_separator"), names);
    }

    private static int CountParts(System.Collections.Generic.IReadOnlyList<ItemGain> gains)
    {
        int count = 0;
        foreach (var gain in gains)
        {
            count += gain.Count;
        }
        return count;
    }

    private static string JoinPartNames(System.Collections.Generic.IReadOnlyList<ItemGain> gains)
    {
        var catalog  = RunState.ItemCatalog;
        var parts = new System.Collections.Generic.List<string>();

        foreach (var gain in gains)
        {
            // With no catalog, the part's Id is shown in white; otherwise its display name is
            // tinted with its rarity color.
            string displayName = catalog != null ? catalog.GetDisplayName(gain.Part) : gain.Part.Id;
            string color = catalog != null ? ColorUtility.ToHtmlStringRGB(catalog.GetRarityColor(gain.Part.Rarity)) : "FFFFFF";
            parts.Add("<color=#" + color + ">" + Loc.Get("run.result.part", displayName, gain.Count) + "</color>");
        }

        return string.Join(Loc.Get("common.list_separator"), parts);
    }

    private void HandleLanguageChanged()
    {
        Render();
    }

    //  表示

    private void Render()
    {
        // The heading is written only after the game has ended; a result that arrives earlier
        // fills only the score text.
        if (hasEnded && resultText != null)
        {
            // When a stage was picked through StageSelection, a victory reads as a stage clear;
            // otherwise the generic victory key is used.
            string victoryKey = StageSelection.Current != null ? "result.stage_clear" : "result.victory";
            resultText.text = Loc.Get(isVictory ? victoryKey : "result.defeat");
            if (RunState.IsActive)
            {
                // In a run, these outcomes replace the heading; any other outcome keeps the
                // victory or defeat text set above.
                switch (RunState.Outcome)
                {
                    case RunOutcome.Retreated:
                        // During a retreat battle, the reported wave is one lower and clamped at
                        // zero: CurrentWave 5 shows 4, and 0 shows 0.
                        resultText.text = Loc.Get("run.result.retreated",
                            RunState.IsRetreatBattle ? Mathf.Max(0, RunState.CurrentWave - 1) : RunState.CurrentWave);
                        break;
                    case RunOutcome.Completed:
                        resultText.text = Loc.Get("run.result.completed");
                        break;
                    case RunOutcome.Wiped:
                        resultText.text = Loc.Get("run.result.wiped", RunState.CurrentWave);
                        break;
                }
            }

            //  色は定数ではなくUiThemeから取る。
            if (theme != null)
            {
                // Color is a struct, so resultText gets the theme color with its original alpha
                // before the copy's alpha is changed for the bar.
                Color color = isVictory ? theme.AccentColor : theme.DangerColor;
                resultText.color = color;

                if (accentBar != null)
                {
                    color.a = accentAlpha;
                    accentBar.color = color;
                }
            }
        }

        // The score text is assigned with = before anything is appended, so repeated Render calls
        // rebuild it instead of stacking duplicate lines.
        if (result != null && scoreText != null)
        {
            string lineBonus = result.IsVictory
                ? Loc.Get("result.line_bonus", ToDisplayScore(result.LineBonus), result.SurvivingLineCount)
                : Loc.Get("result.line_bonus_none");
            string earned = result.IsVictory
                ? Loc.Get("result.points", result.EarnedMetaPoints)
                : Loc.Get("result.points_defeat", result.EarnedMetaPoints);

            scoreText.text =
                KillScoreLine(result) + "\n" +
                lineBonus + "\n" +
                Loc.Get("result.total_score", ToDisplayScore(result.TotalScore)) + "\n" +
                earned + "\n" +
                Loc.Get("result.total_points", result.TotalMetaPoints);

            //  PB04／T08-P2：周回の部品精算
            if (RunState.IsActive)
            {
                //  周回ではボーナスとポイントの行を出さず、精算の内訳を出す
                scoreText.text = KillScoreLine(result) + "\n" +
                    Loc.Get("result.total_score", ToDisplayScore(result.TotalScore));

                // The reward summary may arrive after this Render; HandleRunRewardReady renders
                // again and adds these lines then.
                if (runReward != null)
                {
                    scoreText.text +=
                        "\n" + Loc.Get("run.result.carried", runReward.Carried) +
                        "\n" + Loc.Get("run.result.secured", runReward.Secured) +
                        "\n" + Loc.Get("run.result.lost", runReward.Lost) +
                        (runReward.CompletionBonus > 0
                            ? "\n<color=#F0A33B>" + Loc.Get("run.result.completion_bonus", runReward.CompletionBonus) + "</color>"
                            : "") +
                        "\n" + Loc.Get("run.result.gained", runReward.TotalGained, SaveManager.Data.MetaPoints);

                    //  ボスのかけら。最後の1個で仲間に加わった時は金で知らせる。
                    foreach (var shard in runReward.ShardGains)
                    {
                        scoreText.text += "\n" + Loc.Get("run.result.shard", Loc.GetDisplayName(shard.Boss), shard.Gained, shard.Total, shard.Required);
                        // Only shards that completed the recruit get the extra highlighted note.
                        if (shard.Recruited)
                        {
                            scoreText.text += "  <color=#F0A33B>" + Loc.Get("run.result.recruited") + "</color>";
                        }
                    }

                    // A negative index means no difficulty was unlocked; the name is shown only
                    // when the config returns a level for it.
                    if (runReward.UnlockedDifficulty >= 0 && RunState.Config != null)
                    {
                        var level = RunState.Config.GetDifficulty(runReward.UnlockedDifficulty);
                        if (level != null)
                        {
                            scoreText.text += "\n<color=#F0A33B>" + Loc.Get("run.result.difficulty_unlocked", Loc.Get(level.NameKey)) + "</color>";
                        }
                    }

                    if (runReward.LostShards > 0)
                    {
                        scoreText.text += "\n" + Loc.Get("run.result.lost_shards", runReward.LostShards);
                    }

                    //  持ち帰った／持ち帰れなかった部品の内訳。
                    AppendParts(runReward);
                }

                // Affection lines are added whether or not the reward summary has arrived.
                AppendAffection();

                //  PW-P5：試練(ボスへの道)を退却で終えた
                if (RunState.Outcome == RunOutcome.Retreated &&
                    TrialMode.IsLastWave(RunState.Config, RunState.CurrentWave))
                {
                    scoreText.text += "\n\n<color=#F0A33B>" + Loc.Get("trial.result.line") + "</color>";
                }
            }

            //  お気に入りボスで再戦した時だけ注記する。
            var config = GameEvents.CurrentConfig;
            if (result.IsReplay && config != null)
            {
                // The replay rate is shown as a rounded percent: a rate of 0.5 displays 50.
                scoreText.text += "\n" + Loc.Get("result.replay_note", Mathf.RoundToInt(config.ReplayMetaPointRate * 100f));
            }
        }

        //  「仲間になった」。勝った時だけ。周回では出さない。
        if (joinText != null)
        {
            // The join notice is hidden in runs, on a defeat, and when the clear was not a first
            // clear.
            bool show = hasEnded && isVictory && joinedBoss != null && !RunState.IsActive;
            joinText.gameObject.SetActive(show);

            if (joinBanner != null)
            {
                joinBanner.SetActive(show);
            }

            if (show)
            {
                joinText.text = Loc.Get("result.boss_joined", Loc.GetDisplayName(joinedBoss));
            }
        }

        //  もう一度遊ぶ・次のステージへ(パネルが出ている間だけ押せる)
        if (retryButton != null)
        {
            // Retry is offered after any ending inside a run, or when a stage was picked through
            // StageSelection.
            retryButton.gameObject.SetActive(hasEnded && (RunState.IsActive || StageSelection.Current != null));
        }

        if (nextButton != null)
        {
            // Next needs a victory outside a run and a next stage in the catalog.
            nextButton.gameObject.SetActive(hasEnded && isVictory && !RunState.IsActive && GetNextStage() != null);
        }
    }

    /// <summary>今遊んでいるステージの次。最後なら null。</summary>
    private StageData GetNextStage()
    {
        if (catalog == null || StageSelection.Current == null)
        {
            return null;
        }

        return catalog.GetNext(StageSelection.Current);
    }

    /// <summary>
    /// A run is relaunched with the same config, difficulty and start wave; otherwise the current
    /// stage is relaunched, and a null stage is ignored by Launch.
    /// </summary>
    private void HandleRetryClicked()
    {
        if (RunState.IsActive && RunState.Config != null)
        {
            LaunchRun(RunState.Config, RunState.Difficulty, RunState.StartWave);
            return;
        }

        Launch(StageSelection.Current);
    }

    //  周回を同じ設定・難易度・開始ウェーブで遊び直す。
    private void LaunchRun(RunConfig config, int difficulty, int startWave)
    {
        if (isLaunching)
        {
            return;
        }

        // isLaunching becomes true only when the launcher reports success, so a failed launch
        // still lets the button be pressed again.
        isLaunching = StageLauncher.LaunchRun(config, difficulty, startWave);
    }

    private void HandleNextClicked()
    {
        Launch(GetNextStage());
    }

    private void Launch(StageData stage)
    {
        // Ignores a second click after a successful launch, and a missing next stage.
        if (isLaunching || stage == null)
        {
            return;
        }

        isLaunching = StageLauncher.Launch(stage);
    }

    //  表示スコアは実戦スコア × ScoreDisplayMultiplier。SO値は触らない。
    private static int ToDisplayScore(int score)
    {
        // The score is scaled only for display: with a multiplier of 10, a kill score of 120 shows
        // as 1200.
        return score * GameBalanceConfig.CurrentScoreDisplayMultiplier();
    }

    private static string KillScoreLine(GameResult result)
    {
        // The new-record mark is added beside the kill score line only when the result flags a new
        // record.
        string line = Loc.Get("result.kill_score", ToDisplayScore(result.KillScore));
        if (!result.IsNewRecord)
            return line;

        return line + "  <color=#F0A33B>" + Loc.Get("result.new_record") + "</color>";
    }
}
