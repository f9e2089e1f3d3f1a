/*
 * Checks VoteLogic's map-choice rules and StatsPayload's stats records using fixed inputs and
 * seeded Random instances, so every draw is repeatable. Shortlist, Recent, RandomPool and Allowed
 * decide which maps are offered. Odds and Resolve turn ballots into chances and a winner under
 * Lottery or Majority. ResolveHostPick and DrawsLikeGame cover the host's own choice and the
 * comparison with the game's draw. Where a rule must hold for any draw, the test loops over seeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapVote;
using Xunit;

namespace MapVote.Tests;

public class VoteLogicTests
{
    /// <summary>
    /// Pool order matters, because several assertions expect results in this order.
    /// </summary>
    static readonly string[] Pool = ["A", "B", "C", "D", "E"];
    /// <summary>
    /// R is the ballot for a random map, used like any map name.
    /// </summary>
    const string R = VoteLogic.RandomChoice;

    [Fact]
    public void ShortlistDrawsTheLimitSkippingRecentInPoolOrder()
    {
        // With A and B recent and a limit of 3, only three maps remain, so every seed must give C,
        // D, E.
        for (var seed = 0; seed < 50; seed++)
        {
            var list = VoteLogic.Shortlist(Pool, ["A", "B"], 3, new Random(seed));
            Assert.Equal(["C", "D", "E"], list);
        }
        var two = VoteLogic.Shortlist(Pool, [], 2, new Random(1));
        Assert.Equal(2, two.Count);
        // Whatever two maps are drawn, they keep their pool order.
        Assert.Equal(two.OrderBy(m => Array.IndexOf(Pool, m)), two);
        // Too few maps left once the recent ones go: the oldest recent comes back.
        Assert.Equal(["A", "C", "D", "E"], VoteLogic.Shortlist(Pool, ["B", "A"], 4, new Random(2)));
        // A limit of 0 returns the whole pool, including the recent A.
        Assert.Equal(Pool, VoteLogic.Shortlist(Pool, ["A"], 0, new Random(3)));
    }

    [Fact]
    public void RecentPutsThePreviousFirstAndRandomPoolKeepsOneMap()
    {
        // The previous map goes first, then the history without repeats, cut at 3: C, A, (second C
        // skipped), B.
        Assert.Equal(["C", "A", "B"], VoteLogic.Recent("C", ["A", "C", "B", "A", "D"], 3));
        Assert.Equal(["A"], VoteLogic.Recent(null, ["A", "B"], 2));
        Assert.Empty(VoteLogic.Recent("C", ["A"], 0));
        // RandomPool drops the recent maps; when that would leave nothing, the next line expects
        // one map to stay.
        Assert.Equal(["A"], VoteLogic.RandomPool(["A", "B", "C"], ["C", "B"]));
        Assert.Equal(["A"], VoteLogic.RandomPool(["A"], ["A"]));
    }

    [Fact]
    public void AllowedDropsExcludedByNameOrDisplayNameButNeverEmpties()
    {
        Func<string, string> display = m => "MAP " + m;
        // Entries are trimmed and empty ones dropped, and matching ignores case: " a " excludes A
        // by name, and "map c" excludes C through its display name "MAP C".
        var excluded = VoteLogic.NameList(" a , map c,, ");
        Assert.Equal(["B", "D", "E"], VoteLogic.Allowed(Pool, excluded, display));
        // Excluding every map, or passing a null list, gives back the whole pool.
        Assert.Equal(Pool, VoteLogic.Allowed(Pool, VoteLogic.NameList("A,B,C,D,E"), display));
        Assert.Equal(Pool, VoteLogic.Allowed(Pool, VoteLogic.NameList(null), display));
    }

    [Fact]
    public void LotteryGivesEachBallotATicket()
    {
        // Four of the five ballots count, giving A 2/4 = 0.5 and B 1/4 = 0.25. Random's 1/4 adds
        // 0.125 to each of A and B and is also Random's own entry.
        var odds = VoteLogic.Odds(["A", "B", "C"], ["A", "A", "B", R, "X"], ["C"], VoteMode.Lottery);
        // "X" is off the paper; Random's ticket is shared by A and B, since C is recent.
        Assert.Equal(0.5f + 0.125f, odds["A"], 4);
        Assert.Equal(0.25f + 0.125f, odds["B"], 4);
        Assert.Equal(0f, odds["C"]);
        Assert.Equal(0.25f, odds[R], 4);
        // Over 400 seeds both voted maps win at least once, and C never wins because it got no
        // ballot.
        var wins = Enumerable.Range(0, 400).Select(s => VoteLogic.Resolve(["A", "B", "C"], ["A", "B"], [], VoteMode.Lottery, new Random(s))).ToList();
        Assert.Contains("A", wins);
        Assert.Contains("B", wins);
        Assert.DoesNotContain("C", wins);
    }

    [Fact]
    public void MajorityTakesTheMostVotesAndDrawsATie()
    {
        // Majority gives the leader all the odds and the others zero.
        var odds = VoteLogic.Odds(["A", "B", "C"], ["A", "A", "B"], [], VoteMode.Majority);
        Assert.Equal(1f, odds["A"]);
        Assert.Equal(0f, odds["B"]);
        Assert.Equal("A", VoteLogic.Resolve(["A", "B", "C"], ["B", "A", "A"], [], VoteMode.Majority, new Random(0)));

        // A tie splits evenly, and across 200 seeds exactly the tied maps A and B win.
        var tie = VoteLogic.Odds(["A", "B", "C"], ["A", "B"], [], VoteMode.Majority);
        Assert.Equal(0.5f, tie["A"]);
        Assert.Equal(0.5f, tie["B"]);
        var wins = Enumerable.Range(0, 200).Select(s => VoteLogic.Resolve(["A", "B", "C"], ["A", "B"], [], VoteMode.Majority, new Random(s))).Distinct().OrderBy(m => m);
        Assert.Equal(["A", "B"], wins);
    }

    [Fact]
    public void NoBallotsDrawFromTheRandomPool()
    {
        // With no ballots the odds come from the random pool: B and C share it, the recent A gets
        // 0, and Random's entry is 1.
        var odds = VoteLogic.Odds(["A", "B", "C"], [], ["A"], VoteMode.Majority);
        Assert.Equal(0.5f, odds["B"]);
        Assert.Equal(0f, odds["A"]);
        Assert.Equal(1f, odds[R]);
        for (var s = 0; s < 50; s++)
            Assert.NotEqual("A", VoteLogic.Resolve(["A", "B", "C"], [], ["A"], VoteMode.Lottery, new Random(s)));
        // An empty list of maps resolves to null.
        Assert.Null(VoteLogic.Resolve([], ["A"], [], VoteMode.Lottery, new Random(0)));
    }

    [Fact]
    public void HostPickIsTheMapOrARandomDrawOffTheRecent()
    {
        // A named host pick wins even when it is recent, and a name that isn't offered gives null.
        Assert.Equal("B", VoteLogic.ResolveHostPick(["A", "B"], "B", ["B"], new Random(0)));
        Assert.Null(VoteLogic.ResolveHostPick(["A", "B"], "Z", [], new Random(0)));
        // A random host pick draws off the recent maps, so only A is possible.
        for (var s = 0; s < 20; s++)
            Assert.Equal("A", VoteLogic.ResolveHostPick(["A", "B"], R, ["B"], new Random(s)));
    }

    [Fact]
    public void DrawsLikeGameOnlyWhenThePoolsMatch()
    {
        // The draw matches the game's only when the pools are the same and the single recent map
        // is the previous one.
        Assert.True(VoteLogic.DrawsLikeGame(Pool, ["A"], Pool, "A"));
        Assert.True(VoteLogic.DrawsLikeGame(Pool, [], Pool, null));
        // Two recent maps, an exclusion, or a shortlist all draw from another pool.
        Assert.False(VoteLogic.DrawsLikeGame(Pool, ["A", "B"], Pool, "A"));
        Assert.False(VoteLogic.DrawsLikeGame(["B", "C", "D", "E"], [], Pool, null));
    }
}

public class StatsPayloadTests
{
    [Fact]
    public void VoteCountsOffersAndSaysHow()
    {
        // Offers count the ballots per offered map: A twice (the duplicate offer appears once), B
        // zero, random once, and Z is dropped; the true flag gives the truck context.
        var vote = StatsPayload.Vote("A", true, null, ["A", "B", "A"], ["A", "A", "__random__", "Z"], 4);
        var offers = (Dictionary<string, int>)vote["offers"];
        Assert.Equal(new Dictionary<string, int> { ["A"] = 2, ["B"] = 0, ["__random__"] = 1 }, offers);
        Assert.Equal("vote", vote["how"]);
        Assert.Equal("truck", vote["context"]);
        // With no valid ballot, how is "none"; a host pick of a map gives "host"; a host pick of
        // random gives "hostRandom".
        Assert.Equal("none", StatsPayload.Vote("A", false, null, ["A"], ["Z"], 1)["how"]);
        Assert.Equal("host", StatsPayload.Vote("A", false, "A", ["A"], ["A"], 1)["how"]);
        Assert.Equal("hostRandom", StatsPayload.Vote("A", false, "__random__", ["A"], [], 1)["how"]);
    }

    [Fact]
    public void JsonEscapesStringsAndRefusesOtherValues()
    {
        var json = StatsPayload.Json(new Dictionary<string, object>
        {
            ["t"] = "a\"b\\c\n",
            ["n"] = 3,
            ["offers"] = new Dictionary<string, int> { ["x"] = 1 },
        });
        Assert.Equal("{\"t\":\"a\\\"b\\\\c\\u000a\",\"n\":3,\"offers\":{\"x\":1}}", json);
        // A float is not an accepted value, so Json throws ArgumentException.
        Assert.Throws<ArgumentException>(() => StatsPayload.Json(1.5f));
    }
}
