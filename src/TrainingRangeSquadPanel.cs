/*
 * Connects the slot cards to TrainingRangeDirector. OnEnable builds one delegate per slot and
 * button and keeps them in arrays, so OnDisable can remove those same delegates. Update redraws
 * every card when the director's LineupVersion or FocusedSlot differs from the values last drawn.
 * Otherwise, on an unscaled timer, it refreshes state lines, HP bars and the finisher controls.
 * Clicking an empty card opens the picker and clicking a filled card focuses it; the picker
 * callback and the remove button write back through director.SetSlotUnit.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// 鍛錬場の右に縦に並んだ4つの枠(TrainingRangeSlotView)。入っている子の
/// 表示・押した時の動き・印の表示・ボタンの後ろの光を書く。子の選び直しは
/// TrainingRangeRosterPicker と TrainingRangeDirector 側で行う。
/// </summary>
public class TrainingRangeSquadPanel : MonoBehaviour
{
    // ── 配置の場 ──────────────
    [Tooltip("枠の札。左から 枠1〜枠4 の順")]
    [SerializeField] private TrainingRangeSlotView[] slots = new TrainingRangeSlotView[0];

    [SerializeField] private TrainingRangeDirector director;
    [SerializeField] private TrainingRangeRosterPicker picker;

    [Tooltip("札を書き直す間隔(秒)。仮置き")]
    [SerializeField, Min(0.05f)] private float refreshInterval = 0.2f;

    [Header("【RX-3】フィニッシャー")]
    [SerializeField] private Button finisherToggle;

    [Tooltip("切り替えのボタンの文字(「フィニッシャー:あり」など)")]
    [SerializeField] private TMPro.TMP_Text finisherToggleLabel;

    [Tooltip("演出の間だけ出す「演出をとばす」ボタン")]
    [SerializeField] private Button skipButton;

    [Tooltip("切り替えのボタンの、オンの時の後ろの光(子の Glow)")]
    [SerializeField] private GameObject finisherGlow;

    // ── ボタンの決まり ──────────────

    private UnityAction[] cardActions = new UnityAction[0];
    private UnityAction[] changeActions = new UnityAction[0];
    private UnityAction[] removeActions = new UnityAction[0];

    /// <summary>
    /// Values from the last full redraw; Update compares them with the director's to decide whether
    /// to redraw.
    /// </summary>
    private int shownLineup = -1;
    private int shownFocus = -1;
    /// <summary>
    /// Counts down in unscaled seconds; a value of zero or below triggers the timed refresh.
    /// </summary>
    private float refreshTimer;
    private bool shownFinisherOn;
    /// <summary>
    /// Makes the first RefreshFinisher write the label and glow even when FinishersEnabled equals
    /// the default false.
    /// </summary>
    private bool hasShownFinisher;

    // ── Unity メソッド ────────────

    private void OnEnable()
    {
        // Returning here adds no listeners and leaves the action arrays as they were. OnDisable's
        // loop is bounded by their length.
        if (director == null)
        {
            Debug.LogWarning("[練習場] 配置の欄の Director が未設定です。", this);
            return;
        }

        cardActions = new UnityAction[slots.Length];
        changeActions = new UnityAction[slots.Length];
        removeActions = new UnityAction[slots.Length];
        for (int i = 0; i < slots.Length; i++)
        {
            // A copy for each pass, because the lambdas would otherwise share the loop variable
            // and all see slots.Length after the loop ends.
            int index = i;
            cardActions[i] = () => HandleCard(index);
            changeActions[i] = () => OpenPicker(index);
            // Passing null to SetSlotUnit empties the slot.
            removeActions[i] = () => director.SetSlotUnit(index, null);
            AddListener(slots[i] != null ? slots[i].CardButton : null, cardActions[i]);
            AddListener(slots[i] != null ? slots[i].ChangeButton : null, changeActions[i]);
            AddListener(slots[i] != null ? slots[i].RemoveButton : null, removeActions[i]);
        }
        AddListener(finisherToggle, ToggleFinishers);
        AddListener(skipButton, director.SkipFinishers);

        // Resetting these makes the next Update redraw the cards and run the timed refresh in the
        // same frame.
        shownLineup = -1;
        refreshTimer = 0f;
    }

    private void OnDisable()
    {
        // Bounded by both lengths, because the action arrays stay empty if OnEnable returned
        // early.
        for (int i = 0; i < slots.Length && i < cardActions.Length; i++)
        {
            if (slots[i] == null)
            {
                continue;
            }
            RemoveListener(slots[i].CardButton, cardActions[i]);
            RemoveListener(slots[i].ChangeButton, changeActions[i]);
            RemoveListener(slots[i].RemoveButton, removeActions[i]);
        }
        RemoveListener(finisherToggle, ToggleFinishers);
        if (director != null)
        {
            RemoveListener(skipButton, director.SkipFinishers);
        }
    }

    /// <summary>
    /// 中身が動いた時だけ枠を書き直し、一定の間隔で状態の表示と、フィニッシャーの
    /// 切り替えボタンを書く。
    /// </summary>
    private void Update()
    {
        if (director == null)
        {
            return;
        }
        if (director.LineupVersion != shownLineup || director.FocusedSlot != shownFocus)
        {
            ShowSlots();
            // Setting the timer to zero lets the timed block below run in this frame too, so the
            // finisher controls update together with the redraw.
            refreshTimer = 0f;
        }

        // Unscaled time keeps refreshing while the game is paused. At 0.2 s and about 60 fps,
        // states refresh roughly every 12 frames.
        refreshTimer -= Time.unscaledDeltaTime;
        if (refreshTimer > 0f)
        {
            return;
        }
        refreshTimer = refreshInterval;
        RefreshStates();
        RefreshFinisher();
    }

    // ── プライベートメソッド ────────────

    private void HandleCard(int index)
    {
        // An empty slot opens the picker for that index; a filled slot becomes the focused slot.
        if (director.GetSlotData(index) == null)
        {
            OpenPicker(index);
        }
        else
        {
            director.FocusSlot(index);
        }
    }

    private void OpenPicker(int index)
    {
        if (picker == null)
        {
            return;
        }
        // The callback writes the chosen unit back into the same index the picker was opened for.
        picker.Open(index, director.GetSlotData(index), director.BuildRoster(), unit => director.SetSlotUnit(index, unit));
    }

    private void ToggleFinishers()
    {
        // Redraws at once instead of waiting for the next timed refresh.
        director.SetFinishersEnabled(!director.FinishersEnabled);
        RefreshFinisher();
    }

    /// <summary>枠を書く。選んでいる枠と中身の数でそれぞれの見た目になる(空の枠は見た目が違う)。</summary>
    private void ShowSlots()
    {
        shownLineup = director.LineupVersion;
        shownFocus = director.FocusedSlot;
        // Remove is offered only while at least two slots are filled, so the last unit cannot be
        // removed with this button.
        bool canRemove = director.FilledCount > 1;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] != null)
            {
                slots[i].Show(director.GetSlotData(i), i == shownFocus, canRemove);
            }
        }
        RefreshStates();
    }

    /// <summary>
    /// 空っぽでない枠だけ、状態(「動ける」「倒れた」「演出中」)と HP の帯を書く(空っぽの枠には何も出さない)。
    /// HP は TrainingRangeDirector.GetSlotUnit から取る。
    /// </summary>
    private void RefreshStates()
    {
        for (int i = 0; i < slots.Length; i++)
        {
            // Empty slots are skipped, so their last state text is not rewritten.
            if (slots[i] == null || director.GetSlotData(i) == null)
            {
                continue;
            }
            Unit unit = director.GetSlotUnit(i);
            // Checked first, so the finisher state wins even over a live unit. A null Unit falls
            // through to the down state.
            if (director.IsSlotInFinisher(i))
            {
                // キャラそのものの死に方に関係なく、フィニッシャー演出中は「演出中」の札。
                slots[i].ShowState(Loc.Get("range.slot.finisher"), alert: true, hpRatio: 0f);
            }
            else if (unit != null && !unit.IsDead)
            {
                // For example, 30 of 120 HP gives 0.25; a MaxHp of 0 gives 0 and avoids dividing
                // by zero.
                slots[i].ShowState(Loc.Get("range.slot.active"), alert: false, unit.MaxHp > 0f ? unit.CurrentHp / unit.MaxHp : 0f);
            }
            else
            {
                slots[i].ShowState(Loc.Get("range.ally.down"), alert: true, hpRatio: 0f);
            }
        }
    }

    /// <summary>
    /// フィニッシャーの切り替えボタン(オン/オフと、後ろの光)と、実行中だけ出す「演出をとばす」を書く。
    /// </summary>
    private void RefreshFinisher()
    {
        bool on = director.FinishersEnabled;
        if (!hasShownFinisher || on != shownFinisherOn)
        {
            hasShownFinisher = true;
            shownFinisherOn = on;
            if (finisherToggleLabel != null)
            {
                finisherToggleLabel.text = Loc.Get(on ? "range.finisher.on" : "range.finisher.off");
            }
            if (finisherGlow != null)
            {
                finisherGlow.SetActive(on);
            }
        }
        if (finisherToggle != null)
        {
            // Rechecked on every refresh, so the toggle becomes clickable as soon as the director
            // reports a finisher director.
            finisherToggle.interactable = director.HasFinisherDirector;
        }
        if (skipButton != null)
        {
            bool playing = director.IsFinisherPlaying;
            if (skipButton.gameObject.activeSelf != playing)
            {
                skipButton.gameObject.SetActive(playing);
            }
        }
    }

    private static void AddListener(Button button, UnityAction action)
    {
        if (button != null)
        {
            button.onClick.AddListener(action);
        }
    }

    private static void RemoveListener(Button button, UnityAction action)
    {
        if (button != null)
        {
            button.onClick.RemoveListener(action);
        }
    }
}
