/*
 * Serializable data for one hub conversation and its lines. HomeChatterTalk says which children
 * may take each role, in which affection stage range and after which events it may appear. Matches
 * is the filter the director's PickFrom calls, and NamedCount with HasStageCondition feed its
 * weighting. Lines flagged IsChoice split the line array into an opening run followed by reaction
 * runs, which CountOpeningLines, GetChoiceIndices and CountReactionLines measure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 1行のせりふ。文は文字の表「Story」から(2人の会話では、相手の名前を{相手}で書ける)。
/// </summary>
[Serializable]
public class HomeChatterLine
{
    [Tooltip("話す子。0 = 1人目、1 = 2人目")]
    [SerializeField][Range(0, 1)] private int speaker;
    /// <summary>
    /// A role index, not a member index; the player of the script maps roles to members.
    /// </summary>
    public int Speaker => speaker;

    [Tooltip("話している間の表情")]
    [SerializeField] private FinisherFace face = FinisherFace.Neutral;
    public FinisherFace Face => face;

    [Tooltip("文字の表「Story」のキー")]
    [SerializeField] private string textKey;
    public string TextKey => textKey;

    [Tooltip("【KY-1】返事のボタンの行か(交友の台本だけ。文はボタンの文字になり、すぐ下の行からが、その返事への反応)")]
    [SerializeField] private bool isChoice;
    public bool IsChoice => isChoice;

    [Tooltip("【KY-1】この返事を選んだ時に足し引きする好感度(返事の行だけ)")]
    [SerializeField] private int choiceAmount;
    public int ChoiceAmount => choiceAmount;

    [Tooltip("【KY-1】この返事の印(約束・仲直り。返事の行だけ)")]
    [SerializeField] private HomeChatterChoiceTag choiceTag;
    public HomeChatterChoiceTag ChoiceTag => choiceTag;
}

/// <summary>
/// 台本1つぶん(会話1回分)。登場する子・会話の相手・いつ出すかを決められる。
/// </summary>
[Serializable]
public class HomeChatterTalk
{
    [Tooltip("会話の番号(HomeChatter.tsv の「会話」の欄。見分けるためと、同じ会話を続けて出さないため)")]
    [SerializeField] private string id;
    public string Id => id;

    [Tooltip("2人の会話か(false なら1人のひとりごと)")]
    [SerializeField] private bool pair;
    public bool Pair => pair;

    [Tooltip("【HL-4】会話の種類(番号の1文字目で決まる。c=クリックのひとこと、r=おねだり、p=強化の提案、t=お礼、ほか=ふだんの雑談)")]
    [SerializeField] private HomeChatterKind kind;
    public HomeChatterKind Kind => kind;

    [Tooltip("1人目。空ならだれでもよい")]
    [SerializeField] private UnitData first;
    /// <summary>
    /// Null lets any child take this role.
    /// </summary>
    public UnitData First => first;

    [Tooltip("2人目。空ならだれでもよい(1人の会話では使わない)")]
    [SerializeField] private UnitData second;
    public UnitData Second => second;

    [Tooltip("1人目の好感度が、この段階から")]
    [SerializeField] private AffectionStage minStage;
    [Tooltip("この段階までの時だけ出す")]
    [SerializeField] private AffectionStage maxStage = AffectionStage.Bond;
    public AffectionStage MinStage => minStage;
    public AffectionStage MaxStage => maxStage;

    [Tooltip("このイベントを見た後だけ出す(空なら条件なし)")]
    [SerializeField] private string seenEvent;
    [Tooltip("このイベントをまだ見ていない時だけ出す(空なら条件なし)")]
    [SerializeField] private string notSeenEvent;

    [SerializeField] private HomeChatterLine[] lines;
    public HomeChatterLine[] Lines => lines;

    /// <summary>返事の前の行数(返事のない台本ではすべて)。</summary>
    public int CountOpeningLines()
    {
        // Returns the index of the first choice line, skipping null entries; for example, [a, b,
        // choice, c] gives 2, no choice gives Length, and a null array gives 0.
        if (lines == null) return 0;
        for (int i = 0; i < lines.Length; i++)
            if (lines[i] != null && lines[i].IsChoice) return i;
        return lines.Length;
    }

    /// <summary>返事のある台本か(返事の行を1つでも持つ)。</summary>
    public bool HasChoices => CountOpeningLines() < (lines != null ? lines.Length : 0);

    /// <summary>返事の行の位置(出ている順)。</summary>
    public List<int> GetChoiceIndices()
    {
        // Returns an empty list, never null, when there are no lines.
        var indices = new List<int>();
        if (lines == null) return indices;
        for (int i = 0; i < lines.Length; i++)
            if (lines[i] != null && lines[i].IsChoice) indices.Add(i);
        return indices;
    }

    /// <summary>
    /// 返事のつぎの、次の返事の行までの行数(返事への反応の一続き。反応のない返事では 0)。
    /// <paramref name="choiceIndex"/> は返事の行の位置。
    /// </summary>
    public int CountReactionLines(int choiceIndex)
    {
        int count = 0;
        // Counts until the next choice, a null entry or the end; for [a, choice, r, r, choice, r],
        // index 1 gives 2 and index 4 gives 1.
        for (int i = choiceIndex + 1; lines != null && i < lines.Length && lines[i] != null && !lines[i].IsChoice; i++)
            count++;
        return count;
    }

    /// <summary>段階の制限がある(全段階に出る台本ではない)か</summary>
    public bool HasStageCondition => minStage != AffectionStage.Distrust || maxStage != AffectionStage.Bond;

    /// <summary>
    /// 1人目が<paramref name="one"/>、相方が<paramref name="two"/>のときに使えるかどうか。
    /// 子を指定した欄はその子でなければ出さない。見たイベントの条件も見る。
    /// 段階の制限は1人目の子の好感度で見る。
    /// </summary>
    public bool Matches(UnitData one, UnitData two, AffectionConfig config)
    {
        // A null first or second accepts any child; pair scripts also need a partner, while solo
        // scripts ignore two.
        if (lines == null || lines.Length == 0 || one == null
            || (first != null && first != one)
            || (pair && (two == null || (second != null && second != two))))
            return false;
        if (!string.IsNullOrEmpty(seenEvent) && !StoryProgress.HasSeenEvent(seenEvent))
            return false;
        if (!string.IsNullOrEmpty(notSeenEvent) && StoryProgress.HasSeenEvent(notSeenEvent))
            return false;
        // The stage range is skipped without a config or when unrestricted; otherwise only the
        // first role's stage is checked, inclusive at both ends.
        if (config == null || !HasStageCondition) return true;
        var stage = AffectionService.GetStage(config, one.Id);
        return stage >= minStage && stage <= maxStage;
    }

    /// <summary>
    /// 子を指定した欄の数(1人目・2人目。2人目は2人の会話のときだけ数える)。
    /// </summary>
    public int NamedCount => (first != null ? 1 : 0) + (pair && second != null ? 1 : 0);
}
