/*
 * Keeps a global URP Volume under the camera whose Bloom settings follow the active quality level.
 * OnEnable subscribes to quality-level changes and applies the current level at once. Each Apply
 * loads the shared BattleRenderQuality asset and picks the row for the level. On first use it
 * builds the volume and its profile, then overrides the Bloom downscale and high-quality
 * filtering. This component owns the volume and the runtime profile, and OnDestroy destroys both.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>ゲーム開始時に、戦闘の仕上げ効果(今は Bloom)の強さを選び、先に用意した Volume で上書きする。
/// 普段の画質は戦闘に切り替わる前から決まっているので、切り替えた直後から強い効果が表示されます。
/// 全体の画質は Quality 設定(項目27)から決まるので、この script は戦闘の仕上げ効果だけしか調整しません。</summary>
[RequireComponent(typeof(Camera))]
public class BattlePostQualityVolume : MonoBehaviour
{
    /// <summary>
    /// Must stay above the other volumes' priorities so these Bloom overrides win the blend; it is
    /// copied into the volume only when the volume is first created, so later Inspector edits do
    /// not reach an existing volume.
    /// </summary>
    [Tooltip("上書きの Volume の優先度。マップの Volume(0〜1)より高くする")]
    [SerializeField] private float priority = 100f;

    private Volume volume;
    private VolumeProfile profile;
    private Bloom bloom;

    private void OnEnable()
    {
        // 画質を変えたら、同時に戦闘の仕上げ効果も変える
        QualitySettings.activeQualityLevelChanged += HandleQualityChanged;
        // Applying here, not only on change events, lets a component enabled after the level was
        // chosen pick it up right away.
        Apply(QualitySettings.GetQualityLevel());
    }

    private void OnDisable()
    {
        // The volume stays in place while disabled; only the subscription is dropped, and OnEnable
        // applies again on return.
        QualitySettings.activeQualityLevelChanged -= HandleQualityChanged;
    }

    private void HandleQualityChanged(int previousLevel, int currentLevel)
    {
        Apply(currentLevel);
    }

    /// <summary>今の画質レベルの強さを、戦闘の仕上げ効果に反映する。setup から戦闘が始まった時にも呼ぶ</summary>
    public void Apply(int level)
    {
        BattleRenderQuality table = BattleRenderQuality.Load();
        BattleQualityLevel row = table != null ? table.ForLevel(level) : null;
        // Row is null when the asset is missing or its level table is empty.
        if (row == null)
        {
            return; // 設定がない時は Volume を足さない(普段の描き方のまま)
        }

        // The volume is created only once a row exists, so without the asset no extra volume is
        // ever added.
        EnsureVolume();
        // Override marks the parameter as active and sets its value; until this runs, the Bloom
        // added with overrides off replaces nothing.
        bloom.downscale.Override(row.bloomDownscale);
        bloom.highQualityFiltering.Override(row.bloomHighQualityFiltering);
    }

    /// <summary>上書き用の Volume を、まだ作っていなければ作る。このカメラの子にするので、
    /// カメラが消えたら一緒に消える</summary>
    private void EnsureVolume()
    {
        if (volume != null)
        {
            return;
        }

        profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "BattlePostQualityProfile";
        // overrides false leaves every Bloom parameter inactive, so only the two that Apply sets
        // take part in blending and the rest, such as intensity, still come from lower-priority
        // volumes.
        bloom = profile.Add<Bloom>(overrides: false);

        GameObject volumeObject = new GameObject("BattlePostQualityVolume");
        volumeObject.layer = gameObject.layer;
        // Being global, the volume's position does not matter; parenting ties its lifetime to the
        // camera.
        volumeObject.transform.SetParent(transform, false);
        volume = volumeObject.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.priority = priority;
        volume.sharedProfile = profile;
    }

    private void OnDestroy()
    {
        if (volume != null)
        {
            // The profile is a ScriptableObject made at runtime, not part of the GameObject, so it
            // is destroyed separately below.
            DestroySafely(volume.gameObject);
            volume = null;
        }

        if (profile != null)
        {
            DestroySafely(profile);
            profile = null;
        }
    }

    // 実行中は Destroy、終了時(編集中など、実行中でない時)は DestroyImmediate にする
    private static void DestroySafely(Object target)
    {
        // Destroy is not allowed outside play mode, so teardown there uses DestroyImmediate.
        if (Application.isPlaying)
        {
            Destroy(target);
        }
        else
        {
            DestroyImmediate(target);
        }
    }
}
