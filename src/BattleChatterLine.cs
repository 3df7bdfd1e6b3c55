/*
 * Serializable data row for one battle chatter line, made up of the triggering event, the speaker,
 * the affection-stage range the line is limited to, an extra condition and the Story-table key for
 * its text. Fields are set in the inspector and exposed read-only. Style works out the bubble look
 * from the EVE flag and the event, and IsBossVoice sends the three boss events to the enemy
 * bubble.
 */
using System;
using UnityEngine;

/// <summary>
/// 戦いの中の出来事ごとに、だれがどのセリフを言うかの1行。
/// 出来事の種類・話す子・好感度の段階・条件で決める。
/// </summary>
[Serializable]
public class BattleChatterLine
{
    [SerializeField] private BattleChatterEvent chatterEvent;

    [Tooltip("話す子。空なら「その場のだれか」(ボスの出来事なら、そのボス本人)。EVE の時は Is Eve をオンにして、ここは空にする")]
    [SerializeField] private UnitData speaker;

    [Tooltip("EVE の割り込みのセリフか(赤い吹き出しで出す)")]
    [SerializeField] private bool isEve;

    [Tooltip("話す子の好感度が、この段階以上の時だけ出す")]
    [SerializeField] private AffectionStage minStage;

    [Tooltip("話す子の好感度が、この段階以下の時だけ出す")]
    [SerializeField] private AffectionStage maxStage = AffectionStage.Bond;

    [SerializeField] private BattleChatterCondition condition;

    [Tooltip("文字の表「Story」のキー")]
    [SerializeField] private string textKey;

    public BattleChatterEvent Event => chatterEvent;
    public UnitData Speaker => speaker;
    public bool IsEve => isEve;
    public AffectionStage MinStage => minStage;
    public AffectionStage MaxStage => maxStage;
    public BattleChatterCondition Condition => condition;
    public string TextKey => textKey;

    /// <summary>話す時の吹き出しの見た目。EVE か、ボスの時は敵の吹き出し、それ以外は味方</summary>
    public BattleBubbleStyle Style
    {
        get
        {
            // The EVE flag is checked first, so an EVE line on a boss event still gets the EVE
            // bubble.
            if (isEve) return BattleBubbleStyle.Eve;
            if (IsBossVoice(chatterEvent)) return BattleBubbleStyle.EnemyBoss;
            return BattleBubbleStyle.Ally;
        }
    }

    /// <summary>ボスの出来事(出現・半分・撃破)か。このボイスの時は、話す人がボスになる</summary>
    public static bool IsBossVoice(BattleChatterEvent chatterEvent)
    {
        return chatterEvent == BattleChatterEvent.BossAppeared
            || chatterEvent == BattleChatterEvent.BossHalfHealth
            || chatterEvent == BattleChatterEvent.BossDefeated;
    }
}
