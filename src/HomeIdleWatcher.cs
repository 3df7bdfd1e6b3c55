/*
 * Counts unscaled seconds without mouse or keyboard input and walks the members through None,
 * Noticed, Knocked and Sleeping against thresholds from gate.Life. Update checks input first: a
 * touch wakes a sleeper with a line and resets the count. Otherwise it tends a sleeper, and in the
 * other phases time only accumulates while the window is focused and the gate reports quiet.
 * Screen-change events reset the count and, on leaving the hub, wake the sleeper and re-arm the
 * knock. Setup must supply the gate, because Update does nothing while it is null.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// ハブに何も触らずにいると、メンバーが構ってほしさで近づいてきて、しまいには寝てしまう仕組みです。
///
/// ● 3つの段階
///   ① 少し放っておかれると、いちばん想いの高いメンバーが「気づいて」会話をします。
///   ② さらに続くと、そのメンバーがガラスの前まで寄ってきて、ガラスをたたきます(近寄りの演出)。
///   ③ それでも続くと、居眠りを始め、時々寝言の会話を漏らします。部屋は少し暗くなります。
///      触るとすぐ、目を開けて起きます。
/// ● どこで触っても「構ってくれた」とみなされるので、最初からやり直しに戻ります。
/// ● ウィンドウのフォーカスを外しているあいだは数えません(触られたとみなすこともありません)。
/// ● ほかの窓や演出が出ていて、ゲートが静かでないあいだも数えません。
/// </summary>
public partial class HomeIdleWatcher : MonoBehaviour
{
    private const string LogPrefix = "[放置]";

    /// <summary>マウスがこれ以上動いたら「触った」と数えます。ふるえている手の震えぐらいは無視します。</summary>
    private const float MouseMoveThreshold = 0.5f;

    /// <summary>寝つくとき、部屋をゆっくり暗くする秒数。</summary>
    private const float DimFadeIn = 2.5f;

    /// <summary>起きるとき、部屋を戻す秒数。</summary>
    private const float DimFadeOut = 0.4f;

    private HomeLiveEventGate gate;

    /// <summary>なにも触られていない秒数。</summary>
    private float idleSeconds;

    /// <summary>いま何段目まで進んでいるか。</summary>
    private Phase phase;

    /// <summary>いま「寝ているメンバー」は何番目か(<see cref="Phase.Sleeping"/>のときだけ意味を持ちます)。</summary>
    private int sleeperIndex = -1;

    /// <summary>いまの訪問で、すでにガラスをたたきに来ていれば true。触られて段から降りても、もう一度はたたきません。</summary>
    private bool knockedThisVisit;

    /// <summary>次に寝息(会話)を再生してよい 経過時間[秒]。</summary>
    private float nextSnore;

    private HomeScreenId screen;

    /// <summary>開発用に先へ進めたとき、フォーカスを外したままでも数えるように印を立てます(通常は false のままです)。</summary>
    private bool devIgnoreFocus;

    /// <summary>ハブのゲートを受け取ります。</summary>
    public void Setup(HomeLiveEventGate liveGate)
    {
        gate = liveGate;
    }

    private void OnEnable()
    {
        GameEvents.OnHomeScreenChanged += HandleScreenChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnHomeScreenChanged -= HandleScreenChanged;

        // この部品が消えたときに、部屋が暗いままにならないよう、戻して手を放します。
        WakeUp(speak: false);
    }

    private void HandleScreenChanged(HomeScreenId newScreen)
    {
        // ハブからほかの画面へ行くときは、寝ていれば起こし、ガラスをたたいた印も戻します。
        // どの画面へ移っても、放置の数えはやり直します。
        if (newScreen != HomeScreenId.Hub && screen == HomeScreenId.Hub)
        {
            WakeUp(speak: false);
            knockedThisVisit = false;
        }

        screen = newScreen;
        // Resetting on every screen change means a return to the hub starts its count from zero.
        ResetIdle();
    }

    /// <summary>
    /// Returns null whenever the gate or its stage is missing, so callers check it before reaching
    /// members.
    /// </summary>
    private HomeHubCast Cast =>
        gate != null && gate.Stage != null ? gate.Stage.Cast : null;

    private HomeChatterDirector Chatter => HomeChatterDirector.Current;

    private void Update()
    {
        if (gate == null)
        {
            return;
        }

        // Input is checked before the sleep and focus gates, so a touch resets the count even
        // while unfocused or not quiet.
        if (WasTouched())
        {
            // 起きているあいだに触ったら、ただ始まりの気持ちに戻すだけです。寝ているあいだに触ったら、起こして1回だけ一言言わせます。
            if (phase == Phase.Sleeping)
            {
                WakeUp(speak: true);
            }

            ResetIdle();
            return;
        }

        // Sleep upkeep ignores focus and quiet, so the face is kept and sleep talk can continue
        // while the window is in the background.
        if (phase == Phase.Sleeping)
        {
            KeepSleeping();
            return;
        }

        // フォーカスを外しているあいだや、ゲートが静かでない(ほかの窓や演出が出ている)あいだは数えません。
        if ((!Application.isFocused && !devIgnoreFocus) || !gate.IsQuiet)
        {
            return;
        }

        // Unscaled time keeps counting when the time scale is zero.
        idleSeconds += Time.unscaledDeltaTime;
        HomeLifeData life = gate.Life;

        // The else-if chain advances at most one phase per frame. Sleeping is set inside
        // FallAsleep rather than here, because that step can fail.
        if (phase == Phase.None && idleSeconds >= life.IdleNoticeSeconds)
        {
            phase = Phase.Noticed;
            Notice();
        }
        else if (phase == Phase.Noticed && idleSeconds >= life.IdleKnockSeconds)
        {
            phase = Phase.Knocked;
            Knock();
        }
        else if (phase == Phase.Knocked && idleSeconds >= life.IdleSleepSeconds)
        {
            FallAsleep();
        }
    }

    /// <summary>何かに触っている、または入力が動いているかどうか。キーの押しっぱなしは数えません。</summary>
    private static bool WasTouched()
    {
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            // マウスの動き・クリック・ホイールを見ます。
            if (mouse.delta.ReadValue().sqrMagnitude > MouseMoveThreshold * MouseMoveThreshold
                || mouse.leftButton.wasPressedThisFrame
                || mouse.rightButton.wasPressedThisFrame
                || mouse.scroll.ReadValue().sqrMagnitude > 0.01f)
            {
                return true;
            }
        }

        Keyboard keyboard = Keyboard.current;
        // wasPressedThisFrame is true only on the press frame, which is why a held key is not
        // counted.
        return keyboard != null && keyboard.anyKey.wasPressedThisFrame;
    }

    private void ResetIdle()
    {
        idleSeconds = 0f;
        devIgnoreFocus = false;
        // A sleeper's phase is left alone, so only WakeUp leaves Sleeping and the hold and dim are
        // undone together.
        if (phase != Phase.Sleeping)
        {
            phase = Phase.None;
        }
    }

    /// <summary>声をかける相手。想いがいちばん高いメンバーの番号を返します。メンバーがいなければ -1 です。</summary>
    private int PickMember()
    {
        HomeHubCast cast = Cast;
        if (cast == null || cast.Members.Count == 0)
        {
            return -1;
        }

        int best = 0;
        // The strict comparison keeps the earliest index on ties: affections 5, 8 and 8 give index
        // 1.
        for (int i = 1; i < cast.Members.Count; i++)
        {
            if (AffectionService.Get(cast.Members[i].Id) > AffectionService.Get(cast.Members[best].Id))
            {
                best = i;
            }
        }

        return best;
    }

    private enum Phase
    {
        None = 0,
        Noticed = 1,
        Knocked = 2,
        Sleeping = 3,
    }
}
