/*
 * Fills a unit's record panel: the stat rows with their upgrade and weapon bonuses, the portrait
 * header, the skill section, a limit-break band for bosses, the weapon slot and the boss shard
 * slip. Render is the one redraw path. It runs on enable, on unit or number changes, on game
 * events and language changes, and on every frame of a count-up. The count-up coroutine only moves
 * countProgress, which Multiplier reads to blend the previous level's multiplier into the new one.
 * The limit-break band is built once, on the first unlocked boss with a config, and its click and
 * hover feed back into this panel.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UnitStatsPanelView : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("強化の倍率(強化の行と同じものを入れる)")]
    [SerializeField] private MetaUpgradeData upgradeData;
    [Tooltip("強化で増えた分の文字の色を取る UiTheme")]
    [SerializeField] private UiTheme theme;

    [Header("値を出す文字")]
    [SerializeField] private TMP_Text hpValue;
    [SerializeField] private TMP_Text attackValue;
    [SerializeField] private TMP_Text intervalValue;
    [SerializeField] private TMP_Text rangeValue;

    [Header("【UQ-3】個人記録の部品(どれも空でもよい)")]
    [Tooltip("紙の書類の色。入れると、強化で増えた分の文字を、紙の上で読める色にする")]
    [SerializeField] private PaperTheme paperTheme;
    [Tooltip("右上の「No.001」")]
    [SerializeField] private TMP_Text numberText;
    [Tooltip("写真の欄の顔の絵")]
    [SerializeField] private Image portraitImage;
    [Tooltip("顔の絵が無い時に出す、名前の1文字目")]
    [SerializeField] private TMP_Text portraitPlaceholder;
    [Tooltip("未解放のボスの顔の絵の色(黒い影)")]
    [SerializeField] private Color lockedPortraitColor = new Color(0f, 0f, 0f, 0.9f);
    [Tooltip("未解放のボスの時だけ出す「機密」のハンコ")]
    [SerializeField] private GameObject lockedStamp;

    [Header("【SK-5a】固有スキルの欄(どれも空でもよい)")]
    [Tooltip("スキルの欄全体。スキルの無いユニットの時は、ここごと隠す")]
    [SerializeField] private GameObject skillRoot;
    [SerializeField] private TMP_Text skillName;
    [SerializeField] private TMP_Text skillDescription;
    [Tooltip("クールタイム・効果の時間・範囲などの数値の行")]
    [SerializeField] private TMP_Text skillDetail;

    [Header("【I-3b】武器の欄(AR・SMG の時だけ出す)")]
    [Tooltip("武器の名前と効果を出すためのカタログ(Assets/Data/Items/ItemCatalog.asset)。空だと武器の欄を出さない")]
    [SerializeField] private ItemCatalog itemCatalog;
    [Tooltip("【N-2】成績評価の紙の下の「武器スロット」の紙。今の武器の表示と、「武器を選ぶ」ボタンはここにある。空だと武器を出さない")]
    [SerializeField] private WeaponSlotPanelView weaponSlot;

    [Header("【SH-1】未開放のボスの欠片")]
    [Tooltip("未開放のボスを選んだ時だけ出す「生体サンプル回収状況」の紙(武器スロットの紙と同じ場所)。空だと出さない")]
    [SerializeField] private BossShardSlipView shardSlip;

    /// <summary>
    /// Stays null until SetUnit is called; Render does nothing while it is null.
    /// </summary>
    private UnitData unit;
    /// <summary>
    /// Shown as three digits, so 7 becomes "007".
    /// </summary>
    private int recordNumber;

    [Header("【UQ-4】強化した時の数字のカウントアップ")]
    [Tooltip("前の値から新しい値まで、数字が増えていく時間(秒)")]
    [SerializeField, Min(0.01f)] private float countUpDuration = 0.5f;
    [Tooltip("カウントアップの始めに、数字を大きくする倍率")]
    [SerializeField, Min(1f)] private float countUpPunchScale = 1.25f;
    /// <summary>
    /// Count-up state: countProgress of 1 means no animation, and only countingType's row is
    /// blended.
    /// </summary>
    private Coroutine countRoutine;
    private UpgradeType countingType;
    private TMP_Text countingText;
    private float countProgress = 1f;

    // プレビュー中は、対象の行に「次に上がった時の数字」を薄色で足す
    private bool isPreviewing;
    private UpgradeType previewType;

    // 限界突破の帯・ホバーでの説明・達成時の演出
    private LimitBreakBandView breakBand;
    private Coroutine skillFlashRoutine;
    /// <summary>
    /// The skill detail colour from before the gold flash, restored when the flash ends or is
    /// stopped.
    /// </summary>
    private Color skillDetailColor;
    private LimitBreakTooltip breakTooltip;
    private bool isBreakHovered;

    private void Awake()
    {
        // 成績カードの箱と、武器スロットの紙は、別々の目印にする
        // (箱の中を広げる行と、紙の中を広げる要素を分けるため)
        TutorialAnchor.Mark(this, TutorialHighlightTarget.UpgradeStats);
        TutorialAnchor.Mark(weaponSlot, TutorialHighlightTarget.UpgradeWeapon);
    }

    /// <summary>
    /// Subscriptions are paired with OnDisable, so a disabled panel gets no redraws.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnMetaPointsChanged += HandleMetaPointsChanged;
        GameEvents.OnUnitUpgraded += HandleUnitUpgraded;
        GameEvents.OnUpgradePreviewChanged += HandleUpgradePreviewChanged;
        GameEvents.OnWeaponEquipChanged += HandleWeaponEquipChanged;
        Loc.OnLanguageChanged += Render;

        // Redraws at once to catch up with anything that changed while the panel was disabled.
        Render();
    }

    private void OnDisable()
    {
        GameEvents.OnMetaPointsChanged -= HandleMetaPointsChanged;
        GameEvents.OnUnitUpgraded -= HandleUnitUpgraded;
        GameEvents.OnUpgradePreviewChanged -= HandleUpgradePreviewChanged;
        GameEvents.OnWeaponEquipChanged -= HandleWeaponEquipChanged;
        Loc.OnLanguageChanged -= Render;

        // Resets the enlarged text scale and progress, so a count-up cut short never leaves a
        // half-grown number.
        StopCountUp();
        StopSkillFlash();
    }

    public UnitData CurrentUnit => unit;

    // 今、見えているものが持つスキル。解放前は出さない
    public UnitSkillData CurrentSkill =>
        unit != null && MetaUpgradeService.IsUnlocked(unit) ? unit.AllySkill : null;

    public void SetUnit(UnitData newUnit)
    {
        // Stops any count-up first, so an animation for the old unit does not blend the new unit's
        // values.
        StopCountUp();
        unit = newUnit;
        Render();
    }

    // 図鑑で何番目のユニットか(左の一覧はこの順)
    public void SetRecordNumber(int number)
    {
        recordNumber = number;
        Render();
    }

    private void HandleMetaPointsChanged(int points)
    {
        Render();
    }

    private void Render()
    {
        // Without a unit or its ally stats, nothing is drawn and the panel keeps its old contents.
        if (unit == null || unit.AllyStats == null)
        {
            return;
        }

        bool unlocked = MetaUpgradeService.IsUnlocked(unit);
        RenderRecord(unlocked);
        RenderSkill(unlocked);
        RenderLimitBreak(unlocked);
        RenderWeapon(unlocked);
        RenderShardSlip(unlocked);

        // A locked unit still gets its header, skill frame, band and slips drawn above; only the
        // numbers are hidden.
        if (!unlocked)
        {
            SetText(hpValue, "???");
            SetText(attackValue, "???");
            SetText(intervalValue, "???");
            SetText(rangeValue, "???");
            return;
        }

        UnitStats stats = unit.AllyStats;
        // Neutral factors, used as they are when upgradeData is missing.
        float attackMul = 1f;
        float intervalMul = 1f;
        float rangeMul = 1f;
        if (upgradeData != null)
        {
            attackMul = Multiplier(UpgradeType.Attack, upgradeData.GetAttackMultiplier);
            intervalMul = Multiplier(UpgradeType.AttackSpeed, upgradeData.GetAttackIntervalMultiplier);
            rangeMul = Multiplier(UpgradeType.Range, upgradeData.GetRangeMultiplier);
        }

        // 武器の補正も、強化と同じく「終わりの値」に掛けておく
        float weaponAttack = 1f;
        float weaponInterval = 1f;
        float weaponRange = 1f;
        if (unit.CanEquipWeapon)
        {
            WeaponEquipService.GetMultipliers(
                unit.Id,
                itemCatalog,
                out weaponAttack,
                out weaponInterval,
                out weaponRange);
        }

        // Weapon factors multiply onto the upgrade ones, so the bonus includes both. Example:
        // attack 10, upgrade 1.2, weapon 1.1 gives 1.32, shown as "13.2 (+3.2)".
        attackMul *= weaponAttack;
        intervalMul *= weaponInterval;
        rangeMul *= weaponRange;

        // HP takes no multiplier, so it never shows a bonus or a preview.
        SetText(hpValue, Format(stats.MaxHp));

        // 強化で増えた分(補正値 − 1)を、緑色の括弧書きで足す
        // プレビュー中は、次に上がった時の値も矢印つきで出す
        SetText(attackValue,
            WithBonus(Format(stats.Attack * attackMul), stats.Attack * (attackMul - 1f)) +
            PreviewArrow(UpgradeType.Attack,
                level => Format(stats.Attack * upgradeData.GetAttackMultiplier(level) * weaponAttack)));
        // A shorter interval is better, so multipliers below 1 give a negative difference.
        // Example: 2 s at 0.8 shows "1.6 s (-0.4)". Each preview lambda uses the full next-level
        // multiplier and never the blended one. It only runs after PreviewArrow has checked that
        // upgradeData is present.
        SetText(intervalValue,
            WithBonus(Loc.Get("stats.seconds", Format(stats.AttackInterval * intervalMul)), stats.AttackInterval * (intervalMul - 1f)) +
            PreviewArrow(UpgradeType.AttackSpeed,
                level => Loc.Get("stats.seconds", Format(stats.AttackInterval * upgradeData.GetAttackIntervalMultiplier(level) * weaponInterval))));
        SetText(rangeValue,
            WithBonus(Loc.Get("stats.meters", Format(stats.Range * rangeMul)), stats.Range * (rangeMul - 1f)) +
            PreviewArrow(UpgradeType.Range,
                level => Loc.Get("stats.meters", Format(stats.Range * upgradeData.GetRangeMultiplier(level) * weaponRange))));
    }

    // プレビュー中、この行の指標が「次に上がった時の数字」を矢印つきで返す
    // 最大まで来ていたら、足さない
    private string PreviewArrow(UpgradeType type, System.Func<int, string> nextText)
    {
        // An arrow appears only on the previewed row, and never without upgrade data.
        if (!isPreviewing || previewType != type || upgradeData == null)
        {
            return string.Empty;
        }

        int level = MetaUpgradeService.GetLevel(unit.Id, type);
        // At max level there is no next value, so nothing is appended; otherwise the text is built
        // for level + 1.
        if (level >= upgradeData.GetMaxLevel(unit.Id))
        {
            return string.Empty;
        }

        // Colour order: paper seal colour, then theme accent, then a fixed hex.
        string color = paperTheme != null
            ? ColorUtility.ToHtmlStringRGB(paperTheme.SealColor)
            : theme != null ? ColorUtility.ToHtmlStringRGB(theme.AccentColor) : "E04030";
        return " <size=80%><color=#" + color + ">→ " + nextText(level + 1) + "</color></size>";
    }

    private void HandleUpgradePreviewChanged(UpgradeType type, bool show)
    {
        if (show)
        {
            isPreviewing = true;
            previewType = type;
        }
        else if (previewType == type)
        {
            isPreviewing = false;
        }

        Render();
    }

    // カウントアップの途中は、上がりきる前の倍率を使う
    private float Multiplier(UpgradeType type, System.Func<int, float> byLevel)
    {
        // Example: level 2 gives 1.2, level 1 gives 1.1, and progress 0.5 returns 1.15. At level 0
        // there is no previous level, so the full value is used.
        int level = MetaUpgradeService.GetLevel(unit.Id, type);
        float full = byLevel(level);
        if (countingType == type && countProgress < 1f && level > 0)
        {
            return Mathf.Lerp(byLevel(level - 1), full, countProgress);
        }
        return full;
    }

    private void HandleUnitUpgraded(UnitData upgradedUnit, UpgradeType type, int newLevel)
    {
        // Upgrades to other units are ignored, and an inactive panel cannot start a coroutine.
        if (upgradedUnit != unit || !isActiveAndEnabled)
        {
            return;
        }

        // A second upgrade during a count-up restarts it from the newest level.
        StopCountUp();
        countRoutine = StartCoroutine(CountUpRoutine(type));
    }

    private IEnumerator CountUpRoutine(UpgradeType type)
    {
        countingType = type;
        countingText = GetValueText(type);

        // Unscaled time keeps the animation running while the game's time scale is 0.
        for (float t = 0f; t < countUpDuration; t += Time.unscaledDeltaTime)
        {
            float normalized = t / countUpDuration;
            // Ease-out: when half the time has passed, progress is already 0.75.
            countProgress = 1f - (1f - normalized) * (1f - normalized); // ease out
            if (countingText != null)
            {
                // The scale shrinks linearly from the punch size back to 1 over the same time.
                countingText.transform.localScale = Vector3.one * Mathf.Lerp(countUpPunchScale, 1f, normalized);
            }
            Render();
            yield return null;
        }

        // Sets progress back to 1 and redraws, so the final frame shows exact values.
        StopCountUp();
        Render();
    }

    private void StopCountUp()
    {
        if (countRoutine != null)
        {
            StopCoroutine(countRoutine);
            countRoutine = null;
        }
        if (countingText != null)
        {
            countingText.transform.localScale = Vector3.one;
            countingText = null;
        }
        countProgress = 1f;
    }

    /// <summary>
    /// Range and any other type fall through to the range row.
    /// </summary>
    private TMP_Text GetValueText(UpgradeType type)
    {
        switch (type)
        {
            case UpgradeType.Attack: return attackValue;
            case UpgradeType.AttackSpeed: return intervalValue;
            default: return rangeValue;
        }
    }

    private void RenderRecord(bool unlocked)
    {
        // No.001 は「一覧の何番目か」の問題なので、解放前でも出す
        if (numberText != null)
        {
            // The number is shown even when locked, because it is only the position in the list.
            numberText.text = Loc.Get("record.number", recordNumber.ToString("000"));
        }

        Sprite portrait = unit.Portrait;
        if (portraitImage != null)
        {
            portraitImage.sprite = portrait;
            portraitImage.color = unlocked ? Color.white : lockedPortraitColor;
            // With no sprite, the image is hidden and the placeholder letter is shown instead.
            portraitImage.gameObject.SetActive(portrait != null);
        }

        // 顔の絵が無ければ、その代わりに名前の1文字目を出す
        if (portraitPlaceholder != null)
        {
            string name = Loc.GetDisplayName(unit);
            portraitPlaceholder.gameObject.SetActive(portrait == null);
            // A locked unit or an empty name shows "?" rather than its first letter.
            portraitPlaceholder.text = !unlocked || string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1);
        }

        if (lockedStamp != null)
        {
            lockedStamp.SetActive(!unlocked);
        }
    }

    // スキルの欄。スキルの無いユニット(ザコ)の時は枠ごと隠す
    // 解放前も、枠だけは見せる(どんなスキルか答えは出さない)
    private void RenderSkill(bool unlocked)
    {
        UnitSkillData skill = unit.AllySkill;

        if (skillRoot != null)
        {
            // The whole section is hidden only when the unit has no skill at all.
            skillRoot.SetActive(skill != null);
        }

        if (skill == null)
        {
            return;
        }

        // Locked units keep the frame but show no name, description or numbers.
        if (!unlocked)
        {
            SetText(skillName, "???");
            SetText(skillDescription, "???");
            SetText(skillDetail, string.Empty);
            return;
        }

        SetText(skillName, Loc.Get(skill.NameKey));
        SetText(skillDescription, Loc.Get(skill.DescriptionKey));

        // 強化で増えた分は、括弧で足す(いま効いている値を数字で見せる)
        // 個数の行も、今の値で出す
        SetText(skillDetail, UnitSkillStatsText.BuildFor(unit, skill));
    }

    // 強化で増えた分を、緑色の括弧に入れた末尾に付ける。ほぼ 0 なら出さない
    private string WithBonus(string valueText, float difference)
    {
        // A difference under 0.005 would print as "0" under the two-decimal format, so it is
        // dropped.
        if (Mathf.Abs(difference) < 0.005f)
        {
            return valueText;
        }

        string sign = difference > 0f ? "+" : "-";
        // Colour order: paper bonus colour, then theme OK colour, then a fixed hex.
        string color = paperTheme != null
            ? ColorUtility.ToHtmlStringRGB(paperTheme.BonusColor)
            : theme != null ? ColorUtility.ToHtmlStringRGB(theme.OkColor) : "66E699";
        return valueText + " <size=75%><color=#" + color + ">(" + sign +
               Format(Mathf.Abs(difference)) + ")</color></size>";
    }

    // 限界突破の帯。ボスの選択中、かつ設定がある時だけ出す
    private void RenderLimitBreak(bool unlocked)
    {
        LimitBreakConfig config = upgradeData != null ? upgradeData.LimitBreak : null;
        BossData boss = unit as BossData;
        // Hides both the band and its tooltip when the unit is locked, not a boss, or has no
        // limit-break config.
        if (!unlocked || boss == null || config == null)
        {
            if (breakBand != null)
            {
                breakBand.gameObject.SetActive(false);
            }
            HideBreakTooltip();
            return;
        }

        BuildBreakUiIfNeeded();
        breakBand.gameObject.SetActive(true);

        // The band gets the current count, the cap, surplus shards, the next cost and whether a
        // break is possible now.
        int breakCount = LimitBreakService.GetBreakCount(boss.Id);
        breakBand.Render(
            breakCount,
            config.MaxBreaks,
            LimitBreakService.GetSurplusShards(boss, config),
            config.GetNextCost(breakCount),
            LimitBreakService.CanBreak(boss, config));

        // ホバー中に出番が変わったら、説明の中身も取り替える
        // (突破する前に見ている時、突破の直後の時)
        if (isBreakHovered)
        {
            // Refreshes an open tooltip so its status matches the count just drawn.
            ShowBreakTooltip();
        }
    }

    // ホバー中だけ説明を出す
    public void NotifyBreakHover(bool hovered)
    {
        isBreakHovered = hovered;
        if (hovered)
        {
            ShowBreakTooltip();
        }
        else
        {
            HideBreakTooltip();
        }
    }

    private void ShowBreakTooltip()
    {
        BossData boss = unit as BossData;
        LimitBreakConfig config = upgradeData != null ? upgradeData.LimitBreak : null;
        UnitSkillData skill = unit != null ? unit.AllySkill : null;
        // Any missing piece hides the tooltip instead of showing partial text.
        if (boss == null || config == null || skill == null || breakBand == null)
        {
            HideBreakTooltip();
            return;
        }

        if (breakTooltip == null)
        {
            // The tooltip goes under the root canvas, or under this panel if there is no canvas,
            // and is created only once.
            Canvas rootCanvas = GetComponentInParent<Canvas>();
            Transform parent = rootCanvas != null ? rootCanvas.rootCanvas.transform : transform;
            TMP_FontAsset font = theme != null ? theme.Font : hpValue != null ? hpValue.font : null;
            breakTooltip = LimitBreakTooltip.Create(parent, theme, font);
        }

        // 1 段ごとの伸びは 1 段目の値で見せ、残りの状態は今の段数から作る
        int powerPercent = Mathf.RoundToInt((config.GetSkillPowerMultiplier(1) - 1f) * 100f);
        int cooldownPercent = Mathf.RoundToInt((1f - config.GetSkillCooldownMultiplier(1)) * 100f);
        string desc = Loc.Get("limitbreak.tip.desc", Loc.Get(skill.NameKey)) + "\n" +
                      Loc.Get("limitbreak.tip.per_break", powerPercent, cooldownPercent);

        // 個数を増やす設計の時、まだ足しきっていなければその行も出す
        int totalCountBonus = config.GetSkillExtraCount(config.MaxBreaks);
        if (UnitSkillStatsText.HasCount(skill) && totalCountBonus > 0 && config.CountBonusBreak <= config.MaxBreaks)
        {
            desc += "\n" + Loc.Get("limitbreak.tip.count", config.CountBonusBreak, totalCountBonus);
        }

        int breakCount = LimitBreakService.GetBreakCount(boss.Id);
        // At the cap the status shows the max text; below it, the next cost and the surplus
        // shards.
        string status = breakCount >= config.MaxBreaks
            ? Loc.Get("limitbreak.tip.max")
            : Loc.Get("limitbreak.tip.next", config.GetNextCost(breakCount), LimitBreakService.GetSurplusShards(boss, config));

        breakTooltip.Show(Loc.Get("limitbreak.button"), desc, status, breakBand.Rect);
    }

    private void HideBreakTooltip()
    {
        if (breakTooltip != null)
        {
            breakTooltip.Hide();
        }
    }

    private void HandleBreakClicked()
    {
        BossData boss = unit as BossData;
        LimitBreakConfig config = upgradeData != null ? upgradeData.LimitBreak : null;

        // TryBreak decides whether the break happens; the voice, band effect and skill flash play
        // only on success.
        if (LimitBreakService.TryBreak(boss, config))
        {
            // 突破は「ユニットを置いた音」と同じ扱いにして良い(新しい音は足さない)
            GameEvents.RaiseVoiceRequested(unit, VoiceCategory.Place);
            breakBand.PlayBreakEffect();
            FlashSkillDetail();
        }
    }

    // 帯は、このパネルの中に一度だけ作る
    private void BuildBreakUiIfNeeded()
    {
        if (breakBand != null)
        {
            return;
        }

        TMP_FontAsset font = theme != null ? theme.Font : hpValue != null ? hpValue.font : null;
        // The band sits inside this panel, which must therefore have a RectTransform.
        breakBand = LimitBreakBandView.Create((RectTransform)transform, theme, paperTheme, font);
        // Subscribed once, because the band is built once.
        breakBand.Clicked += HandleBreakClicked;

        // The hover trigger is given this panel, which shows and hides the tooltip.
        LimitBreakHoverTrigger trigger = breakBand.gameObject.AddComponent<LimitBreakHoverTrigger>();
        trigger.Setup(this);
    }

    // スキルの欄を、一瞬、金色で見せる(突破の直後だけ)
    private void FlashSkillDetail()
    {
        // No flash without a detail text, or on an inactive panel.
        if (skillDetail == null || !isActiveAndEnabled)
        {
            return;
        }

        // Stopping first restores the saved colour, so the colour captured next is the real one
        // and not a half-faded gold.
        StopSkillFlash();
        skillDetailColor = skillDetail.color;
        skillFlashRoutine = StartCoroutine(SkillFlashRoutine());
    }

    private IEnumerator SkillFlashRoutine()
    {
        Color gold = new Color(0.85f, 0.6f, 0.12f, 1f);
        const float duration = 0.8f;
        // Fades from gold back to the saved colour over 0.8 seconds of unscaled time.
        for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
        {
            skillDetail.color = Color.Lerp(gold, skillDetailColor, t / duration);
            yield return null;
        }
        skillDetail.color = skillDetailColor;
        skillFlashRoutine = null;
    }

    private void StopSkillFlash()
    {
        if (skillFlashRoutine == null)
        {
            return;
        }

        // Stops the flash early and puts the saved colour straight back.
        StopCoroutine(skillFlashRoutine);
        skillFlashRoutine = null;
        // 消えかけの色を残したまま止めない
        skillDetail.color = skillDetailColor;
    }

    // 武器を替えたら、全ての指標を出し直す
    private void HandleWeaponEquipChanged(string unitId)
    {
        // The unit id is not checked, so a change to any unit redraws this panel.
        Render();
    }

    // 武器スロットの紙。ユニットの選択中、かつ資料がある時だけ出す
    private void RenderWeapon(bool unlocked)
    {
        if (weaponSlot == null)
        {
            return;
        }

        // The slot's content is allowed only for an unlocked unit that can equip weapons, with a
        // catalog set.
        bool allowed = unlocked && unit.CanEquipWeapon && itemCatalog != null;

        WeaponInstance instanceData = null;
        if (allowed)
        {
            WeaponEquipService.TryGetEquipped(unit.Id, out instanceData);
        }

        // The slot is called even when not allowed, with that flag and a null weapon.
        weaponSlot.Show(unit, allowed, instanceData, itemCatalog, theme);
    }

    // 未開放のボスを選んだ時だけ、欠片の集まり方を見せる
    private void RenderShardSlip(bool unlocked)
    {
        if (shardSlip != null)
        {
            // Non-bosses pass null; the slip gets whether the unit is still locked.
            shardSlip.Show(unit as BossData, !unlocked);
        }
    }

    private static string Format(float value)
    {
        // Up to two decimals with trailing zeros dropped: 1.50 gives "1.5", 3 gives "3".
        return value.ToString("0.##");
    }

    /// <summary>
    /// Skips unassigned text fields, so any optional row can be left empty.
    /// </summary>
    private static void SetText(TMP_Text text, string value)
    {
        if (text != null)
        {
            text.text = value;
        }
    }
}
