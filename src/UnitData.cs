/*
 * Holds one unit type's design data as an asset: save id, text keys, art and model, outfits, ally
 * stats and cost, enemy stats and rewards, and attack visuals and sound. Most members are
 * read-only views of serialized fields. Prefab and HasModel let the model come either from a
 * direct reference or from a Resources key, and GetSelectedPrefab leaves the choice of outfit to
 * OutfitSelection. AllyPrefab and AllyModelKey are virtual, so a derived type can supply its own
 * ally model.
 */
using UnityEngine;

/// <summary>
/// ユニットのデータ定義。1種類 = 1つのUnitDataアセット。
/// 味方として置く時も、敵として出る時も、同じアセットを使う(形態でステータスを選ぶ)。
/// ボスは、これを継承した BossData を使う。
/// </summary>
[CreateAssetMenu(fileName = "UnitData", menuName = "Defense/Unit Data")]
public class UnitData : ScriptableObject
{
    [Header("基本")]
    [Tooltip("ユニットを見分ける名前(英数字)。セーブ(強化・部隊・服・好感度)に書くので、あとから変えない")]
    [SerializeField] private string id = "unit";

    [Tooltip("画面に出す名前の、文字の表(UI)のキー(例:unit.ar)")]
    [SerializeField] private string nameKey = "unit.name";

    [Tooltip("キャラの名前の、文字の表(UI)のキー(会話・記録に出す)。空なら Name Key を使う")]
    [SerializeField] private string characterNameKey;

    [Header("見た目")]
    [Tooltip("顔の絵(カード・部隊・会話の窓に出す)")]
    [SerializeField] private Sprite portrait;

    [Tooltip("兵士のカードの絵(突破の切り札の差し込みに出す)。空なら Portrait を使う")]
    [SerializeField] private Sprite cardArt;

    [Tooltip("このユニットのプレハブ(標準の服)")]
    [SerializeField] private Unit prefab;

    /// <summary>
    /// Read only when prefab is empty, because Prefab returns the direct reference first and falls
    /// back to loading by this key.
    /// </summary>
    [Tooltip("【LD-4】プレハブの置き場(Resources/UnitModels/<名前>)の名前。上の Prefab を空にして、ここから読む。ツールが書くので、手で変えなくてよい")]
    [SerializeField] private string modelKey;

    [Tooltip("フィニッシャーの演出だけで使うプレハブ。空なら、選んでいる服のプレハブを使う")]
    [SerializeField] private Unit finisherPrefab;

    [Header("服")]
    [Tooltip("標準の服のほかに着られる服(並びの順に、1番、2番…)")]
    [SerializeField] private OutfitData[] outfits;

    [Tooltip("まだ選んでいない時に着る服。空なら標準の服")]
    [SerializeField] private OutfitData defaultOutfit;

    [Tooltip("標準の服の名前のキー。空なら共通の「標準」を使う")]
    [SerializeField] private string standardOutfitNameKey;

    [Header("味方の時")]
    [Tooltip("味方として置いた時のステータス")]
    [SerializeField] private UnitStats allyStats = new UnitStats();

    [Tooltip("味方の時の固有スキル。空ならスキルなし")]
    [SerializeField] private UnitSkillData allySkill;

    [Tooltip("強化の倍率と費用(強化の画面と同じもの)")]
    [SerializeField] private MetaUpgradeData allyUpgradeData;

    /// <summary>
    /// Min(0) only limits what can be typed in the inspector; this class does not clamp the value
    /// itself.
    /// </summary>
    [Tooltip("配置コスト(置く時に払う資金。撤去で戻る額の元にもなる)")]
    [SerializeField, Min(0)] private int placementCost = 100;

    [Tooltip("【I-3】武器を付けられるか(AR・SMG など)")]
    [SerializeField] private bool canEquipWeapon;

    [Tooltip("付けられる武器の種類。武器の種類と同じ時だけ付けられる")]
    [SerializeField] private WeaponClass weaponClass;

    [Header("敵の時")]
    [Tooltip("敵として出てくる時のステータス")]
    [SerializeField] private UnitStats enemyStats = new UnitStats();

    [Tooltip("敵の時の固有能力(反撃・盾)。空なら無し")]
    [SerializeField] private EnemyAbilityData enemyAbility;

    [Tooltip("敵として倒された時に入る報奨金")]
    [SerializeField, Min(0)] private int bounty = 10;

    [Tooltip("敵として倒された時に入る撃破スコア")]
    [SerializeField, Min(0)] private int scoreValue = 10;

    [Header("攻撃の見た目と音")]
    [Tooltip("撃つ弾の見た目(普通の弾 / ロケット)")]
    [SerializeField] private UnitShotStyle shotStyle = UnitShotStyle.Bullet;

    [Tooltip("ロケットの見た目と飛び方(Shot Style が Rocket の時だけ使う)")]
    [SerializeField] private UnitRocketSettings rocket = new UnitRocketSettings();

    [Tooltip("撃つ時の音")]
    [SerializeField] private AudioClip attackSound;

    [Tooltip("声のセット。空なら声を出さない")]
    [SerializeField] private VoiceSet voiceSet;

    public string Id => id;
    public string NameKey => nameKey;

    /// <summary>キャラの名前のキー。空なら、呼ぶ側が NameKey を使う。</summary>
    public string CharacterNameKey => characterNameKey;

    public Sprite Portrait => portrait;
    public Sprite CardArt => cardArt;

    /// <summary>
    /// While prefab is empty, each read calls UnitModelLoader.Load again. An empty key returns null
    /// without logging, and a key that names nothing returns null with a warning each time.
    /// </summary>
    public Unit Prefab => prefab != null ? prefab : UnitModelLoader.Load(modelKey);

    public string ModelKey => modelKey;

    /// <summary>
    /// True when either source is set, without checking that the key resolves, so Prefab can still
    /// be null while this is true.
    /// </summary>
    public bool HasModel => prefab != null || !string.IsNullOrEmpty(modelKey);

    /// <summary>味方として出る時のプレハブ(標準の服)。ボスは別のプレハブを持てる。</summary>
    public virtual Unit AllyPrefab => Prefab;

    /// <summary>味方として出る時のプレハブの置き場の名前。</summary>
    public virtual string AllyModelKey => ModelKey;

    /// <summary>
    /// 選んでいる服のプレハブ。服が無い・読めない時は、味方の標準のプレハブ。
    /// </summary>
    public Unit GetSelectedPrefab()
    {
        // The selected index is looked up for this asset and then turned into a prefab, with both
        // steps handled by OutfitSelection.
        return OutfitSelection.GetPrefab(this, OutfitSelection.GetSelectedIndex(this));
    }

    /// <summary>
    /// Returned as stored with no fallback, so callers get null when it is unset and must pick the
    /// outfit prefab themselves.
    /// </summary>
    public Unit FinisherPrefab => finisherPrefab;

    public OutfitData[] Outfits => outfits;
    public OutfitData DefaultOutfit => defaultOutfit;
    public string StandardOutfitNameKey => standardOutfitNameKey;

    public UnitStats AllyStats => allyStats;
    public UnitSkillData AllySkill => allySkill;
    public MetaUpgradeData AllyUpgradeData => allyUpgradeData;
    public int PlacementCost => placementCost;
    public bool CanEquipWeapon => canEquipWeapon;
    public WeaponClass WeaponClass => weaponClass;

    public UnitStats EnemyStats => enemyStats;
    public EnemyAbilityData EnemyAbility => enemyAbility;
    public int Bounty => bounty;
    public int ScoreValue => scoreValue;

    public UnitShotStyle ShotStyle => shotStyle;
    public UnitRocketSettings Rocket => rocket;
    public AudioClip AttackSound => attackSound;
    public VoiceSet VoiceSet => voiceSet;
}
