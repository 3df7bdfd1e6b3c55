/*
 * Defines the serialized shape of one story event and of its parts, plus the test that decides
 * whether it may play now. CanPlay first rejects a once-only event already recorded as seen in
 * StoryProgress, then requires every condition to pass. The conditions therefore combine with AND,
 * and an empty list means the event is always playable. StoryCondition.IsMet reads live state by
 * its type: SaveManager.Data, StoryProgress and AffectionService. The same event can thus change
 * between playable and not as saves, flags and affection change. StoryChoice only carries data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>ストーリーのイベント1件(データ)</summary>
[CreateAssetMenu(menuName = "Defense/Story/Story Event", fileName = "StoryEvent")]
public class StoryEventData : ScriptableObject
{
    [Tooltip("イベントの Id。見たかどうかをセーブに残すのに使う(あとで変えると「まだ見ていない」に戻る)")]
    [SerializeField] private string id;
    [Tooltip("イベントの種類(出す場面)")]
    [SerializeField] private StoryEventKind kind;
    [Tooltip("出す条件。全部を満たした時に出る")]
    [SerializeField] private List<StoryCondition> conditions = new();
    /// <summary>
    /// Read by StoryEventPicker with a strict greater-than, so equal priorities are settled by the
    /// event's position in the catalog list.
    /// </summary>
    [Tooltip("同じ場面で複数が出せる時、大きい方を出す")]
    [SerializeField] private int priority;
    [Tooltip("1回見たら、もう出さないか(出撃前の一言などは外して、何度も出せるようにする)")]
    [SerializeField] private bool once = true;
    [Tooltip("このイベントの主役(記録の画面で、キャラごとに並べるのに使う)。章のはじめなど、主役がいなければ空")]
    [SerializeField] private UnitData owner;
    [Tooltip("記録の画面から、もう一度見られるようにするか")]
    [SerializeField] private bool replayable = true;
    [Tooltip("エンディングの種類(種類が「エンディング」の時だけ使う)")]
    [SerializeField] private StoryEnding ending;
    [Tooltip("【SB-2】背景の Id(StoryCatalog の背景の一覧)。空なら決まりの背景(司令部)、「none」なら黒")]
    [SerializeField] private string backdrop;

    [Tooltip("セリフ(上から順に出す)")]
    [SerializeField] private List<StoryLine> lines = new();

    [Tooltip("最後に出す選択肢(空なら選択肢なし)")]
    [SerializeField] private List<StoryChoice> choices = new();

    public string Id => id;
    public StoryEventKind Kind => kind;
    public int Priority => priority;
    public UnitData Owner => owner;
    public StoryEnding Ending => ending;
    public IReadOnlyList<StoryCondition> Conditions => conditions;
    public IReadOnlyList<StoryLine> Lines => lines;
    public IReadOnlyList<StoryChoice> Choices => choices;
    public bool Once => once;
    public bool Replayable => replayable;
    public string Backdrop => backdrop;

    /// <summary>今の状態で出せるか</summary>
    public bool CanPlay(AffectionConfig config)
    {
        // With once set, a seen event stays hidden even if every condition still holds. With once
        // cleared, seen state is not checked here at all.
        if (once && StoryProgress.HasSeenEvent(id)) return false;
        foreach (StoryCondition condition in conditions)
        {
            // A null slot counts as a failed condition, so the event cannot play while the slot is
            // empty.
            if (condition == null || !condition.IsMet(config)) return false;
        }
        return true;
    }
}

/// <summary>選択肢を1つ</summary>
[Serializable]
public class StoryChoice
{
    [Tooltip("文字の表「Story」のキー(ボタンに出す言葉)")]
    [SerializeField] private string textKey;
    [Tooltip("選んだ時の好感度の増減")]
    [SerializeField] private List<AffectionDelta> affection = new();
    [Tooltip("選んだ時に立てるフラグ(空なら立てない)")]
    [SerializeField] private string setFlag;
    [Tooltip("【PC-2】選んだ後に流すセリフ(キャラの反応)。空なら、選んだらすぐ会話を閉じる。選んでも何も返ってこないと、指揮官の言葉が届いたのか分からず寂しいので、ひとこと返せるようにする")]
    [SerializeField] private List<StoryLine> reactions = new();

    public string TextKey => textKey;
    public IReadOnlyList<AffectionDelta> Affection => affection;
    public string SetFlag => setFlag;
    public IReadOnlyList<StoryLine> Reactions => reactions;
}

/// <summary>出す条件を1つ</summary>
[Serializable]
public class StoryCondition
{
    [Tooltip("条件の種類")]
    [SerializeField] private StoryConditionType type;
    [Tooltip("レイド・キャラ・エンド・イベント・フラグの Id(種類による)")]
    [SerializeField] private string id;
    [Tooltip("回数(「脱出の回数」で使う)。【MW-1】「最高到達ウェーブ」ではウェーブ数")]
    [SerializeField, Min(0)] private int count = 1;
    [Tooltip("好感度の段階(「好感度」の条件で使う)")]
    [SerializeField] private AffectionStage stage = AffectionStage.Trust;
    [Tooltip("レイドの結果(「直前のレイドの結果」で使う)")]
    [SerializeField] private RunOutcome outcome = RunOutcome.Retreated;

    public StoryConditionType Type => type;
    public string Id => id;
    public int Count => count;
    public AffectionStage Stage => stage;
    public RunOutcome Outcome => outcome;

    /// <summary>Id を書く必要がある条件か</summary>
    public bool NeedsId => type != StoryConditionType.LastRaidOutcome;

    /// <summary>今の条件を満たしているか</summary>
    public bool IsMet(AffectionConfig config)
    {
        SaveData data = SaveManager.Data;
        switch (type)
        {
            case StoryConditionType.ExtractedAtLeast:
                return data.GetExtractedCount(id) >= count;
            case StoryConditionType.AffectionAtLeast:
                // Stages compare by enum order. AtLeast with Trust also passes for any stage
                // declared after Trust, and AtMost passes for any stage declared before it.
                return AffectionService.GetStage(config, id) >= stage;
            case StoryConditionType.AffectionAtMost:
                return AffectionService.GetStage(config, id) <= stage;
            case StoryConditionType.LastRaidOutcome:
                // Id を書いていれば、その出撃の記録(直前の記録の RunId)も同じかを見る
                return StoryProgress.LastRaidOutcome == outcome
                    && (string.IsNullOrEmpty(id) || StoryProgress.LastRaidRunId == id);
            case StoryConditionType.EndingSeen:
                return data.HasSeenEnding(id);
            case StoryConditionType.EndingNotSeen:
                return !data.HasSeenEnding(id);
            case StoryConditionType.EventSeen:
                return StoryProgress.HasSeenEvent(id);
            case StoryConditionType.FlagSet:
                return StoryProgress.HasFlag(id);
            case StoryConditionType.FlagNotSet:
                return !StoryProgress.HasFlag(id);
            case StoryConditionType.BossUnlocked:
                return data.IsBossUnlocked(id);
            // With no record for the Id this fails, even when count is 0.
            case StoryConditionType.BestWaveAtLeast:
            {
                RunRecordEntry record = data.GetRunRecord(id);
                return record != null && record.GetHighestBestWave() >= count;
            }
        }
        // A type with no case above returns false, which keeps the event hidden.
        return false;
    }
}
