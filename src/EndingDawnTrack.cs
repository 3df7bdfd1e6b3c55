using UnityEngine;
using UnityEngine.Timeline;

/// <summary>景色の朝日のバインド型トラック。配置は Builder が行う。</summary>
[TrackClipType(typeof(EndingDawnClip))]
[TrackBindingType(typeof(EndingDawn))]
[TrackColor(1f, 0.62f, 0.3f)]
public class EndingDawnTrack : TrackAsset { }
