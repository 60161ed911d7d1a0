using Photon.Client;
using Photon.Deterministic;
using Photon.Realtime;
using Quantum;
using System;
using System.Threading;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;

namespace RaccoonHeist {
  public sealed partial class HeistSession {
    /// <summary>
    /// Starts a solo run, or an online run in a new room, a joined room or the room the party
    /// lobby handed over. Failure or cancel is never thrown: Runner and Client end null and
    /// Status says why.
    /// </summary>
    async Task ConnectInternal(bool online, bool joining, string code, string fixedRegion, RealtimeClient lobbyClient) {
      // A second connect is ignored while one is running or a session exists.
      if (Busy || Runner != null) return;
      Busy = true;
      connectionCancellation = new CancellationTokenSource();
      var token = connectionCancellation.Token;
      Status = !online ? "Starting a solo heist…" : lobbyClient != null ? "Joining your crew…" : joining ? "Joining the heist…" : "Creating an online heist…";
      ClearInput();
      // The lobby's client belongs to the session from here on, so a failure below disconnects it.
      Client = lobbyClient;
      try {
        // Preparing checks the bake. The frontend has already prepared; the in-scene menu and the
        // smoke test have not.
        if (!frontendPrepared) await PrepareFrontendAsync(token);
        if (online && lobbyClient == null) {
          string region = fixedRegion;
          // A joiner takes the room and region from the code (a typed code when none is given); a
          // new room gets eight upper-case hex digits from a fresh GUID, as lobby rooms do.
          string room = joining ? ParseCode(code ?? joinCode, out region) : Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
          Client = new RealtimeClient(ConnectionProtocol.Udp) { NickName = HeistAppearance.SafeName(nickname) };
          await MatchmakingExtensions.ConnectToRoomAsync(new MatchmakingArguments {
            NetworkClient = Client,
            // Lobby rooms use the same version, so lobby and direct players meet; the test suffix
            // lets a harness join with a mismatched build.
            PhotonSettings = new AppSettings(ServerSettings.AppSettings) {
              AppVersion = HeistPartyLobby.Version(World.ContentVersion) + TestVersionSuffix,
              FixedRegion = region,
              Protocol = ConnectionProtocol.Udp
            },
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
            AsyncConfig = new AsyncConfig {
              TaskFactory = AsyncConfig.CreateUnityTaskFactory(),
              CancellationToken = token
            }
          });
        } else if (online && !lobbyClient.InRoom) {
          throw new InvalidOperationException("The crew's room was lost. Create or join a lobby again.");
        }
        token.ThrowIfCancellationRequested();
        // The code has the party lobby's format, so it round-trips through ParseCode.
        if (online) RoomCode = $"{Client.CurrentRegion.ToUpperInvariant()}-{Client.CurrentRoom.Name}";
        Runner = await QuantumRunner.StartGameAsync(new QuantumRunner.Arguments {
          RuntimeConfig = new RuntimeConfig { Map = Map.Asset, HeistWorld = World, AnimationDrivenMovement = AnimationDrivenMovement },
          SessionConfig = SessionConfig.Config,
          GameMode = online ? DeterministicGameMode.Multiplayer : DeterministicGameMode.Local,
          PlayerCount = online ? 4 : 1,
          CancellationToken = token
        });
        // Update services the runner by hand, so a paused solo game stops stepping.
        Runner.IsSessionUpdateDisabled = true;
        token.ThrowIfCancellationRequested();
        ViewUpdater.SetCurrentGame(Runner.Game);
        ViewUpdater.SetViewContext(this);
        Runner.Game.AddPlayer(new RuntimePlayer {
          PlayerNickname = HeistAppearance.SafeName(nickname),
          CleanRaccoonSkin = CleanRaccoonSkin,
          RaccoonColor = RaccoonColor,
          PrimaryColor = PrimaryColor,
          SecondaryColor = SecondaryColor
        });
        Status = online ? "Online heist " + RoomCode + ". Share the invite code with up to three friends." : "Solo heist started.";
        SetMenu(false);
      } catch (Exception error) {
        // Callers read Runner and Status instead of an exception.
        Status = error is OperationCanceledException ? "Connection cancelled." : error.Message;
        try { await DisconnectResources(); }
        catch (Exception e) { Debug.LogWarning(e.Message); }
      } finally {
        Busy = false;
        connectionCancellation.Dispose();
        connectionCancellation = null;
      }
    }
  }
}
