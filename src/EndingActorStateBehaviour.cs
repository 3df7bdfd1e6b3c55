/*
 * Carries one clip's settings at playback and turns a timeline time into values. The clip asset
 * fills it right after creating it, and the mixer then reads its window and voice flags and asks
 * it for eased values and marker targets. One Progress function maps time into 0..1 inside the
 * window and applies the chosen ease, so every interpolated value follows the same curve. Marker
 * lookups go through the EndingCinematicRig above the slot and are cached after the first call.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// 見た目を切り替える動きの中身。開始と終了の時刻、変える値、伸ばす目印を持つ
/// </summary>
public class EndingActorStateBehaviour : PlayableBehaviour
{
    private double start;
    private double end;
    private EndingEase ease;

    private float defectFrom;
    private float defectTo;
    private float eyesFrom;
    private float eyesTo;
    private float reachFrom;
    private float reachTo;
    private string reachMarker;
    private bool showWeapons;
    private bool showModel;
    private float fireInterval;
    private AudioClip fireClip;
    private float fireVolume;
    private bool playVoice;
    private VoiceCategory voiceCategory;
    private float voiceVolume;
    private float stareFrom;
    private float stareTo;

    /// <summary>
    /// Keeping separate resolved flags lets a null result be cached too, so a missing rig or marker
    /// is searched for only once per behaviour.
    /// </summary>
    private bool markerResolved;
    private Transform reachTarget;
    private bool lookResolved;
    private Transform lookTarget;

    public double Start => start;
    public double End => end;
    public bool ShowWeapons => showWeapons;
    public bool ShowModel => showModel;
    public float FireInterval => fireInterval;
    public AudioClip FireClip => fireClip;
    public float FireVolume => fireVolume;
    public bool PlayVoice => playVoice;
    public VoiceCategory VoiceCategory => voiceCategory;
    public float VoiceVolume => voiceVolume;

    /// <summary>どちらの腕を伸ばすか</summary>
    public EndingReachArm ReachArm { get; set; }

    /// <summary>クリップの始まりに、鳴っている声を止める</summary>
    public bool StopVoice { get; set; }

    /// <summary>まばたきを止めるか(目は開けたまま)</summary>
    public bool FreezeBlink { get; private set; }

    /// <summary>クリップの始まりに、その子の会話のひとことの声(この表情の物)を1回鳴らす</summary>
    public bool PlayStoryVoice { get; private set; }
    public FinisherFace StoryVoiceFace { get; private set; }

    /// <summary>首と目を向ける先の目印の名前(空ならカメラ)</summary>
    public string LookMarker { get; set; }

    /// <summary>声を鳴らしたか(同じクリップで2回鳴らさないため。Mixer が使う)</summary>
    public bool Voiced { get; set; }

    /// <summary>
    /// These are absolute timeline seconds from the track's SetTiming, not clip-local time.
    /// </summary>
    public void Init(double newStart, double newEnd, EndingEase newEase)
    {
        start = newStart;
        end = newEnd;
        ease = newEase;
    }

    public void InitLook(float newDefectFrom, float newDefectTo,
        float newEyesFrom, float newEyesTo,
        float newReachFrom, float newReachTo, string newReachMarker,
        bool newShowWeapons, bool newShowModel)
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
    }

    public void InitSound(float newFireInterval, AudioClip newFireClip, float newFireVolume,
        bool newPlayVoice, VoiceCategory newVoiceCategory, float newVoiceVolume)
    {
        fireInterval = newFireInterval;
        fireClip = newFireClip;
        fireVolume = newFireVolume;
        playVoice = newPlayVoice;
        voiceCategory = newVoiceCategory;
        voiceVolume = newVoiceVolume;
    }

    /// <summary>見つめ方</summary>
    public void InitGaze(bool freeze, float newStareFrom, float newStareTo)
    {
        FreezeBlink = freeze;
        stareFrom = newStareFrom;
        stareTo = newStareTo;
    }

    /// <summary>会話のひとことの声(この表情の物)を1回鳴らすかを贈る</summary>
    public void InitStoryVoice(bool play, FinisherFace face)
    {
        PlayStoryVoice = play;
        StoryVoiceFace = face;
    }

    /// <summary>
    /// この時刻での見た目(敵の手に落ちた姿の濃さ・赤い目の濃さ・手を伸ばす重み)
    /// </summary>
    public void Evaluate(double time, out float defect, out float eyes, out float reach)
    {
        // All three values share one progress, so defect, eyes and reach move together along the
        // same ease.
        float progress = Progress(time);
        defect = Mathf.Lerp(defectFrom, defectTo, progress);
        eyes = Mathf.Lerp(eyesFrom, eyesTo, progress);
        reach = Mathf.Lerp(reachFrom, reachTo, progress);
    }

    /// <summary>
    /// この時刻でのカメラを見つめる強さ(0 = ふだんどおり少しだけ見る、
    /// 1 = 首ごとまっすぐ見る)
    /// </summary>
    public float StareAt(double time)
    {
        return Mathf.Lerp(stareFrom, stareTo, Progress(time));
    }

    private float Progress(double time)
    {
        double span = end - start;
        // Worked example: start 2, end 6, time 3 gives (3-2)/4 = 0.25 before easing. Time 8 clamps
        // to 1 and time 1 clamps to 0. A zero or negative span gives 1, so the To values apply at
        // once.
        float progress = span > 0d ? Mathf.Clamp01((float)((time - start) / span)) : 1f;
        return EndingEasing.Evaluate(ease, progress);
    }

    /// <summary>伸ばす先の目印(最初の一回だけ取る)</summary>
    public Transform ReachTarget(EndingActorSlot slot)
    {
        // Nothing clears markerResolved, so the first result sticks even if the rig or marker
        // appears later.
        if (!markerResolved)
        {
            markerResolved = true;
            var rig = slot.GetComponentInParent<EndingCinematicRig>();
            // With no EndingCinematicRig above the slot, the reach target stays null.
            reachTarget = rig != null ? rig.FindMarker(reachMarker) : null;
        }
        return reachTarget;
    }

    /// <summary>首と目を向ける先の目印(いなければカメラ。最初の一回だけ取る)</summary>
    public Transform LookTarget(EndingActorSlot slot)
    {
        if (!lookResolved)
        {
            lookResolved = true;
            // An empty or null name skips the rig search entirely, so the cached target is null.
            var rig = string.IsNullOrEmpty(LookMarker)
                ? null
                : slot.GetComponentInParent<EndingCinematicRig>();
            lookTarget = rig != null ? rig.FindMarker(LookMarker) : null;
        }
        return lookTarget;
    }
}
