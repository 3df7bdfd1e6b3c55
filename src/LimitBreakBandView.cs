/*
 * Builds a limit-break band in code under a given parent, then redraws its star row and shard
 * count on each Render call. The band must be made through Create, because Build assigns the rect,
 * button, flash overlay and three texts that Render, PlayBreakEffect and the click handler all
 * use. The canBreak flag set by Render both makes the button pressable and gates Clicked.
 * PlayBreakEffect runs a short unscaled coroutine that fades a seal-coloured overlay while the
 * band shrinks back from a slight enlargement, and OnDisable stops it and puts back the scale and
 * overlay.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 成績の紙の下に出す、限界突破の帯。
/// 左に見出し、まん中に段数の星(★ = 突破した段、☆ = まだの段)、右に「余りかけら / 次の費用」。
/// 突破できる時だけ押せる。押されたら Clicked で知らせる(突破そのものはパネルが行う)。
/// 帯はコードで作る(UnitStatsPanelView が一度だけ作る)。
/// </summary>
public class LimitBreakBandView : MonoBehaviour
{
    private const float Height = 56f;
    private const float Padding = 14f;
    private const float TitleFontSize = 22f;
    private const float StarFontSize = 24f;
    private const float ShardFontSize = 20f;
    private const float FlashSeconds = 0.6f;
    private const float FlashPunchScale = 1.08f;

    /// <summary>帯が押された時(突破できる時だけ)。</summary>
    public event Action Clicked;

    private RectTransform rect;
    private Button button;
    private Image background;
    private Image flash;
    private TextMeshProUGUI titleText;
    private TextMeshProUGUI starText;
    private TextMeshProUGUI shardText;

    /// <summary>
    /// These fallback colours stay only when Build receives neither theme. A paper theme wins over
    /// a UI theme.
    /// </summary>
    private Color inkColor = new Color(0.16f, 0.14f, 0.12f, 1f);
    private Color subInkColor = new Color(0.35f, 0.32f, 0.28f, 1f);
    private Color sealColor = new Color(0.78f, 0.2f, 0.16f, 1f);
    private Color bandColor = new Color(0.30f, 0.26f, 0.20f, 0.10f);
    private Color readyColor = new Color(0.78f, 0.2f, 0.16f, 0.18f);

    /// <summary>
    /// Holds the last value passed to Render. It is false until the first Render, so a click before
    /// then does nothing.
    /// </summary>
    private bool canBreak;
    /// <summary>
    /// Holds the running flash coroutine, or null, so a new effect or a disable can stop it.
    /// </summary>
    private Coroutine flashRoutine;

    /// <summary>帯の四角(説明の小窓の置き場所に使う)。</summary>
    public RectTransform Rect => rect;

    public static LimitBreakBandView Create(RectTransform parent, UiTheme theme, PaperTheme paperTheme, TMP_FontAsset font)
    {
        GameObject host = new GameObject("LimitBreakBand", typeof(RectTransform));
        host.transform.SetParent(parent, false);

        LimitBreakBandView band = host.AddComponent<LimitBreakBandView>();
        band.Build(theme, paperTheme, font);
        return band;
    }

    /// <summary>
    /// 段数・余りかけら・次の費用・押せるかを描き直す。上限の段に届いていたら、費用の代わりに「上限」を出す。
    /// </summary>
    public void Render(int breakCount, int maxBreaks, int surplusShards, int nextCost, bool canBreakNow)
    {
        canBreak = canBreakNow;

        titleText.text = Loc.Get("limitbreak.button");

        // Counts past the cap draw as full, so a lowered cap never shows more stars than slots.
        int filled = Mathf.Clamp(breakCount, 0, Mathf.Max(0, maxBreaks));
        // Example: breakCount 7 with maxBreaks 5 gives five filled stars and no hollow ones, and
        // breakCount 2 gives ★★☆☆☆.
        starText.text = new string('★', filled) + new string('☆', Mathf.Max(0, maxBreaks - filled));

        // This check uses the unclamped count, so reaching or passing the cap shows the max text
        // instead of a cost. With maxBreaks 0, any non-negative count lands here.
        if (breakCount >= maxBreaks)
        {
            shardText.text = Loc.Get("limitbreak.tip.max");
            shardText.color = subInkColor;
        }
        else
        {
            // A shortfall is drawn in the seal colour, so the missing shards are seen at a glance.
            string surplusHex = ColorUtility.ToHtmlStringRGB(surplusShards >= nextCost ? inkColor : sealColor);
            // Example: 3 surplus against a cost of 10 draws the 3 in the seal colour as "3 / 10".
            // A negative surplus is shown as 0 but still compares as a shortfall.
            shardText.text = $"<color=#{surplusHex}>{Mathf.Max(0, surplusShards)}</color> / {nextCost}";
            shardText.color = subInkColor;
        }

        // The button state and the ready tint follow the same flag, so the band looks pressable
        // exactly when a click will go through.
        button.interactable = canBreak;
        background.color = canBreak ? readyColor : bandColor;
    }

    /// <summary>突破した直後の演出。帯を一瞬、朱色で光らせて、少し大きくする。</summary>
    public void PlayBreakEffect()
    {
        // An inactive object cannot start a coroutine, so the effect is skipped, not queued.
        if (!isActiveAndEnabled)
        {
            return;
        }

        // Restarting lets a second break during a flash play the full effect again from the start.
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
        }
        flashRoutine = StartCoroutine(FlashRoutine());
    }

    private void OnDisable()
    {
        // Stopping here also puts back the scale and hides the flash, so nothing stays lit when
        // the band comes back.
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
            flashRoutine = null;
        }
        ResetFlash();
    }

    private IEnumerator FlashRoutine()
    {
        float elapsed = 0f;
        while (elapsed < FlashSeconds)
        {
            // Unscaled, so the effect also plays while the game is paused.
            elapsed += Time.unscaledDeltaTime;
            // Example: about 0.3 s in, t is 0.5, the overlay alpha is 0.3 and the scale is 1.04.
            float t = Mathf.Clamp01(elapsed / FlashSeconds);
            Color color = sealColor;
            color.a = (1f - t) * 0.6f;
            flash.color = color;
            flash.enabled = true;
            float scale = Mathf.Lerp(FlashPunchScale, 1f, t);
            rect.localScale = new Vector3(scale, scale, 1f);
            yield return null;
        }

        // The field is cleared before the reset, so a finished routine no longer counts as
        // running.
        flashRoutine = null;
        ResetFlash();
    }

    private void ResetFlash()
    {
        // These null checks cover a call made before Build has assigned the fields.
        if (flash != null)
        {
            flash.enabled = false;
        }
        if (rect != null)
        {
            rect.localScale = Vector3.one;
        }
    }

    private void HandleButtonClicked()
    {
        // The button is not interactable when a break is not possible, and this check also stops a
        // click that arrives in the same frame as a render that disabled it.
        if (!canBreak)
        {
            return;
        }
        Clicked?.Invoke();
    }

    private void Build(UiTheme theme, PaperTheme paperTheme, TMP_FontAsset font)
    {
        if (paperTheme != null)
        {
            inkColor = paperTheme.InkColor;
            subInkColor = paperTheme.SubInkColor;
            sealColor = paperTheme.SealColor;
            bandColor = paperTheme.RuleColor;
            readyColor = UiRuntimeKit.WithAlpha(paperTheme.SealColor, 0.18f);
        }
        else if (theme != null)
        {
            inkColor = theme.TextColor;
            subInkColor = theme.SubTextColor;
            sealColor = theme.AccentColor;
            bandColor = UiRuntimeKit.WithAlpha(theme.PanelLightColor, 0.6f);
            readyColor = UiRuntimeKit.WithAlpha(theme.AccentColor, 0.25f);
        }

        // 紙の下の端に、横いっぱいの帯として置く
        rect = (RectTransform)transform;
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        // The band is anchored to the parent's bottom edge, raised by Padding and 56 tall. The
        // negative width takes 28 off the stretched span, which leaves 14 on each side.
        rect.anchoredPosition = new Vector2(0f, Padding);
        rect.sizeDelta = new Vector2(-Padding * 2f, Height);

        // The background is the raycast target, so the hover trigger and the button both see the
        // whole band.
        background = gameObject.AddComponent<Image>();
        background.color = bandColor;
        background.raycastTarget = true;

        button = gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        // With no transition, the button never changes the background colour that Render sets.
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(HandleButtonClicked);

        GameObject flashObject = new GameObject("Flash", typeof(RectTransform), typeof(Image));
        flashObject.transform.SetParent(transform, false);
        // The flash covers the whole band. It draws above the parent's background but under the
        // texts added after it.
        Stretch((RectTransform)flashObject.transform);
        flash = flashObject.GetComponent<Image>();
        // The flash ignores raycasts, so clicks pass through it to the background.
        flash.raycastTarget = false;
        flash.enabled = false;

        titleText = CreateText("Title", font, TitleFontSize, inkColor, TextAlignmentOptions.Left);
        titleText.fontStyle = FontStyles.Bold;
        // The title, stars and shards split the band into columns of 35%, 35% and 30% of its
        // width.
        Place(titleText.rectTransform, 0f, 0.35f);

        starText = CreateText("Stars", font, StarFontSize, sealColor, TextAlignmentOptions.Center);
        Place(starText.rectTransform, 0.35f, 0.7f);

        shardText = CreateText("Shards", font, ShardFontSize, subInkColor, TextAlignmentOptions.Right);
        Place(shardText.rectTransform, 0.7f, 1f);
    }

    // 帯の横の割合 [from, to] に、上下いっぱいで置く
    private static void Place(RectTransform target, float from, float to)
    {
        target.anchorMin = new Vector2(from, 0f);
        target.anchorMax = new Vector2(to, 1f);
        // Each column is inset by Padding on both sides, so neighbouring texts sit 28 units apart
        // at a shared boundary.
        target.offsetMin = new Vector2(Padding, 0f);
        target.offsetMax = new Vector2(-Padding, 0f);
    }

    private static void Stretch(RectTransform target)
    {
        target.anchorMin = Vector2.zero;
        target.anchorMax = Vector2.one;
        target.offsetMin = Vector2.zero;
        target.offsetMax = Vector2.zero;
    }

    private TextMeshProUGUI CreateText(string name, TMP_FontAsset font, float size, Color color, TextAlignmentOptions alignment)
    {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(transform, false);

        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        // No wrapping keeps each text on a single line inside the fixed-height band.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }
}
