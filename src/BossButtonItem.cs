/*
 * One button in the boss list. It holds the boss and index given by Setup, shows the name and
 * placement state in Render, and reports clicks back to its owning list by index.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ボタン列に並べる1つのボタン。ボス戦の配置モードに入る。
/// </summary>
public class BossButtonItem : MonoBehaviour
{
    [Header("部品")]
    [SerializeField] private Button button;
    [SerializeField] private TMP_Text label;

    private BossData boss;
    private int index;
    private BossButtonList owner;

    private void OnEnable()
    {
        // Listeners follow enable and disable, so a button that the list hides and shows again
        // keeps exactly one click handler.
        if (button != null) button.onClick.AddListener(OnClicked);
    }

    private void OnDisable()
    {
        if (button != null) button.onClick.RemoveListener(OnClicked);
    }

    /// <summary>
    /// このボタンに対応するボスと、押されたときに報告する相手を渡す。
    /// </summary>
    /// <param name="newBoss">対応するボス。</param>
    /// <param name="newIndex">ボスの並び番号。</param>
    /// <param name="newOwner">報告する相手。</param>
    public void Setup(BossData newBoss, int newIndex, BossButtonList newOwner)
    {
        boss = newBoss;
        index = newIndex;
        owner = newOwner;
    }

    /// <summary>
    /// 名前と、置き場の状態と、押せるかを反映する。
    /// </summary>
    /// <param name="isFull">このボスを置く場所がいっぱいならtrue。</param>
    public void Render(bool isFull)
    {
        if (boss == null) return;

        if (label != null)
        {
            string bossName = Loc.GetDisplayName(boss);
            // A full slot shows the placed text; otherwise the text carries the placement cost
            // from PlacementPricing.
            label.text = isFull
                ? Loc.Get("boss.button_placed", bossName)
                : Loc.Get("boss.button", bossName, PlacementPricing.GetCost(boss));
        }
        // Full buttons cannot be pressed.
        if (button != null) button.interactable = !isFull;
    }

    private void OnClicked()
    {
        if (owner != null) owner.SelectBoss(index);
    }
}
