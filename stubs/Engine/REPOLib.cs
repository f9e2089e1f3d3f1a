// Stand-in for REPOLib: the game's levels and named network events carried over Photon.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib.Modules;

public static class Levels
{
    /// <summary>The game's levels, as the run manager lists them.</summary>
    public static IReadOnlyList<Level> AllLevels => RunManager.instance ? RunManager.instance.levels : Array.Empty<Level>();
}

public static class NetworkingEvents
{
    public static readonly RaiseEventOptions RaiseMasterClient = new() { Receivers = ReceiverGroup.MasterClient };
    public static readonly RaiseEventOptions RaiseOthers = new() { Receivers = ReceiverGroup.Others };
}

/// <summary>Each event takes the next code, so every player that registers the same events in the same order agrees.</summary>
public sealed class NetworkedEvent
{
    static byte _nextCode = 1;
    readonly Action<EventData> _handler;

    public NetworkedEvent(string name, Action<EventData> eventAction)
    {
        Name = name;
        EventCode = _nextCode++;
        _handler = eventAction;
        PhotonNetwork.EventReceived += e => { if (e.Code == EventCode) _handler(e); };
    }

    public string Name { get; }
    public byte EventCode { get; }

    public void RaiseEvent(object? eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions) =>
        PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendingOptions);
}
