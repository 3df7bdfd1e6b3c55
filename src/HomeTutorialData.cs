/*
 * Holds the editable settings for the home guide: theme, text speed, start delay, default
 * placement of the comms box, base sorting order, and a list of per-topic sections that each hold
 * ordered lines. Get loads the single asset from Resources by ResourceName and caches it; Find
 * returns the first section for a topic. A section can override the box placement for its own
 * topic; otherwise the asset-wide anchor and position are used.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 【ホームの案内(チュートリアル4日新代)】項目ごとのセリフの置き場(編集できる台帳)。
///
/// 【ふだんの文字台帳やチュートリアル台帳と別に持つ理由】
/// ここに置くのは「意味(キー)」だけ。文の元データ・翻訳は ST-Assistant(文字台帳)、項目と意味の組み合わせと
/// 声は先生の User 側の表(チュートリアル台帳)の受け持ちのまま(これまでの 03 の案内と同じ)。ホームは
/// まだ HomeUiTextTable = ST-Assistant の埋め込みにつながっていない(本日の範囲外)ので、編集できる台帳と
/// 埋め込みの文 = HomeTutorialKeys.cs(生成 = Tools → Defense →
/// チュートリアル → ホームの案内を用意する で HomeTutorial.json・HomeTutorial.en.json から作る)に分けてある。
///
/// 【見た目(コメントの色・フォント)】UiTheme もここに置く。ホームのほかの画面(ONE)は別の Resources の
/// アセットの中の UiTheme を読む(VisualData / HomeScreenData)ので、UiThemeData を使い回してホームだけ違う色に
/// なる事故を避けた(色は確信がないので仮置き・あとで整える)。
///
/// シーンに置かない理由:案内が始まるのはハブとガチャの更新画面で、どちらも動的に作る画面(キャラ会話バブルと同じ・
/// HomeChatterDirector.Data の所と同じ受け方)。
/// </summary>
[CreateAssetMenu(fileName = ResourceName, menuName = "Defense/Home Tutorial Data")]
public class HomeTutorialData : ScriptableObject
{
    /// <summary>
    /// Serves both as the created asset's file name and as the Resources path in Get, so the asset
    /// must keep this name inside a Resources folder.
    /// </summary>
    public const string ResourceName = "HomeTutorialData";

    [Tooltip("通信の小窓と光る枠の色・フォント(ホームのほかの画面と同じ UiTheme)")]
    [SerializeField]
    private UiTheme uiTheme;

    /// <summary>
    /// Handed to the comms panel when the director first builds it, so a later change only affects
    /// panels built afterwards.
    /// </summary>
    [Tooltip("文字を1秒に何文字ずつ出すか(0 ならすぐ全部出す)。仮置き")]
    [SerializeField]
    [Min(0f)]
    private float charactersPerSecond = 45f;

    [Tooltip("ほかの小窓(訓練をたずねる小窓・物語の会話)が何も出ていない状態が、何秒続いたら案内を始めるか(実際の秒)。"
             + "会話と会話のすき間に割り込まないように、少し待つ。仮置き")]
    [SerializeField]
    [Min(0f)]
    private float startDelaySeconds = 0.6f;

    [Tooltip("通信の箱を置く基準の位置。(1, 0.5) は画面の右の真ん中(ハブの左にはボタンが並ぶので、右に出す)")]
    [SerializeField]
    private Vector2 commsAnchor = new Vector2(1f, 0.5f);

    [Tooltip("基準の位置からのずれ(2133×1200 の画面での値)。右上の状況の欄と、右下の出撃ボタンの間に入るようにしてある。仮置き")]
    [SerializeField]
    private Vector2 commsPosition = new Vector2(-96f, -120f);

    /// <summary>
    /// The director draws the input blocker at this value, the comms panel at +10 and the highlight
    /// at +20; with 420 they sit at 420, 430 and 440.
    /// </summary>
    [Tooltip("【HG-2a】案内を描く並び順の始まり。後ろを押せなくする透明な幕がこの値、通信の小窓が +10、光る枠が +20。"
             + "ホームのどの画面・小窓(記録の小窓は 390、物語の会話は 400)よりも手前にするため、大きめにしてある")]
    [SerializeField]
    private int sortingOrder = 420;

    /// <summary>
    /// Only exposed here; nothing in this class compares or changes it.
    /// </summary>
    [Tooltip("HomeTutorialSetup が作った時の版。ツールの版より古いと、並びを作り直す(手で変えない)")]
    [SerializeField]
    private int dataVersion;

    [Tooltip("項目(画面・小窓)ごとのセリフ")]
    [SerializeField]
    private List<HomeTutorialSection> sections = new List<HomeTutorialSection>();

    private static HomeTutorialData cached;

    public float CharactersPerSecond => charactersPerSecond;

    public UiTheme UiTheme => uiTheme;

    public float StartDelaySeconds => startDelaySeconds;

    public Vector2 CommsAnchor => commsAnchor;

    public Vector2 CommsPosition => commsPosition;

    public int SortingOrder => sortingOrder;

    public int DataVersion => dataVersion;

    public IReadOnlyList<HomeTutorialSection> Sections => sections;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Cleared at startup so an asset cached in an earlier play session is not reused.
        cached = null;
    }

    public static HomeTutorialData Get()
    {
        // A missing asset leaves cached null, so each later call tries to load again and callers
        // must handle null.
        if (cached == null) cached = Resources.Load<HomeTutorialData>(ResourceName);
        return cached;
    }

    public HomeTutorialSection Find(HomeGuideTopic topic)
    {
        foreach (HomeTutorialSection section in sections)
        {
            // Null entries are skipped; with duplicate topics the earlier section wins.
            if (section != null && section.Topic == topic) return section;
        }
        return null;
    }
}

/// <summary>
/// 1つの項目(画面・小窓)の案内台本。
///
/// 【出す位置(CommsAnchor・CommsPosition)は項目ごとに変えられる仕組みだけ置く】
/// がめんの出し方の方針(A3キャリア)の決定(置き場 = キャラ対話計画の計画DC の short_talk)で、文章のカードは
/// 画面・小窓ごとに出す位置を変えてもよい(policy.card_anchor = per_screen)ことになった。今日置くのは全項目
/// ハブと同じに見える場所なので上書きのフラグは立てず、ハブ以外の項目を足す日にオンにして、そこに合う数字を
/// 置く(数字は複数案で出して決める)。
/// </summary>
[System.Serializable]
public class HomeTutorialSection
{
    [Tooltip("この案内の項目(画面・小窓)。その項目を初めて開いた時に出す")]
    [SerializeField]
    private HomeGuideTopic topic;

    [Tooltip("オンなら、通信の箱をこの項目だけ下の場所に置く。オフなら HomeTutorialData の場所(ハブと同じ)")]
    [SerializeField]
    private bool overridePlacement;

    [Tooltip("通信の箱を置く基準の位置((0.5, 0) は画面の下の真ん中)。Override Placement がオンの時だけ使う")]
    [SerializeField]
    private Vector2 commsAnchor = new Vector2(0.5f, 0f);

    [Tooltip("基準の位置からのずれ(2133×1200 の画面での値)。Override Placement がオンの時だけ使う。仮置き")]
    [SerializeField]
    private Vector2 commsPosition = Vector2.zero;

    [Tooltip("セリフの並び。上から順に出す")]
    [SerializeField]
    private List<TutorialLine> lines = new List<TutorialLine>();

    /// <summary>
    /// Declaring the other constructors removes the implicit parameterless one, so this keeps plain
    /// construction possible.
    /// </summary>
    public HomeTutorialSection()
    {
    }

    public HomeTutorialSection(
        HomeGuideTopic topic,
        List<TutorialLine> lines)
    {
        this.topic = topic;
        // A null list becomes empty, so Lines is never null for sections built this way.
        this.lines = lines ?? new List<TutorialLine>();
    }

    public HomeTutorialSection(
        HomeGuideTopic topic,
        List<TutorialLine> lines,
        Vector2 commsAnchor,
        Vector2 commsPosition)
        : this(topic, lines)
    {
        // Supplying an anchor and a position always turns the override on; the two-argument form
        // leaves it off and the field defaults unused.
        overridePlacement = true;
        this.commsAnchor = commsAnchor;
        this.commsPosition = commsPosition;
    }

    public HomeGuideTopic Topic => topic;

    public IReadOnlyList<TutorialLine> Lines => lines;

    public bool OverridePlacement => overridePlacement;

    public Vector2 CommsAnchor => commsAnchor;

    public Vector2 CommsPosition => commsPosition;
}
