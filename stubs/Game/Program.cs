// The stand-in game's start: `dotnet run --project stubs/Game [-- --vanilla] [--serve PORT | --join PORT --name NAME]`,
// commands on standard input.
using System;

namespace Game;

public static class Program
{
    public static int Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (Option("--serve") is { } serve)
        {
            Server.Serve(int.Parse(serve));
            return 0;
        }
        var join = Option("--join");
        var game = new GameHost(Array.IndexOf(args, "--vanilla") >= 0, Option("--name") ?? "Player", join is null ? null : int.Parse(join));
        game.Run(Console.In);
        return 0;
    }
}
