/*
 * Connects a Photon Realtime client to a hidden four-player room and keeps the party's state in
 * room and player custom properties. Open either creates a room under a random eight-character
 * name or joins the room named by a code, then writes the local profile. The room phase moves from
 * forming to loading when the host's Launch closes the room, and then to playing, which the host's
 * Tick sets once every player has called MarkLoaded. Both phase changes are conditional writes
 * that expect the previous phase. Tick must be called regularly to service the client, and
 * TakeClient hands the connection off so this object stops using it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Photon.Client;
using Photon.Realtime;
using Quantum;
using UnityEngine;

namespace RaccoonHeist {
  // Private matchmaking room for up to four players. The room is invisible and never
  // advertised: its region-prefixed code is the only way to find or join it.
  public sealed class HeistPartyLobby {
    const string PhaseKey = "menu.phase";
    const string ReadyKey = "menu.ready";
    const string ColorKey = "menu.color";
    const string NameKey = "menu.name";
    const string CleanKey = "menu.clean";
    const string LoadedKey = "menu.loaded";
    const string PrimaryKey = "menu.primary";
    const string SecondaryKey = "menu.secondary";
    /// <summary>
    /// Exists only while Open runs; its 40-second timeout, Cancel and Leave can each end the
    /// connection attempt.
    /// </summary>
    CancellationTokenSource cancellation;
    /// <summary>
    /// Hold whether the host's conditional phase write was sent, so the host does not send it
    /// again.
    /// </summary>
    bool launchRequested, playRequested;
    public RealtimeClient Client { get; private set; }
    public bool Busy { get; private set; }
    public string Error { get; private set; }
    public bool Connected => Client?.InRoom == true;
    public bool Host => Connected && Client.LocalPlayer.IsMasterClient;
    public string Code => Connected ? $"{Client.CurrentRegion.ToUpperInvariant()}-{Client.CurrentRoom.Name}" : "";
    /// <summary>
    /// A room with no phase property reads as playing, so the profile and ready calls still accept
    /// it.
    /// </summary>
    public string Phase => Connected ? Client.CurrentRoom.CustomProperties[PhaseKey] as string ?? "playing" : "";
    /// <summary>
    /// Inactive players are dropped and the rest are sorted by actor number, so every client lists
    /// the party in the same order.
    /// </summary>
    public Player[] Players => Connected
      ? Client.CurrentRoom.Players.Values.Where(p => !p.IsInactive).OrderBy(p => p.ActorNumber).ToArray()
      : Array.Empty<Player>();
    public bool LocalReady => Connected && Ready(Client.LocalPlayer);
    /// <summary>
    /// An empty party is never considered ready or loaded.
    /// </summary>
    public bool EveryoneReady => Connected && Players.Length != 0 && Players.All(Ready);
    public bool EveryoneLoaded => Connected && Players.Length != 0 && Players.All(p => Flag(p, LoadedKey));

    /// <summary>
    /// The content string becomes part of the Photon AppVersion, so matchmaking keeps clients with
    /// different content apart.
    /// </summary>
    public static string Version(string content) => "heist-q3013-menu2-" + content;
    /// <summary>
    /// True only for a stored bool true; a missing key or a value of another type reads as false.
    /// </summary>
    static bool Flag(Player player, string key) => player?.CustomProperties[key] is bool b && b;
    public static bool Ready(Player player) => Flag(player, ReadyKey);
    public static bool Clean(Player player) => Flag(player, CleanKey);
    public static string Name(Player player) => HeistAppearance.SafeName(player.CustomProperties[NameKey] as string);
    /// <summary>
    /// Values from other clients are clamped into 0..7, so 9 becomes 7; a missing or non-int value
    /// gives 0.
    /// </summary>
    public static int Color(Player player) => player.CustomProperties[ColorKey] is int value
      ? Math.Clamp(value, 0, 7)
      : 0;
    public static int Primary(Player player) => player.CustomProperties[PrimaryKey] is int value
      ? HeistAppearance.ValidateColor(value)
      : 0;
    public static int Secondary(Player player) => player.CustomProperties[SecondaryKey] is int value
      ? HeistAppearance.ValidateColor(value)
      : 0;

    public async Task Open(PhotonServerSettings settings, string content, string code, string name, int color, bool clean,
                           int primary = 0, int secondary = 0) {
      // Ignored while a connection attempt is running or a client is already held; call Leave or
      // TakeClient first.
      if (Busy || Client != null) return;
      Busy = true;
      Error = null;
      launchRequested = playRequested = false;
      cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(40));
      // Created outside the try so that the catch can disconnect it if connecting fails.
      RealtimeClient pending = new(ConnectionProtocol.Udp);
      try {
        if (settings == null || string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("Menu connection settings or baked world are missing.");
        bool joining = !string.IsNullOrWhiteSpace(code);
        string region = "";
        // Joining takes the room and region from the code; creating uses the first eight hex
        // digits of a new GUID in upper case, such as A1B2C3D4.
        string room = joining ? HeistSession.ParseCode(code, out region) : Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        AppSettings app = new(settings.AppSettings) {
          AppVersion = Version(content),
          FixedRegion = region,
          Protocol = ConnectionProtocol.Udp
        };
        pending.NickName = HeistAppearance.SafeName(name);
        // Client is assigned only on success, so Connected stays false during the attempt. The
        // room is hidden and gives departed players no rejoin time. It is dropped when empty. Only
        // the creator sets the initial forming phase, and joiners cannot create a room.
        Client = await MatchmakingExtensions.ConnectToRoomAsync(new MatchmakingArguments {
          NetworkClient = pending,
          PhotonSettings = app,
          RoomName = room,
          MaxPlayers = 4,
          CanOnlyJoin = joining,
          IsRoomVisible = false,
          IsRoomOpen = true,
          PlayerTtlInSeconds = 0,
          EmptyRoomTtlInSeconds = 0,
          EnableCrc = true,
          PluginName = "QuantumPlugin",
          AuthValues = new AuthenticationValues(Guid.NewGuid().ToString("N")),
          CustomProperties = joining ? null : new PhotonHashtable { [PhaseKey] = "forming" },
          AsyncConfig = new AsyncConfig {
            TaskFactory = AsyncConfig.CreateUnityTaskFactory(),
            CancellationToken = cancellation.Token
          }
        });
        // A timeout that fires just as the connection completes is still treated as a failure.
        cancellation.Token.ThrowIfCancellationRequested();
        SetProfile(name, color, clean, primary, secondary);
      } catch (Exception error) {
        // Failures are reported through Error instead of being thrown, and the pending client is
        // disconnected with any error from that ignored.
        Error = error is OperationCanceledException
          ? "Connection cancelled or timed out."
          : "Could not connect. Check the full code, available slots and matching game versions. " + error.Message;
        Client = null;
        try { await pending.DisconnectAsync(); } catch { }
      } finally {
        cancellation.Dispose();
        cancellation = null;
        Busy = false;
      }
    }

    public void Tick() {
      // Does nothing while connecting or leaving, or after the client has been handed off.
      if (Busy || Client == null) return;
      Client.Service();
      // Error is set but the client is kept, so the caller decides whether to leave.
      if (!Client.IsConnected) Error = "Connection lost. Return and create or join a lobby again.";
      // Only the host advances to playing; playRequested stays false if the send failed, so the
      // next Tick retries.
      if (Host && Phase == "loading" && EveryoneLoaded && !playRequested) {
        // The expected-properties table makes the change apply only while the room is still
        // loading.
        playRequested = Client.CurrentRoom.SetCustomProperties(new PhotonHashtable { [PhaseKey] = "playing" },
                                                              new PhotonHashtable { [PhaseKey] = "loading" });
      }
    }

    public void SetProfile(string name, int color, bool clean, int primary = 0, int secondary = 0) {
      // Refused while the local player is ready or while the room is loading; every accepted write
      // also clears the ready and loaded flags.
      if (!(Connected && (Phase == "forming" || Phase == "playing")) || LocalReady) return;
      Client.LocalPlayer.SetCustomProperties(new PhotonHashtable {
        [NameKey] = HeistAppearance.SafeName(name),
        [ColorKey] = Math.Clamp(color, 0, 7),
        [PrimaryKey] = HeistAppearance.ValidateColor(primary),
        [SecondaryKey] = HeistAppearance.ValidateColor(secondary),
        [CleanKey] = clean,
        [ReadyKey] = false,
        [LoadedKey] = false
      });
    }

    public void SetReady(bool value) {
      // Ready can be toggled in the forming or playing phase but not while loading.
      if (Connected && (Phase == "forming" || Phase == "playing"))
        Client.LocalPlayer.SetCustomProperties(new PhotonHashtable { [ReadyKey] = value });
    }

    public void Launch() {
      // Requires the host, the forming phase and every listed player ready; launchRequested blocks
      // repeat sends.
      if (!Host || Phase != "forming" || !EveryoneReady || launchRequested) return;
      // Closing the room first stops new players from joining after the ready check.
      Client.CurrentRoom.IsOpen = false;
      launchRequested = Client.CurrentRoom.SetCustomProperties(new PhotonHashtable { [PhaseKey] = "loading" },
                                                              new PhotonHashtable { [PhaseKey] = "forming" });
    }

    public void MarkLoaded() {
      if (Connected) Client.LocalPlayer.SetCustomProperties(new PhotonHashtable { [LoadedKey] = true });
    }

    /// <summary>
    /// Transfers ownership: afterwards Tick, Leave and the properties above see no client, and the
    /// caller must service and disconnect it.
    /// </summary>
    public RealtimeClient TakeClient() {
      RealtimeClient result = Client;
      Client = null;
      return result;
    }

    public async Task Leave() {
      // While Open is running, the attempt is cancelled instead, and Open's catch disconnects the
      // pending client.
      if (Busy) {
        cancellation?.Cancel();
        return;
      }
      RealtimeClient client = Client;
      // Cleared before awaiting so that Tick stops servicing a client that is shutting down.
      Client = null;
      if (client != null) {
        Busy = true;
        try { await client.DisconnectAsync(); }
        finally { Busy = false; }
      }
    }

    /// <summary>
    /// Only affects a running Open; at other times there is no token to cancel.
    /// </summary>
    public void Cancel() => cancellation?.Cancel();
  }
}
