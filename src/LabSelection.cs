/*
 * Holds the one selected lab facility in a static property that any code reads and replaces
 * through Select, and clears it at play start.
 */
using UnityEngine;

/// <summary>
/// ラボの画面で選ばれている施設を持つ。
/// 施設の一覧・部屋の絵で押した施設を、施設の画面(HomeScreenId.LabFacility)へ渡し、
/// 次にラボの画面を開いた時にも、その施設の分類と部屋を出すのに使う。
/// </summary>
public static class LabSelection
{
    /// <summary>選ばれている施設(まだ選んでいなければ null)。</summary>
    public static FacilityData Facility { get; private set; }

    /// <summary>
    /// Clears a value left from an earlier play session when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetState()
    {
        Facility = null;
    }

    /// <summary>施設を選ぶ(null で選びを消す)。</summary>
    public static void Select(FacilityData facility)
    {
        Facility = facility;
    }
}
