using System;
using System.Collections.Generic;
using System.Linq;

namespace MapVote;

/// How the ballots pick the next map: each one a ticket in a draw, or the most
/// votes winning with a tie drawn between the tied maps.
public enum VoteMode { Lottery, Majority }

public static class VoteLogic
{
    /// Ballot meaning "let the game pick one at random".
    public const string RandomChoice = "__random__";

    /// Names from a comma-separated configured list.
    public static HashSet<string> NameList(string list)
    {
        // A null list gives an empty set, blank entries are dropped, and matching ignores case.
        return new HashSet<string>(
            (list ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0),
            StringComparer.OrdinalIgnoreCase);
    }

    /// The ballots that may win: the full pool minus anything configured to
    /// never win. The full pool when the exclusions would leave nothing
    /// votable, so a fully-excluded setup still produces a level.
    public static List<string> Allowed(
        IReadOnlyList<string> pool,
        IEnumerable<string> excluded,
        Func<string, string> displayName)
    {
        var names = new HashSet<string>(excluded, StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0) return pool.ToList();
        var allowed = pool
            .Where(m => !names.Contains(m) && !names.Contains(displayName(m)))
            .ToList();
        return allowed.Count > 0 ? allowed : pool.ToList();
    }

    /// Remembered levels, most recent first: `previous` comes first, followed
    /// by the other distinct played levels, `count` in total at most.
    public static List<string> Recent(string previous, IEnumerable<string> played, int count)
    {
        var recent = new List<string>();
        if (count <= 0) return recent;
        if (previous != null) recent.Add(previous);
        recent.AddRange(played.Where(m => m != previous).Distinct().Take(count - 1));
        return recent;
    }

    /// The pool a random pick draws from: the recent levels are set aside as
    /// long as at least one level remains.
    public static List<string> RandomPool(IReadOnlyList<string> pool, IReadOnlyList<string> recent)
    {
        return Skip(pool, recent, 1);
    }

    /// Levels left once the recent ones are set aside, most recent first,
    /// stopping before fewer than `keep` levels would remain.
    static List<string> Skip(IReadOnlyList<string> pool, IReadOnlyList<string> recent, int keep)
    {
        var candidates = pool.ToList();
        foreach (var map in recent)
        {
            var next = candidates.Where(p => p != map).ToList();
            // Recent levels are tried most recent first; the first removal that would leave fewer
            // than `keep` stops the loop, so older ones stay. E.g. pool A,B,C, recent C,B: keep 1
            // gives A, keep 2 gives A,B.
            if (next.Count < keep) break;
            candidates = next;
        }
        return candidates;
    }

    /// Draws an unbiased shortlist of `limit` levels from the candidates that
    /// remain once the recent ones are set aside -- nobody's ballot decides
    /// which. The result keeps the pool's order; the whole pool when `limit`
    /// does not narrow it.
    public static List<string> Shortlist(IReadOnlyList<string> pool, IReadOnlyList<string> recent, int limit, Random rng)
    {
        if (limit <= 0 || limit >= pool.Count) return pool.ToList();
        // Keeping at least `limit` candidates means the shortlist is full whenever the pool is
        // larger than `limit`.
        var candidates = Skip(pool, recent, limit);
        var count = Math.Min(limit, candidates.Count);
        for (var i = 0; i < count; i++)
        {
            // Partial Fisher-Yates: only the first `count` slots are shuffled, which is enough for
            // a uniform draw of `count` levels.
            var j = rng.Next(i, candidates.Count);
            (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
        }
        var chosen = new HashSet<string>(candidates.Take(count));
        // Rebuild from the pool so the shortlist keeps the pool's order, not the shuffle's.
        return pool.Where(chosen.Contains).ToList();
    }

    /// Whether this addon's random pool holds exactly the levels the game's
    /// own random level pick would choose from: `gamePool` is that pick's
    /// list, with only `previous` set aside.
    public static bool DrawsLikeGame(
        IReadOnlyList<string> pool,
        IReadOnlyList<string> recent,
        IReadOnlyList<string> gamePool,
        string previous)
    {
        // The game's pick sets aside only the previous level, if any.
        var theirs = RandomPool(gamePool, previous == null ? [] : [previous]);
        var ours = RandomPool(pool, recent);
        // Compared as sets, so order and duplicates do not matter.
        return new HashSet<string>(ours).SetEquals(theirs);
    }

    /// Ballots that target a known level (or abstain) -- used both to settle
    /// the vote and to break ties uniformly.
    public static List<string> ValidBallots(IReadOnlyList<string> pool, IEnumerable<string> ballots)
        => ballots.Where(b => b == RandomChoice || pool.Contains(b)).ToList();

    /// Ballots as tickets: in majority mode only the ballots with the most
    /// votes remain, once each, so a tie is broken uniformly; otherwise every
    /// ballot is a ticket.
    static List<string> Tickets(List<string> valid, VoteMode mode)
    {
        // Checked first because Max throws on an empty sequence.
        if (mode != VoteMode.Majority || valid.Count == 0) return valid;
        var counted = valid
            .GroupBy(b => b)
            .Select(g => (b: g.Key, n: g.Count()))
            .ToList();
        var most = counted.Max(t => t.n);
        return counted.Where(t => t.n == most).Select(t => t.b).ToList();
    }

    /// Per-level probabilities mirroring `Resolve`'s rule, for predicting what
    /// a ballot is worth. Every level of the pool is in the returned map,
    /// starting at 0.
    public static Dictionary<string, float> Odds(
        IReadOnlyList<string> pool,
        IEnumerable<string> ballots,
        IReadOnlyList<string> recent,
        VoteMode mode)
    {
        var odds = pool.ToDictionary(p => p, _ => 0f);
        if (pool.Count == 0) return odds;
        var tickets = Tickets(ValidBallots(pool, ballots), mode);
        var chosen = RandomPool(pool, recent);
        if (tickets.Count == 0)
        {
            foreach (var map in chosen) odds[map] = 1f / chosen.Count;
            // The random key is not a pool level; it holds the chance that the random draw
            // decides, which is certain with no tickets.
            odds[RandomChoice] = 1f;
            return odds;
        }
        var ticket = 1f / tickets.Count;
        var drawing = 0;
        foreach (var ballot in tickets)
        {
            if (ballot == RandomChoice) drawing++;
            else odds[ballot] += ticket;
        }
        foreach (var map in chosen)
            odds[map] += drawing * ticket / chosen.Count;
        odds[RandomChoice] = drawing * ticket;
        return odds;
    }

    /// The level the host's own pick stands for: the chosen level when it is
    /// in the pool, a random draw from the random pool for a random pick, and
    /// null otherwise.
    public static string ResolveHostPick(
        IReadOnlyList<string> pool, string choice, IReadOnlyList<string> recent, Random rng)
    {
        if (choice != RandomChoice)
            return pool.Contains(choice) ? choice : null;
        var chosen = RandomPool(pool, recent);
        return chosen.Count > 0 ? chosen[rng.Next(chosen.Count)] : null;
    }

    /// Returns the level to play now, or null when the pool is empty. Never
    /// returns a level that isn't in the provided pool. A ticket is drawn
    /// uniformly; without valid ballots, or when the random ballot wins, a
    /// level is drawn from the random pool.
    public static string Resolve(
        IReadOnlyList<string> pool,
        IEnumerable<string> ballots,
        IReadOnlyList<string> recent,
        VoteMode mode,
        Random rng)
    {
        if (pool.Count == 0) return null;
        var tickets = Tickets(ValidBallots(pool, ballots), mode);
        var winner = tickets.Count == 0 ? RandomChoice : tickets[rng.Next(tickets.Count)];
        if (winner != RandomChoice) return winner;
        var chosen = RandomPool(pool, recent);
        // Never empty here: the pool is non-empty and the random pool always keeps at least one
        // level.
        return chosen[rng.Next(chosen.Count)];
    }
}
