/*
 * Holds the values a player's save keeps: options, currency, unlocks, stage and run records,
 * items, weapons, squad, affection, story and gallery state, and play time. They live as private
 * serialized fields that callers reach only through properties and methods. Most keyed data sits
 * in lists of small entry rows searched linearly by id. A setter finds the matching row, updates
 * it, and adds a row on first use, so no dictionary has to be serialized. Most mutators ignore
 * null or empty ids and duplicates, and clamp or ignore out-of-range amounts, returning a bool or
 * the new count so callers can tell whether anything changed. ResetProgress clears progress while
 * keeping options and the gallery, ResetOptionsToDefault resets only settings, and
 * MergeGalleryFrom and CopyOptionsFrom carry one of those halves over from another instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// セーブデータの本体。永続化が必要な情報だけを持つシリアライズ可能な入れ物。
/// パス解決やファイル I/O は持たない。
/// </summary>
[Serializable]
public class SaveData
{
    /// <summary>現在の保存形式バージョン。</summary>
    public const int CurrentVersion = 18;

    /// <summary>
    /// Shared by the field initializers and ResetOptionsToDefault, so a fresh instance and a reset
    /// both land on the same option values.
    /// </summary>
    public const float DefaultVolume = 0.8f;
    public const int DefaultQualityOption = 2;
    public const string DefaultLanguageCode = "ja";

    /// <summary>
    /// A freshly constructed instance starts at CurrentVersion, and the public Version setter can
    /// overwrite it with any value without a range check.
    /// </summary>
    [SerializeField] private int version = CurrentVersion;
    [SerializeField] private int metaPoints;
    /// <summary>
    /// One row per unit is expected: GetOrCreateUpgrade reuses the first row FindUpgrade returns
    /// and only appends a row when none matches.
    /// </summary>
    [SerializeField] private List<UnitUpgradeEntry> unitUpgrades = new List<UnitUpgradeEntry>();
    [SerializeField] private List<string> unlockedBossIds = new List<string>();

    // オプション設定。
    [SerializeField] private float bgmVolume = DefaultVolume;
    [SerializeField] private float seVolume = DefaultVolume;
    [SerializeField] private int qualityOption = DefaultQualityOption;
    [SerializeField] private string languageCode = DefaultLanguageCode;
    /// <summary>
    /// Kept separate from languageCode because that field always holds a usable code (the default
    /// "ja"), so it cannot show whether the player actually chose a language.
    /// </summary>
    [SerializeField] private bool languagePicked;

    // ステージ進行
    [SerializeField] private List<string> clearedStageIds = new List<string>();

    // ボスの継承素材
    [SerializeField] private List<BossShardEntry> bossShards = new List<BossShardEntry>();

    // 遠征ごとの記録（到達ウェーブ・難易度・回収数）
    [SerializeField] private List<RunRecordEntry> runRecords = new List<RunRecordEntry>();

    // アイテム
    [SerializeField] private List<ItemStackEntry> items = new List<ItemStackEntry>();

    // 武器
    [SerializeField] private List<WeaponInstance> weapons = new List<WeaponInstance>();
    /// <summary>
    /// Rows pair a unit id with a weapon uid; RemoveWeapon and SetEquippedWeapon delete rows from
    /// here, so a removed weapon does not stay equipped.
    /// </summary>
    [SerializeField] private List<WeaponEquipEntry> equippedWeapons = new List<WeaponEquipEntry>();

    // アビリティの増強 Lv
    [SerializeField] private List<AbilityLevelEntry> abilityLevels = new List<AbilityLevelEntry>();

    // アウトフィット（unitId → outfitId、未選択=本体外見）。
    [SerializeField] private List<OutfitSelectEntry> outfitSelections = new List<OutfitSelectEntry>();

    // パーティー編成（「編成済み」のフラグと中身）。
    [SerializeField] private bool hasSquad;
    /// <summary>
    /// hasSquad can be true while this list is empty, because SetSquadCount sets the flag even when
    /// it removes the last entry.
    /// </summary>
    [SerializeField] private List<SquadEntry> squad = new List<SquadEntry>();

    // 施設のレベル。
    [SerializeField] private List<FacilityLevelEntry> facilityLevels = new List<FacilityLevelEntry>();

    // 仲間との友好度。unitId → 値。
    [SerializeField] private List<AffectionEntry> affection = new List<AffectionEntry>();

    // ノベル演出の既読と、節目フラグ。
    [SerializeField] private List<string> seenStoryEventIds = new List<string>();
    [SerializeField] private List<string> seenEndingIds = new List<string>();
    [SerializeField] private List<string> storyFlags = new List<string>();

    // 直近の遠征の記録（1 件だけ）。
    [SerializeField] private string lastRaidRunId = "";
    /// <summary>
    /// Stored as an int and cast to RunOutcome in LastRaidOutcome, so zero (the value after
    /// ResetProgress) reads as the enum's zero member.
    /// </summary>
    [SerializeField] private int lastRaidOutcome; // RunOutcome
    /// <summary>
    /// The empty string, not null, means that no ending is pending; PendingEnding also maps a null
    /// field to "".
    /// </summary>
    [SerializeField] private string pendingEnding = ""; // 次の復帰ハブで流す結末 id
    /// <summary>
    /// Holds a TutorialState cast to int and is read back through the TutorialState property.
    /// </summary>
    [SerializeField] private int tutorialState;
    /// <summary>
    /// Bit set with one bit per HomeGuideTopic, built by GuideBit; zero means that no guide has
    /// been marked as seen.
    /// </summary>
    [SerializeField] private int homeGuideSeen;
    [SerializeField] private List<string> seenBattleHintIds = new List<string>();
    /// <summary>
    /// -1 is the "not saved yet" value; the setter and ResetOptionsToDefault never let it go below
    /// -1.
    /// </summary>
    [SerializeField] private int frameRateOption = -1;
    [SerializeField] private int displayModeOption = -1;
    /// <summary>
    /// Stored inverted so that the default false means effects are on; ImpactTimeEffects flips it
    /// on read and on write.
    /// </summary>
    [SerializeField] private bool impactTimeEffectsOff;
    /// <summary>
    /// Raw int that may lie outside the enum range; the BattleUiSize getter clamps it to 0..2 on
    /// every read.
    /// </summary>
    [SerializeField] private int battleUiSize;
    [SerializeField] private List<BondReachEntry> bondReached = new List<BondReachEntry>();
    [SerializeField] private List<string> galleryEndingIds = new List<string>();
    [SerializeField] private List<string> galleryEventIds = new List<string>();

    // unitId → 依頼を放置した回数。
    [SerializeField] private List<RequestNeglectEntry> requestNeglects = new List<RequestNeglectEntry>();

    // 読み終えた掲示の id。
    [SerializeField] private List<string> readHomeMessageIds = new List<string>();

    // 約束の相手。
    [SerializeField] private string promiseUnitId = string.Empty;

    // いま効いている約束の状態。
    [SerializeField] private HomePromiseState promiseState = HomePromiseState.None;

    // 返答を終えた会話の id。
    [SerializeField] private List<string> answeredFriendTalkIds = new List<string>();

    // 仲直りの残り周回。unitId → 周回数。
    [SerializeField] private List<ReconcileCooldownEntry> reconcileCooldowns = new List<ReconcileCooldownEntry>();

    // 累計プレイ秒。
    [SerializeField] private double playSeconds;

    // このセーブデータが最後に保存された時刻（UTC ticks）。
    [SerializeField] private long savedAtUtcTicks;
    /// <summary>
    /// Plain flag with a public getter and setter; ResetProgress sets it back to false.
    /// </summary>
    [SerializeField] private bool sessionEnded;

    // プレイ時間の節目が最後に表示済みだった値。
    [SerializeField] private int playMilestoneShownHours;

    public int Version
    {
        // No validation on either side; any int passes through unchanged.
        get => version;
        set => version = value;
    }

    /// <summary>
    /// Read-only from outside; changes go through AddMetaPoints and TrySpendMetaPoints, which both
    /// refuse to push the balance by a negative amount.
    /// </summary>
    public int MetaPoints => metaPoints;

    /// <summary>
    /// Exposes the live list as read-only, so callers see later unlocks without re-reading, but
    /// cannot add to it directly.
    /// </summary>
    public IReadOnlyList<string> UnlockedBossIds => unlockedBossIds;

    public float BgmVolume
    {
        get => bgmVolume;
        // Clamp01 keeps the stored volume in 0..1; for example, 1.3 is stored as 1 and -0.2 as 0.
        set => bgmVolume = Mathf.Clamp01(value);
    }
    public float SeVolume
    {
        get => seVolume;
        set => seVolume = Mathf.Clamp01(value);
    }
    public int QualityOption
    {
        get => qualityOption;
        // Only the lower bound is enforced: -3 becomes 0, while any large value is stored as
        // given.
        set => qualityOption = Mathf.Max(0, value);
    }

    // フレームレート設定。-1 は未保存。
    public int FrameRateOption
    {
        get => frameRateOption;
        // Clamping at -1 keeps every negative input on the single "unsaved" value; for example, -5
        // is stored as -1.
        set => frameRateOption = Mathf.Max(-1, value);
    }

    // 画面モード: -1=未設定。
    public int DisplayModeOption
    {
        get => displayModeOption;
        // Same rule as FrameRateOption: negative input collapses to -1, meaning "not set".
        set => displayModeOption = Mathf.Max(-1, value);
    }

    public bool ImpactTimeEffects
    {
        // Negation of the stored field, so an untouched save (field false) reports true.
        get => !impactTimeEffectsOff;
        set => impactTimeEffectsOff = !value;
    }

    public BattleUiSize BattleUiSize
    {
        // Reading clamps rather than trusting the stored int; a stored 5 reads as the value 2 and
        // a stored -1 as the value 0, while the field itself is left unchanged.
        get => (BattleUiSize)Mathf.Clamp(battleUiSize, 0, 2);
        // Writes the cast int with no range check; the clamp happens only in the getter.
        set => battleUiSize = (int)value;
    }

    public string LanguageCode
    {
        get => languageCode;
        // Null or empty input falls back to the default code instead of being stored, so
        // languageCode is never left empty through this setter.
        set => languageCode = string.IsNullOrEmpty(value) ? DefaultLanguageCode : value;
    }

    public bool LanguagePicked
    {
        get => languagePicked;
        set => languagePicked = value;
    }

    /// <summary>
    /// Resets the option fields only; languagePicked is left as it is, so a player who already
    /// chose a language is not sent back to the picker.
    /// </summary>
    public void ResetOptionsToDefault()
    {
        bgmVolume = DefaultVolume;
        seVolume = DefaultVolume;
        qualityOption = DefaultQualityOption;
        languageCode = DefaultLanguageCode;
        frameRateOption = -1;
        impactTimeEffectsOff = false;
        displayModeOption = -1;
        battleUiSize = 0;
    }

    /// <summary>進行データ（金・解放・クリア・記録など）があるか。</summary>
    public bool HasProgress =>
        metaPoints > 0 || unitUpgrades.Count > 0 || unlockedBossIds.Count > 0
        || clearedStageIds.Count > 0 || runRecords.Count > 0 || items.Count > 0 || weapons.Count > 0
        || abilityLevels.Count > 0
        || facilityLevels.Count > 0 || affection.Count > 0
        || seenStoryEventIds.Count > 0 || seenEndingIds.Count > 0;

    /// <summary>
    /// Clears progress while keeping options, boss shards, outfit selections and the gallery lists,
    /// so replayable content survives a new game.
    /// </summary>
    public void ResetProgress()
    {
        // Must run before seenEndingIds is cleared: passing null still copies this save's own seen
        // endings into the gallery, which would otherwise be lost.
        MergeGalleryFrom(null);
        metaPoints = 0;
        unitUpgrades.Clear();
        unlockedBossIds.Clear();
        clearedStageIds.Clear();
        runRecords.Clear();
        items.Clear();
        weapons.Clear();
        equippedWeapons.Clear();
        abilityLevels.Clear();
        hasSquad = false;
        squad.Clear();
        facilityLevels.Clear();
        affection.Clear();
        bondReached.Clear();
        seenStoryEventIds.Clear();
        seenEndingIds.Clear();
        storyFlags.Clear();
        lastRaidRunId = "";
        lastRaidOutcome = 0;
        pendingEnding = "";
        tutorialState = 0;
        homeGuideSeen = 0;
        seenBattleHintIds.Clear();
        playSeconds = 0;
        sessionEnded = false;
        requestNeglects.Clear();
        readHomeMessageIds.Clear();
        playMilestoneShownHours = 0;
        // A null unit id makes SetPromise store the state None and an empty id, which clears both
        // promise fields in one call.
        SetPromise(null, HomePromiseState.None);
        answeredFriendTalkIds.Clear();
        reconcileCooldowns.Clear();
    }

    /// <summary>
    /// Zero and negative amounts are ignored, so this method can only raise the balance.
    /// </summary>
    public void AddMetaPoints(int amount)
    {
        if (amount <= 0)
        {
            return;
        }
        metaPoints += amount;
    }

    /// <summary>
    /// 金を支出する（LVUP・購入など）。残高が足りなければ何も変えず false（安全優先: 不正状態を作らない）。
    /// amount が負の場合も false（誤発注で残高を増やさない）。
    /// </summary>
    public bool TrySpendMetaPoints(int amount)
    {
        // Spending zero passes this check and returns true with no change; for example, with 100
        // points, 30 leaves 70, while 120 or -5 returns false and keeps 100.
        if (amount < 0 || amount > metaPoints)
        {
            return false;
        }
        metaPoints -= amount;
        return true;
    }

    /// <summary>
    /// Null or empty ids are never unlocked, whether or not the development flag is on.
    /// </summary>
    public bool IsBossUnlocked(string bossId)
    {
        // 開発用の全キャラ解放。
        if (!string.IsNullOrEmpty(bossId) && DevUnlock.AllCharacters)
        {
            return true;
        }
        return !string.IsNullOrEmpty(bossId) && unlockedBossIds.Contains(bossId);
    }

    /// <summary>
    /// Returns true only when a new id was appended; a duplicate or empty id leaves the list
    /// unchanged and returns false.
    /// </summary>
    public bool AddUnlockedBoss(string bossId)
    {
        if (string.IsNullOrEmpty(bossId) || unlockedBossIds.Contains(bossId))
        {
            return false;
        }
        unlockedBossIds.Add(bossId);
        return true;
    }

    public IReadOnlyList<UnitUpgradeEntry> UnitUpgrades => unitUpgrades;

    public IReadOnlyList<string> ClearedStageIds => clearedStageIds;

    public bool IsStageCleared(string stageId)
    {
        // Empty ids are treated as not cleared rather than being looked up.
        return !string.IsNullOrEmpty(stageId) && clearedStageIds.Contains(stageId);
    }

    public bool AddClearedStage(string stageId)
    {
        // Keeps clearedStageIds free of duplicates, so its count equals the number of distinct
        // stages cleared.
        if (string.IsNullOrEmpty(stageId) || clearedStageIds.Contains(stageId))
        {
            return false;
        }
        clearedStageIds.Add(stageId);
        return true;
    }

    /// <summary>
    /// Linear scan that skips null rows and returns the first match, or null when none is found; it
    /// never creates a row.
    /// </summary>
    public UnitUpgradeEntry FindUpgrade(string unitId)
    {
        for (int i = 0; i < unitUpgrades.Count; i++)
        {
            if (unitUpgrades[i] != null && unitUpgrades[i].UnitId == unitId)
            {
                return unitUpgrades[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Callers can mutate the returned entry directly, because it is the same object held in
    /// unitUpgrades.
    /// </summary>
    public UnitUpgradeEntry GetOrCreateUpgrade(string unitId)
    {
        UnitUpgradeEntry found = FindUpgrade(unitId);
        if (found != null)
        {
            return found;
        }
        // No id check happens here, so whatever id is passed, including null or empty, gets its
        // own row.
        UnitUpgradeEntry entry = new UnitUpgradeEntry(unitId);
        unitUpgrades.Add(entry);
        return entry;
    }

    public IReadOnlyList<RequestNeglectEntry> RequestNeglects => requestNeglects;

    /// <summary>
    /// Returns the stored entry itself, or null when none is found; the id is compared with == and
    /// not checked for emptiness.
    /// </summary>
    public RequestNeglectEntry FindRequestNeglect(string unitId)
    {
        foreach (RequestNeglectEntry entry in requestNeglects)
        {
            if (entry != null && entry.UnitId == unitId)
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Same find-or-append pattern as GetOrCreateUpgrade, adding a new counter row on a unit's
    /// first neglect.
    /// </summary>
    public RequestNeglectEntry GetOrCreateRequestNeglect(string unitId)
    {
        RequestNeglectEntry found = FindRequestNeglect(unitId);
        if (found != null)
        {
            return found;
        }
        RequestNeglectEntry entry = new RequestNeglectEntry(unitId);
        requestNeglects.Add(entry);
        return entry;
    }

    public bool RemoveRequestNeglect(string unitId)
    {
        // Also drops any null rows on the way, so the result is true whenever at least one row
        // (matching or null) was removed.
        return requestNeglects.RemoveAll(entry => entry == null || entry.UnitId == unitId) > 0;
    }

    public int ClearRequestNeglects()
    {
        // The returned count is how many rows were dropped, null rows included; zero means that
        // the list was already empty.
        int before = requestNeglects.Count;
        requestNeglects.Clear();
        return before;
    }

    public bool HasReadHomeMessage(string talkId)
    {
        // Empty ids always read as unread.
        return !string.IsNullOrEmpty(talkId) && readHomeMessageIds.Contains(talkId);
    }

    public void MarkHomeMessageRead(string talkId)
    {
        // Marking is idempotent: a repeat id or an empty id returns without changes.
        if (string.IsNullOrEmpty(talkId) || readHomeMessageIds.Contains(talkId))
        {
            return;
        }
        readHomeMessageIds.Add(talkId);
    }

    public int ClearHomeMessagesRead()
    {
        int before = readHomeMessageIds.Count;
        readHomeMessageIds.Clear();
        return before;
    }

    public int PlayMilestoneShownHours => playMilestoneShownHours;

    /// <summary>節目の表示を済ませた。hours は「節目の値」そのもの。</summary>
    public void MarkPlayMilestoneShown(int hours)
    {
        // Only ever raises the value; for example, with 10 shown, marking 5 keeps 10 and marking
        // 20 stores 20.
        playMilestoneShownHours = Mathf.Max(playMilestoneShownHours, hours);
    }

    /// <summary>
    /// The stored id is hidden while the state is None, so callers never see a leftover id without
    /// an active promise.
    /// </summary>
    public string PromiseUnitId => promiseState == HomePromiseState.None ? string.Empty : promiseUnitId;

    public HomePromiseState PromiseState => promiseState;

    /// <summary>
    /// Passing a null or empty id forces the state to None whatever state was given, and a None
    /// state always stores an empty id; those are the only ways a promise ends.
    /// </summary>
    public void SetPromise(string unitId, HomePromiseState state)
    {
        promiseState = string.IsNullOrEmpty(unitId) ? HomePromiseState.None : state;
        promiseUnitId = promiseState == HomePromiseState.None ? string.Empty : unitId;
    }

    /// <summary>この unit が約束相手として待機中か。</summary>
    public bool IsPromiseWaiting(string unitId)
    {
        // True only when all three hold: the state is Waiting, the id is non-empty, and it matches
        // the stored partner.
        return promiseState == HomePromiseState.Waiting
            && !string.IsNullOrEmpty(unitId)
            && promiseUnitId == unitId;
    }

    public bool HasAnsweredFriendTalk(string talkId)
    {
        return !string.IsNullOrEmpty(talkId) && answeredFriendTalkIds.Contains(talkId);
    }

    public void MarkFriendTalkAnswered(string talkId)
    {
        // Like the other seen-id lists, this one stays free of duplicates and empty ids.
        if (string.IsNullOrEmpty(talkId) || answeredFriendTalkIds.Contains(talkId))
        {
            return;
        }
        answeredFriendTalkIds.Add(talkId);
    }

    public bool IsReconcileCoolingDown(string unitId)
    {
        // A row that somehow has RaidsLeft at zero or below does not count, even before
        // TickReconcileCooldowns removes it.
        return reconcileCooldowns.Exists(entry => entry != null && entry.UnitId == unitId && entry.RaidsLeft > 0);
    }

    public void SetReconcileCooldown(string unitId, int raids)
    {
        if (string.IsNullOrEmpty(unitId))
        {
            return;
        }
        // Any earlier row for the unit is removed first, so each unit has at most one cooldown
        // row; a raids value of zero or less therefore just cancels the cooldown.
        reconcileCooldowns.RemoveAll(entry => entry == null || entry.UnitId == unitId);
        if (raids > 0)
        {
            reconcileCooldowns.Add(new ReconcileCooldownEntry(unitId, raids));
        }
    }

    /// <summary>残り周回を 1 減らし、0 以下になったものを外す。</summary>
    public void TickReconcileCooldowns()
    {
        // Decrements every non-null row before pruning; for example, a row at 2 becomes 1 and
        // stays, while a row at 1 becomes 0 and is removed by the next line.
        foreach (ReconcileCooldownEntry entry in reconcileCooldowns)
        {
            if (entry != null)
            {
                entry.RaidsLeft--;
            }
        }
        // The pruning runs after the loop because removing rows from a list while enumerating it
        // with foreach throws.
        reconcileCooldowns.RemoveAll(entry => entry == null || entry.RaidsLeft <= 0);
    }

    public int ClearReconcileCooldowns()
    {
        // Returns the number of rows removed, which callers can show or log.
        int before = reconcileCooldowns.Count;
        reconcileCooldowns.Clear();
        return before;
    }

    public int ClearFriendTalksAnswered()
    {
        int before = answeredFriendTalkIds.Count;
        answeredFriendTalkIds.Clear();
        return before;
    }

    public bool SessionEnded
    {
        get => sessionEnded;
        set => sessionEnded = value;
    }

    public bool IsEndingInGallery(string endingId)
    {
        // Checks both lists, so an ending counts as in the gallery as soon as it is seen, even
        // before any merge copies it into galleryEndingIds.
        return !string.IsNullOrEmpty(endingId)
            && (galleryEndingIds.Contains(endingId) || seenEndingIds.Contains(endingId));
    }

    public bool IsEventInGallery(string eventId)
    {
        // Only galleryEventIds is consulted; seenStoryEventIds does not make an event count as
        // being in the gallery.
        return !string.IsNullOrEmpty(eventId) && galleryEventIds.Contains(eventId);
    }

    public void AddEndingToGallery(string endingId)
    {
        // Duplicates are skipped here, which lets MergeGalleryFrom feed overlapping lists through
        // this method without creating repeats.
        if (string.IsNullOrEmpty(endingId) || galleryEndingIds.Contains(endingId))
        {
            return;
        }
        galleryEndingIds.Add(endingId);
    }

    public void AddEventToGallery(string eventId)
    {
        if (string.IsNullOrEmpty(eventId) || galleryEventIds.Contains(eventId))
        {
            return;
        }
        galleryEventIds.Add(eventId);
    }

    /// <summary>他のセーブと自身の既読結末・イベントをギャラリーへ取り込む。</summary>
    public void MergeGalleryFrom(SaveData other)
    {
        // A null source skips the copy from the other save, but this save's own seen endings are
        // still folded in by the loop below.
        if (other != null)
        {
            foreach (string id in other.galleryEndingIds)
            {
                AddEndingToGallery(id);
            }
            foreach (string id in other.seenEndingIds)
            {
                AddEndingToGallery(id);
            }
            foreach (string id in other.galleryEventIds)
            {
                AddEventToGallery(id);
            }
        }
        // Copies this save's seen endings into galleryEndingIds so they stay in the gallery after
        // ResetProgress clears seenEndingIds.
        foreach (string id in seenEndingIds)
        {
            AddEndingToGallery(id);
        }
    }

    public double PlaySeconds => playSeconds;

    public void AddPlaySeconds(float seconds)
    {
        // Zero, negative and NaN deltas are skipped, so the total never decreases; the float is
        // added into a double.
        if (seconds > 0f)
        {
            playSeconds += seconds;
        }
    }

    public long SavedAtUtcTicks => savedAtUtcTicks;

    public void MarkSavedNow()
    {
        // DateTime.UtcNow.Ticks counts 100-nanosecond intervals, so two saves can be ordered by
        // comparing this value.
        savedAtUtcTicks = System.DateTime.UtcNow.Ticks;
    }

    public void CopyOptionsFrom(SaveData other)
    {
        // A null source leaves every option unchanged.
        if (other == null)
        {
            return;
        }
        // Assigns the fields directly, so the setters' clamps do not run and the values are copied
        // exactly as the other save stores them.
        bgmVolume = other.bgmVolume;
        seVolume = other.seVolume;
        qualityOption = other.qualityOption;
        languageCode = other.languageCode;
        // Copied even though ResetOptionsToDefault leaves it alone, so the language choice travels
        // together with the other options.
        languagePicked = other.languagePicked;
        frameRateOption = other.frameRateOption;
        impactTimeEffectsOff = other.impactTimeEffectsOff;
        displayModeOption = other.displayModeOption;
        battleUiSize = other.battleUiSize;
    }

    /// <summary>
    /// いま一番懐いている仲間（unitId）と友好度（value）。誰とも関係が無ければ ("", 0)。
    /// </summary>
    public string GetTopAffectionUnitId(out int value)
    {
        // Starting from 0 means that only strictly positive values can win, so a list holding only
        // zero or negative rows returns ("", 0).
        string topId = "";
        value = 0;
        foreach (AffectionEntry entry in affection)
        {
            // Strict > keeps the earlier row on ties; for example, rows A=5, B=8, C=8 return B
            // with value 8.
            if (entry != null && entry.Value > value)
            {
                value = entry.Value;
                topId = entry.UnitId;
            }
        }
        return topId;
    }

    public IReadOnlyList<AffectionEntry> AffectionEntries => affection;

    /// <summary>unit の友好度。未設定は 0。</summary>
    public int GetAffection(string unitId)
    {
        // Returns the first matching row's value; units without a row read as 0.
        foreach (AffectionEntry entry in affection)
        {
            if (entry != null && entry.UnitId == unitId)
            {
                return entry.Value;
            }
        }
        return 0;
    }

    /// <summary>
    /// unit の友好度を設定する。0 なら行を外す。
    /// </summary>
    public void SetAffection(string unitId, int value)
    {
        // Empty ids are ignored rather than stored.
        if (string.IsNullOrEmpty(unitId))
        {
            return;
        }
        for (int i = 0; i < affection.Count; i++)
        {
            AffectionEntry entry = affection[i];
            if (entry != null && entry.UnitId == unitId)
            {
                // A value of 0 removes the row, so 0 is never stored; negative values are kept as
                // rows.
                if (value == 0)
                {
                    affection.RemoveAt(i);
                }
                else
                {
                    entry.Value = value;
                }
                // Returns right after the first match, so RemoveAt inside the loop does not
                // disturb the iteration.
                return;
            }
        }
        // Setting 0 for a unit that has no row adds nothing, which keeps the list free of zero
        // rows.
        if (value != 0)
        {
            AffectionEntry added = new AffectionEntry(unitId);
            added.Value = value;
            affection.Add(added);
        }
    }

    /// <summary>GD-D008: 演出済み絆段（-1 = 未演出）。</summary>
    public int GetBondReached(string unitId)
    {
        // Returns -1 for units with no row, which is below any stage that RaiseBondReached stores
        // for an existing row.
        foreach (BondReachEntry entry in bondReached)
        {
            if (entry != null && entry.UnitId == unitId)
            {
                return entry.Stage;
            }
        }
        return -1;
    }

    /// <summary>GD-D008: 演出済み絆段を上げる（下げない）。上がったら true。</summary>
    public bool RaiseBondReached(string unitId, int stage)
    {
        if (string.IsNullOrEmpty(unitId))
        {
            return false;
        }
        foreach (BondReachEntry entry in bondReached)
        {
            if (entry != null && entry.UnitId == unitId)
            {
                // Equal or lower stages are refused, so the stored stage never decreases; for
                // example, stored 2 with input 2 returns false and input 3 returns true.
                if (stage <= entry.Stage)
                {
                    return false;
                }
                entry.Stage = stage;
                return true;
            }
        }
        // A unit seen for the first time gets a row with the given stage, and the call returns
        // true without comparing it to -1.
        bondReached.Add(new BondReachEntry(unitId, stage));
        return true;
    }

    /// <summary>
    /// Drops every stage row, so GetBondReached reads -1 for all units afterwards.
    /// </summary>
    public void ClearBondReached()
    {
        bondReached.Clear();
    }

    public bool HasSeenStoryEvent(string eventId)
    {
        return !string.IsNullOrEmpty(eventId) && seenStoryEventIds.Contains(eventId);
    }

    public bool AddSeenStoryEvent(string eventId)
    {
        if (string.IsNullOrEmpty(eventId) || seenStoryEventIds.Contains(eventId))
        {
            return false;
        }
        seenStoryEventIds.Add(eventId);
        return true;
    }

    public void ClearStoryEventsForDev()
    {
        // Clears the story flags together with the seen events, while seenEndingIds and the
        // gallery lists stay.
        seenStoryEventIds.Clear();
        storyFlags.Clear();
    }

    public bool HasSeenEnding(string endingId)
    {
        return !string.IsNullOrEmpty(endingId) && seenEndingIds.Contains(endingId);
    }

    public bool AddSeenEnding(string endingId)
    {
        // Returns true only on first sight, so callers can run one-time reactions off the result.
        if (string.IsNullOrEmpty(endingId) || seenEndingIds.Contains(endingId))
        {
            return false;
        }
        seenEndingIds.Add(endingId);
        return true;
    }

    public bool HasStoryFlag(string flag)
    {
        return !string.IsNullOrEmpty(flag) && storyFlags.Contains(flag);
    }

    public bool SetStoryFlag(string flag, bool on)
    {
        // The comparison with on returns false when the flag already has the requested state, so
        // true always means the list changed.
        if (string.IsNullOrEmpty(flag) || storyFlags.Contains(flag) == on)
        {
            return false;
        }
        if (on)
        {
            storyFlags.Add(flag);
        }
        else
        {
            storyFlags.Remove(flag);
        }
        return true;
    }

    /// <summary>直近の遠征 runId。記録が無ければ ""。</summary>
    public string LastRaidRunId => lastRaidRunId ?? "";

    public RunOutcome LastRaidOutcome => (RunOutcome)lastRaidOutcome;

    public void SetLastRaid(string runId, RunOutcome outcome)
    {
        // Null becomes "", matching what the getter returns and what ResetProgress stores.
        lastRaidRunId = runId ?? "";
        lastRaidOutcome = (int)outcome;
    }

    /// <summary>次の復帰ハブで流す結末。未設定は ""。</summary>
    public string PendingEnding => pendingEnding ?? "";

    public void SetPendingEnding(string endingId)
    {
        pendingEnding = endingId ?? "";
    }

    /// <summary>
    /// An out-of-range topic maps to mask 0, so it always reads as not seen.
    /// </summary>
    public bool IsHomeGuideSeen(HomeGuideTopic topic) => (homeGuideSeen & GuideBit(topic)) != 0;

    /// <summary>
    /// OR-ing in the bit leaves the other topics' bits unchanged; an out-of-range topic ORs in 0
    /// and changes nothing.
    /// </summary>
    public void MarkHomeGuideSeen(HomeGuideTopic topic) => homeGuideSeen |= GuideBit(topic);

    /// <summary>テスト用: 一度だけ表示のガイドを再び表示状態に戻す。</summary>
    public void ClearHomeGuideSeen(HomeGuideTopic topic) => homeGuideSeen &= ~GuideBit(topic);

    public bool HasSeenBattleHint(string hintId)
    {
        return !string.IsNullOrEmpty(hintId) && seenBattleHintIds.Contains(hintId);
    }

    /// <summary>
    /// Returns true on the first mark only, so a hint can be shown once by checking the result.
    /// </summary>
    public bool MarkBattleHintSeen(string hintId)
    {
        if (string.IsNullOrEmpty(hintId) || seenBattleHintIds.Contains(hintId))
        {
            return false;
        }
        seenBattleHintIds.Add(hintId);
        return true;
    }

    public int ClearBattleHintsForDev()
    {
        // Reports how many ids were removed.
        int cleared = seenBattleHintIds.Count;
        seenBattleHintIds.Clear();
        return cleared;
    }

    private static int GuideBit(HomeGuideTopic topic)
    {
        // Limited to indexes 0..30 so that the shift never reaches the sign bit of the int; for
        // example, index 3 gives 8, while 31 or a negative index gives 0.
        int index = (int)topic;
        if (index < 0 || index >= 31)
        {
            return 0;
        }
        return 1 << index;
    }

    /// <summary>施設のレベル（未着手なら 0）。</summary>
    public int GetFacilityLevel(string facilityId)
    {
        // Returns the first matching row's level, or 0 when the facility has no row.
        foreach (FacilityLevelEntry entry in facilityLevels)
        {
            if (entry != null && entry.FacilityId == facilityId)
            {
                return entry.Level;
            }
        }
        return 0;
    }

    /// <summary>
    /// 施設のレベルを入れ替える。0 への更新も行として残す。
    /// </summary>
    public void SetFacilityLevel(string facilityId, int level)
    {
        // Empty ids are ignored.
        if (string.IsNullOrEmpty(facilityId))
        {
            return;
        }
        foreach (FacilityLevelEntry entry in facilityLevels)
        {
            if (entry != null && entry.FacilityId == facilityId)
            {
                // Unlike SetAffection, the row is kept even when level is 0, and the level is
                // stored without a range check.
                entry.Level = level;
                return;
            }
        }
        FacilityLevelEntry added = new FacilityLevelEntry(facilityId);
        added.Level = level;
        facilityLevels.Add(added);
    }

    /// <summary>編成が確定済みか。</summary>
    public bool HasSquad => hasSquad;

    /// <summary>編成の中身（unitId → 数）。編成していない Unit は数に含まれない。</summary>
    public IReadOnlyList<SquadEntry> Squad => squad;

    /// <summary>unit の編成数（編成外なら 0）。</summary>
    public int GetSquadCount(string unitId)
    {
        // Units not in the squad read as 0, the same value that SetSquadCount treats as removal.
        foreach (SquadEntry entry in squad)
        {
            if (entry != null && entry.UnitId == unitId)
            {
                return entry.Count;
            }
        }
        return 0;
    }

    /// <summary>unit の編成数を入れ替える（0 以下は編成から外す）。</summary>
    public void SetSquadCount(string unitId, int count)
    {
        if (string.IsNullOrEmpty(unitId))
        {
            return;
        }
        // The flag is raised before any checks on count, so even a call that only removes a unit
        // marks the squad as set.
        hasSquad = true;
        for (int i = 0; i < squad.Count; i++)
        {
            if (squad[i] != null && squad[i].UnitId == unitId)
            {
                // A count of zero or less removes the row instead of storing it, so the list only
                // ever gains positive counts through this method.
                if (count <= 0)
                {
                    squad.RemoveAt(i);
                }
                else
                {
                    squad[i].Count = count;
                }
                return;
            }
        }
        // A non-positive count for a unit that has no row adds nothing.
        if (count > 0)
        {
            SquadEntry added = new SquadEntry(unitId);
            added.Count = count;
            squad.Add(added);
        }
    }

    /// <summary>チュートリアルの進み。</summary>
    public TutorialState TutorialState
    {
        // Direct cast with no range check; ResetProgress writes 0, which reads as the enum's zero
        // member.
        get => (TutorialState)tutorialState;
        set => tutorialState = (int)value;
    }

    /// <summary>
    /// unit のアウトフィット（未選択は null = 本体外見）。
    /// </summary>
    public string GetOutfitId(string unitId)
    {
        for (int i = 0; i < outfitSelections.Count; i++)
        {
            if (outfitSelections[i] != null && outfitSelections[i].UnitId == unitId)
            {
                // An empty stored outfit id is reported as null, so callers only have to test for
                // null to show the base look.
                return string.IsNullOrEmpty(outfitSelections[i].OutfitId) ? null : outfitSelections[i].OutfitId;
            }
        }
        return null;
    }

    /// <summary>
    /// unit のアウトフィットを設定（null / 空で本体外見に戻す）。
    /// </summary>
    public void SetOutfitId(string unitId, string outfitId)
    {
        // Walks backwards so that RemoveAt does not skip the next element; null rows are dropped
        // along the way.
        for (int i = outfitSelections.Count - 1; i >= 0; i--)
        {
            if (outfitSelections[i] == null || outfitSelections[i].UnitId == unitId)
            {
                outfitSelections.RemoveAt(i);
            }
        }
        // The old row is gone by now, so an empty outfit id resets the unit to its base look and a
        // non-empty one leaves exactly one row for it.
        if (!string.IsNullOrEmpty(unitId) && !string.IsNullOrEmpty(outfitId))
        {
            outfitSelections.Add(new OutfitSelectEntry(unitId, outfitId));
        }
    }

    /// <summary>アビリティの増強 Lv（未所持は 1）。</summary>
    public int GetAbilityLevel(string abilityId)
    {
        // The fallback is 1, not 0, so an ability with no row behaves as level 1.
        for (int i = 0; i < abilityLevels.Count; i++)
        {
            if (abilityLevels[i] != null && abilityLevels[i].AbilityId == abilityId)
            {
                return abilityLevels[i].Level;
            }
        }
        return 1;
    }

    public void SetAbilityLevel(string abilityId, int level)
    {
        if (string.IsNullOrEmpty(abilityId))
        {
            return;
        }
        for (int i = 0; i < abilityLevels.Count; i++)
        {
            if (abilityLevels[i] != null && abilityLevels[i].AbilityId == abilityId)
            {
                // The level is stored as given, with no clamp, even when it is 0 or below.
                abilityLevels[i].Level = level;
                return;
            }
        }
        AbilityLevelEntry added = new AbilityLevelEntry(abilityId);
        added.Level = level;
        abilityLevels.Add(added);
    }

    public IReadOnlyList<WeaponInstance> Weapons => weapons;

    public IReadOnlyList<WeaponEquipEntry> EquippedWeapons => equippedWeapons;

    public bool AddWeapon(WeaponInstance weapon)
    {
        // Weapons are keyed by Uid: a null weapon, an empty uid or a uid that is already present
        // is refused with false.
        if (weapon == null || string.IsNullOrEmpty(weapon.Uid) || FindWeapon(weapon.Uid) != null)
        {
            return false;
        }
        weapons.Add(weapon);
        return true;
    }

    public WeaponInstance FindWeapon(string uid)
    {
        for (int i = 0; i < weapons.Count; i++)
        {
            if (weapons[i] != null && weapons[i].Uid == uid)
            {
                return weapons[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Looks up the index first so that the equip cleanup below only runs when a weapon was
    /// actually removed.
    /// </summary>
    public bool RemoveWeapon(string uid)
    {
        int index = -1;
        for (int i = 0; i < weapons.Count; i++)
        {
            if (weapons[i] != null && weapons[i].Uid == uid)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
        {
            return false;
        }
        weapons.RemoveAt(index);
        // 装備中だったら外す。
        for (int i = equippedWeapons.Count - 1; i >= 0; i--)
        {
            if (equippedWeapons[i] != null && equippedWeapons[i].WeaponUid == uid)
            {
                equippedWeapons.RemoveAt(i);
            }
        }
        return true;
    }

    public string GetEquippedWeaponUid(string unitId)
    {
        for (int i = 0; i < equippedWeapons.Count; i++)
        {
            if (equippedWeapons[i] != null && equippedWeapons[i].UnitId == unitId)
            {
                // An empty stored uid is reported as null, the same value as "nothing equipped".
                return string.IsNullOrEmpty(equippedWeapons[i].WeaponUid) ? null : equippedWeapons[i].WeaponUid;
            }
        }
        return null;
    }

    /// <summary>
    /// unit の武器装備。weaponUid が空か null なら '外す'。
    /// </summary>
    public void SetEquippedWeapon(string unitId, string weaponUid)
    {
        // Clears this unit's current row and any null rows first, so re-equipping replaces rather
        // than duplicates.
        for (int i = equippedWeapons.Count - 1; i >= 0; i--)
        {
            if (equippedWeapons[i] == null || equippedWeapons[i].UnitId == unitId)
            {
                equippedWeapons.RemoveAt(i);
            }
        }
        // Null or empty uid only unequips; otherwise the uid is recorded as given, without
        // checking that it is in weapons.
        if (!string.IsNullOrEmpty(weaponUid))
        {
            equippedWeapons.Add(new WeaponEquipEntry(unitId, weaponUid));
        }
    }

    public IReadOnlyList<ItemStackEntry> Items => items;

    public int GetItemCount(string itemId)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] != null && items[i].ItemId == itemId)
            {
                // Returns the first matching row's count; items without a row read as 0.
                return items[i].Count;
            }
        }
        return 0;
    }

    /// <summary>アイテムを増やす。新しい所持数を返す。amount が負なら増やさない。</summary>
    public int AddItem(string itemId, int amount)
    {
        if (string.IsNullOrEmpty(itemId))
        {
            return 0;
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] != null && items[i].ItemId == itemId)
            {
                // Negative amounts add 0, so a count of 3 with amount -2 stays 3 and returns 3.
                items[i].Count = items[i].Count + Mathf.Max(0, amount);
                return items[i].Count;
            }
        }
        // A first add creates a row even when the amount is 0 or negative, leaving a stack with
        // count 0.
        ItemStackEntry added = new ItemStackEntry(itemId);
        added.Count = Mathf.Max(0, amount);
        items.Add(added);
        return added.Count;
    }

    /// <summary>所持数を減らす（足りなければ何も変えず false を返す）。</summary>
    public bool TrySpendItem(string itemId, int amount)
    {
        if (string.IsNullOrEmpty(itemId) || amount <= 0)
        {
            // A non-positive amount returns true without touching anything; an empty id with a
            // positive amount returns false.
            return amount <= 0;
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] != null && items[i].ItemId == itemId)
            {
                // A short stack is left untouched; for example, 3 owned and 5 requested returns
                // false, while 5 requested from 7 leaves 2.
                if (items[i].Count < amount)
                {
                    return false;
                }
                // A stack spent down to 0 keeps its row instead of being removed.
                items[i].Count = items[i].Count - amount;
                return true;
            }
        }
        // An item with no row cannot be spent, so a positive amount returns false.
        return false;
    }

    /// <summary>全記録の中で最も深く到達したウェーブ。記録がなければ 0。</summary>
    public int GetHighestBestWaveOfAllRuns()
    {
        int best = 0;
        for (int i = 0; i < runRecords.Count; i++)
        {
            if (runRecords[i] != null)
            {
                // Takes the maximum over each record's own best wave, so a save with no records
                // returns 0.
                best = Mathf.Max(best, runRecords[i].GetHighestBestWave());
            }
        }
        return best;
    }

    public int GetTotalExtractedCount()
    {
        int total = 0;
        for (int i = 0; i < runRecords.Count; i++)
        {
            if (runRecords[i] != null)
            {
                // Sums over all records; each record counts its own extractions.
                total += runRecords[i].ExtractedCount;
            }
        }
        return total;
    }

    /// <summary>
    /// Lookup only; unlike the Report and Set methods below, it never creates a record.
    /// </summary>
    public RunRecordEntry GetRunRecord(string runId)
    {
        for (int i = 0; i < runRecords.Count; i++)
        {
            if (runRecords[i] != null && runRecords[i].RunId == runId)
            {
                return runRecords[i];
            }
        }
        return null;
    }

    /// <summary>
    /// その難易度が解放済みか。0 は常に解放。1 以上は Lv(n-1) を一度でも完了していれば解放。
    /// </summary>
    public bool IsDifficultyUnlocked(string runId, int difficulty)
    {
        // Difficulty 0 and any negative value count as unlocked before the trial check, so trial
        // players can still start the base difficulty.
        if (difficulty <= 0)
        {
            return true;
        }
        // 体験版では難易度を解放しない。
        if (TrialMode.IsTrial)
        {
            return false;
        }
        RunRecordEntry record = GetRunRecord(runId);
        // For example, difficulty 2 is unlocked only if the record shows at least one completion
        // at difficulty 1; a missing record keeps every difficulty from 1 upward locked.
        return record != null && record.GetCompletedCount(difficulty - 1) > 0;
    }

    /// <summary>
    /// 最後に選んだ難易度。記録がないか、その難易度がロック中なら 0。
    /// </summary>
    public int GetSelectedDifficulty(string runId)
    {
        RunRecordEntry record = GetRunRecord(runId);
        int candidate = record != null ? record.SelectedDifficulty : 0;
        // A stored choice that is locked now, for example in trial mode, falls back to 0 without
        // rewriting the record.
        return IsDifficultyUnlocked(runId, candidate) ? candidate : 0;
    }

    /// <summary>選んだ難易度を記録する（選択中のみ書く。完了記録は ReportRun）。</summary>
    public void SetSelectedDifficulty(string runId, int difficulty)
    {
        if (string.IsNullOrEmpty(runId))
        {
            return;
        }
        // Creates the record on first use, so choosing a difficulty alone is enough to start a
        // record for that run.
        RunRecordEntry record = GetRunRecord(runId);
        if (record == null)
        {
            record = new RunRecordEntry(runId);
            runRecords.Add(record);
        }
        record.SelectedDifficulty = difficulty;
    }

    public void ReportRun(string runId, int reachedWave, bool completed, int difficulty = 0)
    {
        if (string.IsNullOrEmpty(runId))
        {
            return;
        }
        // Same find-or-create step as SetSelectedDifficulty, so the first report for a run id
        // starts its record.
        RunRecordEntry record = GetRunRecord(runId);
        if (record == null)
        {
            record = new RunRecordEntry(runId);
            runRecords.Add(record);
        }
        // The wave, completion and difficulty bookkeeping all happens inside
        // RunRecordEntry.Report.
        record.Report(reachedWave, completed, difficulty);
    }

    /// <summary>撃破スコアのベストを返す（未記録は 0）。</summary>
    public int GetBestKillScore(string runId)
    {
        RunRecordEntry record = GetRunRecord(runId);
        return record == null ? 0 : record.BestKillScore;
    }

    /// <summary>撃破スコアのベストを記録する。</summary>
    public bool ReportKillScore(string runId, int killScore)
    {
        // Non-positive scores return false before any record is created, so they never add an
        // empty record.
        if (string.IsNullOrEmpty(runId) || killScore <= 0)
        {
            return false;
        }
        RunRecordEntry record = GetRunRecord(runId);
        if (record == null)
        {
            record = new RunRecordEntry(runId);
            runRecords.Add(record);
        }
        // The result comes from the record's own ReportKillScore.
        return record.ReportKillScore(killScore);
    }

    public int GetExtractedCount(string runId)
    {
        RunRecordEntry record = GetRunRecord(runId);
        return record == null ? 0 : record.ExtractedCount;
    }

    public void ReportExtraction(string runId)
    {
        if (string.IsNullOrEmpty(runId))
        {
            return;
        }
        // Creates the record if needed before counting, so an extraction on an unseen run id is
        // not lost.
        RunRecordEntry record = GetRunRecord(runId);
        if (record == null)
        {
            record = new RunRecordEntry(runId);
            runRecords.Add(record);
        }
        record.AddExtraction();
    }

    public void BackfillRunExtractions()
    {
        for (int i = 0; i < runRecords.Count; i++)
        {
            // Each non-null record derives its extraction count from its completions; null rows
            // are skipped.
            if (runRecords[i] != null)
            {
                runRecords[i].BackfillExtractionsFromCompletions();
            }
        }
    }

    public int GetBossShards(string bossId)
    {
        for (int i = 0; i < bossShards.Count; i++)
        {
            if (bossShards[i] != null && bossShards[i].BossId == bossId)
            {
                return bossShards[i].Count;
            }
        }
        // Bosses with no row read as 0 shards.
        return 0;
    }

    /// <summary>ボスの継承素材を増やす。新しい所持数を返す。</summary>
    public int AddBossShards(string bossId, int amount)
    {
        if (string.IsNullOrEmpty(bossId))
        {
            return 0;
        }
        for (int i = 0; i < bossShards.Count; i++)
        {
            if (bossShards[i] != null && bossShards[i].BossId == bossId)
            {
                // As with AddItem, a negative amount adds nothing, and the current count is
                // returned unchanged.
                bossShards[i].Count = bossShards[i].Count + Mathf.Max(0, amount);
                return bossShards[i].Count;
            }
        }
        // The first add for a boss creates its row, even with a count of 0 when the amount is 0 or
        // negative.
        BossShardEntry added = new BossShardEntry(bossId);
        added.Count = Mathf.Max(0, amount);
        bossShards.Add(added);
        return added.Count;
    }
}
