using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace MapVote;

/// <summary>
/// Anonymous shared stats. One ping per vote that actually decides a level, and a heartbeat
/// at most once per half hour while the host is in a run. Nothing identifies anyone
/// (no IDs, names, lobby codes or IPs); see StatsPayload.
/// </summary>
internal sealed class Stats : MonoBehaviour
{
    internal const string Endpoint = "https://mvpp-stats.example/v1/ping";

    /// <summary>The heartbeat fires at most once per slot.</summary>
    private const int SlotSeconds = 1800;

    private float _nextCheck;
    /// <summary>
    /// -1 matches no real slot, so the first in-game check always sends.
    /// </summary>
    private long _lastSlot = -1;

    private static Stats? _instance;

    private void Awake() => _instance = this;

    private void Update()
    {
        // The clock and game state are looked at no more than once a minute.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 60f;
        // Slots are fixed UTC half-hours: 3600 seconds since the epoch is slot 2, and 5399 is
        // still slot 2.
        var slot = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / SlotSeconds;
        // A slot spent outside a run isn't recorded, so a heartbeat can still go out later in that
        // same slot.
        if (slot == _lastSlot || !InGame()) return;
        _lastSlot = slot;
        Send(new Dictionary<string, object>
        {
            ["t"] = "hb",
            ["players"] = VoteSession.PlayerCount,
            ["mapsPerVote"] = Plugin.MapLimit,
            ["recentSkip"] = Plugin.RecentMapsToSkip.Value,
        });
    }

    /// <summary>Lobby, between levels, a level, the shop, or a round: never while the title menu is up.</summary>
    private static bool InGame() => VoteSession.IsHost && RunManager.instance && (
        SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel()
        || SemiFunc.RunIsShop() || SemiFunc.RunIsArena());

    /// <summary>The winner is only ever known on the host; that's the one who pings.</summary>
    internal static void Rolled(string? winner, VoteContext context, string? hostPick, IReadOnlyList<string> offered, IEnumerable<string> ballots)
    {
        // A roll with no winner, or one where no voting surface is up, sends nothing.
        if (winner != null && context != VoteContext.None)
            Send(StatsPayload.Vote(winner, context == VoteContext.Truck, hostPick, offered, ballots, VoteSession.PlayerCount));
    }

    private static void Send(Dictionary<string, object> ping)
    {
        // The component check also stops pings once the stats object is gone.
        if (!Plugin.ShareAnonymousStats.Value || !_instance)
            return;
        // Every ping, heartbeat or vote, carries the version and mode.
        ping["v"] = Plugin.Version;
        ping["mode"] = Plugin.Mode.Value.ToString();
        var body = StatsPayload.Json(ping);
        Plugin.Log.LogDebug($"Anonymous stats: {body}");
        try
        {
            var request = new UnityWebRequest(Endpoint, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 10,
            };
            request.SetRequestHeader("Content-Type", "application/json");
            // Dispose once the request has completed
            request.SendWebRequest().completed += _ => request.Dispose();
        }
        catch (Exception e)
        {
            // Nothing worth a user's attention, and no reason to risk their game to report it
            Plugin.Log.LogDebug($"Anonymous stats not sent: {e.Message}");
        }
    }
}
