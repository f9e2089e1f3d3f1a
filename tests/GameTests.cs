using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Game;
using Xunit;

namespace MapVote.Tests;

/// <summary>The stand-in game, started once: a second start would load and patch the plugin twice.</summary>
public sealed class GameFixture
{
    /// <summary>
    /// Everything printed since the game was built, including the plugin-loading lines from the
    /// constructor, which no Play returns.
    /// </summary>
    public readonly StringBuilder All = new();
    readonly GameHost _game;

    public GameFixture() => _game = Capture(() => new GameHost(vanilla: false), out _);

    /// <summary>Runs a script through the game's command loop and returns what the console showed.</summary>
    public string Play(string script)
    {
        // Each "; " becomes a line break, so "lobby; start" is two commands; Run returns once the
        // reader runs dry, after leaving the room.
        Capture(() => { _game.Run(new StringReader(script.Replace("; ", "\n"))); return 0; }, out var output);
        return output;
    }

    /// <summary>
    /// Console.Out is restored in finally, so a throwing script still gives back the console and
    /// its output still reaches All.
    /// </summary>
    T Capture<T>(Func<T> run, out string output)
    {
        var writer = new StringWriter();
        var old = Console.Out;
        Console.SetOut(writer);
        try { return run(); }
        finally
        {
            Console.SetOut(old);
            output = writer.ToString();
            All.Append(output);
        }
    }
}

/// <summary>
/// Every class marked Collection("Game") gets this one fixture, and xUnit runs a collection's tests
/// one at a time, so scripts never overlap on the shared game.
/// </summary>
[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>;

/// <summary>
/// The wait command runs frames against the real clock, so wait 5 or wait 61 costs that many real
/// seconds.
/// </summary>
[Collection("Game")]
public class GameTests(GameFixture game)
{
    /// <summary>Back to the main menu with every setting at its default, then a new run's lobby.</summary>
    const string Fresh = "mainmenu; set Voting.MapsPerVote All; set Voting.VoteMode Lottery; set Voting.RecentMapsToSkip 1; set Voting.ExcludedMaps; " +
        "set Voting.VoteInLobbyMenu true; set Voting.VoteInTruck true; set Voting.ShowVoteOnArrival true; set Privacy.ShareAnonymousStats true; lobby; ";

    /// <summary>The lines after the last `screen` command.</summary>
    static string[] LastScreen(string output) =>
        output[output.LastIndexOf("> screen", StringComparison.Ordinal)..].Split('\n').Select(l => l.TrimEnd()).ToArray();

    /// <summary>
    /// Last throws when the output has no loading line, and that fails the test.
    /// </summary>
    static string Loaded(string output) => Regex.Matches(output, @"\[Game\] Loading level (.+)").Last().Groups[1].Value.Trim();

    [Fact]
    public void PluginLoads()
    {
        // The loading lines are printed while the fixture is built, so they are looked for in All.
        var log = game.All.ToString();
        Assert.Contains("[Info   :BepInEx] Loading [MapVote++ 1.3.0]", log);
        Assert.Contains("[Info   :MapVote++] MapVote++ 1.3.0 loaded", log);
        var board = LastScreen(game.Play(Fresh + "screen"));
        // Assert.Contains with a string and the line array matches whole lines, already
        // end-trimmed; the lines Print writes start with two spaces.
        Assert.Contains("  MAP VOTE", board);
    }

    [Fact]
    public void LobbyVoteRevealsAndLoadsTheVotedLevel()
    {
        var output = game.Play(Fresh + "click headman; screen; click headman; click wizard; screen; start; screen");
        var first = output[..output.IndexOf("> click wizard", StringComparison.Ordinal)];
        // [amber] is Mark's tag for a button colour that is not the normal one, with hue between
        // 0.08 and 0.14 and saturation above 0.5.
        Assert.Contains("  H  HEADMAN MANOR  PLAYER  1  100%   [amber]", first.Split('\n').Select(l => l.TrimEnd()));
        var board = LastScreen(output[..output.LastIndexOf("> start", StringComparison.Ordinal)]);
        Assert.Contains("  ?  RANDOM", board);
        Assert.Contains("  W  WIZARD TOWER  PLAYER  1  100%   [amber]", board);
        // As a whole line, this shows HEADMAN with no voter, percentage or mark once the ballot
        // has moved to WIZARD.
        Assert.Contains("  H  HEADMAN MANOR", board);
        Assert.Contains("  1/1 VOTED   ROLLS WHEN THE HOST STARTS", board);
        // Right after start the lobby menu is still the last level loaded; the voted level loads
        // during the next five seconds of frames.
        Assert.Equal("Level - Lobby Menu", Loaded(output));
        output = game.Play("wait 5");
        Assert.Contains("Loading voted map Level - Wizard", output);
        Assert.Equal("Level - Wizard", Loaded(output));
        Assert.Equal("Level - Arctic", Loaded(game.Play(Fresh + "click frost; start; wait 5")));
    }

    [Fact]
    public void TruckVoteOpensWithTheKeyAndLeavesAfterTheReveal()
    {
        // M opens the truck's vote page, the ballot goes to DEAD MALL, M hides the page, and half
        // a second passes before the last screen.
        var output = game.Play(Fresh + "set Voting.ShowVoteOnArrival false; set Voting.VoteInLobbyMenu false; start; truck; set Voting.VoteInLobbyMenu true; key M; screen; click dead; key M; wait 0.5; screen");
        Assert.Contains("[Screen] Menu page: Menu Page MAP VOTE", output);
        var chip = LastScreen(output);
        Assert.Contains("[Screen] No menu page", chip);
        Assert.Contains("  M", chip);
        Assert.Contains("  YOU PICKED DEAD MALL", chip);
        Assert.Contains("  1/1 VOTED", chip);
        output = game.Play("depart; wait 1");
        // No level loads within one second of departing; the voted map loads within four more.
        Assert.DoesNotContain("[Game] Loading level", output);
        Assert.Equal("Level - Mall", Loaded(game.Play("wait 4")));
    }

    [Fact]
    public void QuickKeysVoteByRowAndRefuseWhenNoVoteIsOpen()
    {
        // A key command presses the key, runs one frame and releases it; R puts the ballot on
        // Random, whose row shows no percentage.
        var board = LastScreen(game.Play(Fresh + "key R; screen"));
        Assert.Contains("  ?  RANDOM  PLAYER  1   [amber]", board);
        board = LastScreen(game.Play("key Digit2; screen"));
        Assert.Contains("  W  WIZARD TOWER  PLAYER  1  100%   [amber]", board);
        // With three maps drawn there is no ninth row: Digit9 plays no dud sound, and the board
        // still shows the Random ballot.
        var past = game.Play("set Voting.MapsPerVote 3; key R; key Digit9; screen");
        Assert.DoesNotContain("Dud", past);
        Assert.Contains("  ?  RANDOM  PLAYER  1   [amber]", LastScreen(past));
        var output = game.Play("start; key R; wait 5");
        Assert.Contains("[Sound] Dud click", output);
    }

    [Fact]
    public void ShiftClickIsTheHostsPick()
    {
        var output = game.Play(Fresh + "click random; shift-click bunker; wait 4; screen");
        Assert.Contains("Host picked the next map; next map: Level - Lab", output);
        var board = LastScreen(output);
        Assert.Contains(board, l => l.Contains("HOST'S PICK  BUNKER LAB"));
        Assert.DoesNotContain(board, l => l.Contains('%'));
        output = game.Play("start; wait 1");
        Assert.Contains("Loading the host's pick Level - Lab", output);
    }

    [Fact]
    public void ModeChangeKeepsTheListAndBallots()
    {
        var output = game.Play(Fresh + "set Voting.MapsPerVote 4; click random; set Voting.VoteMode Majority; screen");
        // Switching VoteMode draws no second shortlist, and the Random ballot survives.
        var drawn = Regex.Matches(output, @"Vote is on 4 map\(s\)").Count;
        Assert.Equal(1, drawn);
        Assert.Contains("  ?  RANDOM  PLAYER  1   [amber]", LastScreen(output));
    }

    [Fact]
    public void MapsPerVoteDrawsAShortlistAndScrollsTheFullBoard()
    {
        var output = game.Play(Fresh + "set Voting.MapsPerVote 3; screen");
        var board = LastScreen(output);
        Assert.Contains("  3 OF 12 MAPS, DRAWN AT RANDOM", board);
        // Four rows, for three maps and Random: lines starting with a one-character key between
        // double spaces, or with RUST.
        Assert.Equal(4, board.Count(l => Regex.IsMatch(l, @"^  \S  ") || l.StartsWith("  RUST")));
        var shortlist = Regex.Match(output, @"Vote is on 3 map\(s\): (.+)").Groups[1].Value.Trim().Split(", ");
        // A ballot for a map the next draw leaves out goes with it.
        var gone = game.Play("key Digit1; set Voting.MapsPerVote 2; screen");
        var kept = Regex.Match(gone, @"Vote is on 2 map\(s\): (.+)").Groups[1].Value.Trim().Split(", ");
        // Digit1 votes for the first drawn map; after two are redrawn, a PLAYER line remains
        // exactly when that map is kept.
        Assert.Equal(kept.Contains(shortlist[0]), LastScreen(gone).Any(l => l.Contains("PLAYER")));

        board = LastScreen(game.Play("set Voting.MapsPerVote All; screen"));
        Assert.DoesNotContain(board, l => l.Contains("DEAD MALL"));
        // Hover puts the pointer just past the Random row's corner, and each scroll is one wheel
        // step on the next frame; two steps push RANDOM off and bring DEAD MALL up.
        board = LastScreen(game.Play("hover random; scroll down; scroll down; screen"));
        Assert.DoesNotContain("  ?  RANDOM", board);
        Assert.Contains(board, l => l.Contains("DEAD MALL"));
        // Hovering the top row slides the rows down under the pointer, one a step.
        board = LastScreen(game.Play("hover wizard; hover headman; screen"));
        Assert.Contains("  ?  RANDOM", board);
    }

    [Fact]
    public void RecentMapsStayOutOfRandomDrawsUntilANewRun()
    {
        // Ten played loads: start, the first departure and eight more, all with both votes off so
        // the host's rules draw each map.
        var output = game.Play(Fresh + "set Voting.RecentMapsToSkip 10; set Voting.VoteInLobbyMenu false; set Voting.VoteInTruck false; " +
            "start; truck; depart; " + string.Concat(Enumerable.Repeat("truck; depart; ", 8)));
        // The lookahead drops lobby and main-menu loads, leaving only played maps, which must all
        // differ.
        var loads = Regex.Matches(output, @"\[Game\] Loading level (Level - (?!Lobby|Main)\S+)").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(10, loads.Count);
        Assert.Equal(10, loads.Distinct().Count());
        Assert.Contains("drawn by the host's map rules", output);
        output = game.Play("lobby; start");
        Assert.DoesNotContain("drawn by the host's map rules", output);
    }

    [Fact]
    public void ExcludedMapsAreNeitherOfferedNorDrawn()
    {
        // Names match a map's shown name or its level name in any case; an unknown name is
        // reported with the list of maps.
        var output = game.Play(Fresh + "set Voting.ExcludedMaps Headman Manor, level - wizard, Nowhere; screen");
        Assert.Contains("ExcludedMaps leaves out HEADMAN MANOR (Level - Manor), WIZARD TOWER (Level - Wizard)", output);
        Assert.Contains("ExcludedMaps has no map called Nowhere. The maps are HEADMAN MANOR (Level - Manor), WIZARD TOWER", output);
        Assert.DoesNotContain(LastScreen(output), l => l.Contains("HEADMAN") || l.Contains("WIZARD"));
        output = game.Play("set Voting.ExcludedMaps " + string.Join(",", "Manor Wizard Arctic Museum Harbor Mine Hotel Farm Lab Circus Mall Chapel".Split(' ').Select(m => "Level - " + m)) + "; screen");
        Assert.Contains("ExcludedMaps names every map, so it is ignored", output);
        Assert.Contains(LastScreen(output), l => l.Contains("HEADMAN MANOR"));
    }

    [Fact]
    public void SwitchingVotingOffClosesTheVote()
    {
        // Switching voting off mid-vote hides the board with no "Vote closed" line, and start then
        // loads a level without waiting on a roll.
        var output = game.Play(Fresh + "click headman; set Voting.VoteInLobbyMenu false; screen; start");
        Assert.DoesNotContain(LastScreen(output), l => l.Contains("MAP VOTE"));
        Assert.DoesNotContain("Vote closed", output);
        Assert.NotEqual("Level - Lobby Menu", Loaded(output));
        output = game.Play("set Voting.VoteInLobbyMenu true; truck; click headman; set Voting.VoteInTruck false; screen; depart");
        Assert.Contains("[Screen] No menu page", LastScreen(output));
        Assert.DoesNotContain("Vote closed", output);
        Assert.DoesNotContain("Level - Lobby", Loaded(output));
    }

    [Fact]
    public void AnonymousStatsPingEachRollAndAHeartbeatUnlessOff()
    {
        var output = game.Play(Fresh + "click headman; start; wait 5");
        Assert.Contains("[Debug  :MapVote++] Anonymous stats: {\"t\":\"vote\",\"players\":1,\"context\":\"lobby\",\"how\":\"vote\",\"winner\":\"Level - Manor\"", output);
        Assert.Contains("[Web request] POST https://mvpp-stats.example/v1/ping (application/json) {\"t\":\"vote\"", output);
        // The heartbeat is looked for in All, because the output of this Play is not kept.
        game.Play("lobby; wait 61");
        Assert.Contains("{\"t\":\"hb\",\"players\":1,", game.All.ToString());
        output = game.Play("set Privacy.ShareAnonymousStats false; lobby; start; wait 5");
        Assert.DoesNotContain("Anonymous stats", output);
        Assert.DoesNotContain("[Web request]", output);
    }

    [Fact]
    public void MainMenuDropsTheVoteAndThePlayedMaps()
    {
        var output = game.Play(Fresh + "set Voting.RecentMapsToSkip 3; set Voting.VoteInLobbyMenu false; set Voting.VoteInTruck false; start; truck; depart; " +
            "set Voting.VoteInLobbyMenu true; set Voting.VoteInTruck true; truck; click headman; mainmenu; truck; screen");
        // Up to the last mainmenu, with one map played and RecentMapsToSkip at 3, the skip is
        // reported; after it, it is not.
        var before = output[..output.LastIndexOf("> mainmenu", StringComparison.Ordinal)];
        Assert.Contains("Random draws skip recent maps", before);
        Assert.DoesNotContain("Random draws skip recent maps", output[before.Length..]);
        // The HEADMAN ballot cast before the main menu is gone from the next truck vote.
        Assert.Contains("  0/1 VOTED   ROLLS ON DEPARTURE", LastScreen(output));
    }

    [Fact]
    public void TruckVoteOpensOnArrivalUntilSkippedOrVoted()
    {
        // With lobby voting off, arriving in the truck opens the vote page by itself, with a SKIP
        // button.
        var output = game.Play(Fresh + "set Voting.VoteInLobbyMenu false; start; truck; screen");
        Assert.Contains("[Screen] Menu page: Menu Page MAP VOTE", output);
        Assert.Contains("  SKIP", LastScreen(output));
        Assert.Contains("[Screen] No menu page", LastScreen(game.Play("click skip; screen")));
        output = game.Play("depart; wait 5; truck; screen; click frost; screen");
        Assert.Contains("  SKIP", LastScreen(output[..output.LastIndexOf("> click", StringComparison.Ordinal)]));
        Assert.Contains("[Screen] No menu page", LastScreen(output));
        // With ShowVoteOnArrival off, the truck opens nothing until M, and the page M opens has no
        // SKIP.
        output = game.Play("set Voting.ShowVoteOnArrival false; depart; wait 5; truck; screen; key M; screen");
        Assert.Contains("[Screen] No menu page", LastScreen(output[..output.LastIndexOf("> key M", StringComparison.Ordinal)]));
        Assert.Contains("[Screen] Menu page: Menu Page MAP VOTE", LastScreen(output));
        Assert.DoesNotContain("  SKIP", LastScreen(output));
    }
}
