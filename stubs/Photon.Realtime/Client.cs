// Stand-in for Photon.Client: the connection protocol, the string-keyed property table and the peer's stats and network simulation settings (plain values).
using System.Collections;

namespace Photon.Client
{
    public enum ConnectionProtocol { Udp, Tcp, WebSocket, WebSocketSecure }

    /// <summary>Room and player properties; a missing key reads as null.</summary>
    public class PhotonHashtable : Hashtable { }

    public class PeerStats
    {
        /// <summary>Rooms live in this process, so a round trip takes no time.</summary>
        public int RoundtripTime { get; set; }
    }

    public class NetworkSimulationSet
    {
        public int IncomingLag { get; set; }
        public int OutgoingLag { get; set; }
        public int IncomingJitter { get; set; }
        public int OutgoingJitter { get; set; }
        public int IncomingLossPercentage { get; set; }
        public int OutgoingLossPercentage { get; set; }
    }
}
