/*
 * Draws up to CardChoiceCount distinct cards from the config pool for a seed and wave, weighted by
 * each card's Weight. A null config or an empty pool gives an empty list, and cards whose MinWave
 * is above the wave are left out. Each pick is removed from the candidates so none repeats, and
 * the same seed and wave always give the same draw.
 */
using System;
using System.Collections.Generic;

public static class RunCardPicker
{
    public static List<RunCardData> Draw(RunConfig config, int seed, int waveNumber)
    {
        var result = new List<RunCardData>();
        var pool = config != null ? config.CardPool : null;
        if (pool == null || pool.Length == 0)
        {
            return result;
        }

        // Mixes the seed and wave so each wave draws differently yet reproducibly.
        var random = new System.Random((seed * 7919) + (waveNumber * 104729) + 17);
        var candidates = new List<RunCardData>();
        foreach (var card in pool)
        {
            if (card != null && card.MinWave <= waveNumber)
            {
                candidates.Add(card);
            }
        }

        var count = Math.Min(config.CardChoiceCount, candidates.Count);
        for (int i = 0; i < count; i++)
        {
            var totalWeight = 0f;
            foreach (var candidate in candidates)
            {
                totalWeight += candidate.Weight;
            }

            var roll = (float)(random.NextDouble() * totalWeight);
            // Falls back to the last candidate when rounding leaves the roll above zero after
            // every weight is subtracted.
            var picked = candidates.Count - 1;
            for (int c = 0; c < candidates.Count; c++)
            {
                roll -= candidates[c].Weight;
                if (roll <= 0f)
                {
                    picked = c;
                    break;
                }
            }

            result.Add(candidates[picked]);
            candidates.RemoveAt(picked);
        }

        return result;
    }
}
