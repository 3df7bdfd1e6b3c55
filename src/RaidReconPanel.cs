/*
 * Fills the right-hand recon panel of stage select for one chosen raid: its photo, sector and
 * coordinates, name, feature tags, intel text and record line, and it plays a scanline sweep
 * whenever a different raid is chosen. Show caches the raid, difficulty and tutorial flag and
 * calls Render, which rebuilds every label from that cache; a language change calls Render again
 * with the same cache. Whether the raid is unlocked decides between real content and masked
 * placeholders. The sweep is driven by sweepTime, where a negative value means idle, and Update
 * advances it on unscaled time until the bar reaches the bottom.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RaidReconPanel : MonoBehaviour
{
    // ==========================================================
    // ステージ選択の右の枠 ― 渡ってくる写真と、捜査の記録
    // ----------------------------------------------------------
    // 写真は解析が終わって電送された、という取り付けにして、
    // 別のレイドを選ぶたびに走査線が走る見え方にしている。
    // 乱数を使わない(何度でも同じ見た目)。
    // ==========================================================

    // --------------------------------------------------------------
    // 演出(パラメータ)
    // --------------------------------------------------------------
    [Header("演出(仮置き)")]
    [Tooltip("走査線が写真の上から下まで走る秒数")]
    [SerializeField, Min(0.05f)] private float sweepDuration = 0.35f;
    [Tooltip("走査線の模様の、横線1本あたりの高さ(画面の点の数)")]
    [SerializeField, Min(1f)] private float scanlinePitch = 3f;
    [Tooltip("特徴の札の地の濃さ")]
    [SerializeField, Range(0f, 1f)] private float tagFillAlpha = 0.18f;

    // --------------------------------------------------------------
    // 配線
    // --------------------------------------------------------------
    [Header("部品(StageSelectStyler が作る)")]
    [SerializeField] private Image photo;
    [Tooltip("ロック中だけ出す、黒い帯と「未偵察」の印のまとまり")]
    [SerializeField] private GameObject redactCover;
    [SerializeField] private RawImage scanlines;
    [SerializeField] private RectTransform sweepBar;
    [SerializeField] private TMP_Text receivingLabel;
    [SerializeField] private TMP_Text sectorLabel;
    [SerializeField] private TMP_Text coordinatesLabel;
    [SerializeField] private TMP_Text nameLabel;
    [Tooltip("終章のレイドだけ出す「最終作戦」の札")]
    [SerializeField] private GameObject finalTag;
    [SerializeField] private TMP_Text tagsLabel;
    [SerializeField] private TMP_Text intelLabel;
    [SerializeField] private TMP_Text recordLabel;
    [SerializeField] private UiTheme theme;

    // 走査線の模様は起動 1 回きりの絵(縦にだけ繰り返す)。
    private Texture2D scanlineTexture;
    /// <summary>
    /// The last arguments passed to Show, kept so Render can be re-run on a language change without
    /// the caller repeating them.
    /// </summary>
    private RunConfig shownRun;
    private int shownDifficulty;
    private bool shownTutorial;

    // 一定レートで進める(タイムスケールに依らない:ポーズ中も動く)。
    private float sweepTime = -1f;

    private void Awake()
    {
        if (scanlines != null)
        {
            // A 1x2 texture with point filtering and Repeat wrap, so tiling it vertically through
            // uvRect gives hard alternating dark and clear stripes instead of a blurred gradient.
            scanlineTexture = new Texture2D(1, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.DontSave,
            };
            scanlineTexture.SetPixels(new[]
            {
                new Color(0f, 0f, 0f, 0.35f),
                new Color(0f, 0f, 0f, 0f),
            });
            scanlineTexture.Apply();
            scanlines.texture = scanlineTexture;
            scanlines.raycastTarget = false;
            scanlines.enabled = true;
        }

        // The sweep bar and receiving label start hidden; only Show turns them on.
        SetSweepVisible(false);
    }

    private void OnEnable()
    {
        Loc.OnLanguageChanged += HandleLanguageChanged;
        // Tiling is recalculated from the RawImage's rect height at the moment the panel is
        // enabled.
        UpdateScanlineTiling();
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= HandleLanguageChanged;
        // Cancelling the sweep here means that re-enabling the panel never shows a half-finished
        // bar left over from before.
        sweepTime = -1f;
        SetSweepVisible(false);
    }

    private void OnDestroy()
    {
        if (scanlineTexture != null)
        {
            Destroy(scanlineTexture);
        }
    }

    private void Update()
    {
        // A negative sweepTime is the idle sentinel, so nothing is moved while no sweep is
        // running.
        if (sweepTime < 0f)
        {
            return;
        }

        sweepTime += Time.unscaledDeltaTime;
        // Progress runs from 0 to 1. With the default 0.35 s, after 0.175 s k is 0.5 and the bar
        // sits at mid-height. sweepDuration has a minimum of 0.05, so this division is never by
        // zero.
        float k = Mathf.Clamp01(sweepTime / sweepDuration);

        if (sweepBar != null)
        {
            // 上から下へ動かす。
            sweepBar.anchorMin = new Vector2(0f, 1f - k);
            sweepBar.anchorMax = new Vector2(1f, 1f - k);
        }

        // Once the bar reaches the bottom, the sentinel is restored and the bar and label are
        // hidden again.
        if (k >= 1f)
        {
            sweepTime = -1f;
            SetSweepVisible(false);
        }
    }

    // --------------------------------------------------------------
    // オブザーバー(StageSelectStyler)からの合図
    // --------------------------------------------------------------

    /// <summary>
    /// レイドを選び直したときに呼ぶ。表示は呼ぶたびに引き直す。
    /// 電送の走査が走るのは *別のレイドへ乗り移った* ときだけ。
    /// </summary>
    public void Show(RunConfig run, int difficulty, bool isTutorial)
    {
        if (run == null)
        {
            return;
        }

        // This is a reference comparison with the previous RunConfig. Calling again with the same
        // raid but a different difficulty re-renders the text but does not replay the sweep.
        bool raidChanged = run != shownRun;
        shownRun = run;
        shownDifficulty = difficulty;
        shownTutorial = isTutorial;
        Render();

        // The sweep only starts while the component is active and enabled, because Update, which
        // advances it, would not run otherwise.
        if (raidChanged && isActiveAndEnabled)
        {
            sweepTime = 0f;
            SetSweepVisible(true);
        }
    }

    private void HandleLanguageChanged()
    {
        Render();
    }

    // --------------------------------------------------------------
    // 描画
    // --------------------------------------------------------------

    private void Render()
    {
        if (shownRun == null)
        {
            return;
        }

        var run = shownRun;
        // The tutorial always counts as unlocked. The trial-lock case is only checked outside the
        // tutorial, and only affects which lock message is shown.
        bool unlocked = shownTutorial || RunUnlock.IsUnlocked(run);
        bool trialLocked = !shownTutorial && RunUnlock.IsTrialLocked(run);
        bool readable = unlocked;

        // 写真:読めるものは本物、読めないものは伏せた画像(伏せた画像が無ければ本物)。
        if (photo != null)
        {
            // Readable raids show ReconImage. Unreadable raids show ReconRedactedImage, or fall
            // back to ReconImage when no redacted sprite is set. The Image is disabled when the
            // chosen sprite is null, so no blank white box is drawn.
            Sprite shown = readable || run.ReconRedactedImage == null
                ? run.ReconImage
                : run.ReconRedactedImage;
            photo.sprite = shown;
            photo.enabled = shown != null;
        }

        if (redactCover != null)
        {
            redactCover.SetActive(!readable);
        }

        // 海域の帯は常に出す。座標は読めないときは伏せる。
        if (sectorLabel != null)
        {
            sectorLabel.text = "REC ● " + run.ReconSector;
        }

        if (coordinatesLabel != null)
        {
            // Unreadable raids get a fixed dashed placeholder with the same shape as a coordinate,
            // so the layout does not jump.
            coordinatesLabel.text = readable ? run.ReconCoordinates : "--.--N ---.--E";
        }

        if (nameLabel != null)
        {
            nameLabel.text = run.LocalizedName;
        }

        if (finalTag != null)
        {
            finalTag.SetActive(run.IsFinalChapter);
        }

        if (tagsLabel != null)
        {
            // Tags are cleared rather than hidden while locked, so the label takes no visible
            // space.
            tagsLabel.text = readable ? BuildTags(run) : string.Empty;
        }

        if (intelLabel != null)
        {
            // There are three cases. Readable raids show the raid's intel key. Trial-locked raids
            // show the shared trial message. Anything else shows the unlock condition from
            // LockText.
            intelLabel.text = readable
                ? Loc.Get(run.ReconIntelKey)
                : trialLocked
                    ? Loc.Get("trial.locked")
                    : LockText(run);

            if (theme != null)
            {
                intelLabel.color = readable ? theme.TextColor : theme.DisabledColor;
            }
        }

        if (recordLabel != null)
        {
            // 未挑戦・ロック中は同じ 1 行。
            recordLabel.text = unlocked ? RecordText(run) : Loc.Get("run.recon.unscouted");
        }
    }

    /// <summary>
    /// 特徴を札(mark)の並びにする。
    /// </summary>
    private string BuildTags(RunConfig run)
    {
        string[] keys = run.ReconTagKeys;
        // If there are no tag keys, the label is empty.
        if (keys == null || keys.Length == 0)
        {
            return string.Empty;
        }

        var accent = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f);
        string hex = ColorUtility.ToHtmlStringRGB(accent);

        // 地は字の色の濃さ(tagFillAlpha)で塗って、その濃さで字が滲みこんだように見せている
        int fillAlpha = Mathf.RoundToInt(tagFillAlpha * 255f);
        string fillHex = hex + fillAlpha.ToString("X2");
        string spriteHex = ColorUtility.ToHtmlStringRGB(accent);

        var sb = new StringBuilder();
        foreach (var key in keys)
        {
            // Null or empty keys are skipped, so a gap in the inspector array produces no empty
            // tag.
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }
            // Each tag becomes a TextMeshPro rich-text highlight around coloured text. The inner
            // spaces pad the highlight, and the trailing three spaces separate one tag from the
            // next.
            sb.Append("<mark=#").Append(fillHex).Append("><color=#").Append(spriteHex)
                .Append("> ").Append(Loc.Get(key)).Append(" </color></mark>   ");
        }
        return sb.ToString();
    }

    /// <summary>三段目:ハブと同じ体裁の記録。</summary>
    private string RecordText(RunConfig run)
    {
        // The tutorial has no run record, only a new or done status taken from TutorialProgress.
        if (shownTutorial)
        {
            bool learned = TutorialProgress.IsCompleted;
            return Loc.Get(learned ? "run.tutorial.status_done" : "run.tutorial.status_new");
        }

        var entry = SaveManager.Data.GetRunRecord(run.Id);
        // A raid with no saved record shows 0 best wave and 0 extractions for the current
        // difficulty.
        int bestWave = entry != null ? entry.GetBestWave(shownDifficulty) : 0;
        int extractions = entry != null ? entry.GetCompletedCount(shownDifficulty) : 0;
        // Trial-limited raids show the trial's last wave. All other raids show their maximum waves
        // and retreat interval.
        string waves = TrialMode.IsLimitedRun(run)
            ? Loc.Get("trial.row.info", TrialMode.Settings.LastWave)
            : Loc.Get("run.row.info", run.MaxWaves, run.RetreatInterval);
        return Loc.Get("run.row.stats", bestWave, extractions) + "   " + waves;
    }

    /// <summary>開いていないことと、開く条件の内容を出す。</summary>
    private static string LockText(RunConfig run)
    {
        // A raid with no prerequisite has no condition to describe, so the lock text is empty.
        if (run.RequiredRun == null)
        {
            return string.Empty;
        }

        // There are two kinds of unlock rule. One counts extractions of the required raid and the
        // other uses its best wave. Each shows the current value next to the required value.
        if (!RunUnlock.UsesBestWave(run))
        {
            return Loc.Get("run.row.locked", run.RequiredRun.LocalizedName, RunUnlock.GetExtractions(run), run.RequiredExtractions);
        }

        return Loc.Get("run.row.locked_wave", run.RequiredRun.LocalizedName, RunUnlock.GetBestWave(run), run.RequiredBestWave);
    }

    private void SetSweepVisible(bool visible)
    {
        if (sweepBar != null)
        {
            // The bar and the receiving label are always shown and hidden together.
            sweepBar.gameObject.SetActive(visible);
        }

        if (receivingLabel != null)
        {
            receivingLabel.gameObject.SetActive(visible);
        }
    }

    private void UpdateScanlineTiling()
    {
        if (scanlines == null)
        {
            return;
        }

        // 帯の高さを目盛りの本数にする:模様の線1本が scanlinePitch の点になる。
        float height = scanlines.rectTransform.rect.height;
        // The repeat count is the height divided by two stripes of scanlinePitch each, with a
        // minimum of one repeat. Example: a 300-unit-tall image with pitch 3 gives 300 / 6 = 50
        // repeats, so each texel is 3 units tall.
        scanlines.uvRect = new Rect(0f, 0f, 1f, Mathf.Max(1f, height / (scanlinePitch * 2f)));
    }
}
