// Stand-in for Photon (PUN 2 and Realtime): the room, its players and properties, and events.
// Offline, as in single player, there is no room and the one player is the master client.
using System;
using System.Collections.Generic;
using System.Linq;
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
        public static readonly SendOptions SendUnreliable = new() { Reliability = false };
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

        public Player? GetPlayer(int id) => Players.FirstOrDefault(p => p.ActorNumber == id);

        /// <summary>Merges the given properties into the room's.</summary>
        public virtual bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; internal set; } = new(1, "Player");
        public static Room? CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom is not null;
        public static bool IsMasterClient => !InRoom || CurrentRoom!.MasterClientId == LocalPlayer.ActorNumber;

        /// <summary>Events as they arrive, with the sender's actor number.</summary>
        public static event Action<EventData>? EventReceived;

        /// <summary>Offline, what is sent to the master client or to all arrives here at once; the others are nobody.</summary>
        public static bool RaiseEvent(byte eventCode, object? eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (options.Receivers != ReceiverGroup.Others)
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
