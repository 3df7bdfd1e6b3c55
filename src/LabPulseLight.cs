/*
 * Makes the Light on the same object pulse in brightness: intensity rises and falls along a sine
 * wave between lowRatio and 1 times the intensity read in Awake, one full cycle every period
 * seconds.
 */
using UnityEngine;

/// <summary>
/// ゆっくり明るさを脈のように上下させる光
/// </summary>
[RequireComponent(typeof(Light))]
public class LabPulseLight : MonoBehaviour
{
    [Tooltip("1回の脈の長さ(秒)。仮置き")]
    [SerializeField]
    [Min(0.1f)]
    private float period = 1.6f;

    [Tooltip("一番暗い時の明るさ(基準の明るさに対する割合。0 = 消える、1 = 変わらない)。仮置き")]
    [SerializeField]
    [Range(0f, 1f)]
    private float lowRatio = 0.35f;

    private Light target;

    private float baseIntensity;

    private void Awake()
    {
        target = GetComponent<Light>();
        // Read once here, so intensity set by anything else later is overwritten each frame.
        baseIntensity = target.intensity;
    }

    private void Update()
    {
        // t goes from 0 to 1 and back once per period; with lowRatio 0.35 the light swings between
        // 0.35 and 1 times the base.
        float t = 0.5f + 0.5f * Mathf.Sin(Time.time / period * Mathf.PI * 2f);
        target.intensity = baseIntensity * Mathf.Lerp(lowRatio, 1f, t);
    }
}
