using UnityEngine;
using UnityEngine.Timeline;

/// <summary>
/// 「灯り」トラック。ここに置いたクリップで、EndingLightGroup の灯りの色を変える。
/// クリップの色の意味: 0%=もとの色 → 100%=EVE の色。
/// </summary>
[TrackColor(1f, 0.15f, 0.2f)]
[TrackClipType(typeof(EndingLightClip))]
[TrackBindingType(typeof(EndingLightGroup))]
public class EndingLightTrack : TrackAsset
{
}
