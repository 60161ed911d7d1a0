// Stand-in for Photon Realtime's RealtimeClient and its peer: a client of the rooms held in this process; it calls no address.
using System.Threading.Tasks;
using Photon.Client;

namespace Photon.Realtime
{
    public class RealtimePeer
    {
        public PeerStats Stats { get; } = new PeerStats();
        public NetworkSimulationSet NetworkSimulationSettings { get; } = new NetworkSimulationSet();
        public bool IsSimulationEnabled { get; set; }
    }

    public class RealtimeClient
    {
        public RealtimeClient(ConnectionProtocol protocol) { }

        public string NickName { get; set; }
        public RealtimePeer RealtimePeer { get; } = new RealtimePeer();
        public bool IsConnected { get; internal set; }
        public bool InRoom => IsConnected && CurrentRoom != null;
        public Player LocalPlayer { get; internal set; }
        public Room CurrentRoom { get; internal set; }
        public string CurrentRegion { get; internal set; }

        /// <summary>Room and player changes take effect at once in this process, so there is nothing to dispatch.</summary>
        public void Service() { }

        /// <summary>Leaves the room (the lowest remaining actor becomes master; an empty room is removed) and disconnects.</summary>
        public Task DisconnectAsync()
        {
            lock (MatchmakingExtensions.Rooms)
            {
                var room = CurrentRoom;
                if (room != null && LocalPlayer != null && room.Players.Remove(LocalPlayer.ActorNumber))
                {
                    if (room.Players.Count == 0) MatchmakingExtensions.Rooms.Remove(room.Key);
                    else if (room.MasterClientId == LocalPlayer.ActorNumber)
                    {
                        int next = int.MaxValue;
                        foreach (var actor in room.Players.Keys) if (actor < next) next = actor;
                        room.MasterClientId = next;
                    }
                }
                CurrentRoom = null;
                IsConnected = false;
            }
            return Task.CompletedTask;
        }
    }
}
