/*
 * Plays subtitle lines from a Timeline track on the bound EndingCinematicRig. Each clip carries a
 * dialogue line index, fade times, a voice flag and a centered flag. Its behaviour turns clip time
 * into an alpha, and each frame the mixer sends either one line or a clear call when no clip is
 * active.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 下の小さな字幕のトラック。1クリップで一行(会話の行番号で引く)
/// </summary>
[TrackColor(0.85f, 0.85f, 0.9f)]
[TrackClipType(typeof(EndingSubtitleClip))]
[TrackBindingType(typeof(EndingCinematicRig))]
public class EndingSubtitleTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        return ScriptPlayable<EndingSubtitleMixer>.Create(graph, inputCount);
    }
}

/// <summary>
/// 字幕のクリップの仕事台。どの行を出すか・出方の秒数・
/// 声を鳴らすか・真ん中に大きく出すか
/// </summary>
public class EndingSubtitleClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("会話の何行目か(0から)")]
    [SerializeField, Min(0)] private int lineIndex;
    [Tooltip("出る時・消える時の秒数")]
    [SerializeField, Min(0f)] private float fadeIn = 0.35f;
    [SerializeField, Min(0f)] private float fadeOut = 0.35f;
    [Tooltip("話す子の、ひとことの声を鳴らすか(ノベル画面と同じ選び方)")]
    [SerializeField] private bool playVoice = true;
    [Tooltip("【EK-1】画面の真ん中に大きく出すか(最後の「画面の前のあなた」の行など。後ろに足した)")]
    [SerializeField] private bool centered;

    public ClipCaps clipCaps => ClipCaps.None;

    public int LineIndex => lineIndex;

    public bool Centered => centered;

    /// <summary>台本を組み立てる時に、大きく出すかを決める</summary>
    public void SetupCentered(bool value)
    {
        centered = value;
    }

    public void Setup(int newLineIndex, float newFadeIn, float newFadeOut, bool newPlayVoice)
    {
        lineIndex = newLineIndex;
        fadeIn = newFadeIn;
        fadeOut = newFadeOut;
        playVoice = newPlayVoice;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        ScriptPlayable<EndingSubtitleBehaviour> playable = ScriptPlayable<EndingSubtitleBehaviour>.Create(graph, 0);
        playable.GetBehaviour().Init(lineIndex, fadeIn, fadeOut, playVoice);
        // Centered is set separately because Init does not take it, and like the other values it
        // is copied when the playable is created.
        playable.GetBehaviour().Centered = centered;
        return playable;
    }
}

/// <summary>字幕のクリップの中身(行番号・出方・声)</summary>
public class EndingSubtitleBehaviour : PlayableBehaviour
{
    public int LineIndex { get; private set; }
    public bool PlayVoice { get; private set; }
    /// <summary>画面の真ん中に大きく出すか</summary>
    public bool Centered { get; set; }

    private float fadeIn, fadeOut;

    public void Init(int lineIndex, float newFadeIn, float newFadeOut, bool playVoice)
    {
        LineIndex = lineIndex;
        fadeIn = newFadeIn;
        fadeOut = newFadeOut;
        PlayVoice = playVoice;
    }

    /// <summary>今の透明さ(0=出ていない、1=はっきり)。消える時は <paramref name="duration"/>
    /// から今の時刻を引いて、出る時と同じ計算</summary>
    public float AlphaAt(double time, double duration)
    {
        // Alpha is the smaller of the fade-in and fade-out ramps. With 0.35 s fades on a 3 s clip
        // at 2.8 s, fade-out gives 0.2 / 0.35 ≈ 0.57 and fade-in gives 8, so alpha is about 0.57.
        // A zero fade time turns that ramp off.
        float fadeInAt = fadeIn > 0f ? (float)(time / fadeIn) : 1f;
        float fadeOutAt = fadeOut > 0f ? (float)((duration - time) / fadeOut) : 1f;
        return Mathf.Clamp01(Mathf.Min(fadeInAt, fadeOutAt));
    }

}

/// <summary>
/// 字幕のミキサー。重なっているクリップの一番上だけを出す
/// </summary>
public class EndingSubtitleMixer : PlayableBehaviour
{
    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        EndingCinematicRig rig = playerData as EndingCinematicRig;
        if (rig is null)
        {
            return;
        }

        int count = playable.GetInputCount();
        for (int i = 0; i < count; i++)
        {
            // Inputs are scanned in index order and the first one with positive weight is shown,
            // so the lower-index clip wins when clips overlap.
            if (playable.GetInputWeight(i) <= 0f)
            {
                continue;
            }

            ScriptPlayable<EndingSubtitleBehaviour> input = (ScriptPlayable<EndingSubtitleBehaviour>)playable.GetInput(i);
            EndingSubtitleBehaviour behaviour = input.GetBehaviour();
            rig.ApplySubtitle(behaviour.LineIndex,
                behaviour.AlphaAt(input.GetTime(), input.GetDuration()), behaviour.PlayVoice,
                behaviour.Centered);
            return;
        }

        // With no active clip, the rig is given line -1 with zero alpha and no voice.
        rig.ApplySubtitle(-1, 0f, false);
    }
}
