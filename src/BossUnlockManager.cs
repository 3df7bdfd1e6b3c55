/*
 * Tracks which bosses are allies. Awake builds an ordered list of known bosses, with the stage
 * catalog first and the extra array after, then restores unlocks from save data. That order
 * matters because restoring walks the known list. Stage clears and shard recruits both go through
 * Unlock, which saves the boss, keeps the unlocked list sorted by known order, and raises the
 * unlock event that the button list listens to.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ボスの解放を管理する。ステージクリア時の解放と、
/// 欠片が足りた時の加入(<see cref="BossShardService"/>)を受けて味方にする。
/// </summary>
public class BossUnlockManager : MonoBehaviour
{
    [Header("ボスの一覧")]
    [Tooltip("【S-5】全ステージの一覧。各ステージのボス(最終ウェーブのボス)を、ステージの順に、全ボスの一覧にする")]
    [SerializeField] private StageCatalog catalog;

    [Tooltip("【フェーズ8】ステージに出てこないボスを足す時だけ使う(ふだんは空でよい)。保存されているのは Id だけなので、Id から BossData を探すために使う")]
    [SerializeField] private BossData[] allBosses;

    private readonly List<BossData> knownBosses = new List<BossData>();
    private readonly HashSet<BossData> unlocked = new HashSet<BossData>();
    private readonly List<BossData> unlockedOrder = new List<BossData>();

    /// <summary>解放済みのボスの一覧(一覧の順に並ぶ)。</summary>
    public IReadOnlyList<BossData> UnlockedBosses => unlockedOrder;

    /// <summary>
    /// ボスは解放されているか。
    /// </summary>
    /// <param name="boss">判定するボス。無ければnullでよい。</param>
    /// <returns>解放されていればtrue / されていなければfalse。</returns>
    public bool IsUnlocked(BossData boss)
    {
        // null returns false rather than being looked up.
        return boss != null && unlocked.Contains(boss);
    }

    private void Awake()
    {
        BuildKnownBosses();
        LoadSavedUnlocks();
    }

    private void OnEnable()
    {
        GameEvents.OnStageCleared += HandleStageCleared;
        GameEvents.OnBossRecruited += HandleBossRecruited;
    }

    private void OnDisable()
    {
        GameEvents.OnStageCleared -= HandleStageCleared;
        GameEvents.OnBossRecruited -= HandleBossRecruited;
    }

    private void HandleBossRecruited(BossData boss)
    {
        // Added to the known list first, so a boss outside the catalog still gets a sort position.
        AddKnown(boss);
        Unlock(boss);
    }

    /// <summary>
    /// 解放の対象にしうるボスの一覧(全ステージの最終ウェーブのボス)を組み立てる。
    /// </summary>
    private void BuildKnownBosses()
    {
        knownBosses.Clear();
        if (catalog != null)
        {
            foreach (BossData boss in catalog.GetAllBosses())
            {
                AddKnown(boss);
            }
        }
        else
        {
            Debug.LogWarning("[解放] Catalog が未設定です。All Bosses 欄のボスだけを使います。", this);
        }

        // The extra array is appended after the catalog bosses, so its bosses sort after every
        // stage boss.
        if (allBosses == null) return;
        foreach (BossData boss in allBosses)
        {
            AddKnown(boss);
        }
    }

    /// <summary>
    /// ボスを一覧に1回だけ足す(nullや重複は足さない)。
    /// </summary>
    /// <param name="boss">足すボスのデータ。</param>
    private void AddKnown(BossData boss)
    {
        if (boss != null && !knownBosses.Contains(boss))
            knownBosses.Add(boss);
    }

    /// <summary>
    /// 前回までに解放済みになっていたボスを、保存データから戻す。
    /// </summary>
    private void LoadSavedUnlocks()
    {
        foreach (BossData boss in knownBosses)
        {
            if (!SaveManager.Data.IsBossUnlocked(boss.Id)) continue;
            // Restores in known order without saving or raising events, since these unlocks are
            // already stored.
            if (unlocked.Add(boss)) unlockedOrder.Add(boss);
        }

        // 保存にはあるが一覧に無いIdは、警告だけ出す(保存からは消さない)
        IReadOnlyList<string> savedIds = SaveManager.Data.UnlockedBossIds;
        for (int i = 0; i < savedIds.Count; i++)
        {
            if (FindBossById(savedIds[i]) == null)
                Debug.LogWarning($"[解放] 保存されたボス「{savedIds[i]}」が、ステージの一覧にも All Bosses にも見つかりません。", this);
        }

        Debug.Log($"[解放] 保存データから、解放済みのボスを読み込みました(解放数 {unlockedOrder.Count} / 全 {knownBosses.Count}体)", this);
    }

    /// <summary>
    /// ボスのIdから、一覧にあるBossDataを探す。
    /// </summary>
    /// <param name="bossId">探すボスのId。</param>
    /// <returns>見つかればBossData。見つからなければnull。</returns>
    private BossData FindBossById(string bossId)
    {
        foreach (BossData boss in knownBosses)
        {
            // Ids are matched by string equality, and the first match in known order wins.
            if (boss.Id == bossId) return boss;
        }
        return null;
    }

    private void HandleStageCleared(StageData stage, bool isFirstClear)
    {
        // A null stage is treated like a stage with no boss to unlock.
        BossData unlockBoss = stage != null ? stage.UnlockBoss : null;
        if (unlockBoss == null)
        {
            Debug.Log($"[解放] {(stage != null ? stage.Id : "(なし)")} には、仲間になるボスがいません(最終ウェーブの Boss 欄が空)。", this);
            return;
        }
        Unlock(unlockBoss);
    }

    /// <summary>
    /// ボスを解放する。解放済みのボスは、もう一度呼ばれても重ねない。
    /// </summary>
    /// <param name="boss">解放するボス。null・解放済みなら何もしない。</param>
    public void Unlock(BossData boss)
    {
        if (boss == null) return;
        // HashSet.Add returns false for a boss already unlocked, which turns repeat calls from
        // stage clears and recruits into no-ops.
        if (!unlocked.Add(boss)) return;

        unlockedOrder.Add(boss);
        // Sorting after each add keeps the list in known order, which is also the index order the
        // button list reports on a click.
        unlockedOrder.Sort((BossData a, BossData b) => OrderOf(a).CompareTo(OrderOf(b)));

        SaveManager.MarkBossUnlocked(boss.Id);

        Debug.Log($"[解放] ボス「{boss.Id}」を味方として解放しました(解放数 {unlockedOrder.Count})", this);
        GameEvents.RaiseBossUnlocked(boss);
    }

    private int OrderOf(BossData boss)
    {
        int index = knownBosses.IndexOf(boss);
        // A boss not in the known list sorts last.
        return index < 0 ? int.MaxValue : index;
    }
}
