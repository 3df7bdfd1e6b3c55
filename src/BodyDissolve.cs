using UnityEngine;

/// <summary>
/// 倒された敵の体 1 つを、光らせてから崩して消す演出(DeathDissolveFx が体に足す)。
///
/// ■流れ(寿命 = 体が消えるまでの秒)
/// 　倒れた瞬間:白い光がさっと消える。
/// 　崩れ始める少し前:体が水色に光り始める(予備光)。
/// 　寿命の「崩れる時間」前:光の粒を出し、沈みながら小さくなる。
/// 体そのものは、切り離した側が寿命で消す(ここでは消さない)。
/// </summary>
public class BodyDissolve : MonoBehaviour
{
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>光の粒を出してもらう先(消えていたら粒は出さない)</summary>
    private DeathDissolveFx fx;
    private Renderer[] renderers;
    private bool isBoss;
    private MaterialPropertyBlock block;

    // Begin で DeathDissolveFx から読んだ設定
    private Color flashColor;
    private float flashSeconds;
    private Color glowColor;
    private float preGlowSeconds;
    private float dissolveSeconds;
    private float sinkDepth;
    private float endScale;

    private float age;
    private float glowStart;
    private float dissolveStart;
    private bool dissolving;
    private Vector3 startPosition;
    private Vector3 startScale;

    /// <summary>
    /// 演出を始める(体に足した直後に呼ぶ)。
    /// </summary>
    /// <param name="owner">設定と光の粒を持つ DeathDissolveFx</param>
    /// <param name="lifetime">体が消えるまでの秒</param>
    /// <param name="targets">光らせる描画コンポーネント</param>
    /// <param name="boss">ボスの体か(粒を多くする)</param>
    public void Begin(DeathDissolveFx owner, float lifetime, Renderer[] targets, bool boss)
    {
        fx = owner;
        renderers = targets != null ? targets : new Renderer[0];
        isBoss = boss;
        block = new MaterialPropertyBlock();

        flashColor = owner.FlashColor;
        flashSeconds = Mathf.Max(0.01f, owner.FlashSeconds);
        glowColor = owner.GlowColor;
        preGlowSeconds = owner.PreGlowSeconds;
        dissolveSeconds = Mathf.Max(0.01f, owner.DissolveSeconds);
        sinkDepth = owner.SinkDepth;
        endScale = owner.EndScale;

        // Example with the defaults and a 2 s body: glow from 1.35 s, dissolve from 1.6 s to 2.0 s.
        // A body shorter than the dissolve starts dissolving at once.
        age = 0f;
        dissolveStart = Mathf.Max(0f, lifetime - dissolveSeconds);
        glowStart = Mathf.Max(0f, dissolveStart - preGlowSeconds);
        dissolving = false;

        ApplyEmission(flashColor);
    }

    private void Update()
    {
        // Begin has not run yet (the component was added some other way), so there is nothing to do.
        if (block == null)
        {
            return;
        }

        age += Time.deltaTime;
        ApplyEmission(GetEmission());

        if (age < dissolveStart)
        {
            return;
        }

        if (!dissolving)
        {
            // The pose is taken when the dissolve starts, not at Begin, so a body thrown by a blast
            // sinks from where it landed.
            dissolving = true;
            startPosition = transform.position;
            startScale = transform.localScale;
            if (fx != null)
            {
                fx.EmitMotes(renderers, isBoss);
            }
        }

        // Eased in, so the body starts sinking slowly and is gone fastest at the end.
        float t = Mathf.Clamp01((age - dissolveStart) / dissolveSeconds);
        float eased = t * t;
        transform.position = startPosition + Vector3.down * (sinkDepth * eased);
        transform.localScale = startScale * Mathf.Lerp(1f, endScale, eased);
    }

    /// <summary>今の光の色。倒れた瞬間の白い光が消えた後は、予備光が始まるまで光らない。</summary>
    private Color GetEmission()
    {
        if (age >= glowStart)
        {
            // With no pre-glow time the glow is full from the start of the dissolve.
            float glow = preGlowSeconds > 0f ? Mathf.Clamp01((age - glowStart) / preGlowSeconds) : 1f;
            return glowColor * glow;
        }
        if (age < flashSeconds)
        {
            return Color.Lerp(flashColor, Color.black, age / flashSeconds);
        }
        return Color.black;
    }

    private void ApplyEmission(Color color)
    {
        // The shared materials are left alone; the colour goes through the property block.
        block.SetColor(EmissionColorId, color);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null)
            {
                renderers[i].SetPropertyBlock(block);
            }
        }
    }
}
