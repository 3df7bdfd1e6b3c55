/*
 * Supplies one shared settings object for model preloading on the home screen and for
 * ModelHealthWatcher's checks. Get loads the asset from Resources on first use and caches it. When
 * no asset exists, it creates an in-memory instance that uses the field defaults.
 */
using UnityEngine;

/// <summary>
/// キャラが白く光る不具合の調査と対策に使う設定。
/// Resources の ModelSafetySettings を読み、無ければ既定値で作る。
///
/// (1)ホームが開いた時に、使うモデルを裏で先に読んでおく
/// (2)出したモデルの描画に入った値(骨の位置・材質の色など)を見張り、壊れたらログに残す
/// </summary>
[CreateAssetMenu(fileName = "ModelSafetySettings", menuName = "Defense/Model Safety Settings")]
public class ModelSafetySettings : ScriptableObject
{
    public const string ResourceName = "ModelSafetySettings";

    static ModelSafetySettings cached;

    /// <summary>
    /// Runs at the start of each play session before scenes load, and clears the cache so an
    /// instance from an earlier session with domain reload disabled is not reused.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        cached = null;
    }

    public static ModelSafetySettings Get()
    {
        if (cached == null)
        {
            cached = Resources.Load<ModelSafetySettings>(ResourceName);
            if (cached == null)
            {
                cached = CreateInstance<ModelSafetySettings>();
                // HideAndDontSave keeps the fallback instance out of the hierarchy and out of
                // saved data, and stops it from being unloaded as unused.
                cached.hideFlags = HideFlags.HideAndDontSave;
            }
        }
        return cached;
    }

    [Header("【GW-1】ホームでの先読み")]
    [Tooltip("ホームが開いた時に、強化画面・フィニッシャー鑑賞で使うモデルを、画面を止めずに裏で読んでおくか")]
    [SerializeField]
    private bool preloadEnabled = true;

    [Tooltip("ホームが開いてから、読み始めるまでの時間(秒)。ホームが出てくる動きの間は、読まずに待つ。【仮置き】1.5")]
    [Min(0f)]
    [SerializeField]
    private float preloadStartDelay = 1.5f;

    [Tooltip("仲間にした子のフィニッシャーで使う服も、裏で読んでおくか")]
    [SerializeField]
    private bool preloadFinisherOutfits = true;

    [Header("【GW-3】壊れた値の見張り")]
    [Tooltip("強化画面・フィニッシャーで出したモデルに、壊れた値(NaN・無限大・ありえない大きさ)が出ていないかを調べるか")]
    [SerializeField]
    private bool watchEnabled = true;

    [Tooltip("調べる間隔(秒)。【仮置き】0.5")]
    [Min(0.05f)]
    [SerializeField]
    private float watchInterval = 0.5f;

    /// <summary>
    /// ModelHealthWatcher compares the squared bone distance against this value squared.
    /// </summary>
    [Tooltip("骨の位置が、世界の原点からこの距離(m)より遠ければ、壊れたとみなす。ホームの撮影台は原点から数千 m 先にあるので、それより十分大きくする。【仮置き】100000")]
    [Min(1f)]
    [SerializeField]
    private float positionLimit = 100000f;

    /// <summary>
    /// Compared against the length of the bounds' extents vector, not against each axis.
    /// </summary>
    [Tooltip("描く範囲(bounds)の、中心から端までの長さが、これ(m)より大きければ、壊れたとみなす。【仮置き】100")]
    [Min(1f)]
    [SerializeField]
    private float boundsLimit = 100f;

    public bool PreloadEnabled => preloadEnabled;
    public float PreloadStartDelay => preloadStartDelay;
    public bool PreloadFinisherOutfits => preloadFinisherOutfits;
    public bool WatchEnabled => watchEnabled;
    public float WatchInterval => watchInterval;
    public float PositionLimit => positionLimit;
    public float BoundsLimit => boundsLimit;
}
