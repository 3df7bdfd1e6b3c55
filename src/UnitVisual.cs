/*
 * Drives a unit model's facing and animation from the movement and events of the Unit on the same
 * object. Each LateUpdate measures horizontal speed from the root's change in position. It sends
 * that speed to the Animator and turns ModelRoot toward a stored direction. That direction is set
 * at Start, whenever the unit is moving, and toward the target when Attacked fires. Died clears
 * the attack trigger and plays the death trigger. Unless the unit leaves a body, it also detaches
 * the model and destroys it after a delay. Awake must fetch the Unit before OnEnable subscribes to
 * its events.
 */
using UnityEngine;

// 味方ユニットの見た目。人のモデルの向きと動きを受け持つ。
// 向きは、モデルを入れた子(ModelRoot)の回転だけをいじる。
// ルートの Unit の Transform は、ここでは回さない。
[RequireComponent(typeof(Unit))]
public class UnitVisual : MonoBehaviour
{
    [Header("モデル")]
    [Tooltip("向きを変える対象。モデルを入れた子オブジェクト ModelRoot を指定する(ルートの Unit ではない)")]
    [SerializeField]
    private Transform modelRoot;

    [Tooltip("【フェーズ10-2】動きを再生する Animator。空なら、子の中から自動で探す")]
    [SerializeField]
    private Animator animator;

    [Header("向き")]
    [Tooltip("向きを変える速さ(度/秒)")]
    [SerializeField, Min(0f)]
    private float turnSpeed = 720f;

    [Tooltip("味方が最初に向く方向。【DV-3】学園マップ・射撃練習場では敵は奥(+Z側)から来るので、初期値は +Z")]
    [SerializeField]
    private Vector3 allyInitialFacing = new Vector3(0f, 0f, 1f);

    [Tooltip("この速さ(m/秒)より速く動いた時だけ「歩いている」とみなし、進む方向を向く。小さな揺れで向きが乱れないようにするため")]
    [SerializeField, Min(0f)]
    private float minMoveSpeed = 0.1f;

    [Header("アニメーション")]
    [Tooltip("歩く速さを Animator に渡す時のなめらかさ(秒)。0だと、止まる・歩くの切り替えがカクつく")]
    [SerializeField, Min(0f)]
    private float speedDampTime = 0.1f;

    [Tooltip("戦死してから、倒れたモデルを消すまでの時間(秒)。倒れる動きの長さに合わせる")]
    [SerializeField, Min(0f)]
    private float deathRemoveDelay = 2f;

    // Animator のパラメータは StringToHash で引く。
    private static readonly int SpeedHash = Animator.StringToHash("Speed");
    private static readonly int AttackHash = Animator.StringToHash("Attack");
    private static readonly int DeadHash = Animator.StringToHash("Dead");

    private Unit unit;
    private Vector3 lastPosition;
    /// <summary>
    /// A zero vector here means there is no facing target, and the model's rotation is left
    /// unchanged.
    /// </summary>
    private Vector3 desiredForward;
    private float currentSpeed;

    // 水平の移動速さ(m/秒)。
    public float CurrentSpeed => currentSpeed;

    public UnityEngine.Transform ModelRoot => modelRoot;

    private void Awake()
    {
        unit = GetComponent<Unit>();

        if (modelRoot == null)
        {
            Debug.LogWarning("[UnitVisual] " + name
                + ": Model Root が未設定のため、モデルの向きを変えません。", this);
        }

        // Bounds are recomputed even when a renderer is off screen, so animated skinned meshes are
        // not culled using stale bounds.
        foreach (var skinned in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            skinned.updateWhenOffscreen = true;
        }
        CharacterLook.Apply(gameObject);

        // Animator は任意。無い・Controller が無い時は警告を出して動きを再生しない。
        // Avatar が人型(Humanoid)として使えない時も警告を出す。
        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>();
        }

        // Setting the animator to null here makes every later Animator call skip. An unusable
        // avatar only logs a warning and keeps the animator.
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            Debug.LogWarning("[UnitVisual] " + name
                + ": Animator か、その Controller が未設定のため、動きを再生しません。", this);
            animator = null;
            return;
        }

        if (animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman)
        {
            Debug.LogWarning("[UnitVisual] " + name
                + ": モデルの Avatar が人型(Humanoid)として使えないため、動きが再生されません。"
                + "モデルの FBX の Rig 設定を確認してください。", this);
        }
    }

    private void OnEnable()
    {
        unit.Attacked += HandleAttacked;
        unit.Died += HandleDied;
    }

    private void OnDisable()
    {
        unit.Attacked -= HandleAttacked;
        unit.Died -= HandleDied;
    }

    private void Start()
    {
        lastPosition = transform.position;

        if (modelRoot == null)
        {
            return;
        }

        // Allies start facing the configured direction. Other factions keep their model's current
        // forward, flattened onto the ground plane.
        desiredForward = unit.Faction == Faction.Ally
            ? Flatten(allyInitialFacing)
            : Flatten(modelRoot.forward);

        if (desiredForward != Vector3.zero)
        {
            modelRoot.rotation = Quaternion.LookRotation(desiredForward);
        }
    }

    private void LateUpdate()
    {
        float deltaTime = Time.deltaTime;
        // While time is paused, this returns before lastPosition is updated, so movement during
        // the pause is measured on the next frame that runs.
        if (deltaTime <= 0f)
        {
            return;
        }

        Vector3 displacement = transform.position - lastPosition;
        displacement.y = 0f;
        lastPosition = transform.position;

        // For example, moving 0.05 m in a 0.016 s frame gives about 3.1 m/s, which is above the
        // 0.1 threshold, so the model turns toward that motion.
        currentSpeed = displacement.magnitude / deltaTime;

        // 動いている間は、進む方向を向き続ける。
        if (currentSpeed > minMoveSpeed)
        {
            desiredForward = Flatten(displacement);
        }

        if (animator != null)
        {
            // The damped overload eases the Speed parameter over speedDampTime instead of jumping
            // to the new value.
            animator.SetFloat(SpeedHash, currentSpeed, speedDampTime, deltaTime);
        }

        if (modelRoot == null || desiredForward == Vector3.zero)
        {
            return;
        }

        Quaternion target = Quaternion.LookRotation(desiredForward);
        // Each frame turns the model by at most turnSpeed × deltaTime degrees. For example, 720 ×
        // 0.016 allows about 11.5° per frame.
        modelRoot.rotation = Quaternion.RotateTowards(modelRoot.rotation, target, turnSpeed * deltaTime);
    }

    private void HandleAttacked(Vector3 targetPosition)
    {
        // Facing the target overrides the movement direction until the unit next moves faster than
        // minMoveSpeed.
        Vector3 attackDirection = Flatten(targetPosition - transform.position);
        if (attackDirection != Vector3.zero)
        {
            desiredForward = attackDirection;
        }

        if (animator != null)
        {
            animator.SetTrigger(AttackHash);
        }
    }

    private void HandleDied()
    {
        // Without a model, this returns before touching the animator, so no death animation plays.
        if (modelRoot == null)
        {
            return;
        }

        if (animator != null)
        {
            // 残った Attack トリガーで攻撃の動きに飛ばないよう、消しておく。
            animator.ResetTrigger(AttackHash);

            // 歩いたままの Speed を戻す。
            animator.SetFloat(SpeedHash, 0f);

            animator.SetTrigger(DeadHash);
        }

        if (unit.LeavesBody)
        {
            return;
        }

        // 倒れる動きが終わるまでモデルを残すため、ユニットから切り離して少し後に消す。
        modelRoot.SetParent(null, true);
        Destroy(modelRoot.gameObject, deathRemoveDelay);
        GameEvents.RaiseUnitBodyDetached(unit, modelRoot, deathRemoveDelay);
    }

    private static Vector3 Flatten(Vector3 vector)
    {
        vector.y = 0f;
        // Vectors no longer than 0.001 count as zero so tiny jitter never produces a direction.
        return vector.sqrMagnitude > 0.000001f ? vector.normalized : Vector3.zero;
    }
}
