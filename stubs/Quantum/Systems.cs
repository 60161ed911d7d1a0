// Stand-in for Quantum's systems, signals, events, commands and the game's system/command setup entry points.
using System;
using System.Collections.Generic;
using Photon.Deterministic;

namespace Quantum {
  public abstract class SystemBase {
    public bool Enabled = true;
    public virtual void OnInit(Frame f) { }
    public virtual void OnDeinit(Frame f) { }
    internal virtual void RunUpdate(Frame f) { }
  }
  public abstract class SystemMainThread : SystemBase {
    public abstract void Update(Frame f);
    internal override void RunUpdate(Frame f) => Update(f);
  }
  public abstract class SystemSignalsOnly : SystemBase { }

  public interface ISignalOnPlayerAdded { void OnPlayerAdded(Frame f, PlayerRef player, bool firstTime); }
  public interface ISignalOnPlayerRemoved { void OnPlayerRemoved(Frame f, PlayerRef player); }
  public interface ISignalOnPlayerDisconnected { void OnPlayerDisconnected(Frame f, PlayerRef player); }

  [Flags]
  public enum EventFlags { Server = 1, Client = 2, Synced = 4 }

  public abstract class EventBase {
    public readonly int Id;
    public readonly EventFlags Flags;
    public int Tick;
    protected EventBase(int id, EventFlags flags) { Id = id; Flags = flags; }
    public QuantumGame Game { get; set; }
  }

  /// The game's system list: 002's Quantum.User.cs adds its systems (in run order) through AddSystemsUser.
  public static partial class DeterministicSystemSetup {
    public static List<SystemBase> CreateSystems(RuntimeConfig config) {
      var systems = new List<SystemBase>();
      AddSystemsUser(systems, config);
      return systems;
    }
    static partial void AddSystemsUser(ICollection<SystemBase> systems, RuntimeConfig gameConfig);
  }

  /// The game's commands: 002's Quantum.User.cs adds a factory per command type through AddCommandFactoriesUser.
  public static partial class DeterministicCommandSetup {
    static List<Func<DeterministicCommand>> factories;
    static List<Func<DeterministicCommand>> Factories {
      get {
        if (factories == null) { var list = new List<Func<DeterministicCommand>>(); AddCommandFactoriesUser(list); factories = list; }
        return factories;
      }
    }
    static partial void AddCommandFactoriesUser(ICollection<Func<DeterministicCommand>> factories);
    /// Serializes a command to bytes (type index first); null if its type is not registered.
    public static byte[] Write(DeterministicCommand command) {
      var list = Factories;
      for (int i = 0; i < list.Count; i++) {
        if (list[i]().GetType() != command.GetType()) continue;
        var stream = new BitStream();
        stream.Serialize(ref i);
        command.Serialize(stream);
        return stream.ToArray();
      }
      return null;
    }
    public static DeterministicCommand Read(byte[] data) {
      var stream = new BitStream(data);
      int type = 0;
      stream.Serialize(ref type);
      var command = Factories[type]();
      command.Serialize(stream);
      return command;
    }
  }
}

namespace Photon.Deterministic {
  public enum DeterministicGameMode { Local, Multiplayer, Replay, Spectating }
  [Flags]
  public enum DeterministicInputFlags : byte { None = 0, Repeatable = 1, Command = 2 }
  public enum DeterministicCommandSendResult { Success, FailedToSerialize, FailedNotLocalPlayer, FailedInvalidSession }

  public abstract class DeterministicCommand {
    public abstract void Serialize(BitStream stream);
  }

  /// Reads or writes values in order; writing when made empty, reading when made from bytes.
  public sealed class BitStream {
    readonly List<byte> buffer;
    readonly byte[] data;
    int position;
    public BitStream() { buffer = new List<byte>(); }
    public BitStream(byte[] bytes) { data = bytes; }
    public bool Writing => buffer != null;
    public bool Reading => buffer == null;
    public byte[] ToArray() => buffer.ToArray();
    long Value(long v, int bytes) {
      if (Writing) { for (int i = 0; i < bytes; i++) buffer.Add((byte)(v >> (8 * i))); return v; }
      long r = 0;
      for (int i = 0; i < bytes; i++) r |= (long)data[position++] << (8 * i);
      return bytes == 4 ? (int)r : r;
    }
    public void Serialize(ref int v) => v = (int)Value(v, 4);
    public void Serialize(ref long v) => v = Value(v, 8);
    public void Serialize(ref bool v) => v = Value(v ? 1 : 0, 1) != 0;
    public void Serialize(ref FP v) => v = FP.FromRaw(Value(v.RawValue, 8));
    public unsafe void Serialize(byte* p, int count) { for (int i = 0; i < count; i++) p[i] = (byte)Value(p[i], 1); }
  }

  public class DeterministicSessionConfig {
    public int UpdateFPS = 60;
    public int PlayerCount = 6;
  }
}
