/*
 * One start-wave tile whose look is set through SetState. SetState records the wave and state,
 * toggles the lock icon, caption, NEW badge and button, swaps the text material, and paints colors
 * from the supplied UiTheme. StartFlash arms a countdown that Update turns into a sine pulse for
 * ApplyColors. The pulse uses unscaled time, so it keeps running when Time.timeScale is 0, and
 * disabling the chip cancels the flash. ApplyColors does nothing without a theme, so SetState must
 * receive one for any coloring to happen.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 開始ウェーブ図解の1つの札。到達済み=開けられて押せる、未到達=鍵の灰色、
/// 選択中=アンバー。新しく開いた回は NEW の札と短い点滅。
/// 見た目は UiTheme から(UI_STYLE_GUIDE: 線より地の塗りで区別)。
/// </summary>
public class StartWaveChip : MonoBehaviour
{
    public enum ChipState { Locked, Open, Selected }

    [Header("部品")]
    [Tooltip("札のボタン(押すとこの開始点を選ぶ)")]
    [SerializeField] private Button button;
    [Tooltip("札の地")]
    [SerializeField] private Image background;
    [Tooltip("札の縁")]
    [SerializeField] private Image frame;
    [Tooltip("上の小さな「WAVE」")]
    [SerializeField] private TMP_Text captionLabel;
    [Tooltip("開始ウェーブの大きな数字")]
    [SerializeField] private TMP_Text waveLabel;
    [Tooltip("まだ届いていない時の鍵の印")]
    [SerializeField] private Image lockIcon;
    [Tooltip("【SR-3】新しく開いた時に出す「NEW」の札")]
    [SerializeField] private GameObject newBadge;

    [Header("【SR-3】新しく開いた時の点滅(仮置き)")]
    [Tooltip("点滅を続ける秒数")]
    [SerializeField] private float flashSeconds = 3f;
    [Tooltip("1秒あたりの点滅の回数")]
    [SerializeField] private float flashPerSecond = 1.6f;

    [Header("見た目(仮置き)")]
    [Tooltip("選べる札の縁の濃さ")]
    [SerializeField, Range(0f, 1f)] private float openFrameAlpha = 0.55f;
    [Tooltip("まだ届いていない札の濃さ(地・文字)")]
    [SerializeField, Range(0f, 1f)] private float lockedAlpha = 0.35f;

    [Tooltip("選んでいる札(アンバーの地)の上の、濃い文字用の材質。細い字が明るい地に負けて薄く見えるのを防ぐ")]
    [SerializeField] private Material darkTextMaterial;

    private UiTheme theme;
    private ChipState state = ChipState.Locked;
    /// <summary>
    /// Seconds of flash remaining; zero or less means no flash, and Update returns early.
    /// </summary>
    private float flashLeft;
    /// <summary>
    /// The wave label's starting shared material, captured on first use so the dark material can be
    /// swapped back out.
    /// </summary>
    private Material normalTextMaterial;

    public Button Button => button;
    public int Wave { get; private set; }

    public void SetState(int wave, ChipState newState, bool isNew, UiTheme newTheme)
    {
        Wave = wave;
        state = newState;
        theme = newTheme;
        if (waveLabel != null)
        {
            waveLabel.text = wave.ToString();
        }
        if (newBadge != null)
        {
            newBadge.SetActive(isNew);
        }
        if (lockIcon != null)
        {
            lockIcon.gameObject.SetActive(state == ChipState.Locked);
        }
        if (captionLabel != null)
        {
            captionLabel.gameObject.SetActive(state != ChipState.Locked);
        }
        if (button != null)
        {
            button.interactable = state != ChipState.Locked;
        }
        ApplyTextMaterial();
        // Starts with no glow; a flash already running applies the new state on the next Update.
        ApplyColors(0f);
    }

    // 選んでいる札だけ、濃い文字の材質を使う。戻す時は元の材質に戻す
    private void ApplyTextMaterial()
    {
        if (waveLabel == null || darkTextMaterial == null)
        {
            return;
        }
        if (normalTextMaterial == null)
        {
            // Captured once, before any swap, so it holds the label's starting material and never
            // darkTextMaterial.
            normalTextMaterial = waveLabel.fontSharedMaterial;
        }
        Material material = state == ChipState.Selected ? darkTextMaterial : normalTextMaterial;
        waveLabel.fontSharedMaterial = material;
        if (captionLabel != null)
        {
            captionLabel.fontSharedMaterial = material;
        }
    }

    // 新しく開いた回だけ、枠と NEW の札を短く光らせる
    public void StartFlash()
    {
        flashLeft = flashSeconds;
    }

    private void OnDisable()
    {
        // Update does not run while the chip is disabled, so without this the chip could keep its
        // last glow colors.
        flashLeft = 0f;
        ApplyColors(0f);
    }

    private void Update()
    {
        if (flashLeft <= 0f)
        {
            return;
        }
        flashLeft -= Time.unscaledDeltaTime;
        // The pulse runs from 0 to 1 at flashPerSecond cycles per second. With the default 1.6
        // that is one cycle every 0.625 s, or 4.8 cycles over the default 3 s. On the frame the
        // countdown ends, the pulse is 0, which restores the plain colors.
        float pulse = flashLeft > 0f ? 0.5f + 0.5f * Mathf.Sin(flashLeft * flashPerSecond * Mathf.PI * 2f) : 0f;
        ApplyColors(pulse);
    }

    /// <summary>
    /// Picks base colors for the state, then blends the frame toward a lightened accent by glow.
    /// Except on the selected chip, whose fill is already the accent, it also tints the background
    /// up to 35% toward the accent.
    /// </summary>
    private void ApplyColors(float glow)
    {
        if (theme == null)
        {
            return;
        }
        Color key = theme.AccentColor;
        Color backgroundColor;
        Color frameColor;
        Color waveColor;
        Color captionColor;
        switch (state)
        {
            case ChipState.Open:
                backgroundColor = theme.InstrumentButtonColor;
                frameColor = Alpha(key, openFrameAlpha);
                waveColor = theme.TextColor;
                captionColor = Alpha(key, 0.8f);
                break;
            case ChipState.Selected:
                backgroundColor = key;
                frameColor = Color.Lerp(key, Color.white, 0.4f);
                // On the selected chip the accent becomes the fill and the text takes the backdrop
                // color for contrast.
                waveColor = theme.BackdropColor;
                captionColor = Alpha(theme.BackdropColor, 1f);
                break;
            default:
                // With the default lockedAlpha of 0.35, the alphas are 0.65 for the background,
                // 0.21 for the frame, 0.5 for the number and 0.35 for the caption.
                backgroundColor = Alpha(theme.InstrumentButtonColor, lockedAlpha + 0.3f);
                frameColor = Alpha(theme.SubTextColor, lockedAlpha * 0.6f);
                waveColor = Alpha(theme.SubTextColor, lockedAlpha + 0.15f);
                captionColor = Alpha(theme.SubTextColor, lockedAlpha);
                break;
        }
        if (glow > 0f)
        {
            frameColor = Color.Lerp(frameColor, Color.Lerp(key, Color.white, .5f), glow);
            if (state != ChipState.Selected)
            {
                backgroundColor = Color.Lerp(backgroundColor, Alpha(key, 1f), glow * 0.35f);
            }
        }
        if (background != null)
        {
            background.color = backgroundColor;
        }
        if (frame != null)
        {
            frame.color = frameColor;
        }
        if (waveLabel != null)
        {
            waveLabel.color = waveColor;
        }
        if (captionLabel != null)
        {
            captionLabel.color = captionColor;
        }
        if (lockIcon != null)
        {
            lockIcon.color = Alpha(theme.SubTextColor, 0.9f);
        }
    }

    /// <summary>
    /// Color is a struct, so this returns a copy with the new alpha and leaves the caller's value
    /// unchanged.
    /// </summary>
    private static Color Alpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
