/*
 * Holds the settings asset for the launch transition: the helicopter clip and its mixer output,
 * its volume and start offset, the fade and hold times, and the map-ready timeout. Load looks up
 * the asset once in Resources and caches it for later calls.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// 出撃の暗転と、ヘリコプターの音の設定。
///
/// <para>Resources に SortieTransitionConfig として置く。
/// 無い時は、暗転とヘリの音は流れない。</para>
/// </summary>
[CreateAssetMenu(menuName = "Defense/Sortie Transition Config", fileName = "SortieTransitionConfig")]
public class SortieTransitionConfig : ScriptableObject
{
    /// <summary>
    /// Path inside a Resources folder, without the file extension.
    /// </summary>
    private const string ResourcePath = "SortieTransitionConfig";

    [Header("音")]
    [Tooltip("暗転の間に鳴らすヘリの音。勝った時の飛び立ちと同じ SE_Helicopter を使う")]
    [SerializeField] private AudioClip helicopterClip;

    [Tooltip("音の出力先。MainMixer の SE グループを入れる(オプションの SE 音量が効くように)")]
    [SerializeField] private AudioMixerGroup outputGroup;

    [Tooltip("ヘリの音の大きさ(0〜1)。仮置き")]
    [SerializeField, Range(0f, 1f)] private float volume = 0.9f;

    [Tooltip("音源の何秒目から鳴らすか。頭の小さい所を飛ばしたい時に使う。仮置き")]
    [SerializeField, Min(0f)] private float clipStartTime;

    [Header("ホーム側(暗くなる)")]
    [Tooltip("画面が真っ暗になるまでの時間(秒)。BGM も同じ時間で消していき、ヘリの音を大きくしていく。仮置き")]
    [SerializeField, Min(0f)] private float fadeOutDuration = 0.6f;

    [Tooltip("真っ暗のまま、ヘリの音だけが聞こえる時間(秒)。この後に戦闘のシーンを読み込む。仮置き")]
    [SerializeField, Min(0f)] private float holdDuration = 2f;

    [Header("戦闘側(明るくなる)")]
    [Tooltip("マップが出そろってから、明るくし始めるまでに待つ時間(秒)。出たばかりの数コマは重くてカクつくため。仮置き")]
    [SerializeField, Min(0f)] private float fadeInDelay = 0.3f;

    [Tooltip("真っ暗から、戦闘の画面が見えるまでの時間(秒)。仮置き")]
    [SerializeField, Min(0f)] private float fadeInDuration = 1f;

    [Tooltip("戦闘の画面で、ヘリの音を消していく時間(秒)。仮置き")]
    [SerializeField, Min(0f)] private float soundFadeOutDuration = 1.5f;

    [Tooltip("マップの準備ができた知らせが来ない時に、あきらめて明るくするまでの時間(秒)。真っ暗のまま止まらないようにするため。仮置き")]
    [SerializeField, Min(1f)] private float mapReadyTimeout = 8f;

    public AudioClip HelicopterClip => helicopterClip;
    public AudioMixerGroup OutputGroup => outputGroup;
    public float Volume => volume;
    public float ClipStartTime => clipStartTime;
    public float FadeOutDuration => fadeOutDuration;
    public float HoldDuration => holdDuration;
    public float FadeInDelay => fadeInDelay;
    public float FadeInDuration => fadeInDuration;
    public float SoundFadeOutDuration => soundFadeOutDuration;
    public float MapReadyTimeout => mapReadyTimeout;

    /// <summary>
    /// Cached after the first load that finds the asset. When the asset is missing this stays null,
    /// and each Load call tries again.
    /// </summary>
    private static SortieTransitionConfig loaded;

    /// <summary>Resources に置いてある設定を探す。無ければ null。</summary>
    public static SortieTransitionConfig Load()
    {
        if (loaded == null) loaded = Resources.Load<SortieTransitionConfig>(ResourcePath);
        return loaded;
    }
}
