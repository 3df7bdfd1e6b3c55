/*
 * Shows one lab facility and lets the player raise its level. OnEnable reads the chosen facility
 * from LabSelection, subscribes to language, points, inventory, upgrade and texture events, opens
 * the room stage and aims its camera at that facility. Render rebuilds every label from
 * FacilityService and the save data, and each subscribed event calls it again. OnDisable undoes
 * every subscription and closes the stage. The upgrade button asks FacilityService to upgrade; on
 * success the upgrade event triggers the redraw, and on failure the handler redraws itself.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ラボの施設の画面(改修指示書。HomeScreenId.LabFacility)。
/// ラボの画面で選んだ施設(<see cref="LabSelection"/>)の名前・説明・レベル・今と次の効果・
/// 担当の子・費用と要るパーツを出し、「改修」ボタンで施設のレベルを上げる
/// (<see cref="FacilityService.TryUpgrade"/>)。
/// 開いている間は、部屋の撮影台のカメラをその施設に寄せる。
/// </summary>
public class LabFacilityPanel : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("ラボの施設の一覧(要るパーツを探すため。ラボの画面と同じ物)")]
    [SerializeField]
    private FacilityCatalog catalog;

    [Tooltip("色を取る UiTheme")]
    [SerializeField]
    private UiTheme theme;

    [Header("部屋")]
    [Tooltip("施設の部屋の撮影台(HomeScene の LabHideoutStage)。空なら寄らない")]
    [SerializeField]
    private LabHideoutStage stage;

    [Tooltip("撮影台のカメラの絵を貼る画像(空でもよい)")]
    [SerializeField]
    private RawImage view;

    [Header("施設")]
    [SerializeField]
    private TMP_Text nameLabel;

    [SerializeField]
    private TMP_Text subLabel;

    [SerializeField]
    private TMP_Text levelLabel;

    [Tooltip("説明の文")]
    [SerializeField]
    private TMP_Text descLabel;

    [Tooltip("「何が強くなるか」の1行(文面の無い施設は空)")]
    [SerializeField]
    private TMP_Text boostLabel;

    [Tooltip("【FU-3】戦闘でこの施設のアビリティを使うキーの文字(キーの無い施設は隠す)")]
    [SerializeField]
    private TMP_Text hotkeyLabel;

    [Tooltip("今と次の効果の表(FacilityEffectText.BuildCompareTable)")]
    [SerializeField]
    private TMP_Text effectLabel;

    [Header("担当の子")]
    [Tooltip("担当の子の顔。仲間になる前は、同じ絵を黒く塗ってシルエットにする")]
    [SerializeField]
    private Image keeperPortrait;

    [Tooltip("シルエットの色(仲間になる前の顔)")]
    [SerializeField]
    private Color silhouetteColor = new Color(0f, 0f, 0f, 0.92f);

    [Tooltip("担当の子の名前(仲間になる前は「未配属」)")]
    [SerializeField]
    private TMP_Text keeperLabel;

    [Header("改修")]
    [Tooltip("次のレベルへの費用(最大なら「最大」)")]
    [SerializeField]
    private TMP_Text costLabel;

    [Tooltip("次のレベルに要るパーツと、持っている数(要らなければ空)")]
    [SerializeField]
    private TMP_Text partLabel;

    [Tooltip("施設のレベルを上げるボタン(上げられない時は押せない)")]
    [SerializeField]
    private Button upgradeButton;

    [SerializeField]
    private Button backButton;

    /// <summary>
    /// Set only in OnEnable. A change to LabSelection while this screen is open does not show here
    /// until it is enabled again.
    /// </summary>
    private FacilityData facility;

    private void Awake()
    {
        // チュートリアルで強調する目印。
        if (effectLabel != null) TutorialAnchor.Mark(effectLabel, TutorialHighlightTarget.LabEffect);
        if (costLabel != null) TutorialAnchor.Mark(costLabel, TutorialHighlightTarget.LabCost);
        if (upgradeButton != null) TutorialAnchor.Mark(upgradeButton, TutorialHighlightTarget.LabUpgradeButton);
    }

    private void OnEnable()
    {
        Loc.OnLanguageChanged += Render;
        // Points and upgrade events go through handlers because they carry an argument that Render
        // does not take. Inventory and language events call Render directly.
        GameEvents.OnMetaPointsChanged += HandlePointsChanged;
        GameEvents.OnInventoryChanged += Render;
        GameEvents.OnFacilityUpgraded += HandleFacilityUpgraded;
        GameEvents.OnLabHideoutTextureChanged += HandleTextureChanged;

        if (upgradeButton != null)
        {
            // Listeners are added on enable and removed on disable, so reopening the screen never
            // stacks clicks.
            upgradeButton.onClick.AddListener(HandleUpgradeClicked);
        }
        if (backButton != null)
        {
            backButton.onClick.AddListener(HandleBackClicked);
        }

        // The choice is read on every enable, because the lab screen sets it just before this
        // screen is requested.
        facility = LabSelection.Facility;

        if (stage != null)
        {
            // Open is counted by the stage, so the room stays up while the lab screen hands over
            // to this one.
            stage.Open();
            if (facility != null)
            {
                stage.LookAtStation(facility.Id);
            }
            // A texture change raised while this screen was hidden was never received.
            HandleTextureChanged(stage.Texture);
        }

        // Runs after the stage is opened and the texture is set, so the first frame already shows
        // the chosen facility.
        Render();
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;
        GameEvents.OnMetaPointsChanged -= HandlePointsChanged;
        GameEvents.OnInventoryChanged -= Render;
        GameEvents.OnFacilityUpgraded -= HandleFacilityUpgraded;
        GameEvents.OnLabHideoutTextureChanged -= HandleTextureChanged;

        if (upgradeButton != null)
        {
            upgradeButton.onClick.RemoveListener(HandleUpgradeClicked);
        }
        if (backButton != null)
        {
            backButton.onClick.RemoveListener(HandleBackClicked);
        }

        if (stage != null)
        {
            // Pairs with the Open in OnEnable, so the stage's count returns to where it was before
            // this screen opened.
            stage.Close();
        }
    }

    private void Render()
    {
        Color fg = theme != null ? theme.AccentColor : Color.yellow;
        Color subtext = theme != null ? theme.SubTextColor : Color.gray;
        Color warn = theme != null ? theme.DangerColor : Color.red;

        // With nothing chosen the screen stays empty and cannot upgrade.
        if (facility == null)
        {
            SetText(nameLabel, string.Empty);
            SetText(subLabel, string.Empty);
            SetText(levelLabel, string.Empty);
            SetText(descLabel, string.Empty);
            SetText(boostLabel, string.Empty);
            SetText(effectLabel, string.Empty);
            SetText(costLabel, string.Empty);
            SetText(partLabel, string.Empty);
            // With nothing chosen, the hotkey line is hidden and the button cannot be pressed.
            if (hotkeyLabel != null) hotkeyLabel.gameObject.SetActive(false);
            if (upgradeButton != null) upgradeButton.interactable = false;
            return;
        }

        int level = FacilityService.GetLevel(facility);
        // With a MaxLevel of 5: level 0 shows the none form with 5, level 5 shows the max form
        // with 5, and level 2 shows 2 of 5. Level 0 is checked first.
        bool isMax = FacilityService.IsMaxLevel(facility);

        SetText(nameLabel, Loc.Get(facility.NameKey));
        SetText(subLabel, Loc.Get(facility.SubKey));
        SetText(descLabel, Loc.Get(facility.DescKey));

        // Same forms as the lab list's card: none with the maximum, the maximum alone, or the
        // level out of the maximum.
        SetText(levelLabel, level <= 0
            ? Loc.Get("lab.level_none", facility.MaxLevel)
            : isMax
                ? Loc.Get("lab.level_max", level)
                : Loc.Get("lab.level", level, facility.MaxLevel));

        string boostKey = FacilityService.GetBoostKey(facility);
        // Loc.Has keeps facilities that have no boost text blank, instead of showing whatever
        // Loc.Get returns for a missing key.
        SetText(boostLabel, Loc.Has(boostKey) ? Loc.Get(boostKey) : string.Empty);
        if (hotkeyLabel != null)
        {
            bool hasKey = !string.IsNullOrEmpty(facility.HotkeyLabel);
            hotkeyLabel.gameObject.SetActive(hasKey);
            hotkeyLabel.text = hasKey ? facility.HotkeyLabel : string.Empty;
        }

        // The compare table also carries the lock text, in the danger colour.
        SetText(effectLabel, FacilityEffectText.BuildCompareTable(facility, fg, subtext, warn));

        // RenderKeeper and RenderCost read the facility field, so they run only after the null
        // case has returned above.
        RenderKeeper();
        RenderCost(isMax, warn);

        if (upgradeButton != null)
        {
            // The button's state comes from CanUpgrade, while the coloured numbers only show which
            // requirement falls short.
            upgradeButton.interactable = FacilityService.CanUpgrade(facility, catalog);
        }
    }

    /// <summary>費用と、要るパーツ。足りない数は危険の色で出す。</summary>
    private void RenderCost(bool isMax, Color warn)
    {
        SaveData data = SaveManager.Data;
        int cost = FacilityService.GetNextCost(facility);
        // -1 means there is no next step: the level is maxed or its row is missing.
        if (isMax || cost < 0)
        {
            SetText(costLabel, Loc.Get("lab.max"));
            SetText(partLabel, string.Empty);
            return;
        }

        int points = data.MetaPoints;
        // With a cost of 300 and 120 points, "120" is drawn in the danger colour; at 300 points or
        // more it stays plain.
        string pointsText = points >= cost ? points.ToString() : Colored(points.ToString(), warn);
        SetText(costLabel, Loc.Get("lab.order.cost", cost, pointsText));

        // When no part is required for the next level, the part line stays empty.
        if (!FacilityService.TryGetRequiredPart(facility, catalog, out UpgradePartData part, out int count))
        {
            SetText(partLabel, string.Empty);
            return;
        }
        int owned = data.GetItemCount(part.Id);
        ItemCatalog items = catalog != null ? catalog.ItemCatalog : null;
        string partName = items != null ? items.GetDisplayName(part) : part.Id;
        // Owning 1 of 3 required parts shows "1" in the danger colour beside the 3.
        string ownedText = owned >= count ? owned.ToString() : Colored(owned.ToString(), warn);
        SetText(partLabel, Loc.Get("upgrade.part_need", partName, ownedText, count));
    }

    /// <summary>
    /// 担当の子の顔と名前。仲間になる前は顔をシルエットの色で塗り、名前は「未配属」にする。
    /// </summary>
    private void RenderKeeper()
    {
        UnitData keeper = facility.Keeper;
        // A keeper can exist without being assigned. The portrait then shows that keeper's sprite
        // in the silhouette colour. When there is no keeper, the portrait is turned off.
        bool assigned = FacilityService.IsKeeperAssigned(facility);

        if (keeperPortrait != null)
        {
            Sprite sprite = keeper != null ? keeper.Portrait : null;
            keeperPortrait.sprite = sprite;
            keeperPortrait.enabled = sprite != null;
            keeperPortrait.color = assigned ? Color.white : silhouetteColor;
        }
        if (keeperLabel != null)
        {
            // The character name key is preferred, and the unit's name key is used when it is
            // empty.
            keeperLabel.text = assigned
                ? Loc.Get(string.IsNullOrEmpty(keeper.CharacterNameKey) ? keeper.NameKey : keeper.CharacterNameKey)
                : Loc.Get("lab.keeper.none");
        }
    }

    private void HandleUpgradeClicked()
    {
        // FacilityService checks the lock, points and parts again, so a stale button cannot spend
        // anything. A success raises FacilityUpgraded, which re-renders this screen.
        if (facility != null && FacilityService.TryUpgrade(facility, catalog))
        {
            GameEvents.RaiseSoundRequested(SoundId.FacilityUpgrade);
            return;
        }
        // The redraw after a failure brings the button and labels back in line with
        // FacilityService's own recheck.
        GameEvents.RaiseSoundRequested(SoundId.Error);
        Render();
    }

    private void HandleBackClicked()
    {
        // The navigator decides where back leads, from the screen tree.
        GameEvents.RaiseHomeBackRequested();
    }

    private void HandlePointsChanged(int points)
    {
        // The point total passed in is ignored, because Render reads the current value from
        // SaveManager.
        Render();
    }

    private void HandleFacilityUpgraded(FacilityData upgraded)
    {
        // Any facility's upgrade redraws this screen, not only the one shown here.
        Render();
    }

    private void HandleTextureChanged(RenderTexture texture)
    {
        if (view != null)
        {
            view.texture = texture;
            // A RawImage without a texture draws as plain white, so it is hidden instead.
            view.enabled = texture != null;
        }
    }

    private static void SetText(TMP_Text label, string text)
    {
        if (label != null)
        {
            label.text = text;
        }
    }

    private static string Colored(string text, Color color)
    {
        // ToHtmlStringRGB leaves out alpha, so pure red gives "<color=#FF0000>…</color>" as a TMP
        // rich-text tag.
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
    }
}
