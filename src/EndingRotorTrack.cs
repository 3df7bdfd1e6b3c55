using UnityEngine.Timeline;

/// <summary>
/// エンドの映像の「倍率」トラック。<br/>
/// 回転する物の回転の速さに、区間ごとにかける数(倍率)を動かす。
/// </summary>
[TrackColorAttribute(0.5f, 0.6f, 0.9f)]
[TrackClipTypeAttribute(typeof(EndingRotorClip))]
[TrackBindingTypeAttribute(typeof(EndingRotorSpin))]
public class EndingRotorTrack : TrackAsset
{
}
