/*
 * Shows one facility as a row in the lab panel and passes its pointer and click events to the
 * owning LabPanel. Setup must run first to bind the facility and panel. Render then reads level,
 * max, upgrade, unlock and keeper state from FacilityService and fills whichever labels are wired,
 * skipping any left null. Hover is reported to the panel through SetTagHovered, while the row's
 * own hover look changes only when SetHovered is called.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 研究所パネルの左カラムで、施設 1 つを表示する行。
/// 名前・分類・レベル・今の効果/次の効果・担当の子・強化できるかを出す。
/// 「何が強くなるか」の文面が無い施設は、その1行を空にする。
/// </summary>
public class LabFacilityRowView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("【FU-2】担当の子と分類")]
    [Tooltip("担当の子の顔(UnitData の Portrait)。仲間になる前は、同じ絵を黒く塗ってシルエットにする")]
    [SerializeField] private Image portrait;
    [Tooltip("シルエットの色(仲間になる前の顔)")]
    [SerializeField] private Color silhouetteColor = new Color(0f, 0f, 0f, 0.92f);
    [Tooltip("顔の下の、担当の子の名前(仲間になる前は「未配属」)")]
    [SerializeField] private TMP_Text keeperLabel;
    [Tooltip("右上の分類の札の文字(戦闘支援・部隊・補給・情報)")]
    [SerializeField] private TMP_Text categoryLabel;
    [Tooltip("名前の下の「何が強くなるか」の1行")]
    [SerializeField] private TMP_Text boostLabel;
    [Tooltip("【FU-1】左の番号札の番号(部屋の中の番号札と同じ)")]
    [SerializeField] private TMP_Text numberLabel;
    [Tooltip("【FU-1】番号を囲む四角い枠(ロック中は暗い色にする)")]
    [SerializeField] private Image numberFrame;
    [SerializeField] private TMP_Text nameLabel;
    [SerializeField] private TMP_Text subLabel;
    [SerializeField] private TMP_Text levelLabel;
    [SerializeField] private TMP_Text effectLabel;
    [Tooltip("右上の「強化できます」「最大」の札")]
    [SerializeField] private TMP_Text statusLabel;
    [Tooltip("左の縦の線(強化できる時は明るい色にする)")]
    [SerializeField] private Image accent;
    [SerializeField] private Button button;
    [Tooltip("【HD-3】乗せた時だけ出す縁の光(普段は非表示)")]
    [SerializeField] private Image highlight;

    private FacilityData facility;
    private LabPanel owner;

    public FacilityData Facility => facility;

    public void SetHovered(bool hovered, float scale)
    {
        // The highlight is toggled only when its active state differs. Scale returns to one when
        // not hovered; for example, scale 1.05 enlarges the row by 5% while hovered.
        if (highlight != null && highlight.gameObject.activeSelf != hovered) highlight.gameObject.SetActive(hovered);
        transform.localScale = hovered ? Vector3.one * scale : Vector3.one;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The row reports hover to the panel instead of drawing it here. Nothing is sent before
        // Setup has supplied both a facility and a panel.
        if (owner != null && facility != null) owner.SetTagHovered(facility, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (owner != null && facility != null) owner.SetTagHovered(facility, false);
    }

    // チュートリアルで強調する目印として、この行に印を付ける。
    private void Awake() => TutorialAnchor.Mark(this, TutorialHighlightTarget.LabFacilityRow);

    /// <summary>
    /// Binds the row to its facility and panel. Removing the listener before adding it keeps a
    /// single HandleClicked on the button, even when the same row is set up again.
    /// </summary>
    public void Setup(FacilityData target, LabPanel panel)
    {
        facility = target;
        owner = panel;
        if (button != null)
        {
            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
        }
    }

    /// <summary>番号札の番号を出す。</summary>
    public void SetNumber(int number)
    {
        if (numberLabel != null) numberLabel.text = number.ToString();
    }

    /// <summary>
    /// This overload uses a fixed red as the danger color for the effect text.
    /// </summary>
    public void Render(FacilityCatalog catalog, Color readyColor, Color idleColor, Color subColor)
        => Render(catalog, readyColor, idleColor, subColor, new Color(0.9f, 0.25f, 0.2f, 1f));

    public void Render(FacilityCatalog catalog, Color readyColor, Color idleColor, Color subColor, Color dangerColor)
    {
        // Render does nothing until Setup has supplied a facility; RenderKeeper below depends on
        // this guard.
        if (facility == null) return;

        int level = FacilityService.GetLevel(facility);
        bool isMax = FacilityService.IsMaxLevel(facility);
        bool ready = FacilityService.CanUpgrade(facility, catalog);

        if (nameLabel != null) nameLabel.text = Loc.Get(facility.NameKey);
        if (subLabel != null) subLabel.text = Loc.Get(facility.SubKey);

        // A level of zero or less shows the "none" text with the maximum. At max, only the level
        // is shown. Otherwise it shows level and maximum, for example 2 of 5.
        if (levelLabel != null)
            levelLabel.text = level <= 0
                ? Loc.Get("lab.level_none", facility.MaxLevel)
                : isMax
                    ? Loc.Get("lab.level_max", level)
                    : Loc.Get("lab.level", level, facility.MaxLevel);

        // グループ名ではなく、具体的な効果の文そのもの。
        // いまの効果→次の段で強くなる値、の形で出す(行を見比べて「何が違う段か」を選ぶため)。
        if (effectLabel != null)
            effectLabel.text = FacilityEffectText.BuildNowNext(facility, readyColor, dangerColor);

        // 担当の子(絵+名前+何が強くなるか)と分類。文面のまだ無い施設は
        // 「何が強くなるか」を空にする。
        if (boostLabel != null)
        {
            string boostKey = FacilityService.GetBoostKey(facility);
            // A missing boost text leaves the line empty instead of showing an unresolved key.
            boostLabel.text = Loc.Has(boostKey) ? Loc.Get(boostKey) : string.Empty;
        }
        if (categoryLabel != null)
            categoryLabel.text = Loc.Get(FacilityService.GetCategoryKey(FacilityService.GetCategory(facility)));
        RenderKeeper();

        // 強化できる・最大・ロック中を、文面で見分けられるようにする。
        if (statusLabel != null)
        {
            bool locked = !FacilityService.IsUnlocked(facility);
            // Priority is locked, then max, then ready. An unlocked facility that is below max but
            // cannot be upgraded gets an empty status.
            statusLabel.text = locked
                ? Loc.Get("lab.locked_short")
                : isMax
                    ? Loc.Get("lab.max")
                    : ready
                        ? Loc.Get("lab.ready")
                        : string.Empty;
            // The color follows only the ready flag, so the locked and max texts use subColor.
            statusLabel.color = ready ? readyColor : subColor;
        }

        if (accent != null) accent.color = ready ? readyColor : idleColor;

        // 番号札は、ロック中かどうかを色の明るさで見分ける。
        Color numberColor = FacilityService.IsUnlocked(facility) ? readyColor : idleColor;
        // The number badge uses readyColor whenever the facility is unlocked, even if it cannot be
        // upgraded, unlike the accent line, which needs ready.
        if (numberFrame != null) numberFrame.color = numberColor;
        if (numberLabel != null) numberLabel.color = numberColor;
    }

    /// <summary>
    /// 担当の子の顔と名前を出す。仲間になる前は顔をシルエットの色で塗り、
    /// 名前は「未配属」にする。
    /// </summary>
    private void RenderKeeper()
    {
        // This relies on facility being non-null, which is guaranteed only by the early return in
        // Render.
        UnitData keeper = facility.Keeper;
        bool assigned = FacilityService.IsKeeperAssigned(facility);

        if (portrait != null)
        {
            // The portrait is hidden when there is no keeper or no portrait sprite. When one
            // exists, the same sprite is tinted white if assigned, or silhouetteColor if not.
            Sprite sprite = keeper != null ? keeper.Portrait : null;
            portrait.sprite = sprite;
            portrait.enabled = sprite != null;
            portrait.color = assigned ? Color.white : silhouetteColor;
        }
        if (keeperLabel != null)
        {
            // The assigned branch reads the keeper's keys and prefers CharacterNameKey, falling
            // back to NameKey when it is null or empty.
            keeperLabel.text = assigned
                ? Loc.Get(string.IsNullOrEmpty(keeper.CharacterNameKey) ? keeper.NameKey : keeper.CharacterNameKey)
                : Loc.Get("lab.keeper.none");
        }
    }

    private void HandleClicked()
    {
        // A click asks the panel to open this facility; nothing happens before Setup.
        if (owner != null && facility != null) owner.OpenFacility(facility);
    }
}
