/*
 * Drives a short attention effect on one TMP text and the Image on its parent panel: a scale pulse
 * with a panel glow, and a separate colour "fall" on the text. Setup records the base scale and
 * colour values, Pulse and Fall only reset their timers, and the caller's Tick moves both effects
 * forward using durations and colours it passes in each frame. Restore stops both effects and puts
 * every recorded base value back.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ReadoutPulse
{
    private TMP_Text text;
    private RectTransform panel;
    private Image panelImage;
    private Vector3 basePanelScale = Vector3.one;
    private Color baseTextColor;
    private Vector3 baseTextScale = Vector3.one;
    private Color basePanelColor;
    // 脈動・光が、開いてからの同じ経過時間に乗る。
    private float pulseElapsed = float.MaxValue;
    // 文字の色の崩れの経過時間。
    private float fallElapsed = float.MaxValue;

    /// <summary>
    /// 動かす行の札と、その *乗っている紙* の土台を覚える。
    /// 紙がなければ行だけを動かす。
    /// </summary>
    public void Setup(TMP_Text targetText)
    {
        text = targetText;
        if (text == null)
        {
            return;
        }

        baseTextColor = text.color;
        baseTextScale = text.rectTransform.localScale;
        // The panel is taken to be the text's direct parent, and its Image, if there is one, is
        // what glows.
        panel = text.transform.parent as RectTransform;
        panelImage = panel != null ? panel.GetComponent<Image>() : null;
        if (panel != null)
        {
            basePanelScale = panel.localScale;
        }

        if (panelImage != null)
        {
            basePanelColor = panelImage.color;
        }
    }

    /// <summary>来たことを一度だけ主張する(脈動と地の光を起こす)。</summary>
    public void Pulse()
    {
        pulseElapsed = 0f;
    }

    /// <summary>文字の地の色を差し替える。</summary>
    public void SetBaseTextColor(Color color)
    {
        baseTextColor = color;
        if (text != null)
        {
            text.color = color;
        }
    }

    /// <summary>文字の色の崩れを一度走らせる(寄せ先は呼び出し側が渡す)。</summary>
    public void Fall()
    {
        fallElapsed = 0f;
    }

    /// <summary>脈動・光・崩れを止めて、土台の見た目に戻す。</summary>
    public void Restore()
    {
        pulseElapsed = float.MaxValue;
        fallElapsed = float.MaxValue;
        if (text == null)
        {
            return;
        }

        text.color = baseTextColor;
        text.rectTransform.localScale = baseTextScale;
        if (panel != null)
        {
            panel.localScale = basePanelScale;
        }

        if (panelImage != null)
        {
            panelImage.color = basePanelColor;
        }
    }

    /// <summary>脈動と地の光、文字の色の崩れを進める。時間は呼び出し側が渡す。</summary>
    public void Tick(float deltaTime,
        float panelScale, float textScale, float pulseSeconds,
        float glowSeconds, Color glowColor, float glowStrength,
        Color fallColor, float fallSeconds)
    {
        if (text == null)
        {
            return;
        }

        // The pulse window lasts for the longer of the two durations, so the scale and the glow
        // can fade at different rates. When neither effect is active, Tick leaves the text
        // untouched.
        bool pulsing = pulseElapsed < Mathf.Max(pulseSeconds, glowSeconds);
        bool falling = fallElapsed < fallSeconds;
        if (!pulsing && !falling)
        {
            return;
        }

        if (pulsing)
        {
            pulseElapsed += deltaTime;
            // Both factors fall linearly from 1 to 0. Example: with pulseSeconds 0.2 and
            // panelScale 1.1, at 0.1 s wave is 0.5 and the panel is scaled by 1.05. The first tick
            // past the end gives 0, which lands exactly on the base values.
            float wave = Mathf.Clamp01(1f - pulseElapsed / pulseSeconds);
            float glow = Mathf.Clamp01(1f - pulseElapsed / glowSeconds);

            if (panel != null)
            {
                panel.localScale = basePanelScale * (1f + ((panelScale - 1f) * wave));
            }

            text.rectTransform.localScale = baseTextScale * (1f + ((textScale - 1f) * wave));
            if (panelImage != null)
            {
                panelImage.color = Color.Lerp(basePanelColor, glowColor, glow * glowStrength);
            }
        }

        if (falling)
        {
            fallElapsed += deltaTime;
            // The colour starts close to fallColor and returns linearly to the base colour over
            // fallSeconds.
            text.color = Color.Lerp(baseTextColor, fallColor, Mathf.Clamp01(1f - fallElapsed / fallSeconds));
        }
        else
        {
            // While pulsing without falling, the base colour is written back every tick. This is
            // why outside colour changes must go through SetBaseTextColor.
            text.color = baseTextColor;
        }
    }
}
