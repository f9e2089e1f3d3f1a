// The stand-in game's start: `dotnet run --project stubs/Game [-- --vanilla]`, commands on standard input.
using System;
using System.Linq;

namespace Game;

public static class Program
{
    public static int Main(string[] args)
    {
        var game = new GameHost(vanilla: args.Contains("--vanilla"));
        game.Run(Console.In);
        return 0;
    }
}
