/*
 * Holds one line's bases and decides when the line counts as breached. Every enabled line listens
 * to GameEvents.OnBaseOccupied and first checks that the occupied base belongs to its own array.
 * It then compares the number of currently occupied bases with the config's BreachThreshold. The
 * breached flag is set once and never cleared here, so each line raises LineBreached at most once.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 防衛ライン(1列分)。1ラインに3つ(空母拠点は2つ)の基地がある。
///
/// 担当は「所属基地の占領への反応」と
/// 「ラインが抜かれたかの判定とLineBreachedの通知」
/// </summary>
public class DefenseLine : MonoBehaviour
{
    [Tooltip("このラインに属する基地(3つ。空母は2つ)")]
    [SerializeField]
    private DefenseBase[] bases = new DefenseBase[3];

    /// <summary>
    /// Latched true on the first breach; nothing in this class resets it.
    /// </summary>
    private bool isBreached;

    public bool IsBreached => isBreached;
    public IReadOnlyList<DefenseBase> Bases => bases;

    /// <summary>占領中の基地の数(抜かれた判定に使う。BreachThresholdと比べる)</summary>
    public int OccupiedCount
    {
        get
        {
            int count = 0;
            foreach (DefenseBase defenseBase in bases)
            {
                if (defenseBase != null && defenseBase.IsOccupied)
                {
                    count++;
                }
            }

            return count;
        }
    }

    private void OnEnable()
    {
        GameEvents.OnBaseOccupied += HandleBaseOccupied;
    }

    private void OnDisable()
    {
        GameEvents.OnBaseOccupied -= HandleBaseOccupied;
    }

    private void HandleBaseOccupied(DefenseBase occupied)
    {
        if (isBreached)
        {
            return;
        }

        // The event fires for bases on every line, so membership is checked by reference. A null
        // argument matches only if the array holds an empty slot.
        if (System.Array.IndexOf(bases, occupied) < 0)
        {
            return; // 別のラインの基地が占領された
        }

        GameBalanceConfig config = GameEvents.CurrentConfig;
        if (config == null)
        {
            Debug.LogError(
                "[DefenseLine] GameBalanceConfig が渡されていません。" +
                "シーンに GameBootstrap があるか確認してください。",
                this);
            return;
        }

        // 占領数が設定の判定数に達したら突破
        if (OccupiedCount >= config.BreachThreshold)
        {
            // Example: with a threshold of 2 on a three-base line, the second occupation sets this
            // flag. Any later occupation returns early at the isBreached check.
            isBreached = true;
            Debug.Log($"[ライン] {name} が突破されました(占領 {OccupiedCount} 基地 / 判定数 {config.BreachThreshold})", this);
            GameEvents.RaiseLineBreached(this);
        }
    }
}
