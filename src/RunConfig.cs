/*
 * Holds one raid's tuning as a Unity asset: serialized inspector fields, each exposed through a
 * read-only property. A few methods turn these fields into per-wave values. GetTier feeds the
 * compounding HP and attack multipliers. GetWaveLoot scales loot by how many retreat points have
 * been passed. IsRetreatPoint, IsCardWave and IsFinalChoicePoint decide what follows a cleared
 * wave. The methods only read fields and change no state, so they can be called in any order and
 * any number of times. IsFinalChoicePoint depends on IsRetreatPoint, so the final-choice wave is
 * bound to the retreat spacing.
 */
using UnityEngine;

/// <summary>
/// レイド1本ぶんのルール表(ScriptableObject)。遊び方テストで使う数値は、すべて仮置き。
/// 数値の調整はUnity上で行う。C#ファイルは、新しい設定項目ができた時だけ書き換える。
/// </summary>
[CreateAssetMenu(fileName = "RunConfig", menuName = "Defense/Run Config")]
public class RunConfig : ScriptableObject
{
    /// <summary>
    /// Exposed unchanged as Id. Its summary marks it as the key used by saves, so an asset's value
    /// should stay fixed once records exist.
    /// </summary>
    [Tooltip("レイドを見分けるための文字(あとから変えない)")]
    [SerializeField] private string id = "run_academy";
    [Tooltip("【R-6】出撃の一覧に出す名前。【仮置き】文字の表への移行は R-6b")]
    [SerializeField] private string displayName = "アカデミー攻略戦";
    /// <summary>
    /// LocalizedName looks this key up whenever it is non-empty and falls back to displayName only
    /// when it is null or empty.
    /// </summary>
    [Tooltip("【TU-1】出撃の一覧に出す名前の、文字の表(UI)のキー。空なら Display Name をそのまま出す")]
    [SerializeField] private string nameKey = "";

    [Tooltip("【TU-1】オンなら、初回チュートリアル用の訓練レイド。戦闘中に案内(TutorialDirector)を出し、終わると「済ませた」と記録する")]
    [SerializeField] private bool isTutorial = false;
    /// <summary>
    /// Zero means no override, and Min(0) keeps inspector values from going negative.
    /// </summary>
    [Tooltip("訓練レイドの開始資金(Is Tutorial がオンの時だけ使う。0 なら、ステージ・共通設定の開始資金のまま)。基にするステージは通常のレイドと共有なので、そちらの開始資金は変えずに、ここだけ変える")]
    [SerializeField, Min(0)] private int tutorialStartingFunds = 0;
    [Tooltip("【TU-2】訓練レイドで流すセリフの並び(Is Tutorial がオンの時だけ使う)")]
    [SerializeField] private TutorialData tutorialData = null;

    [Header("【HB-1】解放の条件")]
    [Tooltip("このレイドを遊ぶ前に、脱出しておく必要があるレイド(例:港 → 学園)。空なら最初から遊べる")]
    [SerializeField] private RunConfig requiredRun = null;
    [Tooltip("Required Run で、何回脱出(撤退ポイントからの撤退、または踏破)すれば解放するか")]
    [SerializeField, Min(1)] private int requiredExtractions = 1;
    /// <summary>
    /// A value of 1 or more replaces the extraction count as the unlock rule, and 0 leaves
    /// requiredExtractions in charge.
    /// </summary>
    [Tooltip("【MU-1】1以上なら、脱出の回数の代わりに「Required Run の最高到達ウェーブ(どの難易度でも一番高い記録)がこの値以上」で解放する。0 なら Required Extractions の条件を使う")]
    [SerializeField, Min(0)] private int requiredBestWave = 0;

    [Tooltip("マップ・敵の強さの倍率・開始資金を借りるステージ。【仮置き】マップ選択ができる R-6 まで、既存のステージを借りる")]
    [SerializeField] private StageData baseStage = null;
    [Tooltip("最大ウェーブ数。ここまで進んだらレイド完走(勝利)")]
    [SerializeField, Min(1)] private int maxWaves = 50;
    /// <summary>
    /// Min(1) keeps inspector-entered values from turning the modulo in IsRetreatPoint into a
    /// division by zero.
    /// </summary>
    [Tooltip("撤退ポイントの間隔。5なら、5・10・15…ウェーブをクリアした後に「進む/撤退」を選べる")]
    [SerializeField, Min(1)] private int retreatInterval = 5;
    /// <summary>
    /// Within this class, only GetWave reads this array.
    /// </summary>
    [Tooltip("【R-1の予備】R-3 から使わない(ウェーブは自動生成する)。Enemy Pool が空の時の GetWave だけが読む")]
    [SerializeField] private WaveData[] placeholderWaves = new WaveData[0];

    [Header("【R-3】ウェーブの自動生成。数値は仮置き")]
    [Tooltip("敵・ボス・修飾子の候補表")]
    [SerializeField] private EnemyPoolData enemyPool = null;
    [Tooltip("敵の出方(群れ・レーン・タイミング)の設定を借りるウェーブ。ここで決めた出方で、生成したすべてのウェーブが出る")]
    [SerializeField] private WaveData spawnRandomnessTemplate = null;
    [Tooltip("0 なら出撃のたびにシード値をランダムに決める。0 以外なら固定(テスト用。同じ値なら毎回同じウェーブになる)")]
    [SerializeField] private int fixedSeed = 0;
    [Tooltip("ウェーブ1の敵の予算(敵1体ごとのコストを使って、この合計に収まるように敵を選ぶ)")]
    [SerializeField, Min(1)] private float baseBudget = 40f;
    [Tooltip("1ウェーブ進むごとに増える予算の割合。ウェーブ n の予算 = 基礎 × (1 + この値 × (n-1))")]
    [SerializeField, Min(0f)] private float budgetGrowthPerWave = 0.18f;
    [Tooltip("1ウェーブに出る敵の数の上限(処理が重くならないように)。予算が余っても、これ以上は出さない")]
    [SerializeField, Min(1)] private int maxEnemiesPerWave = 150;
    [Tooltip("1ウェーブ進むごとに、敵のHP・攻撃力に足す割合(数の上限に届いたあとも、深いほど強くなるように)")]
    [SerializeField, Min(0f)] private float statGrowthPerWave = 0.02f;
    /// <summary>
    /// Read only through GetTier. With 10, waves 1 to 10 are tier 0, 11 to 20 are tier 1 and 21 to
    /// 30 are tier 2, and 0 keeps every wave at tier 0.
    /// </summary>
    [Tooltip("【D-1】敵が段階的に強くなる間隔(ウェーブ)。10なら、11・21・31…ウェーブから1段階ずつ強くなる(0 なら段階なし)。ボスにも効く")]
    [SerializeField, Min(0)] private int tierInterval = 10;
    /// <summary>
    /// Applied as a power of the tier. With 0.25 at tier 2, the multiplier is 1.25 squared, which
    /// is 1.5625.
    /// </summary>
    [Tooltip("【D-1】1段階ごとに、敵のHPにかける倍率の増え方。0.25 なら 1段階で×1.25、2段階で×1.56(段階ごとに掛け算で積み上がる)。【仮置き】")]
    [SerializeField, Min(0f)] private float tierHpBonus = 0.25f;
    [Tooltip("【D-1】1段階ごとに、敵の攻撃力にかける倍率の増え方。【仮置き】")]
    [SerializeField, Min(0f)] private float tierAttackBonus = 0.15f;
    [Tooltip("ボスが出るウェーブの間隔。6なら、6・12・18…ウェーブの付近に出る(50ウェーブなら1回のレイドで8回)")]
    [SerializeField, Min(1)] private int bossInterval = 10;
    [Tooltip("ボスの出現ウェーブを、間隔の位置から前後にずらす幅(±)")]
    [SerializeField, Min(0)] private int bossWaveJitter = 2;
    [Tooltip("ボスのウェーブでは、通常の敵の予算にこの割合をかける(ボスが主役なので、おまけの敵は減らす)")]
    [SerializeField, Range(0.1f, 1f)] private float bossWaveEscortRate = 0.6f;
    [Tooltip("クリア資金の基礎量(ウェーブ1)")]
    [SerializeField, Min(0)] private int baseClearFunds = 100;
    [Tooltip("1ウェーブ進むごとに増えるクリア資金")]
    [SerializeField, Min(0)] private int clearFundsPerWave = 4;
    [Tooltip("ウェーブ2以降の準備時間(秒)。ウェーブ1は GameBalanceConfig の標準の準備時間を使う")]
    [SerializeField, Min(0f)] private float prepareDuration = 10f;

    [Header("【R-2】物資(リスク資産)。数値は仮置き")]
    [Tooltip("1ウェーブをクリアした時にもらえる物資の基礎量(メタポイント)")]
    [SerializeField, Min(0)] private int lootPerWave = 50;
    /// <summary>
    /// GetWaveLoot raises this to the number of passed retreat points. With 1.25 after two points,
    /// wave loot is multiplied by 1.5625, and Min(1) keeps the multiplier from shrinking loot.
    /// </summary>
    [Tooltip("撤退ポイントを1つ通過するごとに、ウェーブの物資にかける倍率。深く進むほど報酬が増える")]
    [SerializeField, Min(1f)] private float depthMultiplierPerRetreatPoint = 1.25f;
    [Tooltip("ボスを倒した時の追加の物資(深さの倍率もかかる)")]
    [SerializeField, Min(0)] private int bossBonusLoot = 200;
    [Tooltip("【FB-6】最後のウェーブまで踏破した時に、精算でおまけに渡す物資(確定。全額そのまま持ち帰る)。0 なら渡さない")]
    [SerializeField, Min(0)] private int completionBonusLoot = 3000;

    /// <summary>
    /// MaxStartWave turns 0, or any value at or past the last wave, into maxWaves − 1.
    /// </summary>
    [Header("【FB-5】途中から出撃。数値は仮置き")]
    [Tooltip("始められる一番遅いウェーブ。0 なら最後のウェーブの手前まで。空母は終章の選択(45)より前にしたいので 40")]
    [SerializeField, Min(0)] private int maxStartWave = 0;
    [Tooltip("途中から始めた時に、飛ばしたウェーブ1つにつき足す開始資金(ウェーブ21からなら 20 × この値)。前のウェーブでもらえたはずの資金の代わり")]
    [SerializeField, Min(0)] private int startFundsPerSkippedWave = 150;

    [Header("【R-2】保険と撤退戦")]
    [Tooltip("撤退ポイントを通過するたびに、その時の未確保の物資のうち、確定して保存する割合(保険)")]
    [SerializeField, Range(0f, 1f)] private float insuranceRate = 0.1f;
    [Tooltip("全滅した時に、未確保の物資のうち持ち帰れる割合(最低保証)")]
    [SerializeField, Range(0f, 1f)] private float defeatGuaranteeRate = 0.15f;
    /// <summary>
    /// GetRetreatBattleMultiplier computes 1 + loot × this rate. With 0.0002, 5000 unsecured loot
    /// gives 2.0, and 10000 would give 3.0 but is capped at 2.5.
    /// </summary>
    [Tooltip("撤退戦の敵の強さ = 1 + 未確保の物資 × この値。たくさん持つほど撤退戦が手強くなる")]
    [SerializeField, Min(0f)] private float retreatBattlePerLoot = 0.0002f;
    [Tooltip("撤退戦の敵の強さの上限(HP・攻撃力にかかる倍率)")]
    [SerializeField, Min(1f)] private float retreatBattleMaxMultiplier = 2.5f;

    /// <summary>
    /// IsCardWave checks this is above 0 before using it in a modulo, so 0 turns cards off instead
    /// of failing.
    /// </summary>
    [Header("【R-5】強化カード。数値は仮置き")]
    [Tooltip("カードを出すウェーブの間隔。3なら、3・6・9…ウェーブをクリアした後に1枚選ぶ(0 なら出さない)")]
    [SerializeField, Min(0)] private int cardInterval = 3;
    [Tooltip("1回に並べるカードの枚数(画面に収まるのは最大5枚)")]
    [SerializeField, Range(1, 5)] private int cardChoiceCount = 3;
    [Tooltip("【FB-3】カードを選ばなかった時にもらえる物資(未確保に入る。全滅すると、ほかの物資と同じく減る)")]
    [SerializeField, Min(0)] private int cardSkipLoot = 500;
    [Tooltip("カードを選ばなかった時にもらえる資金。【FB-3】物資(Card Skip Loot)に切り替えたので 0 にしている")]
    [SerializeField, Min(0)] private int cardSkipFunds = 0;
    [Tooltip("カードの候補の一覧")]
    [SerializeField] private RunCardData[] cardPool = new RunCardData[0];

    [Header("【I-1b】強化パーツのドロップ")]
    [Tooltip("このレイドで出るパーツの表(ItemAssetSetup が自動で入れる)")]
    [SerializeField] private ItemDropTable itemDropTable = null;

    /// <summary>
    /// GetDifficulty returns null for every index when this is empty, while DifficultyCount still
    /// reports 1.
    /// </summary>
    [Header("【R-7a】難易度。0番が通常。数値は仮置き")]
    [Tooltip("難易度の一覧(0番=通常、1番=ハード…)。空の時は、通常だけ(倍率 1)")]
    [SerializeField] private RunDifficultyData[] difficulties = new RunDifficultyData[0];

    [Header("【E-1】イベント")]
    [Tooltip("このレイドで出るイベント(大群接近など)。RunEventSetup が空の時に自動で入れる。空ならイベントは出ない")]
    [SerializeField] private RunEventData[] events = new RunEventData[0];

    [Header("【ST-6】終章(空母)。StoryChapterSetup が入れる。数値は仮置き")]
    [Tooltip("オンなら終章のレイド。Final Choice Wave の撤退ポイントで、いつもの「進む/撤退」の代わりに、終章の会話(離反か、撤退/続行の選択)を出す")]
    [SerializeField] private bool isFinalChapter = false;
    /// <summary>
    /// IsFinalChoicePoint is only true here if this wave is also a retreat point. That means it
    /// must be a multiple of retreatInterval and below maxWaves, otherwise the choice never
    /// appears.
    /// </summary>
    [Tooltip("終章の選択を出す撤退ポイントのウェーブ(撤退ポイントのウェーブにする)")]
    [SerializeField, Min(1)] private int finalChoiceWave = 45;
    [Tooltip("続行を選んだ時に、必ず出すラスボス(【LB-1】イリーナ)")]
    [SerializeField] private BossData finalBoss = null;
    [Tooltip("ラスボスが出る最後のウェーブ(ふつうは最終ウェーブ)。続行を選んだら、選択の次のウェーブから、ここまで毎ウェーブ出る")]
    [SerializeField, Min(1)] private int finalBossWave = 50;

    [Header("【RV-3】偵察記録(レイド選択の画面に出す)。ReconLinker が空の欄にだけ入れる。文と飾りの文字は仮置き")]
    [Tooltip("マップの偵察写真(Assets/UI/Recon/<マップの Id>.png。ReconShotCapture が撮る)")]
    [SerializeField] private Sprite reconImage = null;
    [Tooltip("ロック中に出す、粗いドットにした偵察写真(<マップの Id>_redacted.png)")]
    [SerializeField] private Sprite reconRedactedImage = null;
    [Tooltip("写真の左上に出す区画の番号(飾り。例:SECTOR-01)")]
    [SerializeField] private string reconSector = "SECTOR-01";
    [Tooltip("写真の右下に出す座標(飾り)")]
    [SerializeField] private string reconCoordinates = "";
    [Tooltip("一覧の行の2段目に出す一言(文字の表 UI のキー。例:昼・市街地 / 学園前の大通り)")]
    [SerializeField] private string reconSummaryKey = "";
    [Tooltip("偵察記録に並べる特徴の札(文字の表 UI のキー。左から順に出す)")]
    [SerializeField] private string[] reconTagKeys = new string[0];
    [Tooltip("偵察記録の諜報の文(文字の表 UI のキー)")]
    [SerializeField] private string reconIntelKey = "";

    /// <summary>ウェーブの敵の候補表。</summary>
    public EnemyPoolData EnemyPool => enemyPool;

    /// <summary>敵の出方の設定(どのウェーブの設定を借りるか)。null なら標準。</summary>
    public WaveData SpawnRandomnessTemplate => spawnRandomnessTemplate;

    /// <summary>0 なら出撃のたびにランダムな値。0 以外は固定値(テスト用)。</summary>
    public int FixedSeed => fixedSeed;

    /// <summary>ウェーブ1の敵の予算。</summary>
    public float BaseBudget => baseBudget;

    /// <summary>1ウェーブ進むごとに増える予算の割合。</summary>
    public float BudgetGrowthPerWave => budgetGrowthPerWave;

    /// <summary>1ウェーブに出る敵の数の上限。</summary>
    public int MaxEnemiesPerWave => maxEnemiesPerWave;

    /// <summary>1ウェーブ進むごとに、敵のHP・攻撃力に足す割合。</summary>
    public float StatGrowthPerWave => statGrowthPerWave;

    /// <summary>ボスが出る間隔(ウェーブ数)。</summary>
    public int BossInterval => bossInterval;

    /// <summary>
    /// ウェーブ番号の段階(0 から数えて何段目か)。
    /// Tier Intervalが0以下なら、いつも0(ずっと最初の強さ)。
    /// </summary>
    public int GetTier(int waveNumber)
    {
        // Zero or negative spacing means no tiers, and it also avoids dividing by zero below.
        if (tierInterval <= 0)
        {
            return 0;
        }
        // Integer division truncates toward zero, so wave 1 gives 0/10 = 0, wave 10 gives 9/10 = 0
        // and wave 11 gives 10/10 = 1. Max clamps large negative results, such as wave −20 giving
        // −21/10 = −2, back to 0.
        return Mathf.Max(0, (waveNumber - 1) / tierInterval);
    }

    /// <summary>その段階の、敵のHPの倍率(段階ごとに掛け算で積み上がる)。</summary>
    public float GetTierHpMultiplier(int waveNumber)
    {
        // Compounding rather than adding: tier 3 with 0.25 gives 1.25³ ≈ 1.95, not 1.75. Tier 0
        // always gives 1.
        return Mathf.Pow(1f + tierHpBonus, GetTier(waveNumber));
    }

    /// <summary>その段階の、敵の攻撃力の倍率。</summary>
    public float GetTierAttackMultiplier(int waveNumber)
    {
        // Same compounding as the HP multiplier. Tier 2 with 0.15 gives 1.15², which is 1.3225.
        return Mathf.Pow(1f + tierAttackBonus, GetTier(waveNumber));
    }

    /// <summary>ボスの出現ウェーブを、間隔の位置から前後にずらす幅。</summary>
    public int BossWaveJitter => bossWaveJitter;

    /// <summary>ボスのウェーブで使う、通常の敵の予算の割合(0.1 から 1)。</summary>
    public float BossWaveEscortRate => bossWaveEscortRate;

    /// <summary>クリア資金の基礎量(ウェーブ1)。</summary>
    public int BaseClearFunds => baseClearFunds;

    /// <summary>1ウェーブ進むごとに増えるクリア資金。</summary>
    public int ClearFundsPerWave => clearFundsPerWave;

    /// <summary>ウェーブ2以降の準備時間(秒)。ウェーブ1は標準の準備時間。</summary>
    public float PrepareDuration => prepareDuration;

    /// <summary>
    /// 最後のウェーブまで踏破した時に、精算でおまけに渡す物資(0 なら渡さない)。
    /// </summary>
    public int CompletionBonusLoot => completionBonusLoot;

    /// <summary>最大ウェーブ数。</summary>
    public int MaxWaves => maxWaves;

    /// <summary>撤退ポイントの間隔。</summary>
    public int RetreatInterval => retreatInterval;

    /// <summary>
    /// 始められる一番遅いウェーブ。0(または最後のウェーブより後)は、最後のウェーブの手前。
    /// </summary>
    public int MaxStartWave
    {
        get
        {
            // With 50 waves and 0 set, the latest start is 49, so at least the final wave is still
            // played.
            if (maxStartWave <= 0)
            {
                return maxWaves - 1;
            }
            // Clamps a value past the end. With 50 waves, 40 stays 40 and 60 becomes 49.
            return Mathf.Min(maxStartWave, maxWaves - 1);
        }
    }

    /// <summary>途中から始めた時に、飛ばしたウェーブ1つにつき足す開始資金。</summary>
    public int StartFundsPerSkippedWave => startFundsPerSkippedWave;

    /// <summary>カードを選ばなかった時にもらえる物資。</summary>
    public int CardSkipLoot => cardSkipLoot;

    /// <summary>強化カードの候補の一覧。</summary>
    public RunCardData[] CardPool => cardPool;

    /// <summary>1回に並べるカードの枚数。</summary>
    public int CardChoiceCount => cardChoiceCount;

    /// <summary>カードを選ばなかった時にもらえる資金。</summary>
    public int CardSkipFunds => cardSkipFunds;

    /// <summary>
    /// そのウェーブのクリア後にカードを出すか(カードの候補がなければ出さない)。
    /// </summary>
    public bool IsCardWave(int waveNumber)
    {
        // The last wave never offers a card, and the interval is checked for 0 before the modulo.
        // With interval 3 and 50 waves, cards follow waves 3, 6, … 48.
        return cardInterval > 0 && cardPool != null && cardPool.Length > 0 && waveNumber < maxWaves && waveNumber % cardInterval == 0;
    }

    /// <summary>難易度の数。空なら 1(通常だけ)。</summary>
    public int DifficultyCount => Mathf.Max(1, difficulties != null ? difficulties.Length : 0);

    /// <summary>
    /// 難易度(番号 0 が通常)。番号が一覧の外なら null。
    /// </summary>
    public RunDifficultyData GetDifficulty(int index)
    {
        // Null covers a null array, negative indexes and indexes past the end, including index 0
        // when the list is empty.
        if (difficulties == null || index < 0 || index >= difficulties.Length)
        {
            return null;
        }
        return difficulties[index];
    }

    /// <summary>このレイドで出るパーツの表。null なら出さない。</summary>
    public ItemDropTable ItemDropTable => itemDropTable;

    /// <summary>このレイドで出るイベントの一覧(空なら出ない)。</summary>
    public RunEventData[] Events => events;

    /// <summary>偵察記録の写真。</summary>
    public Sprite ReconImage => reconImage;

    /// <summary>
    /// ロック中に出す、粗いドットにした偵察写真。
    /// </summary>
    public Sprite ReconRedactedImage => reconRedactedImage;

    /// <summary>写真の左上に出す区画の番号(飾り)。</summary>
    public string ReconSector => reconSector;

    /// <summary>写真の右下に出す座標(飾り)。</summary>
    public string ReconCoordinates => reconCoordinates;

    /// <summary>一覧の行の2段目に出す一言(文字の表 UI のキー)。</summary>
    public string ReconSummaryKey => reconSummaryKey;

    /// <summary>偵察記録に並べる特徴の札(文字の表 UI のキー)。</summary>
    public string[] ReconTagKeys => reconTagKeys;

    /// <summary>偵察記録の諜報の文(文字の表 UI のキー)。</summary>
    public string ReconIntelKey => reconIntelKey;

    /// <summary>
    /// 終章(空母)のレイドか(Is Final Chapter。StoryChapterSetup がオンにする)。
    /// </summary>
    public bool IsFinalChapter => isFinalChapter;

    /// <summary>
    /// 終章の選択を出す撤退ポイントのウェーブ(Final Choice Wave。撤退ポイントのウェーブにする)。
    /// </summary>
    public int FinalChoiceWave => finalChoiceWave;

    /// <summary>
    /// 続行を選んだ時に、必ず出すラスボス(以後はイリーナ)。
    /// </summary>
    public BossData FinalBoss => finalBoss;

    /// <summary>
    /// ラスボスが出る最後のウェーブ(Final Boss Wave。ふつうは最終ウェーブ)。
    /// 続行を選んだら、選択の次のウェーブから、ここまで毎ウェーブ出る。
    /// </summary>
    public int FinalBossWave => finalBossWave;

    /// <summary>
    /// そのウェーブのクリア後に、終章の選択(離反か、撤退/続行)を出すか。
    /// Is Final Chapter がオンで、Final Choice Wave の撤退ポイントのウェーブにいる時。
    /// </summary>
    public bool IsFinalChoicePoint(int waveNumber)
    {
        // All four conditions must hold, so a tutorial raid never shows the final choice even with
        // isFinalChapter on. With choice wave 45, interval 5 and 50 waves, only wave 45 returns
        // true.
        return isFinalChapter && !isTutorial && waveNumber == finalChoiceWave && IsRetreatPoint(waveNumber);
    }

    /// <summary>レイドを見分けるID(セーブで使う。あとから変えない)。</summary>
    public string Id => id;

    /// <summary>画面に出す名前。</summary>
    public string DisplayName => displayName;

    /// <summary>画面に出す名前(文字の表。キーが空ならそのまま)。</summary>
    public string LocalizedName => string.IsNullOrEmpty(nameKey) ? displayName : Loc.Get(nameKey);

    /// <summary>
    /// 訓練レイドか(Is Tutorial)。
    /// </summary>
    public bool IsTutorial => isTutorial;

    /// <summary>
    /// 訓練レイドの開始資金(0 なら、ステージのまま)。
    /// </summary>
    public int TutorialStartingFunds => tutorialStartingFunds;

    /// <summary>
    /// 訓練レイドで流すセリフの並び(Is Tutorial がオンの時だけ使う)。
    /// </summary>
    public TutorialData TutorialData => tutorialData;

    /// <summary>
    /// このレイドを遊ぶ前に、脱出しておく必要があるレイド(null なら最初から遊べる)。
    /// </summary>
    public RunConfig RequiredRun => requiredRun;

    /// <summary>
    /// Required Run で、何回脱出(撤退ポイントからの撤退、または踏破)すれば解放するか。
    /// </summary>
    public int RequiredExtractions => requiredExtractions;

    /// <summary>
    /// 解放する最高到達ウェーブの条件(0 なら Required Extractions の条件を使う)。
    /// </summary>
    public int RequiredBestWave => requiredBestWave;

    /// <summary>マップ・敵の強さの倍率・開始資金を借りるステージ。</summary>
    public StageData BaseStage => baseStage;

    /// <summary>撤退ポイントを通過するたびに、未確保の物資のうち確定する割合(保険)。</summary>
    public float InsuranceRate => insuranceRate;

    /// <summary>全滅時の最低保証の割合。</summary>
    public float DefeatGuaranteeRate => defeatGuaranteeRate;

    /// <summary>
    /// 1ウェーブをクリアした時にもらえる物資。
    /// (1ウェーブクリアの報酬 + ボスボーナス) × 通過した撤退ポイント数の倍率。
    /// </summary>
    public int GetWaveLoot(int passedRetreatPoints, bool bossDefeated)
    {
        // Zero passed points gives a multiplier of 1, and two points at 1.25 give 1.5625.
        float depthMultiplier = Mathf.Pow(depthMultiplierPerRetreatPoint, passedRetreatPoints);
        // The boss bonus is added before multiplying, so it grows with depth too. With 50 + 200 at
        // 1.5625, the result is 390.625, which rounds to 391, and Mathf.RoundToInt sends exact .5
        // values to the even integer.
        return Mathf.RoundToInt((lootPerWave + (bossDefeated ? bossBonusLoot : 0)) * depthMultiplier);
    }

    /// <summary>未確保の物資から、撤退戦の敵の強さ(倍率 1〜最大)を求める。</summary>
    public float GetRetreatBattleMultiplier(int unsecuredLoot)
    {
        // Only the upper end is capped, so the result is at least 1 whenever unsecuredLoot is 0 or
        // more.
        return Mathf.Min(retreatBattleMaxMultiplier, 1f + unsecuredLoot * retreatBattlePerLoot);
    }

    /// <summary>ウェーブ番号(1から)を、予備のウェーブの一覧に当てはめる。一覧が空なら null。</summary>
    public WaveData GetWave(int waveNumber)
    {
        // A null or empty list returns null instead of indexing.
        if (placeholderWaves == null || placeholderWaves.Length == 0)
        {
            return null;
        }
        // Waves cycle through the list. With three entries, wave 4 maps to index 0 and wave 5 to
        // index 1, and waveNumber is expected to start at 1.
        return placeholderWaves[(waveNumber - 1) % placeholderWaves.Length];
    }

    /// <summary>指定ウェーブのクリア後に撤退ポイント(進む/撤退の選択)があるかどうか。</summary>
    public bool IsRetreatPoint(int waveNumber)
    {
        // The final wave is excluded because reaching it completes the raid. With interval 5 and
        // 50 waves, the points are 5, 10, … 45.
        return waveNumber < maxWaves && waveNumber % retreatInterval == 0;
    }
}
