/*
 * Timeline clip asset that stores one slot's look, gaze, fire and voice settings. The values come
 * from the Inspector or from the Setup methods called after the clip is placed. The owning track
 * passes the clip's timeline start and end through SetTiming while the graph is built.
 * CreatePlayable then copies every field, together with those times, into a new
 * EndingActorStateBehaviour, so later edits reach playback only when the graph is built again.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 見た目を切り替える動き(始めの状態 → 終わりの状態)
///
/// 濃さ・目・手を伸ばす重みを、始めと終わりの値で渡す。変わり方は EndingEase
/// から選ぶ。動かす所は EndingActorSlot が持つ。
/// 撃つ間隔・声・見つめ方・首と目を向ける先も、このクリップで渡す。
/// </summary>
public class EndingActorStateClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("銃を見せるか(役が銃を持つ設定の時だけ)")]
    [SerializeField] private bool showWeapons = true;

    [Tooltip("モデルを見せるか(オフ = やられて画面から消えた子。声は鳴る)")]
    [SerializeField] private bool showModel = true;

    [Tooltip("変わり方")]
    [SerializeField] private EndingEase ease = EndingEase.EaseInOut;

    [Tooltip("敵の手に落ちた姿の濃さ(始め → 終わり)")]
    [SerializeField, Range(0f, 1f)] private float defectFrom;
    [SerializeField, Range(0f, 1f)] private float defectTo;

    [Tooltip("赤い目の濃さ(始め → 終わり)")]
    [SerializeField, Range(0f, 1f)] private float eyesFrom;
    [SerializeField, Range(0f, 1f)] private float eyesTo;

    [Tooltip("手を伸ばす重み(始め → 終わり)と、伸ばす先の目印の名前")]
    [SerializeField, Range(0f, 1f)] private float reachFrom;
    [SerializeField, Range(0f, 1f)] private float reachTo;
    /// <summary>
    /// This name is looked up on EndingCinematicRig when the behaviour first needs its reach
    /// target.
    /// </summary>
    [SerializeField] private string reachMarker;

    [Tooltip("【EF-4】どちらの腕を伸ばすか(手をつなぐ時は片方だけ)")]
    [SerializeField] private EndingReachArm reachArm;

    [Tooltip("撃つ間隔(秒)。0 なら撃たない")]
    [SerializeField, Min(0f)] private float fireInterval;
    [SerializeField] private AudioClip fireClip;
    [SerializeField, Range(0f, 1f)] private float fireVolume = 0.35f;

    [Tooltip("クリップの始まりに、その子の戦闘の声を1回鳴らすか")]
    [SerializeField] private bool playVoice;
    /// <summary>
    /// The category matters only when playVoice is on.
    /// </summary>
    [SerializeField] private VoiceCategory voiceCategory = VoiceCategory.Death;
    /// <summary>
    /// This volume is shared by the battle voice and the story voice; SetupStoryVoice and
    /// SetupVoice both overwrite it.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float voiceVolume = 1f;

    [Tooltip("【EF-5】クリップの始まりに、鳴っている声を止めるか(悲鳴をぷつりと途切れさせる)")]
    [SerializeField] private bool stopVoice;

    [Tooltip("【EK-1】まばたきを止めるか(目は開けたまま。じっと見つめる所で)")]
    [SerializeField] private bool freezeBlink;

    [Tooltip("【EK-1】カメラを見つめる強さ(始め → 終わり。0 = ふだんどおり少しだけ見る、1 = 首ごとまっすぐ見る)")]
    [SerializeField, Range(0f, 1f)] private float stareFrom;
    [SerializeField, Range(0f, 1f)] private float stareTo;

    [Tooltip("【HE-6】クリップの始まりに、その子の会話のひとことの声(この表情の物。例:喜び = 笑い声)を1回鳴らすか")]
    [SerializeField] private bool playStoryVoice;
    [SerializeField] private FinisherFace storyVoiceFace;

    [Tooltip("【TE-2】首と目を向ける先の目印の名前(空なら、ふだんどおりカメラを見る)。自分の手・話す相手など。強く向けたい時は、見つめる強さも上げる")]
    [SerializeField] private string lookMarker;

    /// <summary>
    /// These fields lack SerializeField, so they hold values only after the track's
    /// CreateTrackMixer has called SetTiming in the current session, and they read 0 before that.
    /// </summary>
    private double start;
    private double end;

    /// <summary>
    /// With no clip caps there is no blending, so overlapping clips are settled by the mixer's
    /// latest-start rule instead of a crossfade.
    /// </summary>
    public ClipCaps clipCaps => ClipCaps.None;
    public string ReachMarker => reachMarker;
    public string LookMarker => lookMarker;

    /// <summary>手を伸ばす重みの、いちばん大きい値(始めと終わりのうち)</summary>
    public float ReachPeak => Mathf.Max(reachFrom, reachTo);

    /// <summary>どちらの腕を伸ばすかを贈る(置いた後)</summary>
    public void SetupReachArm(EndingReachArm arm)
    {
        reachArm = arm;
    }

    /// <summary>
    /// 見つめ方。まばたきを止めるか(目は開けたまま)・見つめる強さ。
    /// 置いた後に贈る
    /// </summary>
    public void SetupGaze(bool freeze, float newStareFrom, float newStareTo)
    {
        freezeBlink = freeze;
        stareFrom = newStareFrom;
        stareTo = newStareTo;
    }

    /// <summary>クリップの始まりに、その子の会話のひとことの声(この表情の物)を1回鳴らす</summary>
    public void SetupStoryVoice(FinisherFace face, float volume)
    {
        // This method only switches the story voice on; turning it back off is left to the
        // serialized field.
        playStoryVoice = true;
        storyVoiceFace = face;
        // This also changes the volume the battle voice uses, since both voices read voiceVolume.
        voiceVolume = volume;
    }

    /// <summary>首と目を向ける先の目印(空なら、ふだんどおりカメラを見る)</summary>
    public void SetupLookAt(string marker)
    {
        lookMarker = marker;
    }

    /// <summary>
    /// 見た目を贈る。濃さ・目・手を伸ばす重みは始めと終わりの値で、
    /// 伸ばす先の目印・銃とモデルを見せるか・変わり方と一緒に贈る(置いた後に呼ぶ)
    /// </summary>
    public void SetupLook(float newDefectFrom, float newDefectTo,
        float newEyesFrom, float newEyesTo, float newReachFrom, float newReachTo,
        string newReachMarker, bool newShowWeapons, bool newShowModel, EndingEase newEase)
    {
        defectFrom = newDefectFrom;
        defectTo = newDefectTo;
        eyesFrom = newEyesFrom;
        eyesTo = newEyesTo;
        reachFrom = newReachFrom;
        reachTo = newReachTo;
        reachMarker = newReachMarker;
        showWeapons = newShowWeapons;
        showModel = newShowModel;
        ease = newEase;
    }

    /// <summary>撃つ仕組みを贈る(撃つクリップの時だけ使う)</summary>
    public void SetupFire(float interval, AudioClip clip, float volume)
    {
        fireInterval = interval;
        fireClip = clip;
        fireVolume = volume;
    }

    /// <summary>クリップの始まりに声を鳴らすかを贈る</summary>
    public void SetupVoice(bool play, VoiceCategory category, float volume)
    {
        playVoice = play;
        voiceCategory = category;
        voiceVolume = volume;
    }

    /// <summary>クリップの始まりに、鳴っている声を止める(置いた後に呼ぶ)</summary>
    public void SetupStopVoice()
    {
        // This method only switches stopping on.
        stopVoice = true;
    }

    public void SetTiming(double newStart, double newEnd)
    {
        start = newStart;
        end = newEnd;
    }

    /// <summary>
    /// Each call builds an independent behaviour whose marker cache is empty and whose Voiced flag
    /// starts false.
    /// </summary>
    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<EndingActorStateBehaviour>.Create(graph);
        var behaviour = playable.GetBehaviour();
        behaviour.Init(start, end, ease);
        behaviour.InitLook(defectFrom, defectTo, eyesFrom, eyesTo,
            reachFrom, reachTo, reachMarker, showWeapons, showModel);
        behaviour.InitSound(fireInterval, fireClip, fireVolume, playVoice, voiceCategory, voiceVolume);
        behaviour.ReachArm = reachArm;
        behaviour.StopVoice = stopVoice;
        behaviour.InitGaze(freezeBlink, stareFrom, stareTo);
        behaviour.InitStoryVoice(playStoryVoice, storyVoiceFace);
        behaviour.LookMarker = lookMarker;
        return playable;
    }
}
