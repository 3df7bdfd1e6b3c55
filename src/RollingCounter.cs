/*
 * Keeps a real integer and a float display value that eases toward a target, which is the real
 * value minus the held amounts that have not expired. Hold queues amounts with timestamps, Release
 * uses them up oldest first, and GetTarget drops holds older than maxHoldSeconds. GetTarget and
 * Tick therefore both edit the hold lists. Tick expects now on the same clock as the times passed
 * to Hold.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A number shown on screen that rolls toward its real value.
/// Held amounts are kept out of the shown value until they are released or held too long.
/// </summary>
public class RollingCounter
{
    public int Real { get; private set; }

    public float Shown { get; private set; }
    public bool IsFalling { get; private set; }

    private readonly List<int> heldAmounts = new List<int>();
    private readonly List<float> heldTimes = new List<float>();

    public void SetReal(int value)
    {
        Real = value;
    }

    public void SnapToTarget(float now, float maxHoldSeconds)
    {
        Shown = GetTarget(now, maxHoldSeconds);
        IsFalling = false;
    }

    public void ClearHolds()
    {
        heldAmounts.Clear();
        heldTimes.Clear();
    }

    public void Hold(int amount, float now)
    {
        if (amount <= 0) return;
        heldAmounts.Add(amount);
        heldTimes.Add(now);
    }

    public void Release(int amount)
    {
        // Uses up the oldest holds first; holds of 5 and 3 with Release(6) leave one hold of 2,
        // and any amount beyond all holds is ignored.
        while (amount > 0 && heldAmounts.Count > 0)
        {
            int take = Mathf.Min(amount, heldAmounts[0]);
            heldAmounts[0] -= take;
            amount -= take;
            if (heldAmounts[0] <= 0)
            {
                heldAmounts.RemoveAt(0);
                heldTimes.RemoveAt(0);
            }
        }
    }

    public int GetTarget(float now, float maxHoldSeconds)
    {
        int held = 0;
        for (int i = heldAmounts.Count - 1; i >= 0; i--)
        {
            if (now - heldTimes[i] > maxHoldSeconds)
            {
                heldAmounts.RemoveAt(i);
                heldTimes.RemoveAt(i);
            }
            else
            {
                held += heldAmounts[i];
            }
        }
        // Clamped at 0 so holding more than Real never gives a negative target.
        return Mathf.Max(Real - held, 0);
    }

    public void Tick(float deltaTime, float now, float maxHoldSeconds, float riseSharpness, float fallSharpness, float minRate)
    {
        float target = GetTarget(now, maxHoldSeconds);
        float diff = target - Shown;
        if (diff > 0f)
        {
            // Rises by a share of the gap, but at least minRate per second, and never past the
            // target.
            Shown = Mathf.Min(target, Shown + Mathf.Max(diff * riseSharpness * deltaTime, minRate * deltaTime));
            IsFalling = false;
            return;
        }
        if (diff < 0f)
        {
            // Falls by the larger of the proportional step and four times minRate, clamped at the
            // target; when diff is exactly 0, IsFalling keeps its last value.
            Shown = Mathf.Max(target, Shown + Mathf.Min(diff * fallSharpness * deltaTime, -minRate * 4f * deltaTime));
            IsFalling = true;
        }
    }
}
