/*
 * Places one durability bar above each defense base and one above the headquarters, and keeps them
 * aligned with the 3D scene. Build runs when a map is ready, or at enable if one already exists.
 * It clones hidden templates and fills two parallel lists: bars and the bases they follow, with
 * null standing for the headquarters entry. Each LateUpdate projects every point through the
 * camera, moves the bar there, refreshes its value and fades it in or out. When hideWhenFull is
 * set, a full bar stays hidden unless the mouse is close. A language change rebuilds everything so
 * the labels are translated again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 防衛コアと HQ の上に耐久バーを置き、毎フレーム位置と値を合わせる。
/// 満タンのバーは、設定で隠せる(マウスが近い時は出す)
/// </summary>
public class DurabilityBarLayer : MonoBehaviour
{
    // =========================================================
    // 設定
    // =========================================================

    [Header("部品")]
    [Tooltip("バーを並べる入れ物(画面いっぱいに広げておく)")]
    [SerializeField]
    private RectTransform barContainer;

    [Tooltip("防衛地点のバーの見本(非表示にしておく)")]
    [SerializeField]
    private DurabilityBarView baseBarTemplate;

    [Tooltip("HQ のバーの見本(非表示にしておく)")]
    [SerializeField]
    private DurabilityBarView hqBarTemplate;

    [Tooltip("色を取る UiTheme")]
    [SerializeField]
    private UiTheme theme;

    [Tooltip("3D の位置を画面の位置に直すカメラ。空なら Main Camera を使う")]
    [SerializeField]
    private Camera targetCamera;

    [Header("位置(仮置き)")]
    [Tooltip("防衛コアの中心から、どれだけ上にバーを出すか(m)")]
    [SerializeField]
    private float baseHeightOffset = 3.2f;

    [Tooltip("HQ の攻撃される位置から、どれだけ上にバーを出すか(m)")]
    [SerializeField]
    private float hqHeightOffset = 6f;

    [Header("【CL-5】満タンのバーを隠す(仮置き)")]
    [Tooltip("ON にすると、耐久が満タンのバーを隠す(減った時・占領された時・マウスを近くに乗せた時だけ出す)。OFF ならいつも出す")]
    [SerializeField]
    private bool hideWhenFull;

    [Tooltip("マウスがこの距離(画面 2133×1200 での値)より基地の真ん中に近い時は、満タンでもバーを出す")]
    [SerializeField]
    [Min(0f)]
    private float hoverRadius = 110f;

    [Tooltip("出す・隠すにかける時間(秒)")]
    [SerializeField]
    [Min(0f)]
    private float fadeSeconds = 0.2f;

    // =========================================================
    // 状態
    // =========================================================

    private readonly List<DurabilityBarView> bars = new List<DurabilityBarView>();
    /// <summary>
    /// Index-aligned with bars. A null entry marks the headquarters bar, which reads from the
    /// headquarters field instead.
    /// </summary>
    private readonly List<DefenseBase> bases = new List<DefenseBase>();
    private Headquarters headquarters;
    /// <summary>
    /// The context the current bars were made for. Build returns early when asked for the same one
    /// again.
    /// </summary>
    private MapContext builtFor;

    // =========================================================
    // 購読
    // =========================================================

    private void OnEnable()
    {
        GameEvents.OnMapReady += HandleMapReady;
        Loc.OnLanguageChanged += HandleLanguageChanged;

        // Covers the case where the map was already ready before this component was enabled, so
        // the event was missed.
        if (MapContext.Current != null)
        {
            Build(MapContext.Current);
        }
    }

    private void OnDisable()
    {
        GameEvents.OnMapReady -= HandleMapReady;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    private void Start()
    {
        if (baseBarTemplate != null)
        {
            // The templates are hidden so they never appear as extra bars. CreateBar activates
            // each clone after copying.
            baseBarTemplate.gameObject.SetActive(false);
        }

        if (hqBarTemplate != null)
        {
            hqBarTemplate.gameObject.SetActive(false);
        }
    }

    // =========================================================
    // 置く
    // =========================================================

    private void HandleMapReady(MapContext context)
    {
        Build(context);
    }

    /// <summary>
    /// ラベルは文字列化して持っているので、言語の差し替え時は作り直して再訳させる
    /// </summary>
    private void HandleLanguageChanged()
    {
        if (builtFor != null)
        {
            MapContext context = builtFor;
            // Clearing builtFor first is what lets Build get past its same-context check.
            builtFor = null;
            Build(context);
        }
    }

    private void Build(MapContext context)
    {
        // A repeat of the same context, or no container, leaves the existing bars untouched.
        if (context == null || context == builtFor || barContainer == null)
        {
            return;
        }

        builtFor = context;

        foreach (DurabilityBarView bar in bars)
        {
            // Old bars are destroyed before new ones are made, so a rebuild never doubles them.
            Destroy(bar.gameObject);
        }

        bars.Clear();
        bases.Clear();

        DefenseGrid grid = context.Grid;
        if (grid != null && baseBarTemplate != null)
        {
            for (int lineIndex = 0; lineIndex < grid.Lines.Count; lineIndex++)
            {
                DefenseLine line = grid.Lines[lineIndex];
                if (line == null)
                {
                    continue;
                }

                // Each line's frame colour comes from its index in the grid. Without a theme it is
                // white.
                Color frameColor = theme != null ? theme.GetLineColor(lineIndex) : Color.white;

                foreach (DefenseBase defenseBase in line.Bases)
                {
                    if (defenseBase == null)
                    {
                        continue;
                    }

                    DurabilityBarView bar = CreateBar(baseBarTemplate, $"Bar_{defenseBase.name}");
                    bar.Setup((lineIndex + 1).ToString("00"), frameColor);
                    bars.Add(bar);
                    bases.Add(defenseBase);
                }
            }
        }

        headquarters = context.Headquarters;
        if (headquarters != null && hqBarTemplate != null)
        {
            DurabilityBarView bar = CreateBar(hqBarTemplate, "Bar_HQ");
            bar.Setup(Loc.Get("bar.hq"), theme != null ? theme.FrameColor : Color.white);
            bars.Add(bar);
            // A null placeholder keeps bases the same length as bars.
            bases.Add(null);
        }

        for (int i = 0; i < bars.Count; i++)
        {
            // Forcing the first write sets the bar's cached percent, which IsFull reads on the
            // next line.
            ShowValue(i, force: true);
            bool shown = !hideWhenFull || !bars[i].IsFull;
            // A zero delta and zero fade time make the bar appear or vanish at once, with no fade
            // on build.
            bars[i].SetShown(shown, 0f, 0f);
        }
    }

    private DurabilityBarView CreateBar(DurabilityBarView template, string objectName)
    {
        DurabilityBarView bar = Instantiate(template, barContainer, false);
        bar.name = objectName;
        bar.gameObject.SetActive(true);
        return bar;
    }

    // =========================================================
    // 追従
    // =========================================================
    // バーはカメラと一緒に動かない(画面の 2D の UI)ので、毎フレーム
    // 防衛の頭の上の 3D の位置を画面の位置に直して追いかける

    private void LateUpdate()
    {
        if (bars.Count == 0)
        {
            return;
        }

        // The main camera is looked up lazily and kept. Without one, bars are not moved this
        // frame.
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
            if (targetCamera == null)
            {
                return;
            }
        }

        // マウスが近い時は満タンでもバーを出す
        bool hoverKnown = false;
        Vector2 mouseLocal = Vector2.zero;
        Mouse mouse = Mouse.current;
        if (hideWhenFull && mouse != null)
        {
            Vector2 mouseScreen = mouse.position.ReadValue();
            // A null camera treats the container as a screen-space overlay. If the conversion
            // fails, the mouse is taken as unknown and the hover cannot reveal bars.
            hoverKnown = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                barContainer, mouseScreen, null, out mouseLocal);
        }

        for (int i = 0; i < bars.Count; i++)
        {
            // The headquarters entry uses its own attack point, or the world origin if the
            // headquarters is gone.
            Vector3 basePoint = bases[i] != null ? bases[i].AttackPoint
                : headquarters != null ? headquarters.AttackPoint : Vector3.zero;
            Vector3 worldPoint = basePoint + Vector3.up * (bases[i] != null ? baseHeightOffset : hqHeightOffset);
            Vector3 screenPoint = targetCamera.WorldToScreenPoint(worldPoint);

            // A non-positive z means the point is behind the camera. The bar is then deactivated,
            // and its value is not refreshed until it comes back in front.
            bool placed = screenPoint.z > 0f;
            if (bars[i].gameObject.activeSelf != placed)
            {
                bars[i].gameObject.SetActive(placed);
            }

            if (!placed)
            {
                continue;
            }

            // If the point cannot be mapped into the container, the bar keeps its previous
            // position.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    barContainer, screenPoint, null, out Vector2 local))
            {
                ((RectTransform)bars[i].transform).anchoredPosition = local;
            }

            ShowValue(i, force: false);

            bool shown = !hideWhenFull || !bars[i].IsFull;
            // The hover test is only run for bars hidden for being full. It measures to the base
            // point itself, without the height offset.
            if (!shown && hoverKnown &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    barContainer, targetCamera.WorldToScreenPoint(basePoint), null, out Vector2 basePointLocal))
            {
                // 半径は入れ物の中の座標(画面 2133×1200 での値)で比べる
                shown = (basePointLocal - mouseLocal).sqrMagnitude <= hoverRadius * hoverRadius;
            }

            // Each frame moves the bar's alpha one step toward the target, so the change takes
            // fadeSeconds.
            bars[i].SetShown(shown, Time.unscaledDeltaTime, fadeSeconds);
        }
    }

    private void ShowValue(int index, bool force)
    {
        DefenseBase defenseBase = bases[index];
        if (defenseBase != null)
        {
            bars[index].Show(
                defenseBase.CurrentDurability,
                defenseBase.MaxDurability,
                defenseBase.IsOccupied,
                theme,
                force);
        }
        else if (headquarters != null)
        {
            // The headquarters is never shown as occupied. If it is gone, the bar keeps its last
            // value.
            bars[index].Show(headquarters.CurrentDurability, headquarters.MaxDurability, false, theme, force);
        }
    }
}
