using UnityEngine;

/// <summary>
/// かがり火の光のゆらぎ。Light の明るさを、ノイズでゆっくりと不規則に上下させる。
/// 夜明けの景(EndingDawn)は、これが付いた光を夜の灯りとして暗くしない(火は自分の呼吸で揺れる)。
/// </summary>
[RequireComponent(typeof(Light))]
public class FireFlicker : MonoBehaviour
{
    [Tooltip("揺れの速さ(1秒に何回ほど明るさが変わるか)。仮置き")]
    [SerializeField, Min(0f)] private float speed = 3f;

    [Tooltip("一番暗い時の明るさ(基準の明るさに対する割合。1 = 揺れない)。仮置き")]
    [SerializeField, Range(0f, 1f)] private float lowRatio = 0.7f;

    [Tooltip("一番明るい時の明るさ(基準の明るさに対する割合)。仮置き")]
    [SerializeField, Min(1f)] private float highRatio = 1.15f;

    private Light target;
    private float baseIntensity;
    /// <summary>Each fire reads its own stretch of the noise, so two fires never pulse together.</summary>
    private float seed;

    private void Awake()
    {
        target = GetComponent<Light>();
        // The base is read once. Any later change to the light's intensity is overwritten each
        // frame.
        baseIntensity = target.intensity;
        seed = Random.value * 100f;
    }

    private void Update()
    {
        // Two noise rows at different speeds: a slow sway with a faster crackle on top.
        float time = Time.time * speed;
        float slow = Mathf.PerlinNoise(time * 0.35f, seed);
        float fast = Mathf.PerlinNoise(seed, time);
        float t = Mathf.Clamp01(slow * 0.6f + fast * 0.4f);
        target.intensity = baseIntensity * Mathf.Lerp(lowRatio, highRatio, t);
    }
}
