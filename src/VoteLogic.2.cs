using System;
using System.Collections.Generic;
using System.Linq;

namespace MapVote;

// Kept free of Unity so it can be tested without a game launch.
public static class VoteLogic
{
    public const string RandomChoice = "__random__";

    // The pool without the map you just played, falling back to the whole pool when there is only one.
    public static List<string> RandomPool(IReadOnlyList<string> pool, string? previous)
    {
        var eligible = pool.Where(p => p != previous).ToList();
        // With a one-map pool that is also the previous map, that map stays eligible rather than
        // leaving nothing.
        return eligible.Count > 0 ? eligible : pool.ToList();
    }

    // The maps a vote offers: however many the limit says, drawn without repeats, in the pool's order.
    // The previous map is left out while any other remains. A limit of zero or one covering the whole
    // pool offers every map.
    public static List<string> Shortlist(IReadOnlyList<string> pool, string? previous, int limit, Random rng)
    {
        // This covers both "All" (0) and a limit at or above the pool size.
        if (limit <= 0 || limit >= pool.Count)
            return pool.ToList();
        var source = RandomPool(pool, previous);
        int keep = Math.Min(limit, source.Count);
        for (int i = 0; i < keep; i++)
        {
            // This is a partial Fisher-Yates shuffle: only the first keep slots are randomised,
            // and each one draws from the slots not yet fixed.
            int pick = rng.Next(i, source.Count);
            (source[i], source[pick]) = (source[pick], source[i]);
        }

        var offered = new HashSet<string>(source.Take(keep));
        // The result follows the pool's order, so the list on screen does not reshuffle between
        // draws.
        return pool.Where(offered.Contains).ToList();
    }

    // A ballot names one of the pool's maps or Random. Anything else is not counted as a vote.
    public static List<string> ValidBallots(IReadOnlyList<string> pool, IEnumerable<string> ballots) =>
        ballots.Where(b => b == RandomChoice || pool.Contains(b)).ToList();

    // Worked out again for every ballot, so the printed chances always match what the draw uses.
    // Random's share is spread over the maps and also stored under its own key.
    public static Dictionary<string, float> Odds(IReadOnlyList<string> pool, IEnumerable<string> ballots, string? previous)
    {
        var odds = pool.ToDictionary(p => p, _ => 0f);
        if (pool.Count == 0)
            return odds;
        var valid = ValidBallots(pool, ballots);
        var spots = RandomPool(pool, previous);
        if (valid.Count == 0)
        {
            // With nobody having voted, every map plausibly comes up.
            foreach (string p in spots)
                odds[p] = 1f / spots.Count;
            // With no ballots, Random holds the whole outcome, since the draw falls back to it.
            odds[RandomChoice] = 1f;
            return odds;
        }

        // Each valid ballot weighs the same. With 4 ballots, 1 of them Random, and 3 eligible
        // maps, each eligible map gains 0.25 / 3 ≈ 0.083 from Random.
        float weight = 1f / valid.Count;
        int chance = 0;
        foreach (string ballot in valid)
            if (ballot == RandomChoice) chance++;
            else odds[ballot] += weight;
        foreach (string p in spots)
            odds[p] += (chance * weight) / spots.Count;
        odds[RandomChoice] = chance * weight;
        return odds;
    }

    // Null when the pool is empty. Random picks among the pool without the previous map.
    public static string? Resolve(IReadOnlyList<string> pool, IEnumerable<string> ballots, string? previous, Random rng)
    {
        if (pool.Count == 0)
            return null;
        var valid = ValidBallots(pool, ballots);
        // Drawing one ballot uniformly makes each map's chance its share of the votes. With no
        // valid ballots the outcome goes to Random.
        string choice = valid.Count == 0 ? RandomChoice : valid[rng.Next(valid.Count)];
        if (choice != RandomChoice)
            return choice;
        var spots = RandomPool(pool, previous);
        return spots[rng.Next(spots.Count)];
    }
}
