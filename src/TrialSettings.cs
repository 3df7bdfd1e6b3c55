/*
 * Holds the trial-version limits as a single asset loaded from Resources and kept in a static
 * cache after the first successful load. Its queries match runs and outfits either by reference or
 * by Id, so a different asset instance carrying the same Id still counts as a match.
 */
using UnityEngine;

/// <summary>
/// 【DM-3/4】体験版で扱う範囲を、1つの .asset に集めたもの(既存の素材を参照するだけの箱)。
/// Resources に置き、TrialSettings.Load で読む。
/// </summary>
[CreateAssetMenu(menuName = "Defense/Trial Settings", fileName = "TrialSettings")]
public class TrialSettings : ScriptableObject
{
    /// <summary>
    /// Path relative to a Resources folder, without a file extension.
    /// </summary>
    private const string ResourcePath = "TrialSettings";

    [Tooltip("体験版の最後のウェーブ。このウェーブをクリアすると「体験版はここまで」と出て、撤退戦なしで脱出する")]
    [SerializeField, Min(1)] private int lastWave = 10;

    [Header("ボス")]
    [Tooltip("ボスを出すウェーブ(0 = 出さない)。【TW-1】体験版では、ふつうのボス(4〜8 ウェーブ目にランダム)は出さず、ここで決めたボスだけを出す(ほかのボスが出ないように)")]
    [SerializeField, Min(0)] private int bossWave = 10;

    [Header("遊べるレイド")]
    [Tooltip("体験版で出撃できるレイド。ここに無いレイドには「製品版で解放」の鍵がかかる(【DM-3】)。訓練とアカデミー")]
    [SerializeField] private RunConfig[] playableRuns;

    [Tooltip("途中のウェーブで終わるレイド(アカデミー)。このレイドだけ、Last Wave で終わり、Boss Wave にボスが出る")]
    [SerializeField] private RunConfig limitedRun;

    [Tooltip("Boss Wave に出すボス。シャーロット(Boss_Sample)")]
    [SerializeField] private BossData boss;

    [Header("フィニッシャー")]
    [Tooltip("強化画面の鑑賞と射撃練習場で見られる、ただ1つのフィニッシャー(【DM-3】)。エレナの1つ目(Finisher_AR_1)。戦闘中の演出は絞らない")]
    [SerializeField] private FinisherDefinition viewableFinisher;

    [Header("製品版の案内")]
    [Tooltip("「DLsite の作品ページを開く」ボタンで開く URL(【DM-4】)。【仮置き】作品ページができるまで空(空の間は、ボタンを押しても開かない)")]
    [SerializeField] private string storeUrl = "";

    [Header("服")]
    [Tooltip("【OH-1】体験版では選べない(一覧に出さない)服。ドレスと学園制服。体験版のビルドでは、この服のモデルを exe に入れない(BetaBuilder)")]
    [SerializeField] private OutfitData[] hiddenOutfits;

    /// <summary>
    /// Cache shared by every Load call.
    /// </summary>
    private static TrialSettings loaded;

    public RunConfig[] PlayableRuns => playableRuns;
    public RunConfig LimitedRun => limitedRun;
    public int LastWave => lastWave;
    public int BossWave => bossWave;
    public BossData Boss => boss;
    public FinisherDefinition ViewableFinisher => viewableFinisher;
    public string StoreUrl => storeUrl;
    public OutfitData[] HiddenOutfits => hiddenOutfits;

    public static TrialSettings Load()
    {
        // If the asset is missing, the cache stays null and the next call tries the load again.
        if (loaded == null) loaded = Resources.Load<TrialSettings>(ResourcePath);
        return loaded;
    }

    public bool IsPlayable(RunConfig run)
    {
        // With no list assigned, no run counts as playable.
        if (playableRuns == null) return false;
        foreach (var r in playableRuns)
            if (SameRun(r, run)) return true;
        return false;
    }

    public bool IsLimited(RunConfig run)
    {
        // Returns false when no limited run is set or the given run is null.
        return SameRun(limitedRun, run);
    }

    public bool IsOutfitHidden(OutfitData outfit)
    {
        if (outfit == null || hiddenOutfits == null) return false;
        foreach (var o in hiddenOutfits)
            if (o != null && (o == outfit || o.Id == outfit.Id)) return true;
        return false;
    }

    private static bool SameRun(RunConfig a, RunConfig b)
    {
        // Returns false if either side is null; otherwise a match is the same object or an equal
        // Id.
        return a != null && b != null && (a == b || a.Id == b.Id);
    }
}
