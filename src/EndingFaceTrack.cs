using UnityEngine;
using UnityEngine.Timeline;

/// <summary>役の表情のバインド型トラック(配置は Builder が行う)。</summary>
[TrackClipType(typeof(EndingFaceClip))]
[TrackBindingType(typeof(EndingActorSlot))]
[TrackColor(0.9f, 0.45f, 0.6f)]
public class EndingFaceTrack : TrackAsset { }
