/*
 * Serializable drone numbers stored inside the skill data asset; the drone action reads the count,
 * orbit height and radius, range multiplier and glow color from it.
 */
using UnityEngine;

/// <summary>
/// 随伴ドローン(Drone Escort)の数字入り。
/// </summary>
[System.Serializable]
public class UnitSkillDroneSettings
{
    [Tooltip("1回で呼ぶドローンの数")]
    [SerializeField, Range(1, 4)]
    private int droneCount = 2;

    [Tooltip("エレナの頭の上を回る、円の半径(m)と高さ(m)")]
    [SerializeField, Min(0.3f)]
    private float orbitRadius = 1.6f;

    [SerializeField, Min(0.5f)]
    private float orbitHeight = 2.6f;

    [Tooltip("回る速さ(度/秒)")]
    [SerializeField]
    private float orbitSpeed = 70f;

    [Tooltip("撃つ間隔(秒)")]
    [SerializeField, Min(0.05f)]
    private float fireInterval = 0.4f;

    [Tooltip("ドローンの射程 = エレナの射程 × この倍率")]
    [SerializeField, Min(0.1f)]
    private float rangeMultiplier = 1.3f;

    [Tooltip("回りながら降りてくる秒数・飛び去る秒数")]
    [SerializeField, Min(0.05f)]
    private float arriveTime = 0.8f;

    [SerializeField, Min(0.05f)]
    private float leaveTime = 0.6f;

    [Tooltip("ドローンの体の色")]
    [SerializeField]
    private Color bodyColor = new Color(0.18f, 0.2f, 0.24f, 1f);

    [Tooltip("目の光と、弾の光の色")]
    [SerializeField]
    private Color glowColor = new Color(0.45f, 0.8f, 1f, 1f);

    public int DroneCount => droneCount;
    public float OrbitRadius => orbitRadius;
    public float OrbitHeight => orbitHeight;
    public float OrbitSpeed => orbitSpeed;
    public float FireInterval => fireInterval;
    public float RangeMultiplier => rangeMultiplier;
    public float ArriveTime => arriveTime;
    public float LeaveTime => leaveTime;
    public Color BodyColor => bodyColor;
    public Color GlowColor => glowColor;
}
