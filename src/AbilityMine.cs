/*
 * A placed mine that each frame looks for a living enemy within its trigger radius on the ground
 * plane, then explodes and damages every living enemy within its blast radius. Setup is for a
 * standalone mine and SetupInCluster for one member of an AbilityMineCluster; one of them must run
 * first, because Update does nothing while data is null. Explode deals the damage, raises the
 * explosion events, tells the owning cluster so it can chain the others, and destroys the object.
 * hasExploded makes later Explode and Update calls do nothing, and while waiting the range ring's
 * alpha pulses between 0.25 and 0.70.
 */
using System.Collections.Generic;
using UnityEngine;

// 設置型のアビリティで置くもの(今は地雷)。敵が近づくと爆発する。
// 点線の円は子の AbilityRangeCircle で描く(共通の部品なので、
// 同じ描き方は持たない)
// 半径の円の線と色も、この子に任せる(共通の部品に集めた)
public class AbilityMine : MonoBehaviour
{
    // 見た目の寸法(半径・時間は AbilityData から取る)
    private const float BodyDiameter = 0.7f;
    private const float BodyHeight = 0.12f;
    private const float RingWidth = 0.08f;

    // 呼吸の速さ(1秒あたりの往復回数)
    private const float PulseSpeed = 1.2f;

    /// <summary>
    /// Shader property id looked up once and reused for the body's MaterialPropertyBlock.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    private AbilityData data;
    private AbilityStats stats;
    private AbilityRangeCircle ring;
    /// <summary>
    /// The effect color whose alpha Update replaces on each pulse.
    /// </summary>
    private Color ringColor;
    private float pulseTime;
    private bool hasExploded;
    /// <summary>
    /// Reused between explosions so collecting targets does not allocate a new list.
    /// </summary>
    private readonly List<Unit> targetBuffer = new List<Unit>();

    // 何個かに分けて置いたとき、その一団(この地雷がその中の一個のとき)
    private AbilityMineCluster cluster;
    /// <summary>
    /// Stays 0 for standalone mines, so only cluster members request a camera shake.
    /// </summary>
    private float shakeStrength;
    private float shakeSeconds;

    public bool HasExploded => hasExploded;

    // 置いた直後に一回だけ呼ぶ
    public void Setup(AbilityData ability, Material lineMaterial, Material bodyMaterial = null)
    {
        data = ability;
        // Stats are read once at placement, so an upgrade made later does not change this mine.
        stats = AbilityLevelService.GetStats(ability);

        BuildVisual(lineMaterial, bodyMaterial, stats.Radius);
    }

    // 何個かに分けて置く。その一団の見張りの下に入れる。
    // 爆発の半径の円が一個に付き一つ付くので、中心の一つだけにつける
    public void SetupInCluster(AbilityData ability, Material lineMaterial, Material bodyMaterial, AbilityMineCluster owner, float ringRadius, float shake, float shakeDuration)
    {
        data = ability;
        stats = AbilityLevelService.GetStats(ability);
        cluster = owner;
        shakeStrength = shake;
        shakeSeconds = shakeDuration;

        // A ringRadius of 0, which the cluster passes for every mine but the center one, builds no
        // ring.
        BuildVisual(lineMaterial, bodyMaterial, ringRadius);
    }

    private void Update()
    {
        if (data == null || hasExploded)
        {
            return;
        }

        // 透明度をゆっくり上下させて置いたことを示す。
        // マテリアルを作り直さないよう、注入済みの色を色味は変えないで差し替える
        if (ring != null)
        {
            pulseTime += Time.deltaTime;
            // Sine mapped to 0..1; at PulseSpeed 1.2 one full pulse takes about 0.83 s.
            float normalized = (Mathf.Sin(pulseTime * PulseSpeed * Mathf.PI * 2f) + 1f) * 0.5f;
            float alpha = Mathf.Lerp(0.25f, 0.70f, normalized);
            ring.SetColor(new Color(ringColor.r, ringColor.g, ringColor.b, alpha));
        }

        if (HasEnemyWithin(stats.TriggerRadius))
        {
            Explode();
        }
    }

    // 爆発する。この中で壊しているので、何もしない(外から止められているなら)先に決まりを見る
    public void Explode()
    {
            // Also returns when neither setup method has run.
            if (hasExploded || data == null)
            {
                return;
            }

            // Set before damage and events so any call back into Explode, for example through the
            // cluster's chain, returns at once.
            hasExploded = true;

            Vector3 center = transform.position;

            // 地雷の一団(何個分も)の撃破が数えられるように、一個ぶん(割った分)を与える
            float damage = cluster != null ? stats.ShotDamage : stats.Damage;

            // Collects targets first, then applies damage from the buffer.
            CollectEnemiesInRadius(center, stats.Radius);
            for (int i = 0; i < targetBuffer.Count; i++)
            {
                targetBuffer[i].TakeDamage(damage);
            }
            Debug.Log($"[アビリティ] 地雷({data.Id} Lv{stats.Level})が爆発:半径 {stats.Radius:0.##}m の敵 {targetBuffer.Count} 体に {damage:0.#} ダメージ", this);
            targetBuffer.Clear();

            // 演出はゲーム本体が持つ(張ったもの=持たない、の流れ)
            // 爆風と、それにぶつかったように揺れるカメラ
            GameEvents.RaiseAbilityMineExploded(data, center);
            GameEvents.RaiseExplosion(center, stats.Radius);
            if (shakeStrength > 0f && shakeSeconds > 0f)
            {
                GameEvents.RaiseCameraShakeRequested(shakeStrength, shakeSeconds);
            }

            // 一団の見張りに知らせて、次を連鎖させる
            if (cluster != null)
            {
                // Only the cluster's first call starts a chain; calls from mines exploded by that
                // chain are ignored there.
                cluster.HandleMineExploded(this);
            }
            Destroy(gameObject);
    }

    // 誰にも爆発させないで消す(敵の拠点まで届かなかったとき、壊さずに戻す形にする)
    public void Remove()
    {
        // Destroy は次のフレームの終わりまで効かない。この間に着弾して爆発しないよう、
        // ここで止めておく
        hasExploded = true;
        // Removed mines also read as exploded, so the cluster's chain skips them.
        Destroy(gameObject);
    }

    // 発動半径に入ったか。UnitRegistry の一覧を直接なめる(毎フレームなので、
    // 返す一覧を見る関数は使わない)
    private bool HasEnemyWithin(float radius)
    {
        // Only horizontal distance is compared, so an enemy's height does not matter.
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        Vector3 center = transform.position;
        float radiusSqr = radius * radius;

        for (int i = 0; i < enemies.Count; i++)
        {
            Unit unit = enemies[i];
            if (unit == null || unit.IsDead)
            {
                continue;
            }

            if (SqrHorizontalDistance(unit.transform.position, center) <= radiusSqr)
            {
                return true;
            }
        }

        return false;
    }

    // 爆発の半径の中の敵を集める
    private void CollectEnemiesInRadius(Vector3 center, float radius)
    {
        targetBuffer.Clear();

        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        float radiusSqr = radius * radius;

        for (int i = 0; i < enemies.Count; i++)
        {
            Unit unit = enemies[i];
            if (unit == null || unit.IsDead)
            {
                continue;
            }

            if (SqrHorizontalDistance(unit.transform.position, center) <= radiusSqr)
            {
                targetBuffer.Add(unit);
            }
        }
    }

    // 高さを除いた距離の2乗(地面の上での距離)
    private static float SqrHorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return dx * dx + dz * dz;
    }

    private void BuildVisual(Material lineMaterial, Material bodyMaterial, float ringRadius)
    {
        // Both the body tint and the ring use the ability's effect color.
        Color color = data.EffectColor;

        // 小さな円盤(どちらも Unlit。薄暗いところでも効果色を見る手がかりになる)
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        body.name = "Body";

        Collider collider = body.GetComponent<Collider>();
        if (collider != null)
        {
            // The primitive's collider is removed so the body takes no part in physics or
            // raycasts.
            Destroy(collider);
        }

        body.transform.SetParent(transform, false);
        // Unity's cylinder primitive is 2 units tall, so a Y scale of 0.06 gives the 0.12 m
        // BodyHeight, and raising it by half that puts its bottom on the ground.
        body.transform.localScale = new Vector3(BodyDiameter, BodyHeight * 0.5f, BodyDiameter);
        body.transform.localPosition = new Vector3(0f, BodyHeight * 0.5f, 0f);

        // 共通の明るい Unlit を使う(作業用の色だと、薄暗いところでは黒くなる)
        // 色は効果色(明るいパステル)から作る(薄暗いところでも何色かわかる)
        Renderer bodyRenderer = body.GetComponent<Renderer>();
        if (bodyRenderer != null)
        {
            bodyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (bodyMaterial != null)
            {
                bodyRenderer.sharedMaterial = bodyMaterial;
            }
            var bodyBlock = new MaterialPropertyBlock();
            // Half-way blend of dark grey and the effect color, set through a property block so
            // the shared material is not copied per mine.
            bodyBlock.SetColor(BaseColorId, Color.Lerp(new Color(0.15f, 0.15f, 0.15f, 1f), color, 0.5f));
            bodyRenderer.SetPropertyBlock(bodyBlock);
        }

        // 設置できる範囲の円(点線。明るい作業用の Unlit に、効果色を当てて表す)
        // この円が何の範囲を示すか(爆発なのか、引き寄せなのか)は、置くものが決める
        // 地雷の一団では、爆発の半径はここに付けない(一団の見張りが付ける)
        ringColor = color;
        // Returning here leaves ring null, so Update skips the pulse for this mine.
        if (ringRadius <= 0f)
        {
            return;
        }

        ring = AbilityRangeCircle.Create("BlastRange", transform, lineMaterial, RingWidth);
        // The ring is a child, but SetCenter sets its world position with a small lift above the
        // ground.
        ring.SetCenter(transform.position);
        ring.SetRadius(ringRadius);
        ring.SetColor(color);
    }
}
