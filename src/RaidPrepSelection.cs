/*
 * Holds two parts of the prep screen. RaidPrepMemberTile draws one squad member from a UnitData
 * and its deployed count. RaidPrepSelection keeps the chosen raid, difficulty and start wave in
 * static state that the stage select, the prep panel and the launch all read.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 出撃準備画面のメンバー欄の札。
/// 顔写真と名前と配備数だけを出す。
/// </summary>
public class RaidPrepMemberTile : MonoBehaviour
{
    [Tooltip("顔写真")]
    [SerializeField] private Image portrait;
    [Tooltip("顔写真が無い時に出す、名前の1文字目")]
    [SerializeField] private TMP_Text placeholder;
    [Tooltip("名前")]
    [SerializeField] private TMP_Text nameLabel;
    [Tooltip("【SQ-2】配備数(例:×5)。空でもよい")]
    [SerializeField] private TMP_Text countLabel;

    UnitData unit;
    int count;

    public UnitData Unit => unit;

    public void SetUnit(UnitData newUnit, int newCount)
    {
        unit = newUnit;
        count = newCount;
        Render();
    }

    public void Render()
    {
        if (unit == null)
            return;

        string name = Loc.GetDisplayName(unit);

        if (nameLabel != null)
            nameLabel.text = name;

        // When the unit has no portrait, the image is disabled and the first character of the name
        // is shown instead, or "?" when the name is empty.
        bool hasPortrait = unit.Portrait != null;

        if (portrait != null)
        {
            portrait.sprite = unit.Portrait;
            portrait.enabled = hasPortrait;
        }

        if (placeholder != null)
        {
            placeholder.gameObject.SetActive(!hasPortrait);
            placeholder.text = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1);
        }

        if (countLabel != null)
            countLabel.text = Loc.Get("squad.count", count);
    }
}

/// <summary>
/// 出撃準備画面で選ばれているレイド・難易度・始めるウェーブを持つ。
/// 始めるウェーブは、初めに選ぶ値にすぎない。レイドの進行中に書き換えられる値ではない。
/// </summary>
public static class RaidPrepSelection
{
    /// <summary>出撃準備画面で選ばれているレイド。</summary>
    public static RunConfig Run { get; private set; }

    /// <summary>出撃準備画面で選ばれている難易度(RunDifficultyData のインデックス)。</summary>
    public static int Difficulty { get; private set; }

    /// <summary>出撃準備画面で選ばれている、始めるウェーブ(初期値=1)。</summary>
    public static int StartWave { get; private set; } = 1;

    /// <summary>
    /// Runs when Unity registers subsystems at the start of play, so static values do not carry
    /// over when domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetState()
    {
        Run = null;
        Difficulty = 0;
        StartWave = 1;
    }

    /// <summary>レイドと難易度を選ぶ。どちらかが変われば、開始点を1に戻す。</summary>
    public static void Select(RunConfig run, int difficulty)
    {
        // A negative difficulty is stored as 0.
        int safe = Mathf.Max(0, difficulty);

        // Selecting the same run and difficulty again keeps the chosen start wave; any change
        // resets it to 1 before the new values are stored.
        if (run != Run || safe != Difficulty)
            StartWave = 1;

        Run = run;
        Difficulty = safe;
    }

    /// <summary>出撃準備画面で始めるウェーブを選ぶ。</summary>
    public static void SetStartWave(int startWave)
    {
        // Values below 1 become 1, and the upper limit is left to RunStartWave.Clamp in the panel.
        StartWave = Mathf.Max(1, startWave);
    }
}
