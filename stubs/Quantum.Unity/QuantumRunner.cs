// Stand-in for Quantum's Unity-side session runner: starts a QuantumGame and steps it at its fixed rate when serviced.
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Photon.Deterministic;

namespace Quantum {
  public sealed class QuantumRunner {
    public sealed class Arguments {
      public RuntimeConfig RuntimeConfig;
      public DeterministicSessionConfig SessionConfig;
      public DeterministicGameMode GameMode = DeterministicGameMode.Local;
      public int PlayerCount = 1;
      public CancellationToken CancellationToken;
    }

    /// <summary>Ticks beyond this many in one Service call are dropped, so a long hitch does not stall the next frames.</summary>
    const int MaxTicksPerService = 10;
    const int ChecksumInterval = 60;

    public QuantumGame Game { get; }
    /// <summary>When true the owner steps the session with Service; no other update is made here either way.</summary>
    public bool IsSessionUpdateDisabled { get; set; }
    readonly double tickSeconds;
    double accumulated;
    bool shutdown;

    QuantumRunner(QuantumGame game, int updateFPS) {
      Game = game;
      tickSeconds = 1.0 / (updateFPS > 0 ? updateFPS : 60);
    }

    /// <summary>
    /// Finishes synchronously in this stub and makes no connection step, whatever GameMode is
    /// given; the cancellation token is checked only once, before the game is built. Quantum's
    /// runner for an online session awaits its connection and start instead.
    /// </summary>
    public static Task<QuantumRunner> StartGameAsync(Arguments arguments) {
      arguments.CancellationToken.ThrowIfCancellationRequested();
      var source = arguments.SessionConfig ?? new DeterministicSessionConfig();
      var config = new DeterministicSessionConfig { UpdateFPS = source.UpdateFPS, PlayerCount = arguments.PlayerCount > 0 ? arguments.PlayerCount : source.PlayerCount };
      var game = new QuantumGame(arguments.RuntimeConfig, config, arguments.GameMode);
      var runner = new QuantumRunner(game, config.UpdateFPS);
      game.InputProvider = runner.PollInput;
      game.EventRaised += e => QuantumEvent.Dispatch(e);
      try { game.Start(); }
      catch { game.Destroy(); throw; }
      return Task.FromResult(runner);
    }

    Input PollInput(PlayerRef player, int tick) {
      if (!Game.PlayerIsLocal(player)) return default;
      var callback = new CallbackPollInput { Game = Game, Frame = tick };
      QuantumCallback.Dispatch(callback);
      return callback.Input;
    }

    public void Service(float deltaTime) {
      if (shutdown) return;
      accumulated += deltaTime;
      for (int ticks = 0; accumulated >= tickSeconds; ticks++) {
        if (ticks == MaxTicksPerService) { accumulated = 0; break; }
        accumulated -= tickSeconds;
        Tick();
        if (shutdown) return;
      }
      Game.InterpolationFactor = (float)(accumulated / tickSeconds);
      QuantumCallback.Dispatch(new CallbackUpdateView { Game = Game });
    }

    void Tick() {
      long start = Stopwatch.GetTimestamp();
      Game.Step();
      var frame = Game.Frames.Verified;
      if (QuantumCallback.HasSubscribers<CallbackTaskProfilerReportGenerated>()) {
        var report = new TaskProfilerReport { IsVerified = true, Frame = frame.Number, Milliseconds = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency };
        QuantumCallback.Dispatch(new CallbackTaskProfilerReportGenerated { Game = Game, Report = report });
      }
      if (frame.Number % ChecksumInterval == 0 && QuantumCallback.HasSubscribers<CallbackChecksumComputed>())
        QuantumCallback.Dispatch(new CallbackChecksumComputed { Game = Game, Frame = frame.Number, Checksum = frame.CalculateChecksum() });
    }

    public Task ShutdownAsync() {
      if (!shutdown) {
        shutdown = true;
        QuantumCallback.Dispatch(new CallbackGameDestroyed { Game = Game });
        Game.Destroy();
      }
      return Task.CompletedTask;
    }
  }
}
