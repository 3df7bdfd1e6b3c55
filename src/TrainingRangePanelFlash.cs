/*
 * Fades the alpha of a sibling Graphic from peakAlpha down to 0 over duration each time Play is
 * called. The component stays disabled between flashes so Update runs only during one. OnDisable
 * clears the alpha so an interrupted flash does not stay visible.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// パネルが一瞬ぱっと明るくなって、ふっと消える演出。
///
///   ・<see cref="Graphic.raycastTarget"/> を切る（押下には使わない）。
///   ・動いていない間は <see cref="Behaviour.enabled"/> を切っておく。
///
/// 同じ物に付いた <see cref="Graphic"/> の透明度を動かす。鳴らすのは <see cref="Play"/>。
/// </summary>
[RequireComponent(typeof(Graphic))]
public class TrainingRangePanelFlash : MonoBehaviour
{
    [Tooltip("一番明るい時の透明度。仮置き")]
    [SerializeField] [Range(0f, 1f)] private float peakAlpha = 0.28f;
    [Tooltip("消えるまでの秒数。仮置き")]
    [SerializeField] [Min(0.01f)] private float duration = 0.45f;

    private Graphic overlay;
    private float time = -1f;

    /// <summary>光らせる（最初から光りなおす）。</summary>
    public void Play()
    {
        time = 0f;
        enabled = true;
    }

    private void Awake()
    {
        overlay = GetComponent<Graphic>();
        overlay.raycastTarget = false;
        SetAlpha(0f);
        enabled = false;
    }

    private void Update()
    {
        // Unscaled time lets the flash play even when Time.timeScale is 0.
        time += Time.unscaledDeltaTime;
        float t = Mathf.Clamp01(time / duration);

        // A quadratic fade: with peakAlpha 0.28 and duration 0.45, at 0.225 s t is 0.5 and alpha
        // is 0.28 × 0.25 = 0.07.
        SetAlpha(peakAlpha * (1f - t) * (1f - t));

        if (t >= 1f)
        {
            time = -1f;
            enabled = false;
        }
    }

    private void OnDisable()
    {
        if (overlay != null) SetAlpha(0f);
        time = -1f;
    }

    private void SetAlpha(float alpha)
    {
        Color color = overlay.color;
        color.a = alpha;
        overlay.color = color;
    }
}
