/*
 * Marks one place where wave enemies enter the map. It holds the entry's label, how wide spawns
 * scatter, how far the preview arrows reach, the first wave it can be used in, its warning lights
 * and whether it is always used. It also turns the object's transform into random spawn positions
 * snapped to terrain height. Offsets run along the entry's right and forward axes with the
 * vertical part removed, so a tilted transform still spreads enemies across flat ground.
 */
using UnityEngine;

/// <summary>
/// Defenceモードの侵入口を1か所分。ウェーブが攻めてくる入口。
/// </summary>
public class EnemyEntryPoint : MonoBehaviour
{
    [Tooltip("ログや画面に出す、入口の名前(例:北の谷)。空なら、オブジェクトの名前を使う")]
    [SerializeField] private string displayName;

    [Tooltip("ふつうに1体ずつ出す時に、入口の左右に散らす幅(片側・m)。"
           + "同じ所に重なって出ないようにするため。仮置き:2")]
    [SerializeField, Min(0f)] private float spawnHalfWidth = 2f;

    [Tooltip("ウェーブ前の矢印を、入口から何 m 先まで並べるか。"
           + "仮置き:30(MR-2 で、道に沿って並べるように変える)")]
    [SerializeField, Min(0f)] private float previewLength = 30f;

    [Header("【LF-1】使うウェーブ")]
    [Tooltip("この入口を使い始めるウェーブ(それより前のウェーブでは選ばれない)。"
           + "1 なら最初から。工場の横の搬入シャッターのように、途中から開く入口に使う。仮置き")]
    [SerializeField, Min(1)] private int firstWave = 1;

    [Tooltip("この入口が使われるウェーブの準備の間だけ、明るくする灯り(警告灯など)。"
           + "空でもよい")]
    [SerializeField] private Light[] lights;

    [Tooltip("オンにすると、使えるウェーブでは毎回必ず使う(ランダムの選びから外れない)。"
           + "工場の奥のゲートのように、主な入口に使う")]
    [SerializeField] private bool alwaysUsed;

    /// <summary>
    /// Uses the GameObject name when the field is null or empty, so logs always get some label.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(displayName) ? name : displayName;
    public float SpawnHalfWidth => spawnHalfWidth;
    public float PreviewLength => previewLength;
    public Light[] Lights => lights;
    public int FirstWave => firstWave;
    public bool AlwaysUsed => alwaysUsed;

    /// <summary>
    /// With firstWave 3, waves 1 and 2 return false and wave 3 onward returns true.
    /// </summary>
    public bool IsAvailable(int waveNumber) => waveNumber >= firstWave;

    /// <summary>
    /// 入口から少し散らした位置を返す(地面の高さに合わせる)。
    /// sideways は横(入口の右方向)の幅、depth は奥行きの幅。
    /// </summary>
    public Vector3 GetSpawnPosition(float sideways, float depth)
    {
        Transform t = transform;
        Vector3 right = Flat(t.right);
        Vector3 forward = Flat(t.forward);
        // Each axis gets its own uniform offset; with sideways 2 and depth 0, spawns spread along
        // a 4 m line across the entry.
        Vector3 position = t.position
                         + right * Random.Range(-sideways, sideways)
                         + forward * Random.Range(-depth, depth);

        // If no terrain height is found, the transform's own height is kept.
        if (MapTerrainHeight.TryGetHeight(position, out float y))
        {
            position.y = y;
        }

        return position;
    }

    private static Vector3 Flat(Vector3 direction)
    {
        direction.y = 0f;
        // A direction pointing almost straight up or down has no usable horizontal part, so world
        // forward is returned instead.
        return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
    }

    private void OnDrawGizmos()
    {
        // 入口の広がりを見える形にしておく(シーンに置いた時に、場所と広がりが分かるように)。
        Gizmos.color = new Color(1f, 0.25f, 0.15f, 0.9f);
        // Lifted 0.2 m so the lines are not buried in the ground; the cross line spans the full
        // spawn width and the forward line is a fixed 6 m.
        Vector3 center = transform.position + Vector3.up * 0.2f;
        Vector3 side = Flat(transform.right) * spawnHalfWidth;
        Gizmos.DrawLine(center - side, center + side);
        Gizmos.DrawLine(center, center + Flat(transform.forward) * 6f);
        Gizmos.DrawWireSphere(center, 0.8f);
    }
}
