/*
 * Builds a square help button labelled "?" under a given parent and returns it. The caller
 * supplies the anchor, offset, size and click handler. Colors and font come from the theme when
 * one is given, and fixed fallbacks are used when it is null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class HomeGuideHelpButton
{
    private const float LabelScale = 0.6f;

    public static readonly Vector2 PopupCornerPosition = new(-24f, -24f);
    public const float PopupSize = 58f;

    public static Button Create(Transform parent, UiTheme theme, TMP_FontAsset font,
        Vector2 anchor, Vector2 position, float size, UnityAction onClick)
    {
        var buttonColor = theme != null ? theme.PanelLightColor : new Color(0.13f, 0.14f, 0.16f, 0.96f);
        var image = UiRuntimeKit.CreateImage("HelpButton", parent, null, buttonColor);
        var rect = image.rectTransform;
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        // The pivot is set to the anchor, so the offset is measured from that corner. For example,
        // anchor (1,1) with position (-24,-24) puts the button's top-right corner 24 units in from
        // the parent's top-right corner.
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(size, size);

        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        UiRuntimeKit.StyleButton(button, image, theme);
        // This is assigned after StyleButton, so the theme's instrument color is the image color
        // that remains.
        if (theme != null) image.color = theme.InstrumentButtonColor;
        if (onClick != null) button.onClick.AddListener(onClick);

        var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(image.transform, false);
        var label = labelObject.GetComponent<TextMeshProUGUI>();
        // An explicit font takes priority over the theme font. If both are null, the label keeps
        // its TextMeshPro default.
        var labelFont = font != null ? font : theme != null ? theme.Font : null;
        if (labelFont != null) label.font = labelFont;
        label.text = "?";
        // The label is scaled to the button size, so a 58-unit button gets a font size of 34.8.
        label.fontSize = size * LabelScale;
        label.fontStyle = FontStyles.Bold;
        label.color = theme != null ? theme.TextColor : Color.white;
        label.alignment = TextAlignmentOptions.Center;
        // The label does not take raycasts, so clicks on the "?" reach the button image beneath
        // it.
        label.raycastTarget = false;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);

        return button;
    }
}
