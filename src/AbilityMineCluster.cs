/*
 * Spawns a group of AbilityMine children around this object and makes them explode in a chain once
 * any one of them goes off. Setup puts member 0 at the center with the only range ring and spaces
 * the rest evenly on a circle of radius spread from a random starting angle. The first
 * HandleMineExploded call sorts the remaining unexploded mines by distance from the one that
 * fired, and a coroutine explodes them in that order chainInterval seconds apart before destroying
 * the cluster. Remove instead cancels the chain and removes every mine without an explosion.
 */
using System.Collections.Generic;
using UnityEngine;

// 地雷の種。何個かに分けて置いて、どれが起爆しても連鎖して爆発させる
public class AbilityMineCluster : MonoBehaviour
{
    private readonly List<AbilityMine> mines = new List<AbilityMine>();
    private float chainInterval;
    private bool chaining;

    public int Count { get; private set; }

    public void Setup(AbilityData ability, Material lineMaterial, Material bodyMaterial, int count, float spread, float chainDelay, float shake, float shakeSeconds)
    {
        // At least one mine is always placed, even for a count of 0 or less.
        Count = Mathf.Max(1, count);
        chainInterval = Mathf.Max(0f, chainDelay);

        AbilityStats stats = AbilityLevelService.GetStats(ability);

        // 爆発の半径の円は、一つだけ。置いたぶんが全部見えるように、配置半径を足す
        float ringRadius = Count > 1 ? stats.Radius + spread : stats.Radius;

        float phase = Random.Range(0f, 360f);
        for (int i = 0; i < Count; i++)
        {
            Vector3 offset = Vector3.zero;
            if (i > 0)
            {
                // With Count 4 the three outer mines sit at phase, phase + 120° and phase + 240°;
                // Count − 1 is never 0 here because i > 0 needs Count > 1.
                float angle = (phase + ((i - 1) * 360f / (Count - 1))) * Mathf.Deg2Rad;
                offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spread;
            }

            var goM = new GameObject($"Mine{i}_{ability.Id}");
            goM.transform.SetParent(transform, false);
            goM.transform.position = transform.position + offset;

            AbilityMine mine = goM.AddComponent<AbilityMine>();
            mine.SetupInCluster(ability, lineMaterial, bodyMaterial, this, i == 0 ? ringRadius : 0f, shake, shakeSeconds);
            mines.Add(mine);
        }
    }

    // 一つが爆発したので、残りを近い順に、わずかな間を置いて爆発させる
    public void HandleMineExploded(AbilityMine exploded)
    {
        // Mines exploded by the chain call back in here; the flag makes sure only one chain runs.
        if (chaining)
        {
            return;
        }
        chaining = true;

        Vector3 origin = exploded != null ? exploded.transform.position : transform.position;

        var rest = new List<AbilityMine>();
        foreach (AbilityMine m in mines)
        {
            // Mines already exploded or removed are left out of the chain.
            if (m != null && m != exploded && !m.HasExploded)
            {
                rest.Add(m);
            }
        }

        rest.Sort((a, b) =>
        {
            float da = (a.transform.position - origin).sqrMagnitude;
            float db = (b.transform.position - origin).sqrMagnitude;
            return da.CompareTo(db);
        });

        StartCoroutine(Chain(rest));
    }

    // 後始末のとき(拠点まで届かなかったとき)
    public void Remove()
    {
        // Stops the chain first so no pending step can explode a mine that is being removed.
        StopAllCoroutines();
        foreach (AbilityMine m in mines)
        {
            if (m != null)
            {
                m.Remove();
            }
        }
        mines.Clear();
        Destroy(gameObject);
    }

    private System.Collections.IEnumerator Chain(List<AbilityMine> rest)
    {
        foreach (AbilityMine mine in rest)
        {
            if (chainInterval > 0f)
            {
                // The wait comes before each mine, including the first, so even the nearest one
                // goes off chainInterval after the trigger.
                yield return new WaitForSeconds(chainInterval);
            }
            // Skips mines that were destroyed or set off by their own trigger during the wait.
            if (mine != null && !mine.HasExploded)
            {
                mine.Explode();
            }
        }

        // 残りも全部爆発したので、この一団は終わり
        Destroy(gameObject);
    }
}
