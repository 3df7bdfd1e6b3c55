/*
 * Fades a centered plate in and out, and sets the small tag's alpha to one minus the plate's.
 * OnEnable shows the plate fully for holdSeconds. Update counts down in unscaled time, moving
 * alpha toward 1 while time remains and toward 0 afterwards, at one full fade per fadeSeconds. A
 * change in the director's focused slot or lineup version extends the remaining time to at least
 * reshowSeconds.
 */
using UnityEngine;

/// <summary>
/// 鍛錬場に入って少しの時間だけ中央に出る大きな札(丸い顔と名前)を、見えるようにしておいてから消す。
/// 大きな札が消えている間は、左上の小さな札を出す。
/// 入った時だけでなく、選ぶ枠や並びが変わったときにも、もう一度少しの間だけ出す。
/// </summary>
public class TrainingRangeTitleFade : MonoBehaviour
{
    [SerializeField] private TrainingRangeDirector director;

    [Tooltip("入ってから、大きな札を出しておく秒数(仮置き)")]
    [SerializeField, Min(0f)] private float holdSeconds = 3f;

    [Tooltip("選ぶ枠や並びが変わった時に、もう一度出す秒数(仮置き)")]
    [SerializeField, Min(0f)] private float reshowSeconds = 2f;

    [Tooltip("薄れる・出てくるのにかける秒数(仮置き)")]
    [SerializeField, Min(0.01f)] private float fadeSeconds = 0.5f;

    [Tooltip("大きな札(顔と名前)")]
    [SerializeField] private CanvasGroup plate;

    [Tooltip("大きな札が消えている間に出す、左上の小さな札")]
    [SerializeField] private CanvasGroup miniTag;

    private float remaining;
    private int lastFocus = -1;
    private int lastVersion = -1;

    private void OnEnable()
    {
        remaining = holdSeconds;
        SetAlpha(1f);
    }

    private void Update()
    {
        if (director != null && (director.FocusedSlot != lastFocus || director.LineupVersion != lastVersion))
        {
            // The first values seen are only recorded, because holdSeconds from OnEnable already
            // covers entry.
            if (lastFocus >= 0)
            {
                // 選ぶ枠・並びが変わったら、もう一度少しの間だけ出す(最初の時は入った時と同じ扱い)。
                remaining = Mathf.Max(remaining, reshowSeconds);
            }
            lastFocus = director.FocusedSlot;
            lastVersion = director.LineupVersion;
        }

        remaining -= Time.unscaledDeltaTime;
        float target = remaining > 0f ? 1f : 0f;
        float current = plate != null ? plate.alpha : target;
        // For example, with fadeSeconds 0.5 a 0.016 s frame moves alpha by 0.032, so a full fade
        // takes about 31 frames.
        SetAlpha(Mathf.MoveTowards(current, target, Time.unscaledDeltaTime / fadeSeconds));
    }

    private void SetAlpha(float alpha)
    {
        if (plate != null)
        {
            plate.alpha = alpha;
        }
        if (miniTag != null)
        {
            miniTag.alpha = 1f - alpha;
        }
    }
}
