/*
 * Draws an IMGUI panel. It lists either the catalog's finisher definitions or the bond-motion
 * entries, plays the selection through the director, and controls loop, speed and markers. OnGUI
 * draws the header, list, details, controls and help in that order. On each repaint it tells the
 * camera whether the pointer is over the panel. Update plays on Space, or when a looped run's end
 * plus the gap has passed. LateUpdate places the markers at the pose captured at play time, or
 * else at the camera's live pivot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 演出確認シーンの操作パネル担当。
/// 画面左上に一覧を出し、選んだ演出を再生する。
/// </summary>
public class FinisherStudioPanel : MonoBehaviour
{
    /// <summary>モードを覚える印。0 はフィニッシャー演出、1 は絆モーション。</summary>
    public const string BondModePrefKey = "TowerGirls.BondMotion.StudioMode";

    /// <summary>絆モーションで選んでいる行の番号を覚える印。</summary>
    public const string BondSelectPrefKey = "TowerGirls.BondMotion.StudioSelect";

    /// <summary>
    /// Toolbar index 0 maps to bondMode false and index 1 to true.
    /// </summary>
    private static readonly string[] ModeLabels = { "フィニッシャー", "絆モーション" };

    [Tooltip("パネルの大きさの倍率(文字が小さい時は大きくする)")]
    [SerializeField, Min(0.5f)]
    private float uiScale = 1.2f;

    [Tooltip("くりかえし再生の時、演出が終わってから次を始めるまでの間(秒)")]
    [SerializeField, Min(0f)]
    private float loopGap = 0.8f;

    [Tooltip("演出の一覧(Assets/Data/Finishers/FinisherCatalog)")]
    [SerializeField]
    private FinisherCatalog catalog;

    [Tooltip("テスト再生を呼ぶ係(同じシーンの FinisherDirector)")]
    [SerializeField]
    private FinisherDirector director;

    [Tooltip("位置合わせの印を描く係(同じシーンの FinisherStudioMarkers。空なら印を出さない)")]
    [SerializeField]
    private FinisherStudioMarkers markers;

    [Tooltip("パネルの上でカメラが動かないようにするため、知らせる先のカメラ")]
    [SerializeField]
    private FinisherStudioCamera studioCamera;

    /// <summary>
    /// These sizes are in unscaled GUI units; GUI.matrix in OnGUI multiplies them by uiScale.
    /// </summary>
    private const float PanelWidth = 300f;
    private const float Margin = 8f;

    /// <summary>
    /// Each mode keeps its own selection, so switching modes does not lose the other list's choice.
    /// </summary>
    private int selectedIndex;
    private int bondSelectedIndex;
    private bool bondMode;
    private BondMotionCatalog bondCatalog;
    private bool showMarkers = true;
    private bool playOnStart;
    private bool loop;
    private float playSpeed = 1f;
    /// <summary>
    /// A value of -1 means there is no active play. Update and DrawPlayControls both test playEnd
    /// &gt;= 0.
    /// </summary>
    private float playStart = -1f;
    private float playEnd = -1f;
    /// <summary>
    /// While true, the markers stay pinned to playedAnchor and playedForward instead of following
    /// the camera.
    /// </summary>
    private bool hasPlayed;
    private Vector3 playedAnchor;
    private Vector3 playedForward;
    private string status = string.Empty;
    private Vector2 listScroll;

    private void Awake()
    {
        // The bond catalog is fetched once. ListCount treats a null catalog as an empty list.
        bondCatalog = BondMotionCatalog.Get();
        LoadEditorChoice();
    }

    private void Start()
    {
        if (playOnStart)
        {
            StartCoroutine(PlayNextFrame());
        }
    }

    private System.Collections.IEnumerator PlayNextFrame()
    {
        yield return null;
        Play();
    }

    private void LoadEditorChoice()
    {
    }

    private void SetBondMode(bool value)
    {
        bondMode = value;
        SelectInInspector(Selected());
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && keyboard.spaceKey.wasPressedThisFrame)
        {
            Play();
        }

        // Example: if playEnd is 3.2 and loopGap is 0.8, the next Play happens once Time.time
        // reaches 4.0. Time.time is scaled time, so the loop waits while the speed is 0.
        if (loop && playEnd >= 0f && Time.time >= playEnd + loopGap)
        {
            Play();
        }
    }

    private void LateUpdate()
    {
        UpdateMarkers();
    }

    private void OnDisable()
    {
        // Restores normal time, so a slow or stopped speed set by the slider does not outlast this
        // component.
        Time.timeScale = 1f;
    }

    /// <summary>印の出しかたを決める。再生した後はそこに固定したままにし、回るカメラにつられて動かない。</summary>
    private void UpdateMarkers()
    {
        if (markers == null)
        {
            return;
        }

        FinisherDefinition definition = Selected();
        if (!showMarkers || definition == null)
        {
            markers.Hide();
            return;
        }

        // 再生後にカメラの注目点が動いたら、固定した印をやめて今の位置に出し直す。
        Vector3 moved;
        if (hasPlayed && studioCamera != null)
        {
            moved = studioCamera.Pivot - playedAnchor;
            // A squared distance of 0.0025 is 5 cm of pivot movement. Once cleared, the pin stays
            // off until the next successful Play.
            if (moved.sqrMagnitude > 0.0025f)
            {
                hasPlayed = false;
            }
        }

        if (hasPlayed)
        {
            markers.Show(definition, playedAnchor, playedForward);
            return;
        }

        Vector3 anchor;
        Vector3 forward;
        // Without a camera, markers are neither shown nor hidden here, so they keep their last
        // state.
        if (TryGetLivePose(out anchor, out forward))
        {
            markers.Show(definition, anchor, forward);
        }
    }

    /// <summary>カメラの注目点と横向きから、基準点と向きを得る。カメラが無い時は false。</summary>
    private bool TryGetLivePose(out Vector3 anchor, out Vector3 forward)
    {
        anchor = Vector3.zero;
        forward = Vector3.forward;

        if (studioCamera == null)
        {
            return false;
        }

        anchor = studioCamera.Pivot;
        // The anchor faces along the camera's flattened right, that is, across the screen. Show
        // falls back to +Z if this is near zero.
        forward = studioCamera.transform.right;
        forward.y = 0f;

        return true;
    }

    private void OnGUI()
    {
        GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
        // The height is divided by uiScale so that, after scaling, the panel fills the screen.
        // Example: at 1080 pixels and scale 1.2, it is 884 units tall, which is 1060.8 pixels.
        Rect panel = new Rect(Margin, Margin, PanelWidth, Screen.height / uiScale - (Margin * 2f));
        GUI.Box(panel, GUIContent.none);

        // The check is limited to Repaint events, so the camera is updated once per drawn frame
        // rather than on every GUI event.
        if (studioCamera != null && Event.current.type == EventType.Repaint)
        {
            studioCamera.SetInputBlocked(panel.Contains(Event.current.mousePosition));
        }

        GUILayout.BeginArea(new Rect(panel.x + Margin, panel.y + Margin, panel.width - (Margin * 2f), panel.height - (Margin * 2f)));

        DrawHeader();
        // The list takes 30% of the panel height and scrolls inside it.
        DrawList(panel.height * 0.3f);
        DrawDetails();
        DrawPlayControls();
        DrawHelp();

        GUILayout.EndArea();
    }

    private void DrawHeader()
    {
        GUILayout.Label("モーション確認");

        int newMode = GUILayout.Toolbar(bondMode ? 1 : 0, ModeLabels);
        if ((newMode == 1) != bondMode)
        {
            SetBondMode(newMode == 1);
        }

        if (ListCount() == 0)
        {
            GUILayout.Label(bondMode ? "絆モーションの一覧が空です。Tools → Defense → 絆モーション → 新しく作る で足してください。" : "演出の一覧が空です。FinisherCatalog に演出を入れてください。");
        }
    }

    private void DrawList(float height)
    {
        int count = ListCount();
        int current = bondMode ? bondSelectedIndex : selectedIndex;
        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(height));
        for (int index = 0; index < count; index++)
        {
            FinisherDefinition definition = DefinitionAt(index);
            // In finisher mode null rows are skipped. In bond mode they stay in the list as empty
            // rows, so the row index still matches Entries.
            if (definition == null && !bondMode)
            {
                continue;
            }

            // Each row is a button-styled toggle. Clicking the selected row does nothing, and
            // clicking another row selects it.
            if (GUILayout.Toggle(index == current, LabelAt(index), "Button") && index != current)
            {
                if (bondMode)
                {
                    bondSelectedIndex = index;
                }
                else
                {
                    selectedIndex = index;
                }
                SelectInInspector(definition);
            }
        }
        GUILayout.EndScrollView();
    }

    private int ListCount()
    {
        if (bondMode)
        {
            // Returning 0 for a missing catalog keeps DefinitionAt and LabelAt, which index
            // directly, from being reached without a catalog.
            return bondCatalog != null ? bondCatalog.Entries.Count : 0;
        }
        return catalog != null ? catalog.Definitions.Count : 0;
    }

    private FinisherDefinition DefinitionAt(int i)
    {
        if (bondMode)
        {
            BondMotionEntry e = bondCatalog.Entries[i];
            return e != null ? e.Motion : null;
        }
        return catalog.Definitions[i];
    }

    private string LabelAt(int i)
    {
        if (bondMode)
        {
            BondMotionEntry entry = bondCatalog.Entries[i];
            if (entry == null)
            {
                return "(空の行)";
            }
            // キャラ名/好感度の段階/見出し。ここが、どの絆のどの段階かを一目で教える。
            string label = NameOf(entry.Unit, "(キャラ未設定)") + "/" + StageLabel(entry.RequiredStage) + "/" + entry.DisplayTitle;
            string reason;
            return entry.IsPlayable(out reason) ? label : label + "(未設定あり)";
        }
        FinisherDefinition d = catalog.Definitions[i];
        return d.IsEnabled ? d.name : d.name + "(オフ)";
    }

    private static string StageLabel(AffectionStage stage)
    {
        switch (stage)
        {
            case AffectionStage.Distrust: return "不信";
            case AffectionStage.Normal: return "普通";
            case AffectionStage.Trust: return "信頼";
            case AffectionStage.Close: return "親しみ";
            // Any stage value not listed above shows the generic label.
            default: return "絆";
        }
    }

    private void DrawDetails()
    {
        FinisherDefinition definition = Selected();
        if (definition == null)
        {
            return;
        }

        GUILayout.Space(6f);
        if (bondMode)
        {
            // In bond mode the partner is named only when an enemy clip exists; otherwise the
            // motion is shown as solo.
            string enemyName = definition.EnemyClip != null ? NameOf(definition.Enemy, "(ふつうの敵)") : "(なし=一人)";
            GUILayout.Label("キャラ:" + NameOf(definition.Ally, "(なし)") + "  動き:" + NameOf(definition.AllyClip, "(なし)"));
            GUILayout.Label("相手役:" + enemyName + "  動き:" + NameOf(definition.EnemyClip, "(なし)"));
        }
        else
        {
            GUILayout.Label("敵:" + NameOf(definition.Enemy, "(どの敵でも)") + "  動き:" + NameOf(definition.EnemyClip, "(なし)"));
            GUILayout.Label("味方:" + NameOf(definition.Ally, "(どの味方でも)") + "  動き:" + NameOf(definition.AllyClip, "(なし)"));
        }
        GUILayout.Label(string.Format("長さ:{0:0.00} 秒", definition.GetDuration()));

        string reason;
        // Selected returned a non-null definition, so the bond entry at the clamped index is not
        // null here. When the entry fails its own check, only that reason is shown, and the
        // definition check is skipped.
        if (bondMode && !bondCatalog.Entries[bondSelectedIndex].IsPlayable(out reason))
        {
            GUILayout.Label("再生できません:" + reason);
            return;
        }

        if (!definition.IsPlayable(out reason))
        {
            GUILayout.Label("再生できません:" + reason);
        }
    }

    private void DrawPlayControls()
    {
        GUILayout.Space(6f);

        if (GUILayout.Button("再生(Space)", GUILayout.Height(32f)))
        {
            Play();
        }

        loop = GUILayout.Toggle(loop, "くりかえし再生");
        showMarkers = GUILayout.Toggle(showMarkers, "位置の印を出す(黄=基準点 赤=敵 水色=味方)");

        DrawSpeedControls();

        // Elapsed time is shown while a play is running. Otherwise the last status message is
        // shown.
        if (playEnd >= 0f && Time.time < playEnd)
        {
            GUILayout.Label(string.Format("再生中 {0:0.0} / {1:0.0} 秒", Time.time - playStart, playEnd - playStart));
        }
        else if (!string.IsNullOrEmpty(status))
        {
            GUILayout.Label(status);
        }
    }

    /// <summary>再生速度。0 で止まり、0.25 倍や 0.5 倍でゆっくり見られる。</summary>
    private void DrawSpeedControls()
    {
        GUILayout.Label(playSpeed <= 0f ? "再生の速さ:止める" : string.Format("再生の速さ:{0:0.00} 倍", playSpeed));
        // The slider covers 0 to 1, and a speed button pressed in the same frame overrides the
        // slider value.
        float newSpeed = GUILayout.HorizontalSlider(playSpeed, 0f, 1f);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("1倍"))
        {
            newSpeed = 1f;
        }
        if (GUILayout.Button("0.5倍"))
        {
            newSpeed = 0.5f;
        }
        if (GUILayout.Button("0.25倍"))
        {
            newSpeed = 0.25f;
        }
        if (GUILayout.Button("止める"))
        {
            newSpeed = 0f;
        }
        GUILayout.EndHorizontal();

        // Time.timeScale is written only when the value changes, so repaints do not keep resetting
        // it.
        if (!Mathf.Approximately(newSpeed, playSpeed))
        {
            playSpeed = newSpeed;
            Time.timeScale = playSpeed;
        }
    }

    private static void DrawHelp()
    {
        GUILayout.FlexibleSpace();
        GUILayout.Label("右ドラッグ:回る\nホイール:近づく・離れる\n中ドラッグ / Shift+右ドラッグ:動かす\nF:最初の見え方に戻す");
    }

    private void Play()
    {
        FinisherDefinition definition = Selected();
        if (definition == null || director == null)
        {
            status = "演出か FinisherDirector が選べていません。";
            playEnd = -1f;
            return;
        }

        // 前の再生や、くりかえし再生の取り残しを先に始末する。
        FinisherPlayback[] leftovers = UnityEngine.Object.FindObjectsByType<FinisherPlayback>();
        for (int index = 0; index < leftovers.Length; index++)
        {
            UnityEngine.Object.Destroy(leftovers[index].gameObject);
        }

        Vector3 anchor;
        Vector3 forward;
        // The camera pose is captured before PlayTest, so the pinned markers match the view at the
        // moment Play was pressed.
        bool hasPose = TryGetLivePose(out anchor, out forward);

        if (director.PlayTest(definition))
        {
            // 再生した時のカメラの注目点に印を固定し、回るカメラにつられて動かさない。
            if (hasPose)
            {
                hasPlayed = true;
                playedAnchor = anchor;
                playedForward = forward;
            }
            playStart = Time.time;
            // The end time is the start time plus the definition's duration, both in scaled time.
            playEnd = playStart + definition.GetDuration();
            status = string.Empty;
        }
        else
        {
            playEnd = -1f;
            // On failure, looping is switched off and playEnd is cleared, so Update does not keep
            // retrying. Space or the button can still try again.
            loop = false;
            status = "再生できませんでした。Console のログを見てください。";
        }
    }

    private FinisherDefinition Selected()
    {
        int count = ListCount();
        if (count == 0)
        {
            return null;
        }

        if (bondMode)
        {
            // Each call clamps the stored index into range and writes it back, so a list that has
            // shrunk cannot be indexed out of bounds.
            bondSelectedIndex = Mathf.Clamp(bondSelectedIndex, 0, count - 1);
            return DefinitionAt(bondSelectedIndex);
        }

        selectedIndex = Mathf.Clamp(selectedIndex, 0, count - 1);
        // In finisher mode a null entry at this index is returned as null, and callers treat that
        // as no selection.
        return catalog.Definitions[selectedIndex];
    }

    private static string NameOf(UnityEngine.Object asset, string fallback = "(なし)")
    {
        // Unity's overloaded equality also treats destroyed assets as null here, so they get the
        // fallback text.
        return asset != null ? asset.name : fallback;
    }

    private static void SelectInInspector(FinisherDefinition definition)
    {
    }
}
