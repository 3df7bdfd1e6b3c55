/*
 * Draws one durability bar: a frame, a fill, a track behind the fill, a percent label and a name
 * tag. Setup sets the name and colour and clears the cached percent, so the next Show always
 * redraws. Show turns current and max into a ratio and a percent, and skips the redraw when
 * neither the percent nor the occupied state has changed. SetShown fades a CanvasGroup that Awake
 * finds or adds. IsFull reports the last drawn state for the layer's hide rule.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 防衛コアと HQ の上に出す耐久バー。
/// 外枠・棒・下地・文字でできている。置き方と位置は DurabilityBarLayer が決める
/// </summary>
public class DurabilityBarView : MonoBehaviour
{
    // =========================================================
    // 設定
    // =========================================================

    [SerializeField]
    private Image frame;

    [Tooltip("耐久の棒(Image Type = Filled)")]
    [SerializeField]
    private Image fill;

    [Tooltip("棒の下地(占領された時は棒と一緒に隠す)")]
    [SerializeField]
    private GameObject track;

    [Tooltip("「HP 100%」などの文字")]
    [SerializeField]
    private TMPro.TMP_Text label;

    [Tooltip("左の札(ライン番号や HQ)")]
    [SerializeField]
    private TMPro.TMP_Text nameLabel;

    [Header("色が変わる境目(耐久の割合。仮置き)")]
    [SerializeField]
    [Range(0f, 1f)]
    private float warningRatio = 0.5f;

    [SerializeField]
    [Range(0f, 1f)]
    private float dangerRatio = 0.25f;

    // =========================================================
    // 状態
    // =========================================================

    private int shownPercent = -1;
    /// <summary>
    /// The last drawn values. Starting at −1 makes the first Show draw even without force.
    /// </summary>
    private bool shownOccupied;

    private CanvasGroup group;

    /// <summary>満タンか(占領されている時は、満タンではない)</summary>
    public bool IsFull
    {
        get { return shownPercent >= 100 && !shownOccupied; }
    }

    private void Awake()
    {
        // A CanvasGroup is added when the prefab has none, so fading and click pass-through always
        // work.
        group = GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = gameObject.AddComponent<CanvasGroup>();
        }

        // クリックは受けない(下の UI の邪魔をしない)
        group.blocksRaycasts = false;
        group.interactable = false;
    }

    /// <summary>
    /// 出す・隠すを、fadeSeconds かけて切り替える(0 以下ならすぐ)
    /// </summary>
    public void SetShown(bool shown, float deltaTime, float fadeSeconds)
    {
        if (group == null)
        {
            return;
        }

        float target = shown ? 1f : 0f;
        // Once alpha is at the target, nothing is written.
        if (Mathf.Approximately(group.alpha, target))
        {
            return;
        }

        // Example: 0.2 s fade at 60 fps is a step of 0.0167/0.2, about 0.083 per frame, so about
        // 12 frames from hidden to shown.
        group.alpha = fadeSeconds > 0f ? Mathf.MoveTowards(group.alpha, target, deltaTime / fadeSeconds) : target;
    }

    /// <summary>札の文字と枠の色を決める(次の Show で必ず書き直す)</summary>
    public void Setup(string name, Color frameColor)
    {
        if (nameLabel != null)
        {
            nameLabel.text = name;
            nameLabel.color = frameColor;
        }

        if (frame != null)
        {
            frame.color = frameColor;
        }

        shownPercent = -1;
    }

    /// <summary>耐久の割合を、棒と % と色で出す(変わらない時は書かない。force の時は必ず書く)</summary>
    public void Show(int current, int max, bool isOccupied, UiTheme theme, bool force = false)
    {
        // A max of 0 or less reads as empty. A current above max is clamped to a full bar.
        float ratio = max > 0 ? Mathf.Clamp01(current / (float)max) : 0f;
        // Rounding up means any remaining durability shows at least 1%. It also means 199 of 200
        // shows 100% and counts as full.
        int percent = Mathf.CeilToInt(ratio * 100f);

        // The percent is compared rather than the raw ratio, so small hits that keep the same
        // percent cause no redraw.
        if (!force && percent == shownPercent && isOccupied == shownOccupied)
        {
            return;
        }

        shownPercent = percent;
        shownOccupied = isOccupied;

        if (track != null)
        {
            // An occupied bar hides its track along with the fill.
            track.SetActive(!isOccupied);
        }

        if (fill != null)
        {
            fill.fillAmount = ratio;

            if (theme != null)
            {
                // The tests are inclusive: 0.25 is danger, 0.4 and 0.5 are the accent colour, and
                // 0.6 is OK.
                fill.color = ratio <= dangerRatio ? theme.DangerColor :
                             ratio <= warningRatio ? theme.AccentColor : theme.OkColor;
            }
        }

        if (label != null)
        {
            label.text = isOccupied ? Loc.Get("bar.occupied") : Loc.Get("bar.hp", percent);

            if (theme != null)
            {
                label.color = isOccupied ? theme.DangerColor : theme.TextColor;
            }
        }
    }
}
