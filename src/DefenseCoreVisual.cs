/*
 * Drives the core's color, glow and light from four states. Plan changes and this base's
 * occupation call ApplyState, which sets the spinner speed and turns the light on or off; it
 * paints only for Occupied. For the other states, Update repaints every frame with a sine pulse.
 * Once the state is Occupied, both Update and HandlePlanChanged stop acting, so the state no
 * longer changes. A single MaterialPropertyBlock is reused for every renderer.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 防衛コアの光り方(11-0g。ホログラムの筒 + 点光源 + 光る部品 + 回る紋章)。
///
/// 状態 = 待機 / 進軍 / 抑制 / 占領。司令塔の計画(<see cref="GameEvents.OnCommanderPlanChanged"/>)と
/// 基地の占領(<see cref="GameEvents.OnBaseOccupied"/>)で切り替える。
///
/// 色は MaterialPropertyBlock で変えるので、マテリアルは複製されない。
/// 点滅(正弦波)と点光源の明るさは Update で処理する。状態を変えるのは <see cref="ApplyState"/>。
/// </summary>
public class DefenseCoreVisual : MonoBehaviour
{
    private enum CoreState
    {
        Idle,
        Advance,
        /// <summary>計画の抑制対象に入っている</summary>
        Suppress,
        Occupied
    }

    [Header("見た目の部品(DefenseBaseBuilder が設定する)")]
    [Tooltip("半透明のホログラムの筒(Unlit・透明)")]
    [SerializeField] private Renderer hologramRenderer;

    [Tooltip("台の上を照らす点光源")]
    [SerializeField] private Light coreLight;

    [Tooltip("紋章を回す部品(状態で回る速さを変える)")]
    [SerializeField] private DefenseCoreSpinner spinner;

    [Tooltip("光る部品(足元の輪・筒のふた・台座の光・紋章)。光る色(Emission)ごと変える")]
    [SerializeField] private Renderer[] glowRenderers = new Renderer[0];

    [Header("色・仮置き")]
    [SerializeField] private Color idleColor = new Color(0.3f, 0.75f, 1f);
    [SerializeField] private Color advanceColor = new Color(1f, 0.15f, 0.1f);
    [SerializeField] private Color suppressColor = new Color(0.95f, 0.6f, 0.15f);
    [SerializeField] private Color occupiedColor = new Color(0.25f, 0.03f, 0.03f);

    [Header("ホログラムの透明度・仮置き")]
    [SerializeField] [Range(0f, 1f)] private float hologramAlpha = 0.45f;
    [SerializeField] [Range(0f, 1f)] private float occupiedHologramAlpha = 0.25f;

    [Header("光の強さ(Emission の倍率)・仮置き")]
    [Tooltip("1 より大きいと、ブルーム(ポストプロセス)で光がにじむ")]
    [SerializeField] [Min(0f)] private float glowIntensity = 2.5f;

    [Header("点滅(1秒あたりの回数と、明るさの揺れ幅 0〜1)・仮置き")]
    [SerializeField] [Min(0f)] private float idlePulseFrequency = 0.3f;
    [SerializeField] [Range(0f, 1f)] private float idlePulseDepth = 0.15f;
    [SerializeField] [Min(0f)] private float advancePulseFrequency = 2f;
    [SerializeField] [Range(0f, 1f)] private float advancePulseDepth = 0.7f;
    [SerializeField] [Min(0f)] private float suppressPulseFrequency = 0.8f;
    [SerializeField] [Range(0f, 1f)] private float suppressPulseDepth = 0.5f;

    [Header("点光源・仮置き")]
    [SerializeField] [Min(0f)] private float lightIntensity = 3f;

    [Header("紋章の回る速さの倍率・仮置き")]
    [SerializeField] [Min(0f)] private float advanceSpinMultiplier = 3f;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Property IDs are looked up once and shared by all instances, so Paint avoids string lookups.
    /// </summary>
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    private DefenseBase ownerBase;
    private MaterialPropertyBlock block;
    private CoreState state;

    private void Awake()
    {
        // Looked up once. If it is null, HandlePlanChanged ignores every plan.
        ownerBase = GetComponentInParent<DefenseBase>();
        if (ownerBase == null)
            Debug.LogWarning($"[コア] {name}: 親に DefenseBase が見つかりません。狙われている状態を表示できません。", this);
        block = new MaterialPropertyBlock();
        // Runs before OnEnable subscribes, so the core starts Idle; its colors first appear on the
        // next Update.
        ApplyState(CoreState.Idle);
    }

    private void OnEnable()
    {
        GameEvents.OnCommanderPlanChanged += HandlePlanChanged;
        GameEvents.OnBaseOccupied += HandleBaseOccupied;
    }

    private void OnDisable()
    {
        GameEvents.OnCommanderPlanChanged -= HandlePlanChanged;
        GameEvents.OnBaseOccupied -= HandleBaseOccupied;
    }

    private void Update()
    {
        if (state == CoreState.Occupied)
            return;
        GetPulse(out float frequency, out float depth);
        // wave runs from 0 to 1 and brightness = 1 − depth × wave, so Advance (depth 0.7, 2 Hz)
        // dims from 1 down to 0.3 twice a second.
        float wave = 0.5f + 0.5f * Mathf.Sin(Time.time * frequency * Mathf.PI * 2f);
        float brightness = 1f - depth * wave;
        Paint(CurrentColor(), brightness, hologramAlpha);
    }

    private void HandlePlanChanged(CommanderPlan plan)
    {
        if (state == CoreState.Occupied || ownerBase == null)
            return;
        // A null or empty plan returns the core to Idle.
        if (plan == null || plan.IsEmpty)
        {
            ApplyState(CoreState.Idle);
            return;
        }
        // Advance is checked before Suppress, so a base in both lists shows Advance.
        if (Contains(plan.AdvanceBases))
        {
            ApplyState(CoreState.Advance);
            return;
        }
        if (Contains(plan.SuppressBases))
        {
            ApplyState(CoreState.Suppress);
            return;
        }
        ApplyState(CoreState.Idle);
    }

    private void HandleBaseOccupied(DefenseBase occupied)
    {
        if (occupied == ownerBase)
            ApplyState(CoreState.Occupied);
    }

    private bool Contains(IReadOnlyList<DefenseBase> bases)
    {
        var count = bases.Count;
        for (var index = 0; index < count; index++)
            if (bases[index] == ownerBase)
                return true;
        return false;
    }

    private void ApplyState(CoreState next)
    {
        state = next;
        if (spinner != null)
            spinner.SetSpeedMultiplier(next == CoreState.Occupied ? 0f : (next == CoreState.Advance ? advanceSpinMultiplier : 1f));
        if (next == CoreState.Occupied)
        {
            // Painted once at zero brightness: the hologram gets 35% of occupiedColor with the
            // occupied alpha, emission goes black and the light intensity drops to 0.
            Paint(occupiedColor, 0f, occupiedHologramAlpha);
            if (coreLight != null)
                coreLight.enabled = false;
        }
        else if (coreLight != null)
        {
            // For the other states this only turns the light back on; their colors come from the
            // next Update.
            coreLight.enabled = true;
        }
    }

    private Color CurrentColor()
    {
        switch (state)
        {
            case CoreState.Advance: return advanceColor;
            case CoreState.Suppress: return suppressColor;
            case CoreState.Occupied: return occupiedColor;
            default: return idleColor;
        }
    }

    private void GetPulse(out float frequency, out float depth)
    {
        switch (state)
        {
            case CoreState.Advance:
                frequency = advancePulseFrequency;
                depth = advancePulseDepth;
                return;
            case CoreState.Suppress:
                frequency = suppressPulseFrequency;
                depth = suppressPulseDepth;
                return;
            default:
                frequency = idlePulseFrequency;
                depth = idlePulseDepth;
                return;
        }
    }

    private void Paint(Color color, float brightness, float alpha)
    {
        if (hologramRenderer != null)
        {
            // The hologram blends from 35% of the color at brightness 0 up to the full color at 1,
            // and its alpha is then replaced.
            Color hologram = Color.Lerp(color * 0.35f, color, brightness);
            hologram.a = alpha;
            // Reading the renderer's current block first keeps its other properties, since the
            // same block object is used for every renderer.
            hologramRenderer.GetPropertyBlock(block);
            block.SetColor(BaseColorId, hologram);
            hologramRenderer.SetPropertyBlock(block);
        }
        // At full brightness with glowIntensity 2.5, emission is 2.5 times the color, and it falls
        // to black at brightness 0.
        Color emission = color * (glowIntensity * brightness);
        for (var index = 0; index < glowRenderers.Length; index++)
        {
            Renderer glow = glowRenderers[index];
            if (glow == null)
                continue;
            glow.GetPropertyBlock(block);
            block.SetColor(BaseColorId, color);
            // The base color stays fixed while the emission carries the pulse.
            block.SetColor(EmissionColorId, emission);
            glow.SetPropertyBlock(block);
        }
        if (coreLight != null)
        {
            coreLight.color = color;
            coreLight.intensity = lightIntensity * brightness;
        }
    }
}
