/*
 * Timeline track that binds one Camera. It registers the camera's local position, local rotation
 * and field of view with the property collector, so Timeline preview restores them when preview
 * ends.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// 1台のカメラを動かすトラック。束縛するのは Camera
///
/// 編集中のプレビューで動かした位置・向き・画角は、終わった時に戻る。
/// </summary>
[TrackColor(0.94f, 0.64f, 0.23f)]
[TrackClipType(typeof(EndingCameraClip))]
[TrackBindingType(typeof(Camera))]
public class EndingCameraTrack : TrackAsset
{
    public override void GatherProperties(PlayableDirector director, IPropertyCollector driver)
    {
        var camera = director.GetGenericBinding(this) as Camera;
        if (camera == null)
        {
            return;
        }

        // These strings are Unity's serialized property names, so they must match them exactly.
        driver.AddFromName<Transform>(camera.gameObject, "m_LocalPosition");
        driver.AddFromName<Transform>(camera.gameObject, "m_LocalRotation");
        driver.AddFromName<Camera>(camera.gameObject, "field of view");
        base.GatherProperties(director, driver);
    }
}
