// Stand-in for Quantum's Unity-side callback and event dispatch: QuantumCallback, QuantumEvent and the callback types.
using System;
using System.Collections.Generic;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>Subscriptions keyed by the exact published type; handlers of destroyed Unity listeners are dropped.</summary>
  sealed class Dispatcher {
    sealed class Entry { public object Listener; public Action<object> Invoke; }
    readonly Dictionary<Type, List<Entry>> entries = new Dictionary<Type, List<Entry>>();

    public void Subscribe<T>(object listener, Action<T> handler) {
      if (handler == null) throw new ArgumentNullException(nameof(handler));
      if (!entries.TryGetValue(typeof(T), out var list)) entries.Add(typeof(T), list = new List<Entry>());
      list.Add(new Entry { Listener = listener, Invoke = value => handler((T)value) });
    }

    public void Unsubscribe(object listener) {
      foreach (var list in entries.Values) list.RemoveAll(e => ReferenceEquals(e.Listener, listener));
    }

    public bool HasSubscribers(Type type) => entries.TryGetValue(type, out var list) && list.Count > 0;

    public void Publish(object value) {
      if (!entries.TryGetValue(value.GetType(), out var list) || list.Count == 0) return;
      foreach (var entry in list.ToArray()) {
        if (entry.Listener is UnityEngine.Object unity && unity == null) { list.Remove(entry); continue; }
        try { entry.Invoke(value); }
        catch (Exception e) { UnityEngine.Debug.LogException(e); }
      }
    }
  }

  public static class QuantumCallback {
    static readonly Dispatcher dispatcher = new Dispatcher();
    /// <summary>
    /// Every subscriber gets every published callback of its exact type, from any game and whether
    /// or not the listener is enabled; Quantum's Subscribe also takes optional filters for the game
    /// and for active and enabled listeners, which this stub does not have.
    /// </summary>
    public static void Subscribe<T>(object listener, Action<T> handler) where T : CallbackBase => dispatcher.Subscribe(listener, handler);
    public static void UnsubscribeListener(object listener) => dispatcher.Unsubscribe(listener);
    internal static bool HasSubscribers<T>() => dispatcher.HasSubscribers(typeof(T));
    internal static void Dispatch(CallbackBase callback) => dispatcher.Publish(callback);
  }

  public static class QuantumEvent {
    static readonly Dispatcher dispatcher = new Dispatcher();
    /// <summary>
    /// Events reach every subscriber of their exact type, with none of the game or
    /// active-and-enabled filters that Quantum's QuantumEvent.Subscribe can take.
    /// </summary>
    public static void Subscribe<T>(object listener, Action<T> handler) where T : EventBase => dispatcher.Subscribe(listener, handler);
    public static void UnsubscribeListener(object listener) => dispatcher.Unsubscribe(listener);
    internal static void Dispatch(EventBase e) => dispatcher.Publish(e);
  }

  public abstract class CallbackBase {
    public QuantumGame Game { get; internal set; }
  }

  /// <summary>Asks for the input of one local player for the tick numbered Frame.</summary>
  public sealed class CallbackPollInput : CallbackBase {
    public int Frame { get; internal set; }
    internal Input Input;
    internal DeterministicInputFlags Flags;
    public void SetInput(Input input, DeterministicInputFlags flags) { Input = input; Flags = flags; }
  }

  public sealed class CallbackUpdateView : CallbackBase { }
  public sealed class CallbackGameDestroyed : CallbackBase { }
  public sealed class CallbackPluginDisconnect : CallbackBase { public string Reason { get; internal set; } }
  public sealed class CallbackChecksumError : CallbackBase { }

  public sealed class CallbackChecksumComputed : CallbackBase {
    public int Frame { get; internal set; }
    public ulong Checksum { get; internal set; }
  }

  public sealed class CallbackTaskProfilerReportGenerated : CallbackBase {
    public TaskProfilerReport Report { get; internal set; }
  }

  /// <summary>Time spent simulating one tick.</summary>
  [Serializable]
  public sealed class TaskProfilerReport {
    public bool IsVerified;
    public int Frame;
    public double Milliseconds;
  }
}
