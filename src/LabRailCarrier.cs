/*
 * Moves the object back and forth along world Z between zMin and zMax at a steady speed, clamping
 * to the end and reversing each time it reaches one. X and Y are left unchanged.
 */
using UnityEngine;

/// <summary>
/// レールに沿って Z の向きに往復する物。
/// direction は 1 = 奥(+Z)へ、−1 = 手前(−Z)へ進み始める。端に着いたら向きを変える
/// </summary>
public class LabRailCarrier : MonoBehaviour
{
    [Tooltip("レールの手前の端(Z。ワールド)")]
    [SerializeField]
    private float zMin = -56f;

    [Tooltip("レールの奥の端(Z。ワールド)")]
    [SerializeField]
    private float zMax = 60f;

    [Tooltip("動く速さ(m/秒)。仮置き")]
    [SerializeField]
    [Min(0.1f)]
    private float speed = 1.5f;

    [Tooltip("最初に進む向き(1 = 奥へ、−1 = 手前へ)")]
    [SerializeField]
    private int direction = 1;

    private void Update()
    {
        Vector3 p = transform.position;
        // Frame-rate independent; at 1.5 m/s the default 116 m run takes about 77 seconds each
        // way.
        p.z += direction * speed * Time.deltaTime;
        // An overshoot is clamped to the end before reversing, so the object never leaves the rail
        // range.
        if (p.z >= zMax)
        {
            p.z = zMax;
            direction = -1;
        }
        else if (p.z <= zMin)
        {
            p.z = zMin;
            direction = 1;
        }
        transform.position = p;
    }
}
