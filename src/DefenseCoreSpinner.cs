/*
 * Each frame, spins the object about its own Y axis and bobs it around its starting local
 * position, with the spin speed scaled by a multiplier that DefenseCoreVisual sets.
 */
using UnityEngine;

/// <summary>
/// 防衛コアの紋章を、その場で回す(と、すこし上下に動かす)(11-0g)。
///
/// <see cref="SetSpeedMultiplier"/> で回る速さを変える(0 で止まる。<see cref="DefenseCoreVisual"/> がコアの状態で呼ぶ)。
/// </summary>
public class DefenseCoreSpinner : MonoBehaviour
{
    [Tooltip("回る速さ(度/秒)・仮置き")]
    [SerializeField] private float degreesPerSecond = 45f;

    [Tooltip("上下に動く幅(m)・仮置き")]
    [SerializeField] [Min(0f)] private float bobHeight = 0.08f;

    [Tooltip("上下に動く速さ(1秒あたりの往復の回数)・仮置き")]
    [SerializeField] [Min(0f)] private float bobFrequency = 0.5f;

    private Vector3 startLocalPosition;
    private float speedMultiplier = 1f;

    /// <summary><paramref name="multiplier"/> 倍の速さで回る。0 で止まる(占領時など)</summary>
    public void SetSpeedMultiplier(float multiplier)
    {
        speedMultiplier = Mathf.Max(0f, multiplier);
    }

    private void Awake()
    {
        startLocalPosition = transform.localPosition;
    }

    private void Update()
    {
        if (speedMultiplier <= 0f)
            return;
        transform.Rotate(0f, degreesPerSecond * speedMultiplier * Time.deltaTime, 0f, Space.Self);
        // The bob follows Time.time whatever the multiplier: at 0.5 cycles per second it swings
        // ±0.08 m over 2 s. A zero multiplier returns early, freezing both the rotation and the
        // current offset.
        float bob = Mathf.Sin(Time.time * bobFrequency * Mathf.PI * 2f) * bobHeight;
        transform.localPosition = startLocalPosition + new Vector3(0f, bob, 0f);
    }
}
