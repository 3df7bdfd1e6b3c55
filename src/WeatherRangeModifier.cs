/*
 * Holds the weather's range multiplier for allied attacks and raises an event only when the value
 * changes. Consumers read AllyMultiplier.
 */
using UnityEngine;

/// <summary>
/// いまの天気が味方の攻撃の射程を変える倍率。
///
/// ここは倍率を持って渡すだけで、変わった時に通知する。
/// 反映は倍率を使う側が行う。
/// </summary>
public static class WeatherRangeModifier
{
    /// <summary>味方の攻撃の射程に掛ける倍率。</summary>
    public static float AllyMultiplier { get; private set; } = 1f;

    /// <summary>
    /// Resets to 1 at startup so a value from an earlier play session doesn't carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        AllyMultiplier = 1f;
    }

    /// <summary>倍率を設定する。変化した時だけ通知する。</summary>
    public static void Set(float multiplier)
    {
        // Approximately ignores tiny float differences, so setting the same value again raises no
        // event.
        if (Mathf.Approximately(AllyMultiplier, multiplier))
        {
            return;
        }

        AllyMultiplier = multiplier;
        GameEvents.RaiseWeatherRangeChanged(multiplier);
    }
}
