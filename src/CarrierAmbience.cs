/*
 * Builds its audio sources once in Awake under this object: one looping 2D wind-and-sea source,
 * one looping 3D source at each fire point, and one 2D source for distant booms. Fires start in
 * Awake and the wind starts in Start, each at a random offset into its clip. Update counts down a
 * random delay and plays a one-shot boom each time it runs out. A missing clip only skips its own
 * sound.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// 空母の周辺の音を鳴らす、ステージごとの背景音部品。
///
/// 鳴らす音は3つ。どれもファイルを1つ入れれば鳴る:
/// - 風と海: 甲板全体で連続して鳴らす(つなぎ目の無いループ)。
/// - 炎: 近くでだけ聞こえるように立体音にして、火のある場所ごとに鳴らす。
/// - 遠くの爆発: ランダムな間隔で1回ずつ鳴らす(ループしない)。
///
/// 炎の場所は Inspector の配列で指定できる(甲板を作るツールが入れる)。何もなくても動く
/// (風と海だけ流れて、炎と爆発は鳴らない)。
/// </summary>
public class CarrierAmbience : MonoBehaviour
{
    [Header("音")]
    [Tooltip("風と海のうねり(つなぎ目の無いループ)")]
    [SerializeField]
    private AudioClip windClip;

    [Tooltip("炎のはぜる音(つなぎ目の無いループ)")]
    [SerializeField]
    private AudioClip fireClip;

    [Tooltip("遠くの爆発(1回鳴らす音)")]
    [SerializeField]
    private AudioClip boomClip;

    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField]
    private AudioMixerGroup output;

    [Header("風と海(仮置き)")]
    [SerializeField, Range(0f, 1f)]
    private float windVolume = 0.22f;

    [Header("炎(仮置き)")]
    [SerializeField, Range(0f, 1f)]
    private float fireVolume = 0.5f;

    [Tooltip("炎の音を出す場所(ワールド)。甲板を作るツールが、大きい火から選んで入れる")]
    [SerializeField]
    private Vector3[] firePoints = new Vector3[0];

    [Tooltip("炎の音が一番大きく聞こえる距離と、聞こえなくなる距離(m)")]
    [SerializeField]
    private Vector2 fireDistance = new Vector2(12f, 70f);

    [Header("遠くの爆発(仮置き)")]
    [SerializeField, Range(0f, 1f)]
    private float boomVolume = 0.3f;

    [Tooltip("次の爆発までの秒数(この間でランダム)")]
    [SerializeField]
    private Vector2 boomInterval = new Vector2(20f, 45f);

    [Tooltip("音の高さの幅(低いほど遠く・大きく聞こえる)")]
    [SerializeField]
    private Vector2 boomPitch = new Vector2(0.8f, 1.1f);

    [Tooltip("左右に振る幅(0 = 真ん中だけ、1 = 片側の耳だけまで)")]
    [SerializeField, Range(0f, 1f)]
    private float boomPan = 0.7f;

    /// <summary>火のある場所の数(テストとバランス調整用)。</summary>
    public int FirePointCount => firePoints == null ? 0 : firePoints.Length;

    /// <summary>音のファイルが3つとも入っているか(テスト用)。</summary>
    public bool HasAllClips => windClip != null && fireClip != null && boomClip != null;

    private AudioSource windSource;
    private AudioSource boomSource;
    private float boomTimer;

    private void Awake()
    {
        if (windClip != null)
        {
            windSource = SpatialAudio.CreateSource(transform, "WindSea", output);
            SpatialAudio.Make2D(windSource);
            windSource.loop = true;
            windSource.clip = windClip;
            windSource.volume = windVolume;
        }

        if (fireClip != null && firePoints != null)
        {
            for (int i = 0; i < firePoints.Length; i++)
            {
                AudioSource fire = SpatialAudio.CreateSource(transform, "Fire_" + i, output);
                // Each fire point gets its own source, with fireDistance.x and fireDistance.y
                // passed as the near and far distances.
                SpatialAudio.Make3D(fire, fireDistance.x, fireDistance.y);
                // Setting position after creation keeps firePoints in world coordinates, whatever
                // this object's transform is.
                fire.transform.position = firePoints[i];
                fire.loop = true;
                fire.clip = fireClip;
                fire.volume = fireVolume;
                // 始めを少しずらし、全部の火が同時に鳴らないようにする
                fire.time = Random.Range(0f, fireClip.length);
                fire.Play();
            }
        }

        if (boomClip != null)
        {
            boomSource = SpatialAudio.CreateSource(transform, "FarBoom", output);
            SpatialAudio.Make2D(boomSource);
        }

        // The first boom waits a full random interval, so nothing booms right at load.
        boomTimer = NextBoomDelay();
    }

    private void Start()
    {
        // 始める位置を少しずらす(同じ空母を置いた時に同期しないように)
        if (windSource != null)
        {
            windSource.time = Random.Range(0f, windClip.length);
            windSource.Play();
        }
    }

    private void Update()
    {
        if (boomSource == null)
        {
            return;
        }
        // When a frame overshoots zero, the leftover time is dropped rather than carried over, so
        // at most one boom plays per frame.
        boomTimer -= Time.deltaTime;
        if (boomTimer > 0f)
        {
            return;
        }
        boomTimer = NextBoomDelay();

        // Pitch and pan are set on the source before PlayOneShot so they shape this boom. With
        // boomPan 0.7 the pan lands in -0.7 to 0.7, and the volume is boomVolume times 0.6 to 1,
        // so 0.18 to 0.3 at the default.
        boomSource.pitch = Random.Range(boomPitch.x, boomPitch.y);
        boomSource.panStereo = Random.Range(-boomPan, boomPan);
        boomSource.PlayOneShot(boomClip, boomVolume * Random.Range(0.6f, 1f));
    }

    private float NextBoomDelay()
    {
        // Ordering the two ends lets an inspector value entered backwards, such as (45, 20), still
        // give a delay between 20 and 45 seconds.
        float a = Mathf.Min(boomInterval.x, boomInterval.y);
        float b = Mathf.Max(boomInterval.x, boomInterval.y);
        return Random.Range(a, b);
    }
}
