/*
 * An asset describing one lab facility. It holds text keys for its name, subtitle, description and
 * effect, which effect it raises, and what unlocks it. It also holds per-level rows, its room and
 * keeper, and hotkey data that tools write. Assigning an ability makes it an ability facility,
 * whose maximum level then comes from the upgrade table rather than the level rows. GetRow and
 * GetTotalBonus always read the level rows, whichever kind the facility is.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ラボの施設1つ(作戦コンソール・通信支援・エネルギー転送…)。レベルを上げると効果が増える。
/// レベルごとの費用と増える量を持つ。
///
/// <para><b>アビリティの施設</b>(<see cref="Ability"/>)では、最大レベル・費用・パーツを、
/// アビリティの強化表(<see cref="AbilityTable"/>)から読む。</para>
/// </summary>
[CreateAssetMenu(fileName = "Facility", menuName = "Defense/Facility Data")]
public class FacilityData : ScriptableObject
{
    [Header("名前")]
    [Tooltip("セーブに使う Id(あとから変えると、上げたレベルが消えるので変えない)")]
    [SerializeField] private string id = "command_center";

    [Tooltip("名前の文字のキー(文字の表 UI)")]
    [SerializeField] private string nameKey = "lab.cc.name";

    [Tooltip("英語の小見出しの文字のキー")]
    [SerializeField] private string subKey = "sub.lab.cc";

    [Tooltip("説明の文字のキー")]
    [SerializeField] private string descKey = "lab.cc.desc";

    [Tooltip("効果の文字のキー。{0} に増えた量の合計が入る(例:「運用可能戦力 +{0}」)")]
    [SerializeField] private string effectKey = "lab.cc.effect";

    [Header("効果")]
    [Tooltip("レベルを上げると何が増えるか")]
    [SerializeField] private FacilityEffect effect = FacilityEffect.ForceCapacity;

    [Header("【LX-5】解放")]
    [Tooltip("このレイドから脱出すると解放される(空なら、最初から建てられる)")]
    [SerializeField] private RunConfig requiredRun;

    [Tooltip("解放に要る脱出の回数")]
    [SerializeField, Min(1)] private int requiredExtractions = 1;

    [Tooltip("レベルごとの費用と増える量。1行目が Lv1(建てる時)")]
    [SerializeField] private FacilityLevelRow[] levels = new FacilityLevelRow[0];

    [Header("【LX-1】アビリティの施設")]
    [Tooltip("この施設で強化するアビリティ(空なら、ふつうの施設)。入れると、"
           + "Levels 欄の代わりにアビリティの強化の表を使う")]
    [SerializeField] private AbilityData ability;

    [Tooltip("アビリティの強化の表(Assets/Data/Abilities/AbilityUpgradeTable)。"
           + "最大レベル・費用・パーツをここから読む")]
    [SerializeField] private AbilityUpgradeTable abilityTable;

    [Header("【LX-2】部屋")]
    [Tooltip("この施設が建つ部屋(ラボの画面のタブ)。部屋のプレハブの中の置き場も、"
           + "この部屋に作る")]
    [SerializeField] private LabRoom room;

    [Header("【FU-2】担当")]
    [Tooltip("この施設を受け持つ子(ラボのカードに顔と名前を出す)。"
           + "ボスの子は、仲間になるまで「未配属」と出す")]
    [SerializeField] private UnitData keeper;

    [Header("【FU-3】アビリティのキー")]
    [Tooltip("戦闘でこのアビリティを使うキーの文字(例 Z)。改修指示書の「強くなるもの」に出す。"
           + "戦闘のシーン(BattleCore)のキーの設定から LabSetup が書き込む"
           + "(手で直さない。キーを変えたら Tools → Defense → ラボ → 施設の設定を用意する)")]
    [SerializeField] private string hotkeyLabel;

    [Tooltip("【FU-4】戦闘のキーの並びで何番目か(Z=0・X=1…。キーが無ければ -1)。"
           + "ラボの「戦闘支援」のタブで、キーの順に並べるために使う。LabSetup が書き込む")]
    [SerializeField] private int hotkeyIndex = -1;

    public string Id => id;
    public UnitData Keeper => keeper;
    public string HotkeyLabel => hotkeyLabel;
    public int HotkeyIndex => hotkeyIndex;
    public LabRoom Room => room;
    public RunConfig RequiredRun => requiredRun;
    public int RequiredExtractions => requiredExtractions;
    public string NameKey => nameKey;
    public string SubKey => subKey;
    public string DescKey => descKey;
    public string EffectKey => effectKey;
    public FacilityEffect Effect => effect;
    public IReadOnlyList<FacilityLevelRow> Levels => levels;
    public AbilityData Ability => ability;
    public AbilityUpgradeTable AbilityTable => abilityTable;
    /// <summary>
    /// Only the ability reference decides the kind; a table without an ability does not make one.
    /// </summary>
    public bool IsAbilityFacility => ability != null;

    // 最大レベル: アビリティの施設では、強化表の段数。表が無ければ 0(上げられない)。
    public int MaxLevel => IsAbilityFacility
        ? (abilityTable != null ? abilityTable.MaxLevel : 0)
        : (levels == null ? 0 : levels.Length);

    public FacilityLevelRow GetRow(int level)
    {
        // Levels are 1-based: level 1 reads index 0, while 0, negatives and anything past the last
        // row return null.
        if (levels == null || level < 1 || level > levels.Length) return null;
        return levels[level - 1];
    }

    /// <summary>Lv1..level のボーナスの合計。</summary>
    public int GetTotalBonus(int level)
    {
        // Adds rows up to the smaller of level and the row count, skipping null rows; with bonuses
        // 2, 3 and 5, level 2 gives 5, level 10 gives 10 and level 0 gives 0.
        int total = 0;
        if (levels == null) return 0;
        for (int index = 0; index < levels.Length && index < level; index++)
        {
            if (levels[index] != null) total += levels[index].Bonus;
        }
        return total;
    }
}
