/*
 * Shows how many shards of one boss are held against the requirement, as text and as a gauge built
 * in code under a container. Show reads the current count each time and passes a clamped value to
 * RenderGauge. RenderGauge uses one cell per required shard up to maxPips, and a single stretched
 * bar beyond that. Cells and bar pieces are created when first needed and kept, then shown or
 * hidden as the requirement changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 【500体-3.20/3.21】ボスの欠片の集まり具合を見せる票。
/// 持ち数と必要数の文字と、マスを並べたゲージで出す。
/// 必要数がマスの上限を超えたら、マスをやめて1本の棒で見せる。
/// </summary>
public class BossShardSlipView : MonoBehaviour
{
    [Header("文字")]
    [Tooltip("大きな「3 / 10」")]
    [SerializeField] private TMP_Text countText;

    [Tooltip("「あと ○ 個で加入」")]
    [SerializeField] private TMP_Text remainText;

    [Header("ゲージ")]
    [Tooltip("マスを並べる入れ物。マスはコードで作る")]
    [SerializeField] private RectTransform pipContainer;

    [Tooltip("マスの絵(角の四角)")]
    [SerializeField] private Sprite pipSprite;

    [Tooltip("持っている分のマスの色(朱色。強化の申請と同じ色で、紙の上で目立つ)")]
    [SerializeField] private Color filledColor = new Color(0.78f, 0.2f, 0.16f, 1f);

    [Tooltip("まだ無い分のマスの色(紙の罫線のような薄い色)")]
    [SerializeField] private Color emptyColor = new Color(0.30f, 0.26f, 0.20f, 0.18f);

    [Tooltip("必要な数がこれより多い時は、マスをやめて1本の棒にする(マスが細くなりすぎて見えないため)。仮置き")]
    [SerializeField, Min(1)] private int maxPips = 20;

    [Tooltip("マスとマスのすき間")]
    [SerializeField, Min(0f)] private float pipGap = 6f;

    private Image[] pips = new Image[0];
    private Image barBack;
    private Image barFill;

    /// <summary>
    /// 票の表示を切り替える。表示する時は、その時点の欠片の数から作り直す。
    /// </summary>
    /// <param name="boss">対象のボス。</param>
    /// <param name="show">表示するならtrue。</param>
    public void Show(BossData boss, bool show)
    {
        gameObject.SetActive(show && boss != null);
        if (!show || boss == null) return;

        // The requirement is at least 1 so the gauge never divides by zero. The filled amount is
        // capped at the requirement so a surplus does not overrun the gauge, while the text still
        // shows the real count.
        int required = Mathf.Max(1, boss.ShardsRequired);
        int owned = Mathf.Max(0, BossShardService.GetShards(boss));
        int shown = Mathf.Min(owned, required);

        // 持ち数は大きな文字で、持っている分のマスの色で出す
        string ownHex = ColorUtility.ToHtmlStringRGB(filledColor);
        if (countText != null)
            countText.text = $"<size=150%><color=#{ownHex}>{owned}</color></size> / {required}";
        if (remainText != null)
        {
            // Example: 3 of 10 gives 7 left; any count at or above the requirement shows the ready
            // text.
            int left = required - owned;
            remainText.text = left > 0
                ? Loc.Get("shard.slip.remain", left)
                : Loc.Get("shard.slip.ready");
        }
        RenderGauge(shown, required);
    }

    private void RenderGauge(int owned, int required)
    {
        if (pipContainer == null) return;

        bool bar = required > maxPips;
        // In bar mode, all cells are hidden by asking for zero of them.
        EnsurePips(bar ? 0 : required);
        EnsureBar(bar);

        if (bar)
        {
            // The fill width is a fraction of the bar: 5 of 25 puts the right anchor at 0.2.
            barFill.rectTransform.anchorMax = new Vector2((float)owned / required, 1f);
            return;
        }

        for (int i = 0; i < pips.Length; i++)
            pips[i].color = i < owned ? filledColor : emptyColor;
    }

    private void EnsurePips(int count)
    {
        // The array only grows, keeping existing cells and creating just the missing ones.
        if (pips.Length < count)
        {
            Image[] grown = new Image[count];
            for (int i = 0; i < count; i++)
                grown[i] = i < pips.Length ? pips[i] : CreateBlock($"Pip_{i}");
            pips = grown;
        }

        for (int i = 0; i < pips.Length; i++)
        {
            bool use = i < count;
            pips[i].gameObject.SetActive(use);
            if (!use) continue;

            RectTransform rect = pips[i].rectTransform;
            // Each cell gets an equal slice of the width through its anchors; with 4 cells, the
            // second spans 0.25 to 0.5. Half the gap is taken from each inner edge, while the
            // outer edges stay flush with the container.
            rect.anchorMin = new Vector2((float)i / count, 0f);
            rect.anchorMax = new Vector2((float)(i + 1) / count, 1f);
            rect.offsetMin = new Vector2(i == 0 ? 0f : pipGap * 0.5f, 0f);
            rect.offsetMax = new Vector2(i == count - 1 ? 0f : -pipGap * 0.5f, 0f);
        }
    }

    private void EnsureBar(bool show)
    {
        if (show && barBack == null)
        {
            barBack = CreateBlock("BarBack");
            barBack.color = emptyColor;
            Stretch(barBack.rectTransform);

            barFill = CreateBlock("BarFill");
            barFill.color = filledColor;
            Stretch(barFill.rectTransform);
        }
        // Both pieces are created together, so checking barBack also covers barFill.
        if (barBack != null)
        {
            barBack.gameObject.SetActive(show);
            barFill.gameObject.SetActive(show);
        }
    }

    private Image CreateBlock(string objectName)
    {
        GameObject block = new GameObject(objectName, typeof(RectTransform), typeof(Image));
        block.layer = gameObject.layer;
        block.transform.SetParent(pipContainer, false);

        Image image = block.GetComponent<Image>();
        image.sprite = pipSprite;
        // Sliced only when the sprite defines a border; otherwise the image is drawn as Simple.
        image.type = pipSprite != null && pipSprite.border != Vector4.zero
            ? Image.Type.Sliced
            : Image.Type.Simple;
        // Cells take no raycasts, so they do not block clicks on UI behind them.
        image.raycastTarget = false;
        return image;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
