/*
 * Holds the tunable numbers for three lab gimmicks as a ScriptableObject asset: the culture tank
 * rampage, the always-on conveyor belt and the overhead crane. Values are exposed as read-only
 * properties. IsRampageWave and IsInCraneZone answer the two lookups that need logic.
 */
using UnityEngine;

/// <summary>
/// 研究所の3つのギミックの数値。
/// 仮置きの値は、Tooltip に「仮置き」と書いてある。
/// </summary>
[CreateAssetMenu(fileName = "LabGimmickData", menuName = "Defense/Lab Gimmick Data")]
public class LabGimmickData : ScriptableObject
{
    [Header("【LL-7 → LF-4a】②培養槽の暴走(検体保管区の BOSS のカプセル)")]
    [Tooltip("暴走が起きるウェーブ(戦闘が始まってから)。ボスのウェーブ(10 ごと・前後 2 ずれる)と重ならないように。仮置き")]
    [SerializeField] private int[] rampageWaves = { 7, 17, 27, 37, 47 };
    [Tooltip("戦闘が始まってから、警報が鳴るまでの時間(秒。最少・最多の間でランダム)。仮置き")]
    [SerializeField] private Vector2 rampageDelayRange = new Vector2(6f, 12f);
    [Tooltip("警報が鳴ってから、カプセルが割れて BOSS が出るまでの時間(秒)。仮置き")]
    [SerializeField, Min(0.5f)] private float rampageWarningSeconds = 6f;
    [Tooltip("出てきた BOSS の HP の倍率(ふつうのボス戦のボスに掛ける。培養の途中なので弱め)。仮置き")]
    [SerializeField, Min(0.05f)] private float rampageBossHpMultiplier = 0.6f;
    [Tooltip("出てきた BOSS の攻撃力の倍率。仮置き")]
    [SerializeField, Min(0f)] private float rampageBossAttackMultiplier = 0.8f;
    [Tooltip("BOSS がカプセルから前へ出てくる距離(m)。東通路の中に立つ")]
    [SerializeField, Min(0f)] private float rampageStepOut = 2.5f;

    [Header("【LF-4b】③いつも動くベルト(メインライン)")]
    [Tooltip("ベルトの上の敵の速さの倍率(いつも)。1.25 = 2割5分速い。メインラインを「速いが、両わきから撃たれる道」にする。仮置き")]
    [SerializeField, Min(1f)] private float conveyorBoostMultiplier = 1.25f;
    [Tooltip("「ベルトの上」とみなす、レーンの真ん中からの半分の幅(m)。ベルトは 3m 幅。仮置き")]
    [SerializeField, Min(0.5f)] private float conveyorHalfWidth = 2.2f;
    [Tooltip("ベルトの矢印が流れる速さ(m/秒。見た目だけ)")]
    [SerializeField, Min(0f)] private float conveyorBeltSpeed = 2.5f;

    [Header("【LL-9 → LF-4c】④天井クレーン(手動照準。東通路だけ)")]
    [Tooltip("1回落とすのにかかるお金。仮置き")]
    [SerializeField, Min(0)] private int craneCost = 150;
    [Tooltip("落としてから、次に使えるまでの時間(秒)。仮置き")]
    [SerializeField, Min(0f)] private float craneCooldown = 40f;
    [Tooltip("落とせる所の X の範囲(m。ワールド)。東通路(X 17〜25)だけ")]
    [SerializeField] private Vector2 craneZoneX = new Vector2(17f, 25f);
    [Tooltip("落とせる所の Z の範囲(m。ワールド)。東通路の端から端まで")]
    [SerializeField] private Vector2 craneZoneZ = new Vector2(-58f, 62f);
    [Tooltip("クレーンが動く速さ(m/秒)。仮置き")]
    [SerializeField, Min(1f)] private float craneMoveSpeed = 14f;
    [Tooltip("落とす場所の上に着いてから、落とすまでの予告の時間(秒。赤い円が出る)。仮置き")]
    [SerializeField, Min(0.5f)] private float craneWarningSeconds = 3f;
    [Tooltip("ダメージの範囲の半径(m)。照準の円の大きさでもある。仮置き")]
    [SerializeField, Min(0.5f)] private float craneRadius = 5f;
    [Tooltip("範囲の中の敵1体ごとのダメージ。仮置き")]
    [SerializeField, Min(0f)] private float craneDamage = 300f;
    [Tooltip("ボスに当たった時のダメージの倍率。仮置き")]
    [SerializeField, Range(0f, 1f)] private float craneBossDamageMultiplier = 0.5f;

    /// <summary>
    /// This returns the serialized array itself, not a copy, so callers see and share the same
    /// elements.
    /// </summary>
    public int[] RampageWaves => rampageWaves;
    public Vector2 RampageDelayRange => rampageDelayRange;
    public float RampageWarningSeconds => rampageWarningSeconds;
    public float RampageBossHpMultiplier => rampageBossHpMultiplier;
    public float RampageBossAttackMultiplier => rampageBossAttackMultiplier;
    public float RampageStepOut => rampageStepOut;
    public float ConveyorBoostMultiplier => conveyorBoostMultiplier;
    public float ConveyorHalfWidth => conveyorHalfWidth;
    public float ConveyorBeltSpeed => conveyorBeltSpeed;
    public int CraneCost => craneCost;
    public float CraneCooldown => craneCooldown;
    public Vector2 CraneZoneX => craneZoneX;
    public Vector2 CraneZoneZ => craneZoneZ;
    public float CraneMoveSpeed => craneMoveSpeed;
    public float CraneWarningSeconds => craneWarningSeconds;
    public float CraneRadius => craneRadius;
    public float CraneDamage => craneDamage;
    public float CraneBossDamageMultiplier => craneBossDamageMultiplier;

    /// <summary>このウェーブが暴走のウェーブか。</summary>
    public bool IsRampageWave(int waveNumber)
    {
        // A null array means no wave is a rampage wave. Otherwise this is a linear scan, and
        // duplicate entries do not change the result.
        if (rampageWaves == null) return false;
        foreach (int wave in rampageWaves)
        {
            if (wave == waveNumber) return true;
        }
        return false;
    }

    /// <summary>この点の下にクレーンが届くか。</summary>
    public bool IsInCraneZone(Vector3 point)
    {
        // Only X and Z are tested and height is ignored; with the defaults, a point at x 17 and z
        // 62 lies inside.
        return point.x >= craneZoneX.x && point.x <= craneZoneX.y
            && point.z >= craneZoneZ.x && point.z <= craneZoneZ.y;
    }
}
