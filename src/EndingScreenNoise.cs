/*
 * Renders a grayscale static texture onto this object's renderer and regenerates it every interval
 * seconds of unscaled time, so it keeps changing even when timeScale is 0. Each redraw fills the
 * pixels at random, dims them with a scrolling sine band and sometimes brightens one row. It then
 * hands the texture and tint to the renderer through a property block.
 */
using UnityEngine;

/// <summary>
/// 砂嵐の、白黒の細かく動く絵。決まった間隔で描き直す。
/// 縦に流れる明るさの帯と、時々出る横一本の白い線もここで描く
/// </summary>
[RequireComponent(typeof(Renderer))]
public class EndingScreenNoise : MonoBehaviour
{
    [Tooltip("砂嵐の細かさ(横の点の数)。縦は画面の形に合わせる。仮置き")]
    [SerializeField, Min(8)] private int width = 96;
    [SerializeField, Min(4)] private int height = 50;
    [Tooltip("描き直す間隔(秒)。仮置き")]
    [SerializeField, Min(0.01f)] private float interval = 0.05f;
    [Tooltip("砂嵐の色(明るさが 1 を超えると、光のにじみで光る)。仮置き")]
    [SerializeField, ColorUsage(false, true)] private Color tint = new Color(1.6f, 0.18f, 0.12f, 1f);

    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    private Renderer target;
    private Texture2D texture;
    private Color32[] pixels;
    private MaterialPropertyBlock block;
    private float timer;
    private float bandOffset;

    private void OnEnable()
    {
        target = GetComponent<Renderer>();
        texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = "EndingScreenNoise",
        };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Repeat;
        // The buffer and texture take width and height as they are at enable time, so changing
        // those fields while enabled has no effect until the next OnEnable.
        pixels = new Color32[width * height];
        block = new MaterialPropertyBlock();
        Redraw();
    }

    private void OnDisable()
    {
        if (texture != null)
        {
            // A new texture is created on every enable, so it is destroyed here to keep one from
            // piling up per toggle.
            Destroy(texture);
            texture = null;
        }
    }

    private void Update()
    {
        timer -= Time.unscaledDeltaTime;
        if (timer > 0f)
        {
            return;
        }

        // The timer restarts at interval instead of carrying the overshoot, so redraws drift
        // slightly later than exact multiples of interval.
        timer = interval;
        Redraw();
    }

    private void Redraw()
    {
        if (texture == null)
        {
            return;
        }

        // 縦に流れる明るさの帯
        bandOffset = Mathf.Repeat(bandOffset + 0.07f, 1f);

        // 横にぶれる線は、時々だけ出す(ずっと出ていると邪魔)
        int tearRow = Random.value < 0.35f ? Random.Range(0, height) : -1;

        for (int y = 0; y < height; y++)
        {
            // The brightness scale stays between 0.5 and 1.0 and makes three sine cycles down the
            // height. bandOffset advances 0.07 per redraw, which scrolls the bands.
            float BandStrength = 0.75f + 0.25f * Mathf.Sin((y / (float)height + bandOffset) * Mathf.PI * 6f);
            bool tear = y == tearRow;
            for (int x = 0; x < width; x++)
            {
                float value = Random.value * BandStrength;
                if (tear)
                {
                    // Every pixel on the torn row is at least 0.9, which is level 229 or more.
                    value = Mathf.Max(value, 0.9f);
                }

                byte level = (byte)(value * 255f);
                pixels[y * width + x] = new Color32(level, level, level, 255);
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false);

        target.GetPropertyBlock(block);
        block.SetTexture(BaseMapId, texture);
        block.SetColor(BaseColorId, tint);
        target.SetPropertyBlock(block);
    }
}
