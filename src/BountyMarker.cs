/*
 * Hangs a camera-facing text label above a unit, with its text looked up from a localization key.
 * Build measures the unit's rendered height, places a child object above it while cancelling the
 * unit's scale, and styles a TextMeshPro label that is drawn with depth test off where the shader
 * allows it. The label is hidden when the unit's Died event fires. While the label is active,
 * LateUpdate copies the main camera's rotation onto it each frame.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// 賞金首の印。対象ユニットの頭上に「討伐対象」の字を掲げ、常にカメラの方へ向ける。
/// 字はユニットの描画範囲の上端から少し上に置く。
/// </summary>
public class BountyMarker : MonoBehaviour
{
    // 頭上に置く字の大きさと、ユニットの頂点から字までの間隔。
    private const float FontSize = 7f;
    private const float HeadMargin = 0.5f;
    // 背丈の測れないときの高さ。
    private const float FallbackHeight = 2.5f;

    private static readonly Color LabelColor = new Color(1f, 0.3f, 0.25f, 1f);
    private static readonly int ZTestModeId = Shader.PropertyToID("_ZTestMode");

    private Unit owner;
    private TextMeshPro label;
    private Camera targetCamera;

    /// <summary>賞金首のユニットに頭上の印をつける。そのユニットが死ぬと印は消える。</summary>
    public static BountyMarker Attach(Unit unit, TMP_FontAsset font)
    {
        if (unit == null)
        {
            return null;
        }

        // The component lives on the unit itself, so it is destroyed with the unit and OnDestroy
        // can unhook the Died handler.
        var marker = unit.gameObject.AddComponent<BountyMarker>();
        marker.Build(unit, font);

        return marker;
    }

    void Build(Unit unit, TMP_FontAsset font)
    {
        owner = unit;

        var root = new GameObject("BountyMarker");
        root.transform.SetParent(transform, false);

        // ユニット自身がスケールを持っているので、字の大きさはそれを打ち消して保つ。
        var parentScale = Mathf.Max(0.01f, transform.lossyScale.y);
        // Dividing by the unit's lossy y scale, floored at 0.01 so it can't divide by zero,
        // cancels that scale: a unit scaled by 2 gives a local scale of 0.5, and the label keeps
        // its world size.
        root.transform.localScale = Vector3.one / parentScale;
        // MeasureHeight runs before the TextMeshPro is added below, so the label's own renderer is
        // not counted. A height of 3 on a unit scaled by 2 gives a local y of (3 + 0.5) / 2 =
        // 1.75, which is 3.5 in world units.
        root.transform.localPosition = Vector3.up * (MeasureHeight() + HeadMargin) / parentScale;

        label = root.AddComponent<TextMeshPro>();

        if (font != null)
        {
            label.font = font;
        }

        label.text = Loc.Get("event.bounty.mark");
        label.fontSize = FontSize;
        label.color = LabelColor;
        label.alignment = TextAlignmentOptions.Center;
        label.fontStyle = FontStyles.Bold;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;

        var material = label.fontMaterial;

        // Where the font shader exposes this property, setting the depth test to Always draws the
        // label over any scene geometry in front of it.
        if (material != null && material.HasProperty(ZTestModeId))
        {
            material.SetFloat(ZTestModeId, (float)UnityEngine.Rendering.CompareFunction.Always);
        }

        // OnDestroy removes this handler again.
        owner.Died += HandleDied;
    }

    /// <summary>
    /// ユニットの描画範囲の上端の、ユニットの位置からの高さ。パーティクルは含めない。
    /// 測れないときは決まった高さを返す。
    /// </summary>
    float MeasureHeight()
    {
        var renderers = GetComponentsInChildren<Renderer>();
        var found = false;
        var bounds = new Bounds();

        foreach (var one in renderers)
        {
            if (one == null || one is ParticleSystemRenderer)
            {
                continue;
            }

            // The first renderer's bounds seed the union, because starting from the default Bounds
            // would pull the world origin into the result.
            if (!found)
            {
                bounds = one.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(one.bounds);
            }
        }

        if (!found)
        {
            return FallbackHeight;
        }

        // The top of the union is measured from the unit's pivot and floored at HeadMargin, so a
        // top only 0.2 above the pivot yields 0.5.
        return Mathf.Max(HeadMargin, bounds.max.y - transform.position.y);
    }

    void OnDestroy()
    {
        if (owner != null)
        {
            owner.Died -= HandleDied;
        }
    }

    void HandleDied()
    {
        if (label != null)
        {
            // Only the label object is switched off; the marker component stays, and LateUpdate
            // skips inactive labels.
            label.gameObject.SetActive(false);
        }
    }

    void LateUpdate()
    {
        if (label == null || !label.gameObject.activeSelf)
        {
            return;
        }

        if (targetCamera == null)
        {
            // The camera is cached, and looked up again each frame while none is found.
            targetCamera = Camera.main;

            if (targetCamera == null)
            {
                return;
            }
        }

        // カメラと向き合わせる。
        label.transform.rotation = targetCamera.transform.rotation;
    }
}
