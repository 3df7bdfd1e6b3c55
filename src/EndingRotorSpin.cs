/*
 * Spins its own transform around its local Y axis every frame, at a base speed in degrees per
 * second times a multiplier that the rotor track sets.
 */
using UnityEngine;

/// <summary>
/// 倍率の行から動かされる、回転する物。<br/>
/// 自分の Y 軸まわりに回すだけで、位置には手を出さない。
/// </summary>
public class EndingRotorSpin : MonoBehaviour
{
    [Tooltip("1倍の時に回る速さ(度/秒)。仮置き")]
    [SerializeField] private float degreesPerSecond = 120f;

    private float multiplier = 1f;

    public void SetMultiplier(float value)
    {
        // Negative values are floored at 0, so the spin never reverses from the multiplier alone.
        multiplier = Mathf.Max(0f, value);
    }

    public void SetBaseSpeed(float value)
    {
        degreesPerSecond = value;
    }

    private void Update()
    {
        // Unscaled delta time keeps it spinning when Time.timeScale changes or is 0. Example: 120
        // degrees per second times 1.5 over 0.016 s turns it 2.88 degrees.
        transform.Rotate(0f, degreesPerSecond * multiplier * Time.unscaledDeltaTime, 0f, Space.Self);
    }
}
