/*
 * Draws a single heart on its own screen-space overlay canvas above the head of one hub cast
 * member. Show stores the cast index and start time but leaves the heart hidden. LateUpdate then
 * projects the head position through the stage camera each frame, sizes the heart, bobs it with a
 * sine pulse and applies a pop-in scale before showing it. The heart is hidden whenever the cast,
 * camera, data or head position is missing, or the point is behind the camera. Hide sets the index
 * to -1, which makes LateUpdate return at once.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// おねだりをしている子の頭の上に出すハート。
/// 頭の位置(<see cref="HomeHubCast.TryGetHeadPosition"/>)を画面に写して、脈打つように上下させながら表示する。
/// </summary>
public class HomeRequestMarker : MonoBehaviour {
    private const int SortingOrder = 375;

    /// <summary>出るときに大きくなり切るまでの秒数。</summary>
    private const float PopTime = 0.25f;
    /// <summary>出るときの大きさの始まり。</summary>
    private const float PopFrom = 0.4f;
    /// <summary>鼓動で大きさに足す振れ幅。</summary>
    private const float BeatScale = 0.08f;
    /// <summary>文字の大きさの下限。</summary>
    private const float MinFontSize = 24f;
    /// <summary>文字の大きさの上限。</summary>
    private const float MaxFontSize = 96f;

    private HomeHubStage stage;
    private HomeLifeData life;
    private RectTransform canvasRect;
    private TMP_Text heart;
    private float shownTime;
    /// <summary>
    /// -1 means no heart is shown, and LateUpdate returns immediately.
    /// </summary>
    private int castIndex = -1;

    /// <summary>おねだりのマーカー(ハート1つ)を、<paramref name="parent"/> の下に作る。</summary>
    public static HomeRequestMarker Create(Transform parent, HomeHubStage hubStage, HomeLifeData lifeData, TMP_FontAsset font) {
        HomeRequestMarker marker = new GameObject("HomeRequestMarker").AddComponent<HomeRequestMarker>();
        marker.transform.SetParent(parent, false);
        marker.stage = hubStage;
        marker.life = lifeData;
        marker.Build(font);
        return marker;
    }

    /// <summary>ハブの並びの <paramref name="index"/> の子の上に出す。-1 なら出さない。</summary>
    public void Show(int index) {
        castIndex = index;
        shownTime = Time.unscaledTime;
        // Kept inactive until LateUpdate places it, so the heart never appears at its previous
        // position.
        heart.gameObject.SetActive(false);
    }

    public void Hide() {
        castIndex = -1;
        heart.gameObject.SetActive(false);
    }

    private void LateUpdate() {
        if (castIndex < 0) return;
        HomeHubCast cast = stage != null ? stage.Cast : null;
        Camera stageCam = stage != null ? stage.StageCamera : null;
        if (cast == null || stageCam == null || !stageCam.enabled || life == null || !cast.TryGetHeadPosition(castIndex, out Vector3 castTop)) {
            heart.gameObject.SetActive(false);
            return;
        }
        float elapsed = Time.unscaledTime - shownTime;
        // The sine completes one cycle per RequestPulsePeriod, the same period Setup passes to the
        // panel.
        float pulse = Mathf.Sin(elapsed * Mathf.PI * 2f / life.RequestPulsePeriod);
        Vector3 center = castTop + Vector3.up * (life.RequestMarkerHeight + pulse * life.RequestMarkerBob);
        Vector3 vp = stageCam.WorldToViewportPoint(center);
        // A point behind the camera would project to a mirrored position, so the heart is hidden
        // instead.
        if (vp.z <= 0f) { heart.gameObject.SetActive(false); return; }
        // 上にずらした点との画面上の差から、文字の大きさを決める
        Vector3 upVp = stageCam.WorldToViewportPoint(center + Vector3.up * life.RequestMarkerSize);
        Rect rect = canvasRect.rect;
        // Size follows distance: the projected height of RequestMarkerSize in viewport units times
        // the canvas height. For example, a 0.05 difference on a 1080-high canvas gives 54,
        // clamped to 24–96.
        float fontSize = Mathf.Clamp((upVp.y - vp.y) * rect.height, MinFontSize, MaxFontSize);
        float popT = Mathf.Clamp01(elapsed / PopTime);
        // Quadratic ease-out from 0.4 to 1 over 0.25 s, for example 0.85 at 0.125 s. Only the
        // upper half of the pulse adds up to 8% more size.
        float scale = Mathf.Lerp(PopFrom, 1f, 1f - (1f - popT) * (1f - popT)) * (1f + BeatScale * Mathf.Max(0f, pulse));
        heart.fontSize = fontSize;
        heart.color = life.RequestColor;
        heart.rectTransform.localScale = Vector3.one * scale;
        // Viewport 0–1 is shifted so 0.5 lands on the centre anchor, then scaled to canvas units.
        heart.rectTransform.anchoredPosition = new Vector2((vp.x - 0.5f) * rect.width, (vp.y - 0.5f) * rect.height);
        heart.gameObject.SetActive(true);
    }

    private void Build(TMP_FontAsset font) {
        GameObject canvasGo = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        canvasGo.transform.SetParent(transform, false);
        Canvas canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasGo.GetComponent<CanvasScaler>());
        canvasRect = (RectTransform)canvasGo.transform;

        GameObject heartGo = new GameObject("Heart", typeof(RectTransform), typeof(TextMeshProUGUI));
        heartGo.transform.SetParent(canvasGo.transform, false);
        heart = heartGo.GetComponent<TextMeshProUGUI>();
        if (font != null) heart.font = font;
        heart.text = "♥";
        heart.alignment = TextAlignmentOptions.Bottom;
        heart.textWrappingMode = TextWrappingModes.NoWrap;
        heart.raycastTarget = false;
        heart.fontStyle = FontStyles.Bold;
        // 下端を基点にして、頭の上に立つように出す
        RectTransform heartRect = heart.rectTransform;
        heartRect.anchorMin = new Vector2(0.5f, 0.5f);
        heartRect.anchorMax = new Vector2(0.5f, 0.5f);
        // The pivot sits on the bottom edge, so the anchored position is where the heart's base
        // rests.
        heartRect.pivot = new Vector2(0.5f, 0f);
        heartRect.sizeDelta = new Vector2(160f, 160f);
        heartGo.SetActive(false);
    }
}
