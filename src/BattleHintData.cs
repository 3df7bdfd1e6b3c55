/*
 * Holds the battle radio hint list and the timing and layout numbers for its speech bubble as one
 * ScriptableObject asset loaded from Resources. Get loads the asset once and caches it, read-only
 * properties expose the list and layout values, and GetLineSeconds turns a line's character count
 * into how long the line stays up. The three line-duration fields have no property and are read
 * only by GetLineSeconds.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 戦場の通信の一覧(アセットは Assets/Resources/BattleHintData.asset)。
/// 何の出来事で、どの通信を出すか(<see cref="BattleHint"/>)の一覧と、吹き出しの出し方の仮置きの値を置く。
/// 通信の中身(話す子・出す時・セリフの番号)は <see cref="BattleHint"/> が持つ。
/// </summary>
[CreateAssetMenu(fileName = "BattleHintData", menuName = "Defense/Battle Hint Data")]
public class BattleHintData : ScriptableObject
{
    /// <summary>
    /// Resources path used by Get, so the asset must keep this name inside a Resources folder.
    /// </summary>
    public const string ResourceName = "BattleHintData";

    [Tooltip("通信の一覧")]
    [SerializeField] private List<BattleHint> hints = new List<BattleHint>();

    [Tooltip("文字を1秒に何文字ずつ出すか(0 ならすぐ全部出す)。仮置き")]
    [SerializeField, Min(0f)] private float charactersPerSecond = 45f;

    [Tooltip("1行を出しておく、いちばん短い秒(実際の秒)。仮置き")]
    [SerializeField, Min(0.5f)] private float lineBaseSeconds = 2.5f;

    [Tooltip("1文字につき、出しておく秒を何秒のばすか(長いセリフほど長く出す)。仮置き")]
    [SerializeField, Min(0f)] private float lineSecondsPerCharacter = 0.08f;

    [Tooltip("1行を出しておく、いちばん長い秒。仮置き")]
    [SerializeField, Min(1f)] private float lineMaxSeconds = 9f;

    [Tooltip("通信と通信のあいだを、何秒あけるか(続けて出すと、別の話だと分かりにくいため)。仮置き")]
    [SerializeField, Min(0f)] private float gapSeconds = 0.8f;

    [Tooltip("吹き出しを出す時・消す時の、ふわっと変わる秒。仮置き")]
    [SerializeField, Min(0f)] private float fadeSeconds = 0.2f;

    [Tooltip("吹き出しを置く基準の位置。(0, 0) は画面の左下。【CL-4】戦場の真ん中にかからないよう、左の真ん中 (0, 0.5) から左下の、下の台のすぐ上に移した")]
    [SerializeField] private Vector2 anchor = new Vector2(0f, 0f);

    [Tooltip("基準の位置からのずれ(2133×1200 の画面での値)。y は下の台の板の上端(準備中の大きさで 244)より少し上。仮置き")]
    [SerializeField] private Vector2 position = new Vector2(20f, 256f);

    [Tooltip("ふだんの吹き出しの横幅(2133×1200 の画面での値。顔の写真の右の部分)。【CL-4】640 → 540。仮置き")]
    [SerializeField, Min(300f)] private float bubbleWidth = 540f;

    [Tooltip("ふだんの吹き出しを描く並び順。HUD より手前で、イベントなどの小窓(200)より奥にする(小窓が出た時に、小窓の文の上に重ならないように)")]
    [SerializeField] private int normalSortingOrder = 150;

    [Tooltip("【BH-2】出来事が起きたベースの地面に出す、光の輪の線のマテリアル(アビリティの範囲の円と同じ物)。空なら輪を出さない")]
    [SerializeField] private Material groundRingMaterial;

    [Tooltip("【BH-4】小窓と一緒に出す吹き出し(Over Popups の通信)を置く基準の位置。(0, 0) は画面の左下(小窓の下の、暗い幕の上)")]
    [SerializeField] private Vector2 popupAnchor = new Vector2(0f, 0f);

    [Tooltip("【BH-4】小窓と一緒に出す吹き出しの、基準の位置からのずれ。仮置き")]
    [SerializeField] private Vector2 popupPosition = new Vector2(24f, 14f);

    [Tooltip("【BH-4】小窓と一緒に出す吹き出しの横幅。横長にして行の数を減らし、小窓の下に収める。仮置き")]
    [SerializeField, Min(300f)] private float popupBubbleWidth = 1400f;

    [Tooltip("【BH-4】小窓と一緒に出す吹き出しの並び順。小窓(200)より手前にする")]
    [SerializeField] private int popupSortingOrder = 206;

    [Tooltip("BattleHintSetup が作った時の版。ツールの版より古いと、一覧を作り直す(手で変えない)")]
    [SerializeField] private int dataVersion;

    public IReadOnlyList<BattleHint> Hints => hints;
    public float CharactersPerSecond => charactersPerSecond;
    public float GapSeconds => gapSeconds;
    public float FadeSeconds => fadeSeconds;
    public Vector2 Anchor => anchor;
    public Vector2 Position => position;
    public float BubbleWidth => bubbleWidth;
    public int NormalSortingOrder => normalSortingOrder;
    public Vector2 PopupAnchor => popupAnchor;
    public Vector2 PopupPosition => popupPosition;
    public float PopupBubbleWidth => popupBubbleWidth;
    public int PopupSortingOrder => popupSortingOrder;
    public Material GroundRingMaterial => groundRingMaterial;
    public int DataVersion => dataVersion;

    /// <summary>
    /// Cached asset shared by every caller of Get; ResetStatics clears it at the start of each play
    /// session.
    /// </summary>
    private static BattleHintData cached;

    /// <summary>Resources にある一覧(無ければ null)。</summary>
    public static BattleHintData Get()
    {
        // Unity's == null is also true for an unloaded asset, so an unloaded asset is loaded again
        // on the next call; when the asset is absent, Resources.Load returns null and so does Get.
        if (cached == null)
        {
            cached = Resources.Load<BattleHintData>(ResourceName);
        }

        return cached;
    }

    /// <summary>
    /// 1行の文を、何秒出したままにするか(文字数で決まる)。
    /// 上限は、文字を出し終えるまでの秒の分だけのばす(出し終わる前に次の行に変わらないように)。
    /// </summary>
    public float GetLineSeconds(int characterCount)
    {
        // With charactersPerSecond at 0 the text appears at once, so no typing time is added and
        // the division by zero is never reached.
        var typingSeconds = charactersPerSecond > 0f ? characterCount / charactersPerSecond : 0f;
        var readSeconds = lineBaseSeconds + characterCount * lineSecondsPerCharacter;
        // The cap limits reading time only, and typing time is always added on top. With the
        // defaults, 90 characters give typing 90/45 = 2 s and reading 2.5 + 90×0.08 = 9.7 s, so
        // 11.7 s is capped at 9 + 2 = 11 s; 20 characters give about 0.44 + 4.1 = 4.54 s, under
        // the cap.
        return Mathf.Min(typingSeconds + readSeconds, lineMaxSeconds + typingSeconds);
    }

    /// <summary>
    /// Runs before the first scene loads, so a play session started without a domain reload does
    /// not reuse an asset cached by the previous session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        cached = null;
    }
}
