/*
 * Plays a switch animation between two record sheets: the left sheet widens from its pivot first,
 * the right sheet follows a little later, and a name slides in from the side while it fades in.
 * Play first calls Finish to snap back any running animation, then starts a coroutine that runs on
 * unscaled time. Finish is also called when the coroutine ends and in OnDisable, so the sheets and
 * the name are always left at full width, their resting position and full opacity.
 */
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// 個人記録と成績評価の切り替え表示。
/// 左の個人記録の紙は左端から、右の成績評価の紙は右端から1枚の紙のように開き、
/// 切り替わる側の名前が横からすべりこんで入れ替わります。
/// </summary>
public class RecordSwitchAnimator : MonoBehaviour
{
    [Header("動かす部品")]
    [Tooltip("左の個人記録の紙(pivot が左上なので、左の端から開く)")]
    [SerializeField] private RectTransform leftSheet;
    [Tooltip("右の成績評価の紙(pivot が右上なので、右の端から開く)")]
    [SerializeField] private RectTransform rightSheet;

    [Tooltip("すべりこませる名前の文字")]
    [SerializeField] private TMP_Text nameText;

    [Header("動き")]
    [Tooltip("紙が開ききるまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float flipDuration = 0.28f;
    [Tooltip("紙が開き始める時の、横の大きさ(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float flipStartScale = 0.05f;
    [Tooltip("右の紙を、左の紙より遅らせる時間(秒)。同時より少しずらす方が、めくっている感じが出る")]
    [SerializeField, Min(0f)] private float rightSheetDelay = 0.06f;
    [Tooltip("名前がすべりこむ距離(ピクセル)")]
    [SerializeField] private float nameSlideDistance = 40f;
    [Tooltip("名前がすべりこむ時間(秒)")]
    [SerializeField, Min(0.01f)] private float nameDuration = 0.35f;

    // 動かす前の置き場所を覚えて、終わったら、途中でやめても、必ずそこへ戻します。
    private Coroutine routine;
    private Vector2 nameBasePosition;
    private bool hasNameBase;

    /// <summary>
    /// 切り替えを始める。前の切り替えが終わっていなければ、そこから新しく始め直す。
    /// </summary>
    public void Play()
    {
        // StartCoroutine needs an active, enabled object, so when the object is inactive the call
        // does nothing.
        if (!isActiveAndEnabled)
        {
            return;
        }

        Finish();

        // The name's resting position is recorded once, on the first Play after Finish has run,
        // and reused afterwards, so a later Play never records a position taken mid-slide.
        if (nameText != null && !hasNameBase)
        {
            nameBasePosition = nameText.rectTransform.anchoredPosition;
            hasNameBase = true;
        }

        routine = StartCoroutine(PlayRoutine());
    }

    private void OnDisable()
    {
        // 無効のままにしない(動かす部品を止めたままにしない)。
        Finish();
    }

    private IEnumerator PlayRoutine()
    {
        // The loop runs until the slowest part is done. With the defaults, max(0.28 + 0.06, 0.35)
        // = 0.35 s.
        float total = Mathf.Max(flipDuration + rightSheetDelay, nameDuration);

        for (float t = 0f; t < total; t += Time.unscaledDeltaTime)
        {
            SetFlip(leftSheet, t / flipDuration);
            // During the first 0.06 s the right sheet's progress is negative. EaseOut clamps it to
            // 0, so that sheet stays at flipStartScale until its delay has passed.
            SetFlip(rightSheet, (t - rightSheetDelay) / flipDuration);

            if (nameText != null)
            {
                float k = EaseOut(t / nameDuration);
                nameText.rectTransform.anchoredPosition =
                    nameBasePosition + new Vector2(nameSlideDistance * (1f - k), 0f);
                nameText.alpha = k;
            }

            yield return null;
        }

        Finish();
    }

    /// <summary>紙を開く(横の幅を少しずつ広げる)。</summary>
    private void SetFlip(RectTransform sheet, float progress)
    {
        if (sheet == null)
        {
            return;
        }

        var scale = sheet.localScale;
        scale.x = Mathf.Lerp(flipStartScale, 1f, EaseOut(progress));
        sheet.localScale = scale;
    }

    private static float EaseOut(float k)
    {
        k = Mathf.Clamp01(k);
        // Cubic ease-out on a clamped input. Example: 0.5 maps to 1 − 0.5³ = 0.875, so most of the
        // movement happens early.
        return 1f - (1f - k) * (1f - k) * (1f - k);
    }

    /// <summary>必ず最後の形(紙も名前も元に戻す)にして、終わらせる。</summary>
    private void Finish()
    {
        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }

        SetFlip(leftSheet, 1f);
        SetFlip(rightSheet, 1f);

        if (nameText != null)
        {
            if (hasNameBase)
            {
                nameText.rectTransform.anchoredPosition = nameBasePosition;
            }

            nameText.alpha = 1f;
        }
    }
}
