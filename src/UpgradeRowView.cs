/*
 * Shows and drives one unit's three upgrades (attack, attack speed, range) on a single row. While
 * enabled it listens to point, inventory, language and preview events and to its three buttons.
 * Each event handler calls Refresh, which rewrites the name, each upgrade's label, grade, bar and
 * preview ghost, and whether its button can be pressed. A click asks MetaUpgradeService to apply
 * the upgrade, raises the upgraded, sound and voice events, and runs a stamp, shake and bar
 * animation in a coroutine. FinishEffect snaps a running animation to its end state before a new
 * one starts, on SetUnit and on disable.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 強化の行
/// 1 人分のユニット(UnitData)について、攻撃力・攻撃速度・射程の 3 つの強化を表します。
/// その人(UnitData)を [Unit] に入れるか、SetUnit で渡してください。
/// </summary>
public class UpgradeRowView : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("強化の係数と費用")]
    [SerializeField] private MetaUpgradeData upgradeData;
    [Tooltip("この行が担当するユニット(AR、SMG、ボスなど)")]
    [SerializeField] private UnitData unit;

    [Header("表示")]
    [SerializeField] private TMP_Text nameText;

    [Header("攻撃力")]
    [SerializeField] private Button attackButton;
    [SerializeField] private TMP_Text attackLabel;

    [Header("攻撃速度")]
    [SerializeField] private Button attackSpeedButton;
    [SerializeField] private TMP_Text attackSpeedLabel;

    [Header("射程")]
    [SerializeField] private Button rangeButton;
    [SerializeField] private TMP_Text rangeLabel;

    [Header("【UQ-3】成績の表示(空なら、前の「Lv○/○」の表示のまま)")]
    [Tooltip("強化の段階を、成績の文字(E〜S)に置きかえる表")]
    [SerializeField] private GradeTable gradeTable;
    [SerializeField] private TMP_Text attackGrade;
    [SerializeField] private TMP_Text attackSpeedGrade;
    [SerializeField] private TMP_Text rangeGrade;

    [Tooltip("段階の進み具合のバー(Image の Fill Amount で長さを変える)")]
    [SerializeField] private Image attackProgress;
    [SerializeField] private Image attackSpeedProgress;
    [SerializeField] private Image rangeProgress;

    [Header("【UQ-4】強化した時の演出(空なら、その演出はしない)")]
    [Tooltip("ハンコのように「ポン」と押す部分(成績の丸と文字の入れ物)")]
    [SerializeField] private RectTransform attackStamp;
    [SerializeField] private RectTransform attackSpeedStamp;
    [SerializeField] private RectTransform rangeStamp;
    [Tooltip("ハンコを押した時に揺らす部分。空ならこの行(紙)そのもの")]
    [SerializeField] private RectTransform shakeTarget;

    [Header("【UQ-5】次の段階の予告(空なら出さない)")]
    [Tooltip("強化ボタンにマウスが乗った時だけ、次の段階までの長さを半透明で出すバー(バーの下に重ねる)")]
    [SerializeField] private Image attackGhost;
    [SerializeField] private Image attackSpeedGhost;
    [SerializeField] private Image rangeGhost;

    [Header("【I-2】強化パーツ")]
    [Tooltip("パーツが足りない時の、持っている数の色(紙の赤ペンに近い色。仮置き)")]
    [SerializeField] private Color partShortColor = new Color(0.78f, 0.16f, 0.12f, 1f);

    [Tooltip("ハンコが出てくる時の大きさ(倍)。ここから 1 倍まで縮む")]
    [SerializeField, Min(1f)] private float stampStartScale = 1.8f;

    [Tooltip("ハンコが縮みきるまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float stampDuration = 0.22f;

    [Tooltip("紙が揺れる幅(ピクセル)")]
    [SerializeField, Min(0f)] private float shakeAmplitude = 6f;

    [Tooltip("紙が揺れる時間(秒)")]
    [SerializeField, Min(0.01f)] private float shakeDuration = 0.2f;

    [Tooltip("バーが伸びきるまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float barDuration = 0.35f;

    [Tooltip("バーが伸びる時に、最初に光る色")]
    [SerializeField] private Color barFlashColor = Color.white;

    /// <summary>
    /// Set by preview events; previewType is kept after a hide and only compared against later
    /// hides.
    /// </summary>
    private bool isPreviewing;
    private GradeBadgeView gradeBadge;
    private UpgradeType previewType;
    /// <summary>
    /// These four fields describe the single animation in flight; FinishEffect restores from them
    /// and clears them.
    /// </summary>
    private Coroutine effectRoutine;
    private RectTransform runningStamp;
    private Image runningBar;
    private Color runningBarColor;
    /// <summary>
    /// Taken from the first effect and then used as the rest position for every later shake;
    /// hasShakeBase records that it was taken.
    /// </summary>
    private Vector2 shakeBase;
    private bool hasShakeBase;

    private void OnEnable()
    {
        GameEvents.OnMetaPointsChanged += HandleMetaPointsChanged;
        GameEvents.OnUpgradePreviewChanged += HandleUpgradePreviewChanged;
        GameEvents.OnInventoryChanged += HandleInventoryChanged;
        Loc.OnLanguageChanged += HandleLanguageChanged;

        if (attackButton != null)
        {
            attackButton.onClick.AddListener(OnAttackClicked);
        }

        if (attackSpeedButton != null)
        {
            attackSpeedButton.onClick.AddListener(OnAttackSpeedClicked);
        }

        if (rangeButton != null)
        {
            rangeButton.onClick.AddListener(OnRangeClicked);
        }

        // Events are unsubscribed while disabled, so this Refresh catches up with anything that
        // changed meanwhile.
        Refresh();
    }

    private void OnDisable()
    {
        // Runs before unsubscribing so an animation cut off by disabling ends in its final state
        // rather than mid-frame.
        FinishEffect();
        GameEvents.OnMetaPointsChanged -= HandleMetaPointsChanged;
        GameEvents.OnUpgradePreviewChanged -= HandleUpgradePreviewChanged;
        GameEvents.OnInventoryChanged -= HandleInventoryChanged;
        Loc.OnLanguageChanged -= HandleLanguageChanged;

        if (attackButton != null)
        {
            attackButton.onClick.RemoveListener(OnAttackClicked);
        }

        if (attackSpeedButton != null)
        {
            attackSpeedButton.onClick.RemoveListener(OnAttackSpeedClicked);
        }

        if (rangeButton != null)
        {
            rangeButton.onClick.RemoveListener(OnRangeClicked);
        }
    }

    private void HandleMetaPointsChanged(int points)
    {
        Refresh();
    }

    private void HandleInventoryChanged()
    {
        Refresh();
    }

    private void HandleLanguageChanged()
    {
        Refresh();
    }

    /// <summary>
    /// 強化ボタンに乗った・外れたの知らせを受けて、予告を出す強化を切り替えます。
    /// 外れた知らせは、いま予告している強化と同じ時だけ予告を消します。
    /// </summary>
    private void HandleUpgradePreviewChanged(UpgradeType type, bool show)
    {
        // The event carries no unit, so every enabled row previews that type. A hide only counts
        // when it matches the current type, so a late exit from one button after entering another
        // keeps the newer preview.
        if (show)
        {
            isPreviewing = true;
            previewType = type;
        }
        else if (previewType == type)
        {
            isPreviewing = false;
        }

        Refresh();
    }

    private void OnAttackClicked()
    {
        Upgrade(UpgradeType.Attack);
    }

    private void OnAttackSpeedClicked()
    {
        Upgrade(UpgradeType.AttackSpeed);
    }

    private void OnRangeClicked()
    {
        Upgrade(UpgradeType.Range);
    }

    private void Upgrade(UpgradeType type)
    {
        // A missing or locked unit makes the click do nothing.
        if (unit == null || !IsUnlocked())
        {
            return;
        }

        // 通す/弾く の中身は MetaUpgradeService にある。
        if (!MetaUpgradeService.TryUpgrade(unit.Id, type, upgradeData))
        {
            return;
        }

        // The level is read back after the upgrade, so the event and the animation both get the
        // new value.
        int newLevel = MetaUpgradeService.GetLevel(unit.Id, type);
        GameEvents.RaiseUnitUpgraded(unit, type, newLevel);
        GameEvents.RaiseSoundRequested(SoundId.Stamp);
        GameEvents.RaiseVoiceRequested(unit, VoiceCategory.Place);
        PlayUpgradeEffect(type, newLevel);
    }

    /// <summary>
    /// ハンコの「ポン」→ 紙が揺れる → バーが伸びる。
    /// OnDisable で強制的に最終値に戻すので、演出の途中で画面を閉じても表示が壊れません。
    /// </summary>
    private void PlayUpgradeEffect(UpgradeType type, int newLevel)
    {
        // A coroutine cannot start on an inactive object, so the effect is skipped; the row's next
        // Refresh still shows the final values.
        if (!isActiveAndEnabled)
        {
            return;
        }

        // Ending any earlier animation first puts back its bar color, so runningBarColor below is
        // never captured mid-flash.
        FinishEffect();

        RectTransform target = shakeTarget != null ? shakeTarget : (RectTransform)transform;
        if (!hasShakeBase)
        {
            shakeBase = target.anchoredPosition;
            hasShakeBase = true;
        }

        // Either may be null when that slot is unassigned; the routine then skips that part.
        runningStamp = GetStamp(type);
        runningBar = GetProgress(type);
        if (runningBar != null)
        {
            runningBarColor = runningBar.color;
        }

        effectRoutine = StartCoroutine(UpgradeEffectRoutine(target, newLevel));
    }

    private IEnumerator UpgradeEffectRoutine(RectTransform target, int newLevel)
    {
        // Max(1, …) keeps the division away from zero; e.g. with max 5 and new level 3, the bar
        // grows from 0.4 to 0.6.
        int maxLevel = Mathf.Max(1, upgradeData.GetMaxLevel(unit.Id));
        float fromFill = (newLevel - 1) / (float)maxLevel;
        float toFill = newLevel / (float)maxLevel;

        float shakeStart = stampDuration * 0.7f;
        float barStart = 0.1f;
        // Length is whichever part ends last. With defaults: stamp 0.22, shake 0.154 + 0.2 =
        // 0.354, bar 0.1 + 0.35 = 0.45, so the animation lasts 0.45 s.
        float total = Mathf.Max(stampDuration, shakeStart + shakeDuration, barStart + barDuration);

        float t = 0f;
        while (t < total)
        {
            if (runningStamp != null)
            {
                float rate = Mathf.Clamp01(t / stampDuration);
                // Cubic ease-out, so the stamp shrinks fast then settles. Halfway through, eased
                // is 0.875 and the scale is 1.8 − 0.8 × 0.875 = 1.1.
                float eased = 1f - (1f - rate) * (1f - rate) * (1f - rate);
                runningStamp.localScale = Vector3.one * Mathf.Lerp(stampStartScale, 1f, eased);
            }

            // Negative before the shake starts and 1 or more after it ends; outside that window
            // the row rests at shakeBase, and inside it the random offset shrinks linearly to
            // zero.
            float shakeRate = (t - shakeStart) / shakeDuration;
            if (shakeRate >= 0f && shakeRate < 1f)
            {
                target.anchoredPosition = shakeBase
                    + Random.insideUnitCircle * shakeAmplitude * (1f - shakeRate);
            }
            else
            {
                target.anchoredPosition = shakeBase;
            }

            if (runningBar != null)
            {
                // Clamped to 0 before barStart, so for the first 0.1 s the bar holds its old fill
                // in the flash color.
                float rate = Mathf.Clamp01((t - barStart) / barDuration);
                float eased = 1f - (1f - rate) * (1f - rate);
                runningBar.fillAmount = Mathf.Lerp(fromFill, toFill, eased);
                // 伸びながら光らせてから、行の本来の色に戻す。
                runningBar.color = Color.Lerp(barFlashColor, runningBarColor, rate);
            }

            yield return null;
            // Unscaled time keeps the animation running even when the game's time scale is zero.
            t += Time.unscaledDeltaTime;
        }

        // A normal end goes through the same reset as an interruption, so the final state never
        // depends on the last frame's eased values.
        FinishEffect();
    }

    /// <summary>
    /// 演出を最後の姿に戻し、テキストも本来の値で書き直します。
    /// </summary>
    private void FinishEffect()
    {
        if (effectRoutine != null)
        {
            StopCoroutine(effectRoutine);
            effectRoutine = null;
        }

        if (runningStamp != null)
        {
            runningStamp.localScale = Vector3.one;
            runningStamp = null;
        }

        if (runningBar != null)
        {
            runningBar.color = runningBarColor;
            runningBar = null;
            // Refresh is needed only after a bar animation, because RefreshButton skips whichever
            // bar is running; with runningBar cleared, it writes the true fill.
            Refresh();
        }

        // Uses the same target choice as PlayUpgradeEffect, and does nothing until a base position
        // has been taken.
        if (hasShakeBase)
        {
            RectTransform target = shakeTarget != null ? shakeTarget : (RectTransform)transform;
            target.anchoredPosition = shakeBase;
        }
    }

    /// <summary>
    /// Every type other than Attack and AttackSpeed maps to the range slot, here and in
    /// GetProgress.
    /// </summary>
    private RectTransform GetStamp(UpgradeType type)
    {
        switch (type)
        {
            case UpgradeType.Attack:
                return attackStamp;
            case UpgradeType.AttackSpeed:
                return attackSpeedStamp;
            default:
                return rangeStamp;
        }
    }

    private Image GetProgress(UpgradeType type)
    {
        switch (type)
        {
            case UpgradeType.Attack:
                return attackProgress;
            case UpgradeType.AttackSpeed:
                return attackSpeedProgress;
            default:
                return rangeProgress;
        }
    }

    /// <summary>
    /// この行が表すユニットを差し替えます。途中の演出は終わらせてから書き直します。
    /// </summary>
    public void SetUnit(UnitData newUnit)
    {
        // The old unit's stamp, bar and position are restored before the row starts showing the
        // new unit.
        FinishEffect();
        unit = newUnit;
        Refresh();
    }

    /// <summary>強化の先生が、いまどのキャラクターを見ているかを知るために使います。</summary>
    public UnitData Unit => unit;

    /// <summary>
    /// 強化ボタンの位置を教えます。見た目の矩形を返すだけで、ここから強化は実行しません。
    /// </summary>
    public RectTransform GetUpgradeButtonRect(UpgradeType type)
    {
        // Unknown types fall to the range button. Null comes back when that button is unassigned,
        // and the highlight then draws nothing.
        Button button = type switch
        {
            UpgradeType.Attack => attackButton,
            UpgradeType.AttackSpeed => attackSpeedButton,
            _ => rangeButton
        };
        return button != null ? (RectTransform)button.transform : null;
    }

    private bool IsUnlocked()
    {
        return MetaUpgradeService.IsUnlocked(unit);
    }

    private void Refresh()
    {
        // On missing data it logs and returns, so labels and buttons keep whatever state they
        // already had.
        if (unit == null || upgradeData == null)
        {
            Debug.LogError("[強化の行] " + name + " の Unit か Upgrade Data が未設定です。", this);
            return;
        }

        bool unlocked = IsUnlocked();

        if (nameText != null)
        {
            string unitName = Loc.GetDisplayName(unit);
            nameText.text = unlocked ? unitName : Loc.Get("upgrade.locked", unitName);
        }

        RefreshButton(attackButton, attackLabel, attackGrade, attackProgress, attackGhost,
            UpgradeType.Attack, unlocked);
        RefreshButton(attackSpeedButton, attackSpeedLabel, attackSpeedGrade, attackSpeedProgress,
            attackSpeedGhost, UpgradeType.AttackSpeed, unlocked);
        RefreshButton(rangeButton, rangeLabel, rangeGrade, rangeProgress, rangeGhost,
            UpgradeType.Range, unlocked);

        // 成績の札は行そのものの子にします。
        if (gradeBadge == null)
        {
            // Attached on the first complete Refresh and reused after that, taking the name text's
            // font when there is one.
            gradeBadge = GradeBadgeView.Attach((RectTransform)transform,
                nameText != null ? nameText.font : null);
        }

        gradeBadge.Show(unit);
    }

    private void RefreshButton(Button button, TMP_Text label, TMP_Text grade, Image progress,
        Image ghost, UpgradeType type, bool unlocked)
    {
        int level = MetaUpgradeService.GetLevel(unit.Id, type);
        int maxLevel = upgradeData.GetMaxLevel(unit.Id);
        bool isMax = level >= maxLevel;
        // Cost is looked up at the current level, so it is the price of the next step.
        int cost = upgradeData.GetCost(level);

        // 強化パーツ。必要なパーツが無い強化では いつも揃っているものとして扱う。
        UpgradePartData part = null;
        int partCount = 0;
        // A locked unit skips the part check, which leaves hasStock true and adds no notice.
        bool needsPart = unlocked && MetaUpgradeService.TryGetRequiredPart(
            unit.Id, type, upgradeData, out part, out partCount);

        bool hasStock = true;
        string partNotice = "";
        if (needsPart)
        {
            int owned = SaveManager.Data.GetItemCount(part.Id);
            hasStock = owned >= partCount;
            ItemCatalog catalog = upgradeData.PartRequirements.Catalog;
            string partName = catalog != null ? catalog.GetDisplayName(part) : part.Id;
            // A shortfall paints only the owned count in partShortColor via a TMP color tag; e.g.
            // owning 1 of 3 colors just the 1.
            string ownedText = hasStock
                ? owned.ToString()
                : $"<color=#{ColorUtility.ToHtmlStringRGB(partShortColor)}>{owned}</color>";
            partNotice = "\n" + Loc.Get("upgrade.part_need", partName, ownedText, partCount);
        }

        // With both a grade table and a grade text the label shows the next grade and its cost;
        // otherwise it falls back to a level/max text.
        if (grade != null && gradeTable != null)
        {
            // A locked unit shows "?" in place of a grade.
            grade.text = unlocked ? gradeTable.GetGrade(level, maxLevel) : "?";

            if (label != null)
            {
                label.text = !unlocked
                    ? Loc.Get("upgrade.locked", Loc.Get(GetTitleKey(type)))
                    : isMax
                        ? Loc.Get("upgrade.max_grade")
                        : Loc.Get("upgrade.next_grade",
                            gradeTable.GetGrade(level + 1, maxLevel), cost) + partNotice;
            }
        }
        else if (label != null)
        {
            string title = Loc.Get("upgrade.level", Loc.Get(GetTitleKey(type)), level, maxLevel);
            string detail = isMax ? Loc.Get("upgrade.max") : Loc.Get("upgrade.next", cost);
            label.text = title + "\n" + detail + partNotice;
        }

        // 演出の途中は触らない(FinishEffect がもう一度 Refresh する)。
        if (progress != null && progress != runningBar)
        {
            // Locked units or a zero max show an empty bar; e.g. level 2 of 5 fills 0.4.
            progress.fillAmount = unlocked && maxLevel > 0 ? (float)level / maxLevel : 0f;
        }

        // 予告は、マウスが乗っている強化ボタンの強化だけに出す。
        if (ghost != null)
        {
            bool showNext = isPreviewing
                && previewType == type
                && unlocked
                && !isMax
                && maxLevel > 0;

            // E.g. level 2 of 5, hovered on this type, draws the ghost at 0.6 behind the 0.4 bar.
            ghost.fillAmount = showNext ? (level + 1) / (float)maxLevel : 0f;
        }

        if (button != null)
        {
            bool notEnoughPoints = SaveManager.Data.MetaPoints < cost;
            // Pressable only when unlocked, below max, with points for the next cost and enough
            // parts.
            button.interactable = unlocked && !isMax && !notEnoughPoints && hasStock;
        }
    }

    private static string GetTitleKey(UpgradeType type)
    {
        switch (type)
        {
            case UpgradeType.Attack:
                return "upgrade.attack";
            case UpgradeType.AttackSpeed:
                return "upgrade.attack_speed";
            default:
                return "upgrade.range";
        }
    }
}
