// Stand-in for Photon Realtime's settings and matchmaking (ConnectToRoomAsync): creates or joins rooms held in this process; it calls no address.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Photon.Client;

namespace Photon.Realtime
{
    public class AppSettings
    {
        public AppSettings() { }

        public AppSettings(AppSettings other)
        {
            if (other == null) return;
            AppVersion = other.AppVersion;
            FixedRegion = other.FixedRegion;
            Protocol = other.Protocol;
        }

        public string AppVersion { get; set; }
        public string FixedRegion { get; set; }
        public ConnectionProtocol Protocol { get; set; }
    }

    public class AuthenticationValues
    {
        public AuthenticationValues(string userId) { }
    }

    public class AsyncConfig
    {
        public TaskFactory TaskFactory { get; set; }
        public CancellationToken CancellationToken { get; set; }

        /// <summary>Continuations run on the calling (main) thread's context when it has one.</summary>
        public static TaskFactory CreateUnityTaskFactory() => new TaskFactory(SynchronizationContext.Current != null
            ? TaskScheduler.FromCurrentSynchronizationContext()
            : TaskScheduler.Default);
    }

    public class MatchmakingArguments
    {
        public RealtimeClient NetworkClient { get; set; }
        public AppSettings PhotonSettings { get; set; }
        public string RoomName { get; set; }
        public int MaxPlayers { get; set; }
        public bool CanOnlyJoin { get; set; }
        public bool IsRoomVisible { get; set; }
        public bool IsRoomOpen { get; set; } = true;
        public int PlayerTtlInSeconds { get; set; }
        public int EmptyRoomTtlInSeconds { get; set; }
        public bool EnableCrc { get; set; }
        public string PluginName { get; set; }
        public AuthenticationValues AuthValues { get; set; }
        public PhotonHashtable CustomProperties { get; set; }
        public AsyncConfig AsyncConfig { get; set; }
    }

    public static class MatchmakingExtensions
    {
        /// <summary>Rooms of this process by app version, region and name (lock it to change rooms or players).</summary>
        internal static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();

        /// <summary>The only region this stand-in serves when none is fixed.</summary>
        public const string BestRegion = "local";

        /// <summary>
        /// Connects and joins the named room, creating it unless CanOnlyJoin. Fails with an
        /// exception when the room does not exist, is full or is closed, and with
        /// OperationCanceledException when the token is cancelled.
        /// </summary>
        public static async Task<RealtimeClient> ConnectToRoomAsync(MatchmakingArguments arguments)
        {
            var settings = arguments.PhotonSettings ?? new AppSettings();
            var client = arguments.NetworkClient ?? new RealtimeClient(settings.Protocol);
            var token = arguments.AsyncConfig?.CancellationToken ?? CancellationToken.None;
            token.ThrowIfCancellationRequested();
            // Connecting takes one turn of the caller's loop, so a cancel can still arrive.
            await Task.Yield();
            token.ThrowIfCancellationRequested();
            string region = string.IsNullOrEmpty(settings.FixedRegion) ? BestRegion : settings.FixedRegion.ToLowerInvariant();
            string key = settings.AppVersion + "/" + region + "/" + arguments.RoomName;
            lock (Rooms)
            {
                if (Rooms.TryGetValue(key, out var room))
                {
                    if (!room.IsOpen) throw new InvalidOperationException("The room is closed.");
                    if (room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers) throw new InvalidOperationException("The room is full.");
                }
                else
                {
                    if (arguments.CanOnlyJoin || string.IsNullOrEmpty(arguments.RoomName)) throw new InvalidOperationException("The room does not exist.");
                    room = new Room(key, arguments.RoomName, arguments.MaxPlayers, arguments.IsRoomOpen);
                    if (arguments.CustomProperties != null) room.SetCustomProperties(arguments.CustomProperties);
                    Rooms.Add(key, room);
                }
                var player = new Player(room, ++room.LastActor);
                if (room.Players.Count == 0) room.MasterClientId = player.ActorNumber;
                room.Players.Add(player.ActorNumber, player);
                client.CurrentRegion = region;
                client.CurrentRoom = room;
                client.LocalPlayer = player;
                client.IsConnected = true;
            }
            return client;
        }
    }
}
