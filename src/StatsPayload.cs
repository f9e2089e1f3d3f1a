using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MapVote;

/// <summary>
/// What gets sent, and why none of it identifies anyone.
/// <list type="bullet">
/// <item>No Steam IDs, names or avatars.</item>
/// <item>No lobby codes.</item>
/// <item>No IP addresses.</item>
/// </list>
/// Strings are built by hand (it's flat data, and this keeps the plugin dependency-free).
/// </summary>
internal static class StatsPayload
{
    /// <summary>
    /// Ballots for Random are counted under this key.
    /// </summary>
    private const string RandomCode = VoteLogic.RandomChoice;

    /// <summary>The outcome of a vote: what was offered, what was won, and how. Offers count the ballots per offered map.</summary>
    public static Dictionary<string, object> Vote(string winner, bool truck, string? hostPick, IEnumerable<string> offered, IEnumerable<string> ballots, int players)
    {
        // Distinct keeps a repeated map from making ToDictionary throw. Offered maps start at 0,
        // so maps nobody chose still appear.
        var offers = offered.Distinct().ToDictionary(m => m, _ => 0);
        // Random is always listed, whether or not any ballot chose it.
        offers[RandomCode] = 0;
        foreach (var ballot in ballots)
            if (offers.ContainsKey(ballot)) offers[ballot]++;

        // "how": a host pick of Random gives "hostRandom", any other host pick gives "host".
        // Otherwise, with zero counted ballots it is "none", else "vote".
        return new Dictionary<string, object>
        {
            ["t"] = "vote",
            ["players"] = players,
            ["context"] = truck ? "truck" : "lobby",
            ["how"] = hostPick == RandomCode ? "hostRandom" : hostPick != null ? "host"
                : offers.Values.Sum() == 0 ? "none" : "vote",
            ["winner"] = winner,
            ["offers"] = offers, // count per map code, Random included; maps nobody was offered stay out
        };
    }

    /// <summary>Minimal JSON writer for the values used above. Strings need escaping: map codes come from mod data we don't control.</summary>
    public static string Json(object value) => value switch
    {
        string s => Quote(s),
        int i => i.ToString(CultureInfo.InvariantCulture),
        IDictionary<string, int> map => "{" + string.Join(",",
            map.Select(kv => Quote(kv.Key) + ":" + Json(kv.Value))) + "}",
        IDictionary<string, object> map => "{" + string.Join(",",
            map.Select(kv => Quote(kv.Key) + ":" + Json(kv.Value))) + "}",
        _ => throw new ArgumentException($"Can't write {value.GetType().Name} as JSON"),
    };

    private static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
            sb.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                < ' ' => $"\\u{(int)c:x4}",
                var plain => plain.ToString(),
            });
        return sb.Append('"').ToString();
    }
}
