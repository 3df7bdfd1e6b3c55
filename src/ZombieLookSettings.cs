/*
 * Asset created from the Defense menu that holds the look for an ally turned enemy: color
 * multipliers, rim light and a particle aura. Each setting is a private serialized field with a
 * read-only property of matching name, so other code can read the asset but cannot change it
 * through these properties.
 */
using UnityEngine;

/// <summary>
/// <para>味方が敵に寝返ったとき、その見た目をどう変えるかの設定。</para>
/// <para>体の色、縁の光、まわりの霧と光の粒を決める。</para>
/// </summary>
[CreateAssetMenu(fileName = nameof(ZombieLookSettings), menuName = "Defense/敵化の見た目の設定")]
public class ZombieLookSettings : ScriptableObject
{
    [Header("体の色(材質の色に掛ける)")]
    [Tooltip("明るい部分の色に掛ける色。青白くして、血の気を引かせる(白=変えない)")]
    [SerializeField] private Color baseTint = new Color(0.8f, 0.86f, 1f);
    [Tooltip("影の部分の色に掛ける色。紫寄りにして、妖しい雰囲気にする")]
    [SerializeField] private Color shadeTint = new Color(0.65f, 0.5f, 0.95f);

    [Header("縁の光(リムライト)")]
    [Tooltip("体の輪郭にうっすら乗せる光の色")]
    [SerializeField] private Color rimColor = new Color(0.7f, 0.3f, 1f);
    [Tooltip("輪郭の光の強さ。0で無し")]
    [SerializeField, Range(0f, 1f)] private float rimStrength = 0.55f;
    [Tooltip("小さいほど輪郭の光が内側まで広がる")]
    [SerializeField, Range(0.5f, 10f)] private float rimFresnelPower = 2.5f;

    [Header("まわりの霧と光の粒")]
    [Tooltip("オフにすると、色だけの変化になる")]
    [SerializeField] private bool auraEnabled = true;
    /// <summary>
    /// The default alpha of 0.3 leaves the aura mostly see-through.
    /// </summary>
    [SerializeField] private Color auraColor = new Color(0.7f, 0.35f, 1f, 0.3f);
    [Tooltip("1秒に出す粒の数。多いと重くなる")]
    [SerializeField, Min(0f)] private float auraRate = 6f;
    /// <summary>
    /// If lifetime is read as seconds, the defaults give about 6 × 2.2 ≈ 13 particles alive at
    /// once, just under the cap of 14.
    /// </summary>
    [SerializeField, Min(0.1f)] private float auraLifetime = 2.2f;
    [SerializeField, Min(0.05f)] private float auraParticleSize = 0.55f;
    [Tooltip("粒が出る範囲の半径(m)")]
    [SerializeField, Min(0f)] private float auraRadius = 0.4f;
    [Tooltip("粒がゆっくり昇る速さ(m/秒)")]
    [SerializeField, Min(0f)] private float auraRiseSpeed = 0.35f;
    [Tooltip("同時に出せる粒の上限(負荷の歯止め)")]
    [SerializeField, Min(1f)] private int auraMaxParticles = 14;

    public Color BaseTint => baseTint;
    public Color ShadeTint => shadeTint;

    public Color RimColor => rimColor;
    public float RimStrength => rimStrength;
    public float RimFresnelPower => rimFresnelPower;

    public bool AuraEnabled => auraEnabled;
    public Color AuraColor => auraColor;
    public float AuraRate => auraRate;
    public float AuraLifetime => auraLifetime;
    public float AuraParticleSize => auraParticleSize;
    public float AuraRadius => auraRadius;
    public float AuraRiseSpeed => auraRiseSpeed;
    public int AuraMaxParticles => auraMaxParticles;
}
