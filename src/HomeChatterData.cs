/*
 * Holds the chatter talks and their timing, voice and click settings as a ScriptableObject. Get
 * loads it once from Resources and keeps it in a static field. PickTalk picks a weighted random
 * talk among those that match the kind, whether a second unit is given, the talk's own Matches
 * check and an optional filter. The getters expose the serialized values, and each maximum is
 * never reported below its minimum.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 雑談の台本と設定。Resources/HomeChatterData から読む。会話の一覧は HomeChatter.tsv から取り込む
/// </summary>
[CreateAssetMenu(menuName = "Defense/Home/Home Chatter Data", fileName = nameof(HomeChatterData))]
public class HomeChatterData : ScriptableObject
{
  /// <summary>
  /// The asset must be named after the class to be found by Resources.Load.
  /// </summary>
  public const string ResourceName = nameof(HomeChatterData);
  /// <summary>
  /// 本文の中で、話し相手の名前に置きかわる印
  /// </summary>
  public const string PartnerMark = "{相手}";

  /// <summary>
  /// 本文の中で、強化の内容に置きかわる印
  /// </summary>
  public const string UpgradeMark = "{強化}";

  [Header("会話の一覧(HomeChatter.tsv から取り込む。手で直さない)")]
  [SerializeField]
  private List<HomeChatterTalk> talks = new List<HomeChatterTalk>();

  [Header("間隔(秒・仮置き)")]
  [Tooltip("ハブを開いてから、最初の会話までの待ち時間の最小。すぐ話し出すと、ハブの動きと重なって目に入らないため")]
  [SerializeField]
  [Min(0)]
  private float firstDelayMin = 4;
  [Tooltip("最初の会話までの待ち時間の最大")]
  [SerializeField]
  [Min(0)]
  private float firstDelayMax = 10;
  [Tooltip("会話が終わってから、次の会話までの間隔の最小。【仮置き】40 秒")]
  [SerializeField]
  [Min(1)]
  private float intervalMin = 40f;
  [Tooltip("次の会話までの間隔の最大。【仮置き】90 秒")]
  [SerializeField]
  [Min(1)]
  private float intervalMax = 90f;
  [Tooltip("同じ会話を、何本のあいだ出さないか(続けて同じ会話を聞かないように)")]
  [SerializeField]
  [Min(0)]
  private int recentMemory = 8;

  [Header("吹き出し(仮置き)")]
  [SerializeField]
  [Tooltip("文字が出る速さ(1秒の文字数)")]
  [Min(1)]
  private float charactersPerSecond = 28f;
  [SerializeField]
  [Tooltip("文字が出きってから、次の行までの待ち時間の基本(秒)")]
  [Min(0)]
  private float lineHoldBase = 1.6f;
  [SerializeField]
  [Tooltip("文字1つにつき、待ち時間に足す秒数(長い文ほど、読む時間を長くする)")]
  [Min(0)]
  private float lineHoldPerCharacter = 0.05f;
  [SerializeField]
  [Tooltip("行と行の間の、だれも話していない時間(秒)")]
  [Min(0)]
  private float lineGap = 0.35f;

  [Header("声(仮置き)")]
  [SerializeField]
  [Tooltip("会話の最初の行で鳴らす、ひとことボイスの大きさ(その子の声の大きさに掛ける)。背景の雑談なので、ノベル画面より小さめ")]
  [Range(0, 1)]
  private float voiceVolume = 0.5f;

  [Header("クリックのひとこと(仮置き)")]
  [SerializeField]
  [Tooltip("【HL-3】子をクリックした時の、ひとことボイスの大きさ(その子の声の大きさに掛ける)。司令官に話しかけられた返事なので、雑談より大きめ")]
  [Range(0, 1)]
  private float clickVoiceVolume = 0.8f;
  [SerializeField]
  [Tooltip("【HL-3】クリックのひとことの後、次の雑談までの待ち時間(秒)。すぐに雑談が始まると、返事の余韻が消えるため")]
  [Min(0)]
  private float clickResumeDelay = 15f;

  [SerializeField]
  [HideInInspector]
  private string importedHash;

  /// <summary>
  /// Shared by every caller of Get for as long as the static field lives.
  /// </summary>
  private static HomeChatterData cached;

  public IReadOnlyList<HomeChatterTalk> Talks => talks;
  public float FirstDelayMin => firstDelayMin;
  /// <summary>
  /// If the inspector maximum is below the minimum, this returns the minimum, so the range becomes
  /// a single value.
  /// </summary>
  public float FirstDelayMax => Mathf.Max(firstDelayMin, firstDelayMax);
  public float IntervalMin => intervalMin;
  public float IntervalMax => Mathf.Max(intervalMin, intervalMax);
  public int RecentMemory => recentMemory;
  public float CharactersPerSecond => charactersPerSecond;
  public float LineHoldBase => lineHoldBase;
  public float LineHoldPerCharacter => lineHoldPerCharacter;
  public float LineGap => lineGap;
  public float VoiceVolume => voiceVolume;
  public float ClickVoiceVolume => clickVoiceVolume;
  public float ClickResumeDelay => clickResumeDelay;
  public string ImportedHash => importedHash;

  /// <summary>
  /// 種別と条件が合う会話から、重みで 1 つ選ぶ(名前やステージの条件が多い会話ほど出やすい)。
  /// filter を渡すと、それに合う会話だけから選ぶ。
  /// </summary>
  public HomeChatterTalk PickTalk(HomeChatterKind kind, UnitData one, UnitData two, AffectionConfig config)
  {
    return PickTalk(kind, one, two, config, null);
  }

  public HomeChatterTalk PickTalk(HomeChatterKind kind, UnitData one, UnitData two, AffectionConfig config, System.Predicate<HomeChatterTalk> filter)
  {
    HomeChatterTalk picked = null;
    float total = 0;
    foreach (var t in talks)
    {
      // A talk's Pair flag must equal whether a second unit was passed, so pair talks never go to
      // one speaker and the reverse.
      if (t == null || t.Kind != kind || t.Pair != (two != null) || !t.Matches(one, two, config)) continue;
      if (filter != null && !filter(t)) continue;
      // Example: two named conditions plus a stage condition give 1 + 4 + 1 = 6, squared to 36.
      // That talk is thirty-six times as likely as one with no conditions, which has weight 1.
      var weight = 1f + t.NamedCount * 2f + (t.HasStageCondition ? 1f : 0f);
      total += weight * weight;
      // Chooses in a single pass: each candidate replaces the current pick with chance w² divided
      // by the running total, so its final chance is w² over the sum of all weights squared. If
      // nothing matches, the result is null.
      if (Random.value * total < weight * weight) picked = t;
    }
    return picked;
  }

  /// <summary>
  /// Resources から設定を読む。1回だけ読む（キャッシュする）
  /// </summary>
  public static HomeChatterData Get()
  {
    // If the asset is not found, cached stays null and the next call tries to load it again.
    if (cached == null)
    {
      LoadTimer.Mark("雑談の設定(HomeChatterData)を読む前");
      cached = Resources.Load<HomeChatterData>(ResourceName);
      LoadTimer.Mark("雑談の設定(HomeChatterData)を読み終えた");
    }
    return cached;
  }
}
