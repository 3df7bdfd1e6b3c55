/*
 * UnitRocketSettings holds the inspector values for a rocket attack and exposes them read-only.
 * UnitRocketShot counts down FlightTime after Setup, then explodes once and destroys its
 * GameObject. On impact, the full damage goes to the target if it is still alive and then the
 * callback runs. Splash damage then goes to the shooter's opponents near the target's current
 * position, or near the stored impact point if the target is gone. Setup has to run before the
 * first Update, because the timer starts at zero.
 */
using UnityEngine;

/// <summary>
/// ユニットのロケット攻撃（発射位置 → 着弾点への飛翔弾）の見た目と挙動（X2-N）
///
/// 【ダメージの約束】
/// － 狙ったユニットには、攻撃のダメージがそのまま入る
/// － 爆風は、その他の近くの相手側のユニットにだけ入る（味方は巻き込まない）
/// － ダメージは「着いた時」に入る（見た目と結果が食い違わないように）
/// </summary>
[System.Serializable]
public class UnitRocketSettings
{
    [Tooltip("ロケットが着くまでの秒数。ダメージは着いた時に入る(見た目と結果を合わせるため)")]
    [SerializeField, Min(0.05f)] private float flightTime = 0.35f;

    [Tooltip("飛ぶ時の山の高さ(m)")]
    [SerializeField, Min(0f)] private float arcHeight = 0.6f;

    [Tooltip("ロケットの光の太さ(m)")]
    [SerializeField, Min(0.01f)] private float width = 0.22f;

    [Tooltip("ロケットの光と、発射の閃光の色")]
    [SerializeField] private Color color = new Color(1f, 0.55f, 0.2f);

    [Tooltip("爆発の半径(m)。この中の、狙った敵以外の敵にも、爆風のダメージが入る")]
    [SerializeField, Min(0f)] private float splashRadius = 2.5f;

    /// <summary>
    /// For an attack that deals 40, a ratio of 0.5 gives every other opponent in range 20.
    /// </summary>
    [Tooltip("爆風のダメージ = 攻撃のダメージ × この倍率(狙った敵には、そのまま全部入る)")]
    [SerializeField, Range(0f, 1f)] private float splashDamageRatio = 0.5f;

    [Tooltip("爆発した所に残る煙の秒数(0 なら煙を出さない)")]
    [SerializeField, Min(0f)] private float smokeSeconds = 0.8f;

    public float FlightTime => flightTime;
    public float ArcHeight => arcHeight;
    public float Width => width;
    public Color Color => color;
    public float SplashRadius => splashRadius;
    public float SplashDamageRatio => splashDamageRatio;
    public float SmokeSeconds => smokeSeconds;
}

/// <summary>
/// 飛翔中のロケット1発（X2-N）
///
/// 【動き】
/// － FlightTime がたったら、ダメージを入れて爆発し、自分を消す
///
/// 【狙いが消えていたら】
/// － 狙ったユニットにはダメージを入れず、撃った時の着弾点で爆発する（爆風は入る）
/// </summary>
public class UnitRocketShot : MonoBehaviour
{
    // 爆風の対象の受け皿。使うたびに中身だけを空へ戻す（リストを作り直さない）
    private static readonly System.Collections.Generic.List<Unit> Hits = new System.Collections.Generic.List<Unit>();

    private Unit owner;
    /// <summary>
    /// The faction is captured at Setup, so the splash side stays fixed even if the shooter is
    /// destroyed in flight.
    /// </summary>
    private Faction ownerFaction;   // 撃った側の陣営（爆風の相手を決めるため）
    private Unit target;
    private Vector3 point;
    private float damage;   // 狙ったユニットに入る分（ここがそのまま攻撃のダメージ）
    private UnitRocketSettings settings;
    private System.Action onImpact;
    private float timer;

    /// <summary>
    /// 撃った時に呼ぶ。着くまでの時間は FlightTime で決まる
    /// </summary>
    public void Setup(Unit shooter, Unit targetUnit, Vector3 impactPoint, float shotDamage, UnitRocketSettings rocket, System.Action impact)
    {
        owner = shooter;
        ownerFaction = shooter.Faction;
        target = targetUnit;
        point = impactPoint;
        damage = shotDamage;
        settings = rocket;
        onImpact = impact;
        timer = rocket.FlightTime;
    }

    private void Update()
    {
        // This uses scaled time, so the rocket pauses along with the game.
        timer -= Time.deltaTime;
        if (timer > 0f)
        {
            return;
        }

        Explode();
        Destroy(gameObject);
    }

    private void Explode()
    {
        // Unity's overloaded null check turns a destroyed shooter into a plain null here.
        Unit damageOwner = owner != null ? owner : null;

        // 着弾点：狙ったユニットが生きているなら、その今の位置
        bool hasTarget = SkillTargeting.IsAlive(target);
        // The blast follows a living target to where it is now.
        Vector3 center = hasTarget ? target.transform.position : point;

        // 狙ったユニットには、そのまま全部入る
        if (hasTarget)
        {
            target.TakeDamage(damage, damageOwner);
        }

        onImpact?.Invoke();

        // 爆風：近くの相手側のユニット（味方には入れない）のうち、狙ったユニット以外に入る
        float splashDamage = damage * settings.SplashDamageRatio;
        if (settings.SplashRadius > 0f && splashDamage > 0f)
        {
            SkillTargeting.CollectWithin(UnitRegistry.GetOpponents(ownerFaction), center, settings.SplashRadius, Hits);
            for (int i = 0; i < Hits.Count; i++)
            {
                // The target already took the full damage, so it gets no splash.
                if (Hits[i] == target)
                {
                    continue;
                }

                Hits[i].TakeDamage(splashDamage, damageOwner);
            }

            // Clearing the list keeps the shared buffer empty for the next shot.
            Hits.Clear();
        }

        // 爆発と煙（UnitSkillFx があるときだけ出る。なければ見た目は出ないが、ダメージは入る）
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // Visuals are sized to at least 1 m even when the splash radius is smaller.
            fx.PlayExplosion(center, Mathf.Max(1f, settings.SplashRadius));
            if (settings.SmokeSeconds > 0f)
            {
                fx.StartSmoke(center, Mathf.Max(0.5f, settings.SplashRadius * 0.6f), settings.SmokeSeconds);
            }
        }

        // The sound request is raised whether or not UnitSkillFx exists.
        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
    }
}
