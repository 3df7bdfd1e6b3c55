/*
 * Timeline clip asset that stores the start time, speed, partner-head and voice settings for one
 * motion section. CreatePlayable copies these values into a new EndingMotionBehaviour, which
 * EndingMotionMixer reads each frame. The Setup methods change only the stored values, clamped to
 * the same limits the inspector uses.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// モーショントラック上の、場面に動きを 1 つ与える区間。
/// 置いていない時間は場面を隠す。
/// クリップをまたぐ連続アニメではない(1区間 = 1つの動き)。
/// </summary>
public class EndingMotionClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("演出の何秒目から流すか")]
    [SerializeField, Min(0f)] float startTime;
    [Tooltip("流す速さ(1 = そのまま)")]
    [SerializeField, Min(0.05f)] float speed = 1f;
    [Tooltip("オンにすると、このクリップの間は相手役の頭を見えなくする(相手の目からの一人称のカット用。引きのカットではオフ)")]
    [SerializeField] bool hidePartnerHead;
    [Tooltip("【FN-2】このクリップの間の、場面の声の大きさ(1 = 演出のまま)。いくつもの場面が同時に流れる時、目立たせない場面の声を小さくする")]
    [SerializeField, Range(0f, 1f)] float voiceVolume = 1f;
    [Tooltip("【SG-2】オンにすると、このクリップの間は演出の声の代わりに、その子の絆モーションの声を鳴らす(絆モーションが無い子は演出の声のまま)")]
    [SerializeField] bool bondVoice;

    /// <summary>
    /// No Timeline extras such as blending, looping or clip-in are offered.
    /// </summary>
    public ClipCaps clipCaps => ClipCaps.None;
    public float StartTime => startTime;
    public float Speed => speed;
    public bool HidePartnerHead => hidePartnerHead;
    public float VoiceVolume => voiceVolume;
    public bool BondVoice => bondVoice;

    /// <summary>決められているモーショントラックの置き方は変えず、クリップの中身だけを入れる(トラックの作り直しを避ける)</summary>
    public void Setup(float newStartTime, float newSpeed, bool newHidePartnerHead = false)
    {
        // Setup leaves voiceVolume and bondVoice unchanged; SetupVoiceVolume and SetupBondVoice
        // set those two.
        hidePartnerHead = newHidePartnerHead;
        // These clamps match the Min attributes on the fields.
        startTime = Mathf.Max(0f, newStartTime);
        speed = Mathf.Max(0.05f, newSpeed);
    }

    /// <summary>場面の声の大きさだけを入れる(決められているトラックの置き方は変えない)</summary>
    public void SetupVoiceVolume(float newVoiceVolume)
    {
        voiceVolume = Mathf.Clamp01(newVoiceVolume);
    }

    /// <summary>演出の声の代わりに絆モーションの声を鳴らすかを入れる(決められているトラックの置き方は変えない)</summary>
    public void SetupBondVoice(bool newBondVoice)
    {
        bondVoice = newBondVoice;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<EndingMotionBehaviour>.Create(graph);
        // The behaviour keeps its own copies, so later edits to this clip do not reach an already
        // created behaviour.
        playable.GetBehaviour().Init(startTime, speed, hidePartnerHead, voiceVolume, bondVoice);
        return playable;
    }
}
