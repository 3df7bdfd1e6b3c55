/*
 * Rocks its object back and forth around its local X axis, starting from the rotation it had at
 * Awake. It is driven by unscaled time, so pausing or slowing game time does not affect it.
 */
using UnityEngine;

/// <summary>
/// カーテンを、ゆっくり揺らす。
///
/// タイムラインに 記録する ものではない。時刻は Time.unscaledTime から 取る。
/// </summary>
public class EndingCurtainSway : MonoBehaviour
{
    [Tooltip("いちばん大きく傾く角度(度)")]
    [SerializeField, Range(0f, 30f)] private float angle = 7f;

    [Tooltip("揺れの速さ(1秒に何回ぶんの波か)")]
    [SerializeField, Min(0f)] private float speed = 0.35f;

    [Tooltip("揺れの始まりのずれ(となりのカーテンと、揺れをそろえないため)")]
    [SerializeField] private float phase;

    private Quaternion baseRotation;

    public void Setup(float newAngle, float newSpeed, float newPhase)
    {
        angle = newAngle;
        speed = newSpeed;
        phase = newPhase;
    }

    private void Awake() => baseRotation = transform.localRotation;

    private void Update()
    {
        // speed is in cycles per second and phase is in cycles; both are turned into radians here.
        float t = ((Time.unscaledTime * speed) + phase) * Mathf.PI * 2f;
        // ふたつの波を 重ねて、機械的な周期にしない
        float wave = Mathf.Sin(t) * 0.7f + Mathf.Sin((t * 2.3f) + 1.1f) * 0.3f;
        // The two wave weights add up to 1, so the tilt never exceeds angle degrees.
        transform.localRotation = baseRotation * Quaternion.Euler(wave * angle, 0f, 0f);
    }
}
