/*
 * Plays two looping ambient sounds: a constant 2D hum started in Start, and a 3D belt loop placed
 * at a world point. The belt's volume fades toward beltVolume during the combat and boss phases
 * and toward zero otherwise. The phase arrives through GameEvents, and Update moves the belt
 * volume each frame, starting the source when the volume rises above zero and stopping it once it
 * reaches zero.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// ラボの音を流す。
///   ・ホールのうなり … ずっと鳴らす。小さく。
///   ・ベルトの音 … メインラインの真ん中に出して置く。戦闘とボス戦の時だけ大きくする。
/// うなりは 2D(画面の全員に同じ)。ベルトは 3D(真ん中から伝わる)。
/// </summary>
public class LabAmbience : MonoBehaviour
{
    [Header("音")]
    [Tooltip("ホールのうなり(つなぎ目の無いループ)")]
    [SerializeField]
    private AudioClip humClip;

    [Tooltip("ベルトの音(つなぎ目の無いループ)")]
    [SerializeField]
    private AudioClip beltClip;

    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField]
    private AudioMixerGroup output;

    [Header("音量(仮置き)")]
    [SerializeField][Range(0f, 1f)]
    private float humVolume = 0.2f;

    [SerializeField][Range(0f, 1f)]
    private float beltVolume = 0.3f;

    [Tooltip("ベルトの音を出す場所(メインラインの真ん中。ワールド)")]
    [SerializeField]
    private Vector3 beltCenter = new Vector3(0f, 1f, 2f);

    [Tooltip("ベルトの音が一番大きく聞こえる距離と、聞こえなくなる距離(m)")]
    [SerializeField]
    private Vector2 beltDistance = new Vector2(30f, 140f);

    [Tooltip("ベルトの音が大きくなる・小さくなるのにかかる時間(秒)")]
    [SerializeField][Min(0.05f)]
    private float fadeSeconds = 1f;

    private AudioSource humSource;

    private AudioSource beltSource;

    private WavePhase currentPhase;

    private bool IsCombat => currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss;

    private void Awake()
    {
        if (humClip != null)
        {
            humSource = SpatialAudio.CreateSource(transform, "LabHum", output);
            humSource.spatialBlend = 0f;
            humSource.loop = true;
            humSource.clip = humClip;
            humSource.volume = humVolume;
        }

        if (beltClip != null)
        {
            beltSource = SpatialAudio.CreateSource(transform, "LabBelt", output);
            // beltDistance.x and beltDistance.y are passed to SpatialAudio.Make3D as the near and
            // far distances.
            SpatialAudio.Make3D(beltSource, beltDistance.x, beltDistance.y);
            beltSource.transform.position = beltCenter;
            beltSource.loop = true;
            beltSource.clip = beltClip;
            beltSource.volume = 0f; // 戦闘の時だけ出す
        }
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
    }

    private void Start()
    {
        if (humSource != null)
        {
            humSource.Play();
        }
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Only the phase is kept; Update reads it through IsCombat to pick the belt's target
        // volume.
        currentPhase = phase;
    }

    private void Update()
    {
        if (beltSource == null)
        {
            return;
        }

        var target = IsCombat ? beltVolume : 0f;
        // The step is beltVolume / fadeSeconds per second, so a full fade takes fadeSeconds. With
        // 0.3 and 1 second, the volume moves 0.3 per second.
        var next = Mathf.MoveTowards(beltSource.volume, target, Time.deltaTime * beltVolume / fadeSeconds);
        // The source plays only while its volume is above zero, and it is stopped once it has
        // faded out.
        if (next > 0f && !beltSource.isPlaying)
        {
            beltSource.Play();
        }
        else if (next <= 0f && beltSource.isPlaying)
        {
            beltSource.Stop();
        }

        beltSource.volume = next;
    }
}
