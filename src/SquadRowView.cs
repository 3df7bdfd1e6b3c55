/*
 * Draws one ally's row on the squad screen and passes its [-]/[+] clicks and hover events to the
 * owning SquadPanel, keeping no count of its own beyond what the last Render was given. Setup has
 * to run before Render, because Render does nothing while no unit is set. Render copies the count
 * and the limit into shownCount and shownMax, and RenderLamps, GetLampColor and Update read those
 * fields to colour the lamp strip. When an add is refused, PlayLimitDenied sets a deadline that
 * Update uses to shake the count label and tint the lamps red, until StopDenied puts both back.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 出撃部隊画面の「味方1種類」の行の動き。
///
/// 左から、どんな部隊か(味方名・固有スキル名・攻撃/間隔/射程/配置コスト)、戦力コスト、配備数、
/// 配備数を増やす/減らすボタン([-][+])、使用戦力の小計。
/// Setup(味方と持ち主を決める)・Render(見た目更新)はどちらも SquadPanel から呼ばれて
/// 動くだけの表示の動きで、部隊の集計(SquadService.GetCount/SetCount/GetUsed)には触れない。
/// 配備数を動かすのは SquadPanel に任せる。
/// </summary>
public class SquadRowView : MonoBehaviour
{
    [Header("表示")]
    [SerializeField] private Image portrait;
    /// <summary>
    /// Shown in place of the portrait when the unit has no sprite. It holds the first character of
    /// the display name, or "?".
    /// </summary>
    [SerializeField] private TMP_Text placeholder;
    [SerializeField] private TMP_Text nameLabel;
    [Tooltip("役割(固有スキルの名前)と、性能(攻撃・攻撃間隔・射程・配置コスト)")]
    [SerializeField] private TMP_Text infoLabel;
    [Tooltip("戦力コスト(例:戦力 3)")]
    [SerializeField] private TMP_Text costLabel;
    [Tooltip("配備数(例:7/12。/12 は小さく灰色)")]
    [SerializeField] private TMP_Text countLabel;
    [Tooltip("このユニットの使用戦力(戦力コスト × 配備数)")]
    [SerializeField] private TMP_Text subtotalLabel;
    [Tooltip("配備数を0より多くしている時に出す、左の縦の線")]
    [SerializeField] private Image accent;

    [Header("【SQ-4】配備枠のランプ")]
    [Tooltip("色を取る UiTheme(点いたランプ・消えたランプ・赤・灰色の文字)")]
    [SerializeField] private UiTheme theme;
    [Tooltip("ランプを横に並べる親(Horizontal Layout Group 付き)")]
    [SerializeField] private RectTransform slotStrip;
    [Tooltip("ランプ1個の見本(非表示にしておき、1種類の上限の数だけ複製して使う)")]
    [SerializeField] private Image slotLampTemplate;
    [Tooltip("消えているランプの濃さ(点いている色に対して)。【仮置き】0.15")]
    [SerializeField, Range(0f, 1f)] private float emptyLampAlpha = 0.15f;

    [Header("ボタン")]
    [SerializeField] private Button minusButton;
    [SerializeField] private Button plusButton;
    [Tooltip("【SQ-4】+ の記号の文字(上限の時に暗くする)")]
    [SerializeField] private TMP_Text plusLabel;

    [Header("【SQ-4】上限で + を押した時の動き")]
    [Tooltip("揺れて赤く光る時間(秒)。【仮置き】0.35")]
    [SerializeField, Min(0.01f)] private float deniedSeconds = 0.35f;
    [Tooltip("数字が左右に揺れる幅(ピクセル)。【仮置き】8")]
    [SerializeField, Min(0f)] private float shakeAmplitude = 8f;
    [Tooltip("1秒に何回揺れるか。【仮置き】18")]
    [SerializeField, Min(0f)] private float shakeFrequency = 18f;

    /// <summary>
    /// Set by Setup. Render returns early while it is null, and the click and hover handlers pass
    /// it to the owner as-is.
    /// </summary>
    private UnitData unit;
    private SquadPanel owner;

    // 配備枠のランプ(上限の数だけ並べ、配備数ぶんだけ点灯する)。
    private readonly System.Collections.Generic.List<Image> lamps = new System.Collections.Generic.List<Image>();
    /// <summary>
    /// Count and limit from the last Render, kept so that StopDenied and Update can recolour the
    /// lamps without the caller.
    /// </summary>
    private int shownCount;
    private int shownMax;

    // + を押した時の、揺れて赤く光る動き。
    private float deniedUntil = -1f;
    /// <summary>
    /// Resting position of the count label, captured in Awake. The shake adds an x offset to it and
    /// StopDenied writes it back, so the label does not drift.
    /// </summary>
    private Vector2 countBasePosition;

    public UnitData Unit => unit;

    /// <summary>
    /// Marks the row and both buttons for the tutorial highlight, records the count label's
    /// position before any shake can move it, and hides the lamp template so that only its clones
    /// are seen.
    /// </summary>
    private void Awake()
    {
        // チュートリアルで光らせる目印。
        TutorialAnchor.Mark(this, TutorialHighlightTarget.SquadRow);
        TutorialAnchor.Mark(minusButton, TutorialHighlightTarget.SquadMinus);
        TutorialAnchor.Mark(plusButton, TutorialHighlightTarget.SquadPlus);

        if (countLabel != null)
        {
            countBasePosition = countLabel.rectTransform.anchoredPosition;
        }

        // 見本のランプは見本なので隠しておく。実際のランプは
        // RenderLamps が上限の数だけ複製して作る。
        if (slotLampTemplate != null)
        {
            slotLampTemplate.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Listeners are added here and removed in OnDisable in matching pairs, so a row that is
    /// disabled and re-enabled keeps one subscription per button.
    /// </summary>
    private void OnEnable()
    {
        if (minusButton != null)
        {
            minusButton.onClick.AddListener(HandleMinus);
        }

        if (plusButton != null)
        {
            plusButton.onClick.AddListener(HandlePlus);
        }
    }

    private void OnDisable()
    {
        if (minusButton != null)
        {
            minusButton.onClick.RemoveListener(HandleMinus);
        }

        if (plusButton != null)
        {
            plusButton.onClick.RemoveListener(HandlePlus);
        }

        // 見えなくなった時に光る動きを止め、数字を元の位置に戻す。
        StopDenied();
    }

    /// <summary>
    /// Plays the denied effect frame by frame. Both the shake and the red tint scale with ratio,
    /// which falls from 1 to 0 over deniedSeconds.
    /// </summary>
    private void Update()
    {
        // 揺れて光る動きを止めている時は何もしない(動かすのは + を押した直後だけ)。
        if (deniedUntil < 0f)
        {
            return;
        }

        // 光る動きは Time.timeScale に左右されないよう、unscaledTime で測る。
        float remain = deniedUntil - Time.unscaledTime;
        // Once the deadline has passed, StopDenied clears the effect and redraws the lamps in
        // their normal colours.
        if (remain <= 0f)
        {
            StopDenied();
            return;
        }

        // Example: with deniedSeconds 0.35 and 0.07 s left, ratio is 0.2. The swing is then at
        // most 8 × 0.2 = 1.6 px, and each lamp is 20% of the way toward the danger colour.
        float ratio = remain / deniedSeconds;

        if (countLabel != null)
        {
            // A sine at shakeFrequency cycles per second, scaled by shakeAmplitude and by ratio,
            // so the swing shrinks as the effect ends.
            float shake = Mathf.Sin(Time.unscaledTime * shakeFrequency * Mathf.PI * 2f) * shakeAmplitude * ratio;
            countLabel.rectTransform.anchoredPosition = countBasePosition + new Vector2(shake, 0f);
        }

        Color dangerColor = theme != null ? theme.DangerColor : Color.red;
        // Only lamps below shownMax are tinted, because pooled lamps past the current limit are
        // hidden.
        for (int indexWork = 0; indexWork < lamps.Count && indexWork < shownMax; indexWork++)
        {
            lamps[indexWork].color = Color.Lerp(GetLampColor(indexWork), dangerColor, ratio);
        }
    }

    /// <summary>
    /// この行が写す味方と、持ち主の SquadPanel を決める。
    /// 配備数はこの行では持たず、Render のたびに SquadPanel から受け取る。
    /// </summary>
    public void Setup(UnitData newUnit, SquadPanel newOwner)
    {
        unit = newUnit;
        owner = newOwner;
    }

    /// <summary>
    /// この行の表示を、いまの戦力コスト・配備数・1種類の上限で描き直す。
    /// 配備数が0より多い時は activeColor、0の時は idleColor で縦の線を塗る。
    /// </summary>
    public void Render(int cost, int count, int max, Color activeColor, Color idleColor)
    {
        // With no unit from Setup there is nothing to draw, and the labels keep their previous
        // text.
        if (unit == null)
        {
            return;
        }

        string unitName = Loc.GetDisplayName(unit);

        if (nameLabel != null)
        {
            // 名前の後ろに、好感度の印と約束の印を付ける。
            nameLabel.text = unitName + BuildAffectionMark() + BuildPromiseMark();
        }

        // The sprite is assigned even when it is null, and the Image is disabled in that case so
        // that the placeholder stands in for it.
        bool hasPortrait = unit.Portrait != null;
        if (portrait != null)
        {
            portrait.sprite = unit.Portrait;
            portrait.enabled = hasPortrait;
        }
        if (placeholder != null)
        {
            placeholder.gameObject.SetActive(!hasPortrait);
            // Substring(0, 1) takes the first UTF-16 char of the name. A null or empty name shows
            // "?".
            placeholder.text = string.IsNullOrEmpty(unitName) ? "?" : unitName.Substring(0, 1);
        }

        if (infoLabel != null)
        {
            infoLabel.text = BuildInfo();
        }
        if (costLabel != null)
        {
            costLabel.text = Loc.Get("squad.cost", cost);
        }
        if (countLabel != null)
        {
            countLabel.text = BuildCountText(count, max);
        }
        if (subtotalLabel != null)
        {
            // The subtotal is cost times count; for example, cost 3 with 7 deployed shows 21.
            subtotalLabel.text = Loc.Get("squad.subtotal", cost * count);
        }
        if (accent != null)
        {
            accent.color = count > 0 ? activeColor : idleColor;
        }
        if (minusButton != null)
        {
            // [-] is disabled at zero, so no press can ask for a count below 0.
            minusButton.interactable = count > 0;
        }

        // The test is count >= max, so a count that is already above the limit is also treated as
        // full.
        bool atLimit = count >= max;

        // 上限でも + は押せるままにする。押せないと「なぜ置けないか」が出ないので、
        // 揺れて赤く光らせて知らせる。
        if (plusButton != null)
        {
            plusButton.interactable = true;
        }
        if (plusLabel != null)
        {
            // At the limit, the plus glyph reuses idleColor to look dimmed while the button stays
            // clickable. Otherwise it uses the theme's text colour, or white when there is no
            // theme.
            plusLabel.color = atLimit
                ? idleColor
                : (theme != null ? theme.TextColor : Color.white);
        }

        // These are stored before RenderLamps runs, because RenderLamps and GetLampColor read the
        // fields instead of taking parameters.
        shownCount = count;
        shownMax = max;
        RenderLamps();
    }

    /// <summary>
    /// 1種類の上限いっぱいで [+] が押された時の動き。
    /// 光る動きは Update が見る deniedUntil で動かす。ランプが赤く光って、
    /// 横の数字が少し揺れる。
    /// </summary>
    public void PlayLimitDenied()
    {
        // A press during a running effect moves the deadline forward, which restarts the fade from
        // full strength.
        deniedUntil = Time.unscaledTime + deniedSeconds;
    }

    // 光る動きを止めて、数字を元の位置に戻す。
    private void StopDenied()
    {
        // Returns early when no effect is running, so disabling an idle row neither moves the
        // label nor redraws the lamps.
        if (deniedUntil < 0f)
        {
            return;
        }

        deniedUntil = -1f;
        if (countLabel != null)
        {
            countLabel.rectTransform.anchoredPosition = countBasePosition;
        }

        // ランプの色を元に戻す(戻さないと、次に Render が走るまで光った時の色が残るため)。
        RenderLamps();
    }

    // 「7/12。/12 は小さく灰色」。
    private string BuildCountText(int count, int max)
    {
        Color subTextColor = theme != null ? theme.SubTextColor : Color.gray;
        // TextMeshPro rich text: the count at full size, then "/max" at 55% size in the sub-text
        // colour. For example, 7 and 12 show 7 followed by a smaller, greyed /12.
        return $"{count}<size=55%><color=#{ColorUtility.ToHtmlStringRGB(subTextColor)}>/{max}</color></size>";
    }

    // 配備数ぶんの点いたランプと、残りの消えているランプで、
    // 上限がひと目で読めるようにする。
    // 足りないランプは見本から作り足し、上限を超えるぶんは隠すだけにする。
    private void RenderLamps()
    {
        // Without both the strip and the template no lamps are created, and Update's tint loop
        // then has nothing to work on.
        if (slotStrip == null || slotLampTemplate == null)
        {
            return;
        }

        // Lamps are only ever added, never destroyed. Raising the limit from 5 to 8 clones three
        // more, and lowering it back to 5 hides the last three.
        while (lamps.Count < shownMax)
        {
            // Passing false keeps the clone's local layout values under the strip instead of
            // preserving its world position.
            Image lamp = Instantiate(slotLampTemplate, slotStrip, false);
            lamp.name = $"Lamp_{lamps.Count}";
            lamps.Add(lamp);
        }

        for (int indexWork = 0; indexWork < lamps.Count; indexWork++)
        {
            bool valid = indexWork < shownMax;
            // Clones of the hidden template start inactive, so every lamp within the limit has to
            // be activated here.
            lamps[indexWork].gameObject.SetActive(valid);
            if (valid)
            {
                lamps[indexWork].color = GetLampColor(indexWork);
            }
        }
    }

    // 配備数ぶんの枠は点いた色(UiTheme の AccentColor)、残りの枠は同じ色を
    // emptyLampAlpha の濃さにした色。
    private Color GetLampColor(int index)
    {
        // Example: with shownCount 3, indices 0–2 get the accent colour (yellow without a theme),
        // and index 3 and above get the same colour with its alpha multiplied by emptyLampAlpha.
        Color litColor = theme != null ? theme.AccentColor : Color.yellow;
        if (index < shownCount)
        {
            return litColor;
        }

        litColor.a *= emptyLampAlpha;
        return litColor;
    }

    // 役割(固有スキル名)、性能(攻撃/攻撃間隔/射程/配置コスト)。2行にする。
    private string BuildInfo()
    {
        // The first line is the role text, built from the skill name or the no-skill text. The
        // second line holds the stats, and is empty when AllyStats is null.
        UnitStats stats = unit.AllyStats;
        string skillName = unit.AllySkill != null ? Loc.Get(unit.AllySkill.NameKey) : Loc.Get("squad.no_skill");
        string statsText = stats != null
            ? Loc.Get("squad.stats", Format(stats.Attack), Format(stats.AttackInterval), Format(stats.Range), unit.PlacementCost)
            : string.Empty;
        return $"{Loc.Get("squad.role", skillName)}\n{statsText}";
    }

    // 好感度の段階の印(普通の段階では出さない)。
    private string BuildAffectionMark()
    {
        // With no catalog or no affection config, the name simply gets no mark.
        StoryCatalog catalog = StoryCatalog.Get();
        AffectionConfig affectionConfig = catalog != null ? catalog.AffectionConfig : null;
        if (affectionConfig == null)
        {
            return string.Empty;
        }

        AffectionStage stage = AffectionService.GetStage(affectionConfig, unit.Id);
        if (stage == AffectionStage.Normal)
        {
            return string.Empty;
        }

        string colorCode = ColorUtility.ToHtmlStringRGB(AffectionStageStyle.GetColor(stage, catalog.UiTheme));
        // The stage name follows two spaces, at 70% size, in the stage's colour taken from the
        // catalog's UiTheme.
        return $"  <size=70%><color=#{colorCode}>{AffectionService.GetStageName(stage)}</color></size>";
    }

    // 約束を待っている味方の印。
    private string BuildPromiseMark()
    {
        // Reads the save directly. Only units flagged as waiting on a promise get this mark.
        if (!SaveManager.Data.IsPromiseWaiting(unit.Id))
        {
            return string.Empty;
        }

        HomeLifeData homeLife = HomeLifeData.Get();
        // A fixed colour is used when HomeLifeData is not available.
        Color markColor = homeLife != null ? homeLife.FriendHeartUpColor : new Color(1f, 0.48f, 0.7f, 1f);
        return $"  <size=70%><color=#{ColorUtility.ToHtmlStringRGB(markColor)}>{Loc.Get("squad.promise")}</color></size>";
    }

    // 攻撃/間隔/射程は 10 以上なら整数、10 未満なら小数第2位まで見せる。
    private static string Format(float value)
    {
        // Examples: 1.25 shows as 1.25 and 2.0 as 2, because "#" digits drop trailing zeros. The
        // separator follows the current culture.
        return value.ToString(value >= 10f ? "0" : "0.##");
    }

    /// <summary>
    /// 配備数を変えるボタン(delta=-1 が [-]、+1 が [+])にカーソルが乗った時/
    /// 離れた時に、SquadPanel の予告表示に知らせる。
    /// </summary>
    public void NotifyCountHover(int delta, bool entered)
    {
        // Rows with no owner ignore hover, just as they ignore clicks.
        if (owner == null)
        {
            return;
        }

        if (entered)
        {
            owner.ShowPreview(unit, delta);
        }
        else
        {
            owner.HidePreview(unit, delta);
        }
    }

    // [-]/[+] は表示の置き場。数を動かすのも描き直すのも SquadPanel。
    private void HandleMinus()
    {
        if (owner != null)
        {
            // The row only sends -1. The owner decides whether the count changes.
            owner.ChangeCount(unit, -1);
        }
    }

    // 増やせなかった時(上限)は、揺れて赤く光る合図を出す。
    private void HandlePlus()
    {
        // With no owner, TryAdd is never called and nothing plays. The denied effect plays only
        // when TryAdd returns false.
        if (owner != null && !owner.TryAdd(unit))
        {
            PlayLimitDenied();
        }
    }
}
