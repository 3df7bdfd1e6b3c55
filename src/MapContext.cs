/*
 * Holds the parts of one map scene and the camera limits that the battle systems read, and
 * publishes itself as the open map. OnEnable makes this instance Current and warns if another one
 * is already there, so the instance enabled last wins. OnDisable clears Current only when it still
 * points here. Start runs after the scene's OnEnable calls and raises the map-ready event with
 * this instance, so listeners can then read the properties below.
 */
using UnityEngine;

/// <summary>
/// マップのシーンの根元。戦闘シーン(BattleCore)の仕組みが使う、マップの部品をまとめて渡す。
/// ・防衛ライン(Grid)・HQ・敵の出る所・侵入口の並び
/// ・カメラが動ける範囲と、最初の位置
/// マップのシーンは MapSceneLoader が追加で読み込む。読み込まれたら Current に入り、
/// Start で GameEvents.RaiseMapReady を出す(ほかの仕組みは、これを聞いて空の欄を埋める)。
/// </summary>
public class MapContext : MonoBehaviour
{
    /// <summary>今開いているマップ。なければ null。</summary>
    public static MapContext Current { get; private set; }

    [Header("マップの部品")]
    [Tooltip("このマップの防衛ライン")]
    [SerializeField] private DefenseGrid grid;

    [Tooltip("このマップの HQ(本拠地)")]
    [SerializeField] private Headquarters headquarters;

    [Tooltip("敵が出てくる位置(侵入口が無い時に使う)")]
    [SerializeField] private Transform enemySpawnPoint;

    [Tooltip("このマップの侵入口の並び。空なら Enemy Spawn Point から出す")]
    [SerializeField] private EnemyEntrySet enemyEntries;

    /// <summary>
    /// Limits for the camera's focus point on the ground plane. The defaults allow X from -20 to 20
    /// and Z from -20 to 40.
    /// </summary>
    [Header("カメラ")]
    [Tooltip("注視点が動ける範囲(X の最小・最大)")]
    [SerializeField] private float cameraMinX = -20f;
    [SerializeField] private float cameraMaxX = 20f;

    [Tooltip("注視点が動ける範囲(Z の最小・最大)")]
    [SerializeField] private float cameraMinZ = -20f;
    [SerializeField] private float cameraMaxZ = 40f;

    [Tooltip("注視点からカメラまでの距離の最大(m)")]
    [SerializeField, Min(1f)] private float cameraMaxDistance = 50f;

    [Tooltip("カメラの最初の位置と向き。空なら、カメラを置いた所のまま")]
    [SerializeField] private Transform cameraStart;

    public DefenseGrid Grid => grid;
    public Headquarters Headquarters => headquarters;
    public Transform EnemySpawnPoint => enemySpawnPoint;
    public EnemyEntrySet EnemyEntries => enemyEntries;
    public float CameraMinX => cameraMinX;
    public float CameraMaxX => cameraMaxX;
    public float CameraMinZ => cameraMinZ;
    public float CameraMaxZ => cameraMaxZ;
    public float CameraMaxDistance => cameraMaxDistance;
    public Transform CameraStart => cameraStart;

    /// <summary>
    /// Clears Current at startup, so a play session started without a domain reload does not keep
    /// the map from the last session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Current = null;
    }

    private void OnEnable()
    {
        if (Current != null && Current != this)
        {
            Debug.LogWarning($"[マップ] MapContext が2つあります({Current.name} と {name})。あとから開いた {name} を使います。", this);
        }
        Current = this;
    }

    /// <summary>
    /// The check stops an older duplicate that is switched off from clearing the newer map that
    /// replaced it in OnEnable.
    /// </summary>
    private void OnDisable()
    {
        if (Current == this) Current = null;
    }

    private void Start()
    {
        // Start runs after every Awake and OnEnable of the loaded scene, so the map's parts are
        // set up before anyone is told.
        Debug.Log($"[マップ] {name} の用意ができました。", this);
        GameEvents.RaiseMapReady(this);
    }
}
