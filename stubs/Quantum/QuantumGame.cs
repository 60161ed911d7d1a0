// Stand-in for Quantum's game session (QuantumGame + DeterministicSession): owns the frame, runs the systems each tick
// at the session rate, feeds player input and commands, adds/removes players and dispatches events to subscribers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Photon.Deterministic {
  public sealed class DeterministicSession {
    public DeterministicGameMode GameMode;
    public DeterministicSessionConfig SessionConfig;
  }
}

namespace Quantum {
  public sealed class QuantumFrames {
    public Frame Predicted, Verified, PredictedPrevious;
  }

  public sealed unsafe class QuantumGame {
    public readonly DeterministicSession Session;
    public readonly QuantumFrames Frames = new QuantumFrames();
    public readonly RuntimeConfig RuntimeConfig;
    public readonly IReadOnlyList<SystemBase> Systems;
    /// Polled once per player each tick for that player's input: (player, number of the tick being simulated).
    public Func<PlayerRef, int, Input> InputProvider;
    /// Raised after each tick for every event the tick raised (the event's Game is this game).
    public event Action<EventBase> EventRaised;
    public bool Started { get; private set; }
    /// Set by Service (or by a runner that calls Step itself): how far real time is into the next tick, 0..1.
    public float InterpolationFactor { get; set; }
    public double DeltaSeconds => 1.0 / Session.SessionConfig.UpdateFPS;

    readonly Frame frame, previous;
    readonly bool[] local, everAdded;
    readonly List<(PlayerRef player, RuntimePlayer data, bool add, bool disconnect)> pending = new List<(PlayerRef, RuntimePlayer, bool, bool)>();
    readonly List<(PlayerRef player, byte[] data)> sentCommands = new List<(PlayerRef, byte[])>();
    double accumulator;
    static int[] buttonOffsets;

    public QuantumGame(RuntimeConfig config, DeterministicSessionConfig sessionConfig = null, DeterministicGameMode mode = DeterministicGameMode.Local, IEnumerable<SystemBase> systems = null) {
      sessionConfig ??= new DeterministicSessionConfig();
      Session = new DeterministicSession { GameMode = mode, SessionConfig = sessionConfig };
      RuntimeConfig = config ?? new RuntimeConfig();
      var playerCount = Math.Min(sessionConfig.PlayerCount, _globals_Inputs);
      frame = new Frame(RuntimeConfig, playerCount, FP._1 / sessionConfig.UpdateFPS);
      var list = new List<SystemBase>(systems ?? DeterministicSystemSetup.CreateSystems(RuntimeConfig));
      frame.SetSystems(list);
      previous = new Frame(RuntimeConfig, playerCount, frame.DeltaTime);
      Systems = list;
      local = new bool[playerCount];
      everAdded = new bool[playerCount];
      Frames.Predicted = Frames.Verified = frame;
    }

    static int _globals_Inputs => default(_globals_).input.Length;

    /// Runs every system's OnInit on the first frame.
    public void Start() {
      if (Started) return;
      Started = true;
      foreach (var s in frame.systems) s.OnInit(frame);
      FinishTick();
    }

    /// Adds a player in a free slot (joins on the next tick, raising OnPlayerAdded).
    public PlayerRef AddPlayer(RuntimePlayer data, bool isLocal = true) {
      for (int i = 0; i < frame.players.Length; i++)
        if (frame.players[i] == null && !pending.Exists(p => p.player == i && p.add)) return AddPlayer(i, data, isLocal);
      return PlayerRef.None;
    }
    public PlayerRef AddPlayer(int slot, RuntimePlayer data, bool isLocal = true) {
      PlayerRef player = slot;
      local[slot] = isLocal;
      pending.Add((player, data ?? new RuntimePlayer(), true, false));
      return player;
    }
    /// Removes a player on the next tick (OnPlayerRemoved, or OnPlayerDisconnected when disconnected).
    public void RemovePlayer(PlayerRef player, bool disconnected = false) => pending.Add((player, null, false, disconnected));

    public bool PlayerIsLocal(PlayerRef player) => player.IsValid && player < local.Length && local[player] && frame.players[player] != null;
    public List<PlayerRef> GetLocalPlayers() {
      var list = new List<PlayerRef>();
      for (int i = 0; i < local.Length; i++) if (PlayerIsLocal(i)) list.Add(i);
      return list;
    }

    public DeterministicCommandSendResult SendCommand(DeterministicCommand command) {
      var players = GetLocalPlayers();
      return players.Count == 0 ? DeterministicCommandSendResult.FailedNotLocalPlayer : SendCommand(players[0], command);
    }
    /// The command reaches the game on the next tick through frame.GetPlayerCommand(player).
    public DeterministicCommandSendResult SendCommand(PlayerRef player, DeterministicCommand command) {
      if (!PlayerIsLocal(player)) return DeterministicCommandSendResult.FailedNotLocalPlayer;
      var data = command == null ? null : DeterministicCommandSetup.Write(command);
      if (data == null) return DeterministicCommandSendResult.FailedToSerialize;
      sentCommands.Add((player, data));
      return DeterministicCommandSendResult.Success;
    }

    /// Advances real time; runs as many ticks as fit (at most 8 per call). Returns the number of ticks run.
    public int Service(double seconds) {
      if (!Started) Start();
      accumulator += seconds;
      int ticks = 0;
      while (accumulator >= DeltaSeconds && ticks < 8) { accumulator -= DeltaSeconds; Step(); ticks++; }
      if (accumulator > DeltaSeconds) accumulator = DeltaSeconds;
      InterpolationFactor = (float)(accumulator / DeltaSeconds);
      return ticks;
    }

    /// Simulates exactly one tick.
    public void Step() {
      if (!Started) Start();
      previous.CopyFrom(frame);
      Frames.PredictedPrevious = previous;
      frame.number++;
      ApplyPlayers();
      ReadInputs();
      ReadCommands();
      foreach (var s in frame.systems) if (s.Enabled) s.RunUpdate(frame);
      FinishTick();
    }

    void ApplyPlayers() {
      var list = pending.ToArray();
      pending.Clear();
      foreach (var (player, data, add, disconnect) in list) {
        if (add) {
          bool first = !everAdded[player];
          everAdded[player] = true;
          frame.players[player] = data;
          frame.Global->PlayerConnectedCount++;
          frame.Signals.OnPlayerAdded(player, first);
        } else if (frame.players[player] != null) {
          frame.players[player] = null;
          frame.Global->PlayerConnectedCount--;
          *frame.Global->input.GetPointer(player) = default;
          if (disconnect) frame.Signals.OnPlayerDisconnected(player); else frame.Signals.OnPlayerRemoved(player);
        }
      }
    }

    void ReadInputs() {
      var offsets = buttonOffsets ??= FindButtonOffsets();
      for (int i = 0; i < frame.players.Length; i++) {
        var slot = frame.Global->input.GetPointer(i);
        if (frame.players[i] == null) { *slot = default; continue; }
        var next = InputProvider != null ? InputProvider(i, frame.number) : default;
        var p = (byte*)&next;
        foreach (var o in offsets) ((Button*)(p + o))->Update(*(Button*)((byte*)slot + o));
        *slot = next;
      }
    }

    static int[] FindButtonOffsets() {
      var list = new List<int>();
      foreach (var field in typeof(Input).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        if (field.FieldType == typeof(Button)) list.Add((int)Marshal.OffsetOf<Input>(field.Name));
      return list.ToArray();
    }

    void ReadCommands() {
      Array.Clear(frame.commands);
      foreach (var (player, data) in sentCommands)
        if (frame.players[player] != null && frame.commands[player] == null) frame.commands[player] = DeterministicCommandSetup.Read(data);
      sentCommands.RemoveAll(c => frame.commands[c.player] != null || frame.players[c.player] == null);
    }

    void FinishTick() {
      frame.FlushRemoved();
      if (frame.raisedEvents.Count > 0) {
        var events = frame.raisedEvents.ToArray();
        frame.raisedEvents.Clear();
        foreach (var e in events) { e.Game = this; e.Tick = frame.Number; EventRaised?.Invoke(e); }
      }
    }

    /// Ends the session: systems' OnDeinit, frame memory freed.
    public void Destroy() {
      if (Frames.Predicted == null) return;
      if (Started) foreach (var s in frame.systems) s.OnDeinit(frame);
      frame.Free();
      previous.Free();
      Frames.Predicted = Frames.Verified = Frames.PredictedPrevious = null;
    }
  }
}
