/*
 * Defines a Timeline clip that shows one dialogue line as typed text. The clip stores which line
 * to show, how much of it is revealed from start to end, how long typing takes and the fade times.
 * Its behaviour works out the reveal fraction and the alpha from clip-local time.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 字幕のクリップの仕事台。どの行をどう出すかを、クリップごとに
/// インスペクタから置けるようにしておく
/// </summary>
public class EndingTextClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("会話の何行目か(0から)")]
    [SerializeField, Min(0)] private int lineIndex;
    [Tooltip("打ち出す量(全体の何割か。始め → 終わり)")]
    [SerializeField, Range(0f, 1f)] private float revealFrom;
    [SerializeField, Range(0f, 1f)] private float revealTo = 1f;
    [Tooltip("打ち終わるまでの秒数(クリップの始まりから。0 ならクリップの長さ全体で打つ)")]
    [SerializeField, Min(0f)] private float typeTime;
    [Tooltip("出る時・消える時の秒数")]
    [SerializeField, Min(0f)] private float fadeIn = 0.1f;
    [SerializeField, Min(0f)] private float fadeOut = 0.4f;

    public ClipCaps clipCaps => ClipCaps.None;

    public int LineIndex => lineIndex;

    public void Setup(int newLineIndex, float newRevealFrom, float newRevealTo, float newTypeTime,
        float newFadeIn, float newFadeOut)
    {
        lineIndex = newLineIndex;
        revealFrom = newRevealFrom;
        revealTo = newRevealTo;
        typeTime = newTypeTime;
        fadeIn = newFadeIn;
        fadeOut = newFadeOut;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        ScriptPlayable<EndingTextBehaviour> playable = ScriptPlayable<EndingTextBehaviour>.Create(graph, 0);
        playable.GetBehaviour().Init(lineIndex, revealFrom, revealTo, typeTime, fadeIn, fadeOut);
        return playable;
    }
}

/// <summary>
/// 字幕のクリップの中身(どの行を・どう出すか)
/// </summary>
public class EndingTextBehaviour : PlayableBehaviour
{
    public int LineIndex { get; private set; }

    private float revealFrom, revealTo;
    private float typeTime;
    private float fadeIn, fadeOut;

    public void Init(int lineIndex, float newRevealFrom, float newRevealTo, float newTypeTime,
        float newFadeIn, float newFadeOut)
    {
        LineIndex = lineIndex;
        revealFrom = newRevealFrom;
        revealTo = newRevealTo;
        typeTime = newTypeTime;
        fadeIn = newFadeIn;
        fadeOut = newFadeOut;
    }

    /// <summary>
    /// 今の打ち出す量と、出ている度合い(0=出ていない、1=一番はっきり)。
    /// <paramref name="reveal"/> は打ち終わるまでの秒数に合わせて、始めから終わりへ動く
    /// </summary>
    public void Evaluate(double time, double duration, out float reveal, out float alpha)
    {
        // A typeTime of 0 makes typing span the whole clip, and if the clip is also zero-length
        // the text sits at revealTo at once. For example, with revealFrom 0, revealTo 1 and
        // typeTime 2 s, reveal is 0.5 at 1 s and stays at 1 from 2 s on, however long the clip is.
        double typeSeconds = typeTime > 0f ? typeTime : duration;
        float typeProgress = typeSeconds > 0d ? Mathf.Clamp01((float)(time / typeSeconds)) : 1f;
        reveal = Mathf.Lerp(revealFrom, revealTo, typeProgress);

        // Alpha uses the same smaller-of-two-ramps rule as the subtitle clips, starting from the
        // fade defaults of 0.1 s in and 0.4 s out.
        float fadeInAt = fadeIn > 0f ? (float)(time / fadeIn) : 1f;
        float fadeOutAt = fadeOut > 0f ? (float)((duration - time) / fadeOut) : 1f;
        alpha = Mathf.Clamp01(Mathf.Min(fadeInAt, fadeOutAt));
    }
}
