/*
 * Turns raid events into rewards. While enabled, it listens to the game event hub and adds wave
 * loot, boss shards and item or weapon drops to the run's unsecured pools. It also moves items to
 * safety on request and settles everything when the game ends. Every handler first checks that a
 * raid is active and settlement has not happened, so events outside a raid or after the end are
 * ignored. HandleGameEnded decides what is carried home, writes records and save data, and raises
 * the summary for the result screen.
 */
using System.Collections.Generic;
using UnityEngine;

public class RunRewardTracker : MonoBehaviour
{
    /// <summary>
    /// このウェーブでボスが倒れたかどうか。ウェーブクリア時の物資の計算に使う。
    /// </summary>
    private bool bossDefeatedThisWave;
    /// <summary>
    /// Set by HandleGameEnded and never cleared here, so one tracker settles at most one run and
    /// ignores everything afterwards.
    /// </summary>
    private bool isFinalized;

    /// <summary>
    /// Subscriptions start from OnEnable as soon as the component is added to the new active
    /// GameObject.
    /// </summary>
    public static RunRewardTracker Create()
    {
        GameObject tracker = new GameObject("RunRewardTracker");
        return tracker.AddComponent<RunRewardTracker>();
    }

    /// <summary>
    /// Every subscription here needs a matching removal in OnDisable, or a destroyed tracker stays
    /// attached to the static events.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnWaveCleared += HandleWaveCleared;
        GameEvents.OnBossDefeated += HandleBossDefeated;
        GameEvents.OnRetreatDecided += HandleRetreatDecided;
        GameEvents.OnRunItemSecureRequested += HandleSecureRequested;
        GameEvents.OnRunWeaponSecureRequested += HandleWeaponSecureRequested;
        GameEvents.OnGameEnded += HandleGameEnded;
        // 賞金首はレイド専用のイベントなので、ここ（RunRewardTracker）で受ける。
        // レイドの外では RunState.IsActive が偽なので何も起きない。
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnRunBountyHitHeadquarters += HandleBountyHitHeadquarters;
        GameEvents.OnRunBlackMarketClosed += HandleBlackMarketClosed;
        GameEvents.OnRunCardChosen += HandleRunCardChosen;
    }

    private void OnDisable()
    {
        GameEvents.OnWaveCleared -= HandleWaveCleared;
        GameEvents.OnBossDefeated -= HandleBossDefeated;
        GameEvents.OnRetreatDecided -= HandleRetreatDecided;
        GameEvents.OnRunItemSecureRequested -= HandleSecureRequested;
        GameEvents.OnRunWeaponSecureRequested -= HandleWeaponSecureRequested;
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnRunBountyHitHeadquarters -= HandleBountyHitHeadquarters;
        GameEvents.OnRunBlackMarketClosed -= HandleBlackMarketClosed;
        GameEvents.OnRunCardChosen -= HandleRunCardChosen;
    }

    /// <summary>カードを拾わずに抜けたら、物資の補填。</summary>
    private void HandleRunCardChosen(RunCardData card)
    {
        // A null card means the player skipped the choice; a chosen card gets nothing here. A
        // CardSkipLoot of 0 or less gives nothing either.
        if (card != null || isFinalized || !RunState.IsActive)
        {
            return;
        }
        int skipLoot = RunState.Config.CardSkipLoot;
        if (skipLoot > 0)
        {
            RunLoot.AddUnsecured(skipLoot);
            Debug.Log($"[レイド報酬] 強化カードを選ばず、物資 +{skipLoot}(未確保 {RunLoot.Unsecured} / 確定 {RunLoot.Secured})", this);
        }
    }

    /// <summary>
    /// 賞金首が倒れたとき。報酬は生成元の敵データに書いてある情報
    /// （<see cref="Unit.Bounty"/>）で決める。
    /// </summary>
    private void HandleUnitDied(Unit unit)
    {
        // Only units carrying bounty data count; ordinary deaths return here.
        if (isFinalized || !RunState.IsActive || unit == null || unit.Bounty == null)
        {
            return;
        }
        RunEventData bounty = unit.Bounty;
        Debug.Log($"[イベント] 賞金首 {unit.name} を倒しました。報酬 {bounty.BountyRewardDrops}個({bounty.BountyMinRarity}以上)", this);
        // The defeat event is raised before any drop. Drops are skipped when the run has no drop
        // table, but the loot-changed notice still goes out.
        GameEvents.RaiseRunBountyDefeated(bounty);
        ItemDropTable table = RunState.ItemDropTable;
        if (table != null)
        {
            for (int i = 0; i < bounty.BountyRewardDrops; i++)
            {
                Drop(table, bounty.BountyMinRarity, "賞金首");
            }
        }
        GameEvents.RaiseRunLootChanged(RunLoot.Unsecured, RunLoot.Secured);
    }

    private void HandleBountyHitHeadquarters(Unit unit)
    {
        if (isFinalized || !RunState.IsActive || unit == null || unit.Bounty == null)
        {
            return;
        }
        // Only the unsecured pool is asked to lose, and the amount actually removed is what gets
        // logged and raised.
        int lost = RunLoot.LoseUnsecured(unit.Bounty.BountyLootLossRate);
        Debug.Log($"[イベント] 賞金首 {unit.name} が HQ を撃ちました。未確保の物資 -{lost}(未確保 {RunLoot.Unsecured} / 確定 {RunLoot.Secured})", this);
        GameEvents.RaiseRunBountyLootLost(lost);
    }

    /// <summary>
    /// 闇取引で、プレイヤーが箱を選んだ。
    /// </summary>
    /// <remarks>
    /// ここでも値段を改めて見て、未確保の物資が足りなければ成立させない。
    /// </remarks>
    private void HandleBlackMarketClosed(RunEventData data, int boxIndex)
    {
        // Rejects box indexes outside the event's box list before indexing it.
        if (isFinalized || !RunState.IsActive || data == null
            || boxIndex < 0 || boxIndex >= data.MarketBoxes.Count)
        {
            return;
        }
        BlackMarketBox box = data.MarketBoxes[boxIndex];
        ItemDropTable table = RunState.ItemDropTable;
        if (box == null || table == null)
        {
            Debug.LogWarning("[イベント] 闇取引:箱かドロップの表が空なので、買えませんでした。", this);
            return;
        }
        // The price is re-checked at purchase; when SpendUnsecured reports failure, nothing is
        // bought and no event is raised.
        if (!RunLoot.SpendUnsecured(box.Cost))
        {
            Debug.LogWarning($"[イベント] 闇取引:物資が足りないので、{box.NameKey} を買えませんでした(値段 {box.Cost}・未確保 {RunLoot.Unsecured})。", this);
            return;
        }
        Debug.Log($"[イベント] 闇取引で {box.NameKey} を買いました(物資 -{box.Cost}・{box.MinRarity}以上・未確保 {RunLoot.Unsecured} / 確定 {RunLoot.Secured})", this);
        GameEvents.RaiseRunBlackMarketPurchased(box.Cost);
        Drop(table, box.MinRarity, "闇取引");
        GameEvents.RaiseRunLootChanged(RunLoot.Unsecured, RunLoot.Secured);
    }

    private void HandleBossDefeated(BossData boss)
    {
        // Set before the guard, so a boss kill marks the wave even when the rest of this handler
        // does nothing; HandleWaveCleared reads and resets it.
        bossDefeatedThisWave = true;

        if (isFinalized || !RunState.IsActive || boss == null)
        {
            return;
        }

        // 欠片は「確保」しない。全滅したら全部失う。
        int amount = boss.RollShardsPerKill();
        // RollShardsPerKill decides the amount per kill; HandleGameEnded later takes all of
        // RunBossShards at once.
        RunBossShards.Add(boss, amount);
        Debug.Log($"[欠片] {boss.Id} の欠片 +{amount}(未確保の欠片 合計 {RunBossShards.TotalCount})", this);

        ItemDropTable table = RunState.ItemDropTable;
        if (table != null)
        {
            // Each boss kill rolls BossDrops items with BossMinRarity as the floor.
            for (int i = 0; i < table.BossDrops; i++)
            {
                Drop(table, table.BossMinRarity, "ボス " + boss.Id);
            }
        }

        GameEvents.RaiseRunLootChanged(RunLoot.Unsecured, RunLoot.Secured);
    }

    /// <summary>ドロップ表から1つ引いて、未確保として持ち出す（パーツか武器）。</summary>
    private void Drop(ItemDropTable table, ItemRarity minRarity, string source)
    {
        // If the weapon roll succeeds but RollWeapon returns null, control falls through and a
        // part is rolled instead, so one call yields at most one item.
        if (table.RollIsWeapon())
        {
            WeaponInstance weapon = table.RollWeapon(RunState.RarityDepth, minRarity);
            if (weapon != null)
            {
                RunItems.AddWeapon(weapon);
                GameEvents.RaiseRunWeaponDropped(weapon);
                Debug.Log($"[レイド報酬] 武器入手 {weapon.ToLogString()}({source}・深さ {RunState.RarityDepth}・未確保の武器 {RunItems.WeaponCount}本)", this);
                return;
            }
        }

        DropPart(table.RollPart(RunState.RarityDepth, minRarity), source);
    }

    private void DropPart(UpgradePartData part, string source)
    {
        // A null part means the roll produced nothing, so no event or log follows.
        if (part == null)
        {
            return;
        }
        // 拾ったパーツは未確保として持つ。確保するまでは、全滅すると消える。
        RunItems.Add(part, 1);
        GameEvents.RaiseRunItemDropped(part);
        Debug.Log($"[レイド報酬] パーツ入手 {part.Id}({source}・深さ {RunState.RarityDepth}・未確保のパーツ {RunItems.TotalCount}個)", this);
    }

    private void HandleWaveCleared(int waveNumber, int reward)
    {
        if (isFinalized || !RunState.IsActive)
        {
            return;
        }

        // 撤退戦で溢れた敵はおまけだから、物資を出さない。
        if (RunState.IsRetreatBattle)
        {
            return;
        }

        // ウェーブのキル報酬(reward)はレイド物資の計算に使わない。
        // 物資は設定に書いた量と倍率だけで決める。
        int loot = Mathf.RoundToInt(
            RunState.Config.GetWaveLoot(RunState.PassedRetreatPoints, bossDefeatedThisWave)
            * RunState.CurrentLootMultiplier);
        // The flag is cleared only after the loot is computed, and the early returns above leave
        // it set for the next counted wave.
        bossDefeatedThisWave = false;

        // ウェーブでも、その深さに応じた装備を拾える。深さが進むほど強いものが来る。
        ItemDropTable table = RunState.ItemDropTable;
        if (table != null)
        {
            // The number of wave drops is rolled with the same loot multiplier. Wave drops use
            // Common as their rarity floor, unlike bosses and bounties.
            int drops = table.RollWaveDropCount(RunState.CurrentLootMultiplier);
            for (int i = 0; i < drops; i++)
            {
                Drop(table, ItemRarity.Common, $"ウェーブ{waveNumber}");
            }
        }

        // Loot is the base amount times the current multiplier, rounded by Mathf.RoundToInt, which
        // sends halves to the even integer: 12 × 1.25 gives 15, and 10 × 1.25 gives 12.5, which
        // becomes 12.
        RunLoot.AddUnsecured(loot);
        Debug.Log($"[レイド報酬] ウェーブ{waveNumber} クリア 物資 +{loot}(未確保 {RunLoot.Unsecured} / 確定 {RunLoot.Secured})", this);
    }

    private void HandleRetreatDecided(bool retreat)
    {
        if (isFinalized || !RunState.IsActive)
        {
            return;
        }

        // 撤退しても継続しても保険は確定する。
        int insured = RunLoot.SecureInsurance(RunState.Config.InsuranceRate);
        // Logs the amount SecureInsurance returned; no loot-changed event is raised here.
        Debug.Log($"[レイド報酬] 保険として {insured} を確定(未確保 {RunLoot.Unsecured} / 確定 {RunLoot.Secured})", this);
    }

    /// <summary>
    /// 確保を求められたパーツを、未確保から安全なストックへ移す。
    /// </summary>
    private void HandleSecureRequested(UpgradePartData part)
    {
        if (isFinalized || !RunState.IsActive || part == null)
        {
            return;
        }

        // Secure reports whether anything moved; on false there is no log and no loot-changed
        // event.
        if (RunItems.Secure(part))
        {
            Debug.Log($"[レイド報酬] パーツ確保 {part.Id}(所持 {SaveManager.Data.GetItemCount(part.Id)}・未確保のパーツ {RunItems.TotalCount}個・確保済み {RunItems.SecuredCount}個)", this);
            GameEvents.RaiseRunLootChanged(RunLoot.Unsecured, RunLoot.Secured);
        }
    }

    private void HandleWeaponSecureRequested(WeaponInstance weapon)
    {
        if (isFinalized || !RunState.IsActive || weapon == null)
        {
            return;
        }

        // Same pattern for weapons, through SecureWeapon.
        if (RunItems.SecureWeapon(weapon))
        {
            Debug.Log($"[レイド報酬] 武器確保 {weapon.ToLogString()}(持っている武器 {SaveManager.Data.Weapons.Count}本・未確保の武器 {RunItems.WeaponCount}本)", this);
            GameEvents.RaiseRunLootChanged(RunLoot.Unsecured, RunLoot.Secured);
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        if (isFinalized || !RunState.IsActive)
        {
            return;
        }

        // Set before any work, so a second game-ended event returns at the guard instead of paying
        // out twice.
        isFinalized = true;

        int unsecured = RunLoot.TakeAllUnsecured();

        // 敗北時は未確保の一部を残す。勝利時はすべて持ち帰る。
        int carried = isVictory
            ? unsecured
            : Mathf.FloorToInt(unsecured * RunState.Config.DefeatGuaranteeRate);
        // Defeat keeps a floored share: 95 unsecured with DefeatGuaranteeRate 0.3 gives 28.5, so
        // 28 are carried and 67 lost. Victory carries everything and loses 0.
        int lost = unsecured - carried;

        // 施設「データ解析室」: 勝って持ち帰った物資(メタポイント)にボーナス。
        if (isVictory && carried > 0)
        {
            int metaBonusPercent = FacilityService.GetBattleBonus(FacilityEffect.MetaPointBonus);
            // The bonus is a floored percentage of carried: 150 at 15% gives 22.5, so 22 more.
            int bonus = Mathf.FloorToInt(carried * metaBonusPercent / 100f);
            if (bonus > 0)
            {
                carried += bonus;
                Debug.Log($"[レイド報酬] データ解析室の分 +{bonus}◇(+{metaBonusPercent}%)", this);
            }
        }

        // 踏破できたときだけ、レイドごとの完走ボーナスを持ち帰りに足す（負けたら無い）。
        int completionBonus = RunState.Outcome == RunOutcome.Completed
            ? RunState.Config.CompletionBonusLoot
            : 0;
        if (completionBonus > 0)
        {
            Debug.Log($"[レイド報酬] 踏破の報酬 +{completionBonus}", this);
        }
        // Meta points receive carried plus the completion bonus; loot already secured is not added
        // in this method.
        SaveManager.AddMetaPoints(carried + completionBonus);

        bool completed = RunState.Outcome == RunOutcome.Completed;
        // A completed run counts as reaching MaxWaves. Otherwise, during a retreat battle the
        // current wave is not counted, so a loss in wave 11 records 10, clamped at 0.
        int reachedWave = completed
            ? RunState.Config.MaxWaves
            : (RunState.IsRetreatBattle
                ? Mathf.Max(0, RunState.CurrentWave - 1)
                : RunState.CurrentWave);

        int difficulty = RunState.Difficulty;

        // いまの難易度で踏破したとき、次の難易度がまだ開いていなければ開く。
        int nextDifficulty = difficulty + 1;
        // Checked before SaveManager.ReportRun is called. A next difficulty past DifficultyCount -
        // 1 counts as already unlocked: with 3 difficulties, clearing difficulty 2 gives next 3
        // and no unlock.
        bool nextAlreadyUnlocked =
            nextDifficulty >= RunState.Config.DifficultyCount
            || SaveManager.Data.IsDifficultyUnlocked(RunState.Config.Id, nextDifficulty);

        // 持ち帰りに成功した回数を、ミッションごとに記録する。
        if (isVictory)
        {
            SaveManager.Data.ReportExtraction(RunState.Config.Id);
            Debug.Log($"[レイド記録] {RunState.Config.Id} の脱出成功 {SaveManager.Data.GetExtractedCount(RunState.Config.Id)}回目", this);
        }

        SaveManager.ReportRun(RunState.Config.Id, reachedWave, completed, difficulty);

        // -1 means nothing new opened, and the summary keeps this value as is.
        int unlockedDifficulty = completed && !nextAlreadyUnlocked ? nextDifficulty : -1;

        // ボスの欠片。持ち帰れなければ失う。
        var shardGains = new List<BossShardGain>();
        int lostShards = 0;
        // Victory hands each boss's shards to BossShardService and keeps its result, while defeat
        // only counts them as lost.
        foreach (System.Collections.Generic.KeyValuePair<BossData, int> entry in RunBossShards.TakeAll())
        {
            if (isVictory)
            {
                BossShardGain gain = BossShardService.Add(entry.Key, entry.Value);
                shardGains.Add(gain);
                Debug.Log($"[欠片] {entry.Key.Id} +{gain.Gained}(累計 {gain.Total}/{gain.Required}){(gain.Recruited ? " 加入!" : "")}", this);
            }
            else
            {
                lostShards += entry.Value;
            }
        }

        if (lostShards > 0)
        {
            Debug.Log($"[欠片] 全滅したので、未確保の欠片 {lostShards}個を失いました。", this);
        }

        // 装備の手に入った分。持ち帰れなければ捨てる。
        System.Collections.Generic.List<ItemGain> itemGains = RunItems.TakeAll();
        int lostParts = 0;
        if (isVictory)
        {
            foreach (ItemGain gain in itemGains)
            {
                SaveManager.Data.AddItem(gain.Part.Id, gain.Count);
                Debug.Log($"[レイド報酬] パーツ持ち帰り {gain.Part.Id} ×{gain.Count}(所持 {SaveManager.Data.GetItemCount(gain.Part.Id)})", this);
            }
            if (itemGains.Count > 0)
            {
                // Saved once after all parts are added, and only when there was something to add.
                SaveManager.Save();
            }
        }
        else
        {
            foreach (ItemGain gain in itemGains)
            {
                lostParts += gain.Count;
            }
            // On defeat the list is emptied, so the summary shows no gains, only the lost count.
            itemGains.Clear();
            if (lostParts > 0)
            {
                Debug.Log($"[レイド報酬] 全滅したので、未確保のパーツ {lostParts}個を失いました。", this);
            }
        }

        // 武器も同じ。
        System.Collections.Generic.List<WeaponInstance> weaponGains = RunItems.TakeAllWeapons();
        int lostWeapons = 0;
        if (isVictory)
        {
            foreach (WeaponInstance weapon in weaponGains)
            {
                SaveManager.Data.AddWeapon(weapon);
                Debug.Log($"[レイド報酬] 武器持ち帰り {weapon.ToLogString()}", this);
            }
            if (weaponGains.Count > 0)
            {
                SaveManager.Save();
            }
        }
        else
        {
            lostWeapons = weaponGains.Count;
            weaponGains.Clear();
            if (lostWeapons > 0)
            {
                Debug.Log($"[レイド報酬] 全滅したので、未確保の武器 {lostWeapons}本を失いました。", this);
            }
        }

        // Secured is read after the unsecured pool was taken, and secured parts and weapons come
        // straight from RunItems.
        RunRewardSummary summary = new RunRewardSummary(
            carried,
            RunLoot.Secured,
            lost,
            RunState.ExtraEnemyMultiplier,
            isVictory,
            shardGains,
            lostShards,
            unlockedDifficulty,
            itemGains,
            lostParts,
            RunItems.GetSecured(),
            weaponGains,
            RunItems.GetSecuredWeapons(),
            lostWeapons,
            completionBonus);

        Debug.Log($"[レイド報酬] 精算:{(isVictory ? "持ち帰り" : "全滅")} 持ち帰り {carried} + 確定済み {summary.Secured} = 合計 {summary.TotalGained}(失った {lost})", this);
        // The summary is raised last, after records and save data are written.
        GameEvents.RaiseRunRewardReady(summary);
    }
}
