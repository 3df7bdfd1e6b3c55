/*
 * Draws the visual effects for unit skills from fixed pools of objects that are built once in
 * Awake and reused. There are range rings, two-point line ribbons, smoke particle systems and fire
 * particle systems. Each pool is a set of parallel arrays indexed by slot, with a round-robin
 * cursor. When a pool is full, a new request takes over the oldest slot even if it is still
 * showing. Update advances every live slot each frame and turns it off when its lifetime runs out.
 * Rings and lines return an int handle that packs the slot index with a generation counter, so a
 * stale handle cannot hide an effect that has since reused its slot. A wave phase other than
 * Combat or Boss clears everything.
 */
using UnityEngine;

/// <summary>
/// スキルの演出をまとめて出す係(Unity)。
///
/// 場に1つ置いて、ファイル UnitSkill.cs のスキルから呼ぶ(static Current 経由)。
/// 演出は、部品をあらかじめ決まった数だけ作って使い回す(プール)。
///
/// 1. 円・帯(AbilityRangeCircle。アビリティの円と同じ作り)
///    - 広がる輪(Burst) : 当たった瞬間に外へ広がって消える
///    - 残る円(Area)    : 狙いを出し始めてから、残りが0になるまで出しっ放し、最後は薄れて消える
///    - 溜まる輪(Charge): 外から内へ縮む輪を何周もする(チャージ攻撃)
/// 2. 線(このファイルの中の LineRenderer)
///    - 地面の帯(GroundBand) : 地面を流れる光(担当範囲)
///    - 地面の焼け跡(GroundScar) : だんだん消える焼け跡
///    - 落ちてくる刃(Blade) : 上から落ちてきて消える
///    - 落ちてくる光の筋(Streak) : 上から落ちてくる砲弾の光
///    - 撃ち出しの閃光(Tracer)/ 光る点(Flash)
///    - 弧を描いて飛ぶ弾(Projectile)
/// 3. 煙・炎(パーティクル)
///    - 煙が残る範囲(Smoke) : しばらく残る煙
///    - 燃える床(Fire) : しばらく燃える炎
/// 4. 爆発(AbilityExplosionFx)
/// </summary>
public class UnitSkillFx : MonoBehaviour
{
    /// <summary>
    /// Chooses both the shape and the motion of a line slot. ShowLine picks the material and
    /// orientation from it, and ApplyLine picks the per-frame animation.
    /// </summary>
    public enum LineStyle
    {
        GroundBand,
        GroundScar,
        Blade,
        Streak,
        Tracer,
        Flash,
        Projectile
    }

    /// <summary>
    /// State of one ring slot. Off marks the slot as free and makes UpdateRings skip it; the other
    /// three values select the animation.
    /// </summary>
    private enum RingMode
    {
        Off,
        Burst,
        Area,
        Charge
    }

    [Header("マテリアル(UnitSkillSetup が入れる)")]
    [Tooltip("円・帯を描くマテリアル(Particles/Unlit の半透明。アビリティの AbilityLine と同じ物)")]
    [SerializeField] private Material lineMaterial;
    [Tooltip("刃・砲弾の光のマテリアル(Particles/Unlit の加算。アビリティの AbilityFire と同じ物)")]
    [SerializeField] private Material glowMaterial;
    [Tooltip("残る煙のマテリアル(Particles/Unlit の半透明。アビリティの AbilitySmoke と同じ物)")]
    [SerializeField] private Material smokeMaterial;
    [Tooltip("【AS-3】骨の防壁の体のマテリアル(URP Lit。傷の赤い光のため Emission を有効にしてある)")]
    [SerializeField] private Material barricadeMaterial;
    [Tooltip("【AS-6】聖域結界のドームと、味方を包むバリアの膜のマテリアル(シールド兵の M_BarrierDome と同じ物。加算の半透明)")]
    [SerializeField] private Material domeMaterial;
    [Tooltip("【AS-6】味方を包むバリアの膜の形(Unity の球)")]
    [SerializeField] private Mesh sphereMesh;
    [Tooltip("爆発の演出(この係専用。アビリティの爆発と取り合わないよう、別に持つ)")]
    [SerializeField] private AbilityExplosionFx explosionFx;

    [Header("数(多いほど同時に出せるが、重くなる)")]
    [SerializeField, Min(1)] private int ringPoolSize = 24;
    [SerializeField, Min(1)] private int linePoolSize = 12;
    [SerializeField, Min(1)] private int smokePoolSize = 3;
    [Tooltip("【AS-6】燃える床(カグラ)の炎を、同時にいくつ出せるか")]
    [SerializeField, Min(1)] private int firePoolSize = 2;
    [Tooltip("スキルが戦場に出す物(防壁・砲撃など)の、全体の上限")]
    [SerializeField, Min(1)] private int summonGlobalLimit = 12;

    [Header("見た目")]
    [Tooltip("円の線の太さ(m)")]
    [SerializeField, Min(0.01f)] private float ringWidth = 0.3f;
    [Tooltip("広がる輪が消えるまでの秒数")]
    [SerializeField, Min(0.05f)] private float burstDuration = 0.6f;
    [Tooltip("狙う範囲の円を点滅させる速さ(1秒に何回か)")]
    [SerializeField, Min(0f)] private float blinkSpeed = 4f;
    [Tooltip("チャージの輪が、外から内へ縮む1回分の秒数")]
    [SerializeField, Min(0.05f)] private float chargeInterval = 0.4f;
    [Tooltip("刃が地面に落ちたあと、消えるまでの秒数")]
    [SerializeField, Min(0.05f)] private float bladeFadeTime = 0.35f;
    [Tooltip("落ちてくる砲弾の光の長さ(m)")]
    [SerializeField, Min(0.1f)] private float streakLength = 3f;
    [Tooltip("落ちてくる砲弾の、落ち始めの高さ(m)")]
    [SerializeField, Min(1f)] private float streakHeight = 22f;

    /// <summary>
    /// Set by the most recently enabled instance. It is cleared only by that same instance's
    /// OnDisable, and by ResetStatics when play starts.
    /// </summary>
    public static UnitSkillFx Current { get; private set; }

    /// <summary>円・帯と同じマテリアル(他の演出から作るとき用)</summary>
    public Material LineMaterial => lineMaterial;

    /// <summary>骨の防壁の体のマテリアル(他の演出から作るとき用)</summary>
    public Material BarricadeMaterial => barricadeMaterial;

    /// <summary>加算の光のマテリアル(火・光る帯。他の演出から作るとき用)</summary>
    public Material GlowMaterial => glowMaterial;

    /// <summary>聖域結界のドーム・バリアの膜のマテリアル(加算の半透明)</summary>
    public Material DomeMaterial => domeMaterial;

    /// <summary>球の形(バリアの膜を作るとき用)</summary>
    public Mesh SphereMesh => sphereMesh;

    // 円の部品
    private AbilityRangeCircle[] ringMain = new AbilityRangeCircle[0];
    /// <summary>
    /// The second circle per slot. Area mode uses it as the shrinking countdown ring. Charge mode
    /// uses it as a second inward ring, half a cycle behind the main ring.
    /// </summary>
    private AbilityRangeCircle[] ringSub = new AbilityRangeCircle[0];
    private RingMode[] ringMode = new RingMode[0];
    private Vector3[] ringCenter = new Vector3[0];
    private float[] ringRadius = new float[0];
    private Color[] ringColor = new Color[0];
    /// <summary>
    /// Seconds since the slot was taken. Dividing by ringLife gives the 0 to 1 progress t that
    /// drives every ring animation.
    /// </summary>
    private float[] ringElapsed = new float[0];
    private float[] ringLife = new float[0];
    private bool[] ringBlink = new bool[0];
    /// <summary>
    /// Incremented each time TakeRing hands out the slot. It is packed into the handle so HideRing
    /// can tell whether the caller still owns the slot.
    /// </summary>
    private int[] ringGeneration = new int[0];
    /// <summary>
    /// Round-robin cursor. It points at the slot the next TakeRing will reuse, whether or not that
    /// slot is still running.
    /// </summary>
    private int nextRing;

    // 線の部品
    private LineRenderer[] lines = new LineRenderer[0];
    private LineStyle[] lineStyle = new LineStyle[0];
    private bool[] lineActive = new bool[0];
    private Vector3[] lineStart = new Vector3[0];
    private Vector3[] lineEnd = new Vector3[0];
    private Color[] lineColor = new Color[0];
    private float[] lineWidth = new float[0];
    private float[] lineElapsed = new float[0];
    private float[] lineLife = new float[0];
    /// <summary>
    /// Meaning depends on style. For Blade it is the height the blade starts falling from; for
    /// Projectile it is the arc peak height. Other styles ignore it.
    /// </summary>
    private float[] lineDrop = new float[0];
    /// <summary>
    /// Only Blade reads this. It is the time the fall takes to reach the ground, kept at 0.01 or
    /// more so the division in ApplyLine stays finite.
    /// </summary>
    private float[] lineDropTime = new float[0];
    private int[] lineGeneration = new int[0];
    private int nextLine;

    // 煙の部品
    private ParticleSystem[] smokes = new ParticleSystem[0];
    /// <summary>
    /// Seconds of emission left. A value above zero means the system is still emitting;
    /// UpdateSmokes stops emission when the value crosses zero.
    /// </summary>
    private float[] smokeTimer = new float[0];
    private int nextSmoke;

    // 炎の部品
    private ParticleSystem[] fires = new ParticleSystem[0];
    private float[] fireTimer = new float[0];
    private int nextFire;

    /// <summary>
    /// SubsystemRegistration runs before any scene loads. Current therefore stays null until an
    /// instance's OnEnable assigns it.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Play し直したとき、古いシーンの参照を引き継がない
        Current = null;
    }

    private void Awake()
    {
        // 絵の割り当て忘れ。警告を出しておく(見えないだけで動く)
        if (lineMaterial == null || glowMaterial == null || smokeMaterial == null)
        {
            Debug.LogWarning("[スキル] UnitSkillFx のマテリアルが空なので、スキルの演出がピンク色や透明になります。" +
                             "メニュー「Tools → Defense → スキル → スキルの演出を用意する」を実行してください。", this);
        }

        // In Unity, Awake runs before OnEnable, so every pool is built before OnEnable publishes
        // this instance through Current.
        BuildRings();
        BuildLines();
        BuildSmokes();
        BuildFires();
    }

    private void OnEnable()
    {
        // The last enabled instance wins. Skill code reaches the pools only through this
        // reference.
        Current = this;
        SkillSummonRegistry.GlobalLimit = summonGlobalLimit;
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        // A disabled instance clears Current only if it is the one registered, so it cannot wipe a
        // newer instance's registration.
        if (Current == this)
        {
            Current = null;
        }

        // Summoned objects are removed whenever this component is disabled, not only on a phase
        // change.
        SkillSummonRegistry.DespawnAll();
    }

    /// <summary>
    /// 出番が終わったら、出していた物をすべて片づける
    ///
    /// 戦闘(Combat / Boss)以外のフェーズに切り替わったら、スキルが出した物と演出を片づける。
    /// </summary>
    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Combat and Boss keep everything on screen. Every other phase falls through and clears
        // both the summons and all effects.
        if (phase == WavePhase.Combat || phase == WavePhase.Boss)
        {
            return;
        }

        SkillSummonRegistry.DespawnAll();
        HideAll();
    }

    /// <summary>
    /// Rings, lines, smoke and fire advance independently, all with the same frame delta.
    /// </summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateRings(dt);
        UpdateLines(dt);
        UpdateSmokes(dt);
        UpdateFires(dt);
    }

    /// <summary>
    /// 狙いの範囲を残す円(出したら残りが0になるまで点滅)
    /// 返り値(表示の鍵)を渡すと、残りが0になるより先に消せる。
    /// </summary>
    public int ShowArea(Vector3 center, float radius, Color color, float seconds, bool countdown, bool blink)
    {
        // TakeRing has already stopped the slot, bumped its generation and zeroed its elapsed
        // time. What follows only fills in the new effect.
        int index = TakeRing();
        ringMode[index] = RingMode.Area;
        ringCenter[index] = center;
        // Radius is floored at 0.1 and lifetime at 0.05 s. The lifetime floor keeps the
        // elapsed/life division in UpdateRings meaningful even for zero input.
        ringRadius[index] = Mathf.Max(radius, 0.1f);
        ringColor[index] = color;
        ringLife[index] = Mathf.Max(seconds, 0.05f);
        ringBlink[index] = blink;

        ringMain[index].SetCenter(center);
        ringMain[index].SetRadius(ringRadius[index]);
        ringMain[index].SetColor(color);
        ringMain[index].SetVisible(true);

        // 残り時間に合わせて縮む円は、countdown のときだけ出す
        ringSub[index].SetCenter(center);
        ringSub[index].SetRadius(ringRadius[index]);
        ringSub[index].SetColor(color);
        // Visibility of the sub ring is fixed here. UpdateRings keeps resizing it either way, so a
        // hidden countdown ring costs only the update.
        ringSub[index].SetVisible(countdown);

        return MakeHandle(index, ringGeneration[index]);
    }

    /// <summary>
    /// 当たった瞬間に広がる輪
    /// </summary>
    public void PlayBurst(Vector3 center, float radius, Color color)
    {
        int index = TakeRing();
        ringMode[index] = RingMode.Burst;
        ringCenter[index] = center;
        ringRadius[index] = Mathf.Max(radius, 0.1f);
        ringColor[index] = color;
        // Burst always lasts burstDuration. No handle is returned, so the burst cannot be cut
        // short by the caller.
        ringLife[index] = burstDuration;

        ringMain[index].SetCenter(center);
        // Starts at 20% of the radius, which matches the start point of the Lerp in UpdateRings,
        // so the first frame does not jump.
        ringMain[index].SetRadius(ringRadius[index] * 0.2f);
        ringMain[index].SetColor(color);
        ringMain[index].SetVisible(true);
    }

    /// <summary>
    /// 溜まる輪(外から内へ縮む輪を何周もする。チャージ攻撃)
    /// 返り値(表示の鍵)を渡すと、途中でも消せる。
    /// </summary>
    public int PlayCharge(Vector3 center, float radius, Color color, float seconds)
    {
        // Only centre and visibility are set here. The radius and colour of both circles are
        // written by UpdateRings on the next frame from ringRadius and ringColor.
        int index = TakeRing();
        ringMode[index] = RingMode.Charge;
        ringCenter[index] = center;
        ringRadius[index] = Mathf.Max(radius, 0.1f);
        ringColor[index] = color;
        ringLife[index] = Mathf.Max(seconds, 0.05f);

        ringMain[index].SetCenter(center);
        ringSub[index].SetCenter(center);
        ringMain[index].SetVisible(true);
        ringSub[index].SetVisible(true);

        return MakeHandle(index, ringGeneration[index]);
    }

    /// <summary>
    /// 表示の鍵を指定して消す
    ///
    /// もう違う演出が使っていたら(TakeRing が割り当てを上書きしていたら。生成番号が違う)無視する。
    /// </summary>
    public void HideRing(int handle)
    {
        int index = HandleIndex(handle);
        // The generation stored in a handle keeps only 21 bits, so the slot's counter is masked
        // the same way before comparing. A negative handle gives index -1 and is ignored.
        if (index < 0 || index >= ringMode.Length || ((ringGeneration[index] & 0x1FFFFF) != HandleGeneration(handle)))
        {
            return;
        }

        StopRing(index);
    }

    /// <summary>
    /// 線を出す(styles の意味:
    ///   地面の帯(GroundBand)は地面を流れる光の帯(担当範囲の出し方)
    ///   GroundScar は焼け跡のように消える帯
    ///   刃(Blade)は dropHeight の高さから落ちてきて消える刃
    ///   光の筋(Streak)は上から end へ落ちてくる砲弾の光
    ///   Tracer / Flash は瞬きの閃光
    ///   Projectile は弧を描いて飛ぶ弾の光(dropHeight は弧の高さ))
    /// 返り値(表示の鍵)を渡すと、残りが0になるより先に消せる。
    /// </summary>
    public int ShowLine(LineStyle style, Vector3 start, Vector3 end, float width, Color color, float seconds, float dropHeight = 0f, float dropTime = 0f)
    {
        // The line pool works the same way as the ring pool. TakeLine stops the oldest slot if it
        // is still running, so more than linePoolSize live lines cut the earliest one off.
        int index = TakeLine();
        LineRenderer line = lines[index];

        lineStyle[index] = style;
        lineActive[index] = true;
        lineStart[index] = start;
        lineEnd[index] = end;
        lineColor[index] = color;
        // Width is floored at 0.01 and lifetime at 0.05 s. dropTime is floored so that ApplyLine's
        // elapsed/dropTime cannot divide by zero.
        lineWidth[index] = Mathf.Max(width, 0.01f);
        lineLife[index] = Mathf.Max(seconds, 0.05f);
        lineDrop[index] = dropHeight;
        lineDropTime[index] = Mathf.Max(dropTime, 0.01f);

        // 地面の帯・焼け跡は半透明(アビリティの帯と同じマテリアル)、光るものは加算の光
        bool bright = style != LineStyle.GroundBand && style != LineStyle.GroundScar;
        line.sharedMaterial = bright ? glowMaterial : lineMaterial;
        line.widthMultiplier = lineWidth[index];

        // Only the horizontal direction counts. For Blade, a line whose ends differ only in height
        // is treated like a zero-length one.
        Vector3 flat = end - start;
        flat.y = 0f;
        switch (style)
        {
            case LineStyle.Blade:
            {
                // 刃は線の向きに対して横を向けて立てる
                Vector3 side = flat.sqrMagnitude > 0.0001f
                    ? Vector3.Cross(Vector3.up, flat.normalized)
                    : Vector3.right;
                line.alignment = LineAlignment.TransformZ;
                line.transform.rotation = Quaternion.LookRotation(side, Vector3.up);
                break;
            }
            case LineStyle.Streak:
            case LineStyle.Tracer:
            case LineStyle.Flash:
            case LineStyle.Projectile:
                // 光の筋・閃光はカメラに向ける
                line.alignment = LineAlignment.View;
                line.transform.rotation = Quaternion.identity;
                break;
            default:
                // 地面の帯・焼け跡は地面に寝かせる
                line.alignment = LineAlignment.TransformZ;
                // Rotating 90 degrees about X points the transform's Z axis straight down. With
                // TransformZ alignment the ribbon then lies flat on the ground.
                line.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                break;
        }

        // Writes the first frame's positions and colour before the object is activated, so it is
        // never drawn with the previous user's points.
        ApplyLine(index, 0f);
        line.gameObject.SetActive(true);
        return MakeHandle(index, lineGeneration[index]);
    }

    /// <summary>
    /// 表示の鍵を指定して消す
    ///
    /// もう違う演出が使っていたら(TakeLine が割り当てを上書きしていたら。生成番号が違う)無視する。
    /// </summary>
    public void HideLine(int handle)
    {
        int index = HandleIndex(handle);
        if (index < 0 || index >= lines.Length || ((lineGeneration[index] & 0x1FFFFF) != HandleGeneration(handle)))
        {
            return;
        }

        StopLine(index);
    }

    /// <summary>
    /// 上から落ちてくる砲弾の光の筋
    /// </summary>
    public void PlayFallingShell(Vector3 target, float fallTime, Color color)
    {
        // Streak ignores the start argument. ApplyLine rebuilds both ends above the end point, so
        // passing target twice is enough.
        ShowLine(LineStyle.Streak, target, target, 0.35f, color, fallTime);
    }

    /// <summary>
    /// 撃ち出しの閃光(体からの短い線と、撃ち出した所の瞬き)
    /// </summary>
    public void PlayShot(Vector3 from, Vector3 to, Color color, float width = 0.08f, float flashSize = 0.7f)
    {
        // The tracer lives 0.09 s and the flash 0.07 s. A flashSize of zero or less skips the
        // flash, so only one line slot is used.
        ShowLine(LineStyle.Tracer, from, to, width, color, 0.09f);
        if (flashSize > 0f)
        {
            ShowLine(LineStyle.Flash, from, from, flashSize, color, 0.07f);
        }
    }

    /// <summary>
    /// 光る点(砲口の火など)
    /// </summary>
    public void PlayFlash(Vector3 point, float size, Color color, float seconds)
    {
        ShowLine(LineStyle.Flash, point, point, size, color, seconds);
    }

    /// <summary>
    /// 弧を描いて飛ぶ弾の光の筋(arcHeight は弧の頂点の高さ)
    /// </summary>
    public void PlayProjectile(Vector3 start, Vector3 end, float arcHeight, float seconds, Color color, float width)
    {
        // Passes arcHeight through the dropHeight parameter. ApplyLine reads it back from lineDrop
        // as the height of the arc.
        ShowLine(LineStyle.Projectile, start, end, width, color, seconds, arcHeight);
    }

    /// <summary>
    /// 弾道上の位置(t は 0〜1。放物線の弧)
    /// </summary>
    public static Vector3 ProjectilePoint(Vector3 start, Vector3 end, float arcHeight, float t)
    {
        // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so arcHeight is the peak rise above the
        // straight line. For example, t = 0.25 gives 0.75 × arcHeight.
        return Vector3.Lerp(start, end, t) + Vector3.up * (arcHeight * 4f * t * (1f - t));
    }

    /// <summary>
    /// 燃える床の炎(seconds が過ぎたら止まる)
    /// </summary>
    public void StartFire(Vector3 center, float radius, float seconds)
    {
        // Guards against an empty pool, which can only happen if this is called before Awake has
        // built the pools.
        if (fires.Length == 0)
        {
            return;
        }

        int index = nextFire;
        nextFire = (nextFire + 1) % fires.Length;
        var system = fires[index];
        // The reused system is cleared at once, so flames from its previous placement vanish
        // rather than linger.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        system.transform.position = center + Vector3.up * 0.1f;
        var shape = system.shape;
        // The emitter covers 90% of the requested radius, with at least 0.3 m.
        shape.radius = Mathf.Max(0.3f, radius * 0.9f);
        var emission = system.emission;
        // Emission grows with area and is clamped to 10 to 60 per second. Radius 1 gives 3, raised
        // to 10. Radius 3 gives 27. Radius 5 gives 75, capped at 60.
        emission.rateOverTime = Mathf.Clamp(radius * radius * 3f, 10f, 60f);
        // UpdateFires counts this down and stops emission at zero. The system itself loops, so
        // this timer alone decides how long it burns.
        fireTimer[index] = Mathf.Max(seconds, 0.1f);
        system.Play(true);
    }

    /// <summary>
    /// 残る煙(seconds が過ぎたら残りは静かに消える)
    /// </summary>
    public void StartSmoke(Vector3 center, float radius, float seconds)
    {
        if (smokes.Length == 0)
        {
            return;
        }

        int index = nextSmoke;
        nextSmoke = (nextSmoke + 1) % smokes.Length;
        var system = smokes[index];
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        system.transform.position = center + Vector3.up * 0.3f;
        var shape = system.shape;
        // The box is 1.6 × radius wide on X and Z and 0.4 m tall, so the smoke spreads somewhat
        // past the requested radius.
        shape.scale = new Vector3(radius * 1.6f, 0.4f, radius * 1.6f);
        var emission = system.emission;
        // Rate is 4 × radius clamped to 6 to 40 per second. Radius 1 gives 6, radius 5 gives 20,
        // and radius 12 or more gives 40.
        emission.rateOverTime = Mathf.Clamp(radius * 4f, 6f, 40f);
        smokeTimer[index] = Mathf.Max(seconds, 0.1f);
        system.Play(true);
    }

    /// <summary>
    /// 爆発(演出を出して、爆発のイベントを知らせる)
    /// </summary>
    public void PlayExplosion(Vector3 point, float radius)
    {
        // The explosion event is raised even when no explosionFx is assigned, so listeners still
        // hear about it.
        if (explosionFx != null)
        {
            explosionFx.Play(point, radius);
        }

        GameEvents.RaiseExplosion(point, radius);
    }

    /// <summary>
    /// 画面を揺らす(強さ・時間が 0 以下なら何もしない)
    /// </summary>
    public static void Shake(float strength, float seconds)
    {
        // Zero or negative values skip the event entirely, so callers can pass computed values
        // without checking them first.
        if (strength > 0f && seconds > 0f)
        {
            GameEvents.RaiseCameraShakeRequested(strength, seconds);
        }
    }

    /// <summary>
    /// すべて片づける(出番が切り替わるとき)
    /// </summary>
    public void HideAll()
    {
        // Rings and lines disappear immediately.
        for (int i = 0; i < ringMode.Length; i++)
        {
            StopRing(i);
        }

        for (int i = 0; i < lines.Length; i++)
        {
            StopLine(i);
        }

        // Particle systems only stop emitting here. Already emitted smoke and flames finish their
        // own lifetimes rather than popping out.
        for (int i = 0; i < smokes.Length; i++)
        {
            smokeTimer[i] = 0f;
            smokes[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        for (int i = 0; i < fires.Length; i++)
        {
            fireTimer[i] = 0f;
            fires[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    // --- 円の部品 ---

    private void BuildRings()
    {
        int count = ringPoolSize;
        ringMain = new AbilityRangeCircle[count];
        ringSub = new AbilityRangeCircle[count];
        ringMode = new RingMode[count];
        ringCenter = new Vector3[count];
        ringRadius = new float[count];
        ringColor = new Color[count];
        ringElapsed = new float[count];
        ringLife = new float[count];
        ringBlink = new bool[count];
        ringGeneration = new int[count];

        for (int i = 0; i < count; i++)
        {
            ringMain[i] = AbilityRangeCircle.Create("SkillRing" + i, transform, lineMaterial, ringWidth);
            // The sub circle is drawn at 60% of the main circle's line width, which keeps it
            // visually distinct from the main ring.
            ringSub[i] = AbilityRangeCircle.Create("SkillRingSub" + i, transform, lineMaterial, ringWidth * 0.6f);
            ringMain[i].SetVisible(false);
            ringSub[i].SetVisible(false);
        }
    }

    private int TakeRing()
    {
        int index = nextRing;
        // There is no search for a free slot: the cursor simply wraps. With ringPoolSize 24, the
        // 25th ring request reuses slot 0.
        nextRing = (nextRing + 1) % ringMode.Length;
        StopRing(index);
        // Bumping the generation makes any handle issued for this slot's previous use stale. The
        // masked comparison in HideRing keeps working after the counter wraps.
        ringGeneration[index]++;
        ringElapsed[index] = 0f;
        return index;
    }

    private void StopRing(int i)
    {
        ringMode[i] = RingMode.Off;
        ringMain[i].SetVisible(false);
        ringSub[i].SetVisible(false);
    }

    private void UpdateRings(float dt)
    {
        for (int i = 0; i < ringMode.Length; i++)
        {
            RingMode mode = ringMode[i];
            if (mode == RingMode.Off)
            {
                continue;
            }

            ringElapsed[i] += dt;
            // t is progress through the lifetime. The slot is released at t = 1, before anything
            // is drawn for that frame.
            float t = ringElapsed[i] / ringLife[i];
            if (t >= 1f)
            {
                StopRing(i);
                continue;
            }

            float radius = ringRadius[i];
            Color c = ringColor[i];

            switch (mode)
            {
                case RingMode.Burst:
                    // Ease-out: the ring expands fast at first, then slows. At t = 0.5, eased is
                    // 0.75, so the radius is 0.2R + 0.8R × 0.75 = 0.8R, and the alpha is halved by
                    // the next step.
                    float eased = 1f - (1f - t) * (1f - t);
                    ringMain[i].SetRadius(Mathf.Lerp(radius * 0.2f, radius, eased));
                    c.a *= 1f - t;
                    ringMain[i].SetColor(c);
                    break;
                case RingMode.Area:
                    if (ringBlink[i])
                    {
                        // The sine completes blinkSpeed cycles per second. Mapped to 0..1, it
                        // scales alpha between 0.35 and 1, so the ring never fully disappears
                        // while blinking.
                        c.a *= Mathf.Lerp(0.35f, 1f, (Mathf.Sin(ringElapsed[i] * blinkSpeed * Mathf.PI * 2f) + 1f) * 0.5f);
                    }

                    // Fades over the last 15% of the lifetime, on top of any blink. At t = 0.925
                    // the alpha is multiplied by 0.075 / 0.15 = 0.5.
                    if (t > 0.85f)
                    {
                        c.a *= (1f - t) / 0.15f;
                    }

                    ringMain[i].SetColor(c);
                    // The countdown ring shrinks linearly with the time remaining. It shares the
                    // main ring's blink and fade at 70% opacity.
                    ringSub[i].SetRadius(radius * (1f - t));
                    Color s = c;
                    s.a *= 0.7f;
                    ringSub[i].SetColor(s);
                    break;
                case RingMode.Charge:
                    // p is progress through the current chargeInterval cycle, and p2 is the same
                    // progress offset by half a cycle. With interval 0.4 at 0.5 s elapsed, p =
                    // 0.25 and p2 = 0.75.
                    float p = Mathf.Repeat(ringElapsed[i] / chargeInterval, 1f);
                    float p2 = Mathf.Repeat(p + 0.5f, 1f);
                    // Each ring shrinks from R to 0.15R and grows more opaque as it closes in.
                    // With p = 0.25 the main ring sits at R - 0.85R × 0.25 ≈ 0.79R with alpha
                    // 0.25.
                    ringMain[i].SetRadius(Mathf.Lerp(radius, radius * 0.15f, p));
                    ringSub[i].SetRadius(Mathf.Lerp(radius, radius * 0.15f, p2));
                    Color cm = c;
                    cm.a *= p;
                    Color cs = c;
                    cs.a *= p2;
                    ringMain[i].SetColor(cm);
                    ringSub[i].SetColor(cs);
                    break;
            }
        }
    }

    // --- 線の部品 ---

    private void BuildLines()
    {
        int count = linePoolSize;
        lines = new LineRenderer[count];
        lineStyle = new LineStyle[count];
        lineActive = new bool[count];
        lineStart = new Vector3[count];
        lineEnd = new Vector3[count];
        lineColor = new Color[count];
        lineWidth = new float[count];
        lineElapsed = new float[count];
        lineLife = new float[count];
        lineDrop = new float[count];
        lineDropTime = new float[count];
        lineGeneration = new int[count];

        for (int i = 0; i < count; i++)
        {
            GameObject lineObject = new GameObject("SkillLine" + i);
            lineObject.transform.SetParent(transform, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            // Each line has exactly two world-space points and no caps or corners, so ApplyLine
            // fully defines it with two SetPosition calls.
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = lineMaterial;
            // Lines start inactive. ShowLine activates them, and StopLine deactivates them again.
            lineObject.SetActive(false);
            lines[i] = line;
        }
    }

    private int TakeLine()
    {
        int index = nextLine;
        // Same round-robin reuse as TakeRing: the oldest line is cut off when the pool is full.
        nextLine = (nextLine + 1) % lines.Length;
        StopLine(index);
        lineGeneration[index]++;
        lineElapsed[index] = 0f;
        return index;
    }

    private void StopLine(int i)
    {
        lineActive[i] = false;
        // The object is toggled only when it is active, so a StopLine on an already idle slot does
        // nothing.
        if (lines[i].gameObject.activeSelf)
        {
            lines[i].gameObject.SetActive(false);
        }
    }

    private void UpdateLines(float dt)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            if (!lineActive[i])
            {
                continue;
            }

            lineElapsed[i] += dt;
            // The slot is released before ApplyLine, so no line is ever drawn at exactly t = 1.
            if (lineElapsed[i] >= lineLife[i])
            {
                StopLine(i);
                continue;
            }

            ApplyLine(i, lineElapsed[i]);
        }
    }

    private void ApplyLine(int i, float elapsed)
    {
        LineRenderer line = lines[i];
        // Clamped so the per-style formulas stay within their intended ranges. Blade also uses
        // elapsed directly for its own fall and fade timing.
        float t = Mathf.Clamp01(elapsed / lineLife[i]);
        Color c = lineColor[i];
        Vector3 a = lineStart[i];
        Vector3 b = lineEnd[i];

        switch (lineStyle[i])
        {
            case LineStyle.GroundBand:
                // The band pulses at 1.5 × blinkSpeed, with alpha between 0.4 and 1. Over the
                // lifetime its width narrows from 100% to 45%.
                c.a *= Mathf.Lerp(0.4f, 1f, (Mathf.Sin(elapsed * blinkSpeed * 1.5f * Mathf.PI * 2f) + 1f) * 0.5f);
                line.widthMultiplier = lineWidth[i] * Mathf.Lerp(1f, 0.45f, t);
                // Both ends are raised 0.15 m above the given points, so the band sits over the
                // ground rather than at its level.
                a.y += 0.15f;
                b.y += 0.15f;
                break;
            case LineStyle.GroundScar:
                // だんだん消える焼け跡
                c.a *= 1f - t;
                a.y += 0.15f;
                b.y += 0.15f;
                break;
            case LineStyle.Blade:
            {
                // 振り下ろすように落ちてくる刃の帯(帯の中心を真下へ動かす)
                float half = lineWidth[i] * 0.5f;
                // The fall follows p², so it accelerates. With dropHeight 4, dropTime 0.2 and
                // width 1, at 0.1 s p² = 0.25 and the centre sits at 3 + 0.5 = 3.5 m above the
                // points. Adding half the width lets the upright ribbon's lower edge rest on the
                // points once landed.
                float p = Mathf.Clamp01(elapsed / lineDropTime[i]);
                float drop = Mathf.Lerp(lineDrop[i], 0f, p * p) + half;
                a.y += drop;
                b.y += drop;
                // Fades linearly over the last bladeFadeTime seconds. If the lifetime is shorter
                // than that, fadeStart is negative and the blade fades from its first frame.
                float fadeStart = lineLife[i] - bladeFadeTime;
                if (elapsed > fadeStart)
                {
                    c.a *= Mathf.Clamp01((lineLife[i] - elapsed) / bladeFadeTime);
                }

                break;
            }
            case LineStyle.Streak:
            {
                // 落ちてくる砲弾の光の筋(長さは変えない)
                float p = t * t;
                // The given start is discarded: the streak is a fixed-length segment above the end
                // point, falling with t². With streakHeight 22 at t = 0.5, the bottom is 16.5 m up
                // and the top 19.5 m up when streakLength is 3.
                float height = Mathf.Lerp(streakHeight, 0f, p);
                a = b + Vector3.up * (height + streakLength);
                b += Vector3.up * height;
                break;
            }
            case LineStyle.Tracer:
                // 1本の直線(寿命の中で消えていく)
                c.a *= 1f - t;
                break;
            case LineStyle.Flash:
            {
                // 上下に伸ばした光の点
                float half = lineWidth[i] * 0.5f * Mathf.Lerp(0.7f, 1.15f, t);
                Vector3 pos = a;
                a = pos - Vector3.up * half;
                b = pos + Vector3.up * half;
                line.widthMultiplier = half * 2f;
                c.a *= 1f - t * t;
                break;
            }
            case LineStyle.Projectile:
            {
                // 弧に沿って、少し後ろから今の位置までを結ぶ
                float tail = t;
                // The first point trails the current position by 12% of the flight, so a short
                // streak runs along the arc. At t = 0 both points coincide.
                float head = Mathf.Max(0f, t - 0.12f);
                Vector3 start = lineStart[i];
                Vector3 end = lineEnd[i];
                a = ProjectilePoint(start, end, lineDrop[i], head);
                b = ProjectilePoint(start, end, lineDrop[i], tail);
                break;
            }
        }

        line.SetPosition(0, a);
        line.SetPosition(1, b);
        line.startColor = c;
        line.endColor = c;
    }

    // --- 煙の部品 ---

    private void BuildSmokes()
    {
        int count = smokePoolSize;
        smokes = new ParticleSystem[count];
        smokeTimer = new float[count];

        for (int i = 0; i < count; i++)
        {
            smokes[i] = CreateSmokeSystem(i);
        }
    }

    private void UpdateSmokes(float dt)
    {
        for (int i = 0; i < smokes.Length; i++)
        {
            if (smokeTimer[i] <= 0f)
            {
                continue;
            }

            smokeTimer[i] -= dt;
            if (smokeTimer[i] <= 0f)
            {
                // Only emission stops here. Particles already emitted keep drifting for their 1.6
                // to 2.6 s lifetime.
                smokes[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    /// <summary>
    /// 残る煙のパーティクルを作る
    /// </summary>
    private ParticleSystem CreateSmokeSystem(int index)
    {
        GameObject smokeObject = new GameObject("SkillSmoke" + index);
        smokeObject.transform.SetParent(transform, false);

        ParticleSystem system = smokeObject.AddComponent<ParticleSystem>();
        // AddComponent leaves the new system playing. Unity rejects changes to settings such as
        // duration while a system plays, so it is stopped before the main module is configured.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        // Loops with a one-second cycle, so emission continues until UpdateSmokes or HideAll stops
        // it.
        main.loop = true;
        main.playOnAwake = false;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // The slight negative gravity makes the smoke drift upward. World simulation space keeps
        // emitted puffs in place.
        main.gravityModifier = -0.03f;
        main.maxParticles = 120;
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 16f;

        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.randomDirectionAmount = 1f;

        var color = system.colorOverLifetime;
        color.enabled = true;
        // Alpha rises from 0 to 0.5 over the first 20% of a particle's life and fades to 0 at the
        // end, so puffs neither pop in nor pop out.
        color.color = new ParticleSystem.MinMaxGradient(
            new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(new Color(0.55f, 0.53f, 0.50f), 0f),
                    new GradientColorKey(new Color(0.40f, 0.40f, 0.40f), 1f)
                },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.5f, 0.2f),
                    new GradientAlphaKey(0.4f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                }
            });

        var sizeOverLifetime = system.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Each puff grows from 0.7× to 1.3× its start size over its life.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.3f));

        var renderer = smokeObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = smokeMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;

        return system;
    }

    // --- 炎の部品 ---

    private void BuildFires()
    {
        int count = firePoolSize;
        fires = new ParticleSystem[count];
        fireTimer = new float[count];

        for (int i = 0; i < count; i++)
        {
            fires[i] = CreateFireSystem(i);
        }
    }

    private void UpdateFires(float dt)
    {
        for (int i = 0; i < fires.Length; i++)
        {
            if (fireTimer[i] <= 0f)
            {
                continue;
            }

            fireTimer[i] -= dt;
            if (fireTimer[i] <= 0f)
            {
                // Same as smoke: emission stops, and the flames already emitted burn out over
                // their 0.45 to 0.9 s lifetime.
                fires[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    /// <summary>
    /// 燃える床の炎のパーティクルを作る(地面の円から上へ立ちのぼる)
    /// </summary>
    private ParticleSystem CreateFireSystem(int index)
    {
        GameObject fireObject = new GameObject("SkillFire" + index);
        fireObject.transform.SetParent(transform, false);

        ParticleSystem system = fireObject.AddComponent<ParticleSystem>();
        // Stopped before configuring, for the same reason as in CreateSmokeSystem.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        main.playOnAwake = false;
        main.loop = true;
        main.duration = 1f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.maxParticles = 150;

        var emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 30f;

        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        // The rotation lays the emitter circle flat on the ground. A radiusThickness of 1 spreads
        // emission over the whole disc instead of only its rim.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        shape.radiusThickness = 1f;

        var color = system.colorOverLifetime;
        color.enabled = true;
        // Particles start pale yellow, turn orange by 40% of their life and end dark red. The
        // alpha peaks early and fades to zero.
        color.color = new ParticleSystem.MinMaxGradient(
            new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f),
                    new GradientColorKey(new Color(1f, 0.45f, 0.1f), 0.4f),
                    new GradientColorKey(new Color(0.6f, 0.1f, 0.05f), 1f)
                },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.9f, 0.15f),
                    new GradientAlphaKey(0.5f, 0.6f),
                    new GradientAlphaKey(0f, 1f)
                }
            });

        var sizeOverLifetime = system.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Flames shrink from full size to 30% over their life. The additive glow material makes
        // them brighten where they overlap.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.3f));

        var renderer = fireObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = glowMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;

        return system;
    }

    /// <summary>
    /// 表示の鍵(下位10ビットが部品の番号、その上が生成番号)
    ///
    /// 部品が使い回されると生成番号が変わるので、古い鍵では消せない。
    /// </summary>
    private static int MakeHandle(int index, int generation)
    {
        // The generation keeps 21 bits shifted above a 10-bit index, so the handle never reaches
        // the sign bit. For example, index 3 with generation 5 gives 5 × 1024 + 3 = 5123. Ring and
        // line handles share this format, so each must go back to its own Hide method.
        return ((generation & 0x1FFFFF) << 10) + index;
    }

    private static int HandleIndex(int handle)
    {
        // Negative handles map to -1, which both Hide methods reject. For 5123 this returns 5123 &
        // 1023 = 3.
        return handle >= 0 ? handle & 0x3FF : -1;
    }

    private static int HandleGeneration(int handle)
    {
        // Recovers the 21-bit generation. For 5123, the shift gives 5, which is then compared
        // against the slot's masked counter.
        return (handle >> 10) & 0x1FFFFF;
    }
}
