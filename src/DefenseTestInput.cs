/*
 * Keyboard hooks for exercising the defence system. Digit keys damage bases or the HQ, and F10
 * raises a win. The grid and headquarters can be set in the Inspector or filled from the map when
 * OnMapReady fires. Awake disables and destroys the component as soon as it loads, so Update does
 * not get to run.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 防衛機構の動作確認用の入力(テスト用)。
/// - 基地へのダメージ(1〜9キー)
/// - HQへのダメージ(0キー)
/// - すぐ勝ちにする(F10)
/// </summary>
public class DefenseTestInput : MonoBehaviour
{
    // 1〜9キー → 第1〜3ラインの基地0〜2(3つずつ)
    private static readonly Key[] BaseKeys =
    {
        Key.Digit1, Key.Digit2, Key.Digit3,
        Key.Digit4, Key.Digit5, Key.Digit6,
        Key.Digit7, Key.Digit8, Key.Digit9
    };

    [Tooltip("基地に与えるダメージ(仮置き:30)")]
    [SerializeField]
    [Min(1)]
    private int baseDamage = 30;

    [Tooltip("HQに与えるダメージ(仮置き:100)")]
    [SerializeField]
    [Min(1)]
    private int headquartersDamage = 100;

    [SerializeField]
    private DefenseGrid grid;

    [SerializeField]
    private Headquarters headquarters;

    // 勝敗が決まったら、それ以上は勝ちにしない
    private bool isVictoryForced;

    private void OnEnable()
    {
        GameEvents.OnMapReady += HandleMapReady;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnMapReady -= HandleMapReady;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Any game end, win or loss, stops F10 from raising a second end event.
        isVictoryForced = true;
    }

    private void HandleMapReady(MapContext map)
    {
        if (grid == null)
        {
            // Inspector assignments take priority; the map only fills fields that are empty.
            grid = map.Grid;
        }

        if (headquarters == null)
        {
            headquarters = map.Headquarters;
        }
    }

    // 起動時に自分を止めて外す(この入力は受け付けない)
    private void Awake()
    {
        enabled = false;
        Destroy(this);
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        // All three must be present, so nothing happens until the map has supplied the grid and
        // the headquarters.
        if (keyboard == null || grid == null || headquarters == null)
        {
            return;
        }

        for (int i = 0; i < BaseKeys.Length; i++)
        {
            if (keyboard[BaseKeys[i]].wasPressedThisFrame)
            {
                // i / 3 picks the line and i % 3 the base. For example, key 5 (i = 4) hits the
                // second base of the second line. A line with fewer bases returns null, and the
                // key then does nothing.
                DefenseBase defenseBase = grid.GetBase(i / 3, i % 3);
                if (defenseBase != null)
                {
                    defenseBase.TakeDamage(baseDamage);
                }
            }
        }

        if (keyboard[Key.Digit0].wasPressedThisFrame)
        {
            headquarters.TakeDamage(headquartersDamage);
        }

        // 仮置き:勝利テスト(F10)
        if (keyboard[Key.F10].wasPressedThisFrame && !isVictoryForced)
        {
            // The flag is set before raising the event, so it is already true when the game-end
            // event comes back to HandleGameEnded.
            isVictoryForced = true;
            Debug.Log("[DefenseTestInput] F10:テスト用に、すぐ勝ちにします。", this);
            GameEvents.RaiseGameEnded(true);
        }
    }
}
