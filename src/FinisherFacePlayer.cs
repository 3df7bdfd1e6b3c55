/*
 * Computes VRM expression weights for a playback time and writes them each time Apply is called.
 * Create drops null expressions, sorts the rest by start time and finds the Vrm10Instance. Apply
 * adds up each expression's fade-in, replacement fade-out and end fade, then adds Perlin sway,
 * blends toward any override, and layers random blinks. It writes only faces that something uses.
 * When time goes backwards, Apply treats it as a loop: blinks are rescheduled and, if a loop blend
 * time is set, the output crossfades from the last weights written. SetLife and SetOverride
 * configure sway, loop blending and the override between calls.
 */
using System;
using System.Collections.Generic;
using UniVRM10;
using UnityEngine;

// VRM モデルに、フィニッシャー演出の表情(重ね・揺らぎ・上書き・まばたき)を毎フレーム当てる。
public class FinisherFacePlayer
{
    /// <summary>
    /// An eye-closing face above this weight counts as closed eyes, which suppresses blinking.
    /// </summary>
    private const float EyesClosedThreshold = 0.01f;

    // FaceKeys の中の、目を閉じる表情の位置。
    private const int BlinkFace = 10;
    private const int BlinkLeftFace = 11;
    private const int BlinkRightFace = 12;

    /// <summary>
    /// FinisherFace values are cast to int and used as indices into this array, so the enum order
    /// must match it. The blink constants and EmotionFaces (0–4 and 13: happy to surprised, plus
    /// neutral) also index into it.
    /// </summary>
    private static readonly ExpressionKey[] FaceKeys =
    {
        ExpressionKey.CreateFromPreset(ExpressionPreset.happy),
        ExpressionKey.CreateFromPreset(ExpressionPreset.angry),
        ExpressionKey.CreateFromPreset(ExpressionPreset.sad),
        ExpressionKey.CreateFromPreset(ExpressionPreset.relaxed),
        ExpressionKey.CreateFromPreset(ExpressionPreset.surprised),
        ExpressionKey.CreateFromPreset(ExpressionPreset.aa),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ih),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ou),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ee),
        ExpressionKey.CreateFromPreset(ExpressionPreset.oh),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blink),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blinkLeft),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blinkRight),
        ExpressionKey.CreateFromPreset(ExpressionPreset.neutral),
    };

    // 上書きで入れ替える、気持ちの表情。
    private static readonly int[] EmotionFaces = { 0, 1, 2, 3, 4, 13 };

    private readonly Vrm10Instance vrm;
    private readonly FinisherExpression[] entries;
    private readonly FinisherBlinkSettings blink;

    /// <summary>
    /// faceWeights is rebuilt from zero on every Apply. appliedWeights keeps the last values
    /// written, and loopFromWeights is the snapshot taken at a loop. Faces not marked in usedFaces
    /// are never written, so other code keeps control of them.
    /// </summary>
    private readonly float[] faceWeights;
    private readonly bool[] usedFaces;
    private readonly float[] appliedWeights;
    private readonly float[] loopFromWeights;
    private readonly float[] overrideWeights = new float[FaceKeys.Length];

    private float nextBlinkTime;
    private bool pendingDoubleBlink;
    private float blinkStartTime = float.NegativeInfinity;
    /// <summary>
    /// Both "last time" fields start at +infinity, so the first call always looks like time went
    /// backwards. That schedules the first blink, and Apply detects it as the first call and
    /// cancels the loop blend.
    /// </summary>
    private float lastTime = float.PositiveInfinity;

    private float swayAmount;
    private float swayPeriod = 4f;
    private float loopBlendTime;
    private float loopBlendStart = float.NegativeInfinity;
    private float lastApplyTime = float.PositiveInfinity;
    private float overrideStrength;

    private FinisherFacePlayer(Vrm10Instance vrm, FinisherExpression[] entries, FinisherBlinkSettings blink)
    {
        this.vrm = vrm;
        this.entries = entries;
        this.blink = blink;
        faceWeights = new float[FaceKeys.Length];
        usedFaces = new bool[FaceKeys.Length];
        appliedWeights = new float[FaceKeys.Length];
        loopFromWeights = new float[FaceKeys.Length];

        foreach (FinisherExpression entry in entries)
            usedFaces[(int)entry.Face] = true;
        if (blink != null)
            usedFaces[BlinkFace] = true;
    }

    public static FinisherFacePlayer Create(GameObject model, FinisherExpression[] expressions, FinisherBlinkSettings blinkSettings, string logLabel)
    {
        FinisherExpression[] sorted = SortValid(expressions);
        // Returns null when there are no valid expressions and no blink settings, or no model;
        // callers must handle null.
        if ((sorted.Length == 0 && blinkSettings == null) || model == null)
            return null;

        Vrm10Instance instance = model.GetComponentInChildren<Vrm10Instance>(true);
        if (instance == null)
        {
            if (sorted.Length != 0)
                Debug.Log("[フィニッシャー] " + logLabel + ":モデルが VRM ではないので、表情の設定は使いません。", model);
            return null;
        }

        // Only an instance set to None is changed (to LateUpdate); any other update type is kept.
        if (instance.UpdateType == Vrm10Instance.UpdateTypes.None)
            instance.UpdateType = Vrm10Instance.UpdateTypes.LateUpdate;

        return new FinisherFacePlayer(instance, sorted, blinkSettings);
    }

    public void SetLife(float amount, float period, float loopBlend)
    {
        swayAmount = Mathf.Max(0f, amount);
        // A negative amount turns sway off, and the period is at least 0.1 s, which keeps time /
        // swayPeriod finite.
        swayPeriod = Mathf.Max(0.1f, period);
        loopBlendTime = Mathf.Max(0f, loopBlend);
    }

    public void SetOverride(FinisherFace first, float firstWeight, FinisherFace second, float secondWeight, float strength)
    {
        Array.Clear(overrideWeights, 0, overrideWeights.Length);
        // Uses += so passing the same face twice adds both weights, e.g. happy 0.6 + 0.6 = 1.2,
        // which Apply later clamps to 1.
        overrideWeights[(int)first] += Mathf.Clamp01(firstWeight);
        overrideWeights[(int)second] += Mathf.Clamp01(secondWeight);
        overrideStrength = Mathf.Clamp01(strength);
        if (overrideStrength > 0f)
        {
            // Once strength has been positive, every emotion face stays marked as used for the
            // life of this player, even if strength later drops to 0.
            foreach (int face in EmotionFaces)
                usedFaces[face] = true;
        }
    }

    private void ApplyOverride()
    {
        if (overrideStrength <= 0f)
            return;
        // Strength 1 replaces the emotion weights outright; strength 0.5 with sad at 0.8 and an
        // override of 0 gives 0.4.
        foreach (int face in EmotionFaces)
            faceWeights[face] = Mathf.Lerp(faceWeights[face], overrideWeights[face], overrideStrength);
    }

    // null を除き、出し始めの早い順に並べる(同じ時間なら元の順のまま)。
    private static FinisherExpression[] SortValid(FinisherExpression[] expressions)
    {
        if (expressions == null)
            return new FinisherExpression[0];

        var list = new List<FinisherExpression>(expressions.Length);
        foreach (FinisherExpression expression in expressions)
        {
            if (expression != null)
                list.Add(expression);
        }

        // Insertion sort moves an entry left only past strictly later start times.
        for (int i = 1; i < list.Count; i++)
        {
            FinisherExpression current = list[i];
            int j = i - 1;
            while (j >= 0 && list[j].StartTime > current.StartTime)
            {
                list[j + 1] = list[j];
                j--;
            }
            list[j + 1] = current;
        }
        return list.ToArray();
    }

    public void Apply(float time)
    {
        if (vrm == null)
            return;

        Array.Clear(faceWeights, 0, faceWeights.Length);

        // 時間が巻き戻った(ループした)時は、直前に出していた顔から混ぜ直す。
        if (loopBlendTime > 0f && time < lastApplyTime)
        {
            // Snapshots what was last written so the crossfade after a loop starts from the face
            // actually on screen.
            Array.Copy(appliedWeights, loopFromWeights, appliedWeights.Length);
            loopBlendStart = time;
        }
        bool firstApply = float.IsPositiveInfinity(lastApplyTime);
        lastApplyTime = time;
        // On the first call there is nothing to blend from, so the loop blend is set to count as
        // finished.
        if (firstApply)
            loopBlendStart = float.NegativeInfinity;

        for (int i = 0; i < entries.Length; i++)
        {
            FinisherExpression entry = entries[i];
            // Example: start 1, fade 0.2, time 1.1 gives 0.5.
            float fadeIn = Ramp(time - entry.StartTime, entry.FadeTime);
            // Entries are sorted by start time, so once one has not started, no later entry has
            // either.
            if (fadeIn <= 0f)
                break;

            // 重ねない表情は、次の重ねない表情が始まると消えていく。
            float fadeOut = 1f;
            if (!entry.Layered)
            {
                for (int j = i + 1; j < entries.Length; j++)
                {
                    FinisherExpression next = entries[j];
                    if (!next.Layered)
                    {
                        // Only the nearest later unlayered entry fades this one out; layered
                        // entries in between are skipped.
                        fadeOut = 1f - Ramp(time - next.StartTime, next.FadeTime);
                        break;
                    }
                }
            }

            float ending = EndFade(time, entry.EndTime, entry.FadeTime);
            // Entries that share a face add together; the total is clamped when written.
            faceWeights[(int)entry.Face] += entry.Weight * fadeIn * fadeOut * ending;
        }

        // Sway scales the summed weights first. The override then pulls emotion faces toward fixed
        // targets, which partly undoes their sway. Blink runs last so it sees the final eye
        // weights.
        ApplySway(time);
        ApplyOverride();
        ApplyBlink(time);

        Vrm10RuntimeExpression expression = vrm.Runtime.Expression;
        // Example: with loopBlendTime 0.5, 0.25 s after a loop this is 0.5, and SmoothStep keeps
        // it at 0.5, giving a half-and-half mix.
        float loopBlend = loopBlendTime > 0f ? Mathf.Clamp01((time - loopBlendStart) / loopBlendTime) : 1f;
        for (int face = 0; face < FaceKeys.Length; face++)
        {
            if (!usedFaces[face])
                continue;

            float weight = Mathf.Clamp01(faceWeights[face]);
            if (loopBlend < 1f)
                weight = Mathf.Lerp(loopFromWeights[face], weight, Mathf.SmoothStep(0f, 1f, loopBlend));
            appliedWeights[face] = weight;
            expression.SetWeight(FaceKeys[face], weight);
        }
    }

    // 出ている表情の強さを、ゆっくり揺らす(目を閉じる表情は揺らさない)。
    private void ApplySway(float time)
    {
        if (swayAmount <= 0f)
            return;

        for (int face = 0; face < faceWeights.Length; face++)
        {
            if (faceWeights[face] <= 0f || face == BlinkFace || face == BlinkLeftFace || face == BlinkRightFace)
                continue;

            // Perlin noise in roughly [0,1] is mapped to roughly [-1,1], and each face reads a
            // different row so faces drift independently. An amount of 0.2 varies a weight by up
            // to about ±20%.
            float noise = Mathf.PerlinNoise(time / swayPeriod, face * 7.31f) * 2f - 1f;
            faceWeights[face] *= 1f + swayAmount * noise;
        }
    }

    public static float EndFade(float time, float end, float fade)
    {
        // An end time of 0 or less means the expression never fades out on its own.
        if (end <= 0f)
            return 1f;
        return 1f - Ramp(time - end, fade);
    }

    private void ApplyBlink(float time)
    {
        if (blink == null)
            return;

        // 巻き戻ったら、まばたきの予定を立て直す。
        if (time < lastTime)
        {
            blinkStartTime = float.NegativeInfinity;
            pendingDoubleBlink = false;
            // After a loop, the first blink comes anywhere from 0 to IntervalMin seconds later.
            nextBlinkTime = time + UnityEngine.Random.Range(0f, blink.IntervalMin);
        }
        lastTime = time;

        // 表情で目を閉じている間は、まばたきしない。
        if (faceWeights[BlinkFace] > EyesClosedThreshold
            || faceWeights[BlinkLeftFace] > EyesClosedThreshold
            || faceWeights[BlinkRightFace] > EyesClosedThreshold)
        {
            blinkStartTime = float.NegativeInfinity;
            pendingDoubleBlink = false;
            // Keeps pushing the next blink forward while expressions hold the eyes closed, so a
            // blink never fires the instant they open.
            nextBlinkTime = time + UnityEngine.Random.Range(blink.IntervalMin, blink.IntervalMax);
            return;
        }

        // A new blink needs both its scheduled time and the previous blink to have run its
        // TotalTime.
        if (time >= nextBlinkTime && time - blinkStartTime > blink.TotalTime)
        {
            blinkStartTime = time;
            if (pendingDoubleBlink)
            {
                pendingDoubleBlink = false;
                nextBlinkTime = time + UnityEngine.Random.Range(blink.IntervalMin, blink.IntervalMax);
            }
            else if (UnityEngine.Random.value < blink.DoubleBlinkChance)
            {
                pendingDoubleBlink = true;
                // The second blink of a pair starts after the first has finished plus
                // DoubleBlinkGap; the pair is then followed by a normal random interval.
                nextBlinkTime = time + blink.TotalTime + blink.DoubleBlinkGap;
            }
            else
            {
                nextBlinkTime = time + UnityEngine.Random.Range(blink.IntervalMin, blink.IntervalMax);
            }
        }

        // Max keeps any small eye-closing weight from expressions rather than lowering it.
        faceWeights[BlinkFace] = Mathf.Max(faceWeights[BlinkFace], blink.GetWeight(time - blinkStartTime));
    }

    /// <summary>
    /// Before its start this returns 0; a fade of 0 or less jumps straight to 1; otherwise it rises
    /// linearly and is clamped to 1.
    /// </summary>
    private static float Ramp(float t, float fade)
    {
        if (t < 0f)
            return 0f;
        if (fade <= 0f)
            return 1f;
        return Mathf.Clamp01(t / fade);
    }
}
