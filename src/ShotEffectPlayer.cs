/*
 * Handles GameEvents.OnUnitShotFired by playing each shot in one slot of a fixed pool built in
 * Awake. A slot index ties a tracer line, a flash line and an optional point light to parallel
 * arrays of start, direction, distance, elapsed time, color and playing flag. The handler takes
 * the next slot round-robin, overwriting whatever it held, fills its state and draws the first
 * frame. Update then advances each playing slot until the tracer has passed the target and the
 * flash has ended. Rocket shots skip the tracer and hand the projectile to UnitSkillFx. Muzzle
 * points come from a per-unit cache of a named socket transform.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 射撃ユニットの射撃演出。
///
/// GameEvents.OnUnitShotFired を受け、
/// - 光る弾の線(マズルから狙った地点へ伸びて消える)
/// - マズルフラッシュ(明るい線が開いて消える)
/// - 銃口の点光源
/// を出す。ロケットを撃つユニットは弾の線を出さず、UnitSkillFx に弾とフラッシュを任せる。
///
/// 線と光はユニットごとでなくここでまとめて持ち、使い回す
/// (同時に出せる数を決め、足りなければ一番古いものを使い回す)。
/// </summary>
public class ShotEffectPlayer : MonoBehaviour
{
    [Header("全体")]
    [Tooltip("同時に出せる射撃の数。足りない時は、一番古いものを使い回す")]
    [SerializeField, Min(1)] private int poolSize = 48;

    [Tooltip("銃のソケット(手の骨の下の GunSocket)の名前。この位置から撃つ。見つからないユニットは、体の上から撃つ")]
    [SerializeField] private string gunSocketName = "GunSocket";

    [Tooltip("ソケット(銃を握る位置)から、撃つ向きへずらす距離(m)。銃口の先まで届かせるため。銃の向きに頼らない")]
    [SerializeField, Min(0f)] private float muzzleForward = 0.5f;

    [Tooltip("銃を持たないユニット(ゾンビなど)が撃つ高さ(m)。足元からの高さ")]
    [SerializeField, Min(0f)] private float fallbackHeight = 1.2f;

    [Tooltip("弾が向かう高さ(m)。狙った場所(足元)に足して、胸のあたりに当てる")]
    [SerializeField, Min(0f)] private float aimHeight = 1f;

    [Header("味方 / 敵の色")]
    [SerializeField] private Color allyColor = new Color(1f, 0.85f, 0.4f, 1f);
    [SerializeField] private Color enemyColor = new Color(1f, 0.35f, 0.25f, 1f);

    [Header("マズルフラッシュ")]
    [Tooltip("光っている時間(秒)")]
    [SerializeField, Min(0.01f)] private float flashDuration = 0.06f;

    [Tooltip("光の線の長さ(m)と太さ(m)")]
    [SerializeField, Min(0.01f)] private float flashLength = 0.55f;
    [SerializeField, Min(0.01f)] private float flashWidth = 0.28f;

    [Tooltip("点光源の強さ・届く距離(m)。0 にすると点光源は出さない(軽くしたい時)")]
    [SerializeField, Min(0f)] private float lightIntensity = 3f;
    [SerializeField, Min(0.1f)] private float lightRange = 4f;

    [Header("弾の光の線")]
    [Tooltip("線が飛ぶ速さ(m/秒)")]
    [SerializeField, Min(1f)] private float tracerSpeed = 140f;

    [Tooltip("線の長さ(m)と太さ(m)")]
    [SerializeField, Min(0.05f)] private float tracerLength = 2.5f;
    [SerializeField, Min(0.005f)] private float tracerWidth = 0.07f;

    [Header("マテリアル(ShotEffectSetup が入れる)")]
    [Tooltip("光の線に使うマテリアル(Particles/Unlit の加算。AbilityFire.mat を流用)")]
    [SerializeField] private Material glowMaterial;

    /// <summary>
    /// Maps each unit to its socket, or to null when it has none. staleKeys is a reused buffer for
    /// pruning.
    /// </summary>
    private readonly Dictionary<Unit, Transform> sockets = new Dictionary<Unit, Transform>();
    private readonly List<Unit> staleKeys = new List<Unit>();

    private LineRenderer[] tracers = new LineRenderer[0];
    private LineRenderer[] flashes = new LineRenderer[0];
    private Light[] lights = new Light[0];
    private Vector3[] starts = new Vector3[0];
    private Vector3[] directions = new Vector3[0];
    private float[] distances = new float[0];
    private float[] elapsed = new float[0];
    private Color[] colors = new Color[0];
    private bool[] isPlaying = new bool[0];
    /// <summary>
    /// The next slot to claim, wrapping at the pool size. With 48 slots, the 49th shot reuses slot
    /// 0 whether or not it has finished.
    /// </summary>
    private int nextIndex;

    private void Awake()
    {
        if (glowMaterial == null)
        {
            Debug.LogWarning(
                "[射撃演出] ShotEffectPlayer の Glow Material が空なので、光の線がピンク色になったり見えなかったりします。"
                + "メニュー「Tools → Defense → 射撃演出 → 射撃演出を用意する」を実行してください。",
                this);
        }

        // The arrays are sized only here, so changing poolSize after Awake has no effect.
        tracers = new LineRenderer[poolSize];
        flashes = new LineRenderer[poolSize];
        lights = new Light[poolSize];
        starts = new Vector3[poolSize];
        directions = new Vector3[poolSize];
        distances = new float[poolSize];
        elapsed = new float[poolSize];
        colors = new Color[poolSize];
        isPlaying = new bool[poolSize];

        for (var i = 0; i < poolSize; i++)
        {
            tracers[i] = CreateLine($"Tracer{i}", tracerWidth);
            flashes[i] = CreateLine($"Flash{i}", flashWidth);

            // Lights exist only when lightIntensity > 0. Otherwise the entries stay null, and
            // every light access checks for that.
            if (lightIntensity > 0f)
            {
                var lightObject = new GameObject($"FlashLight{i}");
                lightObject.transform.SetParent(transform, false);
                var point = lightObject.AddComponent<Light>();
                point.type = LightType.Point;
                point.shadows = LightShadows.None;
                point.range = lightRange;
                point.intensity = 0f;
                point.enabled = false;
                lights[i] = point;
            }
        }
    }

    private void OnEnable()
    {
        GameEvents.OnUnitShotFired += HandleUnitShotFired;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitShotFired -= HandleUnitShotFired;
    }

    private void Update()
    {
        var dt = Time.deltaTime;

        for (var i = 0; i < tracers.Length; i++)
        {
            if (!isPlaying[i])
            {
                continue;
            }

            elapsed[i] += dt;
            // Head and tail are distances from the muzzle along the shot, with the tail trailing
            // by tracerLength. Example: speed 140 and distance 20; after 0.1 s the head is at 14
            // and the tail at 11.5.
            var head = tracerSpeed * elapsed[i];
            var tail = head - tracerLength;

            // Both conditions are needed, so a short shot still shows its full flash. With the
            // example above, the slot stops at (20+2.5)/140 ≈ 0.16 s.
            if (tail >= distances[i] && elapsed[i] >= flashDuration)
            {
                Stop(i);
                continue;
            }

            UpdateTracer(i, head, tail);
            UpdateFlash(i);
        }
    }

    private void HandleUnitShotFired(Unit unit, Vector3 targetPosition)
    {
        if (unit == null || tracers.Length == 0)
        {
            return;
        }

        // Aim is lifted by aimHeight from the reported position at the target's feet.
        var aim = targetPosition + Vector3.up * aimHeight;
        var muzzle = FindMuzzle(unit, aim);
        var toTarget = aim - muzzle;
        var distance = toTarget.magnitude;
        // Under 1 cm there is nothing to draw, so no slot is taken.
        if (distance < 0.01f)
        {
            return;
        }

        var i = nextIndex;
        nextIndex = (nextIndex + 1) % tracers.Length;

        starts[i] = muzzle;
        directions[i] = toTarget / distance;
        distances[i] = distance;
        elapsed[i] = 0f;
        // Ally units get allyColor; every other faction gets enemyColor.
        colors[i] = unit.Faction == Faction.Ally ? allyColor : enemyColor;
        isPlaying[i] = true;

        tracers[i].enabled = true;
        flashes[i].enabled = true;

        if (lights[i] != null)
        {
            lights[i].color = colors[i];
            lights[i].transform.position = muzzle;
            lights[i].intensity = lightIntensity;
            lights[i].enabled = true;
        }

        var data = unit.Data;
        if (data != null && data.ShotStyle == UnitShotStyle.Rocket)
        {
            // ロケットの玉は演出が飛ばす。細い線は付けない(同じ場所から飛び、銃口と混ざるのを防ぐ)
            distances[i] = 0f;
            tracers[i].enabled = false;

            var rocket = data.Rocket;
            var skillFx = UnitSkillFx.Current;
            // Without a UnitSkillFx, a rocket shot shows only this player's flash and light.
            if (skillFx != null)
            {
                // 弾と銃口の光は UnitSkillFx に任せる
                skillFx.PlayProjectile(muzzle, aim, rocket.ArcHeight, rocket.FlightTime, rocket.Color, rocket.Width);
                skillFx.PlayFlash(muzzle, 1.2f, rocket.Color, 0.1f);
            }
        }
        else
        {
            // Head 0 and tail -tracerLength put both ends at the muzzle, so the tracer starts with
            // zero length.
            UpdateTracer(i, 0f, -tracerLength);
        }

        // Drawn here as well, so the flash appears in the frame the shot fires.
        UpdateFlash(i);
    }

    private void UpdateTracer(int i, float head, float tail)
    {
        // The head stops at the target and the tail is kept between the muzzle and the target. The
        // line grows out of the muzzle, then shrinks into the target. Its tail end is transparent
        // and its head is bright, shifted toward white.
        var from = Mathf.Min(head, distances[i]);
        var to = Mathf.Clamp(tail, 0f, distances[i]);

        var line = tracers[i];
        line.SetPosition(0, starts[i] + directions[i] * to);
        line.SetPosition(1, starts[i] + directions[i] * from);
        line.startColor = WithAlpha(colors[i], 0f);
        line.endColor = WithAlpha(Color.Lerp(colors[i], Color.white, 0.6f), 1f);
    }

    private void UpdateFlash(int i)
    {
        // Example: duration 0.06 at 0.03 s gives remain 0.5, length 0.55*0.8 = 0.44, width 0.14
        // and light intensity 1.5. Once t reaches 1, the flash and light turn off while the tracer
        // carries on.
        var t = elapsed[i] / flashDuration;
        var line = flashes[i];

        if (t >= 1f)
        {
            line.enabled = false;
            if (lights[i] != null)
            {
                lights[i].enabled = false;
            }
            return;
        }

        // 光はすぐ開いて、短く現れて消える
        var remain = 1f - t;
        line.SetPosition(0, starts[i]);
        line.SetPosition(1, starts[i] + directions[i] * (flashLength * (0.6f + 0.4f * remain)));
        line.widthMultiplier = flashWidth * remain;

        var hot = Color.Lerp(colors[i], Color.white, 0.7f);
        line.startColor = WithAlpha(hot, remain);
        line.endColor = WithAlpha(colors[i], 0f);

        if (lights[i] != null)
        {
            lights[i].intensity = lightIntensity * remain;
        }
    }

    private void Stop(int i)
    {
        isPlaying[i] = false;
        tracers[i].enabled = false;
        flashes[i].enabled = false;
        if (lights[i] != null)
        {
            lights[i].enabled = false;
        }
    }

    private Vector3 FindMuzzle(Unit unit, Vector3 aim)
    {
        var socket = FindSocket(unit);
        if (socket == null)
        {
            // With no socket, shots leave from fallbackHeight above the unit's root.
            return unit.transform.position + Vector3.up * fallbackHeight;
        }

        var forward = aim - socket.position;
        // The offset points toward the aim, not along the socket's orientation. socket.forward is
        // used only when the aim is within about 1 cm.
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : socket.forward;
        return socket.position + forward * muzzleForward;
    }

    private Transform FindSocket(Unit unit)
    {
        if (sockets.TryGetValue(unit, out var cached))
        {
            return cached;
        }

        // Pruning removes only destroyed units, so with many live units the cache can stay above
        // the limit.
        if (sockets.Count >= SocketCacheLimit)
        {
            // 破棄されたユニットの分は、覚えた数が上限に達した所でまとめて消す
            PruneSockets();
        }

        Transform found = null;
        // Inactive children are searched too, and the first transform whose name matches is used.
        foreach (var child in unit.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == gunSocketName)
            {
                found = child;
                break;
            }
        }

        // 見つからないユニットは null を覚える。GetComponentsInChildren を射撃ごとに回さない
        sockets[unit] = found;
        return found;
    }

    // 破棄されたユニットの分は、射撃ごとに数える代わりに、数が上限に達した時だけ消す
    private const int SocketCacheLimit = 256;

    private void PruneSockets()
    {
        staleKeys.Clear();
        foreach (var pair in sockets)
        {
            // A destroyed Unit compares equal to null through UnityEngine.Object's equality, even
            // while it is still a dictionary key.
            if (pair.Key == null)
            {
                staleKeys.Add(pair.Key);
            }
        }
        // Removal happens in a second pass because a Dictionary cannot be modified while it is
        // enumerated.
        for (var i = 0; i < staleKeys.Count; i++)
        {
            sockets.Remove(staleKeys[i]);
        }
    }

    // 始めにまとめて作るだけで、射撃のたびには作らない
    private LineRenderer CreateLine(string objectName, float width)
    {
        var lineObject = new GameObject(objectName);
        lineObject.transform.SetParent(transform, false);

        var line = lineObject.AddComponent<LineRenderer>();
        line.positionCount = 2;
        // World-space positions, so moving this parent object does not shift the lines.
        line.useWorldSpace = true;
        line.widthMultiplier = width;
        line.numCapVertices = 2;
        // View alignment keeps each line facing the camera.
        line.alignment = LineAlignment.View;
        line.sharedMaterial = glowMaterial;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.enabled = false;
        return line;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
