/*
 * Shared enumerations for combat, abilities, waves, home-screen chatter, story events, endings and
 * tutorials. UnityEngine is imported for InspectorName, which shows Japanese labels in place of
 * member names in Inspector dropdowns. Unity stores serialized enum fields as their integer value,
 * so inserting or reordering members changes the meaning of existing data.
 */
using UnityEngine;

public enum AbilityType
{
    Mine,
    Bombard,
    AllyBuff,
    Slow,
}

/// <summary>
/// Values rise from 0 (Distrust) to 4 (Bond) in declared order. Any comparison by value, such as
/// the at-least and at-most checks named in StoryConditionType, follows this order.
/// </summary>
public enum AffectionStage
{
    [InspectorName("不信")] Distrust,
    [InspectorName("普通")] Normal,
    [InspectorName("信頼")] Trust,
    [InspectorName("親しみ")] Close,
    [InspectorName("絆")] Bond,
}

public enum BattleBubbleStyle
{
    Comms,
    Ally,
    Eve,
    EnemyBoss,
}

public enum BattleChatterCondition
{
    Any,
    SameCharacter,
    OtherCharacter,
    BeforeRecruit,
    AfterRecruit,
}

/// <summary>
/// Several names also appear in BattleHintTrigger, but their integer values differ (AllyFallen is 0
/// here and 1 there). Map between the two types by name, not by casting.
/// </summary>
public enum BattleChatterEvent
{
    AllyFallen,
    BaseOccupied,
    AllyDefected,
    DefectedSelfKilled,
    CoreDanger,
    WaveCleared,
    HordeAccepted,
    BossAppeared,
    BossHalfHealth,
    BossDefeated,
    BossAllyReply,
    LineBreached,
}

public enum BattleHintTrigger
{
    RaidStart,
    AllyFallen,
    BaseOccupied,
    AllyDefected,
    OccupiedSpawn,
    EnemyAppeared,
    BossAppeared,
    BossDefeated,
    BountyAppeared,
    HordeOffered,
    BountyOffered,
    BlackMarketOffered,
    CardOffered,
    RetreatPoint,
    RetreatBattle,
    LootDropped,
    MapStart,
    BlizzardWarned,
}

public enum BattleUiSize
{
    Auto,
    Small,
    Large,
}

public enum DamageTargetKind
{
    EnemyHit,
    AllyHit,
    StructureHit,
    Heal,
}

/// <summary>
/// Per the labels, UnlockedBoss picks the n-th recruited boss and SquadMember the n-th squad slot,
/// and both read n from a field labelled Boss Order. EventOwner takes whoever owns the
/// conversation.
/// </summary>
public enum EndingActorSource
{
    [InspectorName("決まった子(Fixed Unit)")] Fixed,
    [InspectorName("会話の持ち主")] EventOwner,
    [InspectorName("仲間にしたボスの○番目(Boss Order)")] UnlockedBoss,
    [InspectorName("部隊編成の○番目(Boss Order の欄)")] SquadMember,
}

/// <summary>
/// The labels read as constant speed, slow start, slow stop, and slow at both ends.
/// </summary>
public enum EndingEase
{
    [InspectorName("同じ速さ")] Linear,
    [InspectorName("ゆっくり始まる")] EaseIn,
    [InspectorName("ゆっくり止まる")] EaseOut,
    [InspectorName("ゆっくり始まって、ゆっくり止まる")] EaseInOut,
}

public enum EndingReachArm
{
    [InspectorName("両腕")] Both,
    [InspectorName("左腕だけ")] Left,
    [InspectorName("右腕だけ")] Right,
}

/// <summary>
/// Per the labels, Fade, Letterbox, Noise, Eyelid and WhiteFade animate a strength or thickness
/// from a From value to a To value. Title only appears and then disappears.
/// </summary>
public enum EndingScreenKind
{
    [InspectorName("暗転(黒の濃さを From → To)")] Fade,
    [InspectorName("エンドの題名(出て、消える)")] Title,
    [InspectorName("上下の黒い帯(太さを From → To)")] Letterbox,
    [InspectorName("画面のノイズ(砂嵐の濃さを From → To)")] Noise,
    [InspectorName("まぶた(閉じ方を From → To)")] Eyelid,
    [InspectorName("白へ溶ける(白の濃さを From → To)")] WhiteFade,
}

public enum EnemyAbilityType
{
    Jammer,
    Shield,
}

public enum EnemyRole
{
    Advance,
    Suppress,
}

public enum FacilityCategory
{
    Combat,
    Squad,
    Supply,
    Intel,
}

/// <summary>
/// None is value 0, so an unset facility has no effect.
/// </summary>
public enum FacilityEffect
{
    None,
    ForceCapacity,
    StartingFunds,
    DefectResist,
    ExtraSecure,
    MetaPointBonus,
    WaveForecast,
}

public enum Faction
{
    Ally,
    Enemy,
}

/// <summary>
/// None is 0, the default before any final choice is made.
/// </summary>
public enum FinalChoice
{
    None,
    Retreat,
    Continue,
    Defection,
}

/// <summary>
/// Each label pairs a Japanese name with a lower-case expression key in parentheses; for example,
/// MouthA shows "aa" and BlinkLeft shows "blinkLeft". The keys exist only in the labels.
/// </summary>
public enum FinisherFace
{
    [InspectorName("喜び (happy)")] Happy,
    [InspectorName("怒り (angry)")] Angry,
    [InspectorName("悲しみ (sad)")] Sad,
    [InspectorName("安らぎ (relaxed)")] Relaxed,
    [InspectorName("驚き (surprised)")] Surprised,
    [InspectorName("口:あ (aa)")] MouthA,
    [InspectorName("口:い (ih)")] MouthI,
    [InspectorName("口:う (ou)")] MouthU,
    [InspectorName("口:え (ee)")] MouthE,
    [InspectorName("口:お (oh)")] MouthO,
    [InspectorName("目を閉じる (blink)")] Blink,
    [InspectorName("左目を閉じる (blinkLeft)")] BlinkLeft,
    [InspectorName("右目を閉じる (blinkRight)")] BlinkRight,
    [InspectorName("真顔 (neutral)")] Neutral,
}

public enum FinisherOutfitMode
{
    FollowSelection,
    Standard,
    Specific,
}

public enum HomeChatterChoiceTag
{
    None,
    Promise,
    Reconcile,
}

public enum HomeChatterKind
{
    Chatter,
    Click,
    Request,
    Proposal,
    Thanks,
    CloseUp,
    CloseUpRefused,
    CloseUpRelief,
    Greeting,
    IdleNotice,
    IdleKnock,
    IdleSleep,
    IdleWake,
    Message,
    LateNight,
    LongAbsence,
    PlayMilestone,
    Farewell,
    FriendPromise,
    FriendPromiseKept,
    FriendPromiseBroken,
    FriendTopic,
    FriendFavor,
    FriendReconcile,
    CloseUpThanks,
}

public enum HomeGuideTopic
{
    Hub,
    Squad,
    UnitUpgrade,
    Lab,
    LabFacility,
    RaidPrep,
    Records,
    Ability,
    Inventory,
    PartSynthesis,
    Request,
}

/// <summary>
/// None is 0 and so the default; per the member names, Waiting moves on to Kept or Broken.
/// </summary>
public enum HomePromiseState
{
    None,
    Waiting,
    Kept,
    Broken,
}

public enum HomeScreenId
{
    Hub,
    RaidSelect,
    RaidPrep,
    UnitUpgrade,
    Squad,
    Lab,
    LabFacility,
}

/// <summary>
/// Values run from 0 (Common) to 4 (Legendary), so higher means rarer when compared as integers.
/// </summary>
public enum ItemRarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}

public enum LabRoom
{
    Maintenance,
    Control,
    Hangar,
}

public enum PlacementMode
{
    None,
    Place,
    Remove,
}

public enum RewardKind
{
    Funds,
    Score,
}

public enum RunCardEffect
{
    None,
    Attack,
    AttackSpeed,
    Range,
    HqDurability,
    Bounty,
}

public enum RunEventType
{
    Horde,
    Bounty,
    BlackMarket,
}

/// <summary>
/// None is 0 and stands for no recorded result.
/// </summary>
public enum RunOutcome
{
    None,
    Retreated,
    Completed,
    Wiped,
}

public enum SoundId
{
    Click,
    Place,
    Remove,
    Error,
    WaveStart,
    WaveClear,
    BossAppear,
    BossDefeated,
    LineBreached,
    BaseOccupied,
    HeadquartersDestroyed,
    Victory,
    Defeat,
    Stamp,
    AbilityUse,
    AbilityExplosion,
    HelicopterExtract,
    RetreatSiren,
    SkillShot,
    FacilityUpgrade,
}

/// <summary>
/// Each label states what the Id and the number mean. For example, LastRaidOutcome with an empty Id
/// matches any raid, and BestWaveAtLeast checks the best record across all difficulties.
/// </summary>
public enum StoryConditionType
{
    [InspectorName("脱出の回数が n 回以上(Id=レイド, 数)")] ExtractedAtLeast,
    [InspectorName("好感度がこの段階以上(Id=キャラ, 段階)")] AffectionAtLeast,
    [InspectorName("好感度がこの段階以下(Id=キャラ, 段階)")] AffectionAtMost,
    [InspectorName("直前のレイドの結果(Id=レイド[空ならどれでも], 結果)")] LastRaidOutcome,
    [InspectorName("このエンドを見た(Id=エンドの名前)")] EndingSeen,
    [InspectorName("このエンドをまだ見ていない(Id=エンドの名前)")] EndingNotSeen,
    [InspectorName("このイベントを見た(Id=イベント)")] EventSeen,
    [InspectorName("フラグが立っている(Id=フラグ)")] FlagSet,
    [InspectorName("フラグが立っていない(Id=フラグ)")] FlagNotSet,
    [InspectorName("このボスを仲間にした(Id=キャラ)")] BossUnlocked,
    [InspectorName("最高到達ウェーブが n 以上(Id=レイド, 数。全難易度で一番高い記録)")] BestWaveAtLeast,
}

/// <summary>
/// Happy through Defection take 0 to 3, but Abduction is pinned to 6, so 4 and 5 belong to no
/// member and a member added after Abduction would get 7. Per the labels, Happy means retreating at
/// wave 45, True and Fall mean continuing and then winning or losing, and Defection comes from too
/// much distrust.
/// </summary>
public enum StoryEnding
{
    [InspectorName("ハッピー(45で撤退)")] Happy,
    [InspectorName("トゥルー(続行して勝つ)")] True,
    [InspectorName("陥落(続行して負ける)")] Fall,
    [InspectorName("離反(不信が多すぎる)")] Defection,
    [InspectorName("誘拐(後回しの子が司令官を連れ去る)")] Abduction = 6,
}

/// <summary>
/// The FinalChoice and FinalDefection labels tie them to wave 45, the same point named in the Happy
/// ending label.
/// </summary>
public enum StoryEventKind
{
    [InspectorName("章のはじめ")] ChapterStart,
    [InspectorName("出撃前")] PreSortie,
    [InspectorName("帰還後")] PostRaid,
    [InspectorName("加入")] Recruit,
    [InspectorName("個別")] Bond,
    [InspectorName("不信(離反の予告)")] Distrust,
    [InspectorName("仲直り")] Reconcile,
    [InspectorName("エンディング")] Ending,
    [InspectorName("終章の選択(45ウェーブ目)")] FinalChoice,
    [InspectorName("終章の離反(45ウェーブ目)")] FinalDefection,
}

public enum TrainingSpawnMode
{
    Single,
    Group,
    Horde,
}

/// <summary>
/// None is 0 and so the default, meaning nothing is highlighted. The prefixes group targets by
/// screen: Hub, Squad, Upgrade, Lab, Prep, Records, Ability, Inventory, Synthesis and Home.
/// </summary>
public enum TutorialHighlightTarget
{
    None,
    FrontBase,
    FirstUnitCard,
    FirstAbility,
    RetreatButtons,
    Helicopter,
    SpeedButton,
    HubSortie,
    HubSquad,
    HubUpgrade,
    HubLab,
    HubStatus,
    HubRecords,
    HubSettings,
    SquadGauge,
    SquadRow,
    SquadMinus,
    SquadPlus,
    SquadWarning,
    UpgradeUnitList,
    UpgradeStats,
    UpgradeRows,
    UpgradeWeapon,
    UpgradeOutfit,
    UpgradeFinisher,
    LabFacilityRow,
    LabEffect,
    LabCost,
    LabUpgradeButton,
    PrepInfo,
    PrepMembers,
    PrepSquadButton,
    PrepSortieButton,
    RecordsTabs,
    RecordsList,
    AbilityPoints,
    AbilityRow,
    AbilityCost,
    AbilityButton,
    InventoryPartsGrid,
    InventoryCellButton,
    InventoryWeaponsTab,
    SynthesisGrid,
    SynthesisButton,
    FrontLineEmpty,
    HomeRequestWindow,
    HomeRequestGo,
    HubRange,
}

public enum TutorialLineCondition
{
    Always,
    AfterRetreat,
    AfterAdvance,
}

/// <summary>
/// NotStarted is 0, so an unset state reads as not started, and Completed and Skipped are separate
/// end states.
/// </summary>
public enum TutorialState
{
    NotStarted,
    InProgress,
    Completed,
    Skipped,
}

public enum TutorialTrigger
{
    Next,
    Timer,
    UnitPlaced,
    CombatStarted,
    AbilityUsed,
    RetreatPointReached,
    RetreatDecided,
    CameraMoved,
    CameraZoomed,
    FrontLineManned,
}

/// <summary>
/// DefectedAlly is kept separate from NormalEnemy, so code can tell a turned ally from an ordinary
/// enemy.
/// </summary>
public enum UnitForm
{
    Ally,
    NormalEnemy,
    Boss,
    DefectedAlly,
}

public enum UnitShotStyle
{
    Bullet,
    Rocket,
}

public enum UnitSkillType
{
    SelfAttackBoost,
    SelfDamageReduction,
    AreaDamage,
    AreaDebuff,
    ArtilleryCall,
    GuillotineLine,
    Barricade,
    TurretDeploy,
    DroneEscort,
    ShadowClones,
    StunGrenade,
    HuntMark,
    ChainBlast,
    Sanctuary,
}

public enum UpgradeType
{
    Attack,
    AttackSpeed,
    Range,
}

public enum VoiceCategory
{
    Place,
    Attack,
    Damaged,
    Death,
    WaveStart,
    BossAppear,
    BossReaction,
    BossDefeated,
    Defeat,
}

public enum WaveEventFxKind
{
    RetreatBattle,
    Boss,
    Bounty,
    Horde,
    Blizzard,
    Reinforcement,
    LineBreached,
}

public enum WavePhase
{
    Prepare,
    Combat,
    Result,
    Boss,
}

public enum WeaponClass
{
    AR,
    SMG,
    Sniper,
    Shotgun,
    MachineGun,
    Launcher,
}
