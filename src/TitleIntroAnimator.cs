/*
 * Drives the title-screen intro from one unscaled elapsed timer. A full-screen CanvasGroup fades
 * from opaque to clear, listed items fade and slide in one after another from their laid-out
 * positions, and a background scales on a slow cosine loop. Awake records each item's position and
 * puts it into its start state. FadeOut sets a leaving flag that stops Update from touching the
 * fader, then runs a coroutine that covers the screen before calling back.
 */
using UnityEngine;

/// <summary>
/// タイトル画面の入場の演出。
/// 下の3つを足すだけで、レイアウト(位置)は変えない。
/// ・背景写真がゆっくり大きく・小さくなる
/// ・開いた時に黒い幕が明けて見える(幕は CanvasGroup を持ったオブジェクトを置いておく)
/// ・開始メニューの項目をひだりからすべりこませる(順番に少しずつずらす)
///
/// 時間は本物の時間(unscaledDeltaTime)で数えて、ゲーム全体の時間が止まっている時でも動く。
/// </summary>
public class TitleIntroAnimator : MonoBehaviour
{
    [Header("黒い幕")]
    [Tooltip("画面全体を覆う黒い幕(CanvasGroup の透明度で明ける・下ろす)")]
    [SerializeField] private CanvasGroup fader;
    [Tooltip("開いた時に、幕が明けるまでの時間(秒)")]
    [SerializeField, Min(0f)] private float fadeInDuration = 1.2f;
    [Tooltip("出る時に、幕を下ろす時間(秒)")]
    [SerializeField, Min(0f)] private float fadeOutDuration = 0.5f;

    [Header("すべりこみ")]
    [Tooltip("順番に出す物(上から順)。それぞれに CanvasGroup を付けておく")]
    [SerializeField] private CanvasGroup[] staggerItems;
    [Tooltip("最初の物が出始めるまでの時間(秒)")]
    [SerializeField, Min(0f)] private float staggerStartDelay = 0.4f;
    [Tooltip("1つずつずらす時間(秒)")]
    [SerializeField, Min(0f)] private float staggerInterval = 0.09f;
    [Tooltip("1つが出きるまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float itemDuration = 0.55f;
    [Tooltip("すべりこむ距離(左からこの分だけ動く)")]
    [SerializeField] private float slideDistance = 40f;

    [Header("背景のゆっくりした拡大")]
    [Tooltip("大きく・小さくする背景")]
    [SerializeField] private RectTransform background;
    [Tooltip("一番大きくした時の倍率")]
    [SerializeField, Min(1f)] private float zoomScale = 1.06f;
    [Tooltip("小さい → 大きい → 小さい の1回りの時間(秒)")]
    [SerializeField, Min(1f)] private float zoomPeriod = 40f;

    /// <summary>
    /// basePositions is indexed like staggerItems and filled in Awake; null entries leave a zero
    /// placeholder that ApplyItem never reads.
    /// </summary>
    private Vector2[] basePositions;
    private float elapsed;
    private bool isLeaving;

    private void Awake()
    {
        var count = staggerItems != null ? staggerItems.Length : 0;
        basePositions = new Vector2[count];

        for (var i = 0; i < count; i++)
        {
            if (staggerItems[i] == null)
            {
                continue;
            }

            var rect = (RectTransform)staggerItems[i].transform;
            basePositions[i] = rect.anchoredPosition;
            // Before the first frame, items start at alpha 0 and slideDistance to the left.
            ApplyItem(i, 0f);
        }

        if (fader != null)
        {
            fader.alpha = 1f;
            // The fader starts opaque but lets clicks through during fade-in; only FadeOutRoutine
            // turns blocking on.
            fader.blocksRaycasts = false;
        }
    }

    private void Update()
    {
        elapsed += Time.unscaledDeltaTime;

        if (fader != null && !isLeaving)
        {
            // With fadeInDuration 1.2, alpha is 0.5 at 0.6 s and 0 from 1.2 s onward; a zero
            // duration clears it at once.
            fader.alpha = fadeInDuration > 0f ? 1f - Mathf.Clamp01(elapsed / fadeInDuration) : 0f;
        }

        if (staggerItems != null)
        {
            for (var i = 0; i < staggerItems.Length; i++)
            {
                // 順番に、少しずつずらして出す
                var t = (elapsed - staggerStartDelay - i * staggerInterval) / itemDuration;
                // Example with the defaults: item 2 starts at 0.4 + 2 × 0.09 = 0.58 s and is fully
                // in at 1.13 s. t is clamped, so earlier and later frames hold the start or end
                // pose.
                ApplyItem(i, Mathf.Clamp01(t));
            }
        }

        if (background != null)
        {
            // 小さい → 大きい → 小さい をゆっくり繰り返す(余弦の波で、折り返しが目立たないようにする)
            var wave = 0.5f - 0.5f * Mathf.Cos(elapsed / zoomPeriod * Mathf.PI * 2f);
            // wave goes 0 → 1 → 0 over zoomPeriod. With 40 s and 1.06, scale reaches 1.06 at 20 s
            // and returns to 1 at 40 s.
            var scale = Mathf.Lerp(1f, zoomScale, wave);
            background.localScale = new Vector3(scale, scale, 1f);
        }
    }

    private void ApplyItem(int index, float t)
    {
        var group = staggerItems[index];
        if (group == null)
        {
            return;
        }

        // 出きる時だけゆっくり止まる
        var ease = 1f - (1f - t) * (1f - t) * (1f - t);
        // This is a cubic ease-out: t = 0.5 gives 0.875, so most of the motion happens early.
        // Alpha and slide offset share the same eased value.
        group.alpha = ease;

        var rect = (RectTransform)group.transform;
        rect.anchoredPosition = basePositions[index] + new Vector2(-slideDistance * (1f - ease), 0f);
    }

    /// <summary>
    /// 出る時: 幕を下ろしきってから onDone を呼ぶ
    /// </summary>
    public void FadeOut(System.Action onDone)
    {
        // Only the first call does anything; later calls are ignored, and their callbacks are
        // never invoked.
        if (isLeaving)
        {
            return;
        }

        isLeaving = true;

        if (fader == null || fadeOutDuration <= 0f)
        {
            onDone?.Invoke();
            return;
        }

        StartCoroutine(FadeOutRoutine(onDone));
    }

    private System.Collections.IEnumerator FadeOutRoutine(System.Action onDone)
    {
        fader.blocksRaycasts = true;
        // Starting from the current alpha means a fade-out begun during fade-in continues upward
        // from where it is instead of jumping.
        var start = fader.alpha;
        var time = 0f;

        while (time < fadeOutDuration)
        {
            time += Time.unscaledDeltaTime;
            fader.alpha = Mathf.Lerp(start, 1f, Mathf.Clamp01(time / fadeOutDuration));
            yield return null;
        }

        fader.alpha = 1f;
        onDone?.Invoke();
    }
}
