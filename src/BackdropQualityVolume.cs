/*
 * Holds per-quality settings for the room backdrop's post-processing, and a component that applies
 * them through an extra local Volume. Ensure creates that Volume once per room by copying the box
 * of the room's first non-global Volume that has a BoxCollider. It places the new Volume one
 * priority higher, so its overrides win in the same space. Build gives it a runtime profile with
 * depth of field and bloom, Apply writes a level into those two effects, and OnDestroy disposes of
 * the profile.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// 部屋絵の重い後処理(奥の壁のぼかし・光のにじみ)を、画質設定で切り替える係り
/// </summary>
[System.Serializable]
public class BackdropQualityLevel
{
    [Tooltip("奥の壁のぼかし(被写界深度)を使うか。切ると、背景がくっきりして少し軽い")]
    public bool depthOfField = true;
    [Tooltip("ぼかしを細かく計算するか(高い画質だけ。ぼかしのふちのチラつきが減る)")]
    public bool depthOfFieldHighQuality;
    [Tooltip("光のにじみ(ブルーム)を計算する解像度。Quarter は Half より軽いが、にじみが少し粗くなる")]
    public BloomDownscaleMode bloomDownscale = BloomDownscaleMode.Half;
    [Tooltip("光のにじみを、なめらかに広げるか(高い画質だけ。少し重い)")]
    public bool bloomHighQualityFiltering;
    [Tooltip("絵の解像度(画面の大きさに掛ける)。小さいほど軽いが、少しぼやける。全面に貼る絵なので、描く量がこの値の2乗で減る")]
    [Range(0.4f, 1f)]
    public float resolutionScale = 1f;
    [Tooltip("ふちのギザギザを消す方法。MSAA はモザイクと合わないので使わない。FXAA は軽い、SMAA は細い線もきれい")]
    public AntialiasingMode antialiasing = AntialiasingMode.FastApproximateAntialiasing;
    [Tooltip("SMAA の細かさ(SMAA の時だけ)")]
    public AntialiasingQuality smaaQuality = AntialiasingQuality.High;
}

public class BackdropQualityVolume : MonoBehaviour
{
    private Volume volume;
    private VolumeProfile profile;
    private DepthOfField focus;
    private Bloom bloom;

    /// <summary>
    /// 部屋の中で箱の当たり判定を持つ局所 Volume に、同じ大きさで優先度が 1 高い Volume を足す(もうあれば、それを返す)
    /// </summary>
    public static BackdropQualityVolume Ensure(GameObject room)
    {
        if (room == null) return null;
        // Searching inactive children too means an existing quality volume is reused even when
        // disabled, so repeated calls add no second one.
        BackdropQualityVolume existing = room.GetComponentInChildren<BackdropQualityVolume>(true);
        if (existing != null) return existing;
        Volume anchor = null;
        foreach (Volume candidate in room.GetComponentsInChildren<Volume>(true))
        {
            if (candidate.isGlobal) continue;
            if (candidate.GetComponent<BoxCollider>() == null) continue;
            anchor = candidate;
            break;
        }
        // Rooms without a suitable anchor get null, and no object is created.
        if (anchor == null) return null;
        GameObject host = new GameObject("QualityVolume");
        // With local coordinates kept, the child shares the anchor's transform, so copying the
        // local center and size gives the same world box.
        host.transform.SetParent(anchor.transform, false);
        BoxCollider dominated = anchor.GetComponent<BoxCollider>();
        BoxCollider collider = host.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.center = dominated.center;
        collider.size = dominated.size;
        var quality = host.AddComponent<BackdropQualityVolume>();
        quality.Build(anchor.priority + 1f);
        return quality;
    }

    private void Build(float priority)
    {
        profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "BackdropQualityProfile";
        focus = profile.Add<DepthOfField>();
        bloom = profile.Add<Bloom>();
        volume = gameObject.AddComponent<Volume>();
        volume.isGlobal = false;
        volume.priority = priority;
        // A zero blend distance confines the effect to the inside of the trigger box.
        volume.blendDistance = 0f;
        volume.sharedProfile = profile;
    }

    public void Apply(BackdropQualityLevel level, bool allowDepthOfField = true)
    {
        // Returns early when called before Build has created the profile.
        if (profile == null || level == null) return;
        // The override is on only when depth of field should be off, which forces mode Off;
        // otherwise the anchor's own mode shows through. For example, depthOfField true with
        // allowDepthOfField false forces Off.
        focus.mode.overrideState = !(level.depthOfField && allowDepthOfField);
        focus.mode.value = DepthOfFieldMode.Off;
        focus.highQualitySampling.Override(level.depthOfFieldHighQuality);
        bloom.downscale.Override(level.bloomDownscale);
        bloom.highQualityFiltering.Override(level.bloomHighQualityFiltering);
    }

    private void OnDestroy()
    {
        if (profile != null)
        {
            // The profile was made with CreateInstance, so it is destroyed together with the
            // component.
            Destroy(profile);
            profile = null;
        }
    }
}
