/*
 * Provides one static hub through which combat, UI, camera, audio, weather, story and home-screen
 * code publish and hear about events without holding references to each other. Events are paired
 * with Raise methods, and those methods invoke an event only when a handler is attached, so
 * raising with no listeners does nothing. Some members also keep shared state that any code can
 * poll: the balance config, wave phase and story-playing flag are written just before their event
 * fires, while the prepare hold, base protection floor and kill-chain window are plain setters
 * with no event. A few raisers return bool to report whether any handler existed, or, for stories,
 * whether the request was accepted. GameResult is an immutable record of one finished game's
 * tallies, carried by OnGameResultReady.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 즉시 처리용 정적 이벤트 허브. 리스너는 OnDisable에서 반드시 해제할 것.
/// </summary>
public static class GameEvents
{
    /// <summary>
    /// Holds the last config given to RaiseBalanceConfigChanged so code that subscribes late can
    /// read it instead of waiting for the next change; it is null until that first call, and
    /// ResetPhase does not clear it.
    /// </summary>
    public static GameBalanceConfig CurrentConfig { get; private set; }
    public static event Action<GameBalanceConfig> OnBalanceConfigChanged;

    public static void RaiseBalanceConfigChanged(GameBalanceConfig config)
    {
        // Stored before invoking so that a handler reading CurrentConfig, or calling code that
        // does, sees the new config rather than the previous one.
        CurrentConfig = config;
        // The ?. reads the delegate once, so handlers added or removed during this call take
        // effect only on the next raise; if a handler throws, the handlers after it are skipped
        // and the exception reaches the caller. The same holds for every ?.Invoke raiser below.
        OnBalanceConfigChanged?.Invoke(config);
    }

    // 기지
    public static event Action<DefenseBase> OnBaseDamaged;
    /// <summary>
    /// Base events carry the DefenseBase or DefenseLine reference exactly as the raiser passes it;
    /// the hub keeps no list of bases or lines.
    /// </summary>
    public static event Action<DefenseBase> OnBaseOccupied;
    public static event Action<DefenseLine> OnLineBreached;
    /// <summary>
    /// Has no payload, so handlers must look up anything they need about the headquarters
    /// themselves.
    /// </summary>
    public static event Action OnHeadquartersDestroyed;

    public static void RaiseBaseDamaged(DefenseBase defenseBase) => OnBaseDamaged?.Invoke(defenseBase);
    public static void RaiseBaseOccupied(DefenseBase defenseBase) => OnBaseOccupied?.Invoke(defenseBase);
    public static void RaiseLineBreached(DefenseLine line) => OnLineBreached?.Invoke(line);
    public static void RaiseHeadquartersDestroyed() => OnHeadquartersDestroyed?.Invoke();

    // 유닛
    public static event Action<Unit> OnUnitDied;
    /// <summary>
    /// Separate from OnUnitDied, so a handler that only listens for deaths will not hear units
    /// removed through this event.
    /// </summary>
    public static event Action<Unit> OnUnitRemoved;
    public static event Action<Unit, bool> OnUnitConcealmentChanged;
    /// <summary>
    /// The int is the cost handed in by the raiser; nothing here checks it against OnFundsChanged.
    /// </summary>
    public static event Action<Unit, int> OnUnitPurchased;
    public static event Action<Unit> OnUnitSpawned;

    /// <summary>
    /// These unit raisers forward the Unit reference as given, and a null unit would still be
    /// delivered, since ?. only guards the delegate.
    /// </summary>
    public static void RaiseUnitDied(Unit unit) => OnUnitDied?.Invoke(unit);
    public static void RaiseUnitRemoved(Unit unit) => OnUnitRemoved?.Invoke(unit);
    public static void RaiseUnitConcealmentChanged(Unit unit, bool concealed)
        => OnUnitConcealmentChanged?.Invoke(unit, concealed);
    public static void RaiseUnitPurchased(Unit unit, int cost) => OnUnitPurchased?.Invoke(unit, cost);
    public static void RaiseUnitSpawned(Unit unit) => OnUnitSpawned?.Invoke(unit);

    public static event Action<int> OnFundsChanged;
    /// <summary>
    /// The hub keeps no copy of funds, unlike CurrentConfig, so a handler that subscribes late must
    /// get the current amount elsewhere.
    /// </summary>
    public static void RaiseFundsChanged(int funds) => OnFundsChanged?.Invoke(funds);

    // 배치 모드
    public static event Action<PlacementMode, UnitData> OnPlacementModeChanged;
    /// <summary>
    /// Mode and unit are forwarded together in one event so handlers receive both in a single call.
    /// </summary>
    public static void RaisePlacementModeChanged(PlacementMode mode, UnitData unit)
        => OnPlacementModeChanged?.Invoke(mode, unit);

    public static event Action<string> OnPlacementMessage;
    /// <summary>
    /// The message string is passed through untouched, so whatever the raiser sends, whether a key
    /// or display text, reaches handlers as is.
    /// </summary>
    public static void RaisePlacementMessage(string message) => OnPlacementMessage?.Invoke(message);

    // 웨이브
    public static event Action<WavePhase, int, int> OnWavePhaseChanged;
    public static void RaiseWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Phase is saved before handlers run, so CurrentPhase already equals phase inside every
        // handler; waveNumber and totalWaves are only forwarded, never stored.
        CurrentPhase = phase;
        OnWavePhaseChanged?.Invoke(phase, waveNumber, totalWaves);
    }

    // 다중 진입점 — 이번 웨이브의 진입점 목록을 알린다.
    public static event Action<IReadOnlyList<EnemyEntryPoint>, int> OnEnemyEntriesChosen;
    /// <summary>
    /// The list is forwarded without copying, so a handler that keeps it will see any later changes
    /// its owner makes to it.
    /// </summary>
    public static void RaiseEnemyEntriesChosen(IReadOnlyList<EnemyEntryPoint> entries, int waveNumber)
        => OnEnemyEntriesChosen?.Invoke(entries, waveNumber);

    public static event Action<float> OnPrepareTimeChanged;
    /// <summary>
    /// Sends the remaining prepare time in seconds each time the raiser calls, with no throttling
    /// here.
    /// </summary>
    public static void RaisePrepareTimeChanged(float remainingSeconds)
        => OnPrepareTimeChanged?.Invoke(remainingSeconds);

    public static event Action<int> OnEnemyRemainingChanged;
    /// <summary>
    /// Like funds, the remaining count is only forwarded and not kept.
    /// </summary>
    public static void RaiseEnemyRemainingChanged(int remaining) => OnEnemyRemainingChanged?.Invoke(remaining);

    public static event Action<int, int> OnWaveCleared;  // (waveNumber, reward)
    public static void RaiseWaveCleared(int waveNumber, int reward) => OnWaveCleared?.Invoke(waveNumber, reward);

    public static event Action<bool> OnGameEnded;
    /// <summary>
    /// A single bool separates victory from defeat; detailed tallies travel separately through
    /// OnGameResultReady.
    /// </summary>
    public static void RaiseGameEnded(bool isVictory) => OnGameEnded?.Invoke(isVictory);

    /// <summary>적의 진행 계획이 바뀔 때 발행.</summary>
    public static event Action<CommanderPlan> OnCommanderPlanChanged;
    /// <summary>
    /// Forwards the CommanderPlan instance as given, with no copying.
    /// </summary>
    public static void RaiseCommanderPlanChanged(CommanderPlan plan) => OnCommanderPlanChanged?.Invoke(plan);

    // 보스
    public static event Action<Unit> OnBossSpawned;
    public static void RaiseBossSpawned(Unit boss) => OnBossSpawned?.Invoke(boss);

    public static event Action<BossData> OnBossDefeated;
    /// <summary>
    /// Defeat, unlock and recruit carry BossData, while OnBossSpawned carries the live Unit.
    /// </summary>
    public static void RaiseBossDefeated(BossData boss) => OnBossDefeated?.Invoke(boss);

    public static event Action<BossData> OnBossUnlocked;
    public static void RaiseBossUnlocked(BossData boss) => OnBossUnlocked?.Invoke(boss);

    /// <summary>점수 변동 알림.</summary>
    public static event Action<int> OnScoreChanged;
    public static void RaiseScoreChanged(int score) => OnScoreChanged?.Invoke(score);

    /// <summary>판이 끝나고 집계된 결과(처치/라인/총점/획득·보유 포인트).</summary>
    public static event Action<GameResult> OnGameResultReady;
    /// <summary>
    /// Hands the whole GameResult to handlers; because its properties are get-only, handlers cannot
    /// change the tallies.
    /// </summary>
    public static void RaiseGameResultReady(GameResult result) => OnGameResultReady?.Invoke(result);

    public static event Action<int> OnMetaPointsChanged;
    /// <summary>
    /// The points value is forwarded as given and not stored by the hub.
    /// </summary>
    public static void RaiseMetaPointsChanged(int points) => OnMetaPointsChanged?.Invoke(points);

    // 사운드 요청 — 발행만 하면 사운드 매니저가 재생.
    public static event Action<Unit> OnUnitAttacked;
    /// <summary>
    /// The Vector3 is the aim or hit point supplied by the shooter, not the shooter's own position.
    /// </summary>
    public static event Action<Unit, Vector3> OnUnitShotFired;   // (발사 유닛, 명중/사격 지점)
    /// <summary>
    /// DamageTargetKind lets one event serve several target kinds, so handlers can branch on it
    /// rather than on separate events.
    /// </summary>
    public static event Action<Vector3, float, DamageTargetKind> OnDamageDealt;
    public static event Action<SoundId> OnSoundRequested;
    /// <summary>
    /// Takes no arguments, so handlers must read the new display mode from wherever it is kept.
    /// </summary>
    public static event Action OnDisplayModeChanged;
    /// <summary>유닛이 실제로 체력 피해를 입었을 때.</summary>
    public static event Action<Unit> OnUnitDamaged;
    /// <summary>전투 중 한마디 요청 — 쿨다운은 수신부가 건다.</summary>
    public static event Action<UnitData, VoiceCategory> OnVoiceRequested;
    /// <summary>피니셔 보이스 요청 — (클립, 위치, 음량, 피치).</summary>
    public static event Action<AudioClip, Vector3, float, float> OnFinisherVoiceRequested;
    /// <summary>피니셔 보이스 강제 종료 요청 — 해당 위치의 보이스를 멈춘다.</summary>
    public static event Action<Vector3> OnFinisherVoiceStopRequested;

    /// <summary>
    /// These audio and feedback raisers only forward the request; playback and cooldowns belong to
    /// whichever handlers are subscribed.
    /// </summary>
    public static void RaiseUnitAttacked(Unit unit) => OnUnitAttacked?.Invoke(unit);
    public static void RaiseDamageDealt(Vector3 position, float damage, DamageTargetKind kind)
        => OnDamageDealt?.Invoke(position, damage, kind);
    public static void RaiseUnitShotFired(Unit unit, Vector3 targetPosition) => OnUnitShotFired?.Invoke(unit, targetPosition);
    public static void RaiseSoundRequested(SoundId sound) => OnSoundRequested?.Invoke(sound);
    public static void RaiseDisplayModeChanged() => OnDisplayModeChanged?.Invoke();
    public static void RaiseUnitDamaged(Unit unit) => OnUnitDamaged?.Invoke(unit);
    public static void RaiseVoiceRequested(UnitData unit, VoiceCategory category) => OnVoiceRequested?.Invoke(unit, category);
    /// <summary>
    /// When pitch is omitted it defaults to 1f, so a three-argument call still delivers four
    /// values.
    /// </summary>
    public static void RaiseFinisherVoiceRequested(AudioClip clip, Vector3 position, float volume, float pitch = 1f)
        => OnFinisherVoiceRequested?.Invoke(clip, position, volume, pitch);
    /// <summary>
    /// The stop request names only a position, so handlers have to match it against the positions
    /// given in earlier finisher requests.
    /// </summary>
    public static void RaiseFinisherVoiceStopRequested(Vector3 position) => OnFinisherVoiceStopRequested?.Invoke(position);

    /// <summary>업그레이드 레벨업 알림.</summary>
    public static event Action<UnitData, UpgradeType, int> OnUnitUpgraded;
    /// <summary>
    /// newLevel is the level after the upgrade, as supplied by the raiser; the hub does not track
    /// levels.
    /// </summary>
    public static void RaiseUnitUpgraded(UnitData unit, UpgradeType type, int newLevel)
        => OnUnitUpgraded?.Invoke(unit, type, newLevel);

    /// <summary>업그레이드 미리보기 전환 알림 — true=표시, false=숨김.</summary>
    public static event Action<UpgradeType, bool> OnUpgradePreviewChanged;
    /// <summary>
    /// The same type may be raised with true and later false, so handlers should treat it as show
    /// or hide and not as a toggle.
    /// </summary>
    public static void RaiseUpgradePreviewChanged(UpgradeType type, bool show)
        => OnUpgradePreviewChanged?.Invoke(type, show);

    /// <summary>전투 맵이 조립된 직후 — 맵 정보를 구독자에 넘긴다.</summary>
    public static event Action<MapContext> OnMapReady;
    /// <summary>
    /// Forwards the MapContext reference as given.
    /// </summary>
    public static void RaiseMapReady(MapContext map) => OnMapReady?.Invoke(map);

    /// <summary>스테이지 격파(전투 승리) 알림.</summary>
    public static event Action<StageData, bool> OnStageCleared;
    /// <summary>
    /// isFirstClear travels with the stage so handlers can tell a first clear from a repeat in one
    /// call.
    /// </summary>
    public static void RaiseStageCleared(StageData stage, bool isFirstClear) => OnStageCleared?.Invoke(stage, isFirstClear);

    /// <summary>전투 중 능력 1회 발동.</summary>
    public static event Action<AbilityData, Vector3> OnAbilityUsed;
    /// <summary>
    /// The point is where the ability was used; it is forwarded without checks.
    /// </summary>
    public static void RaiseAbilityUsed(AbilityData ability, Vector3 point)
        => OnAbilityUsed?.Invoke(ability, point);

    /// <summary>능력 사용 가능 상태 변경 알림.</summary>
    public static event Action<bool> OnAbilityAvailabilityChanged;
    /// <summary>
    /// Sends only the new availability flag, not which ability changed.
    /// </summary>
    public static void RaiseAbilityAvailabilityChanged(bool isAvailable)
        => OnAbilityAvailabilityChanged?.Invoke(isAvailable);

    /// <summary>능력 타게팅 모드 시작(ability) / 종료(null)를 알린다.</summary>
    public static event Action<AbilityData> OnAbilityTargetingChanged;
    /// <summary>
    /// The ?. guards only the delegate, so a null ability is still delivered, and that null is how
    /// the end of targeting reaches handlers.
    /// </summary>
    public static void RaiseAbilityTargetingChanged(AbilityData ability) => OnAbilityTargetingChanged?.Invoke(ability);

    /// <summary>능력 지점 지정 모드 진입(true)/종료(false) 알림.</summary>
    public static event Action<bool> OnMapTargetingChanged;
    /// <summary>
    /// Unlike OnAbilityTargetingChanged it carries no ability, only whether point targeting is
    /// active.
    /// </summary>
    public static void RaiseMapTargetingChanged(bool isTargeting) => OnMapTargetingChanged?.Invoke(isTargeting);

    /// <summary>기뢰 폭발 알림.</summary>
    public static event Action<AbilityData, Vector3> OnAbilityMineExploded;
    /// <summary>
    /// Mine, bombard and missile impacts each have their own event so listeners can react to one
    /// kind only.
    /// </summary>
    public static void RaiseAbilityMineExploded(AbilityData ability, Vector3 point)
        => OnAbilityMineExploded?.Invoke(ability, point);

    /// <summary>포격 탄착 알림.</summary>
    public static event Action<AbilityData, Vector3> OnAbilityBombardImpact;
    public static void RaiseAbilityBombardImpact(AbilityData ability, Vector3 point)
        => OnAbilityBombardImpact?.Invoke(ability, point);

    /// <summary>미사일 명중 알림.</summary>
    public static event Action<AbilityData, Vector3, float, bool> OnAbilityMissileImpact;
    /// <summary>
    /// Only the missile impact also carries a radius and a heavy flag, both forwarded unchecked.
    /// </summary>
    public static void RaiseAbilityMissileImpact(AbilityData ability, Vector3 point, float radius, bool heavy)
        => OnAbilityMissileImpact?.Invoke(ability, point, radius, heavy);

    // ---- 확장/추가 기능 이벤트 ----
    public static event Action<Unit, UnitSkillData, Vector3> OnUnitSkillActivated;
    /// <summary>
    /// Passes the acting unit, the skill data and the world point together.
    /// </summary>
    public static void RaiseUnitSkillActivated(Unit unit, UnitSkillData skill, Vector3 point) => OnUnitSkillActivated?.Invoke(unit, skill, point);

    public static event Action<int, int> OnRetreatPointReached;
    public static event Action<bool> OnRetreatDecided;
    /// <summary>
    /// Carries the current wave and the maximum wave count as two ints.
    /// </summary>
    public static void RaiseRetreatPointReached(int waveNumber, int maxWaves) => OnRetreatPointReached?.Invoke(waveNumber, maxWaves);
    /// <summary>
    /// A true value is passed when retreat is chosen, false otherwise, exactly as given by the
    /// raiser.
    /// </summary>
    public static void RaiseRetreatDecided(bool retreat) => OnRetreatDecided?.Invoke(retreat);

    public static event Action<int, int> OnRunLootChanged;
    public static event Action<RunRewardSummary> OnRunRewardReady;
    public static event Action<float> OnRetreatBattleStarted;
    /// <summary>
    /// First int is the unsecured amount, second the secured amount; both are forwarded as given.
    /// </summary>
    public static void RaiseRunLootChanged(int unsecured, int secured) => OnRunLootChanged?.Invoke(unsecured, secured);
    public static void RaiseRunRewardReady(RunRewardSummary summary) => OnRunRewardReady?.Invoke(summary);
    /// <summary>
    /// The float is forwarded unchanged, with no range check.
    /// </summary>
    public static void RaiseRetreatBattleStarted(float multiplier) => OnRetreatBattleStarted?.Invoke(multiplier);

    public static event Action<BossData> OnBossRecruited;
    public static void RaiseBossRecruited(BossData boss) => OnBossRecruited?.Invoke(boss);

    /// <summary>이번 웨이브의 후보 카드 제시 / 최종 선택</summary>
    public static event Action<IReadOnlyList<RunCardData>, int> OnRunCardOffered;
    public static event Action<RunCardData> OnRunCardChosen;
    /// <summary>
    /// The cards list is forwarded without copying, together with the wave it was offered for.
    /// </summary>
    public static void RaiseRunCardOffered(IReadOnlyList<RunCardData> cards, int waveNumber) => OnRunCardOffered?.Invoke(cards, waveNumber);
    public static void RaiseRunCardChosen(RunCardData card) => OnRunCardChosen?.Invoke(card);

    /// <summary>현장 부품 드롭과 확보 요청.</summary>
    public static event Action<UpgradePartData> OnRunItemDropped;
    public static event Action<UpgradePartData> OnRunItemSecureRequested;
    /// <summary>
    /// Drop and secure request are separate events, so a drop does not by itself raise a secure
    /// request.
    /// </summary>
    public static void RaiseRunItemDropped(UpgradePartData part) => OnRunItemDropped?.Invoke(part);
    public static void RaiseRunItemSecureRequested(UpgradePartData part) => OnRunItemSecureRequested?.Invoke(part);

    /// <summary>현장 무기 드롭과 확보 요청.</summary>
    public static event Action<WeaponInstance> OnRunWeaponDropped;
    public static event Action<WeaponInstance> OnRunWeaponSecureRequested;
    /// <summary>
    /// Weapons mirror the part events but carry a WeaponInstance.
    /// </summary>
    public static void RaiseRunWeaponDropped(WeaponInstance weapon) => OnRunWeaponDropped?.Invoke(weapon);
    public static void RaiseRunWeaponSecureRequested(WeaponInstance weapon) => OnRunWeaponSecureRequested?.Invoke(weapon);

    /// <summary>인벤토리 상태가 바뀌었다 — 편집 UI가 이 신호를 보고 다시 그린다.</summary>
    public static event Action OnInventoryChanged;
    /// <summary>
    /// Has no payload, so a redraw must reread the inventory state.
    /// </summary>
    public static void RaiseInventoryChanged() => OnInventoryChanged?.Invoke();

    /// <summary>유닛의 무기 장착 변화.</summary>
    public static event Action<string> OnWeaponEquipChanged;
    /// <summary>
    /// Identifies the unit by its string id, not by a Unit reference.
    /// </summary>
    public static void RaiseWeaponEquipChanged(string unitId) => OnWeaponEquipChanged?.Invoke(unitId);

    /// <summary>유닛 외형 변경.</summary>
    public static event Action<string> OnOutfitChanged;
    /// <summary>
    /// Like the weapon event, it carries only the unit id.
    /// </summary>
    public static void RaiseOutfitChanged(string unitId) => OnOutfitChanged?.Invoke(unitId);

    /// <summary>외형 미리보기 고정 여부.</summary>
    public static event Action<bool> OnOutfitPreviewLocked;
    /// <summary>
    /// The bool is the new lock state.
    /// </summary>
    public static void RaiseOutfitPreviewLocked(bool locked) => OnOutfitPreviewLocked?.Invoke(locked);

    /// <summary>능력 레벨업 알림.</summary>
    public static event Action<AbilityData> OnAbilityUpgraded;
    /// <summary>
    /// Carries only the AbilityData; the new level is not included.
    /// </summary>
    public static void RaiseAbilityUpgraded(AbilityData ability) => OnAbilityUpgraded?.Invoke(ability);

    /// <summary>시설 레벨 변경 알림.</summary>
    public static event Action<FacilityData> OnFacilityUpgraded;
    /// <summary>
    /// Carries only the FacilityData; the new level is not included.
    /// </summary>
    public static void RaiseFacilityUpgraded(FacilityData facility) => OnFacilityUpgraded?.Invoke(facility);

    /// <summary>실험실 렌더 텍스처 교체 알림.</summary>
    public static event Action<UnityEngine.RenderTexture> OnLabHideoutTextureChanged;
    /// <summary>
    /// The texture reference is forwarded as is; the hub does not own or release it.
    /// </summary>
    public static void RaiseLabHideoutTextureChanged(UnityEngine.RenderTexture texture)
        => OnLabHideoutTextureChanged?.Invoke(texture);

    /// <summary>홈 허브 렌더 텍스처 교체 알림.</summary>
    public static event Action<UnityEngine.RenderTexture> OnHomeHubTextureChanged;
    /// <summary>
    /// Same pattern as the lab texture, for the home hub.
    /// </summary>
    public static void RaiseHomeHubTextureChanged(UnityEngine.RenderTexture texture)
        => OnHomeHubTextureChanged?.Invoke(texture);

    // ---- 런 이벤트 ----
    public static event Action<RunEventData, int> OnRunEventOffered;
    public static event Action<RunEventData, bool> OnRunEventResolved;
    /// <summary>
    /// targetWave is the wave the offered event is meant for.
    /// </summary>
    public static void RaiseRunEventOffered(RunEventData data, int targetWave) => OnRunEventOffered?.Invoke(data, targetWave);
    /// <summary>
    /// accepted reports the player's answer to the offer.
    /// </summary>
    public static void RaiseRunEventResolved(RunEventData data, bool accepted) => OnRunEventResolved?.Invoke(data, accepted);

    /// <summary>현상금 적 등장.</summary>
    public static event Action<Unit> OnRunBountySpawned;

    /// <summary>현상금 적이 본부를 타격했다.</summary>
    public static event Action<Unit> OnRunBountyHitHeadquarters;

    /// <summary>현상금 이벤트 실패로 잃은 임시 재산 총액.</summary>
    public static event Action<int> OnRunBountyLootLost;

    /// <summary>
    /// The three bounty raisers forward a unit or an amount and keep nothing.
    /// </summary>
    public static void RaiseRunBountySpawned(Unit unit) => OnRunBountySpawned?.Invoke(unit);
    public static void RaiseRunBountyHitHeadquarters(Unit unit) => OnRunBountyHitHeadquarters?.Invoke(unit);
    /// <summary>
    /// The amount is the total temporary loot lost, as computed by the raiser.
    /// </summary>
    public static void RaiseRunBountyLootLost(int amount) => OnRunBountyLootLost?.Invoke(amount);

    /// <summary>현상금 적 격파.</summary>
    public static event Action<RunEventData> OnRunBountyDefeated;
    /// <summary>
    /// Defeat carries the RunEventData, while spawn and hit carry the Unit.
    /// </summary>
    public static void RaiseRunBountyDefeated(RunEventData data) => OnRunBountyDefeated?.Invoke(data);

    /// <summary>암시장 제안.</summary>
    public static event Action<RunEventData> OnRunBlackMarketOffered;
    /// <summary>
    /// Forwards the RunEventData for the market offer.
    /// </summary>
    public static void RaiseRunBlackMarketOffered(RunEventData data) => OnRunBlackMarketOffered?.Invoke(data);

    /// <summary>암시장 종료 — 선택한 상자 번호와 함께.</summary>
    public static event Action<RunEventData, int> OnRunBlackMarketClosed;

    /// <summary>
    /// boxIndex is forwarded as given, with no range check against the offer.
    /// </summary>
    public static void RaiseRunBlackMarketClosed(RunEventData data, int boxIndex) => OnRunBlackMarketClosed?.Invoke(data, boxIndex);

    /// <summary>
    /// Carries only the cost, not which item was bought.
    /// </summary>
    public static event Action<int> OnRunBlackMarketPurchased;

    /// <summary>암시장 구매 — 비용을 알린다.</summary>
    public static void RaiseRunBlackMarketPurchased(int cost) => OnRunBlackMarketPurchased?.Invoke(cost);

    /// <summary>"출격하기" 버튼을 누르고 있는가.</summary>
    public static bool IsPrepareHeld { get; private set; }
    /// <summary>
    /// Only stores the flag with no event, so readers must poll IsPrepareHeld; ResetPhase sets it
    /// back to false at startup.
    /// </summary>
    public static void SetPrepareHold(bool held) { IsPrepareHeld = held; }

    /// <summary>기지 보호 하한 비율(0~1).</summary>
    public static float BaseProtectFloorRatio { get; private set; }
    /// <summary>
    /// Clamp01 keeps the ratio within 0..1: 1.5 is stored as 1 and -0.2 as 0. No event fires, so
    /// readers poll BaseProtectFloorRatio.
    /// </summary>
    public static void SetBaseProtection(float floorRatio) => BaseProtectFloorRatio = Mathf.Clamp01(floorRatio);

    // ---- 카메라 ----
    public static event Action<Vector3, float> OnCameraFocusRequested;
    public static event Action OnCameraFocusReleased;
    /// <summary>
    /// Focus requests carry a point and a distance; release and unlock are separate argument-free
    /// events.
    /// </summary>
    public static void RaiseCameraFocusRequested(Vector3 point, float distance) => OnCameraFocusRequested?.Invoke(point, distance);
    public static void RaiseCameraFocusReleased() => OnCameraFocusReleased?.Invoke();

    public static event Action OnCameraFocusUnlocked;
    /// <summary>
    /// Separate from OnCameraFocusReleased, so handlers can treat unlocking and releasing
    /// differently.
    /// </summary>
    public static void RaiseCameraFocusUnlocked() => OnCameraFocusUnlocked?.Invoke();

    public static event Action<Vector3, float> OnCameraLookAtRequested;
    /// <summary>
    /// Same arguments as a focus request but sent through its own event.
    /// </summary>
    public static void RaiseCameraLookAtRequested(Vector3 point, float distance) => OnCameraLookAtRequested?.Invoke(point, distance);

    public static event Action<float> OnPlayerCameraMoved;     // (이동 거리 m)
    /// <summary>
    /// Carries the distance moved in meters, as measured by the raiser.
    /// </summary>
    public static void RaisePlayerCameraMoved(float meters) => OnPlayerCameraMoved?.Invoke(meters);

    public static event Action OnPlayerCameraZoomed;
    /// <summary>
    /// Signals only that a zoom happened, with no amount.
    /// </summary>
    public static void RaisePlayerCameraZoomed() => OnPlayerCameraZoomed?.Invoke();

    public static event Action<float, float> OnCameraShakeRequested;   // (세기, 지속초)
    /// <summary>
    /// Strength and seconds are forwarded without clamping.
    /// </summary>
    public static void RaiseCameraShakeRequested(float strength, float seconds) => OnCameraShakeRequested?.Invoke(strength, seconds);

    public static event Action<Transform, float, float> OnCameraGlideRequested;   // (대상, 거리, 지속초)
    /// <summary>
    /// The Transform is passed as a reference, so handlers follow the target as it moves instead of
    /// a fixed point.
    /// </summary>
    public static void RaiseCameraGlideRequested(Transform target, float distance, float seconds)
        => OnCameraGlideRequested?.Invoke(target, distance, seconds);

    public static event Action<float, float> OnSlowMotionRequested;   // (속도 배율, 지속초)
    /// <summary>
    /// The scale and duration are forwarded unchecked; applying them is up to the handlers.
    /// </summary>
    public static void RaiseSlowMotionRequested(float scale, float seconds) => OnSlowMotionRequested?.Invoke(scale, seconds);

    // ---- 배경음 ----
    public static event Action<AudioClip, float, float> OnBgmOverrideRequested;   // (클립, 피치, 음량 배율)
    public static event Action OnBgmOverrideCleared;
    /// <summary>
    /// Clip, pitch and volume scale are sent together; clearing the override is a separate
    /// argument-free event.
    /// </summary>
    public static void RaiseBgmOverrideRequested(AudioClip clip, float pitch, float volumeScale)
        => OnBgmOverrideRequested?.Invoke(clip, pitch, volumeScale);
    public static void RaiseBgmOverrideCleared() => OnBgmOverrideCleared?.Invoke();

    // ---- 날씨 ----
    public static event Action<float> OnWeatherRangeChanged;
    /// <summary>
    /// The multiplier is forwarded as given.
    /// </summary>
    public static void RaiseWeatherRangeChanged(float multiplier) => OnWeatherRangeChanged?.Invoke(multiplier);

    public static event Action<float, int> OnBlizzardWarned;
    public static event Action<float, int> OnBlizzardStarted;
    public static event Action OnBlizzardEnded;
    /// <summary>
    /// Warning and start both carry the range penalty as an int percent; the warning's float is the
    /// time until it turns strong.
    /// </summary>
    public static void RaiseBlizzardWarned(float secondsUntilStrong, int rangePenaltyPercent)
        => OnBlizzardWarned?.Invoke(secondsUntilStrong, rangePenaltyPercent);
    /// <summary>
    /// The float here is the duration in seconds.
    /// </summary>
    public static void RaiseBlizzardStarted(float durationSeconds, int rangePenaltyPercent)
        => OnBlizzardStarted?.Invoke(durationSeconds, rangePenaltyPercent);
    public static void RaiseBlizzardEnded() => OnBlizzardEnded?.Invoke();

    public static event Action<string> OnReinforcementWarned;
    /// <summary>
    /// Forwards only a subtitle key string, leaving lookup to the handlers.
    /// </summary>
    public static void RaiseReinforcementWarned(string subtitleKey) => OnReinforcementWarned?.Invoke(subtitleKey);

    /// <summary>
    /// Starts at Prepare, and ResetPhase puts it back there so every play session begins in Prepare
    /// even when the editor keeps static values between sessions.
    /// </summary>
    public static WavePhase CurrentPhase { get; private set; } = WavePhase.Prepare;

    /// <summary>
    /// Unity calls this once at SubsystemRegistration, before the first scene loads, which also
    /// covers Enter Play Mode without a domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetPhase()
    {
        // Resets four values only; CurrentConfig, KillChainWindow and all event subscriptions are
        // left as they were.
        CurrentPhase = WavePhase.Prepare;
        IsPrepareHeld = false;
        BaseProtectFloorRatio = 0f;
        IsStoryPlaying = false;
    }

    // ---- 처치 연쇄 ----
    public static event Action<int, Vector3> OnKillChainChanged;
    /// <summary>
    /// Carries the chain count so far and the world position it happened at.
    /// </summary>
    public static void RaiseKillChainChanged(int chainCount, Vector3 position)
        => OnKillChainChanged?.Invoke(chainCount, position);

    public static event Action<int, Vector3> OnMultiKill;
    /// <summary>
    /// Carries the kill count and a position, like the chain event.
    /// </summary>
    public static void RaiseMultiKill(int count, Vector3 position) => OnMultiKill?.Invoke(count, position);

    /// <summary>연쇄가 끊겼다 — 최종 연쇄 수를 알린다.</summary>
    public static event Action<int> OnKillChainEnded;
    /// <summary>
    /// Sent with the chain count it reached before breaking.
    /// </summary>
    public static void RaiseKillChainEnded(int chainCount) => OnKillChainEnded?.Invoke(chainCount);

    /// <summary>연쇄가 이어지는 시간 창(초).</summary>
    public static float KillChainWindow { get; private set; } = 2f;
    /// <summary>
    /// Stored as given with no clamping, unlike SetBaseProtection, and it stays at 2 seconds until
    /// first set.
    /// </summary>
    public static void SetKillChainWindow(float seconds) => KillChainWindow = seconds;

    /// <summary>최고 기록 경신 — 이번 판 기록이 기존 기록을 넘어선 순간.</summary>
    public static event Action OnScoreRecordBroken;
    /// <summary>
    /// Carries no record value; handlers must read the score elsewhere.
    /// </summary>
    public static void RaiseScoreRecordBroken() => OnScoreRecordBroken?.Invoke();
    public static event Action<Vector3, float> OnExplosion;     // (중심, 반경) — 화면 흔들림/폭발 사운드용
    public static event Action<Unit, Transform, float> OnUnitBodyDetached;  // (유닛, 몸통, 수명초)

    /// <summary>
    /// Center and radius are forwarded unchecked.
    /// </summary>
    public static void RaiseExplosion(Vector3 center, float radius) => OnExplosion?.Invoke(center, radius);
    /// <summary>
    /// lifetime is the number of seconds the detached body should last, forwarded as given.
    /// </summary>
    public static void RaiseUnitBodyDetached(Unit unit, Transform body, float lifetime)
        => OnUnitBodyDetached?.Invoke(unit, body, lifetime);

    // ---- 연출 ----
    public static event Action<float, float> OnHitStopRequested;      // (속도 배율, 지속초)
    public static event Action<Vector3, float, float> OnCameraPunchRequested;   // (월드 지점, 비율 0~1, 지속초)

    /// <summary>
    /// Same argument shape as OnSlowMotionRequested but a separate event.
    /// </summary>
    public static void RaiseHitStopRequested(float scale, float seconds) => OnHitStopRequested?.Invoke(scale, seconds);
    /// <summary>
    /// The ratio is forwarded without clamping, so keeping it within 0..1 is up to the callers.
    /// </summary>
    public static void RaiseCameraPunchRequested(Vector3 point, float ratio, float seconds) => OnCameraPunchRequested?.Invoke(point, ratio, seconds);

    /// <summary>처치 보상 지급 — 월드 지점과 금액/점수.</summary>
    public static event Action<Vector3, int> OnBountyPaid;        // 처치 보상 — 돈뭉치 비행
    public static event Action<Vector3, int> OnKillScoreAdded;    // 점수 계수기에 덧셈
    /// <summary>
    /// Bounty and kill score each carry a world position so handlers can start an effect from where
    /// the kill happened.
    /// </summary>
    public static void RaiseBountyPaid(Vector3 position, int amount) => OnBountyPaid?.Invoke(position, amount);
    public static void RaiseKillScoreAdded(Vector3 position, int value) => OnKillScoreAdded?.Invoke(position, value);

    /// <summary>보상 비행 출발/도착.</summary>
    public static event Action<RewardKind, int> OnRewardFlyStarted;
    public static event Action<RewardKind, int> OnRewardFlyArrived;
    /// <summary>
    /// Start and arrival are separate events, so a counter can wait until arrival before adding the
    /// amount.
    /// </summary>
    public static void RaiseRewardFlyStarted(RewardKind kind, int amount) => OnRewardFlyStarted?.Invoke(kind, amount);
    public static void RaiseRewardFlyArrived(RewardKind kind, int amount) => OnRewardFlyArrived?.Invoke(kind, amount);

    /// <summary>
    /// Raises OnStoryRecordsRequested, which is declared further down in this class; C# allows a
    /// member to be used before its declaration.
    /// </summary>
    public static void RaiseStoryRecordsRequested() => OnStoryRecordsRequested?.Invoke();

    /// <summary>최종 선택의 결과.</summary>
    public static event Action<FinalChoice> OnFinalChoiceDecided;
    /// <summary>
    /// Forwards the FinalChoice value as given.
    /// </summary>
    public static void RaiseFinalChoiceDecided(FinalChoice choice) => OnFinalChoiceDecided?.Invoke(choice);

    // ---- 아군 이탈 ----
    public static event Action<DefenseBase, int> OnAlliesDefected;
    public static event Action<DefenseBase, int> OnOccupiedSpawnRolled;
    /// <summary>
    /// The int is the number of allies counted by the raiser for that base.
    /// </summary>
    public static void RaiseAlliesDefected(DefenseBase defenseBase, int count) => OnAlliesDefected?.Invoke(defenseBase, count);

    public static event Action<DefenseBase, int> OnAlliesDefectResisted;
    /// <summary>
    /// Mirrors OnAlliesDefected with the count that resisted.
    /// </summary>
    public static void RaiseAlliesDefectResisted(DefenseBase defenseBase, int count)
        => OnAlliesDefectResisted?.Invoke(defenseBase, count);

    /// <summary>
    /// Raises OnOccupiedSpawnRolled, declared next to OnAlliesDefected above, passing the first
    /// base and a count.
    /// </summary>
    public static void RaiseOccupiedSpawnRolled(DefenseBase firstBase, int count) => OnOccupiedSpawnRolled?.Invoke(firstBase, count);

    // ---- 홈 화면 요청 ----
    public static event Action<HomeScreenId> OnHomeScreenRequested;
    public static event Action OnHomeBackRequested;
    public static event Action<HomeScreenId> OnHomeScreenChanged;

    /// <summary>
    /// Returns false without invoking when nothing is subscribed, so the caller can tell whether
    /// anyone is listening; true only means handlers ran, not that the screen actually changed.
    /// </summary>
    public static bool RaiseHomeScreenRequested(HomeScreenId screen)
    {
        if (OnHomeScreenRequested == null) return false;
        OnHomeScreenRequested.Invoke(screen);
        return true;
    }

    /// <summary>
    /// Same contract as RaiseHomeScreenRequested: false means no handler was attached.
    /// </summary>
    public static bool RaiseHomeBackRequested()
    {
        if (OnHomeBackRequested == null) return false;
        OnHomeBackRequested.Invoke();
        return true;
    }

    /// <summary>
    /// Unlike the request, this plain raiser returns nothing, since it reports a change that has
    /// already happened.
    /// </summary>
    public static void RaiseHomeScreenChanged(HomeScreenId screen) => OnHomeScreenChanged?.Invoke(screen);

    // ---- 홈 화면 팝업/가이드 ----
    public static event Action<HomeGuideTopic> OnHomePopupOpened;
    public static event Action<HomeGuideTopic> OnHomePopupClosed;
    public static event Action<HomeGuideTopic> OnHomeGuideRequested;

    /// <summary>
    /// Opened, closed and guide events share HomeGuideTopic as their payload.
    /// </summary>
    public static void RaiseHomePopupOpened(HomeGuideTopic popup) => OnHomePopupOpened?.Invoke(popup);
    public static void RaiseHomePopupClosed(HomeGuideTopic popup) => OnHomePopupClosed?.Invoke(popup);
    public static void RaiseHomeGuideRequested(HomeGuideTopic topic) => OnHomeGuideRequested?.Invoke(topic);

    public static event Action OnHomeRequestShown;
    /// <summary>
    /// Has no payload.
    /// </summary>
    public static void RaiseHomeRequestShown() => OnHomeRequestShown?.Invoke();

    // ---- 호감도 ----
    public static event Action<string, int, int> OnAffectionChanged;   // (unitId, oldValue, newValue)
    /// <summary>
    /// Carries the unit id with both the old and the new value, so handlers can work out the change
    /// without storing anything.
    /// </summary>
    public static void RaiseAffectionChanged(string unitId, int oldValue, int newValue)
        => OnAffectionChanged?.Invoke(unitId, oldValue, newValue);

    /// <summary>라운드 종료 후 참여자별 호감도 변경 내역.</summary>
    public static event Action<IReadOnlyList<AffectionChange>> OnRaidAffectionReady;
    /// <summary>
    /// The list of changes is forwarded without copying.
    /// </summary>
    public static void RaiseRaidAffectionReady(IReadOnlyList<AffectionChange> changes)
        => OnRaidAffectionReady?.Invoke(changes);

    // ---- 스토리 요청/응답 ----
    /// <summary>요청자는 IsAccepted로 소비 여부만 본다.</summary>
    public static event Action<StoryRequest> OnStoryRequested;

    /// <summary>소비되면 true. 구독자가 없으면 false.</summary>
    public static bool RaiseStoryRequested(StoryEventKind kind, Action onFinished)
    {
        // Returns before building a request when nothing is subscribed, so in that case onFinished
        // is never stored in a request at all.
        if (OnStoryRequested == null) return false;
        // onFinished is not invoked here; it is only stored in the request handed to handlers.
        var request = new StoryRequest(kind, onFinished);
        OnStoryRequested.Invoke(request);
        // Reads the request's state after every handler has returned, so the result reflects
        // whatever the handlers did to it.
        return request.IsAccepted;
    }

    public static event Action<StoryEventData> OnStoryEventFinished;
    /// <summary>
    /// Forwards the finished story's data as given.
    /// </summary>
    public static void RaiseStoryEventFinished(StoryEventData data) => OnStoryEventFinished?.Invoke(data);

    /// <summary>
    /// Written only by RaiseStoryPlayingChanged and ResetPhase, so it can be polled between events.
    /// </summary>
    public static bool IsStoryPlaying { get; private set; }

    /// <summary>스토리 재생 상태 변경 알림.</summary>
    public static event Action<bool> OnStoryPlayingChanged;
    public static void RaiseStoryPlayingChanged(bool playing)
    {
        // Stored before invoking, so handlers already see IsStoryPlaying equal to playing.
        IsStoryPlaying = playing;
        OnStoryPlayingChanged?.Invoke(playing);
    }

    /// <summary>최종 선택 지점 도달 — 구독자가 없으면 false.</summary>
    public static event Action<int> OnFinalChoiceReached;
    public static bool RaiseFinalChoiceReached(int waveNumber)
    {
        // As with the home-screen requests, false means no handler existed and nothing was
        // invoked.
        if (OnFinalChoiceReached == null) return false;
        OnFinalChoiceReached.Invoke(waveNumber);
        return true;
    }

    /// <summary>
    /// Raised by RaiseStoryRecordsRequested, defined earlier in the class.
    /// </summary>
    public static event Action OnStoryRecordsRequested;
}

/// <summary>판이 끝났을 때의 집계 결과.</summary>
public class GameResult
{
    /// <summary>이번 판 최고 기록 경신 여부.</summary>
    public bool IsNewRecord { get; }

    /// <summary>
    /// These get-only properties are set once in the constructor and cannot change afterwards.
    /// </summary>
    public bool IsVictory { get; }
    public int KillScore { get; }
    public int SurvivingLineCount { get; }
    public int LineBonus { get; }
    public int TotalScore { get; }
    public int EarnedMetaPoints { get; }
    public int TotalMetaPoints { get; }

    /// <summary>
    /// Stores every value exactly as passed, so TotalScore is not computed from KillScore and
    /// LineBonus here and callers must supply a consistent total. A seven-argument call leaves
    /// IsReplay and IsNewRecord false.
    /// </summary>
    public GameResult(bool isVictory, int killScore, int survivingLineCount,
                      int lineBonus, int totalScore, int earnedMetaPoints, int totalMetaPoints, bool isReplay = false, bool isNewRecord = false)
    {
        // IsReplay is declared below the constructor, but as a get-only auto-property it can still
        // be assigned here.
        IsReplay = isReplay;
        IsNewRecord = isNewRecord;
        IsVictory = isVictory;
        KillScore = killScore;
        SurvivingLineCount = survivingLineCount;
        LineBonus = lineBonus;
        TotalScore = totalScore;
        EarnedMetaPoints = earnedMetaPoints;
        TotalMetaPoints = totalMetaPoints;
    }
    /// <summary>다시 하기로 시작했으면 true.</summary>
    public bool IsReplay { get; }
}
