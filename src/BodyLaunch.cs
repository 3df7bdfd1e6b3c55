using UnityEngine;

/// <summary>
/// 爆発で吹き飛ぶ敵の体 1 つの動き(KillImpactFx が、剥がれた体に足す)。
/// 放物線で飛び、飛んでいる間は縦の軸まわりに回りながら後ろ(爆心の方)へ傾く。
/// 飛び立った高さまで落ちたら止まり、傾きを少しずつ戻す。
/// 戻し終わっても、この部品は体に残す(同じ体を2回飛ばさない目印になる)。
/// </summary>
public class BodyLaunch : MonoBehaviour
{
    private Vector3 velocity;
    private float gravity;
    private float spin;
    private float tiltDegrees;
    private float settleSeconds;

    private float groundY;
    private Quaternion baseRotation;
    private Vector3 tiltAxis;
    /// <summary>一番高い所に着くまでの秒(ここで傾きがいちばん大きくなる)</summary>
    private float riseSeconds;

    private bool launched;
    private bool landed;
    private float age;
    private float yaw;
    private float tilt;
    private float landedTilt;
    private float settleAge;

    /// <summary>
    /// 飛ばし始める。
    /// </summary>
    /// <param name="horizontal">横へ飛ぶ速さと向き(m/秒)</param>
    /// <param name="upward">上へ飛ぶ速さ(m/秒)</param>
    /// <param name="gravity">下へ引っぱる強さ(m/秒²)</param>
    /// <param name="spin">縦の軸まわりに回る速さ(度/秒。負なら逆回り)</param>
    /// <param name="tiltDegrees">飛んでいる間に後ろへ傾く、一番大きな角度(度)</param>
    /// <param name="settleSeconds">着いてから、傾きを戻す時間(秒)</param>
    public void Launch(Vector3 horizontal, float upward, float gravity, float spin, float tiltDegrees, float settleSeconds)
    {
        horizontal.y = 0f;
        velocity = horizontal + Vector3.up * upward;
        this.gravity = Mathf.Max(0.1f, gravity);
        this.spin = spin;
        this.tiltDegrees = tiltDegrees;
        this.settleSeconds = Mathf.Max(0.01f, settleSeconds);

        groundY = transform.position.y;
        baseRotation = transform.rotation;
        // Turning about this axis leans the top of the body back toward the blast. With no
        // horizontal push the body leans about the world x axis.
        tiltAxis = horizontal.sqrMagnitude > 0.000001f ? Vector3.Cross(horizontal.normalized, Vector3.up) : Vector3.right;
        // Example: 7.5 m/s up with gravity 22 reaches the top after 0.34 s and lands after 0.68 s.
        riseSeconds = Mathf.Max(0.01f, upward / this.gravity);

        launched = true;
        landed = false;
        age = 0f;
        yaw = 0f;
        tilt = 0f;
        settleAge = 0f;
    }

    private void Update()
    {
        if (!launched)
        {
            return;
        }

        float dt = Time.deltaTime;
        if (!landed)
        {
            age += dt;
            velocity.y -= gravity * dt;
            Vector3 position = transform.position + velocity * dt;
            yaw += spin * dt;
            // The lean grows until the top of the arc and is held until landing.
            tilt = tiltDegrees * Mathf.Clamp01(age / riseSeconds);
            if (velocity.y < 0f && position.y <= groundY)
            {
                position.y = groundY;
                landed = true;
                landedTilt = tilt;
            }
            transform.position = position;
        }
        else
        {
            settleAge += dt;
            tilt = Mathf.Lerp(landedTilt, 0f, Mathf.Clamp01(settleAge / settleSeconds));
        }

        transform.rotation = Quaternion.AngleAxis(tilt, tiltAxis) * Quaternion.AngleAxis(yaw, Vector3.up) * baseRotation;

        // Once settled the body keeps its last pose and this component stops updating.
        if (landed && settleAge >= settleSeconds)
        {
            enabled = false;
        }
    }
}
