/*
 * Holds the story content and tuning values in one ScriptableObject loaded from Resources, and
 * answers lookups into its lists. Get loads the asset named by ResourceName once and keeps it in a
 * static field that every caller shares. The Find methods scan the serialized lists in order and
 * return the first entry whose key matches, or null. Most other members are read-only properties
 * over inspector fields. The event list is what StoryEventPicker walks. The hash and version
 * fields are exposed with no setter, and no method here writes them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>ストーリーのデータ(イベント・場面のきめ・色・文字のフォント)を置いておく入れ物</summary>
[CreateAssetMenu(menuName = "Defense/Story/Story Catalog", fileName = "StoryCatalog")]
public class StoryCatalog : ScriptableObject
{
    /// <summary>
    /// Get passes this name to Resources.Load, so the asset must sit in a Resources folder under
    /// exactly this name.
    /// </summary>
    public const string ResourceName = "StoryCatalog";

    [Tooltip("ストーリーのイベント(並びは自由。出す順は条件と優先度で決まる)")]
    [SerializeField] private List<StoryEventData> events = new();
    [Tooltip("好感度の数値の設定")]
    [SerializeField] private AffectionConfig affectionConfig;

    /// <summary>
    /// The Min and Range attributes on these fields clamp only values edited in the inspector. The
    /// properties return whatever is stored, so a value assigned by other means is not clamped
    /// again.
    /// </summary>
    [Tooltip("文字を1秒に何文字ずつ出すか。0 なら一度に全部出す。【仮置き】40")]
    [SerializeField, Min(0f)] private float charactersPerSecond = 40f;
    [Tooltip("オートの時、1行を出し終えてから次へ進むまでの待ち時間(秒)。【仮置き】1.6")]
    [SerializeField, Min(0.2f)] private float autoAdvanceDelay = 1.6f;
    [Tooltip("表情が切り替わるのにかかる時間(秒)。【仮置き】0.2")]
    [SerializeField, Min(0.01f)] private float expressionFadeTime = 0.2f;
    [Tooltip("【SB-1】地の文(話す人のいない文)の色。セリフの白と同じくらい明るく、少しだけ青みを入れて見分ける。【仮置き】")]
    [SerializeField] private Color narrationColor = new(0.78f, 0.86f, 0.96f, 1f);
    [Header("【ST-3】ノベル画面")]
    [Tooltip("色と文字のフォントを取る UiTheme(Assets/UI/UiTheme)")]
    [SerializeField] private UiTheme uiTheme;

    [Header("【SV-1】会話の時の立ち姿")]
    [Tooltip("ノベル画面の子が、くり返し流す立ち姿の動き(Humanoid)。司令部では武器を持たないので、銃を構えない、手を下ろした待機の動きにする。空なら、ユニットのいつもの待機(銃を構える動き)のまま")]
    [SerializeField] private AnimationClip talkIdleClip;
    [Tooltip("【SM-2】立ち姿の動きを流す速さ(1 = そのまま)。小さいほど体がゆっくり揺れ、つられて髪や服もあまり揺れない。【仮置き】0.6")]
    [SerializeField, Range(0.1f, 2f)] private float talkIdleSpeed = 0.6f;
    /// <summary>
    /// The class only stores the three drag values and the stiffness scale; it does not combine
    /// them itself. Range keeps DragMin and DragMax within their bounds in the inspector, but
    /// nothing here ties one to the other.
    /// </summary>
    [Tooltip("【SM-2】会話の時だけ、髪や服の揺れもの(SpringBone)の抵抗を、少なくともこの値にする。コートのすそやスカートは、もともとの抵抗がほぼ 0 で、立っているだけでも揺れが止まらないため。【仮置き】0.5")]
    [SerializeField, Range(0f, 1f)] private float talkSpringDragMin = 0.5f;
    [Tooltip("【SM-2】会話の時だけ、髪や服の揺れもの(SpringBone)の抵抗を何倍にするか。大きいほど揺れが早く止まる。【仮置き】2")]
    [SerializeField, Range(1f, 5f)] private float talkSpringDragScale = 2f;
    [Tooltip("【SM-2】上の倍率をかけた後の、抵抗の上限(1 だと揺れが全く残らず、固く見える)。【仮置き】0.9")]
    [SerializeField, Range(0.1f, 1f)] private float talkSpringDragMax = 0.9f;
    [Tooltip("【SM-2】会話の時だけ、揺れものが元の形へ戻る力を何倍にするか。大きいほど、揺れても元の形に早く戻る。【仮置き】1.5")]
    [SerializeField, Range(1f, 5f)] private float talkSpringStiffnessScale = 1.5f;
    [Tooltip("【SM-2】話す子が出る時、映す前に見えないところで揺れものを何秒ぶん動かして落ち着かせるか(出た瞬間に、スカートや髪が大きく振られないように)。【仮置き】0.5")]
    [SerializeField, Range(0f, 2f)] private float talkSpringSettleTime = 0.5f;

    [Header("【SR-1】会話の間の描画")]
    [Tooltip("会話の間だけの、1秒に描く絵の上限(0 なら変えない)。ゲームは上限なしで動くので、動きの少ない会話でも GPU が全力で何百コマも描いてしまうため。終わったら元に戻す。【仮置き】60")]
    [SerializeField, Range(0, 240)] private int storyFrameRateLimit = 60;

    [Header("【SV-2】会話のひとことボイス")]
    [Tooltip("声の出力先。MainMixer の SE グループを入れる(オプションの SE の音量で、会話の声の大きさも変わるように。戦闘の声と同じ)")]
    [SerializeField] private UnityEngine.Audio.AudioMixerGroup voiceOutput;
    [Tooltip("キャラごとのひとことボイス(Assets/Data/Story/Voices)。ここに無い子は、会話で声が鳴らない")]
    [SerializeField] private List<StoryVoiceSet> voices = new();

    [Tooltip("送りの音の大きさ。【仮置き】0.7")]
    [SerializeField, Range(0f, 1f)] private float advanceVolume = 0.7f;
    [Tooltip("文字が流れている途中に押して、全部出した時の音の大きさ(同じ音を小さめに)。【仮置き】0.5")]
    [SerializeField, Range(0f, 1f)] private float revealVolume = 0.5f;
    [Tooltip("全部出した時の音の高さ(1 = そのまま。少し高くして、送りの音と聞き分けられるように)。【仮置き】1.15")]
    [SerializeField, Range(0.5f, 2f)] private float revealPitch = 1.15f;
    [Tooltip("選択肢を決めた音の大きさ。【仮置き】0.8")]
    [SerializeField, Range(0f, 1f)] private float choiceVolume = 0.8f;
    [Tooltip("押すたびに音の高さをどれだけ揺らすか(0.03 = ±3%)。同じ音の連打が機械っぽく聞こえないように。【仮置き】0.03")]
    [SerializeField, Range(0f, 0.2f)] private float clickPitchJitter = 0.03f;
    [Tooltip("この秒数より短い間に続けて押した時は、音を1回にまとめる(重なって割れないように)。【仮置き】0.04")]
    [SerializeField, Range(0f, 0.2f)] private float clickMinInterval = 0.04f;
    [Header("【CK-1】会話のクリック音(出力先は上の声と同じ SE グループ)")]
    [Tooltip("セリフを送った時の「カッ」(Assets/Audio/SE/SE_StoryAdvance.wav)。空なら鳴らさない")]
    [SerializeField] private AudioClip advanceClip;
    [Tooltip("選択肢を決めた時の「カッ・キラン」(Assets/Audio/SE/SE_StoryChoice.wav)。空なら鳴らさない")]
    [SerializeField] private AudioClip choiceClip;

    [Tooltip("押した瞬間に、セリフの箱が沈む大きさ(1 = 沈まない)。【仮置き】0.985")]
    [SerializeField, Range(0.9f, 1f)] private float pressScale = 0.985f;
    [Tooltip("押した瞬間に、右下の ▼ が下がる距離(画面の基準の大きさでの px)。【仮置き】8")]
    [SerializeField, Range(0f, 30f)] private float pressMarkDrop = 8f;
    [Tooltip("沈んで戻るまでの秒数。【仮置き】0.08")]
    [SerializeField, Range(0.02f, 0.3f)] private float pressTime = 0.08f;

    [Header("【GL-1・GL-2】用語の強調と資料カード")]
    [Tooltip("シナリオで [EVE] のように角かっこで囲んだ語の色。説明している語に目が行くように、アンバーにする。【仮置き】")]
    [SerializeField] private Color termColor = new(0.98f, 0.72f, 0.28f, 1f);
    [Tooltip("角かっこで囲んだ語の大きさ(ふつうの文字の何 % か)。【仮置き】130")]
    [SerializeField, Range(100f, 200f)] private float termSizePercent = 130f;

    [Header("【SL-4】エンドの後")]
    [Tooltip("エンドを見終わった後に移る、タイトルのシーンの名前(Build Settings に入っている名前)")]
    [SerializeField] private string titleSceneName = "TitleScene";
    [Header("【ER-1】エンドロール(どのエンドでも、映像の後に流す短い締め)")]
    [Tooltip("エンドロールの間に流す曲(どのエンドでも同じ)。空ならホームの曲のまま")]
    [SerializeField] private AudioClip endRollMusic;
    [Tooltip("エンドロールの曲の大きさ(ホームの曲の大きさに掛ける倍率)")]
    [SerializeField, Range(0f, 1f)] private float endRollMusicVolume = 1f;
    [Tooltip("【ER-6】ロゴ・娘たち・記録・制作が、下から上へ流れ切るまでの秒数")]
    [SerializeField, Min(5f)] private float endRollScrollTime = 18f;
    [Tooltip("【ER-6】プレイヤーへの感謝の文を、止めて見せる秒数(出る・消える時間を含む)")]
    [SerializeField, Min(2f)] private float endRollThanksTime = 10f;
    [Tooltip("【ER-6】最後のひとことが浮き上がってから、消えるまでの秒数。全体の秒数 = この3つの合計")]
    [SerializeField, Min(1f)] private float endRollLastHoldTime = 5f;
    [Tooltip("中身と顔が、ふわっと出る/消える秒数(この2倍の時間をかける)")]
    [SerializeField, Min(0.05f)] private float endRollFadeTime = 0.6f;
    [Tooltip("Esc を押し続けると飛ばせる秒数(エンドの映像を閉じた操作で、すぐ飛ばないように長押しにする)")]
    [SerializeField, Min(0.1f)] private float endRollSkipHoldTime = 1f;
    [Tooltip("後ろにうっすら出す、好感度がいちばん高い子の顔の濃さ(0 で出さない)")]
    [SerializeField, Range(0f, 1f)] private float endRollPortraitAlpha = 0.16f;

    /// <summary>
    /// There is no setter for this or the two version fields, and nothing in this class assigns
    /// them. From code they can only be read.
    /// </summary>
    [Tooltip("最後に取り込んだシナリオ(TSV)の中身の印。TSV が変わった時だけ、エディタが自動で取り込み直す")]
    [SerializeField] private string importedScenarioHash;
    [Tooltip("章の解放の並べ直し(StoryChapterSetup)を、どの版まで当てたか")]
    [SerializeField] private int chapterSetupVersion;
    [Tooltip("【SB-2】背景の司令室(StoryBackdropBuilder)を、どの版まで作ったか")]
    [SerializeField] private int backdropBuildVersion;
    [Header("【ST-4・ST-5】ツールが書く欄(手で変えない)")]
    [Tooltip("【GL-2】資料カードの一覧。StoryImporter が Glossary.tsv から書く")]
    [SerializeField] private List<StoryGlossaryEntry> glossary = new();

    [Header("【SB-2】ノベル画面の背景")]
    [Tooltip("背景の一覧。イベントの表(Events.tsv)の「背景」の欄に、Id か名前を書いて選ぶ")]
    [SerializeField] private List<StoryBackdrop> backdrops = new();
    /// <summary>
    /// Used when an event's backdrop is null or empty. Because the "none" and empty checks run
    /// after this default is applied, a default of "" or "none" makes such events come out black.
    /// </summary>
    [Tooltip("「背景」の欄が空のイベントに使う背景の Id(空なら黒)")]
    [SerializeField] private string defaultBackdropId = "cic";

    /// <summary>
    /// Static, so one loaded asset is shared by every caller. Get tests it with Unity's overloaded
    /// bool, so a destroyed asset also counts as missing and is loaded again.
    /// </summary>
    private static StoryCatalog cached;

    /// <summary>
    /// The list properties hand out the stored lists typed as IReadOnlyList. Callers therefore see
    /// the live contents but cannot add or remove through that interface.
    /// </summary>
    public AffectionConfig AffectionConfig => affectionConfig;
    public IReadOnlyList<StoryEventData> Events => events;
    public UiTheme UiTheme => uiTheme;
    public float CharactersPerSecond => charactersPerSecond;
    public float AutoAdvanceDelay => autoAdvanceDelay;
    public float ExpressionFadeTime => expressionFadeTime;
    /// <summary>最後に取り込んだシナリオ(TSV)の印(エディタが自動取り込みに使う)</summary>
    public string ImportedScenarioHash => importedScenarioHash;
    /// <summary>章の解放の並べ直しを、どの版まで当てたか(エディタが自動で当て直すかを決める)</summary>
    public int ChapterSetupVersion => chapterSetupVersion;
    /// <summary>名簿(好感度の表の欄を作る時に使う)</summary>
    public ForceConfig ForceConfig => forceConfig;

    /// <summary>
    /// Declared after the property that reads it, which C# allows. Declaration order only decides
    /// where it shows in the inspector, under this Header.
    /// </summary>
    [Header("【ST-7】記録の画面")]
    [Tooltip("名簿(全員の一覧)を取る ForceConfig(Assets/Data/ForceConfig)。記録の画面の好感度の欄に使う(【SE-1】特殊エンドの判定は外した)")]
    [SerializeField] private ForceConfig forceConfig;
    public string TitleSceneName => titleSceneName;
    /// <summary>エンドロールの曲(無ければ null)</summary>
    public AudioClip EndRollMusic => endRollMusic;
    public float EndRollMusicVolume => endRollMusicVolume;
    /// <summary>エンドロールの中身が流れ切るまでの秒数</summary>
    public float EndRollScrollTime => endRollScrollTime;
    /// <summary>感謝の文を止めて見せる秒数</summary>
    public float EndRollThanksTime => endRollThanksTime;
    /// <summary>エンドロールの全体の秒数(出だし + 感謝の文 + 締め)</summary>
    public float EndRollDuration => endRollScrollTime + endRollThanksTime + endRollLastHoldTime;
    /// <summary>
    /// EndRollDuration above adds the scroll, thanks and last-hold times. With the defaults that is
    /// 18 + 10 + 5 = 33 seconds; the fade and skip-hold times are not part of the sum.
    /// </summary>
    public float EndRollLastHoldTime => endRollLastHoldTime;
    /// <summary>中身・顔のフェードに使う秒数</summary>
    public float EndRollFadeTime => endRollFadeTime;
    public float EndRollSkipHoldTime => endRollSkipHoldTime;
    /// <summary>後ろにうっすら出す顔の濃さ</summary>
    public float EndRollPortraitAlpha => endRollPortraitAlpha;
    public Color NarrationColor => narrationColor;
    /// <summary>会話の時の立ち姿(司令部の衣装のキャラの待機の動きを取る。Humanoid のクリップなら、どの子にも当たる)。空なら、いつもの待機のまま</summary>
    public AnimationClip TalkIdleClip => talkIdleClip;
    /// <summary>立ち姿の動きを流す速さ(1 = そのまま)</summary>
    public float TalkIdleSpeed => talkIdleSpeed;
    /// <summary>会話の時の揺れものの抵抗の下限(0 〜 1)</summary>
    public float TalkSpringDragMin => talkSpringDragMin;
    /// <summary>会話の時の揺れものの抵抗を何倍にするか</summary>
    public float TalkSpringDragScale => talkSpringDragScale;
    /// <summary>会話の時の揺れものの抵抗の上限(0 〜 1)</summary>
    public float TalkSpringDragMax => talkSpringDragMax;
    /// <summary>会話の時の揺れものの戻る力を何倍にするか</summary>
    public float TalkSpringStiffnessScale => talkSpringStiffnessScale;
    /// <summary>話す子が出た時に、見えないところで揺れものを落ち着かせる秒数</summary>
    public float TalkSpringSettleTime => talkSpringSettleTime;
    /// <summary>会話の間の 1秒に描く絵の上限(0 なら変えない)</summary>
    public int StoryFrameRateLimit => storyFrameRateLimit;
    public UnityEngine.Audio.AudioMixerGroup VoiceOutput => voiceOutput;
    public AudioClip AdvanceClip => advanceClip;
    public AudioClip ChoiceClip => choiceClip;
    public float AdvanceVolume => advanceVolume;
    public float RevealVolume => revealVolume;
    public float RevealPitch => revealPitch;
    public float ChoiceVolume => choiceVolume;
    public float ClickPitchJitter => clickPitchJitter;
    public float ClickMinInterval => clickMinInterval;
    /// <summary>押した瞬間に沈む箱の大きさ(1 = 沈まない)</summary>
    public float PressScale => pressScale;
    /// <summary>押した瞬間に下がる ▼ の距離(基準の大きさでの px)</summary>
    public float PressMarkDrop => pressMarkDrop;
    /// <summary>沈んで戻るまでの秒数</summary>
    public float PressTime => pressTime;
    public IReadOnlyList<StoryBackdrop> Backdrops => backdrops;
    public int BackdropBuildVersion => backdropBuildVersion;
    /// <summary>角かっこで囲んだ語の色</summary>
    public Color TermColor => termColor;
    /// <summary>角かっこで囲んだ語の大きさ(ふつうの文字の何 % か)</summary>
    public float TermSizePercent => termSizePercent;
    public IReadOnlyList<StoryGlossaryEntry> Glossary => glossary;

    /// <summary>
    /// A null unit returns null without scanning. Otherwise the first set whose Unit is the same
    /// UnitData object wins, compared by reference rather than by any Id.
    /// </summary>
    public StoryVoiceSet FindVoices(UnitData unit)
    {
        if (unit == null) return null;
        foreach (StoryVoiceSet voice in voices)
        {
            // The `voice &&` test uses Unity's bool conversion, so null or destroyed entries in
            // the list are skipped instead of throwing.
            if (voice && voice.Unit == unit) return voice;
        }
        return null;
    }

    /// <summary>
    /// A null or empty Id returns null without scanning. Otherwise null entries are skipped and the
    /// first entry whose Id is ordinally equal wins.
    /// </summary>
    public StoryGlossaryEntry FindGlossary(string glossaryId)
    {
        if (string.IsNullOrEmpty(glossaryId)) return null;
        foreach (StoryGlossaryEntry entry in glossary)
        {
            if (entry != null && entry.Id == glossaryId) return entry;
        }
        return null;
    }

    /// <summary>背景の Id から、置くもの(無ければ null = 黒のまま)を探す</summary>
    public GameObject FindBackdropPrefab(string backdropId)
    {
        // A null or empty request falls back to defaultBackdropId. For example, with the default
        // "cic", an event with an empty backdrop gets the prefab of the entry whose Id is "cic",
        // or null if there is none.
        string wanted = string.IsNullOrEmpty(backdropId) ? defaultBackdropId : backdropId;
        // "none" is tested after the fallback, so an event's own "none" and an empty or "none"
        // default both return null, which the summary defines as black.
        if (string.IsNullOrEmpty(wanted) || wanted == "none") return null;
        foreach (StoryBackdrop b in backdrops)
        {
            // Returns Prefab even when it is null. An entry with a matching Id but no prefab
            // therefore gives black, and later entries are not checked.
            if (b != null && b.Id == wanted) return b.Prefab;
        }
        return null;
    }

    /// <summary>
    /// Loads on the first call and returns the cached asset after that. If the asset is missing,
    /// Resources.Load yields null, cached stays empty, and the load with its two LoadTimer marks
    /// repeats on every call.
    /// </summary>
    public static StoryCatalog Get()
    {
        if (!cached)
        {
            LoadTimer.Mark("物語の一覧(StoryCatalog)を読む前");
            cached = Resources.Load<StoryCatalog>(ResourceName);
            LoadTimer.Mark("物語の一覧(StoryCatalog)を読み終えた");
        }
        return cached;
    }

    /// <summary>
    /// A null or empty Id returns null. Otherwise this does the same first-match ordinal scan over
    /// events, skipping null entries.
    /// </summary>
    public StoryEventData Find(string eventId)
    {
        if (string.IsNullOrEmpty(eventId)) return null;
        foreach (StoryEventData ev in events)
        {
            if (ev != null && ev.Id == eventId) return ev;
        }
        return null;
    }

    /// <summary>主役(owner)が一致し、種類も合致するイベント(記録の画面で、キャラの台本を引くのに使う)</summary>
    public StoryEventData FindByOwner(StoryEventKind kind, string unitId)
    {
        // Matches the kind and the owner UnitData's Id; events with no owner are skipped. If
        // several events share kind and owner, the earliest in the list is returned, whatever its
        // priority.
        if (string.IsNullOrEmpty(unitId)) return null;
        foreach (StoryEventData ev in events)
        {
            if (ev != null && ev.Kind == kind && ev.Owner != null && ev.Owner.Id == unitId)
            {
                return ev;
            }
        }
        return null;
    }
}
