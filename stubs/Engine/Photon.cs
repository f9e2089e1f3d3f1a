// Stand-in for Photon (PUN 2 and Realtime): the room, its players and properties, and events.
// Offline, as in single player, there is no room and the one player is the master client. Online,
// the room is held by the stand-in server (stubs/Game --serve) on this machine's loopback.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object?>
    {
        public new object? this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object? CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public class Player(int actorNumber, string nickName)
    {
        public int ActorNumber { get; } = actorNumber;
        public string NickName { get; set; } = nickName;
    }

    public class Room(string name)
    {
        internal readonly List<Player> Players = new();
        public string Name { get; } = name;
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }
        public Hashtable CustomProperties { get; } = new();

        public IReadOnlyList<Player> PlayerList => Players;

        public Player? GetPlayer(int id) => Players.FirstOrDefault(p => p.ActorNumber == id);

        /// <summary>Merges the given properties into the room's, here at once and for every player through the server.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            Photon.Pun.PhotonNetwork.Connection?.Send("props", propertiesToSet);
            return true;
        }
    }

    /// <summary>The stand-in server's wire: each message a length, then tagged values.</summary>
    public static class Wire
    {
        public static void Send(Stream stream, params object?[] message)
        {
            var body = new MemoryStream();
            Write(new BinaryWriter(body), message);
            var frame = new BinaryWriter(stream);
            lock (stream)
            {
                frame.Write((int)body.Length);
                frame.Write(body.ToArray());
                frame.Flush();
            }
        }

        /// <summary>Null at the end of the stream.</summary>
        public static object?[]? Receive(Stream stream)
        {
            var reader = new BinaryReader(stream);
            try
            {
                var length = reader.ReadInt32();
                return (object?[])Read(new BinaryReader(new MemoryStream(reader.ReadBytes(length))))!;
            }
            catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException)
            {
                return null;
            }
        }

        static void Write(BinaryWriter w, object? value)
        {
            switch (value)
            {
                case null: w.Write((byte)0); break;
                case int i: w.Write((byte)1); w.Write(i); break;
                case float f: w.Write((byte)2); w.Write(f); break;
                case bool b: w.Write((byte)3); w.Write(b); break;
                case string s: w.Write((byte)4); w.Write(s); break;
                case byte b: w.Write((byte)5); w.Write(b); break;
                case int[] a: w.Write((byte)6); w.Write(a.Length); foreach (var i in a) w.Write(i); break;
                case string[] a: w.Write((byte)7); w.Write(a.Length); foreach (var s in a) w.Write(s); break;
                case object?[] a: w.Write((byte)8); w.Write(a.Length); foreach (var o in a) Write(w, o); break;
                case Hashtable h:
                    w.Write((byte)9);
                    w.Write(h.Count);
                    foreach (var kv in h) { Write(w, kv.Key); Write(w, kv.Value); }
                    break;
                default: throw new ArgumentException($"Photon can't send a {value.GetType().Name}");
            }
        }

        static object? Read(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadInt32();
                case 2: return r.ReadSingle();
                case 3: return r.ReadBoolean();
                case 4: return r.ReadString();
                case 5: return r.ReadByte();
                case 6: return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray();
                case 7: return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray();
                case 8: return Enumerable.Range(0, r.ReadInt32()).Select(_ => Read(r)).ToArray();
                default:
                    var h = new Hashtable();
                    for (int i = 0, n = r.ReadInt32(); i < n; i++) h[Read(r)!] = Read(r);
                    return h;
            }
        }
    }

    /// <summary>One player's link to the stand-in server's room. What arrives waits until the game dispatches it.</summary>
    public sealed class RoomConnection : IDisposable
    {
        readonly TcpClient _tcp = new();
        readonly NetworkStream _stream;
        readonly ConcurrentQueue<object?[]> _inbox = new();

        /// <summary>Joins the room on 127.0.0.1:port, and returns once the room has answered.</summary>
        public RoomConnection(int port, string nickName)
        {
            _tcp.Connect("127.0.0.1", port);
            _stream = _tcp.GetStream();
            Send("join", nickName);
            var joined = Wire.Receive(_stream) ?? throw new IOException("The room closed");
            Actor = (int)joined[1]!;
            Room = new Room((string)joined[2]!);
            Apply(Wire.Receive(_stream) ?? throw new IOException("The room closed"));
            new Thread(() =>
            {
                for (object?[]? m; (m = Wire.Receive(_stream)) != null;) _inbox.Enqueue(m);
                _inbox.Enqueue(["closed"]);
            }) { IsBackground = true }.Start();
        }

        public int Actor { get; }
        public Room Room { get; }
        public bool Closed { get; private set; }

        public void Send(params object?[] message)
        {
            if (!Closed) Wire.Send(_stream, message);
        }

        /// <summary>Applies what arrived: the room's players, master and properties, and events for the handler.</summary>
        public void Dispatch(Action<EventData> onEvent)
        {
            while (_inbox.TryDequeue(out var m))
            {
                if ((string)m[0]! == "event") onEvent(new EventData { Code = (byte)m[1]!, Sender = (int)m[2]!, CustomData = m[3] });
                else Apply(m);
            }
        }

        void Apply(object?[] m)
        {
            if ((string)m[0]! == "closed") { Closed = true; return; }
            var actors = (int[])m[1]!;
            var names = (string[])m[2]!;
            Room.Players.Clear();
            Room.Players.AddRange(actors.Select((a, i) => new Player(a, names[i])));
            Room.MasterClientId = (int)m[3]!;
            Room.CustomProperties.Clear();
            foreach (var kv in (Hashtable)m[4]!) Room.CustomProperties[kv.Key] = kv.Value;
        }

        public void Dispose()
        {
            Closed = true;
            _tcp.Close();
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; internal set; } = new(1, "Player");
        public static Room? CurrentRoom => Connection is { Closed: false } c ? c.Room : null;
        public static bool InRoom => CurrentRoom is not null;
        public static bool IsMasterClient => !InRoom || CurrentRoom!.MasterClientId == LocalPlayer.ActorNumber;
        internal static RoomConnection? Connection;

        /// <summary>Joins the stand-in server's room on this machine's loopback.</summary>
        public static void ConnectToRoom(int port, string nickName)
        {
            Connection = new RoomConnection(port, nickName);
            LocalPlayer = new Player(Connection.Actor, nickName);
        }

        public static void Disconnect()
        {
            Connection?.Dispose();
            Connection = null;
        }

        /// <summary>Once a frame, as PUN's handler does: the room's changes and the events that arrived.</summary>
        public static void DispatchIncomingCommands() => Connection?.Dispatch(Receive);

        /// <summary>Events as they arrive, with the sender's actor number.</summary>
        public static event Action<EventData>? EventReceived;

        /// <summary>In a room the server hands it on; offline, what is sent to the master client or to all arrives
        /// here at once, and the others are nobody.</summary>
        public static bool RaiseEvent(byte eventCode, object? eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (InRoom) Connection!.Send("event", eventCode, (int)options.Receivers, eventContent);
            else if (options.Receivers != ReceiverGroup.Others)
                Receive(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }

        internal static void Receive(EventData e) => EventReceived?.Invoke(e);
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
    }
}
