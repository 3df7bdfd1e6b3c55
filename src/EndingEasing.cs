/*
 * Passes t, clamped to 0–1, through one of three curves; any other EndingEase value returns t
 * unchanged.
 */
using UnityEngine;

/// <summary>t(0〜1)を動き方に通して、返す。</summary>
public static class EndingEasing
{
    public static float Evaluate(EndingEase ease, float t)
    {
        t = Mathf.Clamp01(t);
        switch (ease)
        {
            case EndingEase.EaseIn: return t * t;
            case EndingEase.EaseOut: return 1f - (1f - t) * (1f - t);
            // Smoothstep: t = 0.25 gives 0.0625 × 2.5 ≈ 0.156.
            case EndingEase.EaseInOut: return t * t * (3f - 2f * t);
            default: return t;
        }
    }
}
