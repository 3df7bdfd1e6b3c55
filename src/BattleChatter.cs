/*
 * Holds the tuning asset for battle chatter: the imported line table, per-event chance, cooldown
 * and priority records, and global values for pacing, the core-danger and boss-health thresholds,
 * EVE interruptions and the line-breach cut-in. Get loads the asset from Resources by ResourceName
 * on first use and keeps it in a static field for later calls. GetSettings searches the event
 * records in order. BattleChatterEventSettings is the serializable per-event record; it can be
 * edited in the inspector or built with its four-argument constructor. Every field is exposed only
 * through a read-only property.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 戦場で交わされるセリフ。戦場の子が自分から言う短いひとことと、それへの相方の通信。
/// ノベルの会話テーブル(StoryLine)とは別のデータ。
///
/// 中身はシート(Chatter.tsv)から自動で書く。
/// </summary>
[CreateAssetMenu(fileName = "BattleChatterData", menuName = "Defense/Battle Chatter Data")]
public class BattleChatterData : ScriptableObject
{
    /// <summary>
    /// Get loads by this name, so the asset must sit in a Resources folder under exactly this file
    /// name.
    /// </summary>
    public const string ResourceName = "BattleChatterData";

    [Tooltip("セリフの一覧(Chatter.tsv から自動で書く。手で直さない)")]
    [SerializeField] private List<BattleChatterLine> lines = new List<BattleChatterLine>();

    [Tooltip("出来事ごとの、確率・待ち時間・順番。仮置き")]
    [SerializeField] private List<BattleChatterEventSettings> eventSettings = new List<BattleChatterEventSettings>();

    [Tooltip("話す子がだれもいない時に、通信で言う子(副官のエレナ)")]
    [SerializeField] private UnitData fallbackSpeaker;

    [Tooltip("セリフとセリフのあいだを、少なくとも何秒あけるか(実際の秒。言い始めから次の言い始めまで)。うるさくならないように。仮置き")]
    [SerializeField, Min(0f)] private float minGapSeconds = 8f;

    [Tooltip("セリフが出せずに待っている時、この秒をすぎたら捨てる(時間がたってから「やられた!」と出ると変なので)。仮置き")]
    [SerializeField, Min(0.5f)] private float staleSeconds = 4f;

    [Tooltip("同時に待たせておけるセリフの数(ボスのセリフと、味方の言い返しを続けて出すため 2)。仮置き")]
    [SerializeField, Min(1)] private int maxQueued = 2;

    /// <summary>
    /// The director stays quiet while durability is above max times this ratio; with the default
    /// 0.3 and a max of 200, the warning comes once durability is 60 or less.
    /// </summary>
    [Tooltip("【BC-2】ベースの耐久が、この割合以下になったら「コアが危ない」と言う(1ウェーブに1ベース1回)。仮置き")]
    [SerializeField, Range(0.05f, 0.9f)] private float coreDangerRatio = 0.3f;

    /// <summary>
    /// A boss with MaxHp 1000 and the default 0.5 triggers the line once its current HP is 500 or
    /// less.
    /// </summary>
    [Tooltip("【BC-3】ボスの体力が、この割合以下になったら「ボスの体力半分」のセリフを言う(1体に1回)。仮置き")]
    [SerializeField, Range(0.1f, 0.9f)] private float bossHalfHealthRatio = 0.5f;

    /// <summary>
    /// Each attempt rolls Random.value and goes ahead only below this value, so 0.35 lets roughly a
    /// third of attempts through and 0 blocks them all.
    /// </summary>
    [Tooltip("【BC-4】占領・敵化の時に、EVE が割り込む確率(0〜1)。仮置き")]
    [SerializeField, Range(0f, 1f)] private float eveChance = 0.35f;

    [Tooltip("【BC-4】EVE が割り込むのは、1回のレイドでこの回数まで(何度も出ると、怖さがうすれるため)。仮置き")]
    [SerializeField, Min(0)] private int maxEvePerRaid = 2;

    [Header("【BR-3】ラインを突破された時のカットイン")]
    [Tooltip("突破してから、カットインが出てくるまでの秒(実際の秒)。先に出る赤い帯を読める間をあける。仮置き")]
    [SerializeField, Min(0f)] private float breachCutInDelay = 0.9f;

    [Tooltip("カットインを出しておく秒(出てくる・引っこむ時間は含まない。実際の秒)。仮置き")]
    [SerializeField, Min(0.5f)] private float breachCutInSeconds = 3.6f;

    [Tooltip("カットインで鳴らす、ひとことボイスの表情(ノベルの StoryVoiceSet の声を使う)")]
    [SerializeField] private FinisherFace breachVoiceFace = FinisherFace.Surprised;

    [Tooltip("上の表情の声が無い子は、この表情の声を鳴らす(それも無ければ鳴らさない)")]
    [SerializeField] private FinisherFace breachVoiceFallbackFace = FinisherFace.Angry;

    [Tooltip("BattleChatterImporter が最後に取り込んだ Chatter.tsv の印(中身が変わった時だけ取り込み直すため。手で変えない)")]
    [SerializeField] private string importedHash;

    public IReadOnlyList<BattleChatterLine> Lines => lines;
    public IReadOnlyList<BattleChatterEventSettings> EventSettings => eventSettings;
    public UnitData FallbackSpeaker => fallbackSpeaker;
    public float MinGapSeconds => minGapSeconds;
    public float StaleSeconds => staleSeconds;
    public int MaxQueued => maxQueued;
    public float CoreDangerRatio => coreDangerRatio;
    public float BossHalfHealthRatio => bossHalfHealthRatio;
    public float EveChance => eveChance;
    public int MaxEvePerRaid => maxEvePerRaid;
    public float BreachCutInDelay => breachCutInDelay;
    public float BreachCutInSeconds => breachCutInSeconds;
    public FinisherFace BreachVoiceFace => breachVoiceFace;
    public FinisherFace BreachVoiceFallbackFace => breachVoiceFallbackFace;
    public string ImportedHash => importedHash;

    /// <summary>
    /// Shared by every caller of Get; the reset hook below clears it at subsystem registration, so
    /// a new play session re-reads the asset even when the domain is not reloaded.
    /// </summary>
    private static BattleChatterData cached;

    // ドメインリロードOFF配慮。
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => cached = null;

    /// <summary>Resources から読み込む(一度読んだら使い回す)。</summary>
    public static BattleChatterData Get()
    {
        // When Resources.Load finds nothing, the field stays null and every later call tries the
        // load again; Unity's null check also treats a destroyed asset as null.
        if (cached == null)
        {
            cached = Resources.Load<BattleChatterData>(ResourceName);
        }

        return cached;
    }

    /// <summary>出来事の設定。無ければ null を返し、呼び出し側で既定値を使う。</summary>
    public BattleChatterEventSettings GetSettings(BattleChatterEvent chatterEvent)
    {
        // Returns the first match, so when two records name the same event, the later ones are
        // never used; null entries are skipped.
        foreach (BattleChatterEventSettings settings in eventSettings)
        {
            if (settings != null && settings.Event == chatterEvent)
            {
                return settings;
            }
        }

        // On null the director uses chance 1, priority 0 and no cooldown.
        return null;
    }
}

/// <summary>出来事ごとの、確率・待ち時間・順番。</summary>
[Serializable]
public class BattleChatterEventSettings
{
    /// <summary>
    /// The key that GetSettings matches against.
    /// </summary>
    [SerializeField] private BattleChatterEvent chatterEvent;

    [Tooltip("出来事が起きた時に、セリフを言う確率(0〜1)。仮置き")]
    [SerializeField, Range(0f, 1f)] private float chance = 1f;

    /// <summary>
    /// Zero, the default, means no cooldown, because the director records a next-allowed time only
    /// when this is above zero.
    /// </summary>
    [Tooltip("この出来事のセリフを言ったあと、同じ出来事で次に言えるまでの秒(実際の秒)。仮置き")]
    [SerializeField, Min(0f)] private float cooldownSeconds;

    /// <summary>
    /// The director passes this straight to the hint display; an EVE interruption for the same
    /// event uses this value plus one, so it outranks the event's own line.
    /// </summary>
    [Tooltip("ほかのセリフと同時に待っている時の順番。大きい方を先に出す(説明の通信より、いつも後になる)。仮置き")]
    [SerializeField] private int priority;

    /// <summary>
    /// Declaring the four-argument constructor removes the implicit default one, so it is written
    /// out; fields keep their initializers, such as chance 1.
    /// </summary>
    public BattleChatterEventSettings() { }

    /// <summary>
    /// Assigns the values as given, with no clamping, so values outside the inspector's Range and
    /// Min limits are kept.
    /// </summary>
    public BattleChatterEventSettings(BattleChatterEvent chatterEvent, float chance, float cooldownSeconds, int priority)
    {
        this.chatterEvent = chatterEvent;
        this.chance = chance;
        this.cooldownSeconds = cooldownSeconds;
        this.priority = priority;
    }

    public BattleChatterEvent Event => chatterEvent;
    public float Chance => chance;
    public float CooldownSeconds => cooldownSeconds;
    public int Priority => priority;
}
