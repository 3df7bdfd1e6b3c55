/*
 * Animates one dock card's body in three ways: it rises and fades in from below the first time it
 * is enabled, it lifts while selected, and a light band sweeps across it on request. Update
 * advances the lift, entry and sweep timers with unscaled time, so the motion keeps running while
 * time scale is zero, and Apply writes the pose. The component turns itself off once all three
 * have settled. SetLifted and PlaySweep turn it back on.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 置き台のカードの、出る時と選んだ時の動き。
/// 浮き上がり・下から出てくる動き・光の帯を、本体に当てる
/// </summary>
public class DockCardMotion : MonoBehaviour
{
    // =========================================================
    // 設定
    // =========================================================

    [Header("部品")]
    [Tooltip("浮き上がる本体(カードの見た目の親)")]
    [SerializeField]
    private RectTransform body;

    [Tooltip("出てくる時に、本体を透明から不透明にする CanvasGroup(本体に付ける)")]
    [SerializeField]
    private CanvasGroup bodyGroup;

    [Tooltip("光の帯(本体の子。本体の形で切り抜かれる)。空なら光らせない")]
    [SerializeField]
    private RectTransform sweep;

    [Tooltip("光の帯の画像(濃さを変える)")]
    [SerializeField]
    private Image sweepImage;

    [Header("浮き上がり(仮置き)")]
    [Tooltip("選んでいる間に浮かせる高さ(px)")]
    [SerializeField]
    [Min(0f)]
    private float liftHeight = 12f;

    [Tooltip("浮き上がる・下りるのにかかる時間(秒)")]
    [SerializeField]
    [Min(0.01f)]
    private float liftTime = 0.12f;

    [Header("光の帯(仮置き)")]
    [Tooltip("光の帯が左から右へ流れきる時間(秒)")]
    [SerializeField]
    [Min(0.01f)]
    private float sweepDuration = 0.45f;

    [Tooltip("光の帯の一番濃い時の濃さ(0〜1)")]
    [SerializeField]
    [Range(0f, 1f)]
    private float sweepAlpha = 0.55f;

    [Header("出てくる動き(仮置き)")]
    [Tooltip("出てくる時に、どれだけ下から上がってくるか(px)")]
    [SerializeField]
    [Min(0f)]
    private float enterDistance = 70f;

    [Tooltip("出てくるのにかかる時間(秒)")]
    [SerializeField]
    [Min(0.01f)]
    private float enterDuration = 0.32f;

    [Tooltip("並びの1つ右のカードを、どれだけ遅らせて出すか(秒)")]
    [SerializeField]
    [Min(0f)]
    private float enterStagger = 0.045f;

    // =========================================================
    // 状態
    // =========================================================

    private bool lifted;
    /// <summary>
    /// Lift progress from 0 to 1, moved linearly toward the target. Apply smooths it.
    /// </summary>
    private float lift;
    /// <summary>
    /// Starts negative to delay a card by its place in the row, then counts up to enterDuration.
    /// </summary>
    private float enterTime;
    private bool entering;
    /// <summary>
    /// The entry plays once for this component. Later re-enables skip it.
    /// </summary>
    private bool hasEntered;

    // 光の帯の経過時間(秒)。負の時は光らない
    private float sweepTime = -1f;

    // =========================================================
    // 出る(初めて有効になった時に始まる。並びの順に遅らせる)
    // =========================================================

    private void OnEnable()
    {
        if (!hasEntered)
        {
            hasEntered = true;
            entering = true;
            // Example: sibling index 2 with a stagger of 0.045 starts at −0.09. The card waits
            // 0.09 s while Apply clamps its progress to 0, so it stays fully down and transparent.
            enterTime = -enterStagger * transform.GetSiblingIndex();
        }

        // Applying at once shows the starting pose on the first frame instead of one frame at
        // rest.
        Apply();
    }

    private void OnDisable()
    {
        entering = false;
        // Disabling jumps to the end state: the lift snaps to its target, and the entry and sweep
        // stop. The self-disable in Update also comes through here, which clears any tiny
        // remaining lift.
        lift = lifted ? 1f : 0f;
        sweepTime = -1f;
        Apply();
    }

    // =========================================================
    // 外から
    // =========================================================

    public void SetLifted(bool value)
    {
        if (lifted == value)
        {
            return;
        }

        lifted = value;
        // Turning the component on restarts Update, so the lift moves toward the new target.
        enabled = true;
    }

    /// <summary>光の帯を左から右へ流す</summary>
    public void PlaySweep()
    {
        // Without both band parts there is nothing to draw, and the call does nothing.
        if (sweep == null || sweepImage == null)
        {
            return;
        }

        sweepTime = 0f;
        sweep.gameObject.SetActive(true);
        enabled = true;
    }

    private void Update()
    {
        float delta = Time.unscaledDeltaTime;

        // The step is delta/liftTime, so a full rise takes liftTime. With 0.12 s at 60 fps, each
        // frame moves about 0.14.
        lift = Mathf.MoveTowards(lift, lifted ? 1f : 0f, delta / liftTime);

        if (entering)
        {
            enterTime += delta;
            if (enterTime >= enterDuration)
            {
                entering = false;
            }
        }

        if (sweepTime >= 0f)
        {
            sweepTime += delta;
            if (sweepTime >= sweepDuration)
            {
                sweepTime = -1f;
            }
        }

        Apply();

        // Disabling here runs OnDisable, which snaps the lift to its target and applies the final
        // pose.
        if (Mathf.Approximately(lift, lifted ? 1f : 0f) && !entering && sweepTime < 0f)
        {
            enabled = false;
        }
    }

    // =========================================================
    // 反映
    // =========================================================

    private void Apply()
    {
        if (body == null)
        {
            return;
        }

        // 出てくる動き: 3 次の減速で下から上がり、透明から不透明になる
        float enterOffsetY = 0f;
        float alpha = 1f;
        if (entering)
        {
            float time01 = Mathf.Clamp01(enterTime / enterDuration);
            // Cubic ease-out. Halfway through (0.5) gives 0.875, so the card sits 70×0.125 = 8.75
            // px low at alpha 0.875.
            float eased = 1f - Mathf.Pow(1f - time01, 3f);
            enterOffsetY = -enterDistance * (1f - eased);
            alpha = eased;
        }

        // 上がった高さ(0〜1。滑らかに始まり、滑らかに止まる)
        float lift01 = lift * lift * (3f - 2f * lift);
        // The body's x is always reset to 0; only y carries the lift and the entry offset.
        body.anchoredPosition = new Vector2(0f, liftHeight * lift01 + enterOffsetY);

        if (bodyGroup != null)
        {
            bodyGroup.alpha = alpha;
        }

        // 光の流れ
        if (sweep == null)
        {
            return;
        }

        bool sweeping = sweepTime >= 0f;
        // The active state is only touched when it differs, so the band is not toggled every
        // frame.
        if (sweep.gameObject.activeSelf != sweeping)
        {
            sweep.gameObject.SetActive(sweeping);
        }

        if (sweeping)
        {
            float sweep01 = Mathf.Clamp01(sweepTime / sweepDuration);
            float cardWidth = body.rect.width;
            float bandWidth = sweep.rect.width;
            // The band travels from one band-width before 0 to one band-width past the card's
            // width. Example: a 200 px card and a 60 px band go from −60 to 260, reaching 100 at
            // the midpoint.
            sweep.anchoredPosition = new Vector2(Mathf.Lerp(-bandWidth, cardWidth + bandWidth, sweep01), 0f);

            Color c = sweepImage.color;
            // Sine over the run: zero at both ends and sweepAlpha at the middle.
            c.a = sweepAlpha * Mathf.Sin(sweep01 * Mathf.PI);
            sweepImage.color = c;
        }
    }
}
