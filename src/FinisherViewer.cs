/*
 * Runs a looping preview of one unit's finisher animations, or of its unlocked bond motions, on
 * the upgrade screen's stage. Enter hides the screen parts that are showing, suspends the stage
 * and saves the camera pose, then PlayCurrent builds a new FinisherPlayback host at the stage's
 * ground point. Step and the play button rebuild that playback for the current index. Close and
 * OnDisable both go through Exit, which removes the playback and restores the camera, stage, panel
 * and hidden parts. The viewing, bondMode and index fields decide what every method does and which
 * list it reads.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 強化画面の鑑賞モード。選んだユニットのフィニッシャーや絆モーションを、撮影台の上でくりかえし流して見せる。
///   「鑑賞」ボタンで入ると、撮影台のモデルと強化画面の部品を隠し、演出を撮影台の足もとに出す。
///   前へ・次へで演出を選び直し、再生で最初から流し直す。カメラはマウスで回せる(FinisherViewCamera)。
///   閉じると、隠した物とカメラを元に戻す。
/// 体験版では、TrialSettings の「見られるフィニッシャー」だけを出す。
/// 絆モーションは、記録の画面から EnterBondMotions で開く(解放済みの物だけ)。
/// </summary>
public class FinisherViewer : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("フィニッシャー演出の一覧(Assets/Data/Finishers/FinisherCatalog)")]
    [SerializeField] private FinisherCatalog catalog;
    /// <summary>
    /// defaultEnemy is passed to every BeginTest call, and PartnerName shows its name when a
    /// finisher has no enemy of its own.
    /// </summary>
    [Tooltip("演出の敵(相手役)が「誰でも」の時に入れるキャラクター")]
    [SerializeField] private UnitData defaultEnemy;

    [Header("部品")]
    [Tooltip("強化画面の撮影台。鑑賞の間は、モデルを隠して止める。演出はこの足もとに出す")]
    [SerializeField] private UnitPreviewStage previewStage;
    [Tooltip("撮影台を映すカメラに付けた、鑑賞用のカメラ操作。ふだんはオフにしておく。空ならカメラは動かさない")]
    [SerializeField] private FinisherViewCamera viewCamera;
    [Tooltip("鑑賞に入るボタン。見られるフィニッシャーが無いユニットの時は隠す")]
    [SerializeField] private Button openButton;
    [Tooltip("鑑賞の間だけ出す部品の全体(前へ・次へ・再生・閉じる)")]
    [SerializeField] private GameObject viewerPanel;
    [Tooltip("鑑賞の間は隠す、強化画面の部品(一覧・強化の行・ステータスなど)")]
    [SerializeField] private List<GameObject> hideWhileViewing = new List<GameObject>();
    [SerializeField] private Button previousButton;
    [SerializeField] private Button nextButton;
    [Tooltip("流している演出を、最初から流し直す")]
    [SerializeField] private Button playButton;
    [SerializeField] private Button closeButton;
    [Tooltip("演出の名前(フィニッシャーは相手役の名前、絆モーションは見出し)")]
    [SerializeField] private TMP_Text titleText;
    [Tooltip("「2 / 3」のように、何番目かを出す文字")]
    [SerializeField] private TMP_Text countText;

    [Header("見せ方")]
    [Tooltip("演出が終わってから、最初から流し直すまでの間(秒)")]
    [SerializeField, Min(0f)] private float loopHold = 1f;
    [Tooltip("カメラの最初の位置:撮影台の足もとから、カメラの方への距離(m)")]
    [SerializeField, Min(0.2f)] private float cameraDistance = 2.6f;
    [Tooltip("カメラの最初の位置:足もとからの高さ(m)")]
    [SerializeField] private float cameraHeight = 1.3f;
    [Tooltip("体の位置が取れない時の、注目点の足もとからの高さ(m)")]
    [SerializeField] private float pivotHeight = 1f;
    [Tooltip("カメラが動ける範囲(足もとからの半径 m)。0 なら制限しない")]
    [SerializeField, Min(0f)] private float cameraLimitRadius = 5f;

    /// <summary>
    /// Null until SetUnit is first called, so CollectFinishers finds nothing and EnterBondMotions
    /// returns false.
    /// </summary>
    private UnitData unit;
    /// <summary>
    /// Step, PlayCurrent and Close do nothing while this is false, and OpenFinishers starts nothing
    /// while it is true.
    /// </summary>
    private bool viewing;
    /// <summary>
    /// Chooses the list that Count, PlayCurrent and RefreshLabels read: bondEntries when true,
    /// finishers when false.
    /// </summary>
    private bool bondMode;
    private int index;
    /// <summary>
    /// Refilled by CollectFinishers from SetUnit, OpenFinishers and Exit, so its contents follow
    /// the unit last set.
    /// </summary>
    private readonly List<FinisherDefinition> finishers = new List<FinisherDefinition>();
    private readonly List<BondMotionEntry> bondEntries = new List<BondMotionEntry>();
    /// <summary>
    /// The run for the current index; null between runs and after BeginTest has failed.
    /// </summary>
    private FinisherPlayback playback;
    /// <summary>鑑賞を閉じた時に呼ぶ(絆モーションを開いた画面へ戻す)。</summary>
    private Action closed;
    /// <summary>鑑賞に入る時に、ここで隠した物(閉じる時に出し直す)。</summary>
    private readonly List<GameObject> hidden = new List<GameObject>();
    /// <summary>
    /// Taken in Enter before BeginCamera moves the camera, and written back in Exit.
    /// </summary>
    private Vector3 savedCameraPosition;
    private Quaternion savedCameraRotation;

    private void Awake()
    {
        // Listeners are added once here, so disabling and enabling does not stack them.
        if (openButton != null) openButton.onClick.AddListener(OpenFinishers);
        if (previousButton != null) previousButton.onClick.AddListener(() => Step(-1));
        if (nextButton != null) nextButton.onClick.AddListener(() => Step(1));
        if (playButton != null) playButton.onClick.AddListener(() => PlayCurrent(false));
        if (closeButton != null) closeButton.onClick.AddListener(Close);

        if (viewerPanel != null) viewerPanel.SetActive(false);
        // The camera is only driven while viewing.
        if (viewCamera != null) viewCamera.enabled = false;
    }

    /// <summary>
    /// This goes through Exit, not Close, so the closed callback is not invoked.
    /// </summary>
    private void OnDisable()
    {
        // 画面ごと隠れた時(別の画面へ移った・シーンを出た)は、演出とカメラだけ片付ける。
        // The close callback is dropped here: the screen that asked is no longer being returned to.
        if (viewing)
        {
            Exit();
            closed = null;
        }
    }

    /// <summary>強化画面で選んだユニット。鑑賞ボタンの出し入れを決める。</summary>
    public void SetUnit(UnitData newUnit)
    {
        // Another unit while viewing ends the current viewing first, as if closed.
        if (viewing && newUnit != unit)
        {
            // Close invokes the closed callback before the new unit is stored.
            Close();
        }
        unit = newUnit;
        // This also refills finishers for the new unit and hides the open button when nothing can
        // be viewed.
        RefreshOpenButton();
    }

    /// <summary>
    /// 選んでいるユニットの絆モーション(解放済みの物)を、鑑賞モードで開く。
    /// 閉じた時は onClosed を呼ぶ。開けない時(仲間になっていない・見られる物が無い)は false。
    /// </summary>
    public bool EnterBondMotions(Action onClosed)
    {
        if (unit == null || !MetaUpgradeService.IsUnlocked(unit))
        {
            return false;
        }
        // The list is filled before any open viewing is closed, and Exit does not clear it, so
        // Enter can use it right away.
        CollectBondMotions(unit, bondEntries);
        if (bondEntries.Count == 0)
        {
            return false;
        }
        // A viewing already open (the finishers) is closed before the bond motions take over.
        if (viewing)
        {
            Close();
        }
        Enter(true, onClosed);
        return true;
    }

    private void OpenFinishers()
    {
        // Refilled on every press, so trial settings and unlock state are read at that moment.
        CollectFinishers(unit, finishers);
        if (viewing || finishers.Count == 0)
        {
            return;
        }
        Enter(false, null);
    }

    /// <summary>
    /// このユニットの、見られるフィニッシャー(倒される側がこの子の演出)を一覧の順に集める。
    /// 体験版では、決められた1つだけ。まだ仲間になっていない子は、何も見られない。
    /// </summary>
    private void CollectFinishers(UnitData target, List<FinisherDefinition> results)
    {
        // Cleared first, so an early return leaves an empty list, which callers treat as nothing
        // to view.
        results.Clear();
        if (target == null || !MetaUpgradeService.IsUnlocked(target))
        {
            return;
        }

        // Settings is null outside the trial, and also when the asset is missing (no trial limits).
        TrialSettings trial = TrialMode.Settings;
        if (trial != null)
        {
            FinisherDefinition viewable = trial.ViewableFinisher;
            // In the trial, a unit that is not the trial finisher's ally gets nothing, even if the
            // catalog lists finishers for it.
            if (viewable != null && viewable.Ally == target && viewable.IsPlayable(out _))
            {
                results.Add(viewable);
            }
            return;
        }

        if (catalog == null)
        {
            return;
        }
        // Catalog order is kept, and the Contains check drops a definition that is listed twice.
        foreach (FinisherDefinition definition in catalog.Definitions)
        {
            // Only finishers made for this ally are listed; "anyone" finishers belong to no one here.
            if (definition != null && definition.IsEnabled && definition.Ally == target
                && definition.IsPlayable(out _) && !results.Contains(definition))
            {
                results.Add(definition);
            }
        }
    }

    /// <summary>このユニットの絆モーションのうち、解放済みで再生できる物を一覧の順に集める。</summary>
    private static void CollectBondMotions(UnitData target, List<BondMotionEntry> results)
    {
        results.Clear();
        BondMotionCatalog bondCatalog = BondMotionCatalog.Get();
        if (bondCatalog == null || target == null)
        {
            return;
        }
        bondCatalog.CollectFor(target, results);
        // Entries from CollectFor are filtered afterwards, which drops both locked entries and
        // entries that cannot play.
        results.RemoveAll(entry => !BondMotionService.IsUnlocked(entry) || !entry.IsPlayable(out _));
    }

    private int Count => bondMode ? bondEntries.Count : finishers.Count;

    private void Enter(bool bond, Action onClosed)
    {
        viewing = true;
        bondMode = bond;
        closed = onClosed;
        // Each viewing starts at the first entry.
        index = 0;

        hidden.Clear();
        foreach (GameObject part in hideWhileViewing)
        {
            // Only what is shown now is hidden, so closing does not show parts that were off.
            if (part != null && part.activeSelf)
            {
                part.SetActive(false);
                hidden.Add(part);
            }
        }
        // The open button is not recorded in hidden; Exit decides whether it shows again through
        // RefreshOpenButton.
        if (openButton != null) openButton.gameObject.SetActive(false);
        if (viewerPanel != null) viewerPanel.SetActive(true);
        if (previewStage != null) previewStage.SetSuspended(true);
        if (viewCamera != null)
        {
            savedCameraPosition = viewCamera.transform.position;
            savedCameraRotation = viewCamera.transform.rotation;
        }

        // Passing true means the first run also places the camera.
        PlayCurrent(true);
    }

    private void Close()
    {
        if (!viewing)
        {
            return;
        }
        Exit();
        // Cleared before the call, so a callback that opens the viewer again keeps its own.
        Action callback = closed;
        closed = null;
        callback?.Invoke();
    }

    private void Exit()
    {
        // Cleared first, because RefreshOpenButton at the end shows the open button only while
        // viewing is false.
        viewing = false;
        StopPlayback();
        if (viewCamera != null)
        {
            viewCamera.ClearLimit();
            viewCamera.enabled = false;
            // The camera goes back to the pose saved in Enter after its limit is removed and the
            // component is turned off.
            viewCamera.transform.SetPositionAndRotation(savedCameraPosition, savedCameraRotation);
        }
        if (previewStage != null) previewStage.SetSuspended(false);
        if (viewerPanel != null) viewerPanel.SetActive(false);
        // Only the parts that Enter hid are shown again, and hidden is emptied for the next Enter.
        foreach (GameObject part in hidden)
        {
            if (part != null) part.SetActive(true);
        }
        hidden.Clear();
        RefreshOpenButton();
    }

    private void Step(int direction)
    {
        int count = Count;
        // With zero or one entries, stepping does nothing, which matches the buttons that
        // RefreshLabels disables.
        if (!viewing || count <= 1)
        {
            return;
        }
        // Wraps at both ends, e.g. count 3, index 0, direction -1 gives 2.
        index = (index + direction + count) % count;
        PlayCurrent(true);
    }

    /// <summary>今の番号の演出を、最初から流す。resetCamera なら、カメラも最初の見え方に置き直す。</summary>
    private void PlayCurrent(bool resetCamera)
    {
        if (!viewing)
        {
            return;
        }
        // The old run is removed first, so at most one playback host exists at a time.
        StopPlayback();
        int count = Count;
        // An empty list ends the viewing instead of indexing past the end.
        if (count == 0)
        {
            Close();
            return;
        }
        // Clamping keeps an index left over from a longer earlier list inside the current one.
        index = Mathf.Clamp(index, 0, count - 1);

        Vector3 ground = transform.position;
        Vector3 towardCamera = Vector3.back;
        // With towardCamera = (0,0,-1), forward below is Cross((0,1,0),(0,0,1)) = (1,0,0), at
        // right angles to the line to the camera.
        if (previewStage != null)
        {
            // Without a camera the stage still gives its own position and Vector3.back.
            previewStage.TryGetStagePoint(out ground, out towardCamera);
        }
        // 「前」(倒した敵のいる方)を画面の右に向けて、2人を横から見せる。
        Vector3 forward = Vector3.Cross(Vector3.up, -towardCamera);

        // In bond mode the motion and its ally both come from the entry; for finishers the ally is
        // the selected unit.
        FinisherDefinition definition = bondMode ? bondEntries[index].Motion : finishers[index];
        UnitData ally = bondMode ? bondEntries[index].Unit : unit;
        // Each run gets a new host, so StopPlayback can remove the run by destroying that host.
        GameObject host = new GameObject("FinisherView_" + definition.Id);
        playback = host.AddComponent<FinisherPlayback>();
        // The safety time is not used: a looping run never ends on its own.
        if (playback.BeginTest(definition, ground, forward, defaultEnemy, ally, 0f))
        {
            // The run loops in place with loopHold seconds between passes.
            playback.SetLoopInPlace(true, loopHold);
        }
        else
        {
            // On failure the host is removed, but the labels and camera below are still set for
            // this entry.
            Debug.LogWarning($"[鑑賞] 演出「{definition.Id}」を再生できませんでした。", this);
            Destroy(host);
            playback = null;
        }

        RefreshLabels(definition, count);
        if (resetCamera)
        {
            // The play button passes false, so replaying keeps the camera where the user left it.
            BeginCamera(ground, towardCamera);
        }
    }

    private void StopPlayback()
    {
        if (playback == null)
        {
            return;
        }
        // Hidden at once, since Destroy only removes it at the end of the frame.
        playback.SetVisible(false);
        Destroy(playback.gameObject);
        playback = null;
    }

    /// <summary>カメラを、足もとの前(カメラの方)から、演出の体を見る位置に置く。</summary>
    private void BeginCamera(Vector3 ground, Vector3 towardCamera)
    {
        if (viewCamera == null)
        {
            return;
        }
        // 一人の時は胸、2人の時は2人の腰の真ん中を見る。
        Vector3 pivot = ground + Vector3.up * pivotHeight;
        // pivot starts pivotHeight above the ground and stays there when there is no run or when
        // no focus point is found.
        if (playback != null)
        {
            Transform focus = playback.AllyFocus;
            Vector3 center;
            // With no enemy model, the ally's focus point is used; otherwise the pair center is
            // used if TryGetPairCenter finds one.
            if (playback.EnemyModel == null && focus != null)
            {
                pivot = focus.position;
            }
            else if (playback.TryGetPairCenter(out center))
            {
                pivot = center;
            }
        }

        viewCamera.enabled = true;
        // Example: ground (0,0,0), towardCamera (0,0,-1), distance 2.6 and height 1.3 start the
        // camera at (0, 1.3, -2.6).
        viewCamera.Begin(pivot, ground + towardCamera * cameraDistance + Vector3.up * cameraHeight);
        if (cameraLimitRadius > 0f)
        {
            viewCamera.SetLimit(ground, cameraLimitRadius, ground.y + 0.05f);
        }
        else
        {
            viewCamera.ClearLimit();
        }
    }

    private void RefreshLabels(FinisherDefinition definition, int count)
    {
        if (countText != null)
        {
            // Shown 1-based, e.g. index 1 of 3 reads "2 / 3".
            countText.text = $"{index + 1} / {count}";
        }
        if (titleText != null)
        {
            // Bond motions show their entry title, and finishers show the partner name, which may
            // be empty.
            titleText.text = bondMode ? bondEntries[index].DisplayTitle : PartnerName(definition);
        }
        // With one motion there is nothing to step to.
        if (previousButton != null) previousButton.interactable = count > 1;
        if (nextButton != null) nextButton.interactable = count > 1;
    }

    /// <summary>フィニッシャーの相手役の名前(相手役が出ない演出なら空)。</summary>
    private string PartnerName(FinisherDefinition definition)
    {
        // A definition without its own enemy falls back to defaultEnemy, the same actor that
        // BeginTest receives.
        UnitData enemy = definition.Enemy != null ? definition.Enemy : defaultEnemy;
        // The name is empty when there is no enemy clip.
        return definition.EnemyClip != null && enemy != null ? Loc.GetDisplayName(enemy) : string.Empty;
    }

    private void RefreshOpenButton()
    {
        if (openButton == null)
        {
            return;
        }
        CollectFinishers(unit, finishers);
        // The button is shown only outside viewing and when at least one finisher can be viewed.
        openButton.gameObject.SetActive(!viewing && finishers.Count > 0);
    }
}
