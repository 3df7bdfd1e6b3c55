/*
 * Builds one floating stats panel and fills it either from a unit's data for a launch card or from
 * a unit already on the field, then positions it on screen. Create builds the whole child
 * hierarchy once through Build and leaves it inactive. Show fills the rows from UnitData and
 * upgrade multipliers, then anchors the panel above a card; LateUpdate keeps re-placing it there
 * until Hide or ShowLive clears the anchor. ShowLive fills the rows from a live Unit and its skill
 * runner, then places the panel beside a pointer position with MoveTo. Both paths set row
 * visibility and text first, then call Open, and only then position the panel, because positioning
 * reads the rebuilt size.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// 出撃カード・配置ユニット・配置中の敵の上に出るステータス小窓。
// TMP_Text.ForceMeshUpdate を使わず、常に text/fontSize を設定してから
// LayoutRebuilder する(Unity6 の TMP レイアウトスタックで detect loop を避ける)。
public class UnitTooltip : MonoBehaviour
{
    /// <summary>
    /// The width is fixed. The height comes from the ContentSizeFitter and the preferred sizes of
    /// the visible rows.
    /// </summary>
    private const float Width = 480f;
    private const float Padding = 18f;
    private const float Gap = 8f;
    /// <summary>
    /// This value has two uses: the world-scaled gap between the card's top edge and the panel, and
    /// the line spacing of the stats text.
    /// </summary>
    private const float AboveCard = 12f;
    private const float NameFontSize = 26f;
    private const float BodyFontSize = 20f;
    private const float DetailFontSize = 18f;
    private const float HpBarHeight = 6f;
    /// <summary>
    /// This is used with overrideSorting on the panel's own Canvas, so the panel draws above
    /// canvases that have a lower order.
    /// </summary>
    private const int SortingOrder = 120;
    /// <summary>
    /// This is the offset from the pointer in canvas units. MoveTo multiplies it by the panel's
    /// lossy scale before comparing it with screen pixels.
    /// </summary>
    private static readonly Vector2 LiveOffset = new Vector2(28f, 20f);

    private UiTheme theme;
    private RectTransform rect;
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI statusText;
    private GameObject hpRow;
    private TextMeshProUGUI hpText;
    private Image hpFill;
    private TextMeshProUGUI statsText;
    private GameObject skillDivider;
    private TextMeshProUGUI skillNameText;
    private TextMeshProUGUI skillDescText;
    private TextMeshProUGUI skillDetailText;
    private GameObject footerDivider;
    private TextMeshProUGUI costText;
    /// <summary>
    /// This is a shared buffer for GetWorldCorners, which fills it as bottom-left, top-left,
    /// top-right and bottom-right. PlaceAbove reuses it for the card and then for the panel.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// This is non-null only while the panel is showing a card from Show. LateUpdate follows it,
    /// and Hide and ShowLive reset it to null.
    /// </summary>
    private RectTransform anchorCard;
    /// <summary>
    /// This builder is reused across calls, and BuildStatus clears it each time.
    /// </summary>
    private readonly StringBuilder statusBuilder = new StringBuilder();

    /// <summary>
    /// This is the only path here that sets theme and every row reference. theme may be null, and
    /// every colour lookup then falls back to a fixed colour.
    /// </summary>
    public static UnitTooltip Create(Transform parent, UiTheme theme, TMP_FontAsset font)
    {
        var go = new GameObject("UnitTooltip", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var tip = go.AddComponent<UnitTooltip>();
        tip.theme = theme;
        tip.Build(font);
        go.SetActive(false);
        return tip;
    }

    // Launcher の出撃カード用。card の真上に出す。
    public void Show(UnitData unit, int cost, int count, int limit, RectTransform card)
    {
        // When the data or the card is missing, the panel closes instead of showing old content.
        if (unit == null || unit.AllyStats == null || card == null)
        {
            Hide();
            return;
        }

        // Card mode never shows status tags or an HP bar. It shows base stats scaled by the same
        // multipliers a deployed unit would get.
        nameText.text = BuildName(unit);
        statusText.gameObject.SetActive(false);
        hpRow.SetActive(false);
        statsText.gameObject.SetActive(true);

        UnitStats stats = unit.AllyStats;
        float att, speed, range;
        GetAllyMultipliers(unit, out att, out speed, out range);
        // This makes two cells per line, with the second cell starting at the 50% tab stop. For
        // example, HP 120 and an attack of 10 × 1.32 become "HP 120", then "Attack 13.2" in the
        // right column.
        statsText.text =
            Cell("stats.hp", Format(stats.MaxHp)) + "<pos=50%>"
            + Cell("upgrade.attack", Format(stats.Attack * att)) + "\n"
            + Cell("stats.interval", Loc.Get("stats.seconds", Format(stats.AttackInterval * speed))) + "<pos=50%>"
            + Cell("upgrade.range", Loc.Get("stats.meters", Format(stats.Range * range)));

        UnitSkillData skill = unit.AllySkill;
        // Card mode passes true so the skill description row is shown. ShowLive hides that row.
        SetSkillVisible(skill != null, true);
        if (skill != null)
        {
            skillNameText.text = SkillTitle(skill);
            skillDescText.text = Loc.Get(skill.DescriptionKey);
            skillDetailText.text = UnitSkillStatsText.BuildFor(unit, skill);
        }

        string countText = Loc.Get("card.count", count, limit);
        // When the card is at its limit or over it, the count turns the theme's danger colour. For
        // example, count 3 with limit 3 is tinted. With limit 0, countText is never used, because
        // the ability cost text is chosen instead.
        if (limit > 0 && count >= limit && theme != null)
        {
            countText = "<color=#" + ColorUtility.ToHtmlStringRGB(theme.DangerColor) + ">" + countText + "</color>";
        }

        footerDivider.SetActive(true);
        costText.gameObject.SetActive(true);
        costText.text = limit > 0
            ? Loc.Get("unit.tip.cost", cost, countText)
            : Loc.Get("ability.tip.cost", cost);

        // The anchor is set before Open, and PlaceAbove runs after it. PlaceAbove reads the
        // panel's world corners, which are only correct after the forced layout rebuild in Open.
        anchorCard = card;
        Open();
        PlaceAbove(card);
    }

    // 配置中の味方・敵の上に出す。screenPoint はポインタ位置(px)。
    public void ShowLive(Unit unit, UnitSkillRunner skillRunner, Vector2 screenPoint, string removeHint = null)
    {
        if (unit == null || unit.Data == null)
        {
            Hide();
            return;
        }

        // Clearing the anchor stops LateUpdate from pulling the panel back onto a previous card.
        anchorCard = null;
        nameText.text = BuildName(unit.Data);

        // 味方だけ、右クリックで撤退する操作説明の行を下に足す。
        bool showRemoveHint = !string.IsNullOrEmpty(removeHint);
        footerDivider.SetActive(showRemoveHint);
        costText.gameObject.SetActive(showRemoveHint);
        if (showRemoveHint)
        {
            Color hintColor = theme != null ? theme.ActionColor : Color.magenta;
            costText.text = "<color=#" + ColorUtility.ToHtmlStringRGB(hintColor) + ">" + removeHint + "</color>";
        }

        // A dead unit gets only a fallen tag and a description. SetSkillVisible shows the divider
        // and the description, and then the skill name and detail rows are hidden one by one. The
        // description row is reused for the fallen text.
        if (unit.IsDead)
        {
            statusText.gameObject.SetActive(true);
            statusText.text = Tag(Loc.Get("unit.tip.fallen"), theme != null ? theme.DangerColor : Color.red);
            hpRow.SetActive(false);
            statsText.gameObject.SetActive(false);
            SetSkillVisible(true, true);
            skillNameText.gameObject.SetActive(false);
            skillDetailText.gameObject.SetActive(false);
            skillDescText.text = Loc.Get("unit.tip.fallen_desc");

            Open();
            MoveTo(screenPoint);
            return;
        }

        string status = BuildStatus(unit);
        // The status row collapses out of the layout when the unit has no stun, disable or barrier
        // flags.
        statusText.gameObject.SetActive(status.Length > 0);
        statusText.text = status;

        hpRow.SetActive(true);
        // The divisor is clamped to at least 1 so the ratio never divides by zero. The text rounds
        // both values up. For example, 37.2 of 80 shows "38/80" with a ratio of about 0.47, which
        // picks the blended colour.
        float maxHp = Mathf.Max(1f, unit.MaxHp);
        hpText.text = Cell("stats.hp", Loc.Get("card.count",
            Mathf.CeilToInt(unit.CurrentHp), Mathf.CeilToInt(unit.MaxHp)));
        UiRuntimeKit.SetBarRatio(hpFill, unit.CurrentHp / maxHp);
        hpFill.color = HpColor(unit.CurrentHp / maxHp);

        statsText.gameObject.SetActive(true);
        statsText.text =
            Cell("upgrade.attack", Format(unit.CurrentAttack)) + "<pos=50%>"
            + Cell("stats.interval", Loc.Get("stats.seconds", Format(unit.CurrentAttackInterval))) + "\n"
            + Cell("upgrade.range", Loc.Get("stats.meters", Format(unit.AttackRange)));

        // Live mode shows no description. The detail row shows the cooldown, rounded up, or ready.
        // A remaining time of 2.3 s shows 3, while 0.04 s is under the 0.05 threshold and shows
        // ready.
        UnitSkillData skill = skillRunner != null ? skillRunner.Skill : null;
        SetSkillVisible(skill != null, false);
        if (skill != null)
        {
            skillNameText.text = SkillTitle(skill);
            float remaining = skillRunner.CooldownRemaining;
            skillDetailText.text = remaining > 0.05f
                ? Loc.Get("unit.tip.skill_wait", Mathf.CeilToInt(remaining))
                : Loc.Get("unit.tip.skill_ready");
        }

        Open();
        MoveTo(screenPoint);
    }

    /// <summary>
    /// The panel's pivot is its bottom-left corner, and position is compared with Screen.width and
    /// height, so coordinates are treated as pixels. The panel first goes right of and above the
    /// pointer. It flips to the left or below if it would leave the screen, then is clamped to at
    /// least 0. For example, a pointer at x 1700 on a 1920 screen at scale 1 gives 1728 + 480 &gt;
    /// 1920, so x becomes 1700 − 28 − 480 = 1192.
    /// </summary>
    public void MoveTo(Vector2 screenPoint)
    {
        float scale = rect.lossyScale.x > 0f ? rect.lossyScale.x : 1f;
        Vector2 size = rect.rect.size * scale;
        Vector2 offset = LiveOffset * scale;

        float x = screenPoint.x + offset.x;
        if (x + size.x > Screen.width) x = screenPoint.x - offset.x - size.x;
        float y = screenPoint.y + offset.y;
        if (y + size.y > Screen.height) y = screenPoint.y - offset.y - size.y;

        rect.position = new Vector3(Mathf.Max(0f, x), Mathf.Max(0f, y), 0f);
    }

    /// <summary>
    /// The anchor is always cleared, and SetActive is called only when the panel is actually
    /// active.
    /// </summary>
    public void Hide()
    {
        anchorCard = null;
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This runs only while the panel is active. Re-placing the panel every frame keeps it on the
    /// card if the card moves.
    /// </summary>
    private void LateUpdate()
    {
        if (anchorCard != null)
        {
            PlaceAbove(anchorCard);
        }
    }

    /// <summary>
    /// Moving the panel to the last sibling draws it over its siblings. The immediate rebuild makes
    /// rect.rect.size match the new text in the same frame, before MoveTo or PlaceAbove measure it.
    /// </summary>
    private void Open()
    {
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
    }

    /// <summary>
    /// When a grade ratio exists, a grade label is appended, coloured by the tier that
    /// GradeStyleTable gives for that ratio.
    /// </summary>
    private static string BuildName(UnitData unit)
    {
        string name = Loc.GetDisplayName(unit);
        if (GradeBadgeView.TryGetGradeRatio(unit, out float ratio))
        {
            Color color = GradeStyleTable.Get().GetTier(ratio).color;
            name += "  <color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + GradeBadgeView.GetGradeLabel(ratio) + "</color>";
        }

        return name;
    }

    /// <summary>
    /// This returns an empty string when no flag is set. Tags appear in the order stunned,
    /// disabled, barrier, separated by three spaces. For example, a stunned unit with a barrier
    /// gives "[ stunned ]   [ barrier ]".
    /// </summary>
    private string BuildStatus(Unit unit)
    {
        statusBuilder.Clear();
        Color danger = theme != null ? theme.DangerColor : Color.red;
        Color ok = theme != null ? theme.OkColor : Color.green;

        if (unit.IsStunned) AppendTag(Loc.Get("unit.tip.stunned"), danger);
        if (unit.IsAttackDisabled) AppendTag(Loc.Get("unit.tip.disabled"), danger);
        if (unit.HasBarrier) AppendTag(Loc.Get("unit.tip.barrier"), ok);

        return statusBuilder.ToString();
    }

    private void AppendTag(string label, Color color)
    {
        if (statusBuilder.Length > 0) statusBuilder.Append("   ");
        statusBuilder.Append(Tag(label, color));
    }

    private static string Tag(string label, Color color)
    {
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">[ " + label + " ]</color>";
    }

    /// <summary>
    /// A ratio of 0.25 or less uses the danger colour. A ratio of 0.5 or less uses the midpoint
    /// between danger and accent. Anything higher uses accent. With no theme, the bar is always
    /// white.
    /// </summary>
    private Color HpColor(float ratio)
    {
        if (theme == null) return Color.white;
        if (ratio <= 0.25f) return theme.DangerColor;
        if (ratio <= 0.5f) return Color.Lerp(theme.DangerColor, theme.AccentColor, 0.5f);
        return theme.AccentColor;
    }

    /// <summary>
    /// A cell is a label in the sub-text colour followed by a bold value. The fixed grey hex is
    /// used when there is no theme.
    /// </summary>
    private string Cell(string labelKey, string value)
    {
        string sub = theme != null ? ColorUtility.ToHtmlStringRGB(theme.SubTextColor) : "BFBFBF";
        return "<color=#" + sub + ">" + Loc.Get(labelKey) + "</color> <b>" + value + "</b>";
    }

    private string SkillTitle(UnitSkillData skill)
    {
        string sub = theme != null ? ColorUtility.ToHtmlStringRGB(theme.SubTextColor) : "BFBFBF";
        return "<color=#" + sub + ">" + Loc.Get("skill.title") + "</color>  " + Loc.Get(skill.NameKey);
    }

    /// <summary>
    /// The description row shows only when both flags are true. The other three skill rows follow
    /// visible alone.
    /// </summary>
    private void SetSkillVisible(bool visible, bool withDescription)
    {
        skillDivider.SetActive(visible);
        skillNameText.gameObject.SetActive(visible);
        skillDescText.gameObject.SetActive(visible && withDescription);
        skillDetailText.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Each factor starts at 1, and the factors are multiplied in order: save-file upgrades,
    /// equipped weapon, run buffs, then, for range only, the weather multiplier. Upgrades apply
    /// only when both the upgrade table and a save entry for the unit exist. For example, a 1.2
    /// upgrade × 1.1 weapon × 1.0 buff gives 1.32. The interval factor scales attack seconds, so
    /// below 1 means faster attacks.
    /// </summary>
    private static void GetAllyMultipliers(UnitData unit, out float attack, out float interval, out float range)
    {
        attack = 1f;
        interval = 1f;
        range = 1f;

        MetaUpgradeData table = unit.AllyUpgradeData;
        UnitUpgradeEntry entry = SaveManager.Data.FindUpgrade(unit.Id);
        if (table != null && entry != null)
        {
            attack = table.GetAttackMultiplier(entry.AttackLevel);
            interval = table.GetAttackIntervalMultiplier(entry.AttackSpeedLevel);
            range = table.GetRangeMultiplier(entry.RangeLevel);
        }

        // 武器の補正も掛ける。
        ItemCatalog catalog = RunState.ItemCatalog;
        if (unit.CanEquipWeapon && catalog != null && WeaponEquipService.TryGetEquipped(unit.Id, out _))
        {
            WeaponEquipService.GetMultipliers(unit.Id, catalog, out float weaponAttack, out float weaponIntervalRate, out float weaponRangeRate);
            attack *= weaponAttack;
            interval *= weaponIntervalRate;
            range *= weaponRangeRate;
        }

        // 出撃カードに出す数値も、場に出した時の数値と同じにする。
        attack *= RunBuffs.AttackMultiplier;
        interval *= RunBuffs.AttackIntervalMultiplier;
        range *= RunBuffs.RangeMultiplier * WeatherRangeModifier.AllyMultiplier;
    }

    // カードの真上。右へはみ出す分だけ押し戻す。
    private void PlaceAbove(RectTransform card)
    {
        card.GetWorldCorners(corners);
        Vector3 topLeft = corners[1];
        float scale = rect.lossyScale.x > 0f ? rect.lossyScale.x : 1f;

        // 窓の左下を、カードの上辺の左端に合わせると窓が上へ広がる。
        rect.position = topLeft + new Vector3(0f, AboveCard * scale, 0f);
        rect.GetWorldCorners(corners);
        float overflow = corners[2].x - Screen.width;
        if (overflow > 0f)
        {
            rect.position -= new Vector3(overflow, 0f, 0f);
        }
    }

    /// <summary>
    /// The panel is anchored at the centre with a bottom-left pivot. Its width is fixed, and its
    /// height follows the vertical layout through the size fitter. Rows stack in creation order:
    /// name, status, HP, stats, skill divider, skill name, description, detail, footer divider,
    /// cost.
    /// </summary>
    private void Build(TMP_FontAsset font)
    {
        rect = (RectTransform)transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0f, 0f);
        rect.sizeDelta = new Vector2(Width, 0f);

        var canvas = gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = SortingOrder;

        var background = gameObject.AddComponent<Image>();
        background.color = theme != null ? theme.InstrumentPanelColor : new Color(0.06f, 0.06f, 0.07f, 0.95f);
        UiRuntimeKit.StyleInstrumentPanel(background, theme, true, 0.96f);

        var layout = gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset((int)Padding, (int)Padding, (int)Padding, (int)Padding);
        layout.spacing = Gap;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var fitter = gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Color textColor = theme != null ? theme.TextColor : Color.white;
        Color subColor = theme != null ? theme.SubTextColor : new Color(0.75f, 0.75f, 0.75f);
        Color accent = theme != null ? theme.AccentColor : new Color(1f, 0.7f, 0.2f);

        nameText = CreateText("Name", font, NameFontSize, textColor, transform);
        nameText.fontStyle = FontStyles.Bold;
        statusText = CreateText("Status", font, DetailFontSize, textColor, transform);
        statusText.fontStyle = FontStyles.Bold;

        var hp = new GameObject("Hp", typeof(RectTransform));
        hp.transform.SetParent(transform, false);
        hpRow = hp;
        var hpLayout = hp.AddComponent<VerticalLayoutGroup>();
        hpLayout.spacing = 4f;
        hpLayout.childControlWidth = true;
        hpLayout.childControlHeight = true;
        hpLayout.childForceExpandWidth = true;
        hpLayout.childForceExpandHeight = false;
        hpText = CreateText("Text", font, BodyFontSize, textColor, hp.transform);
        // The bar's height comes from a LayoutElement because the HP row's layout controls its
        // children's heights.
        hpFill = UiRuntimeKit.CreateBar("Bar", hp.transform, accent, out RectTransform hpRect);
        hpRect.gameObject.AddComponent<LayoutElement>().preferredHeight = HpBarHeight;

        statsText = CreateText("Stats", font, BodyFontSize, textColor, transform);
        statsText.lineSpacing = AboveCard;

        var skillLine = UiRuntimeKit.CreateImage("Divider", transform, null, UiRuntimeKit.WithAlpha(subColor, 0.4f));
        skillLine.gameObject.AddComponent<LayoutElement>().preferredHeight = 2f;
        skillDivider = skillLine.gameObject;

        skillNameText = CreateText("SkillName", font, BodyFontSize, accent, transform);
        skillNameText.fontStyle = FontStyles.Bold;
        skillDescText = CreateText("SkillDescription", font, BodyFontSize, textColor, transform);
        skillDetailText = CreateText("SkillDetail", font, DetailFontSize, accent, transform);

        var footerLine = UiRuntimeKit.CreateImage("FooterDivider", transform, null, UiRuntimeKit.WithAlpha(subColor, 0.4f));
        footerLine.gameObject.AddComponent<LayoutElement>().preferredHeight = 2f;
        footerDivider = footerLine.gameObject;

        costText = CreateText("Cost", font, BodyFontSize, subColor, transform);

        // 表示用の TextMeshProUGUI は Raycast を受けない。
        foreach (Graphic graphic in GetComponentsInChildren<Graphic>(true))
        {
            graphic.raycastTarget = false;
        }
    }

    /// <summary>
    /// A null font keeps TextMeshPro's default font asset. Wrapping is on, so long text grows the
    /// row's preferred height instead of widening the panel.
    /// </summary>
    private static TextMeshProUGUI CreateText(string name, TMP_FontAsset font, float size, Color color, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// This keeps up to two decimals and drops trailing zeros, using the current culture's decimal
    /// separator. For example, 1.5 gives "1.5", 2.0 gives "2" and 0.333 gives "0.33".
    /// </summary>
    private static string Format(float value)
    {
        return value.ToString("0.##");
    }
}
