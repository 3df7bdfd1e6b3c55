/*
 * Builds and drives an overlay window for saving to and loading from four slots, where slot 0 is
 * the autosave and slots 1 to 3 are manual. Create builds the whole widget tree once in code and
 * hides it. Open sets the mode, then Refresh redraws every row from SaveManager.GetSlotInfo.
 * Clicking a row only opens a shared confirmation dialog that remembers the slot in pendingSlot.
 * HandleYes then performs the save or load and shows a timed notice. A language change re-runs
 * Refresh so that every label is fetched again through Loc.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// セーブ・ロード画面。ゲーム画面を残したまま上に重ねる窓で、セーブとロードの 2 タブを持つ。
///
/// <para>
/// 各行には保存日時・進んでいた章の名前・プレイ時間・最も好感度が高かったキャラの立ち絵を出し、
/// 行全体を当たり判定にする。
/// </para>
/// </summary>
public class SaveSlotPanel : MonoBehaviour
{
    // ---------------------------------------------------------------- レイアウト

    private const int SortingOrder = 450;

    /// <summary>
    /// Sizes are in canvas units for the scaler that Build sets up, and row and header positions
    /// are computed from them. For example, the top of slot n sits at HeaderHeight + Padding +
    /// (RowHeight + RowGap) * n below the window top, so slot 0 is at 248 and slot 3 at 770.
    /// </summary>
    private const float Padding = 48f;
    private const float HeaderHeight = 200f;
    private const float RowHeight = 160f;
    private const float RowGap = 14f;
    private const float PortraitSize = 128f;
    private const float AccentWidth = 6f;
    /// <summary>
    /// Counted against Time.unscaledTime, so the notice still disappears while the game is paused.
    /// </summary>
    private const float NoticeSeconds = 2.2f;

    private const string DateFormat = "yyyy/MM/dd HH:mm";

    /// <summary>
    /// Rows, the divider and the notice are all WindowSize.x minus two paddings wide, which is 1224
    /// units.
    /// </summary>
    private static readonly Vector2 WindowSize = new Vector2(1320f, 1040f);
    private static readonly Vector2 TabSize = new Vector2(220f, 58f);
    private static readonly Vector2 SmallButtonSize = new Vector2(180f, 56f);

    private static readonly Vector2 DialogSize = new Vector2(860f, 380f);
    private static readonly Vector2 DialogButtonSize = new Vector2(260f, 70f);

    // ---------------------------------------------------------------- 色

    private static readonly Color FallbackText = new Color(0.92f, 0.93f, 0.95f, 1f);
    /// <summary>
    /// These are used only when theme is null, via Themed.
    /// </summary>
    private static readonly Color FallbackSub = new Color(0.60f, 0.62f, 0.66f, 1f);
    private static readonly Color FallbackSelect = new Color(0.36f, 0.62f, 0.95f, 1f);
    private static readonly Color FallbackPanel = new Color(0.075f, 0.082f, 0.095f, 1f);
    private static readonly Color FallbackPanelLight = new Color(0.13f, 0.14f, 0.16f, 0.96f);
    private static readonly Color FallbackPrimary = new Color(0.62f, 0.12f, 0.12f, 1f);

    // ---------------------------------------------------------------- 状態

    private UiTheme theme;
    private TMP_FontAsset font;

    /// <summary>
    /// Both are replaced on every Open. allowSave decides the title and whether the tabs are shown,
    /// and afterLoad runs only after a successful load.
    /// </summary>
    private bool allowSave;
    private Action afterLoad;

    /// <summary>
    /// キャラの解決表。窓を開くたびに捨て、最初に引いたときに名簿から組み立てる。
    /// </summary>
    private Dictionary<string, UnitData> unitsById;

    /// <summary>
    /// root is the canvas child, not this component's own GameObject. Hiding root therefore leaves
    /// this object active, so Update keeps running and checks IsOpen.
    /// </summary>
    private GameObject root;
    private TMP_Text titleText;
    private TMP_Text subText;
    private TMP_Text closeLabel;
    private TMP_Text noticeText;

    // 通知テキストを消す時刻(実時間)。
    private float noticeUntil;

    // ---------------------------------------------------------------- 部品(Build が作る)

    private Mode mode = Mode.Load;

    // タブ。0 = セーブ、1 = ロード。
    private readonly Button[] tabButtons = new Button[2];
    private readonly TMP_Text[] tabLabels = new TMP_Text[2];
    private readonly Image[] tabMarks = new Image[2];

    private readonly List<SlotRow> rows = new List<SlotRow>();

    // 確認ダイアログ。1 枚を使い回す。
    private GameObject dialog;
    private TMP_Text dialogText;
    private TMP_Text dialogYesLabel;
    private TMP_Text dialogNoLabel;
    private Button dialogNo;
    /// <summary>
    /// -1 means no confirmation is pending. HideDialog resets it every time the dialog closes.
    /// </summary>
    private int pendingSlot = -1;

    // ---------------------------------------------------------------- 公開

    public bool IsOpen => root != null && root.activeSelf;

    /// <summary>
    /// 最後に窓を閉じたフレーム番号。
    /// </summary>
    public int LastClosedFrame { get; private set; } = -1;

    /// <summary>
    /// The panel is usable right after this returns: all widgets exist and root is inactive until
    /// Open is called.
    /// </summary>
    public static SaveSlotPanel Create(Transform parent, UiTheme theme, TMP_FontAsset font)
    {
        var go = new GameObject("SaveSlotPanel");
        go.transform.SetParent(parent, false);

        var panel = go.AddComponent<SaveSlotPanel>();
        panel.theme = theme;
        // The explicit font wins, then the theme font. If both are null, Build still tries to
        // borrow the font of any text in the scene.
        panel.font = font != null ? font : (theme != null ? theme.Font : null);
        panel.Build();
        panel.root.SetActive(false);
        return panel;
    }

    /// <summary>
    /// AddComponent runs OnEnable before Build, so this subscription exists while root is still
    /// null. That is why Refresh begins with a null check.
    /// </summary>
    private void OnEnable() => Loc.OnLanguageChanged += Refresh;

    private void OnDisable() => Loc.OnLanguageChanged -= Refresh;

    /// <summary>
    /// セーブ・ロードの窓を開く。
    /// <para>
    /// onLoaded は読み込みが成功したあとに呼ぶ。canSave が偽ならロードだけを出す。
    /// </para>
    /// </summary>
    public void Open(bool canSave, Action onLoaded)
    {
        allowSave = canSave;
        afterLoad = onLoaded;
        // Without save permission the panel is forced into Load mode, because the tabs that could
        // switch it are hidden.
        mode = canSave ? Mode.Save : Mode.Load;
        // The unit lookup is dropped here so that FindUnit rebuilds it from the roster on first
        // use after each Open.
        unitsById = null;

        root.SetActive(true);

        HideDialog();
        // Setting the deadline to 0 makes Update hide any notice left from the previous session on
        // the first open frame.
        noticeUntil = 0f;
        Refresh();

        Debug.Log($"[セーブ] セーブ・ロードの窓を開きました({(canSave ? "セーブとロード" : "ロードだけ")})。");
    }

    public void Close()
    {
        // Calling this while already closed does nothing, so LastClosedFrame is not overwritten.
        if (!IsOpen)
        {
            return;
        }

        HideDialog();
        root.SetActive(false);
        // This records the frame on which the window was closed.
        LastClosedFrame = Time.frameCount;
        // Clearing the EventSystem selection keeps it from still pointing at a button under the
        // now hidden canvas.
        ClearSelection();
    }

    // ---------------------------------------------------------------- 更新

    private void Update()
    {
        if (!IsOpen)
        {
            return;
        }

        // Keyboard.current is null when no keyboard is present, and then only the notice timer
        // runs.
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb != null && kb.escapeKey.wasPressedThisFrame)
        {
            // ダイアログが開いていれば先にそちらを閉じる。
            if (dialog.activeSelf)
            {
                HideDialog();
            }
            else
            {
                Close();
            }
            // Returning here skips the notice check for this frame; it runs again on the next one.
            return;
        }

        // 通知は実時間で数えて消す(Time.timeScale の影響を受けない)。
        if (noticeText.gameObject.activeSelf && Time.unscaledTime >= noticeUntil)
        {
            noticeText.gameObject.SetActive(false);
        }
    }

    // ---------------------------------------------------------------- 表示

    private void Refresh()
    {
        if (root == null)
        {
            return;
        }

        titleText.text = Loc.Get(allowSave ? "save.title" : "save.title_load");
        subText.text = Loc.Get("save.sub");
        closeLabel.text = Loc.Get("save.close");

        dialogYesLabel.text = Loc.Get("common.yes");
        dialogNoLabel.text = Loc.Get("common.no");

        // タブは allowSave が立っているときだけ出す。
        for (var i = 0; i < tabButtons.Length; i++)
        {
            // In load-only mode both tabs are hidden, but their labels and marks are still
            // updated.
            tabButtons[i].gameObject.SetActive(allowSave);
            tabLabels[i].text = Loc.Get(i == 0 ? "save.tab.save" : "save.tab.load");

            // This comparison relies on the Mode values matching tab indices: Save is 0 and Load
            // is 1.
            var selected = (int)mode == i;
            tabLabels[i].color = selected ? SelectColor : SubColor;
            tabMarks[i].enabled = selected;
        }

        foreach (var row in rows)
        {
            RenderRow(row);
        }
    }

    private void RenderRow(SlotRow row)
    {
        // Slot info is read again on every refresh, so rows show whatever SaveManager currently
        // reports.
        var info = SaveManager.GetSlotInfo(row.Slot);
        var isAuto = row.Slot == 0;
        var hasData = info.Exists && !info.IsBroken;

        // Manual slots are shown with two digits, so slot 3 appears as 03. Slot 0 always uses the
        // autosave label.
        row.Tag.text = isAuto
            ? Loc.Get("save.slot.auto")
            : Loc.Get("save.slot.manual", row.Slot.ToString("00"));

        if (!info.Exists)
        {
            row.Date.text = Loc.Get("save.slot.empty");
            row.Detail.text = string.Empty;
        }
        else if (info.IsBroken)
        {
            row.Date.text = Loc.Get("save.slot.broken");
            row.Detail.text = string.Empty;
        }
        else
        {
            // 日付の無いデータは日付欄に代わりの文言を出す。
            row.Date.text = info.SavedAtLocal.HasValue
                ? info.SavedAtLocal.Value.ToString(DateFormat)
                : Loc.Get("save.slot.no_date");

            // ChapterIndex is clamped to 0..4 before forming the key, so 7 reads save.chapter.4
            // and -1 reads save.chapter.0. MetaPoints use N0 grouping, for example 12345 becomes
            // 12,345 in an English culture.
            row.Detail.text = Loc.Get(
                "save.slot.detail",
                Loc.Get("save.chapter." + Mathf.Clamp(info.ChapterIndex, 0, 4)),
                SaveManager.FormatPlayTime(info.PlaySeconds),
                info.MetaPoints.ToString("N0"));
        }

        // Empty and broken slots dim the date line, which holds their status text.
        row.Date.color = hasData ? TextColor : SubColor;

        // 中身の無いスロットには立ち絵を出さない。
        var unit = hasData ? FindUnit(info.TopAffectionUnitId) : null;
        // The portrait is hidden whenever no sprite resolves: no data, an empty id, an unknown id
        // or a unit without a portrait.
        row.Portrait.sprite = unit != null ? unit.Portrait : null;
        row.Portrait.enabled = row.Portrait.sprite != null;

        // ロードは中身のあるスロットだけ。セーブは自動保存以外のどこへでも書ける。
        var selectable = mode == Mode.Save ? !isAuto : hasData;
        // In Save mode slots 1 to 3 can be clicked even when they are empty or broken. In Load
        // mode only slots whose data exists and is not broken can be clicked.
        row.Button.interactable = selectable;
        // Unselectable rows show the accent in the sub colour at 40% alpha.
        row.Accent.color = selectable ? SelectColor : UiRuntimeKit.WithAlpha(SubColor, 0.4f);

        // セーブ中は自動保存スロットに注記を出す。
        row.Note.text = mode == Mode.Save && isAuto
            ? Loc.Get("save.slot.auto_note")
            : string.Empty;
    }

    private UnitData FindUnit(string unitId)
    {
        // An empty id returns null without building the lookup.
        if (string.IsNullOrEmpty(unitId))
        {
            return null;
        }

        // The table is built once per Open. If the catalog or its ForceConfig is missing, it stays
        // empty but not null, so it is not rebuilt until the next Open.
        if (unitsById == null)
        {
            unitsById = new Dictionary<string, UnitData>();
            var catalog = StoryCatalog.Get();
            var config = catalog != null ? catalog.ForceConfig : null;
            if (config != null)
            {
                foreach (var unit in config.BuildRoster())
                {
                    if (unit != null && !string.IsNullOrEmpty(unit.Id))
                    {
                        // Entries with a null unit or an empty id are skipped. On duplicate ids
                        // the later roster entry replaces the earlier one.
                        unitsById[unit.Id] = unit;
                    }
                }
            }
        }

        // Returns null for any id that is not in the roster.
        return unitsById.TryGetValue(unitId, out var found) ? found : null;
    }

    // ---------------------------------------------------------------- 操作

    private void SelectMode(Mode next)
    {
        // Switching tabs drops any pending confirmation, so a slot chosen under one mode cannot be
        // confirmed under the other.
        mode = next;
        HideDialog();
        Refresh();
    }

    private void HandleRowClicked(int slot)
    {
        // A broken slot still counts as existing here, so saving onto it asks with the overwrite
        // wording rather than the empty-slot wording.
        var info = SaveManager.GetSlotInfo(slot);
        var name = GetSlotName(slot);

        dialogText.text = mode == Mode.Save
            ? Loc.Get(info.Exists ? "save.confirm.save" : "save.confirm.save_empty", name)
            : Loc.Get("save.confirm.load", name);

        // The slot is kept until HandleYes or HideDialog. The buttons carry no slot of their own.
        pendingSlot = slot;
        dialog.SetActive(true);
        // Focus starts on No, so pressing submit right away cancels instead of overwriting or
        // loading.
        Select(dialogNo.gameObject);
    }

    private void HandleYes()
    {
        // The slot must be copied first, because HideDialog resets pendingSlot to -1.
        var slot = pendingSlot;
        HideDialog();

        // 対象のスロットが正しくなければ何もしない。
        if (!SaveManager.IsValidSlot(slot))
        {
            return;
        }

        if (mode == Mode.Save)
        {
            // After a save, success or failure, Refresh redraws the row so it shows the new date
            // and chapter.
            var saved = SaveManager.SaveToSlot(slot);
            ShowNotice(saved
                ? Loc.Get("save.done.save", GetSlotName(slot))
                : Loc.Get("save.failed"));
            Refresh();
            return;
        }

        // A failed load leaves the window open and shows the failure notice.
        if (!SaveManager.LoadFromSlot(slot))
        {
            ShowNotice(Loc.Get("save.failed"));
            Refresh();
            return;
        }

        // The window is closed before afterLoad runs, so the callback already sees IsOpen as
        // false.
        Close();
        afterLoad?.Invoke();
    }

    private void HideDialog()
    {
        // Null-checked because Open and Close can call this before the dialog exists.
        pendingSlot = -1;
        if (dialog != null)
        {
            dialog.SetActive(false);
        }
    }

    private void ShowNotice(string message)
    {
        noticeText.text = message;
        noticeText.gameObject.SetActive(true);
        // Calling this again before the time runs out replaces the text and restarts the 2.2
        // second countdown.
        noticeUntil = Time.unscaledTime + NoticeSeconds;
    }

    /// <summary>
    /// The slot number is passed unformatted, unlike the 00 format used for the row tag.
    /// </summary>
    private static string GetSlotName(int slot)
    {
        return slot == 0
            ? Loc.Get("save.name.auto")
            : Loc.Get("save.name.manual", slot);
    }

    // ---------------------------------------------------------------- 構築

    private void Build()
    {
        // If no font was found anywhere, texts keep the TextMeshPro default font, because
        // CreateText only assigns font when it is non-null.
        if (font == null)
        {
            var any = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (any != null)
            {
                font = any.font;
            }
        }

        var canvasGo = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasGo.transform.SetParent(transform, false);

        var canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // At 450 this overlay canvas draws above overlay canvases with a lower sortingOrder.
        canvas.sortingOrder = SortingOrder;

        UiRuntimeKit.SetupScaler(canvasGo.GetComponent<CanvasScaler>());
        // Everything below is a child of this canvas, so toggling root shows or hides the whole
        // panel, including the dialog.
        root = canvasGo;

        // 背景の暗化。窓の後ろでゲーム画面を暗くして、窓を主役にする。
        var dim = UiRuntimeKit.CreateImage("Dim", canvasGo.transform, null,
            Themed(t => t.DimColor, new Color(0f, 0f, 0f, 0.72f)));
        UiRuntimeKit.Stretch(dim.rectTransform, 0f);

        // 窓本体。
        var window = UiRuntimeKit.CreateImage("Window", canvasGo.transform, null,
            Themed(t => t.PanelColor, FallbackPanel));
        Place(window.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, WindowSize,
            new Vector2(0.5f, 0.5f));
        UiRuntimeKit.StylePanel(window, theme);

        var windowTf = window.transform;

        // 見出しの帯。
        var titleBar = UiRuntimeKit.CreateImage("TitleBar", windowTf,
            theme != null ? theme.BarSprite : null, SelectColor, false);
        titleBar.preserveAspect = false;    // 帯として引き伸ばしたいので設定を外す
        // The header pieces sit at fractions of HeaderHeight: the bar at 42 units, the title at 48
        // and the subtitle at 104 below the top.
        Place(titleBar.rectTransform, new Vector2(0f, 1f),
            new Vector2(Padding, -HeaderHeight * 0.21f), new Vector2(6f, 44f),
            new Vector2(0f, 1f));

        titleText = CreateText("Title", windowTf, 42f, TextColor, TextAlignmentOptions.MidlineLeft);
        titleText.fontStyle = FontStyles.Bold;
        Place(titleText.rectTransform, new Vector2(0f, 1f),
            new Vector2(Padding + 22f, -HeaderHeight * 0.24f), new Vector2(700f, 56f),
            new Vector2(0f, 1f));

        subText = CreateText("Sub", windowTf, 42f, SubColor, TextAlignmentOptions.MidlineLeft);
        UiRuntimeKit.StyleSubLabel(subText, theme, 42f);
        Place(subText.rectTransform, new Vector2(0f, 1f),
            new Vector2(Padding + 24f, -HeaderHeight * 0.52f), new Vector2(700f, 28f),
            new Vector2(0f, 1f));

        var closeButton = CreateButton("CloseButton", windowTf, SmallButtonSize, 26f,
            primary: false, out closeLabel);
        Place(closeButton.GetComponent<RectTransform>(), new Vector2(1f, 1f),
            new Vector2(-Padding, -HeaderHeight * 0.24f), SmallButtonSize, new Vector2(1f, 1f));
        closeButton.onClick.AddListener(Close);

        var divider = UiRuntimeKit.CreateDivider("Divider", windowTf, theme);
        // The divider sits at 144 units and the tabs at 168, both inside the 200-unit header.
        Place(divider.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, -144f),
            new Vector2(WindowSize.x - Padding * 2, 4f), new Vector2(0.5f, 1f));

        // タブ。
        for (var i = 0; i < tabButtons.Length; i++)
        {
            // tabMode and index are copied per iteration so each onClick lambda keeps its own tab.
            var tabMode = (Mode)i;
            var index = i;

            var button = CreateButton($"Tab{i}", windowTf, TabSize, 28f, primary: false,
                out tabLabels[i]);
            tabButtons[index] = button;
            // Tab i starts at x = 48 + i * 234, so the Load tab starts at 282.
            Place(button.GetComponent<RectTransform>(), new Vector2(0f, 1f),
                new Vector2(Padding + i * (TabSize.x + RowGap), -168f), TabSize,
                new Vector2(0f, 1f));
            button.onClick.AddListener(() => SelectMode(tabMode));

            // 選択中のタブの下に出す線。
            tabMarks[index] = UiRuntimeKit.CreateImage("Mark", button.transform, null, SelectColor, false);
            Place(tabMarks[index].rectTransform, new Vector2(0.5f, 0f),
                new Vector2(0f, -8f), new Vector2(TabSize.x - 30f, 4f), new Vector2(0.5f, 0.5f));
        }

        // スロット行。
        for (var i = 0; i <= 3; i++)
        {
            // Rows are built for slots 0 to 3, and each row's Slot stays fixed for the panel's
            // lifetime.
            rows.Add(CreateRow(windowTf, i));
        }

        noticeText = CreateText("Notice", windowTf, 28f, SelectColor, TextAlignmentOptions.Center);
        noticeText.fontStyle = FontStyles.Bold;
        // The notice is anchored to the window bottom, 28.8 units up, below the last row, which
        // ends 930 units down in a 1040-unit window.
        Place(noticeText.rectTransform, new Vector2(0.5f, 0f),
            new Vector2(0f, Padding * 0.6f), new Vector2(WindowSize.x - Padding * 2, 40f),
            new Vector2(0.5f, 0f));
        noticeText.gameObject.SetActive(false);

        // The dialog is built last under the canvas, so as a later sibling it draws on top of the
        // window.
        BuildDialog(canvasGo.transform);
    }

    private SlotRow CreateRow(Transform window, int slot)
    {
        var row = new SlotRow { Slot = slot };
        // For slot 2, y = -(200 + 48 + 174 * 2) = -596.
        var y = -(HeaderHeight + Padding + (RowHeight + RowGap) * slot);

        var image = UiRuntimeKit.CreateImage($"Slot{slot}", window, null, PanelLightColor);
        Place(image.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, y), new Vector2(WindowSize.x - Padding * 2, RowHeight),
            new Vector2(0.5f, 1f));

        // The row's own background image is the button, so the whole row responds to clicks.
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        UiRuntimeKit.StyleButton(button, image, theme);
        image.gameObject.AddComponent<UiClickSound>();

        // The slot number is copied into a local, and that local is what the click handler passes
        // to HandleRowClicked.
        var captured = slot;
        button.onClick.AddListener(() => HandleRowClicked(captured));
        row.Button = button;

        var tf = image.transform;

        // 行の左端の縦線。選べる行は選択色で出す。
        row.Accent = UiRuntimeKit.CreateImage("Accent", tf, null, SelectColor, false);
        Place(row.Accent.rectTransform, new Vector2(0f, 0.5f), Vector2.zero,
            new Vector2(AccentWidth, RowHeight), new Vector2(0f, 0.5f));

        // 立ち絵の置き場所を示す半透明の板。
        var frame = UiRuntimeKit.CreateImage("PortraitBack", tf, null,
            new Color(0f, 0f, 0f, 0.45f), false);
        // The portrait backing starts 24 units in, just past the 6-unit accent.
        var frameX = AccentWidth + 18f;
        Place(frame.rectTransform, new Vector2(0f, 0.5f), new Vector2(frameX, 0f),
            new Vector2(PortraitSize, PortraitSize), new Vector2(0f, 0.5f));

        row.Portrait = UiRuntimeKit.CreateImage("Portrait", frame.transform, null, Color.white, false);
        row.Portrait.preserveAspect = true;
        UiRuntimeKit.Stretch(row.Portrait.rectTransform, 0f);

        // The text column starts at x = 6 + 18 + 128 + 28 = 180 and is 1224 - 180 - 40 = 1004
        // units wide.
        var textX = frameX + PortraitSize + 28f;
        var textWidth = WindowSize.x - Padding * 2 - textX - 40f;

        row.Tag = CreateText("Tag", tf, 22f, SubColor, TextAlignmentOptions.TopLeft);
        row.Tag.fontStyle = FontStyles.Bold;
        row.Tag.characterSpacing = 8f;
        Place(row.Tag.rectTransform, new Vector2(0f, 1f),
            new Vector2(textX, -18f), new Vector2(textWidth, 30f), new Vector2(0f, 1f));

        row.Date = CreateText("Date", tf, 36f, TextColor, TextAlignmentOptions.MidlineLeft);
        row.Date.fontStyle = FontStyles.Bold;
        Place(row.Date.rectTransform, new Vector2(0f, 1f),
            new Vector2(textX, -50f), new Vector2(textWidth, 50f), new Vector2(0f, 1f));

        row.Detail = CreateText("Detail", tf, 26f, SubColor, TextAlignmentOptions.TopLeft);
        // Long chapter and playtime lines are cut with an ellipsis instead of wrapping into the
        // row below.
        row.Detail.textWrappingMode = TextWrappingModes.NoWrap;
        row.Detail.overflowMode = TextOverflowModes.Ellipsis;
        Place(row.Detail.rectTransform, new Vector2(0f, 1f),
            new Vector2(textX, -106f), new Vector2(textWidth, 36f), new Vector2(0f, 1f));

        row.Note = CreateText("Note", tf, 24f, SubColor, TextAlignmentOptions.MidlineRight);
        // The note is right-aligned, 32 units in from the row edge and vertically centred.
        Place(row.Note.rectTransform, new Vector2(1f, 0.5f),
            new Vector2(-32f, 0f), new Vector2(420f, 40f), new Vector2(1f, 0.5f));

        return row;
    }

    private void BuildDialog(Transform canvas)
    {
        var overlay = UiRuntimeKit.CreateImage("ConfirmDialog", canvas, null,
            new Color(0f, 0f, 0f, 0.55f));
        UiRuntimeKit.Stretch(overlay.rectTransform, 0f);
        // The dialog root is a full-screen dimming image, and hiding it hides the box as well.
        dialog = overlay.gameObject;

        var box = UiRuntimeKit.CreateImage("Box", overlay.transform, null,
            Themed(t => t.PanelColor, FallbackPanel));
        Place(box.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, DialogSize,
            new Vector2(0.5f, 0.5f));
        // The box uses the same panel colour as the window, styled with chamfer: false.
        UiRuntimeKit.StylePanel(box, theme, chamfer: false);

        dialogText = CreateText("Message", box.transform, 32f, TextColor,
            TextAlignmentOptions.Center);
        dialogText.textWrappingMode = TextWrappingModes.Normal;
        Place(dialogText.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, -40f), new Vector2(DialogSize.x - 80f, 180f), new Vector2(0.5f, 1f));

        var yes = CreateButton("YesButton", box.transform, DialogButtonSize, 30f,
            primary: true, out dialogYesLabel);
        Place(yes.GetComponent<RectTransform>(), new Vector2(0.5f, 0f),
            new Vector2(-DialogButtonSize.x * 0.5f - 16f, 40f), DialogButtonSize,
            new Vector2(0.5f, 0f));
        // Yes leads to HandleYes, while No only hides the dialog and clears pendingSlot.
        yes.onClick.AddListener(HandleYes);

        dialogNo = CreateButton("NoButton", box.transform, DialogButtonSize, 30f,
            primary: false, out dialogNoLabel);
        Place(dialogNo.GetComponent<RectTransform>(), new Vector2(0.5f, 0f),
            new Vector2(DialogButtonSize.x * 0.5f + 16f, 40f), DialogButtonSize,
            new Vector2(0.5f, 0f));
        dialogNo.onClick.AddListener(HideDialog);

        // 左右で行き来できるように明示する。
        yes.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnLeft = dialogNo,
            selectOnRight = dialogNo,
        };
        // Each button points to the other on both sides, so left or right always toggles between
        // the two.
        dialogNo.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnLeft = yes,
            selectOnRight = yes,
        };

        // The dialog starts hidden and is shown only by HandleRowClicked.
        dialog.SetActive(false);
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color,
        TextAlignmentOptions alignment)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);

        var text = go.GetComponent<TextMeshProUGUI>();
        // When font is null, the component keeps its default TextMeshPro font.
        if (font != null)
        {
            text.font = font;
        }
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        // Text never takes raycasts, so clicks on a label reach the row or button image beneath
        // it.
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return text;
    }

    private Button CreateButton(string name, Transform parent, Vector2 size, float fontSize,
        bool primary, out TMP_Text label)
    {
        var image = UiRuntimeKit.CreateImage(name, parent, null,
            primary ? Themed(t => t.PrimaryButtonColor, FallbackPrimary) : PanelLightColor);
        // Place later sets sizeDelta again together with anchors, so this size matters only for
        // buttons that are not placed.
        image.rectTransform.sizeDelta = size;

        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        image.gameObject.AddComponent<UiClickSound>();

        label = CreateText("Label", image.transform, fontSize, TextColor,
            TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);

        if (primary)
        {
            UiRuntimeKit.StylePrimaryButton(button, image, label, theme);
        }
        else
        {
            UiRuntimeKit.StyleButton(button, image, theme);
            // The label is moved to the last child so it draws above any children that StyleButton
            // may have added to the button image.
            label.transform.SetAsLastSibling();
        }

        return button;
    }

    // ---------------------------------------------------------------- 部品

    private Color TextColor => Themed(t => t.TextColor, FallbackText);
    /// <summary>
    /// These colour properties are read again on every access, so they follow the current theme and
    /// fall back when theme is null.
    /// </summary>
    private Color SubColor => Themed(t => t.SubTextColor, FallbackSub);
    private Color SelectColor => Themed(t => t.SelectColor, FallbackSelect);
    private Color PanelLightColor => Themed(t => t.PanelLightColor, FallbackPanelLight);

    // ---------------------------------------------------------------- 共通

    private Color Themed(Func<UiTheme, Color> pick, Color fallback)
    {
        // The pick function is never called with a null theme.
        return theme != null ? pick(theme) : fallback;
    }

    /// <summary>
    /// Without an EventSystem this does nothing, including the deselect done by ClearSelection.
    /// </summary>
    private static void Select(GameObject target)
    {
        if (UnityEngine.EventSystems.EventSystem.current != null)
        {
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(target);
        }
    }

    private static void ClearSelection()
    {
        Select(null);
    }

    /// <summary>
    /// A single anchor point is used for both anchorMin and anchorMax, so sizeDelta is the absolute
    /// size and anchoredPosition is an offset from that point.
    /// </summary>
    private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size,
        Vector2 pivot)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// Holds the widgets of one row so that RenderRow can redraw a slot without searching the
    /// hierarchy.
    /// </summary>
    private class SlotRow
    {
        public int Slot;
        public Button Button;
        public Image Accent;
        public Image Portrait;
        public TMP_Text Tag;
        public TMP_Text Date;
        public TMP_Text Detail;
        public TMP_Text Note;
    }

    // 値はタブの並び順と同じ。
    private enum Mode
    {
        /// <summary>
        /// These values double as indices into tabButtons, tabLabels and tabMarks.
        /// </summary>
        Save = 0,
        Load = 1,
    }
}
