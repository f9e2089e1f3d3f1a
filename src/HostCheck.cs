/*
 * Works out whether the room's host can run this client's map vote. The master client publishes
 * its actor number, mod version, protocol and which votes it allows as room custom properties.
 * Other clients read these back in Update and turn them into a HostSupport and a two-line Problem
 * message. Asked and Heard time the host's answer to a vote request, and Forget clears every piece
 * of this state.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MapVote;

/// <summary>
/// What the host can do for this client's vote. Ok, the default, means nothing stands in the way.
/// </summary>
internal enum HostSupport { Ok, Missing, SwitchedOff, Mismatch, NoReply }

internal static class HostCheck
{
    /// <summary>
    /// Changes only through Set, so Update and Forget can report whether it moved.
    /// </summary>
    public static HostSupport Support { get; private set; }
    public static string? HostVersion { get; private set; }
    public static (string Line1, string Line2)? Problem { get; private set; }

    public const int Protocol = 1;
    /// <summary>
    /// How long after Asked a missing reply counts as a problem.
    /// </summary>
    private const float ReplySeconds = 8f;
    private const string HostKey = "MapVotePlusPlus.Host";
    private const string VersionKey = "MapVotePlusPlus.Version";
    private const string ProtocolKey = "MapVotePlusPlus.Protocol";
    private const string LobbyKey = "MapVotePlusPlus.Lobby";
    private const string TruckKey = "MapVotePlusPlus.Truck";

    /// <summary>
    /// Negative means nothing has been asked yet, so the wait can never run out.
    /// </summary>
    private static float _askedAt = -1f;
    private static bool _heard;
    private static string? _loggedVersion;
    /// <summary>
    /// Last room, actor and vote switches written, so properties are only sent again when one of
    /// them changes.
    /// </summary>
    private static (string, int, bool, bool)? _published;

    public static void Asked() => _askedAt = Time.unscaledTime;
    public static void Heard() => _heard = true;

    public static bool Forget()
    {
        _heard = false;
        _askedAt = -1f;
        _published = null;
        HostVersion = null;
        _loggedVersion = null;
        return Set(HostSupport.Ok);
    }

    public static bool Update(VoteContext context, bool isHost)
    {
        // A host always reports Ok for itself.
        if (isHost) Publish();
        return Set(isHost ? HostSupport.Ok : Check(context));
    }

    private static void Publish()
    {
        var room = PhotonNetwork.CurrentRoom;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || room is null) return;

        var actor = PhotonNetwork.LocalPlayer.ActorNumber;
        var lobby = Plugin.VoteInLobbyMenu.Value;
        var truck = Plugin.VoteInTruck.Value;
        var state = (room.Name, actor, lobby, truck);
        if (_published == state) return;
        _published = state;

        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
        {
            [HostKey] = actor,
            [VersionKey] = Plugin.Version,
            [ProtocolKey] = Protocol,
            [LobbyKey] = lobby,
            [TruckKey] = truck,
        });
    }

    private static HostSupport Check(VoteContext context)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room is null) return HostSupport.Ok;

        var props = room.CustomProperties;
        // The published actor must still be the master client, so properties left by an earlier
        // host read as no host support.
        var fromHost = Get(props, HostKey) is int host && host == room.MasterClientId;
        HostVersion = fromHost ? Get(props, VersionKey) as string : null;
        // For example, if the request was asked at 10 s, the wait is over once the clock passes 18
        // s.
        var waitOver = _askedAt >= 0f && Time.unscaledTime - _askedAt > ReplySeconds;

        if (!fromHost)
            return context != VoteContext.None && !_heard && waitOver ? HostSupport.Missing : HostSupport.Ok;

        // Different versions can agree: answer the rest and only refuse what they can't vote for.
        if (Get(props, ProtocolKey) is not int protocol || protocol != Protocol) return HostSupport.Mismatch;

        // Each differing host version is logged once, not on every update.
        if (HostVersion != Plugin.Version && HostVersion != _loggedVersion)
        {
            _loggedVersion = HostVersion;
            Plugin.Log.LogInfo($"Host runs MapVote++ {HostVersion}, you have {Plugin.Version}. They can still vote together.");
        }

        if (context == VoteContext.None) return HostSupport.Ok;
        var flag = Get(props, context == VoteContext.Truck ? TruckKey : LobbyKey);
        // A missing or non-bool switch counts as off. With the switch on, only an unanswered
        // request past the wait becomes NoReply.
        return flag is not bool on || !on ? HostSupport.SwitchedOff :
            !_heard && waitOver ? HostSupport.NoReply : HostSupport.Ok;
    }

    private static object? Get(ExitGames.Client.Photon.Hashtable props, string key) =>
        props.ContainsKey(key) ? props[key] : null;

    private static bool Set(HostSupport support)
    {
        // Repeating the current state does nothing, so the warning is logged once per change.
        if (support == Support) return false;
        Support = support;
        Problem = support switch
        {
            HostSupport.Missing => ("HOST DOESN'T HAVE MAPVOTE++", "NEXT MAP IS RANDOM"),
            HostSupport.SwitchedOff => ("HOST HAS TURNED THIS VOTE OFF", "NEXT MAP IS RANDOM"),
            HostSupport.Mismatch => ($"HOST HAS V{HostVersion ?? "?"}, YOU HAVE V{Plugin.Version}", "MATCH VERSIONS TO VOTE"),
            HostSupport.NoReply => ("NO REPLY FROM THE HOST'S VOTE", "MATCH THE HOST'S MOD LIST"),
            _ => null,
        };
        if (Problem is { } p) Plugin.Log.LogWarning($"Can't vote: {p.Line1.ToLowerInvariant()}");
        return true;
    }
}
