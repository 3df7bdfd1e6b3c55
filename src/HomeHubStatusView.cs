/*
 * Shows owned member, part and weapon counts, used force against capacity, and two gauges on the
 * hub. Render reads the save data, writes the texts and colours, and stores the member and force
 * ratios. OnEnable restarts a sweep and renders; Update then grows both gauges from 0 to those
 * ratios. A language change re-renders the texts without restarting the sweep.
 */
using System.Collections.Generic;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ハブ画面に手持ちの数字(仲間・パーツ・武器・戦力)とゲージを並べる表示。
/// </summary>
public class HomeHubStatusView : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("全ステージの一覧(ボスを名簿に足すため)")]
    [SerializeField] private StageCatalog catalog;

    [Tooltip("通常のユニット(強化画面の Units 欄と同じもの)")]
    [SerializeField] private List<UnitData> units = new List<UnitData>();

    [Tooltip("【LB-3】管理可能戦力の設定(使用戦力と運用可能戦力を出すため)。空なら、その行は「-」")]
    [SerializeField] private ForceConfig forceConfig;

    [Tooltip("【LB-3】文字の色を取る UiTheme(上限を超えた時の赤)")]
    [SerializeField] private UiTheme theme;

    [Header("文字")]
    [Tooltip("仲間の数(例:3 / 10)")]
    [SerializeField] private TMP_Text memberValue;

    [Tooltip("持っている強化パーツの合計")]
    [SerializeField] private TMP_Text partValue;

    [Tooltip("持っている武器の数")]
    [SerializeField] private TMP_Text weaponValue;

    [Tooltip("【LB-3】使用戦力 / 運用可能戦力(例:30 / 40)")]
    [SerializeField] private TMP_Text forceValue;

    [Header("【HM-2】ゲージ")]
    [Tooltip("仲間の数のゲージの中身(全員で満タン)。空なら出さない")]
    [SerializeField] private Image memberFill;

    [Tooltip("使用戦力のゲージの中身(運用可能で満タン)。空なら出さない")]
    [SerializeField] private Image forceFill;

    [Header("【HM-4】ゲージの動き(仮置き)")]
    [Tooltip("ハブを開いた時に、ゲージが 0 から今の値まで伸びる時間(秒)。0 なら動かさない")]
    [SerializeField, Min(0f)] private float sweepDuration = 0.6f;

    /// <summary>
    /// Stored by Render and multiplied by the sweep progress in ApplyGauges.
    /// </summary>
    private float memberRatio;
    private float forceRatio;
    private float sweepTime;
    private bool sweeping;

    private void OnEnable()
    {
        Loc.OnLanguageChanged += Render;
        sweepTime = 0f;
        // A duration of 0 skips the sweep, and Render draws the gauges full at once.
        sweeping = sweepDuration > 0f;
        Render();
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;
    }

    private void Update()
    {
        if (!sweeping)
        {
            return;
        }

        sweepTime += Time.unscaledDeltaTime;
        // With 0.6 s, at 0.15 s the linear amount is 0.25 and SmoothStep gives about 0.156; at 0.3
        // s both are 0.5.
        var amount = Mathf.Clamp01(sweepTime / sweepDuration);
        ApplyGauges(Mathf.SmoothStep(0f, 1f, amount));
        if (amount >= 1f)
        {
            sweeping = false;
        }
    }

    private void ApplyGauges(float progress)
    {
        UiRuntimeKit.SetBarRatio(memberFill, memberRatio * progress);
        UiRuntimeKit.SetBarRatio(forceFill, forceRatio * progress);
    }

    private void Render()
    {
        var data = SaveManager.Data;
        if (data == null)
        {
            // With no save data, nothing is updated.
            return;
        }

        // Both rosters are built only to count them: all members against unlocked ones.
        var total = HomeRoster.BuildAll(units, catalog).Count;
        var owned = HomeRoster.BuildUnlocked(units, catalog).Count;
        var parts = 0;
        foreach (var stack in data.Items)
        {
            if (stack != null)
            {
                // Adds up stack sizes, not stacks: stacks of 3 and 5 give 8 parts.
                parts += stack.Count;
            }
        }

        if (memberValue != null)
        {
            memberValue.text = Loc.Get("hub.status.member_value", owned, total);
        }

        // An empty roster gives 0 instead of dividing by 0.
        memberRatio = total > 0 ? (float)owned / total : 0f;

        if (partValue != null)
        {
            partValue.text = Loc.Get("hub.status.count_value", parts);
        }

        if (weaponValue != null)
        {
            weaponValue.text = Loc.Get("hub.status.count_value", data.Weapons.Count);
        }

        // 使用戦力 / 運用可能戦力。超えている時は赤で見せる。
        if (forceValue != null)
        {
            var used = SquadService.GetUsed(forceConfig);
            var capacity = SquadService.GetCapacity(forceConfig);
            // Without a config the text shows "-", but the colour and ratio still come from the
            // values returned.
            forceValue.text = forceConfig != null
                ? Loc.Get("hub.status.force_value", used, capacity)
                : "-";
            var normal = theme != null ? theme.TextColor : Color.white;
            forceValue.color = used > capacity ? (theme != null ? theme.DangerColor : Color.red) : normal;
            // The ratio is not clamped here when used exceeds capacity.
            forceRatio = capacity > 0 ? (float)used / capacity : 0f;
            if (forceFill != null)
            {
                forceFill.color = used > capacity
                    ? (theme != null ? theme.DangerColor : Color.red)
                    : (theme != null ? theme.AccentColor : Color.white);
            }
        }

        // A re-render during the sweep keeps its current progress instead of jumping to full.
        ApplyGauges(sweeping ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sweepTime / sweepDuration)) : 1f);
    }
}
