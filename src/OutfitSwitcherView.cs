/*
 * Drives the previous and next arrows over OutfitSelection's whole numbering, so hidden outfits
 * appear in the cycle. Stepping onto a visible outfit saves it at once. Stepping onto a hidden one
 * only records lockedIndex, shows the locked label and raises a preview event. Refresh rebuilds
 * the texts from that state, and it reruns on outfit-change and language events while the
 * component is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ユニット詳細に付いた「着替えの台」(着替えボタン)。< > で、解放済みのユニットが着る
/// 服を選びます。体験版で着られない服は選ばずに見せるだけにして、「製品版で着られます」の
/// 文字を出します。
/// 服が2着未満のユニットでは、この部品(ボタン)ごと出しません
/// </summary>
public class OutfitSwitcherView : MonoBehaviour
{
    [Tooltip("隠したり出したりする、見た目の全体(この部品自身は、いつも有効にしておく)")]
    [SerializeField] private GameObject panel;
    [SerializeField] private Button previousButton;
    [SerializeField] private Button nextButton;
    [Tooltip("服の名前を出す文字")]
    [SerializeField] private TMP_Text nameText;
    [Tooltip("「2 / 4」のように、何着目かを出す文字")]
    [SerializeField] private TMP_Text countText;
    [Tooltip("【TW-2】体験版の「製品版で着られます」の文字の位置(服の名前の文字から、どれだけ上か)。モデルの真ん中あたりに出す")]
    [SerializeField] private Vector2 lockLabelOffset = new Vector2(0f, 330f);
    [Tooltip("【TW-2】「製品版で着られます」の文字の大きさ")]
    [SerializeField] private float lockLabelFontSize = 40f;

    /// <summary>
    /// Null until SetUnit is called, and Refresh then hides the panel.
    /// </summary>
    private UnitData unit;
    private TMP_Text lockLabel;
    // 見せているだけの、着られない服の全体の番号(無ければ -1)
    private int lockedIndex = -1;

    private void Awake()
    {
        if (panel != null)
        {
            TutorialAnchor.Mark(panel.transform, TutorialHighlightTarget.UpgradeOutfit);
        }
        if (previousButton != null)
        {
            previousButton.onClick.AddListener(() => Step(-1));
        }
        if (nextButton != null)
        {
            nextButton.onClick.AddListener(() => Step(1));
        }
    }

    private void OnEnable()
    {
        GameEvents.OnOutfitChanged += HandleOutfitChanged;
        Loc.OnLanguageChanged += Refresh;
    }

    /// <summary>
    /// Leaving the view ends any locked preview, so the false preview event is raised before the
    /// label is hidden.
    /// </summary>
    private void OnDisable()
    {
        GameEvents.OnOutfitChanged -= HandleOutfitChanged;
        Loc.OnLanguageChanged -= Refresh;
        ClearLocked();
        SetLockLabel(false);
    }

    public void SetUnit(UnitData newUnit)
    {
        unit = newUnit;
        ClearLocked();
        Refresh();
    }

    private void HandleOutfitChanged(string unitId)
    {
        if (unit != null && unit.Id == unitId)
        {
            Refresh();
        }
    }

    private void Step(int direction)
    {
        int count = OutfitSelection.GetAllCount(unit);
        if (count <= 1)
        {
            return;
        }
        // Steps from the previewed hidden outfit if there is one, so repeated presses can pass
        // over several hidden outfits. Adding count keeps the modulo non-negative: current 0,
        // direction -1 and count 4 give 3.
        int current = lockedIndex >= 0 ? lockedIndex : OutfitSelection.GetSelectedAllIndex(unit);
        int next = (current + direction + count) % count;
        if (OutfitSelection.IsLockedAt(unit, next))
        {
            bool wasLocked = lockedIndex >= 0;
            lockedIndex = next;
            // The true event is raised only when entering the preview, not again for each further
            // hidden outfit.
            if (!wasLocked)
            {
                GameEvents.RaiseOutfitPreviewLocked(true);
            }
            Refresh();
            return;
        }
        ClearLocked();
        OutfitSelection.SelectAt(unit, next);
        Refresh();
    }

    private void ClearLocked()
    {
        if (lockedIndex < 0)
        {
            return;
        }
        lockedIndex = -1;
        GameEvents.RaiseOutfitPreviewLocked(false);
    }

    private void Refresh()
    {
        int count = OutfitSelection.GetAllCount(unit);
        // count includes hidden outfits, so a unit whose only extra outfit is hidden still shows
        // the panel. Only the panel object is toggled, so this component's event handlers keep
        // running.
        bool available = unit != null && count > 1 && MetaUpgradeService.IsUnlocked(unit);
        if (panel != null)
        {
            panel.SetActive(available);
        }
        bool locked = available && lockedIndex >= 0;
        SetLockLabel(locked);
        if (!available)
        {
            return;
        }
        int index = locked ? lockedIndex : OutfitSelection.GetSelectedAllIndex(unit);
        if (nameText != null)
        {
            nameText.text = Loc.Get(OutfitSelection.GetNameKeyAt(unit, index));
        }
        if (countText != null)
        {
            // Shows a one-based position over the whole count, so whole index 3 of 4 reads "4 /
            // 4".
            countText.text = $"{index + 1} / {count}";
        }
    }

    private void SetLockLabel(bool visible)
    {
        if (lockLabel == null)
        {
            if (!visible || nameText == null)
            {
                return;
            }
            // The label is cloned from nameText the first time it is needed, inheriting its font
            // and parent, and is placed lockLabelOffset away from it. If nameText is missing, no
            // label is made.
            lockLabel = Instantiate(nameText, nameText.transform.parent);
            lockLabel.name = "TrialOutfitLockText";
            lockLabel.enableAutoSizing = false;
            lockLabel.fontSize = lockLabelFontSize;
            lockLabel.fontStyle = FontStyles.Bold;
            lockLabel.alignment = TextAlignmentOptions.Center;
            lockLabel.textWrappingMode = TextWrappingModes.NoWrap;
            lockLabel.raycastTarget = false;
            lockLabel.rectTransform.anchoredPosition = nameText.rectTransform.anchoredPosition + lockLabelOffset;
        }
        if (visible)
        {
            // The text is reassigned every time the label is shown, so a language change handled
            // through Refresh also updates it.
            lockLabel.text = Loc.Get("trial.outfit_locked");
        }
        lockLabel.gameObject.SetActive(visible);
    }
}
