/*
 * Knocks over a set of part transforms when the base whose object name equals baseName is reported
 * occupied, playing dust and sparks and requesting a camera shake. Collapse runs once and starts
 * Fall, which draws per-part delay, tilt, spin and slide from a seeded generator, then animates
 * each part from its recorded start pose.
 */
using UnityEngine;

/// <summary>
/// 拠点のシルエット。拠点が占領されたら倒れて崩れる。
///
/// 崩れる合図は GameEvents.OnBaseOccupied(拠点が占領された時)。
/// 名前が合う物すべてが崩れる。
/// 倒れる時の向きは部品ごとに少しずつ乱す(「ドミノ倒し」に見えないように)。
/// 振りつけはコードで行う。
/// </summary>
public class CarrierBarricade : MonoBehaviour
{
    [Tooltip("持ち主の拠点の名前(Base1_1 など)。この拠点が占領されたら崩れる")]
    [SerializeField]
    private string baseName;

    [Tooltip("崩れる部品(根元が地面にある物)")]
    [SerializeField]
    private Transform[] parts;

    [Tooltip("倒れる向き(拠点から離れる向き。ワールド)")]
    [SerializeField]
    private Vector3 scatterDirection = Vector3.right;

    [Tooltip("崩れる時の砂煙")]
    [SerializeField]
    private ParticleSystem dust;

    [Tooltip("崩れる時の火花")]
    [SerializeField]
    private ParticleSystem sparks;

    [Header("崩れ方(仮置き)")]
    [Tooltip("1つの部品が倒れきるまでの秒数")]
    [SerializeField]
    [Min(0.1f)]
    private float fallSeconds = 0.7f;

    [Tooltip("部品ごとの、倒れ始めのずれの最大(秒)")]
    [SerializeField]
    [Min(0f)]
    private float staggerSeconds = 0.3f;

    [Tooltip("倒れる角度の最大(度)。部品ごとに 60〜100% の間で乱す")]
    [SerializeField]
    [Range(10f, 110f)]
    private float maxTilt = 85f;

    [Tooltip("倒れながら、拠点から離れる向きへ滑る距離の最大(m)")]
    [SerializeField]
    [Min(0f)]
    private float slide = 1f;

    [Tooltip("倒れた時に沈む高さ(m。根元が地面にめり込む分)")]
    [SerializeField]
    [Min(0f)]
    private float drop = 0.25f;

    [Tooltip("倒れた時の跳ね返り(倒れきった角度に対する割合)")]
    [SerializeField]
    [Range(0f, 0.5f)]
    private float bounce = 0.12f;

    [Tooltip("カメラの揺れの強さと秒数")]
    [SerializeField]
    [Min(0f)]
    private float shakeStrength = 0.18f;

    [SerializeField]
    [Min(0f)]
    private float shakeSeconds = 0.45f;

    [Tooltip("乱数の種(同じバリケードは毎回同じ崩れ方)")]
    [SerializeField]
    private int seed = 1;

    public bool IsCollapsed => collapsed;

    /// <summary>持ち主の拠点の名前(テスト用)。</summary>
    public string BaseName => baseName;

    private bool collapsed;

    /// <summary>
    /// 作る時(地形を作るツールが、拠点ごとの部品と一緒に呼ぶ)。
    /// </summary>
    public void Setup(
        string ownerBaseName,
        Transform[] partTransforms,
        Vector3 scatter,
        ParticleSystem dustFx,
        ParticleSystem sparkFx,
        int randomSeed)
    {
        baseName = ownerBaseName;
        parts = partTransforms;
        scatterDirection = scatter;
        dust = dustFx;
        sparks = sparkFx;
        seed = randomSeed;
    }

    private void OnEnable()
    {
        GameEvents.OnBaseOccupied += HandleBaseOccupied;
    }

    private void OnDisable()
    {
        GameEvents.OnBaseOccupied -= HandleBaseOccupied;
    }

    private void HandleBaseOccupied(DefenseBase occupied)
    {
        if (collapsed || occupied == null || occupied.name != baseName)
        {
            return;
        }
        Collapse();
    }

    /// <summary>
    /// 崩す(テスト用にも public)。2回目以降は何もしない。
    /// </summary>
    public void Collapse()
    {
        if (collapsed)
        {
            return;
        }
        // The flag is set first, so repeated events do nothing. On an inactive object no coroutine
        // can start, and the parts stay standing.
        collapsed = true;

        if (dust != null)
        {
            dust.Play(true);
        }
        if (sparks != null)
        {
            sparks.Play(true);
        }

        if (shakeStrength > 0f)
        {
            GameEvents.RaiseCameraShakeRequested(shakeStrength, shakeSeconds);
        }

        if (isActiveAndEnabled && parts != null && parts.Length > 0)
        {
            StartCoroutine(Fall());
        }
    }

    private System.Collections.IEnumerator Fall()
    {
        // The same seed gives the same fall. Each non-null part takes four draws in order, so a
        // null entry shifts the values later parts get.
        System.Random rng = new System.Random(seed);

        // Flattened to the ground, with world right used when it has no horizontal length. The
        // axis is horizontal and perpendicular to away, so each part tips within the vertical
        // plane containing away.
        Vector3 away = scatterDirection;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = Vector3.right;
        }
        away.Normalize();
        Vector3 axis = Vector3.Cross(Vector3.up, away);

        int count = parts.Length;
        Vector3[] start = new Vector3[count];
        Quaternion[] startRotation = new Quaternion[count];
        float[] delay = new float[count];
        float[] tilt = new float[count];
        float[] spin = new float[count];
        float[] slideAmount = new float[count];
        for (int i = 0; i < count; i++)
        {
            Transform part = parts[i];
            if (part == null)
            {
                continue;
            }
            start[i] = part.position;
            startRotation[i] = part.rotation;
            delay[i] = (float)rng.NextDouble() * staggerSeconds;
            // With maxTilt 85 the tilt ranges 51 to 85 degrees. Spin ranges about ±25 degrees
            // around world up.
            tilt[i] = maxTilt * (0.6f + 0.4f * (float)rng.NextDouble());
            spin[i] = ((float)rng.NextDouble() - 0.5f) * 50f;
            slideAmount[i] = slide * (0.3f + 0.7f * (float)rng.NextDouble());
        }

        // The extra 0.25 s is the bounce window. Every delay is below staggerSeconds, so each part
        // finishes before total, which is 1.25 s with the defaults.
        float total = fallSeconds + staggerSeconds + 0.25f;
        float elapsed = 0f;
        while (elapsed < total)
        {
            elapsed += Time.deltaTime;
            for (int i = 0; i < count; i++)
            {
                Transform part = parts[i];
                if (part == null)
                {
                    continue;
                }
                // Squaring t makes the fall speed up: halfway through, a part has tilted, slid and
                // sunk only a quarter of the way.
                float t = Mathf.Clamp01((elapsed - delay[i]) / fallSeconds);
                float progress = t * t;                              // だんだん速く
                float angle = tilt[i] * progress;
                float bounceLate = Mathf.Clamp01((elapsed - delay[i] - fallSeconds) / 0.25f);
                if (t >= 1f)
                {
                    // After landing, the angle eases back by bounce times a sine over 0.25 s. With
                    // tilt 85 and bounce 0.12 it reaches 74.8 at the midpoint, then returns to 85.
                    angle = tilt[i] * (1f - bounce * Mathf.Sin(bounceLate * Mathf.PI));
                }
                part.rotation = Quaternion.AngleAxis(angle, axis)
                    * Quaternion.AngleAxis(spin[i] * progress, Vector3.up)
                    * startRotation[i];
                // Rebuilt from the recorded start every frame, so nothing accumulates.
                part.position = start[i]
                    + away * (slideAmount[i] * progress)
                    + Vector3.down * (drop * progress);
            }
            yield return null;
        }
    }
}
