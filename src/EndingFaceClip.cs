/*
 * Timeline clip asset holding a target face and a fade time, which are copied into a new
 * EndingFaceBehaviour whenever the graph creates the playable.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>役の表情の Clip(一つ)。</summary>
public class EndingFaceClip : PlayableAsset, ITimelineClipAsset
{
    [Tooltip("切り替える表情")]
    [SerializeField] private FinisherFace face = FinisherFace.Neutral;
    [Tooltip("切り替えにかける秒数(0 なら役のいつもの秒数)")]
    [SerializeField, Min(0f)] private float fadeTime;

    public ClipCaps clipCaps => ClipCaps.None;

    public void Setup(FinisherFace newFace, float newFadeTime)
    {
        face = newFace;
        fadeTime = newFadeTime;
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        ScriptPlayable<EndingFaceBehaviour> playable = ScriptPlayable<EndingFaceBehaviour>.Create(graph);
        playable.GetBehaviour().Init(face, fadeTime);
        return playable;
    }
}
