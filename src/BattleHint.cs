/*
 * Serializable description of one guide message shown during battle. It holds the trigger that
 * fires it, a priority for ordering hints that arrive together, a real-time delay, the speaker
 * whose name and portrait are shown, and the UI-table keys for its lines. A hint comes either from
 * the inspector or from the full constructor. The TextKeys and FilterId getters fall back to an
 * empty array and an empty string, so readers need no null checks.
 */
using System;
using UnityEngine;

/// <summary>
/// 戦いの中で守らせたい場所や、起きた変化を知らせる「ガイド」。
/// きっかけ・優先度・待ち時間・話す人・セリフのキーを持つ。
/// </summary>
[Serializable]
public class BattleHint
{
    [Tooltip("見分け用の名前(例:world_intro)。「もう出した」の記録にも使うので、出したあとに変えない(変えると、もう一度出る)")]
    [SerializeField] private string id;

    [Tooltip("何が起きた時に出すか")]
    [SerializeField] private BattleHintTrigger trigger;

    [Tooltip("同時にいくつも起きた時の順番。大きい方を先に出す(敵化・占領など、すぐ知ってほしいものを大きくする)")]
    [SerializeField] private int priority;

    [Tooltip("きっかけが起きてから、出し始めるまでの秒(実際の秒)。マップの読み込みの直後や、ほかの演出と重ならないように少し待つ。仮置き")]
    [SerializeField, Min(0f)] private float delaySeconds;

    [Tooltip("話すキャラクター。名前(個人名)と顔の写真を、この UnitData から取る")]
    [SerializeField] private UnitData speaker;

    [Tooltip("セリフの、文字の表(UI)のキー。上から1行ずつ出す(1〜4行)")]
    [SerializeField] private string[] textKeys = Array.Empty<string>();

    [Tooltip("1行目を出した時に、話す人のボイスを流すか(セリフと同じ声ではない。雰囲気づけ)")]
    [SerializeField] private bool playVoice;

    [SerializeField] private VoiceCategory voiceCategory;

    [Tooltip("【BH-3・BH-5】きっかけを、さらにしぼる名前。Enemy Appeared なら敵の UnitData の Id(例:enemy_heavy)、Map Start ならマップ(lab / ice_ridge / carrier)。ほかのきっかけでは使わない")]
    [SerializeField] private string filterId;

    [Tooltip("【BH-4】オンなら、イベントの小窓(暗い幕)より手前の、画面の左下に横長で出す(小窓の文と重ならないように)。小窓と一緒に出る通信に使う")]
    [SerializeField] private bool overPopups;

    [Tooltip("【BH-2】オンなら、出来事が起きたベースの地面に、光の輪を出す(どこで起きたか分かるように)。ベースが分かるきっかけだけ")]
    [SerializeField] private bool pointAtSource;

    public string Id => id;
    public BattleHintTrigger Trigger => trigger;
    public int Priority => priority;
    public float DelaySeconds => delaySeconds;
    public UnitData Speaker => speaker;
    /// <summary>
    /// The null check keeps callers able to loop over the keys even if the field was set to null.
    /// </summary>
    public string[] TextKeys => textKeys ?? Array.Empty<string>();
    public bool PlayVoice => playVoice;
    public VoiceCategory VoiceCategory => voiceCategory;

    /// <summary>きっかけのしぼり込み(敵 ID・マップ ID)。空なら、きっかけだけで決まる(しぼり込みなし)</summary>
    public string FilterId => filterId ?? string.Empty;

    /// <summary>イベントの小窓より手前(左下)に出すか</summary>
    public bool OverPopups => overPopups;

    /// <summary>出来事の場所に、足もとの光の輪を出すか</summary>
    public bool PointAtSource => pointAtSource;

    /// <summary>
    /// Declaring the full constructor removes the implicit parameterless one, so this keeps new
    /// BattleHint() available and leaves every field at its declared default.
    /// </summary>
    public BattleHint()
    {
    }

    /// <summary>
    /// inspector の設定とは別に、コードから中身を指定してヒントを作る。
    /// </summary>
    public BattleHint(
        string id,
        BattleHintTrigger trigger,
        int priority,
        float delaySeconds,
        UnitData speaker,
        string[] textKeys,
        bool playVoice = false,
        VoiceCategory voiceCategory = VoiceCategory.Place,
        string filterId = null,
        bool overPopups = false,
        bool pointAtSource = false)
    {
        this.id = id;
        this.trigger = trigger;
        this.priority = priority;
        this.delaySeconds = delaySeconds;
        this.speaker = speaker;
        // A null textKeys becomes an empty array. filterId is stored as given, and the FilterId
        // getter turns null into an empty string.
        this.textKeys = textKeys ?? Array.Empty<string>();
        this.playVoice = playVoice;
        this.voiceCategory = voiceCategory;
        this.filterId = filterId;
        this.overPopups = overPopups;
        this.pointAtSource = pointAtSource;
    }
}
