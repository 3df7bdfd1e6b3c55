using UnityEngine;

/// <summary>
/// プレイヤーの本拠地(HQ)。全ラインを抜かれた後の、敵の最後の目標。
/// 耐久が 0 になると壊れ、GameEvents.RaiseHeadquartersDestroyed を出す(負け)。壊れたら元には戻らない。
///
/// 敵が狙う点は中央のコア(<see cref="DefenseCore"/>)。コアを置き忘れていたら、HQ の位置そのものを狙う。
/// HQ は台の上に建ち、敵は手前(Transform の +Z の側)の階段を上って台に乗る。
/// 台と階段の寸法は、基地(<see cref="DefenseBase"/>)と同じく、Transform の位置を原点とした距離で持つ。
/// </summary>
public class Headquarters : MonoBehaviour
{
    [Header("防衛コア")]
    [Tooltip("敵が狙う、HQ の中央のコア。空だと、HQ の位置そのものを狙う")]
    [SerializeField] private DefenseCore core;

    [Header("耐久")]
    [Tooltip("最大耐久(仮置き:300)")]
    [SerializeField] [Min(1)] private int maxDurability = 300;

    [Header("階段と台")]
    [Tooltip("台の中心から、階段の上の端(台の縁)までの距離")]
    [SerializeField] [Min(0f)] private float stairTopDistance = 4f;
    [Tooltip("台の中心から、階段の下の端(地面)までの距離")]
    [SerializeField] [Min(0f)] private float stairBottomDistance = 6.4f;
    [Tooltip("台の上の床の高さ(ルートから)")]
    [SerializeField] private float deckHeight = 0.707f;
    [Tooltip("台のまわりの地面の高さ(ルートから)")]
    [SerializeField] private float groundHeight = -1.47158f;
    [Tooltip("階段を上りきってから、コアへ向かってさらに進む距離。ここで止まってコアを撃つ")]
    [SerializeField] [Min(0f)] private float attackStandInset = 1f;

    private int currentDurability;
    private bool isDestroyed;

    /// <summary>最大耐久</summary>
    public int MaxDurability => maxDurability;

    /// <summary>いまの耐久。0 で壊れる。</summary>
    public int CurrentDurability => currentDurability;

    /// <summary>壊れたか。壊れたら戻らない。</summary>
    public bool IsDestroyed => isDestroyed;

    /// <summary>敵が狙う点(コアの位置。コアを置いていないときは、HQ の位置そのもの)。</summary>
    public Vector3 AttackPoint => core != null ? core.transform.position : transform.position;

    /// <summary>コアの当たりの半径(コアを置いていないときは 0)。</summary>
    public float AttackRadius => core != null ? core.HitRadius : 0f;

    /// <summary>階段の、地面側の口(ワールド座標)</summary>
    public Vector3 StairBottom => PointOnStairAxis(stairBottomDistance, groundHeight);

    /// <summary>階段の、上側の端(ワールド座標)。台の縁に接する所</summary>
    public Vector3 StairTop => PointOnStairAxis(stairTopDistance, deckHeight);

    /// <summary>階段を上りきったあと、コアを攻撃するためにさらに進んだ先(ワールド座標)。</summary>
    public Vector3 AttackStandPoint => PointOnStairAxis(Mathf.Max(0f, stairTopDistance - attackStandInset), deckHeight);

    private void Awake()
    {
        currentDurability = maxDurability;

        if (core == null)
            Debug.LogWarning($"[HQ] {name} の Core が未設定です。敵は HQ の位置そのものを狙います。", this);
    }

    /// <summary>敵の攻撃が当たったときに呼ぶ。0 になったら壊れる(以後は戻らない)</summary>
    public void TakeDamage(int damage)
    {
        if (isDestroyed || damage <= 0)
            return;

        // Only what was really lost is shown and logged; the last hit may be larger than what is
        // left.
        int dealt = Mathf.Min(damage, currentDurability);
        currentDurability -= dealt;
        Debug.Log($"[HQ] {name} が {dealt} ダメージを受けた → 耐久 {currentDurability}/{maxDurability}", this);
        GameEvents.RaiseDamageDealt(AttackPoint, dealt, DamageTargetKind.StructureHit);

        if (currentDurability == 0)
        {
            // Set before raising, so a handler that hits the HQ again does nothing.
            isDestroyed = true;
            Debug.Log($"[HQ] {name} が壊されました", this);
            GameEvents.RaiseHeadquartersDestroyed();
        }
    }

    private Vector3 PointOnStairAxis(float distance, float height)
    {
        // The stairs run along local +Z, so the HQ's rotation turns them toward the enemies.
        return transform.position + transform.rotation * new Vector3(0f, height, distance);
    }
}
