/*
 * Serialized data for one line of dialogue or narration, edited in the inspector and read through
 * read-only properties; its glossary Id names the StoryGlossaryEntry whose card accompanies the
 * line.
 */
using System;
using UnityEngine;

[Serializable]
public class StoryLine
{
    [Tooltip("話すキャラ。空なら地の文(ナレーション)")]
    [SerializeField] UnitData speaker;
    [Tooltip("【SV-3】鳴らす声。空なら表情で自動、「なし」なら鳴らさない、言葉(「えへへ」など)ならその声(話す子の StoryVoiceSet の Phrases にあるもの)")]
    [SerializeField] string voice;
    [Tooltip("文字の表「Story」のキー")]
    [SerializeField] string textKey;
    [Tooltip("この行を話す時の表情")]
    [SerializeField] FinisherFace expression = FinisherFace.Neutral;
    [Tooltip("【GL-2】この行の間、右に出す資料カードの Id(StoryCatalog の Glossary)。空なら出さない")]
    [SerializeField] string glossaryId;

    public UnitData Speaker => speaker;
    public string Voice => voice;
    public string TextKey => textKey;
    public FinisherFace Expression => expression;
    public string GlossaryId => glossaryId;
}
