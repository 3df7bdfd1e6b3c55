/*
 * Adds temporary color boosts, one per owner key, on top of the scene's ambient sky color. The
 * base is captured from RenderSettings on the first Set after no boosts remain, or fixed by
 * SetBase. Every change rewrites the sky as the base plus the sum of all boosts.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 部屋の環境光(ambientSkyColor)への 足しもの(光のまたたき)。
/// 足しものが 1 つも無くなったら、元の値に戻す
/// </summary>
public static class AmbientFlash
{
    private static readonly Dictionary<Object, Color> boosts = new Dictionary<Object, Color>();
    private static Color baseSky;
    private static bool hasBase;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Runs at subsystem registration so static state does not carry over between play sessions
        // when domain reload is skipped.
        boosts.Clear();
        hasBase = false;
    }

    /// <summary>
    /// owner(用途でキーを分ける。同じキーで呼べば押し合わない)の足しものを置く
    /// </summary>
    public static void Set(Object owner, Color boost)
    {
        if (!hasBase)
        {
            baseSky = RenderSettings.ambientSkyColor;
            hasBase = true;
        }
        boosts[owner] = boost;
        Apply();
    }

    /// <summary>
    /// 元の値を上書きする
    /// </summary>
    public static void SetBase(Color sky)
    {
        baseSky = sky;
        hasBase = true;
        Apply();
    }

    /// <summary>
    /// owner の足しものを外す(最後の 1 つが外れたら 元の値に戻す)
    /// </summary>
    public static void Clear(Object owner)
    {
        if (!boosts.Remove(owner)) return;
        Apply();
        // Apply has just written the bare base; dropping hasBase makes the next Set capture the
        // sky afresh.
        if (boosts.Count == 0) hasBase = false;
    }

    private static void Apply()
    {
        Color sky = baseSky;
        foreach (var boost in boosts.Values)
        {
            // Addition is per channel, alpha included, so two boosts of 0.1 red add 0.2.
            sky += boost;
        }
        RenderSettings.ambientSkyColor = sky;
    }
}
