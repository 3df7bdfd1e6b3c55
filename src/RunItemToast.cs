/*
 * Shows short-lived notices stacked at the right of the screen when the run raises item drop,
 * weapon drop, bounty, black-market or defection-resisted events. Create attaches the component,
 * stores the theme and calls Build, which makes an overlay canvas holding a vertical list. Every
 * handler turns its event into a text and a color and passes them to ShowText. ShowText keeps at
 * most three rows in entries by evicting the oldest, and starts a HideLater coroutine per row that
 * waits, fades the row's CanvasGroup, then removes and destroys it.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 拾取零件/武器及局内事件（悬赏、黑市、策反抵抗）时在画面右侧闪一下提示，带稀有度色条，3 秒后淡出（计划 F7-3）。
/// 纯反馈层——只订阅 GameEvents，不碰战斗。
/// 文本走 Loc，零件/武器名走 ItemCatalog。
/// 与 RunLootHud 同一套写法：自建画布。
/// </summary>
public class RunItemToast : MonoBehaviour
{
    /// <summary>
    /// Offsets the list's top-right corner 20 units left of and 60 units above an anchor at the
    /// middle of the screen's right edge.
    /// </summary>
    private static readonly Vector2 ListPosition = new Vector2(-20f, 60f);
    private const float EntryWidth = 360f;
    private const float FontSize = 22f;
    private const float ToastAlpha = 0.9f;
    private const int MaxEntries = 3;
    /// <summary>
    /// Both durations run in unscaled real time, so notices still expire while the game is paused
    /// or slowed.
    /// </summary>
    private const float ShowSeconds = 3f;
    private const float FadeSeconds = 0.4f;

    private RectTransform list;
    private TMP_FontAsset font;
    private UiTheme theme;
    /// <summary>
    /// Rows in display order, oldest first. ShowText evicts from index 0, and HideLater removes
    /// each row as it expires.
    /// </summary>
    private readonly List<GameObject> entries = new List<GameObject>();

    /// <summary>
    /// The theme is assigned before Build because Build reads it for the font. With a null theme,
    /// every color falls back to the hard-coded values.
    /// </summary>
    public static RunItemToast Create(UiTheme theme = null)
    {
        GameObject go = new GameObject("RunItemToast");
        RunItemToast toast = go.AddComponent<RunItemToast>();
        toast.theme = theme;
        toast.Build();
        return toast;
    }

    /// <summary>
    /// AddComponent in Create runs this before Build, so handlers are subscribed while list is
    /// still null. Their list guards make them do nothing until Build has run. The events are
    /// static, so OnDisable must remove each handler again.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnRunItemDropped += HandleDropped;
        GameEvents.OnRunWeaponDropped += HandleWeaponDropped;
        GameEvents.OnRunBountySpawned += HandleBountySpawned;
        GameEvents.OnRunBountyDefeated += HandleBountyDefeated;
        GameEvents.OnRunBountyLootLost += HandleBountyLootLost;
        GameEvents.OnRunBlackMarketPurchased += HandleBlackMarketPurchased;
        GameEvents.OnAlliesDefectResisted += HandleDefectResisted;
    }

    private void OnDisable()
    {
        GameEvents.OnRunItemDropped -= HandleDropped;
        GameEvents.OnRunWeaponDropped -= HandleWeaponDropped;
        GameEvents.OnRunBountySpawned -= HandleBountySpawned;
        GameEvents.OnRunBountyDefeated -= HandleBountyDefeated;
        GameEvents.OnRunBountyLootLost -= HandleBountyLootLost;
        GameEvents.OnRunBlackMarketPurchased -= HandleBlackMarketPurchased;
        GameEvents.OnAlliesDefectResisted -= HandleDefectResisted;
    }

    private void HandleDefectResisted(DefenseBase defenseBase, int count)
    {
        ShowText(Loc.Get("run.toast.defect_resisted", count), theme != null ? theme.OkColor : new Color(0.45f, 0.85f, 0.45f, 1f));
    }

    private void HandleDropped(UpgradePartData part)
    {
        if (part == null || list == null)
        {
            return;
        }
        ItemCatalog catalog = RunState.ItemCatalog;
        // Without a catalog, the raw Id and white are used, so a drop still produces a notice.
        string name = catalog != null ? catalog.GetDisplayName(part) : part.Id;
        Color color = catalog != null ? catalog.GetRarityColor(part.Rarity) : Color.white;
        Show("run.toast.part", name, color);
    }

    private void HandleWeaponDropped(WeaponInstance weapon)
    {
        if (weapon == null || list == null)
        {
            return;
        }
        ItemCatalog catalog = RunState.ItemCatalog;
        string name = catalog != null ? catalog.GetWeaponDisplayName(weapon) : weapon.WeaponId;
        Color color = catalog != null ? catalog.GetRarityColor(weapon.Rarity) : Color.white;
        Show("run.toast.weapon", name, color);
    }

    private void HandleBountySpawned(Unit unit)
    {
        ShowText(Loc.Get("run.toast.bounty_spawned"), theme != null ? theme.DangerColor : new Color(1f, 0.3f, 0.25f, 1f));
    }

    private void HandleBountyDefeated(RunEventData data)
    {
        ShowText(Loc.Get("run.toast.bounty_defeated"), theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f));
    }

    private void HandleBountyLootLost(int amount)
    {
        ShowText(Loc.Get("run.toast.bounty_loot_lost", amount), theme != null ? theme.DangerColor : new Color(1f, 0.3f, 0.25f, 1f));
    }

    private void HandleBlackMarketPurchased(int cost)
    {
        ShowText(Loc.Get("run.toast.market_bought", cost), theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f));
    }

    private void Show(string key, string name, Color color)
    {
        // Wraps the name in a TextMeshPro color tag built from the color's RGB hex and passes it
        // as the argument for the Loc key. For example, white gives "<color=#FFFFFF>name</color>".
        // The same color also tints the row's side bar.
        ShowText(Loc.Get(key, "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + name + "</color>"), color);
    }

    private void ShowText(string text, Color color)
    {
        if (list == null)
        {
            return;
        }

        // With MaxEntries at 3, a fourth notice destroys the oldest row first. That row's
        // HideLater keeps running, but once the destroyed row compares equal to null, the
        // coroutine skips both the fade and the removal.
        while (entries.Count >= MaxEntries)
        {
            Destroy(entries[0]);
            entries.RemoveAt(0);
        }

        GameObject entry = CreateEntry(text, color);
        entries.Add(entry);
        // The coroutine runs on this component, so destroying the toast or deactivating its object
        // stops all pending fades.
        StartCoroutine(HideLater(entry));
    }

    private IEnumerator HideLater(GameObject entry)
    {
        yield return new WaitForSecondsRealtime(ShowSeconds);

        // A row destroyed meanwhile yields a null group, which ends the loop at once. Alpha falls
        // linearly from 1 over 0.4 s; at t = 0.2 s it is 1 - 0.2 / 0.4 = 0.5.
        CanvasGroup group = entry != null ? entry.GetComponent<CanvasGroup>() : null;
        for (float t = 0f; t < FadeSeconds && group != null; t += Time.unscaledDeltaTime)
        {
            group.alpha = 1f - t / FadeSeconds;
            yield return null;
        }

        if (entry != null)
        {
            // Remove does nothing if ShowText already evicted the row.
            entries.Remove(entry);
            Destroy(entry);
        }
    }

    /// <summary>
    /// Builds one row: a themed panel with a CanvasGroup for HideLater, laid out horizontally as a
    /// 6-unit rarity bar and a label. A left padding of 0 keeps the bar flush with the panel edge.
    /// The label's flexible width takes the rest: 360 - 12 - 6 - 10 = 332 units. Forced height
    /// expansion stretches the bar to the full row height.
    /// </summary>
    private GameObject CreateEntry(string text, Color rarityColor)
    {
        Image panel = UiRuntimeKit.CreateImage("Entry", list, null, theme != null ? theme.PanelColor : new Color(0.075f, 0.082f, 0.095f, 0.86f), false);
        UiRuntimeKit.StyleInstrumentPanel(panel, theme, false, ToastAlpha);
        panel.gameObject.AddComponent<CanvasGroup>();

        // 仪表框是不参与排版的装饰（越界也无所谓）：忽略布局，面板尺寸交给下面的 LayoutElement
        Transform framedElement = panel.transform.Find("Frame");
        if (framedElement != null)
        {
            framedElement.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        HorizontalLayoutGroup layout = panel.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(0, 12, 4, 4);
        layout.spacing = 10f;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        panel.gameObject.AddComponent<LayoutElement>().preferredWidth = EntryWidth;

        Image bar = UiRuntimeKit.CreateImage("RarityBar", panel.transform, null, rarityColor, false);
        bar.gameObject.AddComponent<LayoutElement>().preferredWidth = 6f;

        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(panel.transform, false);
        TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            label.font = font;
        }
        label.fontSize = FontSize;
        label.color = theme != null ? theme.TextColor : new Color(0.92f, 0.93f, 0.95f, 1f);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.raycastTarget = false;
        label.text = text;
        LayoutElement labelLayout = labelObject.AddComponent<LayoutElement>();
        labelLayout.flexibleWidth = 1f;

        return panel.gameObject;
    }

    private void Build()
    {
        font = theme != null ? theme.Font : null;
        // If the theme gives no font, any TMP_Text already in the scene, inactive ones included,
        // lends its font. If neither exists, the TextMeshPro default stays.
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

        GameObject listObject = new GameObject("List", typeof(RectTransform));
        listObject.transform.SetParent(canvasObject.transform, false);
        list = listObject.GetComponent<RectTransform>();
        list.anchorMin = new Vector2(1f, 0.5f);
        list.anchorMax = new Vector2(1f, 0.5f);
        // The pivot is at the top and the ContentSizeFitter below sizes the height to the rows. So
        // the list keeps its top edge fixed and grows downward, and the initial height of 10 is
        // only a starting value.
        list.pivot = new Vector2(1f, 1f);
        list.anchoredPosition = ListPosition;
        list.sizeDelta = new Vector2(EntryWidth, 10f);

        VerticalLayoutGroup layout = listObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 4f;
        layout.childAlignment = TextAnchor.UpperRight;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        listObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }
}
