/*
 * Drives full-screen overlays on the ending rig from a Timeline track: fade to black, white fade,
 * title, bars, noise and eyelids. Each clip asset copies its serialized settings into a behaviour
 * when the graph is built. The behaviour turns clip-local time into a value, and the mixer gathers
 * one value per kind each frame and pushes them to the bound EndingCinematicRig. Noise, eyelid and
 * white are not touched at all when the track holds no clip of that kind.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 画面の上の効果が流れるトラック。
/// 黒くして・白くして・題名・黒い帯・砂嵐・まぶたを動かす
/// </summary>
[TrackColor(0.3f, 0.3f, 0.35f)]
[TrackClipType(typeof(EndingScreenClip))]
[TrackBindingType(typeof(EndingCinematicRig))]
public class EndingScreenTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        return ScriptPlayable<EndingScreenMixer>.Create(graph, inputCount);
    }
}

/// <summary>
/// 画面の上の効果のクリップの仕事台。どの効果にするかと、
/// 始めと終わりの値と、動かし方を持つ
/// </summary>
public class EndingScreenClip : PlayableAsset, ITimelineClipAsset
{
    [SerializeField] private EndingScreenKind kind;
    [Tooltip("始めと終わりの値(暗転:黒の濃さ、黒い帯:太さ)")]
    [SerializeField] private float from;
    [SerializeField] private float to = 1f;
    [Tooltip("動き方")]
    [SerializeField] private EndingEase ease = EndingEase.EaseInOut;
    [Tooltip("題名が出る時・消える時の秒数")]
    [SerializeField, Min(0f)] private float fadeIn = 0.8f;
    [SerializeField, Min(0f)] private float fadeOut = 0.8f;

    public ClipCaps clipCaps => ClipCaps.None;

    /// <summary>台本を組み立てる時に、クリップごとに動きを決める</summary>
    public void Setup(EndingScreenKind newKind, float newFrom, float newTo, EndingEase newEase,
        float newFadeIn, float newFadeOut)
    {
        kind = newKind;
        from = newFrom;
        to = newTo;
        ease = newEase;
        fadeIn = newFadeIn;
        fadeOut = newFadeOut;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        ScriptPlayable<EndingScreenBehaviour> playable = ScriptPlayable<EndingScreenBehaviour>.Create(graph, 0);
        // The settings are copied into the behaviour here, so later Setup calls reach playback
        // only when the playable is created again.
        playable.GetBehaviour().Init(kind, from, to, ease, fadeIn, fadeOut);
        return playable;
    }
}

/// <summary>画面の上の効果のクリップの中身(種類・値・動き方)</summary>
public class EndingScreenBehaviour : PlayableBehaviour
{
    public EndingScreenKind Kind { get; private set; }

    private float from, to;
    private EndingEase ease;
    private float fadeIn, fadeOut;

    public void Init(EndingScreenKind kind, float newFrom, float newTo, EndingEase newEase,
        float newFadeIn, float newFadeOut)
    {
        Kind = kind;
        from = newFrom;
        to = newTo;
        ease = newEase;
        fadeIn = newFadeIn;
        fadeOut = newFadeOut;
    }

    /// <summary>
    /// 今の値。始めの値から終わりの値へ、動き方に合わせて動く。
    /// 題名だけ、出る時・消える時の秒数でふちどる(途中はずっと 1)
    /// </summary>
    public float ValueAt(double time, double duration)
    {
        // Title ignores from, to and ease. Its value rises from 0 over fadeIn seconds, holds at 1,
        // and falls to 0 over the last fadeOut seconds. For example, with 0.8 s fades on a 5 s
        // clip at 0.4 s, fade-in gives 0.5 and fade-out gives 5.75, so the result is 0.5.
        if (Kind == EndingScreenKind.Title)
        {
            float fadeInAt = fadeIn > 0f ? (float)(time / fadeIn) : 1f;
            float fadeOutAt = fadeOut > 0f ? (float)((duration - time) / fadeOut) : 1f;
            return Mathf.Clamp01(Mathf.Min(fadeInAt, fadeOutAt));
        }

        // A zero-length clip jumps straight to the end value. Otherwise progress runs from 0 to 1
        // across the clip and is shaped by the easing before interpolating from from to to.
        float progress = duration > 0d ? (float)(time / duration) : 1f;
        return Mathf.Lerp(from, to, EndingEasing.Evaluate(ease, progress));
    }
}

/// <summary>
/// 画面の上の効果のミキサー。重なったクリップを、種類ごとに合わせる
/// (同じ種類では、後ろのクリップの値が勝つ)
/// </summary>
public class EndingScreenMixer : PlayableBehaviour
{
    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        // つながった先が無い時は、何も変えない
        EndingCinematicRig rig = playerData as EndingCinematicRig;
        if (rig is null)
        {
            return;
        }

        bool anyFade = false, anyTitle = false, anyBar = false, anyNoise = false, anyEyelid = false, anyWhite = false;
        float fade = 0f, title = 0f, noise = 0f, eyelid = 0f, white = 0f;
        // The bar value starts from the rig's default rather than 0, so a bar clip that is present
        // but inactive sends the default thickness.
        float bar = rig.DefaultLetterbox;

        int count = playable.GetInputCount();
        for (int i = 0; i < count; i++)
        {
            ScriptPlayable<EndingScreenBehaviour> input = (ScriptPlayable<EndingScreenBehaviour>)playable.GetInput(i);
            EndingScreenBehaviour behaviour = input.GetBehaviour();
            if (behaviour == null)
            {
                continue;
            }

            // An inactive clip still marks its kind as present. Between clips of a kind, the mixer
            // keeps sending that kind's resting value (0, or the default bar) instead of leaving
            // the last value in place.
            bool active = playable.GetInputWeight(i) > 0f;
            float value = active
                ? behaviour.ValueAt(input.GetTime(), input.GetDuration()) : 0f;

            // Within one kind, a later active input overwrites an earlier one, so the higher-index
            // clip wins where clips overlap. Every kind not listed here feeds the bar value.
            switch (behaviour.Kind)
            {
                case EndingScreenKind.Fade:
                    anyFade = true;
                    if (active)
                    {
                        fade = value;
                    }
                    break;
                case EndingScreenKind.Title:
                    anyTitle = true;
                    if (active)
                    {
                        title = value;
                    }
                    break;
                case EndingScreenKind.Noise:
                    anyNoise = true;
                    if (active)
                    {
                        noise = value;
                    }
                    break;
                case EndingScreenKind.Eyelid:
                    anyEyelid = true;
                    if (active)
                    {
                        eyelid = value;
                    }
                    break;
                case EndingScreenKind.WhiteFade:
                    anyWhite = true;
                    if (active)
                    {
                        white = value;
                    }
                    break;
                default:
                    anyBar = true;
                    if (active)
                    {
                        bar = value;
                    }
                    break;
            }
        }

        // -1 is passed in place of a value for any of these three kinds that has no clip on the
        // track.
        rig.ApplyScreen(anyFade ? fade : -1f, anyTitle ? title : -1f, anyBar ? bar : -1f);

        if (anyNoise)
        {
            rig.ApplyNoise(noise);
        }

        if (anyEyelid)
        {
            rig.ApplyEyelid(eyelid);
        }

        if (anyWhite)
        {
            rig.ApplyWhite(white);
        }
    }
}
