/*
 * Holds one serializable set of settings for how a boss-wave change is shown: text keys, color,
 * banner and screen-edge timing, camera shake, sound effect and an optional BGM change. The
 * settings come either from the Inspector or from Create, and callers read them through the
 * read-only properties. WithBgm changes the same instance in place and returns it, so it can be
 * chained after Create.
 */
using UnityEngine;

/// <summary>
/// ボスウェーブの切り替わりの見せ方(色・メッセージ・画面に出す時間・
/// 出たときの音とカメラの揺れ)。
/// </summary>
[System.Serializable]
public class WaveEventFxStyle
{
    [Tooltip("警告の帯の大きな見出し(文字の表のキー)")]
    [SerializeField]
    private string titleKey;

    [Tooltip("見出しの下の一言(文字の表のキー)。ボスでは空にして、ボスの名前を出す")]
    [SerializeField]
    private string subtitleKey;

    [Tooltip("帯の上下を流れる英語の飾り文字(飾りなので翻訳しない)")]
    [SerializeField]
    private string tickerText;

    [Tooltip("帯・画面の縁・見出しの色")]
    [SerializeField]
    private Color color = Color.red;

    /// <summary>
    /// The Min and Range attributes on these fields only limit editing in the Inspector, so values
    /// passed to Create or WithBgm are stored as given.
    /// </summary>
    [Tooltip("警告の帯を出しておく時間(秒。開く・閉じる時間は含まない)"), Min(0.5f)]
    [SerializeField]
    private float bannerSeconds = 2f;

    [Tooltip("画面の縁の色の濃さ(0〜1)。0 にすると縁は出さない"), Range(0f, 1f)]
    [SerializeField]
    private float edgeAlpha = 0.35f;

    [Tooltip("画面の縁が脈打つ速さ(1秒に何回)。0 にすると脈打たない"), Min(0f)]
    [SerializeField]
    private float edgePulsePerSecond = 0.5f;

    [Tooltip("始まった瞬間のカメラの揺れの強さ(m)。0 にすると揺らさない"), Min(0f)]
    [SerializeField]
    private float shakeStrength = 0.3f;

    [Tooltip("カメラを揺らす時間(秒)"), Min(0f)]
    [SerializeField]
    private float shakeSeconds = 0.5f;

    [Tooltip("帯を出す時に SE を鳴らすか(ボスは SePlayer がもう鳴らしているので、オフにする)")]
    [SerializeField]
    private bool playSound = true;

    [Tooltip("鳴らす SE")]
    [SerializeField]
    private SoundId sound = SoundId.BossAppear;

    [Header("【EV-5】BGM(イベントが続いている間)")]
    [Tooltip("このイベントの間、BGM を変えるか(クリア・撃破の帯では使わない)")]
    [SerializeField]
    private bool changeBgm = false;

    [Tooltip("流す曲。空なら、いつもの曲のまま、下のピッチと音量だけ変える(仮置き)。本物の曲ができたらここに入れる")]
    [SerializeField]
    private AudioClip bgmClip;

    [Tooltip("曲の速さと高さ(1 = そのまま。上げると速く高くなり、緊張感が出る)"), Range(0.5f, 2f)]
    [SerializeField]
    private float bgmPitch = 1f;

    [Tooltip("いつもの BGM の音量の何倍にするか(BgmPlayer の Volume に掛ける。1 を超えても、音量は最大 1 まで)"), Range(0f, 2f)]
    [SerializeField]
    private float bgmVolumeScale = 1f;

    /// <summary>
    /// These properties give no setters, so after construction only WithBgm changes a value.
    /// </summary>
    public string TitleKey => titleKey;
    public string SubtitleKey => subtitleKey;
    public string TickerText => tickerText;
    public Color Color => color;
    public float BannerSeconds => bannerSeconds;
    public float EdgeAlpha => edgeAlpha;
    public float EdgePulsePerSecond => edgePulsePerSecond;
    public float ShakeStrength => shakeStrength;
    public float ShakeSeconds => shakeSeconds;
    public bool PlaySound => playSound;
    public SoundId Sound => sound;
    public bool ChangeBgm => changeBgm;
    public AudioClip BgmClip => bgmClip;
    public float BgmPitch => bgmPitch;
    public float BgmVolumeScale => bgmVolumeScale;

    /// <summary>イベントの BGM 設定(ピッチと音量の倍率)を付ける</summary>
    public WaveEventFxStyle WithBgm(float pitch, float volumeScale)
    {
        // Turning changeBgm on here leaves bgmClip as it was, which stays null for a style built
        // by Create, so the event changes only the pitch and volume.
        changeBgm = true;
        bgmPitch = pitch;
        bgmVolumeScale = volumeScale;
        return this;
    }

    /// <summary>見せ方をコードの中で作る</summary>
    public static WaveEventFxStyle Create(
        string titleKey, string subtitleKey, string tickerText, Color color,
        float edgeAlpha, float edgePulsePerSecond, float shakeStrength,
        bool playSound, SoundId sound = SoundId.BossAppear,
        float shakeSeconds = 0.5f, float bannerSeconds = 2f)
    {
        // The object initializer sets the private fields directly. Fields it does not set keep
        // their initializer values: changeBgm false, bgmPitch 1, bgmVolumeScale 1 and bgmClip
        // null.
        return new WaveEventFxStyle
        {
            titleKey = titleKey,
            subtitleKey = subtitleKey,
            tickerText = tickerText,
            color = color,
            edgeAlpha = edgeAlpha,
            edgePulsePerSecond = edgePulsePerSecond,
            shakeStrength = shakeStrength,
            playSound = playSound,
            sound = sound,
            shakeSeconds = shakeSeconds,
            bannerSeconds = bannerSeconds,
        };
    }
}
