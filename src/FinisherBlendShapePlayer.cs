/*
 * Drives extra facial blend shapes on a model during a finisher, on top of whatever the face
 * already shows. Create scans every SkinnedMeshRenderer under the model and pairs each named shape
 * with every mesh that has it, so one entry can move the face, clothing or accessory meshes
 * together. Apply is then called each frame with the playback time: it works out each target's
 * fade and sway, sums targets that share a mesh slot, and writes the result. When the time jumps
 * backwards, it eases from the last written weights instead of snapping.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 表示中の体の顔の形(ブレンドシェイプ)を、演出の決め事で動かす部品。
///
/// 1つのモデルに入っている板(SkinnedMeshRenderer。服・持ち物・首回りの板も別々に持つ)は、
/// それぞれ自分の顔の形(ブレンドシェイプ)を持つ。
/// この部品は「形が入っている板だけ」に入れる(=入っていない板には何もしない)。
/// </summary>
public class FinisherBlendShapePlayer
{
    /// <summary>形を入れる板と、その板の中の枠の番号の組。</summary>
    struct Target
    {
        /// <summary>
        /// One entry can yield several targets, one per mesh containing the shape; Index is that
        /// mesh's own blend shape index, which can differ between meshes.
        /// </summary>
        public SkinnedMeshRenderer Renderer;
        public int Index;
        public FinisherBlendShape Entry;
    }

    readonly Target[] targets;

    /// <summary>顔の揺らぎの強さ(0=なし)。</summary>
    float swayAmount;

    /// <summary>顔の揺らぎのゆっくりさ(秒)。</summary>
    float swayPeriod = 4f;

    /// <summary>フィニッシャーの頭: ループが始まったら、重みを少しずつにじませる時間(秒)。0 はずらさない。</summary>
    float loopBlendTime;

    /// <summary>Apply の中で使うための場所(毎フレームの確保を避ける)。</summary>
    readonly Dictionary<(SkinnedMeshRenderer renderer, int index), float> weights
        = new Dictionary<(SkinnedMeshRenderer, int), float>();

    /// <summary>
    /// Positive infinity means Apply has not run yet, so the first call is never taken for a loop
    /// restart.
    /// </summary>
    float lastTime = float.PositiveInfinity;

    /// <summary>
    /// いま当てていた重み。ループの戻り(下の loopFrom)に使う。
    /// </summary>
    readonly Dictionary<(SkinnedMeshRenderer renderer, int index), float> applied
        = new Dictionary<(SkinnedMeshRenderer, int), float>();

    // ── ループの始まりの戻り ──
    // ループ戻りの瞬間にパッと戻らないように、少しの時間、
    // 前のフレームの重みから今の重みに、にじませる。
    readonly Dictionary<(SkinnedMeshRenderer renderer, int index), float> loopFrom
        = new Dictionary<(SkinnedMeshRenderer, int), float>();
    /// <summary>
    /// Negative infinity makes time minus this infinite, so blend clamps to 1 and nothing is eased
    /// before the first restart.
    /// </summary>
    float loopBlendStart = float.NegativeInfinity;

    FinisherBlendShapePlayer(Target[] targets)
    {
        this.targets = targets;
    }

    /// <summary>顔の揺らぎと、ループの戻りの重みのにじませ時間(0 はずらさない)を設定する。</summary>
    public void SetLife(float amount, float period, float loopBlend)
    {
        swayAmount = Mathf.Max(0f, amount);
        swayPeriod = Mathf.Max(0.1f, period);
        loopBlendTime = Mathf.Max(0f, loopBlend);
    }

    /// <summary>
    /// 顔の形の組を作る。使えるもの(モデルに形がある)が1つも無ければ null。
    /// </summary>
    public static FinisherBlendShapePlayer Create(GameObject model, FinisherBlendShape[] shapes, string logLabel)
    {
        if (model == null || shapes == null || shapes.Length == 0) return null;

        // Passing true includes inactive children, so meshes hidden right now still get targets.
        var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        var list = new List<Target>();
        var missing = new List<string>();
        for (int i = 0; i < shapes.Length; i++)
        {
            var entry = shapes[i];
            if (entry == null || string.IsNullOrEmpty(entry.ShapeName)) continue;
            bool found = false;
            for (int r = 0; r < renderers.Length; r++)
            {
                var mesh = renderers[r].sharedMesh;
                if (mesh == null) continue;
                int index = mesh.GetBlendShapeIndex(entry.ShapeName);
                if (index < 0) continue;
                list.Add(new Target { Renderer = renderers[r], Index = index, Entry = entry });
                found = true;
            }

            // A name counts as missing only when no mesh at all has it.
            if (!found) missing.Add(entry.ShapeName);
        }

        // モデルに無い形は、名前違いによる事故の目印にする。
        if (missing.Count > 0)
        {
            Debug.Log($"[フィニッシャー] {logLabel}:モデルに無い顔の形があるので、使いません({string.Join(", ", missing)})。",
                model);
        }

        return list.Count > 0 ? new FinisherBlendShapePlayer(list.ToArray()) : null;
    }

    /// <summary>時刻を流し、重みに揺らぎを加えたものを各板に当てる(毎フレーム呼ぶ)。</summary>
    public void Apply(float time)
    {
        // ループの終わりの戻りを見つけて、にじませる仕度をする。
        if (loopBlendTime > 0f && time < lastTime && !float.IsPositiveInfinity(lastTime))
        {
            // Time went backwards since the previous call, which is read as the loop restarting:
            // snapshot the weights last written to each slot as the start of the ease.
            loopFrom.Clear();
            foreach (var pair in applied)
            {
                loopFrom[pair.Key] = pair.Value;
            }

            loopBlendStart = time;
        }

        lastTime = time;

        weights.Clear();
        for (int i = 0; i < targets.Length; i++)
        {
            var target = targets[i];
            if (target.Renderer == null) continue;
            var entry = target.Entry;
            float elapsed = time - entry.StartTime;
            // Fade in: 0 before StartTime, then a linear ramp over FadeTime, or straight to 1 when
            // FadeTime is 0 or less. Example: StartTime 1, FadeTime 0.5, time 1.25 gives elapsed
            // 0.25 and weight 0.5.
            float weight = elapsed < 0f
                ? 0f
                : (entry.FadeTime <= 0f ? 1f : Mathf.Clamp01(elapsed / entry.FadeTime));
            weight *= FinisherFacePlayer.EndFade(time, entry.EndTime, entry.FadeTime);
            // 揺らぎ(ゆるやかに重みを上下させる)。
            if (swayAmount > 0f && weight > 0f)
            {
                // Noise is mapped from roughly 0..1 to -1..1 and scaled by swayAmount; each target
                // reads its own noise row so targets do not sway in step. Example: amount 0.2,
                // noise 0.75 gives a factor of 1.1.
                weight *= 1f + swayAmount * (Mathf.PerlinNoise(time / swayPeriod, 50f + i * 5.17f) * 2f - 1f);
            }

            var renderer = target.Renderer;
            var key = (renderer, target.Index);
            weights.TryGetValue(key, out float sum);
            // Entries on the same slot add up, each scaled by its Weight; the sum is clamped
            // below, so two entries of 0.7 give 1.
            weights[key] = sum + entry.Weight * weight;
        }

        // Example: loopBlendTime 0.5, 0.25 s after the restart gives 0.5, which SmoothStep keeps
        // at 0.5, halfway between old and new weight.
        float blend = loopBlendTime > 0f
            ? Mathf.Clamp01((time - loopBlendStart) / loopBlendTime)
            : 1f;
        foreach (var pair in weights)
        {
            float value = Mathf.Clamp01(pair.Value);
            // Slots with no snapshot take the new value at once.
            if (blend < 1f && loopFrom.TryGetValue(pair.Key, out float from))
            {
                value = Mathf.Lerp(from, value, Mathf.SmoothStep(0f, 1f, blend));
            }

            applied[pair.Key] = value;
            // Values are kept 0..1 here; Unity blend shape weights are set on a 0..100 scale.
            pair.Key.renderer.SetBlendShapeWeight(pair.Key.index, value * 100f);
        }
    }
}
