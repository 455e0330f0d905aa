using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

// Stand-in for Photon Realtime (the game's network server): the players of a room and the room's
// custom properties, all held in this process.
namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }
    public enum ClientState { PeerCreated, Joining, Joined, Leaving, Disconnecting, Disconnected }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; internal set; }
        public string UserId { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient == this;

        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
            UserId = "user-" + actorNumber;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class RoomInfo
    {
        public string Name { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public int MaxPlayers { get; set; } = 4;
    }

    public class Room : RoomInfo
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id, bool findMaster = false) => Players.TryGetValue(id, out Player p) ? p : findMaster ? Pun.PhotonNetwork.MasterClient : null;

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }
}

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's key-value table.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}
