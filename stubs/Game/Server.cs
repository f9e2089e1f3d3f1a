// The stand-in for Photon's server: one room on 127.0.0.1:PORT. The first to join is the master client;
// when the master leaves, the player who has been there longest takes over.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Game;

public sealed class Server
{
    sealed record Member(int Actor, string Name, NetworkStream Stream);

    readonly object _lock = new();
    readonly List<Member> _members = new();
    readonly Hashtable _properties = new();
    readonly string _name;
    int _master, _nextActor = 1;

    Server(int port) => _name = $"127.0.0.1:{port}";

    public static void Serve(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new Server(port);
        Console.WriteLine($"[Server] Room open on {server._name}");
        while (true)
        {
            var tcp = listener.AcceptTcpClient();
            new Thread(() => server.Serve(tcp)) { IsBackground = true }.Start();
        }
    }

    void Serve(TcpClient tcp)
    {
        var stream = tcp.GetStream();
        Member? me = null;
        for (object?[]? m; (m = Wire.Receive(stream)) != null;)
            lock (_lock)
            {
                switch ((string)m[0]!)
                {
                    case "join":
                        me = new Member(_nextActor++, (string)m[1]!, stream);
                        _members.Add(me);
                        if (_members.Count == 1) _master = me.Actor;
                        Console.WriteLine($"[Server] {me.Name} joined as actor {me.Actor}");
                        Wire.Send(stream, "joined", me.Actor, _name);
                        SendRoom();
                        break;
                    case "event" when me != null:
                        var to = (ReceiverGroup)(int)m[2]!;
                        foreach (var member in _members.Where(p => to == ReceiverGroup.All || (to == ReceiverGroup.Others ? p != me : p.Actor == _master)))
                            Send(member, "event", m[1], me.Actor, m[3]);
                        break;
                    case "props" when me != null:
                        // Each key is stored even when its value is null; Photon's server instead
                        // removes a room property that is set to null.
                        foreach (var kv in (Hashtable)m[1]!) _properties[kv.Key] = kv.Value;
                        SendRoom();
                        break;
                }
            }
        lock (_lock)
        {
            if (me == null || !_members.Remove(me)) return;
            Console.WriteLine($"[Server] {me.Name} left");
            if (me.Actor == _master && _members.Count > 0)
            {
                _master = _members[0].Actor;
                Console.WriteLine($"[Server] {_members[0].Name} is the master client now");
            }
            SendRoom();
        }
    }

    /// <summary>Every player gets the room as it now stands.</summary>
    void SendRoom()
    {
        foreach (var member in _members)
            Send(member, "room", _members.Select(p => p.Actor).ToArray(), _members.Select(p => p.Name).ToArray(), _master, _properties);
    }

    /// <summary>A player whose link has gone is dropped when its own reader ends.</summary>
    static void Send(Member member, params object?[] message)
    {
        try { Wire.Send(member.Stream, message); }
        catch (Exception e) when (e is System.IO.IOException or ObjectDisposedException) { }
    }
}
