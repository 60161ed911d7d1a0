// Stand-in for Photon Realtime's rooms and players: one shared Room object per room held in this process, seen by every client in it.
using System.Collections.Generic;
using Photon.Client;

namespace Photon.Realtime
{
    public class RoomInfo
    {
        public PhotonHashtable CustomProperties { get; } = new PhotonHashtable();
    }

    public class Room : RoomInfo
    {
        internal readonly string Key;
        internal int MaxPlayers, LastActor, MasterClientId;

        internal Room(string key, string name, int maxPlayers, bool open)
        {
            Key = key;
            Name = name;
            MaxPlayers = maxPlayers;
            IsOpen = open;
        }

        public string Name { get; }
        public bool IsOpen { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        /// <summary>
        /// Sets the properties only when every expected key still holds its expected value
        /// (compare-and-set); returns whether they were set.
        /// </summary>
        public bool SetCustomProperties(PhotonHashtable properties, PhotonHashtable expected = null)
        {
            lock (MatchmakingExtensions.Rooms)
            {
                if (expected != null)
                    foreach (var key in expected.Keys)
                        if (!Equals(CustomProperties[key], expected[key])) return false;
                foreach (var key in properties.Keys) CustomProperties[key] = properties[key];
                return true;
            }
        }
    }

    public class Player
    {
        readonly Room room;

        internal Player(Room room, int actorNumber)
        {
            this.room = room;
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
        /// <summary>Players are removed at once when they leave (no player time-to-live).</summary>
        public bool IsInactive => false;
        public bool IsMasterClient => room.MasterClientId == ActorNumber;
        public PhotonHashtable CustomProperties { get; } = new PhotonHashtable();

        public bool SetCustomProperties(PhotonHashtable properties)
        {
            lock (MatchmakingExtensions.Rooms)
                foreach (var key in properties.Keys) CustomProperties[key] = properties[key];
            return true;
        }
    }
}
