/*
 * Gives the attached camera its own RenderTexture while enabled and shows that texture, tinted, on
 * a screen renderer through a MaterialPropertyBlock, leaving the shared material unedited.
 * OnEnable builds the texture and wires it to both the camera and the screen; OnDisable undoes
 * both and destroys it, so each enable makes a fresh texture. RenderNow draws one extra frame on
 * demand.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// 監視室の画面。
///
/// このカメラの絵を RenderTexture(約 512×288)に描き、画面の板に映す。
///
/// ▸ 画面は、Renderer の _BaseMap に、絵を MaterialPropertyBlock で直接渡す。
///    色は監視テレビらしく、少し青く暗くする(材質そのものは書き換えない)。
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(Camera))]
public class EndingFeedScreen : MonoBehaviour
{
    [Tooltip("絵を貼る画面の板(URP の Unlit の材質)")]
    [SerializeField] private Renderer screen;
    [Tooltip("絵の大きさ(ピクセル)。仮置き")]
    [SerializeField] private Vector2Int size = new Vector2Int(512, 288);
    [Tooltip("画面に映す時の色(監視カメラらしく、少し青く暗くする)。仮置き")]
    [SerializeField] private Color tint = new Color(0.8f, 0.92f, 1f, 1f);

    private Camera feedCamera;
    private RenderTexture texture;
    private MaterialPropertyBlock block;

    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>置き場の Builder から組んで渡す(コードで物を見つけない)。</summary>
    public void Setup(Renderer newScreen)
    {
        screen = newScreen;
    }

    private void OnEnable()
    {
        feedCamera = GetComponent<Camera>();

        // Each side is kept at 16 pixels or more, so a zero or negative size still gives a usable
        // texture; 24 is the depth-buffer bit count.
        texture = new RenderTexture(Mathf.Max(16, size.x), Mathf.Max(16, size.y), 24)
        {
            name = "EndingFeed"
        };
        texture.Create();

        feedCamera.targetTexture = texture;
        // Enabling the camera means it also renders every frame while this component is enabled,
        // not only when RenderNow is called.
        feedCamera.enabled = true;

        if (screen != null)
        {
            if (block == null) block = new MaterialPropertyBlock();
            // Reading the block first keeps other per-renderer overrides on the screen.
            screen.GetPropertyBlock(block);
            block.SetTexture(BaseMapId, texture);
            block.SetColor(BaseColorId, tint);
            screen.SetPropertyBlock(block);
        }
    }

    private void OnDisable()
    {
        // カメラを止め、画面から絵を外す
        if (feedCamera != null)
        {
            feedCamera.enabled = false;
            // The target is cleared before the texture is released, so the camera never points at
            // a destroyed texture.
            feedCamera.targetTexture = null;
        }
        // A null block removes every override on the renderer, so the screen falls back to its
        // material.
        if (screen != null) screen.SetPropertyBlock(null);

        if (texture != null)
        {
            texture.Release();
            if (Application.isPlaying) Destroy(texture);
            else DestroyImmediate(texture);
            texture = null;
        }
    }

    /// <summary>今の景を、絵に 1 枚描く。</summary>
    public void RenderNow()
    {
        // Does nothing while disabled, because the texture is null then.
        if (feedCamera != null && texture != null) feedCamera.Render();
    }
}
