/*
 * Keeps a score label showing the current kill score, scaled by the difficulty display multiplier
 * and formatted through the localisation table. Each score change sets the counter's real value.
 * When rolling is on, Update advances the counter and the pulse each frame, and Score-kind reward
 * flights are held on launch and released with a pulse on arrival. When rolling is off, each
 * change snaps and redraws at once and flights are ignored. shownScore caches the last drawn
 * number, so the text is rebuilt only when that number or the language changes.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// スコアの表。数字だけの所に「SCORE」を足して、早見カードにきれいに出す。
/// スコアを、いつ・どれだけ変えたかの通知で直すだけ。
/// 数字は回しながら、飛んでいる光が届いてから足す。
/// </summary>
public class ScoreDisplay : MonoBehaviour
{
    [Tooltip("「スコア 12」を表示するテキスト")]
    [SerializeField] private TMP_Text scoreText;

    [Tooltip("【U-1】文字の表のキー。{0} にスコアが入る")]
    [SerializeField] private string labelKey = "score.label";

    [Header("【KF-2】くるくる回る数字")]
    [Tooltip("数字を回すか。オフなら、今まで通りすぐ変わる")]
    [SerializeField] private bool rollNumber = true;
    [Tooltip("増える時の速さ(1秒あたり、残りの何割を詰めるか)")]
    [SerializeField, Min(0.1f)] private float riseSharpness = 10f;
    [Tooltip("減る時の速さ(スコアはふつう減らないが、念のため)")]
    [SerializeField, Min(0.1f)] private float fallSharpness = 20f;
    [Tooltip("残りが少ない時でも、最低これだけは進む速さ(1秒あたり。倍率を掛ける前のスコアで数える)")]
    [SerializeField, Min(0.1f)] private float minRate = 2f;
    [Tooltip("飛んでいる光を待つ、一番長い秒数。これを過ぎたら、届いていなくても数字に足す")]
    [SerializeField, Min(0.1f)] private float maxHoldSeconds = 1.5f;

    [Header("【KF-2】届いた時の光")]
    [SerializeField, Min(1f)] private float panelPulseScale = 1.06f;
    [SerializeField, Min(1f)] private float textPulseScale = 1.12f;
    [SerializeField, Min(0.01f)] private float pulseSeconds = 0.18f;
    [SerializeField, Min(0.01f)] private float glowSeconds = 0.3f;
    [SerializeField] private Color glowColor = new Color(1f, 0.65f, 0.14f, 1f);
    [SerializeField, Range(0f, 1f)] private float glowStrength = 0.35f;
    [SerializeField] private Color fallColor = new Color(1f, 0.48f, 0.43f, 1f);
    [SerializeField, Min(0.01f)] private float fallSeconds = 0.4f;

    [Header("【KF-6】最高記録")]
    [Tooltip("このレイドの最高記録を超えた後の、数字の色")]
    [SerializeField] private Color recordColor = new Color(1f, 0.65f, 0.14f, 1f);

    /// <summary>
    /// Receives the real score through SetReal and flight amounts through Hold and Release, and is
    /// read back through Shown. Every call passes unscaled time.
    /// </summary>
    private readonly RollingCounter counter = new RollingCounter();
    private readonly ReadoutPulse pulse = new ReadoutPulse();
    /// <summary>
    /// The last number drawn, already multiplied. Update compares against it to skip rebuilding the
    /// string.
    /// </summary>
    private int shownScore;

    private void Awake()
    {
        // 止める時に戻す見た目は、ここで1回だけ覚える
        pulse.Setup(scoreText);
    }

    private void OnEnable()
    {
        GameEvents.OnScoreChanged += HandleScoreChanged;
        GameEvents.OnRewardFlyStarted += HandleRewardFlyStarted;
        GameEvents.OnRewardFlyArrived += HandleRewardFlyArrived;
        GameEvents.OnScoreRecordBroken += HandleScoreRecordBroken;
        Loc.OnLanguageChanged += HandleLanguageChanged;

        // 有効になった時は、待っている光を捨てて 0 から出し直す
        counter.ClearHolds();
        // The holds are cleared first, the real value is set to 0, and SnapToTarget then makes the
        // shown value match, so no roll starts from an old number. The label reads 0 until the
        // next score change arrives.
        counter.SetReal(0);
        counter.SnapToTarget(Time.unscaledTime, maxHoldSeconds);
        shownScore = 0;
        Render();
    }

    private void OnDisable()
    {
        GameEvents.OnScoreChanged -= HandleScoreChanged;
        GameEvents.OnRewardFlyStarted -= HandleRewardFlyStarted;
        GameEvents.OnRewardFlyArrived -= HandleRewardFlyArrived;
        GameEvents.OnScoreRecordBroken -= HandleScoreRecordBroken;
        Loc.OnLanguageChanged -= HandleLanguageChanged;

        // 次に有効になった時に、残っている光がそのまま続かないようにする
        pulse.Restore();
    }

    private void Update()
    {
        // With rolling off, neither the counter nor the pulse is ticked here, because
        // HandleScoreChanged has already drawn the final value.
        if (!rollNumber) return;

        float deltaTime = Time.unscaledDeltaTime;
        counter.Tick(deltaTime, Time.unscaledTime,
            maxHoldSeconds, riseSharpness, fallSharpness, minRate);
        pulse.Tick(deltaTime, panelPulseScale, textPulseScale, pulseSeconds,
            glowSeconds, glowColor, glowStrength, fallColor, fallSeconds);

        // For example, a shown value of 12.6 with a multiplier of 2 gives RoundToInt(25.2) = 25.
        int next = ToDisplay(counter.Shown);

        // 数字が変わった時だけ、文字列を作り直す
        if (next != shownScore)
        {
            shownScore = next;
            Render();
        }
    }

    private void HandleScoreChanged(int newScore)
    {
        counter.SetReal(newScore);

        // 回さないなら、これまで通りすぐ変わる
        if (!rollNumber)
        {
            counter.SnapToTarget(Time.unscaledTime, maxHoldSeconds);
            shownScore = ToDisplay(counter.Shown);
            Render();
        }
    }

    private void HandleRewardFlyStarted(RewardKind kind, int amount)
    {
        // Other reward kinds, and the non-rolling mode, ignore flights.
        if (kind != RewardKind.Score || !rollNumber) return;

        // 光はまだ飛んでいる。届くまでは、足さずに待つ
        counter.Hold(amount, Time.unscaledTime);
    }

    private void HandleRewardFlyArrived(RewardKind kind, int amount)
    {
        if (kind != RewardKind.Score || !rollNumber) return;

        counter.Release(amount);
        pulse.Pulse();
    }

    private void HandleScoreRecordBroken()
    {
        // This runs whether or not rolling is on. The colour is set before Pulse is called.
        pulse.SetBaseTextColor(recordColor);
        pulse.Pulse();
    }

    private void HandleLanguageChanged()
    {
        // 言語が変わったら、同じ数字でも文字列を作り直す
        Render();
    }

    /// <summary>
    /// 画面に出す数。難易度の倍率をかける。足した時や大台を見る時と同じ数にする
    /// (ScoreMilestoneHud.HandleScoreChanged と同じ)
    /// </summary>
    private static int ToDisplay(float score)
    {
        // The multiplier is applied after rolling, so the counter works in raw score.
        return Mathf.RoundToInt(score * GameBalanceConfig.CurrentScoreDisplayMultiplier());
    }

    private void Render()
    {
        if (scoreText != null)
        {
            // The key's format takes shownScore as its argument, so a language change redraws the
            // same number with the new wording.
            scoreText.text = Loc.Get(labelKey, shownScore);
        }
    }
}
