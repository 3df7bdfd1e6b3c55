/*
 * Shows a floating number above each point where damage or healing lands, using a fixed pool of
 * TextMeshPro labels built once in Awake. While the component is enabled, HandleDamageDealt takes
 * the next slot in round-robin order, fills that slot's entries in the parallel arrays and shows
 * its label. LateUpdate then moves each playing slot upward, applies a short pop, turns it to
 * match the camera, scales it by camera distance and fades it until its lifetime runs out.
 * HandleUnitDied can restyle the most recent enemy-hit slot as a killing blow when an enemy dies
 * in the same frame at the same spot.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// 与えたダメージを、ダメージを受けた場所に出す数字(3D の文字)。
///
/// ■なぜ Screen Space - Overlay の Canvas ではなく、3D の文字なのか
/// 　アリーナ制圧では、ユニットがばらばらの位置に集まり、1 拍で多段ヒットが決着する。
/// 　画面上の固定位置に出す Canvas の数字では「どのユニットの一撃か」が分からず、
/// 　連射で文字が重なって読めない。3D の文字ならダメージを受けた場所の上に出るので、
/// 　移動しても重ならず、遠いユニットへの一撃を見失わない。
/// 　文字はカメラと同じ向きにするので、画面に正面向きで映り、読める。
///
/// ■何が息抜きまでつながるか
/// 　一拍の中で起こっている組み合わせ(比率の当たり/外れ、探知の外れ、密集で強化された一撃、
/// 　先制で拾った一撃、°の向きにいる敵への加算)はすべて計算式どおりで、
/// 　数字で読めないとただのノイズに見える。一撃ごとに数字が立つと、
/// 　見えない組み合わせが数字の強弱として見えるので、拍の手応えが"理由付きの当たり"になる。
/// 　聖域結界の回復も、緑の数字を見る側の"見えないものを見る"の一つである。
///
/// ■派手にしない理由
/// 　命中で数字が跳ねると体の動き(拍の見せ方)とぶつかって、動きがよく読めなくなる。
/// 　ここでは「たまに出る桜の花びら(GenericOneShotFx の論拠)」と同じく、
/// 　据え置きの文字が上に動いて消えるだけ、数字も本当のダメージの整数にとどめる。
///
/// ■性能
/// 　数字はプールして使い回す(命中ごとに新しく作らない)。
/// 　Update は毎フレーム走るので、全部の変化は寸法だけを動かす(GC.Alloc なし)。
/// 　カメラの動きの後に合わせるため、LateUpdate で回す。
/// </summary>
public class DamageNumberPlayer : MonoBehaviour
{
    [Header("フォント(DamageNumberSetup が入れる)")]
    [Tooltip("数字のフォント。空なら TextMeshPro の標準フォントを使う")]
    [SerializeField] private TMP_FontAsset font;

    [Header("全体")]
    [Tooltip("同時に出せる数字の数。足りない時は、一番古い数字を使い回す(連射や範囲攻撃で画面がうるさく重くならないように)")]
    [SerializeField, Min(1)] private int poolSize = 40;

    [Tooltip("3D の文字を画面の手前に重ねて描く(壁や地面に隠れないようにする)")]
    [SerializeField] private bool drawOnTop = true;

    [Tooltip("3D の位置を見るカメラ。空なら Main Camera を使う")]
    [SerializeField] private Camera targetCamera;

    [Header("種類ごとのオン/オフ")]
    [SerializeField] private bool showEnemyHit = true;
    [SerializeField] private bool showAllyHit = true;
    [SerializeField] private bool showStructureHit = true;

    [Tooltip("【AS-6】回復の数字(聖域結界)を出すか")]
    [SerializeField] private bool showHeal = true;

    [Header("動き")]
    [Tooltip("数字が出ている時間(秒)")]
    [SerializeField, Min(0.1f)] private float lifetime = 0.9f;

    [Tooltip("数字が浮き上がる高さ(m)")]
    [SerializeField, Min(0f)] private float riseHeight = 1.6f;

    [Tooltip("ダメージを受けた場所(足元)から、数字を出す高さ(m)")]
    [SerializeField, Min(0f)] private float startHeight = 2f;

    [Tooltip("数字の出る位置を横にばらけさせる幅(m)。同じ場所に連続で当たっても、数字が重ならないようにする")]
    [SerializeField, Min(0f)] private float spread = 0.6f;

    /// <summary>
    /// Compared with the normalized time t. With 0.55, a label at t = 0.775 has alpha 1 - 0.225 /
    /// 0.45 = 0.5. At 1, the slot ends before any fade runs, so the divisor is never zero.
    /// </summary>
    [Tooltip("消え始める時間の割合(0.6 なら、60% 経ってから薄くなる)")]
    [SerializeField, Range(0f, 1f)] private float fadeStart = 0.55f;

    [Header("大きさ")]
    [Tooltip("文字の大きさ(3D の文字の単位)")]
    [SerializeField, Min(0.1f)] private float fontSize = 9f;

    [Tooltip("この距離(m)にカメラがある時を、大きさ1とする。これより遠いと大きく、近いと小さくなる")]
    [SerializeField, Min(1f)] private float referenceDistance = 25f;

    [Tooltip("距離による大きさの倍率の下限と上限")]
    [SerializeField] private Vector2 distanceScaleRange = new Vector2(0.6f, 2.5f);

    [Tooltip("このダメージ以上は「大ダメージ」として、大きく出す")]
    [SerializeField, Min(1f)] private float bigDamage = 50f;

    [Tooltip("大ダメージの時の、大きさの倍率")]
    [SerializeField, Min(1f)] private float bigScale = 1.6f;

    [Tooltip("出た瞬間にふくらむ演出の、最大の倍率と、その時間の割合")]
    [SerializeField, Min(1f)] private float popScale = 1.4f;
    /// <summary>
    /// Measured as a fraction of normalized time. The pop follows a sine curve from 1 up to
    /// popScale and back, peaking at half of popTime.
    /// </summary>
    [SerializeField, Range(0.01f, 0.5f)] private float popTime = 0.15f;

    [Header("色")]
    [SerializeField] private Color enemyHitColor = new Color(1f, 0.95f, 0.55f, 1f);
    [SerializeField] private Color allyHitColor = new Color(1f, 0.3f, 0.3f, 1f);
    [SerializeField] private Color structureHitColor = new Color(1f, 0.6f, 0.15f, 1f);
    [SerializeField] private Color healColor = new Color(0.45f, 1f, 0.55f, 1f);

    [Header("【KF-1】とどめの一撃")]
    [Tooltip("敵を倒した一撃の数字を目立たせるか")]
    [SerializeField] private bool emphasizeKillingBlow = true;

    [Tooltip("とどめの数字の大きさの倍率(大ダメージの倍率に、さらに掛ける)")]
    [SerializeField, Min(1f)] private float killScale = 1.8f;

    [Tooltip("とどめの数字の色")]
    [SerializeField] private Color killColor = Color.white;

    [Tooltip("とどめの数字が出ている時間(秒)。ふつうより少し長く残す")]
    [SerializeField, Min(0.1f)] private float killLifetime = 1.2f;

    [Tooltip("【KF-8】数字を太字にするか。太いと画面がうるさいので、ふつうは細い字にする")]
    [SerializeField] private bool useBold = false;

    [Tooltip("【KF-8】文字の線の太さの調整。マイナスほど線が内側に削れて細くなる(-1〜1。0 でフォントのまま)")]
    [SerializeField, Range(-1f, 1f)] private float faceDilate;

    /// <summary>
    /// The shader property id is looked up once and shared by every label.
    /// </summary>
    private static readonly int ZTestModeId = Shader.PropertyToID("_ZTestMode");

    /// <summary>
    /// These parallel arrays all share one index per pool slot. They start empty and are replaced
    /// with poolSize-long arrays in Awake.
    /// </summary>
    private TextMeshPro[] labels = new TextMeshPro[0];
    private Vector3[] origins = new Vector3[0];
    private float[] elapsed = new float[0];
    private float[] lifetimes = new float[0];
    private float[] sizeScales = new float[0];
    private Color[] colors = new Color[0];
    private bool[] isPlaying = new bool[0];
    /// <summary>
    /// Round-robin cursor for the next slot to hand out; it wraps with modulo, not by checking
    /// which slots are free.
    /// </summary>
    private int nextIndex;

    // とどめ演出: 直近の敵への命中の数字
    private int lastEnemyHitIndex = -1;
    /// <summary>
    /// Holds Time.frameCount from the last enemy hit, so HandleUnitDied only links a death to a hit
    /// raised in the same frame.
    /// </summary>
    private int lastEnemyHitFrame = -1;
    private Vector3 lastEnemyHitPosition;

    private void Awake()
    {
        labels = new TextMeshPro[poolSize];
        origins = new Vector3[poolSize];
        elapsed = new float[poolSize];
        lifetimes = new float[poolSize];
        sizeScales = new float[poolSize];
        colors = new Color[poolSize];
        isPlaying = new bool[poolSize];

        for (int i = 0; i < poolSize; i++)
        {
            var labelObject = new GameObject($"DamageNumber{i}");
            labelObject.transform.SetParent(transform, false);

            var label = labelObject.AddComponent<TextMeshPro>();
            if (font != null)
            {
                label.font = font;
            }
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.fontStyle = useBold ? FontStyles.Bold : FontStyles.Normal;   // アセットの既定(標準だと Normal)でも明示する
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;

            // 重ね順と線の太さはマテリアルの設定なので、共有のアセットではなく、この文字のマテリアル(インスタンス)を直す
            if (drawOnTop || !Mathf.Approximately(faceDilate, 0f))
            {
                Material fontMaterial = label.fontMaterial;
                if (fontMaterial != null)
                {
                    // 深度テストを Always(常に手前に描く)にして、文字が背後のビルやホログラムに隠れないようにする
                    if (drawOnTop && fontMaterial.HasProperty(ZTestModeId))
                    {
                        fontMaterial.SetFloat(ZTestModeId, (float)UnityEngine.Rendering.CompareFunction.Always);
                    }
                    if (fontMaterial.HasProperty(ShaderUtilities.ID_FaceDilate))
                    {
                        fontMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, faceDilate);
                    }
                }
            }

            // Pooled labels stay hidden until HandleDamageDealt claims them.
            label.enabled = false;
            labels[i] = label;
        }
    }

    private void OnEnable()
    {
        // The unsubscribes in OnDisable mirror these, so a disabled player neither receives events
        // nor keeps its handlers registered.
        GameEvents.OnDamageDealt += HandleDamageDealt;
        GameEvents.OnUnitDied += HandleUnitDied;
    }

    private void OnDisable()
    {
        GameEvents.OnDamageDealt -= HandleDamageDealt;
        GameEvents.OnUnitDied -= HandleUnitDied;
    }

    private void LateUpdate()
    {
        // Camera.main is queried again on each frame while no camera is set, then kept once found.
        if (targetCamera == null)
        {
            // 空なら Main Camera を使う(後からカメラが用意される場合もあるので、毎回確かめる)
            targetCamera = Camera.main;
        }

        float deltaTime = Time.deltaTime;
        for (int i = 0; i < labels.Length; i++)
        {
            if (!isPlaying[i])
            {
                continue;
            }

            elapsed[i] += deltaTime;
            // t is the normalized age from 0 to 1. Dividing by the per-slot lifetime lets killing
            // blows last longer than normal hits.
            float t = elapsed[i] / lifetimes[i];
            // Once the lifetime is over, the slot frees itself by clearing isPlaying and hiding
            // the label; it is not returned to any list.
            if (t >= 1f)
            {
                isPlaying[i] = false;
                labels[i].enabled = false;
                continue;
            }

            // 上昇は最初に速く、終わりほどゆっくり(1-(1-t)²)
            float riseT = 1f - (1f - t) * (1f - t);
            Vector3 position = origins[i] + Vector3.up * (riseHeight * riseT);

            float scale = sizeScales[i];
            if (t < popTime)
            {
                scale *= Mathf.Lerp(1f, popScale, Mathf.Sin(t / popTime * Mathf.PI));
            }

            Transform labelTransform = labels[i].transform;
            labelTransform.position = position;
            if (targetCamera != null)
            {
                // カメラと同じ向きにする(ビルボード)。これで画面に正面向きで映る
                labelTransform.rotation = targetCamera.transform.rotation;

                // カメラから遠いほど大きくし、画面に映る大きさをだいたい同じにする(distanceScaleRange の端で止める)
                float distance = Vector3.Distance(targetCamera.transform.position, position);
                // Without a camera, the label keeps its last rotation and gets no distance
                // scaling.
                scale *= Mathf.Clamp(distance / referenceDistance, distanceScaleRange.x, distanceScaleRange.y);
            }
            labelTransform.localScale = Vector3.one * scale;

            // The base color is read from the array on each frame, so the killColor set by
            // HandleUnitDied takes effect from the next frame.
            Color color = colors[i];
            if (t > fadeStart)
            {
                color.a = 1f - (t - fadeStart) / (1f - fadeStart);
            }
            labels[i].color = color;
        }
    }

    private void HandleDamageDealt(Vector3 position, float damage, DamageTargetKind kind)
    {
        // Zero or negative amounts are ignored, as are disabled kinds. The length check also
        // covers an empty pool.
        if (labels.Length == 0 || damage <= 0f || !IsEnabled(kind))
        {
            return;
        }

        // The slot is reused whether or not it is still playing, which cuts off any number already
        // shown there.
        int index = nextIndex;
        nextIndex = (nextIndex + 1) % labels.Length;

        bool big = damage >= bigDamage;
        // The random offset spreads the number up to spread metres on each horizontal axis, so
        // repeated hits on one spot do not stack exactly.
        origins[index] = position + Vector3.up * startHeight
            + new Vector3(Random.Range(-spread, spread), 0f, Random.Range(-spread, spread));
        elapsed[index] = 0f;
        // Lifetime and size must be reset here because a killing blow may have changed them for
        // this slot earlier.
        lifetimes[index] = lifetime;
        sizeScales[index] = big ? bigScale : 1f;
        colors[index] = ColorOf(kind);
        isPlaying[index] = true;

        // Only enemy hits are recorded; the stored position is the raw hit point, without the
        // height and spread offsets.
        if (kind == DamageTargetKind.EnemyHit)
        {
            lastEnemyHitIndex = index;
            lastEnemyHitFrame = Time.frameCount;
            lastEnemyHitPosition = position;
        }

        var label = labels[index];
        // 端数を出さず、四捨五入した整数で出す(小数が出ると画面がごちゃつく)。0.5 未満のダメージも 1 として見せる
        label.SetText("{0}", Mathf.Max(1, Mathf.RoundToInt(damage)));
        label.color = colors[index];
        // Position and scale are set right away, so the label does not show its previous slot's
        // placement before LateUpdate updates it.
        label.transform.position = origins[index];
        label.transform.localScale = Vector3.one * sizeScales[index];
        label.enabled = true;
    }

    // 敵が倒れたのと同じフレームに、その場所へ直前に出した敵への命中の数字を、とどめとして目立たせる
    private void HandleUnitDied(Unit unit)
    {
        // Only enemy deaths qualify, and only when an enemy hit was recorded in this same frame.
        if (!emphasizeKillingBlow || unit == null || unit.Faction != Faction.Enemy || lastEnemyHitIndex < 0
            || lastEnemyHitFrame != Time.frameCount)
        {
            return;
        }

        // 直近の一撃が、倒れたユニットの位置への命中でなければ、とどめとはみなさない
        if ((unit.transform.position - lastEnemyHitPosition).sqrMagnitude > 0.01f)
        {
            return;
        }

        int index = lastEnemyHitIndex;
        // The index is cleared before use, so a second death in the same frame cannot restyle the
        // same number again.
        lastEnemyHitIndex = -1;
        // If the slot has already finished, there is nothing to restyle.
        if (!isPlaying[index])
        {
            return;
        }

        // killScale multiplies any big-damage scale already set, for example 1.6 × 1.8 = 2.88.
        sizeScales[index] *= killScale;
        colors[index] = killColor;
        // elapsed keeps counting, so swapping in the longer lifetime both extends the remaining
        // display time and slows the rise and fade.
        lifetimes[index] = killLifetime;
        labels[index].color = killColor;
    }

    /// <summary>
    /// Any kind other than EnemyHit, AllyHit and Heal falls through to the structure setting.
    /// </summary>
    private bool IsEnabled(DamageTargetKind kind)
    {
        switch (kind)
        {
            case DamageTargetKind.EnemyHit: return showEnemyHit;
            case DamageTargetKind.AllyHit: return showAllyHit;
            case DamageTargetKind.Heal: return showHeal;
            default: return showStructureHit;
        }
    }

    /// <summary>
    /// Uses the same mapping as IsEnabled, so unlisted kinds take the structure color.
    /// </summary>
    private Color ColorOf(DamageTargetKind kind)
    {
        switch (kind)
        {
            case DamageTargetKind.EnemyHit: return enemyHitColor;
            case DamageTargetKind.AllyHit: return allyHitColor;
            case DamageTargetKind.Heal: return healColor;
            default: return structureHitColor;
        }
    }
}
