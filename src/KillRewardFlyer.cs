/*
 * Animates kill rewards as UI particles that burst from where an enemy fell and fly into the funds
 * or score label, with an optional "+amount" popup and a throttled coin chime. The two handlers
 * subscribed to GameEvents turn a bounty or a kill score into a particle count and call Launch.
 * Launch projects the world position into this layer, claims free slots in fixed pools built in
 * Awake, and splits the amount across them. Update then moves each claimed slot through a short
 * straight burst and a curved flight, and Finish frees the slot, reports its amount and, for
 * coins, plays the chime. All timing uses unscaled time, so the effects keep moving while the time
 * scale is zero.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// 撃破の報酬が飛んでくる見た目。倒れた場所から粒が飛んで、吸い込まれるみたいに
/// 表示へ入っていく。
///   ・お金のコイン → お金の数字(FundsDisplay が出してる文字)へ。届くたびに
///     チャリン と音も出す。
///   ・スコアの光 → スコアの数字(ScoreDisplay が出してる文字)へ。敵が重いほど多い。
///
/// なぜこうしてあるか:左下の小さい表示を見続けるのは苦しいので、倒したあそこから
/// 出て、見ている 3D の画面から目をそらさないで済むようにする。文字のかたまりより、
/// 粒がいくつも飛ぶほうが「もらった」のが読める。
///
/// 置き方:
///   GameCanvas (覆っている画面と同じ大きさ)
///     └ RewardFlyLayer (RectTransform。RectTransform と KillRewardFlyer を付ける)
/// 表示の数字と「つなぐもの」を KillRewardSetup が入れる。
/// </summary>
public class KillRewardFlyer : MonoBehaviour
{
    /// <summary>
    /// Fixed size of the particle pool, allocated once in Awake. When every slot is in flight, new
    /// rewards get fewer particles or none at all.
    /// </summary>
    [Header("数")]
    [Tooltip("同時に飛ばせる粒の数(コインと光を合わせて)")]
    [SerializeField][Min(1)]
    private int poolSize = 80;

    [Tooltip("コイン1個あたりのお金。撃破報酬をこれで割った数のコインを出す")]
    [SerializeField][Min(1)]
    private int coinValue = 5;

    /// <summary>
    /// Lower and upper bound for the coin count taken from bounty / coinValue. They apply before
    /// the low-quality halving and before the count is capped at the amount.
    /// </summary>
    [SerializeField][Min(1)]
    private int minCoins = 3;

    [SerializeField][Min(1)]
    private int maxCoins = 10;

    [Tooltip("スコアの光の最大の数。光の数は、倍率を掛ける前のスコアと同じ(ふつうの敵 1、重い敵 3、ボス 6)")]
    [SerializeField][Min(1)]
    private int maxSparks = 6;

    [Header("見た目")]
    [SerializeField][Min(1f)]
    private float coinSize = 26f;

    [SerializeField]
    private Color coinColor = Color.white;

    [SerializeField][Min(1f)]
    private float sparkSize = 18f;

    [SerializeField]
    private Color sparkColor = Color.white;

    [Tooltip("届く直前の大きさの倍率(だんだん小さくして、表示に吸い込まれる感じにする)")]
    [SerializeField][Range(0.1f, 1f)]
    private float endScale = 0.7f;

    [Tooltip("倒れた場所(足元)から、粒を出す高さ(m)")]
    [SerializeField][Min(0f)]
    private float worldHeight = 1.2f;

    [Tooltip("表示の文字のどこを狙うか(0〜1。0.75, 0.5 なら、文字の枠の右寄りの真ん中)")]
    [SerializeField] private Vector2 targetAnchor = new Vector2(0.75f, 0.5f);

    [Header("動き")]
    [Tooltip("倒れた場所ではじける時間(秒)")]
    [SerializeField][Min(0.01f)]
    private float burstSeconds = 0.14f;

    /// <summary>
    /// x and y are the minimum and maximum of a random speed. burstUpward is added to the vertical
    /// part after the random direction is chosen.
    /// </summary>
    [Tooltip("はじける速さの下限と上限(画面の点/秒。画面の基準は横 2133)")]
    [SerializeField] private Vector2 burstSpeed = new Vector2(120f, 280f);

    [Tooltip("はじける時に、上へ足す速さ(上へ跳ねる感じを出す)")]
    [SerializeField]
    private float burstUpward = 90f;

    /// <summary>
    /// Each particle picks its own flight time in this range, so particles from one burst land at
    /// slightly different moments.
    /// </summary>
    [Tooltip("表示まで飛ぶ時間の下限と上限(秒)")]
    [SerializeField] private Vector2 flySeconds = new Vector2(0.42f, 0.5f);

    [Tooltip("1粒ずつ出すのを遅らせる時間(秒)。まとめて出すより、つながって流れて見える")]
    [SerializeField][Min(0f)]
    private float stagger = 0.035f;

    [Tooltip("カーブのふくらみの、横の幅と、上への高さ(下限・上限)")]
    [SerializeField]
    private float curveSide = 250f;

    /// <summary>
    /// The Bezier control point sits this far above the burst end, plus a random sideways offset
    /// within plus or minus curveSide, so each path bends differently.
    /// </summary>
    [SerializeField] private Vector2 curveHeight = new Vector2(200f, 380f);

    [Header("「+10」の文字")]
    [SerializeField]
    private bool showPopup = true;

    [SerializeField][Min(1)]
    private int popupPoolSize = 12;

    [SerializeField][Min(1f)]
    private float popupFontSize = 30f;

    [SerializeField]
    private Color popupColor = new Color(1f, 0.65f, 0.14f);

    /// <summary>
    /// Added to the launch point so the "+amount" text appears beside the burst rather than on top
    /// of it.
    /// </summary>
    [SerializeField] private Vector2 popupOffset = new Vector2(34f, 46f);

    [SerializeField][Min(0f)]
    private float popupRise = 40f;

    [SerializeField][Min(0.1f)]
    private float popupSeconds = 0.8f;

    [SerializeField][Range(0f, 1f)]
    private float coinVolume = 0.35f;

    [Tooltip("音を続けて鳴らす時の、最低の間隔(秒)。コインが一度にたくさん届いても、うるさくならないように")]
    [SerializeField][Min(0f)]
    private float coinSoundInterval = 0.045f;

    [Header("コインが届いた音(KillRewardSetup が入れる)")]
    [SerializeField]
    private AudioClip coinClip;

    // 高さを少しずつ変えて、同じ音の粒が並ぶ感じを消す。
    [SerializeField] private Vector2 coinPitchRange = new Vector2(0.95f, 1.12f);

    [SerializeField]
    private AudioMixerGroup outputGroup;

    /// <summary>
    /// Number of AudioSources the chime rotates through; they are only created when coinClip is
    /// assigned at Awake.
    /// </summary>
    [SerializeField][Min(1)]
    private int audioPoolSize = 3;

    // ---- つなぐもの (KillRewardSetup が入れる) ----

    [Header("つなぐもの(KillRewardSetup が入れる)")]
    [Tooltip("お金の数字の文字(FundsDisplay の文字)。コインはここへ飛ぶ。空ならコインを飛ばさない")]
    [SerializeField]
    private TMP_Text fundsTarget;

    [Tooltip("スコアの数字の文字(ScoreDisplay の文字)。光はここへ飛ぶ。空なら光を飛ばさない")]
    [SerializeField]
    private TMP_Text scoreTarget;

    [Tooltip("コインの絵(FUNDS のアイコンと同じもの)")]
    [SerializeField]
    private Sprite coinSprite;

    [Tooltip("スコアの光の絵(丸い点)")]
    [SerializeField]
    private Sprite sparkSprite;

    [Tooltip("3D の位置を画面の位置に直すカメラ。空なら Main Camera を使う")]
    [SerializeField]
    private Camera targetCamera;

    /// <summary>
    /// Compared with QualitySettings.GetQualityLevel() using &lt;=, so the default 0 halves
    /// particles only at the lowest level.
    /// </summary>
    [Tooltip("この画質の番号以下なら、粒の数を半分にする(0 = 低)")]
    [SerializeField]
    private int lowQualityLevel;

    // ---- 中身 ----

    [NonSerialized] private Image[] images = Array.Empty<Image>();

    /// <summary>
    /// Per-slot arrays that share the particle slot index. A slot's entries only mean something
    /// while isFlying is true for that slot.
    /// </summary>
    [NonSerialized] private RewardKind[] kinds = Array.Empty<RewardKind>();

    [NonSerialized] private Vector2[] starts = Array.Empty<Vector2>();

    [NonSerialized] private Vector2[] velocities = Array.Empty<Vector2>();

    [NonSerialized] private Vector2[] controls = Array.Empty<Vector2>();

    /// <summary>
    /// Unscaled time at which a slot starts moving. Because of stagger, it can lie in the future.
    /// </summary>
    [NonSerialized] private float[] startTimes = Array.Empty<float>();

    [NonSerialized] private float[] durations = Array.Empty<float>();

    [NonSerialized] private int[] amounts = Array.Empty<int>();

    [NonSerialized] private bool[] isFlying = Array.Empty<bool>();

    /// <summary>
    /// Number of slots with isFlying set. Update skips the whole particle loop while it is zero.
    /// </summary>
    [NonSerialized] private int flyingCount;

    [NonSerialized] private TextMeshProUGUI[] popups = Array.Empty<TextMeshProUGUI>();

    [NonSerialized] private Vector2[] popupStarts = Array.Empty<Vector2>();

    [NonSerialized] private float[] popupStartTimes = Array.Empty<float>();

    [NonSerialized] private bool[] popupPlaying = Array.Empty<bool>();

    /// <summary>
    /// Round-robin index into the popup pool. When more popups are shown than the pool holds, the
    /// oldest one is reused mid-animation.
    /// </summary>
    [NonSerialized] private int nextPopup;

    [NonSerialized] private AudioSource[] audioSources = Array.Empty<AudioSource>();

    /// <summary>
    /// Starts at negative infinity so the first coin chime always passes the interval check.
    /// </summary>
    [NonSerialized] private float lastCoinSoundTime = float.NegativeInfinity;

    [NonSerialized] private int nextAudio;

    [NonSerialized] private RectTransform layer;

    [NonSerialized] private Canvas rootCanvas;

    private void Awake()
    {
        // Particles and popups are placed through anchoredPosition in this RectTransform's local
        // space, and TryWorldToLocal converts into the same space.
        layer = (RectTransform)transform;
        var parent = GetComponentInParent<Canvas>();
        // The root canvas decides whether the screen-to-local conversion needs a camera.
        rootCanvas = parent != null ? parent.rootCanvas : null;
        CreateParticles();
        CreatePopups();
        CreateAudioSources();
    }

    private void OnEnable()
    {
        GameEvents.OnBountyPaid += HandleBountyPaid;
        GameEvents.OnKillScoreAdded += HandleKillScoreAdded;
    }

    private void OnDisable()
    {
        GameEvents.OnBountyPaid -= HandleBountyPaid;
        GameEvents.OnKillScoreAdded -= HandleKillScoreAdded;

        // 画面が無効になったら、飛んでいる粒は終わりにする(表示ごと消える)。
        for (var i = 0; i < images.Length; i++)
        {
            if (isFlying[i])
            {
                // Frees the slot without sound, but Finish still raises the arrival event with the
                // slot's amount.
                Finish(i, playSound: false);
            }
        }
    }

    /// <summary>
    /// Allocates every per-slot array at poolSize and one hidden, non-raycast Image child per slot.
    /// </summary>
    private void CreateParticles()
    {
        images = new Image[poolSize];
        kinds = new RewardKind[poolSize];
        starts = new Vector2[poolSize];
        velocities = new Vector2[poolSize];
        controls = new Vector2[poolSize];
        startTimes = new float[poolSize];
        durations = new float[poolSize];
        amounts = new int[poolSize];
        isFlying = new bool[poolSize];

        for (var i = 0; i < poolSize; i++)
        {
            var go = new GameObject($"RewardParticle{i}", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var image = go.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            image.enabled = false;
            images[i] = image;
        }
    }

    private void CreatePopups()
    {
        // With showPopup off, the popup arrays stay empty, and ShowPopup and UpdatePopups then do
        // nothing.
        if (!showPopup)
        {
            return;
        }

        popups = new TextMeshProUGUI[popupPoolSize];
        popupStarts = new Vector2[popupPoolSize];
        popupStartTimes = new float[popupPoolSize];
        popupPlaying = new bool[popupPoolSize];

        for (var i = 0; i < popupPoolSize; i++)
        {
            // 文字は TextMeshProUGUI を直接作って、layer の下に置く。
            var textObject = new GameObject($"RewardPopup{i}", typeof(RectTransform));
            textObject.transform.SetParent(transform, false);
            var popup = textObject.AddComponent<TextMeshProUGUI>();
            // The font is copied from the funds label only if that label is already assigned when
            // Awake runs; otherwise the TextMeshPro default stays.
            if (fundsTarget != null)
            {
                popup.font = fundsTarget.font;
            }

            popup.fontSize = popupFontSize;
            popup.fontStyle = FontStyles.Bold;
            popup.alignment = TextAlignmentOptions.Center;
            popup.textWrappingMode = TextWrappingModes.NoWrap;
            popup.raycastTarget = false;
            popup.color = popupColor;
            popup.rectTransform.sizeDelta = new Vector2(160f, 50f);
            popup.enabled = false;
            popups[i] = popup;
        }
    }

    private void CreateAudioSources()
    {
        // Without a clip no sources are made, and PlayCoinSound returns early on the empty array.
        if (coinClip == null)
        {
            return;
        }

        audioSources = new AudioSource[audioPoolSize];
        for (var i = 0; i < audioPoolSize; i++)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.outputAudioMixerGroup = outputGroup;
            audioSources[i] = source;
        }
    }

    private void HandleBountyPaid(Vector3 worldPosition, int amount)
    {
        // Example: a bounty of 23 with coinValue 5 gives 4.6, which rounds to 5 and stays 5 after
        // the clamp. A bounty of 5 gives 1, which is raised to minCoins 3.
        var count = Mathf.Clamp(Mathf.RoundToInt((float)amount / coinValue), minCoins, maxCoins);
        // The popup appears only when particles actually launched, so an off-screen kill or a full
        // pool produces neither.
        if (Launch(RewardKind.Funds, worldPosition, amount, count, out var start))
        {
            ShowPopup(start, amount);
        }
    }

    private void HandleKillScoreAdded(Vector3 worldPosition, int value)
    {
        // One spark per point of raw score, capped at maxSparks. For example, a value of 3 yields
        // 3 sparks worth 1 each.
        var count = Mathf.Clamp(value, 1, maxSparks);
        Launch(RewardKind.Score, worldPosition, value, count, out _);
    }

    /// <summary>粒をいくつか出して飛ばす。出し始めた場所(layer の中の位置)を返す。</summary>
    private bool Launch(RewardKind kind, Vector3 worldPosition, int amount, int count, out Vector2 start)
    {
        start = Vector2.zero;

        var target = kind == RewardKind.Funds ? fundsTarget : scoreTarget;
        var sprite = kind == RewardKind.Funds ? coinSprite : sparkSprite;
        if (amount <= 0 || target == null || sprite == null || images.Length == 0)
        {
            return false;
        }

        // Fails when no camera is found, or when the point is behind the camera or off screen, so
        // nothing is launched.
        if (!TryWorldToLocal(worldPosition, out start))
        {
            return false;
        }

        // 画質が下の段階なら、粒を半分にして軽くする(粒に乗せる金額の合計は変わらない)。
        if (QualitySettings.GetQualityLevel() <= lowQualityLevel)
        {
            // Integer halving: 5 becomes 2, and 1 stays 1 because of the Max.
            count = Mathf.Max(1, count / 2);
        }

        // 1粒に最低 1 は乗るように、金額より多くは出さない。空いている粒が無い時は出さない。
        count = Mathf.Min(count, amount);
        // Can return fewer slots than requested when the pool is busy. The amount is then spread
        // over however many slots were found.
        var slots = FindFreeSlots(count);
        if (slots.Length == 0)
        {
            return false;
        }

        // 飛び始めたことを知らせる。
        GameEvents.RaiseRewardFlyStarted(kind, amount);

        var now = Time.unscaledTime;
        // Example: 23 over 5 slots gives per 4. Slots 0 to 3 carry 4 each and the last carries the
        // remaining 7, so the total stays 23. Because count was capped at amount, per is at least
        // 1.
        var per = amount / slots.Length;
        var remainder = amount;
        var size = kind == RewardKind.Funds ? coinSize : sparkSize;

        for (var i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            // 金額は粒の数で割るので、端数を最後の粒に足して合計を合わせる。
            var value = (i == slots.Length - 1) ? remainder : per;
            remainder -= value;

            var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            var velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))
                           * UnityEngine.Random.Range(burstSpeed.x, burstSpeed.y);
            velocity.y += burstUpward;

            // The burst end is fixed here so the control point can be placed relative to it.
            // UpdateParticles recomputes the same point from starts and velocities.
            var burstEnd = start + velocity * burstSeconds;
            var curveTop = burstEnd + new Vector2(
                UnityEngine.Random.Range(-curveSide, curveSide),
                UnityEngine.Random.Range(curveHeight.x, curveHeight.y));

            kinds[slot] = kind;
            starts[slot] = start;
            velocities[slot] = velocity;
            controls[slot] = curveTop;
            // The i-th particle waits i * stagger seconds, which gives 0, 0.035, 0.07 and so on
            // with the default.
            startTimes[slot] = now + (i * stagger);
            durations[slot] = UnityEngine.Random.Range(flySeconds.x, flySeconds.y);
            amounts[slot] = value;
            isFlying[slot] = true;
            flyingCount++;

            var image = images[slot];
            image.sprite = sprite;
            image.color = kind == RewardKind.Funds ? coinColor : sparkColor;
            image.rectTransform.sizeDelta = new Vector2(size, size);
            image.rectTransform.anchoredPosition = start;
            image.rectTransform.localScale = Vector3.one;
            // Kept hidden until UpdateParticles sees the start time reached, so waiting particles
            // don't sit visible at the launch point.
            image.enabled = false;
        }

        return true;
    }

    /// <summary>空いている粒の場所を、小さい順に count 個まで返す。</summary>
    private int[] FindFreeSlots(int count)
    {
        var found = 0;
        var result = new int[count];
        // Scans from slot 0 and stops once count free slots are found, so low indices are reused
        // first.
        for (var i = 0; i < isFlying.Length && found < count; i++)
        {
            if (!isFlying[i])
            {
                result[found++] = i;
            }
        }

        if (found < count)
        {
            Array.Resize(ref result, found);
        }

        return result;
    }

    /// <summary>倒れた場所(3D)を、layer のローカル座標に直す。</summary>
    private bool TryWorldToLocal(Vector3 worldPosition, out Vector2 local)
    {
        local = Vector2.zero;

        if (targetCamera == null)
        {
            // The main camera found here is stored in targetCamera and reused on later calls.
            targetCamera = Camera.main;
        }

        if (targetCamera == null)
        {
            return false;
        }

        var screen = targetCamera.WorldToScreenPoint(worldPosition + Vector3.up * worldHeight);
        // A z of 0 or less means the point is behind the camera. Points outside the screen
        // rectangle are rejected too.
        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f
            || screen.x > Screen.width || screen.y > Screen.height)
        {
            return false;
        }

        // Overlay の Canvas ならカメラは渡さない。それ以外は Canvas のカメラを使う。
        var cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? rootCanvas.worldCamera
            : null;
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(layer, screen, cam, out local);
    }

    /// <summary>いま表示しているお金・スコアの文字が出ている場所(コインと光が飛ぶ先)。</summary>
    private Vector2 TargetLocal(RewardKind kind)
    {
        var label = kind == RewardKind.Funds ? fundsTarget : scoreTarget;
        if (label == null)
        {
            return Vector2.zero;
        }

        // 数字が書いてある四角(rect)の中の targetAnchor の位置を狙う。
        var rect = label.rectTransform;
        // rect.x and rect.y are the lower-left corner in the label's local space. With width 200
        // and x -100, an anchor x of 0.75 gives -100 + 150 = 50.
        var r = rect.rect;
        var world = rect.TransformPoint(new Vector3(
            r.x + (r.width * targetAnchor.x),
            r.y + (r.height * targetAnchor.y),
            0f));
        // The point goes through world space so it works even when the label and this layer have
        // different parents.
        return layer.InverseTransformPoint(world);
    }

    private void Update()
    {
        // 飛んでいる粒がいない時は、粒の更新はしない。
        var now = Time.unscaledTime;
        if (flyingCount > 0)
        {
            UpdateParticles(now);
        }

        UpdatePopups(now);
    }

    private void UpdateParticles(float now)
    {
        // Both targets are recomputed every frame, so particles follow the labels if they move
        // during a flight.
        var funds = TargetLocal(RewardKind.Funds);
        var score = TargetLocal(RewardKind.Score);

        for (var i = 0; i < images.Length; i++)
        {
            if (!isFlying[i])
            {
                continue;
            }

            var age = now - startTimes[i];
            if (age < 0f)
            {
                continue; // まだ出し始める順番ではない
            }

            var image = images[i];
            image.enabled = true;
            var rect = image.rectTransform;

            // Burst phase: the particle moves in a straight line along its launch velocity while
            // its scale grows from 0.6 to 1.
            if (age < burstSeconds)
            {
                // いさみよくはじける。小さいところから大きくなって「どんっ」と出る感じにする。
                rect.anchoredPosition = starts[i] + (velocities[i] * age);
                rect.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, age / burstSeconds);
                continue;
            }

            // The flight phase begins after burstSeconds, and t runs from 0 to 1 over this slot's
            // own duration.
            var t = Mathf.Clamp01((age - burstSeconds) / durations[i]);
            // For example, t 0.25 eases to about 0.156, and t 0.5 stays 0.5.
            var eased = t * t * (3f - 2f * t); // ゆっくり出て、ゆっくり入る
            var burstEnd = starts[i] + (velocities[i] * burstSeconds);
            var target = kinds[i] == RewardKind.Funds ? funds : score;

            // A quadratic Bezier from the burst end, bending through the random control point
            // toward the label.
            rect.anchoredPosition = Bezier(burstEnd, controls[i], target, eased);
            rect.localScale = Vector3.one * Mathf.Lerp(1f, endScale, eased);

            if (t >= 1f)
            {
                // The slot is freed in the same frame in which the particle lands on its target.
                Finish(i, playSound: true);
            }
        }
    }

    private void Finish(int i, bool playSound)
    {
        isFlying[i] = false;
        flyingCount = Mathf.Max(0, flyingCount - 1);
        images[i].enabled = false;

        // 粒が届いたことと、その粒の金額を知らせる。
        GameEvents.RaiseRewardFlyArrived(kinds[i], amounts[i]);

        if (playSound && kinds[i] == RewardKind.Funds)
        {
            PlayCoinSound();
        }
    }

    /// <summary>
    /// Quadratic Bezier: it returns a at t 0 and c at t 1. The path is pulled toward b but never
    /// passes through it.
    /// </summary>
    private static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, float t)
    {
        var inverse = 1f - t;
        return (inverse * inverse * a) + (2f * inverse * t * b) + (t * t * c);
    }

    private void PlayCoinSound()
    {
        var now = Time.unscaledTime;
        // Coins that arrive less than coinSoundInterval after the last chime stay silent; they are
        // not queued.
        if (audioSources.Length == 0 || now - lastCoinSoundTime < coinSoundInterval)
        {
            return;
        }

        lastCoinSoundTime = now;
        var source = audioSources[nextAudio];
        nextAudio = (nextAudio + 1) % audioSources.Length;
        // Sources are reused round-robin, and stopping first restarts the reused source with its
        // new pitch.
        source.Stop();
        source.clip = coinClip;
        source.volume = coinVolume;
        source.pitch = UnityEngine.Random.Range(coinPitchRange.x, coinPitchRange.y);
        source.Play();
    }

    private void ShowPopup(Vector2 start, int amount)
    {
        if (popups.Length == 0)
        {
            return;
        }

        var slot = nextPopup;
        nextPopup = (nextPopup + 1) % popups.Length;

        popupStarts[slot] = start + popupOffset;
        popupStartTimes[slot] = Time.unscaledTime;
        popupPlaying[slot] = true;

        var popup = popups[slot];
        popup.SetText("+{0}", amount);
        popup.rectTransform.anchoredPosition = popupStarts[slot];
        popup.color = popupColor;
        popup.enabled = true;
    }

    private void UpdatePopups(float now)
    {
        for (var i = 0; i < popups.Length; i++)
        {
            if (!popupPlaying[i])
            {
                continue;
            }

            // Popup progress from 0 to 1 over popupSeconds.
            var t = (now - popupStartTimes[i]) / popupSeconds;
            if (t >= 1f)
            {
                popupPlaying[i] = false;
                popups[i].enabled = false;
                continue;
            }

            var popup = popups[i];
            popup.rectTransform.anchoredPosition = popupStarts[i] + (Vector2.up * (popupRise * t));

            // 終わりの 4 割で消える。
            var color = popupColor;
            if (t > 0.6f)
            {
                // Alpha drops from full at t 0.6 to zero at t 1, so at t 0.8 it is halved.
                color.a *= 1f - ((t - 0.6f) / 0.4f);
            }

            popup.color = color;
        }
    }
}
