/*
 * Timeline track that moves a bound Transform with EndingMoveClip clips. It registers the
 * transform's local position and rotation so the editor restores them after previewing.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// エンドの映像の「移動」トラック。<br/>
/// 対象の Transform を目印の間で動かす(位置と向きの移動)。<br/>
/// 動かすのは位置と向きの2つ(<c>m_LocalPosition</c>と<c>m_LocalRotation</c>)なので、
/// その2つを、プレビューのあとに元へ戻す物として登録する。
/// </summary>
[TrackColorAttribute(0.35f, 0.75f, 0.55f)]
[TrackClipTypeAttribute(typeof(EndingMoveClip))]
[TrackBindingTypeAttribute(typeof(Transform))]
public class EndingMoveTrack : TrackAsset
{
    public override void GatherProperties(PlayableDirector director, IPropertyCollector driver)
    {
        // Without a binding there is nothing to register, and the base gathering is skipped too.
        var target = director.GetGenericBinding(this) as Transform;
        if (target == null)
        {
            return;
        }

        // m_LocalPosition and m_LocalRotation are the Transform's serialized property names that
        // the preview driver tracks.
        driver.AddFromName<Transform>(target.gameObject, "m_LocalPosition");
        driver.AddFromName<Transform>(target.gameObject, "m_LocalRotation");
        base.GatherProperties(director, driver);
    }
}
