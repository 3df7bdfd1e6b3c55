/*
 * Mirrors a TrainingRangeDirector's meter and ally onto a data panel: text fields, anchor-driven
 * fill bars, a portrait and a pulsing cooldown bar. Update sends the recent DPS to the graph every
 * frame and runs the full Refresh once per refreshInterval of unscaled time. Refresh re-fetches
 * the skill runner when the ally changes, then writes the meter fields, the pops, the bars, the
 * skill row and the portrait. The cached runner and the last-seen values are shared between frames
 * so that changes can be detected. Any reference left unassigned is skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 練習室の左に出す「データパネル」の記入係。
///
/// 演出スイッチ(TrainingRangeDirector)の計測と味方キャラから、数字の欄・計器のバー・
/// キャラの顔を決めた間隔ごとに書き直す。スキルの発動中は待ち時間の帯を点滅させる。
/// 帯や光る画像が入っていない時は、その動きを省く(壊れない)。
/// 値の無い欄は "-" にする。
/// </summary>
public class TrainingRangeDataPanel : MonoBehaviour
{
    /// <summary>
    /// The only data source: while it or its Meter is null, Refresh writes nothing, though the cast
    /// blink still runs.
    /// </summary>
    [SerializeField] private TrainingRangeDirector director;

    [Header("数字の欄(上から順)")]
    [SerializeField] private TMP_Text timeValue;
    [SerializeField] private TMP_Text recentDpsValue;
    [SerializeField] private TMP_Text averageDpsValue;
    [SerializeField] private TMP_Text theoryDpsValue;
    [SerializeField] private TMP_Text totalDamageValue;
    [SerializeField] private TMP_Text splitValue;
    [SerializeField] private TMP_Text shotPowerValue;
    [SerializeField] private TMP_Text shotAverageValue;
    [SerializeField] private TMP_Text intervalValue;
    [SerializeField] private TMP_Text skillNameValue;
    [SerializeField] private TMP_Text skillStateValue;
    [SerializeField] private TMP_Text skillCastsValue;
    [SerializeField] private TMP_Text killsValue;
    [SerializeField] private TMP_Text healedValue;
    [SerializeField] private TMP_Text damageTakenValue;
    [SerializeField] private TMP_Text allyHpValue;
    [SerializeField] private TMP_Text breachesValue;

    [Header("【TD-2】計器のバー(中身の帯。右端の位置を割合で動かす)")]
    [Tooltip("通常攻撃の割合の帯(左から伸びる)")]
    [SerializeField] private RectTransform splitNormalFill;
    [Tooltip("スキルの割合の帯(右から伸びる)")]
    [SerializeField] private RectTransform splitSkillFill;
    [SerializeField] private RectTransform hpFill;
    [Tooltip("スキルの待ち時間の帯(たまるほど伸びる)")]
    [SerializeField] private RectTransform cooldownFill;

    [Tooltip("スキルの発動中に点滅させる画像(待ち時間の帯の中身)")]
    [SerializeField] private Graphic cooldownFillGraphic;
    [Tooltip("点滅の速さ(1秒に何回)。仮置き")]
    [SerializeField, Min(0.1f)] private float castBlinkRate = 4f;

    [Header("【TD-2】キャラの顔")]
    [SerializeField] private Image portraitImage;
    [Tooltip("顔の絵が無い時に出す、名前の1文字目")]
    [SerializeField] private TMP_Text portraitFallback;

    [Header("【TD-3】動き")]
    [Tooltip("直近の DPS のグラフ")]
    [SerializeField] private TrainingRangeDpsGraph dpsGraph;
    [Tooltip("リセット・切り替えの時に光らせる、パネル全体をおおう画像")]
    [SerializeField] private TrainingRangePanelFlash panelFlash;
    [Tooltip("大きな DPS の数字の跳ね(前に書いた時より、決めた割合以上に上がった時)")]
    [SerializeField] private TrainingRangePop recentDpsPop;
    [Tooltip("大きな DPS の数字を跳ねさせる、上がり方の割合(0.15 なら 15% 以上)。仮置き")]
    [SerializeField, Min(0f)] private float recentDpsPopRise = 0.15f;
    [Tooltip("回数の数字の跳ね(増えた時)")]
    [SerializeField] private TrainingRangePop skillCastsPop;
    [SerializeField] private TrainingRangePop killsPop;
    [SerializeField] private TrainingRangePop breachesPop;

    [Tooltip("数字を書き直す間隔(秒)。仮置き")]
    [SerializeField, Min(0.05f)] private float refreshInterval = 0.2f;

    /// <summary>
    /// Starts at 0, so the first Update refreshes at once.
    /// </summary>
    private float refreshTimer;
    private float lastRecentDps;
    private int lastSkillCasts;
    private int lastKills;
    private int lastBreaches;
    /// <summary>
    /// A negative value means no measurement has been seen yet, so RefreshMotion skips the flash on
    /// the first id.
    /// </summary>
    private int lastMeasurementId = -1;

    // 味方が入れ替わった時だけ取り直す。
    private Unit cachedAlly;
    /// <summary>
    /// Fetched with GetComponent only when the ally reference changes. A null ally gives a null
    /// runner, which UpdateCastBlink and RefreshSkill both treat as not casting or no skill.
    /// </summary>
    private UnitSkillRunner cachedRunner;
    private UnitData cachedUnitData;
    // cachedRunner.CooldownRemaining には“何秒たまったら使えるか”が無い(込めた時間だけ)。
    // 残り時間が増えた(= これから使ったスキルの待ち時間)のを見て、残りの一番長かった時を
    // “全部の時間” とみなし、そこからどれだけ減ったかで帯の動きを決める(減るほど伸びる)。
    private float cooldownTotal;
    private float lastCooldownRemaining;
    private Color cooldownBaseColor;
    /// <summary>
    /// The base color is captured once, on the first blink update, and is what the graphic returns
    /// to whenever casting stops.
    /// </summary>
    private bool hasCooldownBaseColor;

    private void Update()
    {
        UpdateCastBlink();

        // グラフには毎フレーム送る。
        if (dpsGraph != null && director != null && director.Meter != null)
        {
            // The graph gets the scaled delta, while the refresh timer below uses unscaled time.
            dpsGraph.Feed(director.Meter.RecentDps, Time.deltaTime);
        }

        // 計器は毎フレーム書き直さず、決めた間隔ごとに1回だけ書き直す。
        refreshTimer -= Time.unscaledDeltaTime;
        if (refreshTimer > 0f)
        {
            return;
        }
        // The timer is reset to the full interval rather than carrying over the overshoot, so a
        // long frame delays the next refresh.
        refreshTimer = refreshInterval;
        Refresh();
    }

    /// <summary>
    /// スキルを使っている間だけ待ち時間の帯の濃さを薄い色と濃い色の間で動かす(正弦の曲線で)。
    /// 透明にはならず、止まったら元の色に戻す。
    /// </summary>
    private void UpdateCastBlink()
    {
        if (cooldownFillGraphic == null)
        {
            return;
        }
        if (!hasCooldownBaseColor)
        {
            cooldownBaseColor = cooldownFillGraphic.color;
            hasCooldownBaseColor = true;
        }
        // cachedRunner is only replaced in Refresh, so a new ally's casting state shows here up to
        // one interval later.
        bool casting = cachedRunner != null && cachedRunner.IsCastingSkill;
        Color wanted = cooldownBaseColor;
        if (casting)
        {
            // 0 と 1 を行き来する正弦の曲線。
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * castBlinkRate * 2f * Mathf.PI);
            // Alpha swings between 35% and 100% of the base alpha, so the bar never goes fully
            // transparent.
            wanted.a = cooldownBaseColor.a * Mathf.Lerp(0.35f, 1f, t);
        }
        // Assigning only on change avoids touching the graphic every frame when idle.
        if (cooldownFillGraphic.color != wanted)
        {
            cooldownFillGraphic.color = wanted;
        }
    }

    private void Refresh()
    {
        if (director == null || director.Meter == null)
        {
            return;
        }
        TrainingRangeMeter meter = director.Meter;
        Unit ally = director.Ally;
        bool allyAlive = ally != null && !ally.IsDead;

        if (ally != cachedAlly)
        {
            cachedAlly = ally;
            cachedRunner = ally != null ? ally.GetComponent<UnitSkillRunner>() : null;
        }

        // --- 測る ---
        Set(timeValue, Seconds(meter.Elapsed, "F1"));
        Set(recentDpsValue, meter.RecentDps.ToString("F1"));
        Set(averageDpsValue, meter.AverageDps.ToString("F1"));
        Set(totalDamageValue, meter.TotalDamage.ToString("F0"));
        // P0 multiplies the share by 100 and adds a percent sign, so 0.25 shows as 25 percent.
        Set(splitValue, string.Format("{0:F0} / {1:F0}({2:P0})",
            meter.NormalDamage, meter.SkillDamage, meter.SkillShare));
        // 通常攻撃がまだ当たっていない時は "-" にする。
        Set(shotAverageValue, meter.NormalHits > 0 ? meter.AverageNormalHit.ToString("F0") : "-");
        Set(skillCastsValue, meter.SkillCasts.ToString());
        Set(killsValue, meter.Kills.ToString());
        Set(healedValue, meter.Healed.ToString("F0"));
        Set(damageTakenValue, meter.DamageTaken.ToString("F0"));
        Set(breachesValue, meter.Breaches.ToString());
        // Runs once per refresh because it compares against, then overwrites, the last-seen
        // values.
        RefreshMotion(meter);

        // 割合の帯
        {
            // まだダメージが無い時は、通常攻撃の帯を空に、スキルの帯も空にする。
            float skillShare = meter.SkillShare;
            bool measuring = meter.TotalDamage > 0f;
            // With no damage yet, both bars collapse: normal to 0–0 and skill to 1–1.
            SetFill(splitNormalFill, 0f, measuring ? 1f - skillShare : 0f);
            SetFill(splitSkillFill, measuring ? 1f - skillShare : 1f, 1f);
        }
        if (allyAlive)
        {
            float interval = ally.CurrentAttackInterval;
            // Theoretical DPS is attack divided by interval, e.g. 50 / 0.5 = 100.0. A zero or
            // negative interval shows "-".
            Set(theoryDpsValue, interval > 0f ? (ally.CurrentAttack / interval).ToString("F1") : "-");
            Set(shotPowerValue, ally.CurrentAttack.ToString("F0"));
            Set(intervalValue, Seconds(interval, "F2"));
            Set(allyHpValue, string.Format("{0:F0} / {1:F0}", ally.CurrentHp, ally.MaxHp));
            // A MaxHp of zero or less gives an empty bar instead of a division.
            SetFill(hpFill, 0f, ally.MaxHp > 0f ? ally.CurrentHp / ally.MaxHp : 0f);
        }
        else
        {
            Set(theoryDpsValue, "-");
            Set(shotPowerValue, "-");
            Set(intervalValue, "-");
            Set(allyHpValue, Loc.Get("range.ally.down"));
            SetFill(hpFill, 0f, 0f);
        }

        // スキル(行と帯)
        RefreshSkill(allyAlive);

        // 顔。絵は画像に、無い時は名前から
        RefreshPortrait();
    }

    /// <summary>
    /// 動きの判定。計測が切り替わった時はグラフを空に戻してパネルを一度光らせる
    /// (一番初めの計測では光らせない)。切り替わっていない時は前に書いた値と比べて
    /// 増えた時だけ数字を跳ねさせる。
    /// </summary>
    private void RefreshMotion(TrainingRangeMeter meter)
    {
        float recentDps = meter.RecentDps;
        // On a new measurement no pops fire, and the baselines below are overwritten so the new
        // run's counts are compared from here on.
        if (director.MeasurementId != lastMeasurementId)
        {
            bool firstTime = lastMeasurementId < 0; // 始まった時は前の計測が無い
            lastMeasurementId = director.MeasurementId;
            if (!firstTime)
            {
                if (dpsGraph != null)
                {
                    dpsGraph.Clear();
                }
                if (panelFlash != null)
                {
                    panelFlash.Play();
                }
            }
        }
        else
        {
            // The floor of 1 stops tiny values from popping. With a last value of 0, any DPS above
            // 1 pops.
            if (recentDps > 1f && recentDps > lastRecentDps * (1f + recentDpsPopRise))
            {
                Play(recentDpsPop);
            }
            if (meter.SkillCasts > lastSkillCasts)
            {
                Play(skillCastsPop);
            }
            if (meter.Kills > lastKills)
            {
                Play(killsPop);
            }
            if (meter.Breaches > lastBreaches)
            {
                Play(breachesPop);
            }
        }
        lastRecentDps = recentDps;
        lastSkillCasts = meter.SkillCasts;
        lastKills = meter.Kills;
        lastBreaches = meter.Breaches;
    }

    private static void Play(TrainingRangePop pop)
    {
        if (pop != null)
        {
            pop.Play();
        }
    }

    private void RefreshPortrait()
    {
        UnitData data = director.CurrentUnitData;
        // Only a changed UnitData reference rewrites the portrait. Because the cache starts null,
        // a null data at start leaves the image and the letter as set in the scene.
        if (data == cachedUnitData)
        {
            return;
        }
        cachedUnitData = data;
        Sprite portrait = data != null ? data.Portrait : null;
        if (portraitImage != null)
        {
            portraitImage.sprite = portrait;
            portraitImage.enabled = portrait != null;
        }
        if (portraitFallback != null)
        {
            string name = data != null ? Loc.GetDisplayName(data) : null;
            // The letter shows only when there is no sprite and a non-empty name. Substring takes
            // a single UTF-16 unit.
            portraitFallback.text = portrait == null && !string.IsNullOrEmpty(name)
                ? name.Substring(0, 1)
                : string.Empty;
        }
    }

    private void RefreshSkill(bool allyAlive)
    {
        UnitSkillData skill = cachedRunner != null ? cachedRunner.Skill : null;
        if (skill == null)
        {
            Set(skillNameValue, Loc.Get("range.skill.none"));
            Set(skillStateValue, "-");
            SetFill(cooldownFill, 0f, 0f);
            return;
        }

        // Falls back to the raw Id when no name key is set.
        Set(skillNameValue, string.IsNullOrEmpty(skill.NameKey) ? skill.Id : Loc.Get(skill.NameKey));

        float remaining = cachedRunner.CooldownRemaining;
        // Normal countdown only lowers remaining, so a rise of more than 0.01 s marks a new
        // cooldown. This tracking runs even while the ally is dead, so the total stays current.
        if (remaining > lastCooldownRemaining + 0.01f)
        {
            // 残り時間が増えた = これから使ったスキルの待ち時間。その 1 回を“全部”とみなす。
            cooldownTotal = remaining;
        }
        lastCooldownRemaining = remaining;

        if (!allyAlive)
        {
            Set(skillStateValue, "-");
            SetFill(cooldownFill, 0f, 0f);
            return;
        }

        // Casting and ready both show a full bar, and only the waiting state shows partial
        // progress.
        if (cachedRunner.IsCastingSkill)
        {
            Set(skillStateValue, Loc.Get("range.skill.casting"));
            SetFill(cooldownFill, 0f, 1f);
        }
        else if (remaining > 0f)
        {
            Set(skillStateValue, Loc.Get("range.skill.wait", remaining.ToString("F1")));
            // A total of 0 means no rise has been seen yet, so the bar stays empty rather than
            // dividing by zero.
            SetFill(cooldownFill, 0f, cooldownTotal > 0f ? 1f - remaining / cooldownTotal : 0f);
        }
        else
        {
            Set(skillStateValue, Loc.Get("range.skill.ready"));
            SetFill(cooldownFill, 0f, 1f);
        }
    }

    private static void SetFill(RectTransform fill, float from, float to)
    {
        if (fill == null)
        {
            return;
        }
        from = Mathf.Clamp01(from);
        // The end is raised to at least the start, so a reversed range collapses to zero width.
        to = Mathf.Clamp01(Mathf.Max(from, to));
        // 位置が変わる時だけ書き直す。
        if (!Mathf.Approximately(fill.anchorMin.x, from) || !Mathf.Approximately(fill.anchorMax.x, to))
        {
            fill.anchorMin = new Vector2(from, 0f);
            fill.anchorMax = new Vector2(to, 1f);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;
        }
    }

    /// <summary>秒の欄。単位の言葉は言語ごとの文から取る。</summary>
    private static string Seconds(float value, string format)
    {
        // The number is formatted first and passed as the argument to the localized seconds text.
        return Loc.Get("range.unit.seconds", value.ToString(format));
    }

    /// <summary>欄を書き直す。同じ字なら書き直さない(毎回代入すると欄の再作りが走る)。</summary>
    private static void Set(TMP_Text text, string value)
    {
        // A null field is skipped, so unassigned fields are allowed.
        if (text != null && text.text != value)
        {
            text.text = value;
        }
    }
}
