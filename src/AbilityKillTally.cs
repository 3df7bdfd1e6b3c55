/*
 * Counts enemy deaths around the target of a Bombard ability or a mine explosion and, when enough
 * died, shows a floating kill label above that spot that pops in, rises and fades.
 * HandleAbilityUsed or HandleMineExploded opens a counting window by recording the center, the
 * squared counting radius and how many impacts to wait for. HandleMissileImpact counts impacts
 * down and sets a closing time once all have landed, and HandleUnitDied counts enemy deaths inside
 * the horizontal circle while the window is open. Update closes the window at that closing time or
 * after timeoutSeconds, and Finish projects the center into the UI layer and starts the label
 * animation, which Update then drives on unscaled time. Only one window exists at a time: a new
 * Bombard use restarts it, while impacts and mine explosions from another ability are ignored.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// アビリティを使ったとき、画面に「撃破 10!」と出す。
//
// 仕組み:
//  - 爆撃を撃った着弾の数をこのために数えておき、それが全部着いたら(または
//    念のため決められた時間が経ったら)、そこまでに撃破した数を見る。
//    ずれた着弾で倒れたものもあるので、撃った直後に数えると少ないことがある。
//  - 撃破の数え方は、狙った中心からの距離で見る。打ち出した時に広げた「打つ先の
//    散らし」は観測できないので、着弾の点を中心にしない。
//  - 地雷が爆発したときは、その点から見て爆発半径の円で数える
//
// 撃破の報せは敵が消えるときに出るので、外形を待つための少しの間が要る。
public class AbilityKillTally : MonoBehaviour
{
    /// <summary>
    /// Build reads this in Awake for the label's font and accent color, so it has to be assigned
    /// before the object wakes.
    /// </summary>
    [Header("見た目の元(AbilityKillTallySetup が入れる)")]
    [SerializeField] private UiTheme theme;
    [Tooltip("空なら Main Camera を使う")]
    [SerializeField] private Camera targetCamera;

    [Header("数え方")]
    [Tooltip("この数から出す(1体だけでは出さない)")]
    [SerializeField, Min(1)] private int minToShow = 2;

    [Tooltip("狙った中心から、半径の何倍までの撃破を数えるか(ばらけた着弾と吹き飛びの分、広めにする)")]
    [SerializeField, Min(0.1f)] private float areaScale = 1.8f;

    [Tooltip("最後の着弾から、何秒まで数えるか(吹き飛んだ敵が倒れるのを待つ)")]
    [SerializeField, Min(0f)] private float holdSeconds = 0.4f;

    [Tooltip("使ってから、何秒経ったら着弾を待つのをやめるか(念のため)")]
    [SerializeField, Min(1f)] private float timeoutSeconds = 6f;

    [Tooltip("【LX-4】地雷の連鎖:最後の爆発から、何秒まで数えるか")]
    [SerializeField, Min(0f)] private float mineHoldSeconds = 0.6f;

    [Header("見た目")]
    [SerializeField, Min(1f)] private float fontSize = 54f;

    [Tooltip("中心の、地面から何 m 上に出すか")]
    [SerializeField, Min(0f)] private float worldHeight = 2.2f;

    [Tooltip("出ている時間(秒)と、消え始める時間(秒)")]
    [SerializeField, Min(0.1f)] private float showSeconds = 1.4f;
    /// <summary>
    /// If this is not below showSeconds there is no fade; the label stays opaque and is hidden at
    /// once when its life reaches 1.
    /// </summary>
    [SerializeField, Min(0f)] private float fadeStart = 0.9f;

    [Tooltip("出た瞬間の大きさ(ここから 1 に縮んで決まる)と、決まるまでの時間")]
    [SerializeField, Min(1f)] private float startScale = 1.8f;
    /// <summary>
    /// Divisor for the pop progress, so the label reaches scale 1 exactly this many seconds after
    /// it appears.
    /// </summary>
    [SerializeField, Min(0.01f)] private float snapSeconds = 0.12f;

    [Tooltip("出ている間に上へ昇る距離(画面の単位)")]
    [SerializeField, Min(0f)] private float riseDistance = 60f;

    /// <summary>
    /// This object's own RectTransform; the label is parented to it, and screen points are
    /// converted into its local space.
    /// </summary>
    private RectTransform layer;
    /// <summary>
    /// Only used to pick the camera for the screen-to-local conversion; stays null when there is no
    /// parent Canvas.
    /// </summary>
    private Canvas rootCanvas;

    private RectTransform label;
    private CanvasGroup labelGroup;
    private TMP_Text labelText;

    // 数えている最中のもの
    private bool counting;
    private AbilityData countingAbility;
    private Vector3 center;
    /// <summary>
    /// Kept squared so HandleUnitDied can compare squared distances without a square root.
    /// </summary>
    private float areaSqr;
    private int pendingImpacts;
    private float startTime;
    /// <summary>
    /// float.MaxValue means no closing time is set yet, which leaves the timeout as the only way
    /// the window can end.
    /// </summary>
    private float endTime = float.MaxValue;
    private int kills;

    // 出ているのの動き
    private float showElapsed = float.MaxValue;
    private Vector2 baseLocal;

    private void Awake()
    {
        // The explicit cast throws if this object has a plain Transform, so the component must sit
        // on a UI object.
        layer = (RectTransform)transform;

        Canvas canvas = GetComponentInParent<Canvas>();
        rootCanvas = canvas != null ? canvas.rootCanvas : null;

        Build();
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable means a disabled tally neither counts
        // nor receives events.
        GameEvents.OnAbilityUsed += HandleAbilityUsed;
        GameEvents.OnAbilityMissileImpact += HandleMissileImpact;
        GameEvents.OnAbilityMineExploded += HandleMineExploded;
        GameEvents.OnUnitDied += HandleUnitDied;
    }

    private void OnDisable()
    {
        GameEvents.OnAbilityUsed -= HandleAbilityUsed;
        GameEvents.OnAbilityMissileImpact -= HandleMissileImpact;
        GameEvents.OnAbilityMineExploded -= HandleMineExploded;
        GameEvents.OnUnitDied -= HandleUnitDied;
    }

    private void Update()
    {
        // 数えている最中なら、終わりを待つ
        if (counting)
        {
            // Finish runs before the animation code below, so a label it starts begins moving in
            // the same frame.
            if (Time.time >= endTime || Time.time - startTime > timeoutSeconds)
            {
                Finish();
            }
        }

        // 何か出ているなら、動かして、消す
        if (showElapsed >= showSeconds)
        {
            return;
        }

        // Unscaled time keeps the label animating at normal speed when time scale is changed,
        // while counting itself runs on scaled Time.time.
        showElapsed += Time.unscaledDeltaTime;

        float life = Mathf.Clamp01(showElapsed / showSeconds);
        float pop = Mathf.Clamp01(showElapsed / snapSeconds);

        // 大きく出て、すぐ決まる大きさに縮む
        float scale = Mathf.Lerp(startScale, 1f, 1f - (1f - pop) * (1f - pop));
        label.transform.localScale = Vector3.one * scale;
        label.anchoredPosition = baseLocal + Vector2.up * (riseDistance * life);

        // With the defaults, at 1.15 s fadeT is (1.15 − 0.9) / 0.5 = 0.5 and alpha is 0.5; the
        // guard avoids dividing by zero or a negative span.
        float fadeT = showSeconds > fadeStart
            ? Mathf.Clamp01((showElapsed - fadeStart) / (showSeconds - fadeStart))
            : 0f;
        labelGroup.alpha = 1f - fadeT;

        // Forces the label fully hidden on its last frame; after this showElapsed is at least
        // showSeconds and Update stops animating.
        if (life >= 1f)
        {
            labelGroup.alpha = 0f;
        }
    }

    private void HandleAbilityUsed(AbilityData ability, Vector3 point)
    {
        // Only Bombard opens a window here, and a window already open is restarted with its kills
        // discarded and nothing shown.
        if (ability == null || ability.Type != AbilityType.Bombard)
        {
            return;
        }

        AbilityStats stats = AbilityLevelService.GetStats(ability);
        counting = true;
        countingAbility = ability;
        center = point;
        float r = stats.Radius * areaScale;
        areaSqr = r * r;
        // If this is zero no impact ever sets endTime, so the window closes only through the
        // timeout.
        pendingImpacts = stats.MissileCount + stats.HeavyCount;
        startTime = Time.time;
        // Clears a closing time left over from an earlier window so it cannot end this one early.
        endTime = float.MaxValue;
        kills = 0;
    }

    private void HandleMissileImpact(AbilityData ability, Vector3 point, float radius, bool heavy)
    {
        // Compared by reference with the ability that opened the window.
        if (!counting || ability != countingAbility)
        {
            return;
        }

        // 着いたぶんを減らし、全部着いたら、そこから少しだけ数えて終える
        pendingImpacts--;
        // Uses <= so any impacts past the expected number keep pushing the closing time later
        // instead of being lost.
        if (pendingImpacts <= 0)
        {
            endTime = Time.time + holdSeconds;
        }
    }

    // 地雷の種が、はじめの爆発に続いて連鎖した。はじめの爆発で数え始めて
    // いない場合は、ここから数える
    private void HandleMineExploded(AbilityData ability, Vector3 point)
    {
        if (ability == null)
        {
            return;
        }

        // A window opened by a mine waits for no impacts; its center stays at this first explosion
        // even when later chained mines go off elsewhere.
        if (!counting)
        {
            AbilityStats stats = AbilityLevelService.GetStats(ability);
            counting = true;
            countingAbility = ability;
            center = point;
            float r = stats.Radius * areaScale;
            areaSqr = r * r;
            pendingImpacts = 0;
            startTime = Time.time;
            kills = 0;
        }
        else if (ability != countingAbility)
        {
            return;
        }

        // Runs for the explosion that opened the window as well as for later ones of the same
        // ability.
        endTime = Time.time + mineHoldSeconds;
    }

    private void HandleUnitDied(Unit unit)
    {
        // Deaths outside a window and deaths of non-enemies are ignored.
        if (!counting || unit == null || unit.Faction != Faction.Enemy)
        {
            return;
        }

        // Height is ignored: with the center at the origin, a unit at (5, 3, 5) gives 25 + 25 = 50
        // ≤ 51.84 and is counted.
        Vector3 p = unit.transform.position;
        float dx = p.x - center.x;
        float dz = p.z - center.z;
        if (dx * dx + dz * dz <= areaSqr)
        {
            kills++;
        }
    }

    private void Finish()
    {
        counting = false;

        // counting is already false here, so kills below the threshold or a center off screen are
        // dropped and the next event opens a fresh window.
        if (kills < minToShow || label == null
            || !TryWorldToLocal(center, out Vector2 local))
        {
            return;
        }

        labelText.text = Loc.Get("abil.tally", kills);
        baseLocal = local;
        label.anchoredPosition = local;
        showElapsed = 0f;
        labelGroup.alpha = 1f;
    }

    private void Build()
    {
        // The label is built in code once; its CanvasGroup fades the whole label, and the anchors
        // put it in the middle of the layer.
        var go = new GameObject("Tally", typeof(RectTransform), typeof(TextMeshProUGUI));
        label = (RectTransform)go.transform;
        label.SetParent(layer, false);
        label.anchorMin = label.anchorMax = new Vector2(0.5f, 0.5f);
        label.sizeDelta = new Vector2(420f, 90f);

        labelGroup = go.AddComponent<CanvasGroup>();
        // Hidden until Finish, and it never takes input.
        labelGroup.alpha = 0f;
        labelGroup.blocksRaycasts = false;
        labelGroup.interactable = false;

        labelText = go.GetComponent<TextMeshProUGUI>();
        if (theme != null && theme.Font != null)
        {
            labelText.font = theme.Font;
        }
        labelText.fontSize = fontSize;
        labelText.fontStyle = FontStyles.Bold | FontStyles.Italic;
        labelText.alignment = TextAlignmentOptions.Center;
        labelText.textWrappingMode = TextWrappingModes.NoWrap;
        labelText.raycastTarget = false;
        // Fallback orange when no theme is assigned.
        labelText.color = theme != null
            ? theme.AccentColor
            : new Color(0.95f, 0.65f, 0.2f, 1f);
        labelText.outlineWidth = 0.2f;
        labelText.outlineColor = new Color32(0, 0, 0, 200);
    }

    /// <summary>
    /// Lifts the point by worldHeight, projects it through the camera, rejects points behind the
    /// camera or off screen, and converts the rest into the layer's local space.
    /// </summary>
    private bool TryWorldToLocal(Vector3 worldPosition, out Vector2 local)
    {
        local = Vector2.zero;

        if (targetCamera == null)
        {
            // Caches Camera.main into the field on first use.
            targetCamera = Camera.main;
        }
        if (targetCamera == null)
        {
            return false;
        }

        Vector3 screen = targetCamera.WorldToScreenPoint(worldPosition + Vector3.up * worldHeight);
        // A z of 0 or less means the point is behind the camera.
        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f
            || screen.x > Screen.width || screen.y > Screen.height)
        {
            return false;
        }

        // A Screen Space Overlay canvas needs a null camera for this conversion; other render
        // modes use the canvas's worldCamera.
        Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? rootCanvas.worldCamera
            : null;

        return RectTransformUtility.ScreenPointToLocalPointInRectangle(layer, screen, cam, out local);
    }
}
