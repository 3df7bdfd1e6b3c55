/*
 * Briefly enlarges this transform and tints an optional Graphic when Play is called, easing both
 * back over duration. The component is enabled only while animating, and time is -1 when idle.
 * Both the end of Update and OnDisable restore scale 1 and the saved base color.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 数字が変わった瞬間に ちょっと大きくなって すぐにもどる演出。
///
/// 跳ねさせる時に <see cref="Play"/> を呼ぶ。
///   ・動いていない間は <see cref="Behaviour.enabled"/> を切っておく。
///   ・止める時は、大きさと色を元にもどす（<c>OnDisable</c> でも同じ）。
///   ・大きさは <c>localScale</c> で変える。
/// </summary>
public class TrainingRangePop : MonoBehaviour
{
    [Tooltip("色を変える文字や画像(無ければ大きさだけ変える)")]
    [SerializeField] private Graphic target;
    [Tooltip("一番大きくなった時の倍率。仮置き")]
    [SerializeField] [Min(1f)] private float peakScale = 1.2f;
    [Tooltip("元に戻るまでの秒数。仮置き")]
    [SerializeField] [Min(0.01f)] private float duration = 0.22f;
    [Tooltip("跳ねた瞬間の色(だんだん元の色に戻る)")]
    [SerializeField] private Color flashColor = new(1f, 0.95f, 0.85f, 1f);

    private float time = -1f;   // -1=動いていない
    private Color baseColor;

    /// <summary>跳ねた瞬間に呼ぶ。</summary>
    public void Play()
    {
        // The base color is captured only when idle, so replaying mid-animation does not save the
        // tinted color as the base.
        if (time < 0f && target != null) baseColor = target.color;
        time = 0f;
        enabled = true;
    }

    private void Awake()
    {
        enabled = false;
    }

    private void Update()
    {
        time += Time.unscaledDeltaTime;
        float t = Mathf.Clamp01(time / duration);
        // With peakScale 1.2, at t = 0.5 ease is 0.25 and the scale is 1.05.
        float ease = (1f - t) * (1f - t);   // まず早く戻して、おしまいは静かに

        transform.localScale = Vector3.one * Mathf.Lerp(1f, peakScale, ease);
        if (target != null) target.color = Color.Lerp(baseColor, flashColor, ease);

        if (t >= 1f)
        {
            // Scale is reset to exactly 1, not to whatever scale the object had before Play.
            transform.localScale = Vector3.one;
            if (target != null) target.color = baseColor;
            time = -1f;
            enabled = false;
        }
    }

    private void OnDisable()
    {
        // Restoring happens only when stopped mid-animation, so disabling an idle object leaves
        // its scale and color alone.
        if (time >= 0f)
        {
            transform.localScale = Vector3.one;
            if (target != null) target.color = baseColor;
            time = -1f;
        }
    }
}
