/*
 * Adds body launches, hit stop, a camera punch and screen overlays when enemies die or explosions
 * go off, all driven from GameEvents. Explosions and detached enemy bodies are only collected
 * during the frame. In LateUpdate, each collected body is matched to the nearest explosion that
 * reaches it and handed to a BodyLaunch component, and then every list is cleared. As a result, an
 * explosion and a detachment pair up only when both are raised in the same frame before
 * LateUpdate. Boss deaths and multi-kills do not change time or the camera directly; they raise
 * request events for other listeners. The flash and edge-glow images are built once in Awake and
 * faded in Update using unscaled time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// 爆発・撃破の派手さを足す演出:
///  - 爆発の衝撃波:爆発イベント(GameEvents.OnExplosion)と同じフレームに剥がれた敵の体のうち、
///    届いた範囲にあるものを放物線で吹き飛ばす(ボスは除く)
///  - ヒットストップ:一度に決まった数を倒した / ボスを倒した瞬間に、ごく短いあいだ時間を遅くする
///    (GameEvents 経由で依頼する)
///  - カメラ寄せ:ボスを倒した瞬間に、カメラを一瞬寄せる(GameEvents 経由で依頼する)
///  - 画面フラッシュ:ボスを倒した瞬間だけ、画面全体を白く一瞬光らせる(オプションで切れる)
///  - エッジグロー:ボスを倒した瞬間だけ、画面のふちをアンバーに光らせる
/// </summary>
public class KillImpactFx : MonoBehaviour
{
    [Header("見た目の元(KillImpactSetup が入れる)")]
    [SerializeField] private UiTheme theme;

    [Header("爆発で吹き飛ぶ")]
    [SerializeField] private bool launchBodies = true;

    [Tooltip("爆発の半径の何倍までの体を飛ばすか(体の位置は足元なので、少し広めにする)")]
    [SerializeField, Min(0.1f)] private float reachScale = 1.25f;

    [Tooltip("横へ飛ぶ速さの下限と上限(m/秒)。爆心に近いほど、上限に近くなる")]
    [SerializeField] private Vector2 horizontalSpeed = new Vector2(5f, 8f);

    [SerializeField, Tooltip("上へ飛ぶ速さの下限と上限(m/秒)")] private Vector2 upwardSpeed = new Vector2(6f, 9f);

    [Tooltip("重さ(下へ引っぱる強さ m/秒²)。大きいほど、早く落ちる")]
    [SerializeField, Min(0.1f)] private float gravity = 22f;

    [Tooltip("飛んでいる間に、縦の軸まわりに回る速さの下限と上限(度/秒)")]
    [SerializeField] private Vector2 spinSpeed = new Vector2(360f, 720f);

    [Tooltip("飛んでいる間に、後ろへ傾く一番大きな角度(度)")]
    [SerializeField, Range(0f, 90f)] private float tiltDegrees = 55f;

    [Tooltip("着いてから、傾きを戻す時間(秒)")]
    [SerializeField, Min(0.01f)] private float settleSeconds = 0.2f;

    [Header("ヒットストップ")]
    [Tooltip("一度にこの数を倒した瞬間に、時間を止める")]
    [SerializeField, Min(2)] private int hitStopKills = 3;

    [Tooltip("止めている間の時間の速さ(0 に近いほど止まって見える)")]
    [SerializeField, Range(0.001f, 0.5f)] private float hitStopScale = 0.03f;

    [Tooltip("まとめ倒しで止める時間(実際の秒)")]
    [SerializeField, Min(0f)] private float hitStopSeconds = 0.06f;

    [Header("ボス撃破")]
    [Tooltip("ボスを倒した瞬間に止める時間(実際の秒)")]
    [SerializeField, Min(0f)] private float bossHitStopSeconds = 0.1f;

    [Tooltip("カメラを寄せる割合(0.12 なら、距離を 12% 縮める)と、寄って戻るまでの時間(実際の秒)")]
    [SerializeField, Range(0f, 0.5f)] private float bossPunchRatio = 0.12f;

    [SerializeField, Min(0f)] private float bossPunchSeconds = 1.1f;

    [Tooltip("画面を白く光らせる濃さと時間(秒)")]
    [SerializeField, Range(0f, 1f)] private float flashAlpha = 0.30f;

    [SerializeField, Min(0.01f)] private float flashSeconds = 0.08f;

    [Tooltip("画面のふちをアンバーに光らせる濃さと時間(秒)")]
    [SerializeField, Range(0f, 1f)] private float edgeGlowAlpha = 0.8f;

    [SerializeField, Min(0.01f)] private float edgeGlowSeconds = 1.2f;

    /// <summary>
    /// Parallel lists: index i of explosionCenters and explosionRadii describe the same explosion.
    /// Their contents only hold for the current frame.
    /// </summary>
    private readonly List<Vector3> explosionCenters = new List<Vector3>();
    private readonly List<float> explosionRadii = new List<float>();
    private readonly List<Transform> pendingBodies = new List<Transform>();
    private Image flash;
    private Image edgeGlow;
    private Color edgeColor;
    /// <summary>
    /// float.MaxValue marks an overlay as idle. Update's elapsed-versus-seconds checks fail until
    /// HandleUnitDied resets elapsed to 0.
    /// </summary>
    private float flashElapsed = float.MaxValue;
    private float edgeElapsed = float.MaxValue;

    private void Awake()
    {
        BuildOverlay();
    }

    private void OnEnable()
    {
        GameEvents.OnExplosion += HandleExplosion;
        GameEvents.OnUnitBodyDetached += HandleUnitBodyDetached;
        GameEvents.OnMultiKill += HandleMultiKill;
        GameEvents.OnUnitDied += HandleUnitDied;
    }

    private void OnDisable()
    {
        GameEvents.OnExplosion -= HandleExplosion;
        GameEvents.OnUnitBodyDetached -= HandleUnitBodyDetached;
        GameEvents.OnMultiKill -= HandleMultiKill;
        GameEvents.OnUnitDied -= HandleUnitDied;
        // Clearing here keeps explosions or bodies gathered before disabling from being matched
        // after the component is enabled again.
        explosionCenters.Clear();
        explosionRadii.Clear();
        pendingBodies.Clear();
    }

    private void BuildOverlay()
    {
        // Without a theme, a built-in amber color and no sprite are used for the edge glow.
        edgeColor = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1f);
        var edgeSprite = theme != null ? theme.VignetteSprite : null;

        // Both overlays are created with raycastTarget off and zero alpha, and they stay disabled
        // until a boss dies.
        edgeGlow = UiRuntimeKit.CreateImage("EdgeGlow", transform, edgeSprite,
            UiRuntimeKit.WithAlpha(edgeColor, 0f), raycastTarget: false);
        UiRuntimeKit.Stretch(edgeGlow.rectTransform);
        edgeGlow.enabled = false;

        flash = UiRuntimeKit.CreateImage("Flash", transform, null, new Color(1f, 1f, 1f, 0f),
            raycastTarget: false);
        UiRuntimeKit.Stretch(flash.rectTransform);
        flash.enabled = false;
    }

    private void HandleExplosion(Vector3 center, float radius)
    {
        // A radius of zero or less is not recorded, so no body can be matched to it. With
        // launchBodies off, nothing is recorded at all.
        if (!launchBodies || radius <= 0f)
        {
            return;
        }

        explosionCenters.Add(center);
        explosionRadii.Add(radius);
    }

    private void HandleUnitBodyDetached(Unit unit, Transform body, float lifetime)
    {
        // Only non-boss enemy bodies are collected. The lifetime argument is not used here.
        if (!launchBodies || unit == null || body == null
            || unit.Faction != Faction.Enemy
            || unit.Form == UnitForm.Boss)
        {
            return;
        }

        // 同じフレームの爆発と合わせるため、ここでは集めておくだけにする
        pendingBodies.Add(body);
    }

    private void HandleMultiKill(int count, Vector3 position)
    {
        // Only an exact match triggers. With hitStopKills 3, a multi-kill reported with count 3
        // requests a stop, while a single event with count 4 does not.
        if (count == hitStopKills)
        {
            GameEvents.RaiseHitStopRequested(hitStopScale, hitStopSeconds);
        }
    }

    private void HandleUnitDied(Unit unit)
    {
        // ボスの撃破だけ:時間を止め、カメラを寄せ、画面を光らせる
        if (unit == null || unit.Form != UnitForm.Boss || unit.Faction != Faction.Enemy)
        {
            return;
        }

        // A boss death asks for a longer stop (bossHitStopSeconds) at the same hitStopScale, plus
        // a camera punch toward where the boss stood.
        var center = unit.transform.position;
        GameEvents.RaiseHitStopRequested(hitStopScale, bossHitStopSeconds);
        GameEvents.RaiseCameraPunchRequested(center, bossPunchRatio, bossPunchSeconds);

        // The flash respects the ImpactTimeEffects save option. The edge glow below does not check
        // it.
        if (SaveManager.Data.ImpactTimeEffects && flashAlpha > 0f)
        {
            flashElapsed = 0f;
            flash.enabled = true;
        }

        if (edgeGlowAlpha > 0f)
        {
            edgeElapsed = 0f;
            edgeGlow.enabled = true;
        }
    }

    private void Update()
    {
        // 停止中も動くよう、実時間で進める
        var dt = Time.unscaledDeltaTime;
        // Fade example: with flashSeconds 0.08 and flashAlpha 0.3, after 0.04 real seconds t is
        // 0.5 and alpha is 0.15. Once t reaches 0 the image is disabled, and elapsed stays at or
        // above flashSeconds, so this block stops running.
        if (flashElapsed < flashSeconds)
        {
            flashElapsed += dt;
            var t = Mathf.Clamp01(1f - flashElapsed / flashSeconds);
            flash.color = new Color(1f, 1f, 1f, flashAlpha * t);
            flash.enabled = t > 0f;
        }

        if (edgeElapsed < edgeGlowSeconds)
        {
            edgeElapsed += dt;
            var t = Mathf.Clamp01(1f - edgeElapsed / edgeGlowSeconds);
            edgeGlow.color = UiRuntimeKit.WithAlpha(edgeColor, edgeGlowAlpha * t);
            edgeGlow.enabled = t > 0f;
        }
    }

    private void LateUpdate()
    {
        // 同じフレームの爆発を拾ってから、体を飛ばす
        if (pendingBodies.Count > 0 && explosionCenters.Count > 0)
        {
            LaunchPendingBodies();
        }

        // The lists are cleared every frame even when nothing was launched. A body detached
        // without an explosion in the same frame is therefore never launched later.
        explosionCenters.Clear();
        explosionRadii.Clear();
        pendingBodies.Clear();
    }

    private void LaunchPendingBodies()
    {
        foreach (var body in pendingBodies)
        {
            // A body that already has a BodyLaunch is skipped. Because AddComponent below takes
            // effect at once, a body listed twice in one frame is launched only once.
            if (body == null || body.GetComponent<BodyLaunch>() != null)
            {
                continue;
            }

            var position = body.position;

            // 一番近い爆心(届いた中で最も近いもの)を選ぶ
            var bestIndex = -1;
            var bestDistance = float.MaxValue;
            // Distance is measured on the XZ plane only. An explosion counts if the body is within
            // radius × reachScale, so radius 4 reaches 5 m with the default 1.25. The nearest such
            // explosion wins.
            for (var i = 0; i < explosionCenters.Count; i++)
            {
                var offset = position - explosionCenters[i];
                offset.y = 0f;
                var distance = offset.magnitude;
                if (distance <= explosionRadii[i] * reachScale && distance < bestDistance)
                {
                    bestIndex = i;
                    bestDistance = distance;
                }
            }

            if (bestIndex < 0)
            {
                continue;
            }

            var direction = position - explosionCenters[bestIndex];
            direction.y = 0f;
            // A body less than about 1 cm from the center horizontally gets a random horizontal
            // direction, since normalizing a near-zero vector would give no push.
            if (direction.sqrMagnitude < 0.0001f)
            {
                var angle = Random.Range(0f, Mathf.PI * 2f);
                direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }

            // proximity goes from 1 at the center to 0.5 at the edge of the reach. For example,
            // 2.5 m from a radius-4 explosion gives 2.5 / 5 = 0.5 and proximity 0.75. Horizontal
            // speed 5–8 then becomes 3.75–6 m/s, and upward speed scales the same way.
            var proximity = 1f - 0.5f * Mathf.Clamp01(bestDistance / (explosionRadii[bestIndex] * reachScale));
            var horizontal = direction.normalized * (Random.Range(horizontalSpeed.x, horizontalSpeed.y) * proximity);
            var upward = Random.Range(upwardSpeed.x, upwardSpeed.y) * proximity;
            // The spin direction is picked at random, so bodies turn either way.
            var spin = Random.Range(spinSpeed.x, spinSpeed.y) * (Random.value < 0.5f ? -1f : 1f);
            body.gameObject.AddComponent<BodyLaunch>().Launch(horizontal, upward, gravity, spin, tiltDegrees,
                settleSeconds);
        }
    }
}
