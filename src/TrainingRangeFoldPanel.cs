/*
 * Shows or hides a panel's body and its optional detail section, sets the panel height to match,
 * and remembers both choices in PlayerPrefs. Awake reads the designed height and the saved flags.
 * Each toggle handler flips one flag, saves it and calls Apply, which turns both flags into active
 * states, a height and button labels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 畳める入れ物（射撃練習場のみ）。
///
/// つくり：
///   ・上のボタン（<see cref="foldButton"/>）で、上の帯より下の中身
///     （<see cref="body"/>）を畳む。畳んでいる間（<see cref="folded"/>）も
///     そのボタンは出していて、押すと戻る。
///   ・下のボタン（<see cref="detailButton"/>）は詳細（<see cref="detailGroup"/>）の
///     開け閉じ。詳細のグループが無いときは空欄でよい。
///   ・畳んでいる間は高さを <see cref="foldedHeight"/>、詳細を閉じている間は
///     <see cref="compactHeight"/>、それ以外は元の高さにする。
///   ・畳み方は <see cref="PlayerPrefs"/> に覚えておく
///     （<see cref="prefsKey"/> の下で、入れ物ごとに別の名前）。
/// </summary>
public class TrainingRangeFoldPanel : MonoBehaviour
{
    [Tooltip("高さを変えるパネル(このパネルの見た目の地)")]
    [SerializeField] private RectTransform panel;

    [Header("たたむ")]
    [SerializeField] private Button foldButton;
    [SerializeField] private TMPro.TMP_Text foldLabel;
    [Tooltip("たたんだ時に隠す物(上の帯より下の中身)")]
    [SerializeField] private GameObject body;

    [Tooltip("たたんだ時の高さ(上の帯の高さ)")]
    [SerializeField] private float foldedHeight = 48f;

    [Header("詳細(データ画面だけ。空ならこの段は無し)")]
    [SerializeField] private Button detailButton;
    [SerializeField] private TMPro.TMP_Text detailLabel;
    [Tooltip("詳細を閉じた時に隠す物")]
    [SerializeField] private GameObject detailGroup;
    [Tooltip("詳細を閉じた時の高さ")]
    [SerializeField] private float compactHeight = 400f;

    [Tooltip("覚えておく時の名前(パネルごとに別の名前にする)")]
    [SerializeField] private string prefsKey = "TowerGirls.Range.Fold";

    private const string FoldMark = "-";
    private const string UnfoldMark = "+";

    private float fullHeight;
    private bool folded;
    private bool detailOpen;

    private void Awake()
    {
        if (panel == null) panel = (RectTransform)transform;
        // This is read before Apply changes the height, so the layout's own height is treated as
        // the full height.
        fullHeight = panel.sizeDelta.y;
        folded = LoadFlag(".Folded", false);
        detailOpen = LoadFlag(".Detail", false);
        Apply();
    }

    private void OnEnable()
    {
        // Listeners are added here and removed in OnDisable, so re-enabling the object does not
        // register the handlers twice.
        if (foldButton != null) foldButton.onClick.AddListener(ToggleFold);
        if (detailButton != null) detailButton.onClick.AddListener(ToggleDetail);
    }

    private void OnDisable()
    {
        if (foldButton != null) foldButton.onClick.RemoveListener(ToggleFold);
        if (detailButton != null) detailButton.onClick.RemoveListener(ToggleDetail);
    }

    private void ToggleFold()
    {
        folded = !folded;
        SaveFlag(".Folded", folded);
        Apply();
    }

    private void ToggleDetail()
    {
        detailOpen = !detailOpen;
        SaveFlag(".Detail", detailOpen);
        Apply();
    }

    private void Apply()
    {
        bool hasDetail = detailGroup != null;
        if (body != null) body.SetActive(!folded);
        // Detail stays hidden while folded even if detailOpen is true, and reappears on unfold.
        if (hasDetail) detailGroup.SetActive(!folded && detailOpen);

        // Folded takes priority. Otherwise compactHeight is used only when a detail group exists
        // and is closed, so without a detail group the height is either foldedHeight or full.
        float height = folded ? foldedHeight
                     : hasDetail && !detailOpen ? compactHeight
                     : fullHeight;
        panel.sizeDelta = new Vector2(panel.sizeDelta.x, height);

        // The label shows "+" while folded, meaning press to open, and "-" while open.
        if (foldLabel != null) foldLabel.text = folded ? UnfoldMark : FoldMark;
        if (detailLabel != null)
            detailLabel.text = Loc.Get(detailOpen ? "range.detail.close" : "range.detail.open");
    }

    // ── 覚える（PlayerPrefs）──

    private bool LoadFlag(string suffix, bool fallback)
    {
        // Flags are stored as 1 or 0; any other stored int reads as false.
        try { return PlayerPrefs.GetInt(prefsKey + suffix, fallback ? 1 : 0) == 1; }
        catch (Exception) { return fallback; }   // 読めない時は既定の値
    }

    private void SaveFlag(string suffix, bool value)
    {
        // Write failures are ignored, but the flag in memory still changes for this session.
        try { PlayerPrefs.SetInt(prefsKey + suffix, value ? 1 : 0); }
        catch (Exception) { }
    }
}
