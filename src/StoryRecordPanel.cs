/*
 * Builds and drives a full-screen story record overlay with four tabs: endings, event history,
 * affection and bond memories. Create builds the canvas once through Build and hides it, and Open
 * shows it and calls Render. Render refreshes the labels and then destroys and rebuilds every list
 * row for the current tab. Row buttons call back into ShowNextHint, owner.Replay or
 * OpenBondViewer. The only state kept between renders is the current tab and the hintLevels
 * dictionary, which Open empties, so revealed hints last only until the screen is opened again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>記録の画面。
/// 「エンド一覧/イベント履歴/好感度/絆の思い出」の4タブ。見ていないエンドは伏せて、ヒントを段階的に開ける。</summary>
public class StoryRecordPanel : MonoBehaviour
{
    /// <summary>
    /// Sorting order of the overlay canvas; canvases with a lower order draw underneath it.
    /// </summary>
    private const int SortingOrder = 390;
    private const float Padding = 40f;
    private const float HelpButtonGap = 14f;
    private const float RowHeight = 100f;
    /// <summary>
    /// Number of characters Excerpt keeps before it appends an ellipsis.
    /// </summary>
    private const int ExcerptLength = 46;
    private const float SummaryWidth = 360f;
    private const float GuideHeight = 520f;
    /// <summary>
    /// Hint levels step 0 → 1 → 2. Seen endings are treated as level 2, so they always show their
    /// full condition.
    /// </summary>
    private const int HintLevelNone = 0;
    private const int HintLevelHint = 1;
    private const int HintLevelCondition = 2;

    private static readonly Vector2 WindowSize = new Vector2(1500f, 960f);
    private static readonly Vector2 TabSize = new Vector2(250f, 56f);
    private static readonly Vector2 SmallButtonSize = new Vector2(170f, 52f);
    private static readonly Vector2 HintButtonSize = new Vector2(200f, 52f);
    private static readonly Color FallbackText = new Color(0.92f, 0.93f, 0.95f, 1f);
    private static readonly Color FallbackSub = new Color(0.6f, 0.62f, 0.66f, 1f);
    private static readonly Color FallbackAccent = new Color(0.94f, 0.64f, 0.23f, 1f);
    private static readonly Color FallbackPanel = new Color(0.075f, 0.082f, 0.095f, 1f);

    private enum Tab { Endings, Events, Affection, Bond }

    private StoryCatalog catalog;
    private StoryHomeDirector owner;
    private UiTheme theme;
    private TMP_FontAsset font;
    private GameObject root;
    private TMP_Text titleText;
    private TMP_Text closeLabel;
    /// <summary>
    /// Indexed by (int)Tab. Build and Render loop over tabLabels.Length, so both arrays must stay
    /// the same size as the Tab enum.
    /// </summary>
    private readonly TMP_Text[] tabLabels = new TMP_Text[4];
    private readonly Image[] tabMarks = new Image[4];
    /// <summary>
    /// Revealed hint level for each unseen ending. A missing key means HintLevelNone.
    /// </summary>
    private readonly Dictionary<StoryEnding, int> hintLevels = new Dictionary<StoryEnding, int>();
    private TMP_Text summaryText;
    private RectTransform list;
    private ScrollRect scroll;
    /// <summary>
    /// Starts at Endings, the enum's zero value. Open does not reset it, so reopening returns to
    /// the last tab shown.
    /// </summary>
    private Tab current;

    /// <summary>
    /// Stays false until Build has assigned root. Only the child canvas is toggled, never this
    /// component's own GameObject.
    /// </summary>
    public bool IsOpen => root != null && root.activeSelf;

    /// <summary>舞台を組む。</summary>
    public static StoryRecordPanel Create(StoryCatalog catalog, StoryHomeDirector owner)
    {
        // Build must run before root is touched. The panel GameObject stays active, so Update and
        // the language subscription stay live while the canvas is hidden.
        var popup = new GameObject("StoryRecordPanel").AddComponent<StoryRecordPanel>();
        popup.catalog = catalog;
        popup.owner = owner;
        // A null theme makes every colour come from the Fallback constants through Themed.
        popup.theme = catalog != null ? catalog.UiTheme : null;
        popup.Build();
        popup.root.SetActive(false);
        return popup;
    }

    private void OnEnable()
    {
        // Paired with the removal in OnDisable so the static event never keeps a destroyed panel
        // alive.
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    public void Open()
    {
        root.SetActive(true);
        // Re-hides every hint on each open, even when Open is called while already open.
        hintLevels.Clear();
        Render();
        Debug.Log($"[ストーリー] 記録の画面を開きました(見たエンド {StoryProgress.SeenEndingCount}/6)。", this);
        GameEvents.RaiseHomePopupOpened(HomeGuideTopic.Records);
    }

    public void Close()
    {
        // Early return so a second Close does not raise a second popup-closed event.
        if (!IsOpen)
        {
            return;
        }

        root.SetActive(false);
        GameEvents.RaiseHomePopupClosed(HomeGuideTopic.Records);
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        // Escape closes the screen only while the owner reports no story in progress.
        if (IsOpen && keyboard != null && keyboard.escapeKey.wasPressedThisFrame && !owner.IsStoryBusy)
        {
            Close();
        }
    }

    private void HandleLanguageChanged()
    {
        // A hidden panel is not re-rendered; the next Open renders with the new language anyway.
        if (IsOpen)
        {
            Render();
        }
    }

    private void Select(Tab tab)
    {
        // Drops the EventSystem selection before rows are destroyed and rebuilt, so no stale
        // button stays selected.
        ClearSelection();
        current = tab;
        Render();
    }

    /// <summary>
    /// Every call rebuilds all rows from scratch. Anything a row holds is lost, and only current
    /// and hintLevels carry state across renders.
    /// </summary>
    private void Render()
    {
        titleText.text = Loc.Get("records.title");
        closeLabel.text = Loc.Get("records.close");

        // Key order must match the Tab enum order, because index i is compared with (int)current.
        string[] tabTextKeys = { "records.tab.endings", "records.tab.events", "records.tab.affection", "records.tab.bond" };
        for (int i = 0; i < tabLabels.Length; i++)
        {
            bool isCurrent = (int)current == i;
            tabLabels[i].text = Loc.Get(tabTextKeys[i]);
            tabLabels[i].color = isCurrent ? Accent : TextColor;
            tabMarks[i].enabled = isCurrent;
        }

        UiRuntimeKit.ClearChildren(list);
        switch (current)
        {
            case Tab.Endings: BuildEndings(); break;
            case Tab.Events: BuildEvents(); break;
            case Tab.Affection: BuildAffection(); break;
            default: BuildBond(); break;
        }

        // 1 is the top in ScrollRect's normalized vertical position. ShowNextHint overrides this
        // afterwards to keep the user's place.
        scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>エンド一覧。ヒントは押すたびに「ヒント→条件」と一段ずつ開き、記録を開き直すと伏せ直す。</summary>
    private void BuildEndings()
    {
        // A development flag that swaps in a view listing every ending and its conversations.
        if (DevEndingGallery.AllEndings)
        {
            BuildEndingsForDev();
            return;
        }

        // The total is the number of enum values, so adding a StoryEnding value changes the
        // "seen/total" summary automatically.
        var all = System.Enum.GetValues(typeof(StoryEnding));
        summaryText.text = Loc.Get("records.endings.count", StoryProgress.SeenEndingCount, all.Length);

        foreach (StoryEnding ending in all)
        {
            bool seen = StoryProgress.IsEndingInGallery(ending);
            // Lower-cased enum name used in the text keys. For example, Defection gives
            // "ending.defection", "ending.hint.defection" and "ending.cond.defection".
            string key = ending.ToString().ToLowerInvariant();
            string title = seen ? Loc.Get($"ending.{key}") : Loc.Get("records.unknown");

            StoryEventData replay = seen ? FindEndingReplay(ending) : null;
            // Level 0 leaves detail null, so CreateRow centres the title vertically and draws no
            // detail line.
            int hintLevel = seen ? HintLevelCondition : GetHintLevel(ending);
            string detail = hintLevel == HintLevelCondition
                ? GetEndingCondition(ending, key)
                : hintLevel == HintLevelHint ? Loc.Get($"ending.hint.{key}") : null;

            RectTransform row = CreateRow(title, seen ? TextColor : SubColor, detail, replay);
            // The button disappears once level 2 is reached, so one ending takes at most two
            // presses.
            if (!seen && hintLevel < HintLevelCondition)
            {
                // 未見エンドだけヒントのボタンを付ける。見たエンドは回想ボタンが主役なので付けない。
                Button hintButton = CreateButton("HintButton", row, HintButtonSize, 22f, out TMP_Text hintLabel);
                hintLabel.text = Loc.Get(hintLevel == HintLevelNone ? "records.hint.show" : "records.hint.condition");
                Place(hintButton.GetComponent<RectTransform>(), new Vector2(1f, 0.5f), new Vector2(-20f, 0f), HintButtonSize, new Vector2(1f, 0.5f));
                // Local copy that the click handler closes over.
                StoryEnding capturedEnding = ending;
                hintButton.onClick.AddListener(() =>
                {
                    ClearSelection();
                    ShowNextHint(capturedEnding);
                });
            }
        }
    }

    /// <summary>開発用:見たかどうかに関わらず全エンドとその会話を並べる。</summary>
    private void BuildEndingsForDev()
    {
        summaryText.text = "開発用:全エンド表示中";

        foreach (StoryEnding ending in System.Enum.GetValues(typeof(StoryEnding)))
        {
            string key = ending.ToString().ToLowerInvariant();
            string title = Loc.Get($"ending.{key}");
            List<StoryEventData> events = FindAllEndingEvents(ending);

            // No conversation gives a greyed row; exactly one gives a row with its condition;
            // several give one row each, labelled with the owner and event id.
            if (events.Count == 0)
            {
                CreateRow(title, SubColor, "(このエンドの会話がありません)", null);
            }
            else if (events.Count == 1)
            {
                CreateRow(title, TextColor, GetEndingCondition(ending, key), events[0]);
            }
            else
            {
                foreach (StoryEventData data in events)
                {
                    // Events without an Owner are labelled with the shared "common" text instead
                    // of a character name.
                    string who = data.Owner != null ? Loc.GetCharacterName(data.Owner) : Loc.Get("records.common");
                    CreateRow($"{title} ・ {who}", TextColor, $"{data.Id} : {Excerpt(data)}", data);
                }
            }
        }
    }

    /// <summary>
    /// Unlike FindEndingReplay, no seen or Replayable filter is applied here. Results are ordered
    /// by descending Priority, and List.Sort does not keep equal priorities in catalog order.
    /// </summary>
    private List<StoryEventData> FindAllEndingEvents(StoryEnding ending)
    {
        var events = new List<StoryEventData>();
        foreach (StoryEventData data in catalog.Events)
        {
            if (data != null && data.Kind == StoryEventKind.Ending && data.Ending == ending)
            {
                events.Add(data);
            }
        }

        events.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        return events;
    }

    private int GetHintLevel(StoryEnding ending)
    {
        // Endings never clicked in this session read as HintLevelNone.
        return hintLevels.TryGetValue(ending, out int level) ? level : HintLevelNone;
    }

    private void ShowNextHint(StoryEnding ending)
    {
        // Clamped, so the levels go 0 → 1 → 2 and then stay at 2.
        int level = Mathf.Min(GetHintLevel(ending) + 1, HintLevelCondition);
        hintLevels[ending] = level;
        Debug.Log($"[ストーリー] 記録の画面:{ending} のヒントを段階 {level} まで開きました(1=ヒント・2=条件)。", this);

        // Render jumps to the top, so the position is saved and restored to keep the clicked row
        // in view.
        float scrollPosition = scroll.verticalNormalizedPosition;
        Render();
        scroll.verticalNormalizedPosition = scrollPosition;
    }

    /// <summary>エンドの条件文。数値や名前が入るエンドは設定から埋める。</summary>
    private string GetEndingCondition(StoryEnding ending, string key)
    {
        // With no config, the Defection condition falls back to a count of 0 and the name "-".
        AffectionConfig config = catalog.AffectionConfig;
        switch (ending)
        {
            case StoryEnding.Defection:
            {
                UnitData keyUnit = config != null ? config.DefectionKeyUnit : null;
                int distrustCount = config != null ? config.DefectionDistrustCount : 0;
                string keyName = keyUnit != null ? Loc.GetCharacterName(keyUnit) : "-";
                // Format arguments, in order: distrust count, key unit name, name of the Distrust
                // stage.
                return Loc.Get($"ending.cond.{key}", distrustCount, keyName, AffectionService.GetStageName(AffectionStage.Distrust));
            }
            case StoryEnding.Abduction:
            {
                HomeLifeData homeLife = HomeLifeData.Get();
                // When HomeLifeData.Get returns null, the Abduction text uses the Close stage and
                // a count of 3.
                AffectionStage neglectStage = homeLife != null ? homeLife.NeglectStage : AffectionStage.Close;
                int neglectCount = homeLife != null ? homeLife.BadEndNeglectCount : 3;
                return Loc.Get($"ending.cond.{key}", AffectionService.GetStageName(neglectStage), neglectCount);
            }
            default:
                return Loc.Get($"ending.cond.{key}");
        }
    }

    /// <summary>このエンドの回想候補。複数あるときは <see cref="StoryEventData.Priority"/> が高い一本を代表にする。</summary>
    private StoryEventData FindEndingReplay(StoryEnding ending)
    {
        // Only replayable ending events that were seen or are in the gallery qualify. The strict >
        // keeps the first one found among equal priorities. A null result means no replay button.
        StoryEventData replay = null;
        foreach (StoryEventData data in catalog.Events)
        {
            if (data == null || data.Kind != StoryEventKind.Ending || data.Ending != ending || !data.Replayable)
            {
                continue;
            }

            if (!StoryProgress.HasSeenEvent(data.Id) && !StoryProgress.IsEventInGallery(data.Id))
            {
                continue;
            }

            if (replay == null || data.Priority > replay.Priority)
            {
                replay = data;
            }
        }

        return replay;
    }

    /// <summary>見たイベントの履歴。もう一度見るはイベント一覧と同じ <see cref="StoryHomeDirector.Replay"/>。</summary>
    private void BuildEvents()
    {
        // Lists replayable, seen, non-ending events in catalog order. The summary is written after
        // the loop because it needs the final count.
        int shown = 0;
        foreach (StoryEventData data in catalog.Events)
        {
            if (data == null || data.Kind == StoryEventKind.Ending || !data.Replayable || !StoryProgress.HasSeenEvent(data.Id))
            {
                continue;
            }

            // Kind label key, for example "story.kind." followed by the lower-cased kind name.
            string kind = Loc.Get($"story.kind.{data.Kind.ToString().ToLowerInvariant()}");
            string title = data.Owner != null ? $"{kind} ・ {Loc.GetCharacterName(data.Owner)}" : kind;
            CreateRow(title, TextColor, Excerpt(data), data);
            shown++;
        }

        summaryText.text = Loc.Get("records.events.count", shown);
        if (shown == 0)
        {
            CreateRow(Loc.Get("records.empty"), SubColor, null, null);
        }
    }

    private static string Excerpt(StoryEventData data)
    {
        // An event with no lines, or a null first line, yields an empty excerpt. CreateRow then
        // shows no detail line for it.
        if (data.Lines.Count == 0 || data.Lines[0] == null)
        {
            return string.Empty;
        }

        string text = StoryTermMarkup.Strip(Loc.GetStory(data.Lines[0].TextKey)).Replace("\n", " ");
        // A 50-character line becomes its first 46 characters plus "…"; a line of exactly 46
        // characters is kept whole.
        return text.Length <= ExcerptLength ? text : text.Substring(0, ExcerptLength) + "…";
    }

    /// <summary>所持している隊員の好感度。</summary>
    private void BuildAffection()
    {
        AffectionConfig config = catalog.AffectionConfig;
        ForceConfig force = catalog.ForceConfig;
        // A null force config is treated as an empty roster.
        var retrieved = force != null ? force.BuildOwnedRoster() : new List<UnitData>();
        summaryText.text = Loc.Get("records.affection.note");

        // Without a config or any owned unit, only the empty row is shown and the guide is
        // skipped.
        if (config == null || retrieved.Count == 0)
        {
            CreateRow(Loc.Get("records.empty"), SubColor, null, null);
            return;
        }

        // Added before the unit rows so it sits at the top of the vertical list.
        CreateAffectionGuide(config);

        foreach (UnitData unit in retrieved)
        {
            if (unit == null)
            {
                continue;
            }

            int value = AffectionService.Get(unit.Id);
            AffectionStage stage = config.GetStage(value);
            RectTransform row = CreateRow(Loc.GetCharacterName(unit), TextColor, GetNextStageText(config, value), null);

            TMP_Text stageLabel = CreateText("Stage", row, 30f, AffectionStageStyle.GetColor(stage, theme), TextAlignmentOptions.MidlineRight);
            stageLabel.text = Loc.Get("records.affection.value", AffectionService.GetStageName(stage), value);
            stageLabel.fontStyle = FontStyles.Bold;
            // The stage text sits 40 from the right edge, and the gauge sits 360 from the right so
            // it ends left of that text.
            Place(stageLabel.rectTransform, new Vector2(1f, 0.5f), new Vector2(-40f, 0f), new Vector2(300f, RowHeight), new Vector2(1f, 0.5f));

            Image gauge = UiRuntimeKit.CreateBar("Gauge", row, AffectionStageStyle.GetColor(stage, theme), out RectTransform gaugeRect);
            Place(gaugeRect, new Vector2(1f, 0.5f), new Vector2(-360f, 0f), new Vector2(460f, 16f), new Vector2(1f, 0.5f));
            // Max(1, …) avoids dividing by zero when MaxValue equals MinValue. For example, with
            // min -100, max 100 and value 50, the range is 200 and the ratio is 0.75.
            float range = Mathf.Max(1f, config.MaxValue - config.MinValue);
            float fillRatio = (value - (float)config.MinValue) / range;
            UiRuntimeKit.SetBarRatio(gauge, fillRatio);
        }
    }

    /// <summary>変動要因と段階帯を見やすい2列にする。各枠内の数値は <see cref="AffectionConfig"/> から読む。</summary>
    private void CreateAffectionGuide(AffectionConfig config)
    {
        Image guideImage = UiRuntimeKit.CreateImage("Guide", list, null, Themed(t => t.PanelLightColor, FallbackPanel));
        // A fixed preferred height, like the rows, so the list layout reserves space for the
        // guide.
        guideImage.gameObject.AddComponent<LayoutElement>().preferredHeight = GuideHeight;
        RectTransform guide = guideImage.rectTransform;

        Color upColor = AffectionStageStyle.GetColor(AffectionStage.Trust, theme);
        Color downColor = AffectionStageStyle.GetColor(AffectionStage.Distrust, theme);

        // Request, promise, friend and reconcile lines are added only when home-life data exists.
        // The promise, friend and reconcile lines land after the "choice" line.
        var upLines = new List<string>
        {
            Loc.Get("records.affection.up.extract", Amount(config.ExtractionGain, upColor)),
            Loc.Get("records.affection.up.boss", Amount(config.BossKillGain, upColor))
        };
        HomeLifeData homeLife = HomeLifeData.Get();
        if (homeLife != null && homeLife.RequestAffection > 0)
        {
            upLines.Add(Loc.Get("records.affection.up.request", Amount(homeLife.RequestAffection, upColor)));
        }
        upLines.Add(Loc.Get("records.affection.up.choice"));

        var downLines = new List<string>
        {
            Loc.Get("records.affection.down.wipe", Amount(config.WipeLoss, downColor)),
            Loc.Get("records.affection.down.deaths", config.MassDeathCount, Amount(config.MassDeathLoss, downColor)),
            Loc.Get("records.affection.down.defected", Amount(config.DefectedKillLoss, downColor), Signed(config.DefectedKillLossCap)),
            Loc.Get("records.affection.down.choice")
        };
        if (homeLife != null)
        {
            upLines.Add(Loc.Get("records.affection.up.promise", Amount(homeLife.PromiseKeptAffection, upColor)));
            upLines.Add(Loc.Get("records.affection.up.friend"));
            upLines.Add(Loc.Get("records.affection.up.reconcile", AffectionService.GetStageName(AffectionStage.Distrust), AffectionService.GetStageName(AffectionStage.Normal), homeLife.ReconcileAffection));
            // Negated before formatting, so a loss stored as a positive number is shown with a
            // minus sign.
            downLines.Add(Loc.Get("records.affection.down.promise", Amount(-homeLife.PromiseBrokenLoss, downColor)));
            downLines.Add(Loc.Get("records.affection.down.friend", AffectionService.GetStageName(AffectionStage.Normal)));
        }

        CreateGuideColumn(guide, "Up", 0f, 0.5f, Loc.Get("records.affection.up.title"), upLines, upColor);
        CreateGuideColumn(guide, "Down", 0.5f, 1f, Loc.Get("records.affection.down.title"), downLines, downColor);

        TMP_Text note = CreateText("GuideNote", guide, 22f, SubColor, TextAlignmentOptions.BottomLeft);
        // Two lines: the stage thresholds, then the raid loss cap.
        note.text = Loc.Get(
            "records.affection.stages",
            AffectionService.GetStageName(AffectionStage.Distrust), config.DistrustAtMost,
            AffectionService.GetStageName(AffectionStage.Trust), config.TrustAtLeast,
            AffectionService.GetStageName(AffectionStage.Close), config.CloseAtLeast,
            AffectionService.GetStageName(AffectionStage.Bond), config.BondAtLeast) +
            "\n" + Loc.Get("records.affection.cap", Signed(config.RaidLossCap));
        // Spans the full width along the guide's bottom edge, from 18 to 90 units up, below both
        // columns.
        note.rectTransform.anchorMin = new Vector2(0f, 0f);
        note.rectTransform.anchorMax = new Vector2(1f, 0f);
        note.rectTransform.pivot = new Vector2(0f, 0f);
        note.rectTransform.offsetMin = new Vector2(Padding, 18f);
        note.rectTransform.offsetMax = new Vector2(-40f, 90f);
    }

    /// <summary>
    /// x0 and x1 are fractions of the guide's width. The caller passes 0–0.5 for the rise column
    /// and 0.5–1 for the fall column.
    /// </summary>
    private void CreateGuideColumn(RectTransform guide, string name, float x0, float x1, string heading, List<string> lines, Color color)
    {
        TMP_Text title = CreateText($"{name}Title", guide, 28f, color, TextAlignmentOptions.MidlineLeft);
        title.fontStyle = FontStyles.Bold;
        title.text = heading;
        SetColumnRect(title.rectTransform, x0, x1, 18f, 58f);

        TMP_Text body = CreateText($"{name}Lines", guide, 23f, TextColor, TextAlignmentOptions.TopLeft);
        // Prefixes each line with a bullet, so ["a", "b"] becomes "・a\n・b".
        body.text = "・" + string.Join("\n・", lines);
        body.lineSpacing = 8f;
        SetColumnRect(body.rectTransform, x0, x1, 66f, 416f);
    }

    /// <summary>
    /// top and bottom are distances down from the guide's top edge. For example, top 18 and bottom
    /// 58 give a 40-unit band, inset by Padding on the left and 20 on the right.
    /// </summary>
    private static void SetColumnRect(RectTransform rect, float x0, float x1, float top, float bottom)
    {
        rect.anchorMin = new Vector2(x0, 1f);
        rect.anchorMax = new Vector2(x1, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.offsetMin = new Vector2(Padding, -bottom);
        rect.offsetMax = new Vector2(-20f, -top);
    }

    /// <summary>枠内の上昇/下降を色と + - で見分ける。</summary>
    private static string Amount(int value, Color color)
    {
        // TextMeshPro rich text. The hex colour carries RGB only, so alpha stays as the text's
        // own.
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + "><b>" + Signed(value) + "</b></color>";
    }

    private static string Signed(int value)
    {
        // Custom format sections for positive, negative and zero: 5 → "+5", -3 → "-3", 0 → "0".
        return value.ToString("+0;-0;0");
    }

    /// <summary>
    /// Returns how far the value is from the next stage's threshold. Bond, and any stage not
    /// listed, returns the max text.
    /// </summary>
    private static string GetNextStageText(AffectionConfig config, int value)
    {
        AffectionStage next;
        int threshold;
        switch (config.GetStage(value))
        {
            case AffectionStage.Distrust:
                next = AffectionStage.Normal;
                // Distrust is an "at most" bound, so leaving it takes one more point. With
                // DistrustAtMost -20 and value -30, the threshold is -19 and 11 points remain.
                threshold = config.DistrustAtMost + 1;
                break;
            case AffectionStage.Normal:
                next = AffectionStage.Trust;
                threshold = config.TrustAtLeast;
                break;
            case AffectionStage.Trust:
                next = AffectionStage.Close;
                threshold = config.CloseAtLeast;
                break;
            case AffectionStage.Close:
                next = AffectionStage.Bond;
                threshold = config.BondAtLeast;
                break;
            default:
                return Loc.Get("records.affection.max");
        }

        return Loc.Get("records.affection.next", AffectionService.GetStageName(next), threshold - value);
    }

    /// <summary>絆の思い出。絆モーションのある隊員を並べる。
    /// 開く操作は <see cref="OpenBondViewer"/> に分けて、記録の画面から直接開ける形にする。</summary>
    private void BuildBond()
    {
        ForceConfig force = catalog.ForceConfig;
        var retrieved = force != null ? force.BuildOwnedRoster() : new List<UnitData>();
        summaryText.text = Loc.Get("records.bond.note");

        int shown = 0;
        foreach (UnitData unit in retrieved)
        {
            if (unit == null)
            {
                continue;
            }

            // Units with no bond motions at all are left out of the list.
            int unlocked = BondMotionService.CountUnlocked(unit, out int total, false);
            if (total == 0)
            {
                continue;
            }

            // With no locked stage left, the detail shows the complete text instead of the next
            // stage.
            bool hasNext = BondMotionService.TryGetNextLockedStage(unit, out AffectionStage nextStage);
            string detail = Loc.Get("records.bond.progress", unlocked, total) + "  ・  " +
                (hasNext ? Loc.Get("records.bond.next", AffectionService.GetStageName(nextStage)) : Loc.Get("records.bond.complete"));

            RectTransform row = CreateRow(Loc.GetCharacterName(unit), TextColor, detail, null);
            Button viewButton = CreateButton("ViewButton", row, SmallButtonSize, 24f, out TMP_Text viewLabel);
            viewLabel.text = Loc.Get("records.bond.view");
            Place(viewButton.GetComponent<RectTransform>(), new Vector2(1f, 0.5f), new Vector2(-20f, 0f), SmallButtonSize, new Vector2(1f, 0.5f));
            // The button stays visible but cannot be pressed while nothing is unlocked.
            viewButton.interactable = unlocked > 0;

            UnitData unitForButton = unit;
            viewButton.onClick.AddListener(() =>
            {
                ClearSelection();
                OpenBondViewer(unitForButton);
            });
            shown++;
        }

        if (shown == 0)
        {
            CreateRow(Loc.Get("records.empty"), SubColor, null, null);
        }
    }

    /// <summary>記録の画面を退避して強化の画面へ移り、閉じたら記録の画面へ戻す。
    /// 解放済みの段階が0のときボタンを押せないのは「閲覧できる段階」が無いから。</summary>
    private void OpenBondViewer(UnitData unit)
    {
        // Searches include inactive objects. If either one is missing, a warning is logged and the
        // record screen stays open.
        var navigator = FindAnyObjectByType<HomeNavigator>(FindObjectsInactive.Include);
        var upgrade = FindAnyObjectByType<UpgradeScreenController>(FindObjectsInactive.Include);
        if (navigator == null || upgrade == null)
        {
            Debug.LogWarning("[ストーリー] 記録の画面:HomeNavigator か UpgradeScreenController が見つからないので、絆モーションを開けません。", this);
            return;
        }

        // Closes first so the record screen does not cover the upgrade screen. The callback brings
        // it back afterwards.
        Close();
        navigator.OpenUnitUpgrade();
        upgrade.OpenBondMotions(unit, () =>
        {
            navigator.OpenHub();
            // Set before Open so the reopened screen renders the Bond tab. Open also re-hides all
            // ending hints.
            current = Tab.Bond;
            Open();
        });
    }

    /// <summary>
    /// Appends one 100-tall row to the list with a thin accent strip in the title colour. With
    /// detail, the title takes a top band and the detail a single ellipsized line below it. The
    /// replay button is added only for a non-null replay.
    /// </summary>
    private RectTransform CreateRow(string title, Color titleColor, string detail, StoryEventData replay)
    {
        Image background = UiRuntimeKit.CreateImage("Row", list, null, Themed(t => t.PanelLightColor, FallbackPanel));
        background.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
        RectTransform row = background.rectTransform;

        Place(UiRuntimeKit.CreateImage("Accent", row, null, titleColor).rectTransform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(6f, RowHeight), new Vector2(0f, 0.5f));

        bool hasDetail = !string.IsNullOrEmpty(detail);
        TMP_Text titleLabel = CreateText("Title", row, 32f, titleColor, hasDetail ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.MidlineLeft);
        titleLabel.fontStyle = FontStyles.Bold;
        titleLabel.text = title;
        // The width works out to 1500 - 160 - 170 = 1170, which leaves room at the right for a
        // button.
        Place(titleLabel.rectTransform, new Vector2(0f, hasDetail ? 1f : 0.5f), new Vector2(Padding, hasDetail ? -10f : 0f), new Vector2(WindowSize.x - 160f - SmallButtonSize.x, hasDetail ? 44f : RowHeight), new Vector2(0f, hasDetail ? 1f : 0.5f));

        if (hasDetail)
        {
            TMP_Text detailLabel = CreateText("Detail", row, 24f, SubColor, TextAlignmentOptions.TopLeft);
            detailLabel.text = detail;
            detailLabel.textWrappingMode = TextWrappingModes.NoWrap;
            detailLabel.overflowMode = TextOverflowModes.Ellipsis;
            Place(detailLabel.rectTransform, new Vector2(0f, 0f), new Vector2(Padding, 10f), new Vector2(WindowSize.x - 160f - SmallButtonSize.x, Padding), new Vector2(0f, 0f));
        }

        if (replay != null)
        {
            Button replayButton = CreateButton("ReplayButton", row, SmallButtonSize, 24f, out TMP_Text replayLabel);
            replayLabel.text = Loc.Get("records.replay");
            Place(replayButton.GetComponent<RectTransform>(), new Vector2(1f, 0.5f), new Vector2(-20f, 0f), SmallButtonSize, new Vector2(1f, 0.5f));
            replayButton.onClick.AddListener(() =>
            {
                ClearSelection();
                owner.Replay(replay);
            });
        }

        return row;
    }

    private void Build()
    {
        // Prefers the theme font, then any TMP text in the scene. If both are missing, CreateText
        // leaves TextMeshPro's default font.
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            TMP_Text sample = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (sample != null)
            {
                font = sample.font;
            }
        }

        // Screen-space overlay canvas. Root is this canvas, so toggling root shows or hides the
        // whole screen.
        var canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        root = canvasObject;

        // Full-screen darkening image set as a raycast target, so pointer events over the whole
        // screen land on this canvas.
        RectTransform dimRect = UiRuntimeKit.CreateImage("Dim", canvasObject.transform, null, new Color(0f, 0f, 0f, 0.72f), raycastTarget: true).rectTransform;
        UiRuntimeKit.Stretch(dimRect, 0f);

        Image windowImage = UiRuntimeKit.CreateImage("Window", canvasObject.transform, null, Themed(t => t.PanelColor, FallbackPanel), raycastTarget: true);
        Place(windowImage.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, WindowSize, new Vector2(0.5f, 0.5f));
        UiRuntimeKit.StyleInstrumentPanel(windowImage, theme, withCorners: true, alpha: 0.98f);
        Transform windowTransform = windowImage.transform;

        titleText = CreateText("Title", windowTransform, Padding, Accent, TextAlignmentOptions.MidlineLeft);
        titleText.fontStyle = FontStyles.Bold;
        Place(titleText.rectTransform, new Vector2(0f, 1f), new Vector2(Padding, -40f), new Vector2(600f, 56f), new Vector2(0f, 1f));

        Button closeButton = CreateButton("CloseButton", windowTransform, SmallButtonSize, 24f, out closeLabel);
        Place(closeButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-40f, -40f), SmallButtonSize, new Vector2(1f, 1f));
        // Placed to the left of the close button: -40 - 170 - 14 = -224 from the right edge.
        HomeGuideHelpButton.Create(windowTransform, theme, font, Vector2.one, new Vector2(-40f - SmallButtonSize.x - HelpButtonGap, -40f), SmallButtonSize.y, () =>
        {
            GameEvents.RaiseHomeGuideRequested(HomeGuideTopic.Records);
        });
        closeButton.onClick.AddListener(() =>
        {
            ClearSelection();
            Close();
        });

        RectTransform firstTab = null;
        RectTransform lastTab = null;
        for (int i = 0; i < tabLabels.Length; i++)
        {
            // The for-loop variable i is shared by all iterations, so each listener captures this
            // per-iteration copy and selects its own tab.
            Tab tab = (Tab)i;
            Button tabButton = CreateButton($"Tab{i}", windowTransform, TabSize, 26f, out tabLabels[i]);
            // Tab x positions: 40, 304, 568 and 832.
            Place(tabButton.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(Padding + i * (TabSize.x + HelpButtonGap), -120f), TabSize, new Vector2(0f, 1f));
            lastTab = tabButton.GetComponent<RectTransform>();
            if (firstTab == null)
            {
                firstTab = lastTab;
            }

            tabButton.onClick.AddListener(() => Select(tab));
            tabMarks[i] = UiRuntimeKit.CreateImage("Mark", tabButton.transform, null, Accent);
            // An underline 8 below the tab. Render enables it only for the current tab.
            Place(tabMarks[i].rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, -8f), new Vector2(TabSize.x - 30f, 4f), new Vector2(0.5f, 0.5f));
        }

        summaryText = CreateText("Summary", windowTransform, 26f, SubColor, TextAlignmentOptions.MidlineRight);
        // Shares the tab row's height and sits against the right edge, opposite the tabs.
        Place(summaryText.rectTransform, new Vector2(1f, 1f), new Vector2(-40f, -120f), new Vector2(SummaryWidth, TabSize.y), new Vector2(1f, 1f));

        list = UiRuntimeKit.CreateVerticalScroll("List", windowTransform, 12f, out RectTransform scrollRect);
        scrollRect.anchorMin = Vector2.zero;
        scrollRect.anchorMax = Vector2.one;
        scrollRect.offsetMin = new Vector2(Padding, Padding);
        // The top inset is 120 + 56 + 30 = 206, which starts the list below the tab row.
        scrollRect.offsetMax = new Vector2(-40f, -120f - TabSize.y - 30f);
        scroll = scrollRect.GetComponent<ScrollRect>();

        // Marks one highlight area spanning from the first tab to the last.
        TutorialAnchor.MarkArea(firstTab, lastTab, TutorialHighlightTarget.RecordsTabs, "GuideTabsArea", 0f);
        TutorialAnchor.Mark(scrollRect, TutorialHighlightTarget.RecordsList);
    }

    private Color TextColor => Themed(t => t.TextColor, FallbackText);
    private Color SubColor => Themed(t => t.SubTextColor, FallbackSub);
    private Color Accent => Themed(t => t.AccentColor, FallbackAccent);

    /// <summary>
    /// Evaluated on every access, so colours follow the theme held at call time.
    /// </summary>
    private Color Themed(System.Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }

    private static void ClearSelection()
    {
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        var textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        // Turned off so labels do not catch clicks meant for the button or row beneath them.
        text.raycastTarget = false;
        return text;
    }

    private Button CreateButton(string name, Transform parent, Vector2 size, float fontSize, out TMP_Text label)
    {
        // The image is the button's target graphic. The label is stretched over it with 20-unit
        // side insets.
        Image image = UiRuntimeKit.CreateImage(name, parent, null, Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)), raycastTarget: true);
        image.rectTransform.sizeDelta = size;
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        label = CreateText("Label", image.transform, fontSize, TextColor, TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(label.rectTransform, 0f);
        label.rectTransform.offsetMin = new Vector2(20f, 0f);
        label.rectTransform.offsetMax = new Vector2(-20f, 0f);
        UiRuntimeKit.StyleSlantButton(button, image, theme);
        return button;
    }

    /// <summary>
    /// Anchor min and max are equal, so sizeDelta is the real size and position is measured from
    /// that anchor point through the pivot.
    /// </summary>
    private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size, Vector2 pivot)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
