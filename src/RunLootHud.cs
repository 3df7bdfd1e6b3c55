/*
 * Shows a top-right panel with this run's unsecured memory points and, when present, lines for
 * boss shards, parts, weapons and buffs, read straight from RunLoot, RunBossShards, RunItems and
 * RunBuffs. HandleChanged rebuilds a full text and a one-line folded text whenever RunLootChanged
 * fires, the language changes, or Build finishes. ApplyText then shows one of the two, depending
 * on the fold state reported by HudPhaseFold.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 局内实时 HUD（计划 F7）：未结算回忆点 / Boss 碎片 / 零件数 / 武器数 / 增益摘要。
///
/// 行为：
/// - 完全自建画布；
/// - 点标头可折叠为一行；
/// - 随场景切换会被销毁。
/// </summary>
public class RunLootHud : MonoBehaviour
{
    /// <summary>
    /// Puts the panel's top-right corner 20 units left of and 78 units below the screen's top-right
    /// corner.
    /// </summary>
    private static readonly Vector2 PanelPosition = new Vector2(-20f, -78f);
    private const float PanelWidth = 360f;
    private const float LabelFontSize = 22f;
    private const float HeadingFontSize = 15f;

    private TMP_Text label;
    private TMP_Text heading;
    private GameObject divider;
    private HudPhaseFold fold;
    /// <summary>
    /// Last state reported by the fold component; false until the first report, so the panel starts
    /// expanded.
    /// </summary>
    private bool folded;
    private UiTheme theme;

    /// <summary>展开态全文与折叠态单行（回忆点 + 其余类别计数，见 HandleChanged）。</summary>
    private string fullText = "";
    private string compactText = "";

    public static RunLootHud Create(UiTheme theme = null)
    {
        GameObject go = new GameObject("RunLootHud");
        RunLootHud hud = go.AddComponent<RunLootHud>();
        hud.theme = theme;
        hud.Build();
        return hud;
    }

    /// <summary>
    /// This runs during AddComponent, before Build, so HandleChanged finds label null and does
    /// nothing until Build has created it.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnRunLootChanged += HandleChanged;
        Loc.OnLanguageChanged += Refresh;
    }

    private void OnDisable()
    {
        GameEvents.OnRunLootChanged -= HandleChanged;
        Loc.OnLanguageChanged -= Refresh;
    }

    /// <summary>
    /// The fold subscription is made in Build, not in OnEnable, so it is released only here.
    /// </summary>
    private void OnDestroy()
    {
        if (fold != null)
        {
            fold.OnFoldChanged -= HandleFoldChanged;
        }
    }

    /// <summary>v0.3.15：点标头折叠/展开；折叠时只留一行，并隐藏分隔线。</summary>
    private void HandleFoldChanged(bool isFolded)
    {
        folded = isFolded;
        ApplyText();
    }

    private void ApplyText()
    {
        if (label != null)
        {
            label.text = folded ? compactText : fullText;
        }

        if (divider != null)
        {
            divider.SetActive(!folded);
        }
    }

    /// <summary>
    /// The heading is localized only here and in Build; the body is rebuilt from the current
    /// RunLoot values.
    /// </summary>
    private void Refresh()
    {
        if (heading != null)
        {
            heading.text = Loc.Get("sub.loot") + " //";
        }
        HandleChanged(RunLoot.Unsecured, RunLoot.Secured);
    }

    /// <summary>
    /// label.text serves as a scratch buffer while lines are appended. The result is copied into
    /// fullText, and then ApplyText may swap in compactText. itemKinds counts categories, not
    /// items, so two shards plus five parts give "+2".
    /// </summary>
    private void HandleChanged(int unsecured, int secured)
    {
        if (label != null)
        {
            string unsecuredText = Loc.Get("run.hud.unsecured", unsecured);
            label.text = unsecuredText;

            int itemKinds = 0;
            Color? itemRarityColor = null;
            int shards = RunBossShards.TotalCount;
            if (shards > 0)
            {
                label.text += "\n" + Loc.Get("run.hud.shards", shards);
                itemKinds++;
            }

            int parts = RunItems.TotalCount;
            if (parts > 0)
            {
                // v0.3.23：数量随最高稀有度变色——高稀有度一眼可辨（计划 F7 B1/B2）
                string partsText = parts.ToString();
                ItemCatalog catalog = RunState.ItemCatalog;
                // The highest part rarity colors the parts count and becomes the first choice for
                // the folded count's color.
                if (catalog != null && RunItems.TryGetHighestRarity(out ItemRarity highest))
                {
                    partsText = "<color=#" + ColorUtility.ToHtmlStringRGB(catalog.GetRarityColor(highest)) + ">" + partsText + "</color>";
                    itemRarityColor = catalog.GetRarityColor(highest);
                }
                label.text += "\n" + Loc.Get("run.hud.parts", partsText);
                itemKinds++;
            }

            int weapons = RunItems.WeaponCount;
            // v0.3.21：本局带出的武器实例（留袋，撤离才算带出；死亡全丢）
            if (weapons > 0)
            {
                string weaponsText = weapons.ToString();
                ItemCatalog catalog = RunState.ItemCatalog;
                if (catalog != null && RunItems.TryGetHighestWeaponRarity(out ItemRarity highestWeapon))
                {
                    weaponsText = "<color=#" + ColorUtility.ToHtmlStringRGB(catalog.GetRarityColor(highestWeapon)) + ">" + weaponsText + "</color>";
                    // 折叠计数只用一种颜色：取零件与武器中的最高稀有度
                    RunItems.TryGetHighestRarity(out ItemRarity highestPart);
                    // Weapons take over the folded color when no parts are bagged or their top
                    // rarity is strictly higher. On a tie, the part color stays.
                    if (parts == 0 || highestWeapon > highestPart)
                    {
                        itemRarityColor = catalog.GetRarityColor(highestWeapon);
                    }
                }
                label.text += "\n" + Loc.Get("run.hud.weapons", weaponsText);
                itemKinds++;
            }

            string buffSummary = RunBuffs.BuildSummary();
            if (buffSummary.Length > 0)
            {
                label.text += "\n" + buffSummary;
                itemKinds++;
            }

            fullText = label.text;
            // 折叠态仅一行：回忆点，其余有几类就附计数
            compactText = unsecuredText;
            if (itemKinds > 0)
            {
                // With no rarity color, for example only shards or buffs, the count uses the
                // theme's secondary text color or a grey fallback.
                Color countColor = itemRarityColor.HasValue ? itemRarityColor.Value : (theme != null ? theme.SubTextColor : new Color(0.7f, 0.72f, 0.75f, 1f));
                compactText += "  <color=#" + ColorUtility.ToHtmlStringRGB(countColor) + ">+" + itemKinds + "</color>";
            }

            ApplyText();
        }
    }

    private void Build()
    {
        TMP_FontAsset font = theme != null ? theme.Font : null;
        TMP_Text existing = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
        if (font == null && existing != null)
        {
            font = existing.font;
        }

        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 150;

        CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
        UiRuntimeKit.SetupScaler(scaler);

        // Anchor and pivot both sit at the top right, so that corner stays fixed. The
        // ContentSizeFitter below then sizes the height to the lines, making the panel grow
        // downward; 100 is only a starting height.
        Image panel = UiRuntimeKit.CreateImage("Panel", canvasObject.transform, null, theme != null ? theme.PanelColor : new Color(0.075f, 0.082f, 0.095f, 0.86f), false);
        UiRuntimeKit.StyleInstrumentPanel(panel, theme, false, -1f);
        RectTransform rect = panel.rectTransform;
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = PanelPosition;
        rect.sizeDelta = new Vector2(PanelWidth, 100f);

        VerticalLayoutGroup layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(14, 12, 8, 10);
        layout.spacing = 2f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // 唯一一个金色字段：分区标题（计划 01 §HUD）。
        Color accent = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f);
        heading = CreateText("Heading", panel.transform, font, HeadingFontSize);
        heading.fontStyle = FontStyles.Bold;
        heading.characterSpacing = 6f;
        heading.color = accent;
        heading.text = Loc.Get("sub.loot") + " //";

        Image dividerImage = UiRuntimeKit.CreateImage("Divider", panel.transform, null, UiRuntimeKit.WithAlpha(accent, 0.3f), false);
        dividerImage.gameObject.AddComponent<LayoutElement>().preferredHeight = 1f;
        divider = dividerImage.gameObject;

        label = CreateText("Label", panel.transform, font, LabelFontSize);
        label.color = theme != null ? theme.TextColor : new Color(0.92f, 0.93f, 0.95f, 1f);
        // Normal wrapping lets long localized lines break within the panel's width instead of
        // running past it.
        label.textWrappingMode = TextWrappingModes.Normal;

        fold = panel.gameObject.AddComponent<HudPhaseFold>();
        fold.UseAsSignal(rect);
        fold.OnFoldChanged += HandleFoldChanged;

        // Fills the label once from the current state, since no RunLootChanged may arrive before
        // the panel first draws.
        HandleChanged(RunLoot.Unsecured, RunLoot.Secured);
    }

    private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);
        TextMeshProUGUI text = obj.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }
        text.fontSize = size;
        text.alignment = TextAlignmentOptions.TopLeft;
        // Texts never take pointer raycasts themselves.
        text.raycastTarget = false;
        return text;
    }
}
