/*
 * A modal list of units for one training-range slot. Open checks its parts, stores the selection
 * callback, labels the slot and rebuilds pooled tiles from the roster before showing the window. A
 * tile press goes to Pick, which closes the window and then passes the unit to the callback. The
 * close button, Esc and right-click all go through Close, and IsOpen follows root's active state,
 * which TrainingRangeHudToggle checks before handling its key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// 射撃練習場のキャラを選ぶための一覧の窓。
///
/// インスペクターの結び付け:
///   1) <see cref="root"/>（窓と後ろを暗くする幕をまとめた入れ物。開いている間だけ表示する）
///   2) <see cref="content"/>（札を並べる入れ物。Grid Layout Group 付き）
///   3) <see cref="tileTemplate"/>（札のひな形。非表示にしておく）
///   4) <see cref="closeButton"/>（閉じるボタン）
///
/// 窓・入れ物・札のひな形のどれかが無いときは開かない。
/// ESC か右クリックで閉じる。
/// </summary>
public class TrainingRangeRosterPicker : MonoBehaviour
{
    [Tooltip("窓と、後ろを暗くする幕をまとめた入れ物(開いている間だけ表示する)")]
    [SerializeField] private GameObject root;
    [Tooltip("札を並べる入れ物(Grid Layout Group 付き)")]
    [SerializeField] private RectTransform content;
    [Tooltip("札のひな形(非表示にしておく)")]
    [SerializeField] private TrainingRangeRosterTile tileTemplate;
    [SerializeField] private Button closeButton;
    [Tooltip("どの枠に入れるかを出す、見出しの右の小さな札(「SLOT 02」など)")]
    [SerializeField] private TMPro.TMP_Text slotTag;

    private readonly List<TrainingRangeRosterTile> tiles = new List<TrainingRangeRosterTile>();
    private Action<UnitData> onPicked;

    /// <summary>
    /// Returns false when root is unassigned, so a picker without root always counts as closed.
    /// </summary>
    public bool IsOpen => root != null && root.activeSelf;

    private void Awake()
    {
        // The template stays inactive; BuildTiles activates its copies one by one.
        if (tileTemplate != null) tileTemplate.gameObject.SetActive(false);   // ひな形
        if (root != null) root.SetActive(false);
    }

    private void OnEnable()
    {
        if (closeButton != null) closeButton.onClick.AddListener(Close);
    }

    private void OnDisable()
    {
        if (closeButton != null) closeButton.onClick.RemoveListener(Close);
    }

    private void Update()
    {
        if (!IsOpen) return;

        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        bool escape = keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
        bool rightClick = mouse != null && mouse.rightButton.wasPressedThisFrame;
        if (escape || rightClick)
        {
            Close();
        }
    }

    /// <summary>窓を開く。枠の番号（見出しの右の小さな札）、いま置いているキャラ、
    /// 一覧、選んだ時に呼ぶ先を渡す。</summary>
    public void Open(int slotIndex, UnitData current, List<UnitData> roster, Action<UnitData> picked)
    {
        // 部品が足りないときは開かない
        if (root == null || content == null || tileTemplate == null)
        {
            Debug.LogWarning("[練習場] キャラの一覧の窓の部品が足りないので、開けません。" +
                "Tools → Defense → 練習場 → 射撃練習場を作る(作り直す)で作り直してください。", this);
            return;
        }

        onPicked = picked;
        // slotIndex is zero-based and printed with two digits, so index 1 shows "SLOT 02".
        if (slotTag != null) slotTag.text = $"SLOT {slotIndex + 1:00}";
        BuildTiles(roster, current);
        root.SetActive(true);
    }

    /// <summary>窓を閉じる。</summary>
    public void Close()
    {
        // Clearing the callback makes any tile press after closing do nothing.
        onPicked = null;
        if (root != null) root.SetActive(false);
    }

    /// <summary>札を作りなおす（足りない分だけひな形から作り、すべての札に
    /// 中身を入れなおす。余った札は隠す）。</summary>
    private void BuildTiles(List<UnitData> roster, UnitData current)
    {
        // A null roster counts as empty, so every tile is hidden.
        int roomCount = roster != null ? roster.Count : 0;

        // 札のひな形を足りなかった分だけ作る
        while (tiles.Count < roomCount)
        {
            // Tiles are created under content so its layout positions them. The pool only grows;
            // surplus tiles are hidden, not destroyed.
            TrainingRangeRosterTile tile = Instantiate(tileTemplate, content);
            tile.name = $"RosterTile_{tiles.Count + 1}";
            tiles.Add(tile);
        }

        for (int i = 0; i < tiles.Count; i++)
        {
            TrainingRangeRosterTile tile = tiles[i];
            bool shown = i < roomCount;
            tile.gameObject.SetActive(shown);

            // Old handlers are cleared on every tile, hidden ones included, so a reused tile never
            // picks a unit from an earlier roster.
            tile.Button.onClick.RemoveAllListeners();
            if (!shown) continue;

            // Declared inside the loop so each lambda captures its own unit.
            UnitData roomUnit = roster[i];
            // The second argument is true only for the tile whose unit == current.
            tile.Show(roomUnit, roomUnit == current);
            tile.Button.onClick.AddListener(() => Pick(roomUnit));
        }
    }

    private void Pick(UnitData roomUnit)
    {
        Action<UnitData> cb = onPicked;
        // The callback is copied first because Close sets onPicked to null.
        Close();                     // 呼ぶ先を消す前に取っておく
        cb?.Invoke(roomUnit);
    }
}
