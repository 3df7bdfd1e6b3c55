/*
 * Animates a fixed pool of Image children as rising, swaying, flickering embers over the
 * RectTransform it sits on. Awake creates count children once, anchored at the area's bottom-left
 * corner. It gives each one random start values through Respawn and scatters their ages. Update
 * advances every ember with unscaled time and calls Respawn in place when one outlives its life,
 * so no objects are created or destroyed after Awake.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// タイトル画面の背景に、火の粉を少しずつ漂わせる。
///
/// Unity の ParticleSystem ではなく、Image を何枚か動かす UGUI で出す。
/// 生成と破棄を動いている間はしないように組んだ(消えた火の粉は作り直して使う)。
///
/// Hierarchy: 背景の上に置く空の RectTransform → これ(火の粉はこの子)
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class TitleEmbers : MonoBehaviour
{
    [Tooltip("火の粉の画像(ぼんやりした丸)")]
    [SerializeField] private Sprite sprite;
    [Tooltip("一度に出す数")]
    [SerializeField, Min(0)] private int count = 36;
    [Tooltip("火の粉の色(明るい時)")]
    [SerializeField] private Color color = new Color(1f, 0.62f, 0.28f, 0.9f);
    [Tooltip("大きさの範囲(最小・最大)")]
    [SerializeField] private Vector2 sizeRange = new Vector2(4f, 11f);
    [Tooltip("上る速さの範囲(1秒あたり。最小・最大)")]
    [SerializeField] private Vector2 riseSpeedRange = new Vector2(35f, 110f);
    [Tooltip("左右のゆれの幅")]
    [SerializeField, Min(0f)] private float swayAmount = 40f;
    [Tooltip("右へ流れる速さ(1秒あたり。風に流されているように見せる)")]
    [SerializeField] private float windSpeed = 18f;
    [Tooltip("1つが生まれてから消えるまでの時間の範囲(秒。最小・最大)")]
    [SerializeField] private Vector2 lifeRange = new Vector2(4f, 9f);

    private RectTransform area;
    private RectTransform[] rects;
    private Image[] images;
    private Vector2[] origins;
    private float[] speeds;
    private float[] swayPhases;
    private float[] lives;
    private float[] ages;

    private void Awake()
    {
        area = (RectTransform)transform;
        // All per-ember arrays share one index and are sized from count once here.
        rects = new RectTransform[count];
        images = new Image[count];
        origins = new Vector2[count];
        speeds = new float[count];
        swayPhases = new float[count];
        lives = new float[count];
        ages = new float[count];

        for (var i = 0; i < count; i++)
        {
            var holder = new GameObject("Ember", typeof(RectTransform), typeof(Image));
            holder.layer = gameObject.layer;
            holder.transform.SetParent(transform, false);
            rects[i] = (RectTransform)holder.transform;
            // Anchoring both corners at zero makes anchoredPosition an offset from the area's
            // bottom-left corner, which matches the ranges Respawn picks from area.rect.
            rects[i].anchorMin = Vector2.zero;
            rects[i].anchorMax = Vector2.zero;

            images[i] = holder.GetComponent<Image>();
            images[i].sprite = sprite;
            images[i].raycastTarget = false; // クリックを止めない

            Respawn(i);
            // 最初から全部の火の粉が同じ時からはじまらないように、年齢をばらけさせる
            ages[i] = Random.Range(0f, lives[i]);
        }
    }

    private void Update()
    {
        // Unscaled time keeps the embers moving while the time scale is zero.
        var dt = Time.unscaledDeltaTime;

        for (var i = 0; i < count; i++)
        {
            ages[i] += dt;
            if (ages[i] >= lives[i])
            {
                // 消えて→別の場所でまた生まれる(1つを作り直して使う)
                Respawn(i);
            }

            var age = ages[i];
            var sway = Mathf.Sin(age * 1.3f + swayPhases[i]) * swayAmount;
            // Position is derived from age alone, not accumulated: origin plus sine sway, wind
            // drift and rise. This means a respawned ember starts exactly at its new origin.
            rects[i].anchoredPosition = origins[i] + new Vector2(sway + windSpeed * age, speeds[i] * age);

            // 生まれてすぐ・消える直前は暗くして、急に現れたり消えたりしないようにする
            var life = age / lives[i];
            // The ember fades in over the first fifth of its life and out over the last third. For
            // example, life 0.1 gives 0.5 × 1 = 0.5, life 0.5 gives 1, and life 0.9 gives 1 × 0.3
            // = 0.3.
            var alpha = Mathf.Clamp01(life * 5f) * Mathf.Clamp01((1f - life) * 3f);
            // またたき(火の粉らしく、明るさが少し揺れる)
            var glow = 0.75f + 0.25f * Mathf.Sin(age * 7f + swayPhases[i] * 3f);
            // glow ranges from 0.5 to 1, so the final alpha never exceeds the configured color's
            // alpha.
            var c = color;
            c.a *= alpha * glow;
            images[i].color = c;
        }
    }

    // 新しく生まれる場所は、だいたい下のほうから
    private void Respawn(int i)
    {
        var rect = area.rect;
        // x spans the full width; y runs from 20 units below the bottom edge up to 35% of the
        // height.
        origins[i] = new Vector2(Random.Range(0f, rect.width), Random.Range(-20f, rect.height * 0.35f));
        speeds[i] = Random.Range(riseSpeedRange.x, riseSpeedRange.y);
        swayPhases[i] = Random.Range(0f, Mathf.PI * 2f);
        lives[i] = Random.Range(lifeRange.x, lifeRange.y);
        // Update relies on this reset to restart the ember's position and fade; Awake overwrites
        // it afterwards with a random age.
        ages[i] = 0f;

        var size = Random.Range(sizeRange.x, sizeRange.y);
        rects[i].sizeDelta = new Vector2(size, size);
    }
}
