/*
 * Finds the nearest DefenseBase along a ray, so a click whose ray passes through both a character
 * and the ground resolves to the character even when the ground is hit first.
 */
using UnityEngine;

// クリックの振り分けを揃える部品。
// キャラの当たり判定は、キャラの部品(DefenseBase)についたコライダー。
// 光線の先にキャラがいれば、地面など他の当たり判定よりキャラを優先する。
public static class ClickPriority
{
    /// <summary>
    /// One buffer is reused by every query; hits beyond 32 are not reported by RaycastNonAlloc.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    // 光線の先(distance の距離まで)にあるキャラの部品(DefenseBase)を探す。
    // いちばん近い部品を返す(なければ null)。
    public static DefenseBase FindBase(Ray ray, float distance)
    {
        int hitCount = Physics.RaycastNonAlloc(ray, Hits, distance);
        DefenseBase found = null;
        float nearest = float.MaxValue;

        // Hits come back in no set order, so the loop tracks the smallest distance itself.
        for (int i = 0; i < hitCount; i++)
        {
            // GetComponentInParent checks the collider's own object and then its parents, so
            // colliders on child parts still resolve to the character.
            DefenseBase defenseBase = Hits[i].collider.GetComponentInParent<DefenseBase>();
            if (defenseBase != null && Hits[i].distance < nearest)
            {
                found = defenseBase;
                nearest = Hits[i].distance;
            }
        }

        return found;
    }

    // 光線の先にキャラがいるか
    public static bool HitsBase(Ray ray, float distance)
    {
        return FindBase(ray, distance) != null;
    }
}
