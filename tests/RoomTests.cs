/*
 * Runs end-to-end room tests. Each server and player is a separate process of the game program,
 * driven by commands typed into its standard input. The tests then poll the process output and its
 * printed screen until the expected lines appear. GameProcess gathers stdout and stderr into one
 * buffer under a lock. Send moves a mark to the end of that buffer, so WaitFor and ScreenShows
 * only look at text that arrived after the latest command. Serve has to run first because Join
 * needs the port it picks; InRoom keeps that order and disposes every process on the way out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Xunit;

namespace MapVote.Tests;

/// <summary>One run of the stand-in game, or its server, as its own process, driven through standard input.</summary>
sealed class GameProcess : IDisposable
{
    /// <summary>
    /// _output is written from the process's reader threads and read by the test thread, so every
    /// access goes through lock (_output).
    /// </summary>
    readonly Process _process;
    readonly StringBuilder _output = new();
    /// <summary>
    /// _mark is the index into _output where the text belonging to the latest Send begins.
    /// </summary>
    int _mark;

    public GameProcess(string args, string ready)
    {
        // The assembly path is quoted so that a base directory containing spaces stays a single
        // argument; redirecting the streams requires UseShellExecute to be false.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        _process = Process.Start(start)!;
        // Both streams feed the same buffer, so stderr lines interleave with stdout lines in
        // arrival order.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // _mark is still 0 here, so the whole output so far is searched; the constructor throws
        // TimeoutException if the ready text is missing after 30 seconds.
        WaitFor(ready);
    }

    public static GameProcess Serve(out int port)
    {
        // Binding port 0 lets the system choose a free loopback port; the listener is stopped
        // straight away so the server process can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new GameProcess($"--serve {port}", "[Server] Room open");
    }

    /// <summary>
    /// extra is appended after the name, e.g. "--vanilla"; Join returns only once the player
    /// reports loading the main menu level.
    /// </summary>
    public static GameProcess Join(int port, string name, string extra = "") =>
        new($"--join {port} --name {name} {extra}", "Loading level Level - Main Menu");

    /// <summary>
    /// Example: with 500 characters buffered and _mark at 420, Since holds the last 80.
    /// </summary>
    string Since { get { lock (_output) return _output.ToString()[_mark..]; } }

    public void Send(string commands)
    {
        // The mark is taken before any command is written, so no reply to these commands can fall
        // before it.
        lock (_output) _mark = _output.Length;
        // Several commands can go in one string joined by "; ", e.g. "screen; wait 0" writes two
        // input lines.
        foreach (var c in commands.Split("; ")) _process.StandardInput.WriteLine(c);
    }

    /// <summary>What came since the last command, once it holds the text.</summary>
    public string WaitFor(string text, int seconds = 30)
    {
        // Polls every 50 ms and returns everything since the mark, not just the matched text.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(50))
            if (Since.Contains(text)) return Since;
        throw new TimeoutException($"No \"{text}\" in:\n{Since}");
    }

    /// <summary>Looks at the screen until it shows every one of the lines.</summary>
    public string ScreenShows(params string[] lines)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(200))
        {
            // The screen dump counts as complete once "> wait 0" appears after it, which makes the
            // wait command an end marker.
            Send("screen; wait 0");
            var screen = WaitFor("> wait 0");
            // Lines are compared whole after trailing whitespace (including a carriage return) is
            // trimmed, so expected lines must match exactly, leading spaces included.
            var shown = screen.Split('\n').Select(l => l.TrimEnd()).ToArray();
            if (lines.All(shown.Contains)) return screen;
            // The deadline is checked only after a comparison, so at least one look always
            // happens, and each look may itself wait up to 30 seconds.
            if (DateTime.UtcNow > until) throw new TimeoutException($"Not all of [{string.Join(" / ", lines)}] in:\n{screen}");
        }
    }

    /// <summary>
    /// Unlike Since, All ignores the mark and returns the entire output of the run.
    /// </summary>
    public string All { get { lock (_output) return _output.ToString(); } }

    public void Quit()
    {
        _process.StandardInput.WriteLine("quit");
        // The process gets up to 10 seconds to exit on its own; Dispose then kills the whole
        // process tree if it is still running.
        _process.WaitForExit(10000);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so rooms and processes from different
/// tests don't overlap.
/// </summary>
[Collection("Game")]
public class RoomTests
{
    /// <summary>A room with its server, a host and one client, for the play given.</summary>
    static void InRoom(string hostExtra, Action<int, GameProcess, GameProcess, GameProcess> play)
    {
        // Using declarations dispose in reverse order, so the client goes first and the server
        // last.
        using var server = GameProcess.Serve(out var port);
        using var host = GameProcess.Join(port, "Host", hostExtra);
        using var client = GameProcess.Join(port, "Cli");
        // The port is handed on so the play can join further players to the same room.
        play(port, server, host, client);
    }

    [Fact]
    public void HostAndClientsVoteThroughTheRoom() => InRoom("", (port, server, host, client) =>
    {
        host.Send("lobby");
        client.ScreenShows("  0/2 VOTED   ROLLS WHEN THE HOST STARTS");
        client.Send("click headman");
        host.ScreenShows("  H  HEADMAN MANOR  CLI  1  100%", "  1/2 VOTED   ROLLS WHEN THE HOST STARTS", "  SHIFT-CLICK TO PICK FOR EVERYONE");
        client.ScreenShows("  H  HEADMAN MANOR  CLI  1  100%   [amber]");
        host.Send("click headman");
        client.ScreenShows("  H  HEADMAN MANOR  HOST CLI  2  100%   [amber]", "  2/2 VOTED   ROLLS WHEN THE HOST STARTS");
        host.Send("start");
        host.WaitFor("Loading voted map Level - Manor");
        client.WaitFor("Loading level Level - Manor");

        // Second round, in the truck: here the roll waits for departure instead of the host's
        // start.
        host.Send("truck");
        client.ScreenShows("  0/2 VOTED   ROLLS ON DEPARTURE");
        client.Send("click frost");
        host.ScreenShows("  1/2 VOTED   ROLLS ON DEPARTURE");
        // A player who joins mid-vote asks for it and gets it.
        using var late = GameProcess.Join(port, "Late");
        late.ScreenShows("  F  FROST STATION  CLI  1  100%", "  1/3 VOTED   ROLLS ON DEPARTURE");
        // A client who quits takes its ballot along; the host who quits hands the vote on.
        client.Quit();
        late.ScreenShows("  0/2 VOTED   ROLLS ON DEPARTURE");
        late.Send("click rust");
        host.ScreenShows("  1/2 VOTED   ROLLS ON DEPARTURE");
        host.Quit();
        // The server log confirms that the master role moved to Late before Late's board is
        // checked.
        server.WaitFor("Late is the master client now");
        late.ScreenShows("  YOU PICKED RUST HARBOR", "  1/1 VOTED");
        late.Send("depart");
        late.WaitFor("Loading voted map Level - Harbor");
        // Only the host pings the stats.
        Assert.Contains("Anonymous stats", host.All);
        Assert.DoesNotContain("Anonymous stats", client.All);
    });

    [Fact]
    public void ModesCountThreeVoters()
    {
        using var server = GameProcess.Serve(out var port);
        using var host = GameProcess.Join(port, "Host");
        using var one = GameProcess.Join(port, "One");
        using var two = GameProcess.Join(port, "Two");
        host.Send("lobby");
        one.ScreenShows("  0/3 VOTED   ROLLS WHEN THE HOST STARTS");
        two.ScreenShows("  0/3 VOTED   ROLLS WHEN THE HOST STARTS");
        host.Send("click headman");
        one.Send("click headman");
        two.Send("click wizard");
        host.ScreenShows("  H  HEADMAN MANOR  HOST ONE  2  67%   [amber]", "  W  WIZARD TOWER  TWO  1  33%");
        // Under the default mode the 2-to-1 split showed 67% and 33%; under Majority the leader
        // takes 100% and the other map drops its percentage.
        host.Send("set Voting.VoteMode Majority");
        two.ScreenShows("  H  HEADMAN MANOR  HOST ONE  2  100%", "  W  WIZARD TOWER  TWO  1   [amber]");
        // A second click on the same map withdraws One's ballot, leaving a 1-to-1 tie shown as 50%
        // each.
        one.Send("click headman");
        two.ScreenShows("  H  HEADMAN MANOR  HOST  1  50%", "  W  WIZARD TOWER  TWO  1  50%   [amber]");
        host.Send("start");
        var winner = host.WaitFor("Loading voted map");
        // With a tie either map may win, so both outcomes are accepted.
        Assert.True(winner.Contains("Loading voted map Level - Manor") || winner.Contains("Loading voted map Level - Wizard"), winner);
    }

    [Fact]
    public void ClientBoardNamesWhatIsWrongWithTheHost()
    {
        // First room: the host runs with --vanilla, the client's board explains why it can't vote,
        // and pressing R only plays the dud sound.
        InRoom("--vanilla", (_, _, host, client) =>
        {
            host.Send("lobby");
            client.WaitFor("Loading level Level - Lobby Menu");
            client.ScreenShows("  HOST DOESN'T HAVE MAPVOTE++", "  NEXT MAP IS RANDOM");
            client.Send("key R");
            client.WaitFor("[Sound] Dud click");
        });
        InRoom("", (port, _, host, client) =>
        {
            // Both commands go in one Send, so the vote is already off when the client loads the
            // lobby.
            host.Send("lobby; set Voting.VoteInLobbyMenu false");
            client.WaitFor("Loading level Level - Lobby Menu");
            client.ScreenShows("  HOST HAS TURNED THIS VOTE OFF", "  NEXT MAP IS RANDOM");
            host.Send("set Voting.VoteInLobbyMenu true");
            client.ScreenShows("  0/2 VOTED   ROLLS WHEN THE HOST STARTS");
            // Another protocol in the host's properties.
            using var room = new RoomConnection(port, "Tester");
            // An extra connection overwrites the room's version and protocol properties, and the
            // client then refuses to vote.
            room.Send("props", new Hashtable { ["MapVotePlusPlus.Version"] = "9.9.9", ["MapVotePlusPlus.Protocol"] = 2 });
            client.ScreenShows("  HOST HAS V9.9.9, YOU HAVE V1.3.0", "  MATCH VERSIONS TO VOTE");
            client.Send("key R");
            client.WaitFor("[Sound] Dud click");
        });
    }
}
