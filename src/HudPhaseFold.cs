/*
 * Shrinks a UI group while it should be folded, and optionally fades it. The fold decision is
 * remade every frame from three inputs: the combat flag that wave-phase events set, mouse hover
 * over chosen areas, and, when enabled, the saved battle UI size option, which overrides the other
 * two. OnFoldChanged fires as soon as the decision flips. The visible scale then eases toward the
 * new state over foldSeconds of unscaled time. Scale and alpha are written only while the eased
 * amount is still changing.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 画面の「ストーリー通り」のUIを、戦闘中だけ小さくして、邪魔にならないようにする。
///
/// 戦闘が終わると、何もしなくても元の大きさに戻る。「元に戻すボタン」は作らない。
/// </summary>
public class HudPhaseFold : MonoBehaviour
{
    [Tooltip("縮めるまとまり。空なら、この部品が付いた RectTransform")]
    [SerializeField] private RectTransform target;
    [Tooltip("ON にすると、縦だけ縮める(横いっぱいの帯に使う。横まで縮めると、画面の端まで届かなくなるため)")]
    [SerializeField] private bool heightOnly;
    [Tooltip("【DS-1】ON にすると、オプションの「戦闘UIサイズ」(小さく・大きく・自動)に従う。下のユニットカードとアビリティの台だけ ON にする(作戦目標などの表示は、今までどおり自動のまま)")]
    [SerializeField] private bool followsSizeOption;
    [Tooltip("マウスを乗せると、戦闘中でも元の大きさに戻す範囲(まとまりの中の、絵の無い四角など)。空なら、乗せても広げない")]
    [SerializeField] private RectTransform[] hoverAreas;
    [Tooltip("戦闘中の大きさ(1 = 元のまま)。仮置き")]
    [SerializeField, Range(0.3f, 1f)] private float foldedScale = 0.72f;
    [Tooltip("【LB-2】広がっている時(準備中と、マウスを乗せた時)の大きさ(1 = 元のまま)。下のカードの台は、元の大きさだと大きすぎるので少し小さくする。仮置き")]
    [SerializeField, Range(0.3f, 1f)] private float openScale = 1f;
    [Tooltip("戦闘中の濃さ(1 = 元のまま)。1 より小さい時だけ、CanvasGroup を足して薄くする。仮置き")]
    [SerializeField, Range(0f, 1f)] private float foldedAlpha = 1f;
    [Tooltip("たたむ・広げるのにかける時間(秒)。仮置き")]
    [SerializeField, Min(0.01f)] private float foldSeconds = 0.3f;

    /// <summary>「畳んでいい状態か」が変わった時に呼ぶ(引数は畳むかどうか)。</summary>
    public event Action<bool> OnFoldChanged;

    /// <summary>いま、畳んでいい状態(戦闘中で、マウスを乗せていない時など)か。</summary>
    public bool IsFolded { get; private set; }

    /// <summary>
    /// Only the phase event changes this flag, so the group stays open until the first combat phase
    /// arrives.
    /// </summary>
    private bool inCombat;
    /// <summary>
    /// 0 means fully open and 1 means fully folded.
    /// </summary>
    private float amount;
    /// <summary>
    /// The -1 start value forces the first Update to write openScale, even though amount already
    /// starts at 0.
    /// </summary>
    private float appliedAmount = -1f;
    private CanvasGroup group;
    private Camera uiCamera;

    private void Awake()
    {
        if (target == null)
        {
            target = (RectTransform)transform;
        }

        // A CanvasGroup is only found or added when fading is configured; otherwise alpha is never
        // touched. An existing group keeps its own interactable settings.
        if (foldedAlpha < 1f)
        {
            group = target.GetComponent<CanvasGroup>();
            if (group == null)
            {
                // 薄くしても、押せるままにする。
                group = target.gameObject.AddComponent<CanvasGroup>();
                group.interactable = true;
                group.blocksRaycasts = true;
            }
        }

        Canvas canvas = GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the hover test, while the other render modes
        // test against the canvas's world camera.
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            uiCamera = canvas.worldCamera;
        }
    }

    /// <summary>
    /// 合図として使う時。戦闘中も大きさを変えず、渡した範囲にマウスを乗せた時だけ広げる扱いにする。
    /// </summary>
    public void UseAsSignal(params RectTransform[] areas)
    {
        // With the default openScale of 1, both ends of the lerp are 1, so the fold state is
        // reported through IsFolded and OnFoldChanged without any change in size.
        foldedScale = 1f;
        hoverAreas = areas;
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int wave, int totalWaves)
    {
        // Boss counts as combat, and every other phase clears the flag.
        inCombat = phase == WavePhase.Combat || phase == WavePhase.Boss;
    }

    private void Update()
    {
        bool fold = ShouldFold();
        if (fold != IsFolded)
        {
            IsFolded = fold;
            // The event fires immediately, before the scale animation below has moved at all.
            OnFoldChanged?.Invoke(fold);
        }

        float target01 = fold ? 1f : 0f;
        // Unscaled time keeps the animation running while the game is paused. With foldSeconds at
        // 0.3, a full open-to-fold pass takes 0.3 s.
        amount = Mathf.MoveTowards(amount, target01, Time.unscaledDeltaTime / foldSeconds);

        if (Mathf.Approximately(amount, appliedAmount))
        {
            return;
        }
        appliedAmount = amount;

        // SmoothStep eases both ends. Amount 0.5 gives t = 0.5, so with the defaults the scale is
        // lerp(1, 0.72, 0.5) = 0.86.
        float t = Mathf.SmoothStep(0f, 1f, amount);
        float scale = Mathf.Lerp(openScale, foldedScale, t);
        // In height-only mode, width stays at 1 whatever openScale is set to.
        target.localScale = heightOnly ? new Vector3(1f, scale, 1f) : new Vector3(scale, scale, 1f);

        if (group != null)
        {
            group.alpha = Mathf.Lerp(1f, foldedAlpha, t);
        }
    }

    private bool ShouldFold()
    {
        // オプションで「小さく」「大きく」を選んでいる時は、それに従う。
        if (followsSizeOption)
        {
            BattleUiSize size = SaveManager.Data.BattleUiSize;
            // Small always folds and Large never folds; any other value falls through to the
            // automatic rule.
            if (size == BattleUiSize.Small) { return true; }
            if (size == BattleUiSize.Large) { return false; }
        }

        // Hovering only reopens the group during combat; outside combat it is already open.
        return inCombat && !IsHovered();
    }

    private bool IsHovered()
    {
        Mouse mouse = Mouse.current;
        // With no mouse device or no areas configured, the group is never treated as hovered.
        if (mouse == null || hoverAreas == null)
        {
            return false;
        }
        Vector2 position = mouse.position.ReadValue();
        foreach (RectTransform area in hoverAreas)
        {
            if (area != null && RectTransformUtility.RectangleContainsScreenPoint(area, position, uiCamera))
            {
                return true;
            }
        }
        return false;
    }
}
