using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ユニット全体の評価(D〜S)のバッジ。ユニットのボタンや強化の行の右上に重ねる。
/// 評価は 3 つの強化(攻撃・攻撃速度・射程)の段階の合計を、全部上限にした時の合計で割った進み具合で、
/// 文字と色は GradeStyleTable で決める。
/// </summary>
public class GradeBadgeView : MonoBehaviour
{
    private static readonly Vector2 BadgeSize = new Vector2(58f, 34f);
    /// <summary>親の右上の角から、内側へずらす量</summary>
    private static readonly Vector2 CornerOffset = new Vector2(-6f, -6f);
    private const float FontSize = 24f;
    private const float BackAlpha = 0.78f;
    private static readonly Color BackColor = new Color(0.030f, 0.032f, 0.036f, 1f);

    [SerializeField] private Image back;
    [SerializeField] private TMP_Text label;

    /// <summary>
    /// parent の右上にバッジを作り、隠した状態で返す。文字は font(空なら TMP の既定)で書く
    /// </summary>
    public static GradeBadgeView Attach(RectTransform parent, TMP_FontAsset font)
    {
        var go = new GameObject("GradeBadge", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = CornerOffset;
        rect.sizeDelta = BadgeSize;
        // The badge lies over the parent and takes no place in its layout or its clicks.
        go.AddComponent<LayoutElement>().ignoreLayout = true;

        Image back = UiRuntimeKit.CreateImage("Back", go.transform, null, UiRuntimeKit.WithAlpha(BackColor, BackAlpha), false);
        UiRuntimeKit.Stretch(back.rectTransform, 0f);

        var textObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(go.transform, false);
        var text = textObject.GetComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = FontSize;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        UiRuntimeKit.Stretch(text.rectTransform, 0f);

        var view = go.AddComponent<GradeBadgeView>();
        view.back = back;
        view.label = text;
        go.SetActive(false);
        return view;
    }

    /// <summary>そのユニットの評価を出す。評価が無い(解放前・上限が無い)時は隠す</summary>
    public void Show(UnitData unit)
    {
        if (!TryGetGradeRatio(unit, out float ratio))
        {
            gameObject.SetActive(false);
            return;
        }

        GradeTier tier = GradeStyleTable.Get().GetTier(ratio);
        label.text = tier.label;
        label.color = tier.color;
        // A thin wash of the tier colour over the dark back ties the badge to its letter.
        back.color = Color.Lerp(UiRuntimeKit.WithAlpha(BackColor, BackAlpha), UiRuntimeKit.WithAlpha(tier.color, BackAlpha), 0.15f);
        gameObject.SetActive(true);
        // Drawn over anything the parent added after the badge was made.
        transform.SetAsLastSibling();
    }

    /// <summary>
    /// ユニット全体の強化の進み具合(0〜1)。解放前のボスと、強化の上限が決まっていない時は false
    /// </summary>
    public static bool TryGetGradeRatio(UnitData unit, out float ratio)
    {
        ratio = 0f;
        GameBalanceConfig config = GameEvents.CurrentConfig;
        if (unit == null || config == null || config.MetaMaxLevel <= 0 || !MetaUpgradeService.IsUnlocked(unit))
        {
            return false;
        }

        int total = MetaUpgradeService.GetLevel(unit.Id, UpgradeType.Attack)
            + MetaUpgradeService.GetLevel(unit.Id, UpgradeType.AttackSpeed)
            + MetaUpgradeService.GetLevel(unit.Id, UpgradeType.Range);
        // Example with a cap of 10: levels 10, 7 and 4 give 21 / 30 = 0.7. Limit breaks past the
        // cap still read as 1.
        ratio = Mathf.Clamp01(total / (config.MetaMaxLevel * 3f));
        return true;
    }

    /// <summary>進み具合に合う評価の文字</summary>
    public static string GetGradeLabel(float ratio)
    {
        return GradeStyleTable.Get().GetTier(ratio).label;
    }
}
