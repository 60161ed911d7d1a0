// Stand-in for Quantum's ECS frame: entities, components in native memory, singletons, filters, assets, input, RNG, events and signals.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// Entities are index and version pairs, and each component lives in its own native block per
  /// entity and type. Filters and iterators walk entity slots in index order, while removed blocks
  /// wait in a list until the frame frees them. Singletons, assets, player input, the random
  /// generator and signals are all reached through the frame and its zeroed native globals.
  /// </summary>
  public interface IComponent { }
  public interface IComponentSingleton : IComponent { }
  public enum SetResult { Invalid, ComponentUpdated, ComponentAdded }
  public enum AddResult { EntityDoesNotExist, ComponentAlreadyExists, ComponentAdded }

  static class ComponentTypeIds {
    internal static int Count;
  }
  static class ComponentTypeId<T> where T : unmanaged, IComponent {
    internal static readonly int Id = System.Threading.Interlocked.Increment(ref ComponentTypeIds.Count) - 1;
  }

  /// One component type's storage: one native block per entity, so a pointer stays put until the component is removed.
  /// Removed blocks are freed only when the frame's tick ends, so a stale pointer read later in the same tick stays harmless.
  unsafe sealed class ComponentStore {
    public readonly int Size;
    public readonly string Name;
    public void*[] Slots = new void*[64];
    public int Count, SingletonHint;
    public ComponentStore(int size, string name) { Size = size; Name = name; }
    public void* Get(int index) => index < Slots.Length ? Slots[index] : null;
    public void EnsureSize(int n) {
      if (n <= Slots.Length) return;
      var grown = new void*[Math.Max(Slots.Length * 2, n)];
      for (int i = 0; i < Slots.Length; i++) grown[i] = Slots[i];
      Slots = grown;
    }
  }
}

namespace Quantum.Core {
  /// The part of the frame prototypes see (Frame derives from it).
  public abstract unsafe class FrameBase {
    internal ComponentStore[] stores = new ComponentStore[32];
    internal int[] versions = new int[64];
    internal bool[] alive = new bool[64];
    internal int entitySlotCount;
    readonly Stack<int> freeIndices = new Stack<int>();
    readonly List<IntPtr> pendingFree = new List<IntPtr>();

    public abstract int Number { get; }

    internal ComponentStore Store<T>(bool create) where T : unmanaged, IComponent {
      var id = ComponentTypeId<T>.Id;
      if (id >= stores.Length) { if (!create) return null; Array.Resize(ref stores, Math.Max(stores.Length * 2, id + 1)); }
      var s = stores[id];
      if (s == null && create) s = stores[id] = new ComponentStore(sizeof(T), typeof(T).FullName);
      return s;
    }

    public EntityRef Create() {
      int index;
      if (freeIndices.Count > 0) index = freeIndices.Pop();
      else {
        index = entitySlotCount++;
        if (index >= versions.Length) { Array.Resize(ref versions, versions.Length * 2); Array.Resize(ref alive, alive.Length * 2); }
      }
      versions[index]++;
      alive[index] = true;
      return new EntityRef { Index = index, Version = versions[index] };
    }

    public bool Exists(EntityRef e) => e.Version > 0 && (uint)e.Index < (uint)entitySlotCount && alive[e.Index] && versions[e.Index] == e.Version;

    public bool Destroy(EntityRef e) {
      if (!Exists(e)) return false;
      foreach (var s in stores) if (s != null) RemoveSlot(s, e.Index);
      alive[e.Index] = false;
      freeIndices.Push(e.Index);
      return true;
    }

    void RemoveSlot(ComponentStore s, int index) {
      var p = s.Get(index);
      if (p == null) return;
      s.Slots[index] = null;
      s.Count--;
      pendingFree.Add((IntPtr)p);
    }

    internal void* Slot<T>(EntityRef e) where T : unmanaged, IComponent {
      if (!Exists(e)) return null;
      var s = Store<T>(false);
      return s == null ? null : s.Get(e.Index);
    }

    public SetResult Set<T>(EntityRef e, T component) where T : unmanaged, IComponent {
      if (!Exists(e)) return SetResult.Invalid;
      var s = Store<T>(true);
      s.EnsureSize(e.Index + 1);
      var p = (T*)s.Slots[e.Index];
      if (p != null) { *p = component; return SetResult.ComponentUpdated; }
      p = (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
      *p = component;
      s.Slots[e.Index] = p;
      s.Count++;
      return SetResult.ComponentAdded;
    }

    public AddResult Add<T>(EntityRef e, T component) where T : unmanaged, IComponent {
      if (!Exists(e)) return AddResult.EntityDoesNotExist;
      if (Slot<T>(e) != null) return AddResult.ComponentAlreadyExists;
      Set(e, component);
      return AddResult.ComponentAdded;
    }
    public AddResult Add<T>(EntityRef e) where T : unmanaged, IComponent => Add(e, default(T));

    public bool Has<T>(EntityRef e) where T : unmanaged, IComponent => Slot<T>(e) != null;

    public T Get<T>(EntityRef e) where T : unmanaged, IComponent {
      var p = Slot<T>(e);
      if (p == null) throw new InvalidOperationException($"Entity {e} has no {typeof(T).Name}");
      return *(T*)p;
    }

    public bool TryGet<T>(EntityRef e, out T component) where T : unmanaged, IComponent {
      var p = Slot<T>(e);
      component = p == null ? default : *(T*)p;
      return p != null;
    }

    public bool Remove<T>(EntityRef e) where T : unmanaged, IComponent {
      if (Slot<T>(e) == null) return false;
      RemoveSlot(Store<T>(false), e.Index);
      return true;
    }

    public int ComponentCount<T>() where T : unmanaged, IComponent => Store<T>(false)?.Count ?? 0;

    internal EntityRef RefAt(int index) => new EntityRef { Index = index, Version = versions[index] };

    /// Frees the blocks of components removed during the tick.
    internal void FlushRemoved() {
      foreach (var p in pendingFree) NativeMemory.Free((void*)p);
      pendingFree.Clear();
    }

    /// Makes this frame's entities and components a copy of another's (for a read-only previous frame).
    internal void CopyStateFrom(FrameBase o) {
      FlushRemoved();
      if (versions.Length < o.versions.Length) { versions = new int[o.versions.Length]; alive = new bool[o.versions.Length]; }
      Array.Copy(o.versions, versions, o.versions.Length);
      Array.Copy(o.alive, alive, o.alive.Length);
      entitySlotCount = o.entitySlotCount;
      if (stores.Length < o.stores.Length) Array.Resize(ref stores, o.stores.Length);
      for (int t = 0; t < stores.Length; t++) {
        var src = t < o.stores.Length ? o.stores[t] : null;
        var dst = stores[t];
        if (src == null) { if (dst != null) for (int i = 0; i < dst.Slots.Length; i++) if (dst.Slots[i] != null) { NativeMemory.Free(dst.Slots[i]); dst.Slots[i] = null; } continue; }
        if (dst == null) dst = stores[t] = new ComponentStore(src.Size, src.Name);
        dst.EnsureSize(src.Slots.Length);
        for (int i = 0; i < dst.Slots.Length; i++) {
          var sp = i < src.Slots.Length ? src.Slots[i] : null;
          if (sp == null) { if (dst.Slots[i] != null) { NativeMemory.Free(dst.Slots[i]); dst.Slots[i] = null; } continue; }
          if (dst.Slots[i] == null) dst.Slots[i] = NativeMemory.Alloc((nuint)src.Size);
          NativeMemory.Copy(sp, dst.Slots[i], (nuint)src.Size);
        }
        dst.Count = src.Count;
      }
    }

    /// A deterministic checksum of the entity table and every component's bytes.
    internal ulong ChecksumState(ulong hash) {
      unchecked {
        for (int i = 0; i < entitySlotCount; i++) hash = (hash ^ (ulong)(alive[i] ? versions[i] : 0)) * 1099511628211UL;
        var ordered = Array.FindAll(stores, s => s != null && s.Count > 0);
        Array.Sort(ordered, (a, b) => string.CompareOrdinal(a.Name, b.Name));
        foreach (var s in ordered) {
          for (int i = 0; i < s.Slots.Length && i < entitySlotCount; i++) {
            var p = (byte*)s.Slots[i];
            if (p == null) continue;
            for (int b = 0; b < s.Size; b++) hash = (hash ^ p[b]) * 1099511628211UL;
          }
        }
        return hash;
      }
    }

    internal void FreeAll() {
      FlushRemoved();
      foreach (var s in stores)
        if (s != null)
          for (int i = 0; i < s.Slots.Length; i++)
            if (s.Slots[i] != null) { NativeMemory.Free(s.Slots[i]); s.Slots[i] = null; }
    }
  }
}

namespace Quantum {
  using Quantum.Core;

  public unsafe partial class Frame : FrameBase {
    internal int number;
    internal _globals_* global;
    internal RuntimeConfig runtimeConfig;
    internal RuntimePlayer[] players;
    internal DeterministicCommand[] commands;
    internal List<SystemBase> systems = new List<SystemBase>();
    internal readonly List<EventBase> raisedEvents = new List<EventBase>();
    readonly Dictionary<Type, Array> signalTargets = new Dictionary<Type, Array>();

    public Frame(RuntimeConfig config, int playerCapacity, FP deltaTime) {
      runtimeConfig = config ?? new RuntimeConfig();
      global = (_globals_*)NativeMemory.AllocZeroed((nuint)sizeof(_globals_));
      global->DeltaTime = deltaTime;
      global->Map = runtimeConfig.Map;
      global->RngSession = new RNGSession(runtimeConfig.Seed);
      players = new RuntimePlayer[playerCapacity];
      commands = new DeterministicCommand[playerCapacity];
    }

    public override int Number => number;
    public FP DeltaTime => global->DeltaTime;
    public _globals_* Global => global;
    public RNGSession* RNG => &global->RngSession;
    public RuntimeConfig RuntimeConfig => runtimeConfig;
    public int PlayerCount => players.Length;
    public Map Map => FindAsset(global->Map);
    public FrameEvents Events => new FrameEvents(this);
    public FrameSignals Signals => new FrameSignals(this);
    public FrameUnsafe Unsafe => new FrameUnsafe(this);

    public T FindAsset<T>(AssetRef<T> r) where T : AssetObject => AssetDB.Find<T>(r.Id);
    public T FindAsset<T>(AssetRef r) where T : AssetObject => AssetDB.Find<T>(r.Id);
    public T FindAsset<T>(AssetGuid id) where T : AssetObject => AssetDB.Find<T>(id);

    public RuntimePlayer GetPlayerData(PlayerRef player) => player.IsValid && player < players.Length ? players[player] : null;
    public Input* GetPlayerInput(PlayerRef player) => player.IsValid && player < players.Length ? global->input.GetPointer(player) : null;
    public DeterministicCommand GetPlayerCommand(PlayerRef player) => player.IsValid && player < commands.Length ? commands[player] : null;

    public EntityRef Create(AssetRef<EntityPrototype> prototype) {
      var asset = FindAsset(prototype);
      if (asset == null) throw new InvalidOperationException($"Entity prototype {prototype.Id} not found");
      return Create(asset);
    }
    public EntityRef Create(EntityPrototype prototype) {
      var e = Create();
      var context = new PrototypeMaterializationContext(this, e);
      foreach (var component in prototype.Components) component.AddToEntity(this, e, in context);
      return e;
    }

    public T GetSingleton<T>() where T : unmanaged, IComponentSingleton => *Unsafe.GetPointerSingleton<T>();
    public bool TryGetSingleton<T>(out T component) where T : unmanaged, IComponentSingleton {
      var ok = Unsafe.TryGetPointerSingleton<T>(out var p);
      component = ok ? *p : default;
      return ok;
    }
    public EntityRef GetSingletonEntityRef<T>() where T : unmanaged, IComponentSingleton {
      var s = Store<T>(false);
      if (s == null || s.Count == 0) return EntityRef.None;
      if (s.Get(s.SingletonHint) == null || !alive[s.SingletonHint])
        for (int i = 0; i < entitySlotCount && i < s.Slots.Length; i++) if (s.Slots[i] != null && alive[i]) { s.SingletonHint = i; break; }
      return s.Get(s.SingletonHint) != null ? RefAt(s.SingletonHint) : EntityRef.None;
    }
    public EntityRef SetSingleton<T>(T component, EntityRef entity = default) where T : unmanaged, IComponentSingleton {
      var existing = GetSingletonEntityRef<T>();
      if (existing.IsValid) { Set(existing, component); return existing; }
      if (!entity.IsValid) entity = Create();
      Set(entity, component);
      return entity;
    }

    /// <summary>
    /// Both ComponentSet arguments are ignored in this stub, so every filter yields each live
    /// entity that has all its component types. In Quantum, entities holding a type listed in
    /// without are skipped, and a non-empty any keeps only entities that have one of its types.
    /// </summary>
    public ComponentFilter<T1> Filter<T1>(ComponentSet without = default, ComponentSet any = default) where T1 : unmanaged, IComponent => new ComponentFilter<T1>(this);
    public ComponentFilter<T1, T2> Filter<T1, T2>(ComponentSet without = default, ComponentSet any = default) where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent => new ComponentFilter<T1, T2>(this);
    public ComponentFilter<T1, T2, T3> Filter<T1, T2, T3>(ComponentSet without = default, ComponentSet any = default) where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent => new ComponentFilter<T1, T2, T3>(this);
    public ComponentIterator<T> GetComponentIterator<T>() where T : unmanaged, IComponent => new ComponentIterator<T>(this);

    public void AddEvent(EventBase e) => raisedEvents.Add(e);

    /// The enabled systems implementing a signal interface, in run order (for raising signals).
    public T[] SignalTargets<T>() where T : class {
      if (!signalTargets.TryGetValue(typeof(T), out var cached)) {
        var list = new List<T>();
        foreach (var s in systems) if (s is T t) list.Add(t);
        signalTargets[typeof(T)] = cached = list.ToArray();
      }
      var all = (T[])cached;
      foreach (var t in all) if (!((SystemBase)(object)t).Enabled) return Array.FindAll(all, x => ((SystemBase)(object)x).Enabled);
      return all;
    }

    internal void SetSystems(IEnumerable<SystemBase> list) { systems = new List<SystemBase>(list); signalTargets.Clear(); }

    internal void CopyFrom(Frame o) {
      CopyStateFrom(o);
      number = o.number;
      runtimeConfig = o.runtimeConfig;
      NativeMemory.Copy(o.global, global, (nuint)sizeof(_globals_));
      Array.Copy(o.players, players, Math.Min(players.Length, o.players.Length));
    }

    /// A deterministic checksum over the frame's globals, entities and components.
    public ulong CalculateChecksum() {
      ulong hash = 14695981039346656037UL;
      var g = (byte*)global;
      unchecked { for (int b = 0; b < sizeof(_globals_); b++) hash = (hash ^ g[b]) * 1099511628211UL; }
      return ChecksumState(hash);
    }

    internal void Free() {
      FreeAll();
      if (global != null) { NativeMemory.Free(global); global = null; }
    }
  }

  public readonly unsafe struct FrameUnsafe {
    readonly Frame f;
    internal FrameUnsafe(Frame frame) { f = frame; }
    public T* GetPointer<T>(EntityRef e) where T : unmanaged, IComponent {
      var p = f.Slot<T>(e);
      if (p == null) throw new InvalidOperationException($"Entity {e} has no {typeof(T).Name}");
      return (T*)p;
    }
    public bool TryGetPointer<T>(EntityRef e, out T* p) where T : unmanaged, IComponent { p = (T*)f.Slot<T>(e); return p != null; }
    public T* GetPointerSingleton<T>() where T : unmanaged, IComponentSingleton {
      if (!TryGetPointerSingleton<T>(out var p)) throw new InvalidOperationException($"No singleton {typeof(T).Name}");
      return p;
    }
    public bool TryGetPointerSingleton<T>(out T* p) where T : unmanaged, IComponentSingleton {
      var e = f.GetSingletonEntityRef<T>();
      p = e.IsValid ? (T*)f.Slot<T>(e) : null;
      return p != null;
    }
  }

  /// Filters walk entity slots in index order and read each entity's components at the moment it is reached,
  /// so entities created, destroyed or changed during the walk are safe.
  public unsafe struct ComponentFilter<T1> where T1 : unmanaged, IComponent {
    readonly Frame f; int i;
    internal ComponentFilter(Frame frame) { f = frame; i = 0; }
    public bool NextUnsafe(out EntityRef e, out T1* c1) {
      var s1 = f.Store<T1>(false);
      while (s1 != null && i < f.entitySlotCount) {
        int k = i++;
        if (!f.alive[k] || (c1 = (T1*)s1.Get(k)) == null) continue;
        e = f.RefAt(k); return true;
      }
      e = default; c1 = null; return false;
    }
    public bool Next(out EntityRef e, out T1 c1) {
      if (NextUnsafe(out e, out var p1)) { c1 = *p1; return true; }
      c1 = default; return false;
    }
  }

  public unsafe struct ComponentFilter<T1, T2> where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent {
    readonly Frame f; int i;
    internal ComponentFilter(Frame frame) { f = frame; i = 0; }
    public bool NextUnsafe(out EntityRef e, out T1* c1, out T2* c2) {
      var s1 = f.Store<T1>(false); var s2 = f.Store<T2>(false);
      while (s1 != null && s2 != null && i < f.entitySlotCount) {
        int k = i++;
        if (!f.alive[k] || (c1 = (T1*)s1.Get(k)) == null || (c2 = (T2*)s2.Get(k)) == null) continue;
        e = f.RefAt(k); return true;
      }
      e = default; c1 = null; c2 = null; return false;
    }
    public bool Next(out EntityRef e, out T1 c1, out T2 c2) {
      if (NextUnsafe(out e, out var p1, out var p2)) { c1 = *p1; c2 = *p2; return true; }
      c1 = default; c2 = default; return false;
    }
  }

  public unsafe struct ComponentFilter<T1, T2, T3> where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent {
    readonly Frame f; int i;
    internal ComponentFilter(Frame frame) { f = frame; i = 0; }
    public bool NextUnsafe(out EntityRef e, out T1* c1, out T2* c2, out T3* c3) {
      var s1 = f.Store<T1>(false); var s2 = f.Store<T2>(false); var s3 = f.Store<T3>(false);
      while (s1 != null && s2 != null && s3 != null && i < f.entitySlotCount) {
        int k = i++;
        if (!f.alive[k] || (c1 = (T1*)s1.Get(k)) == null || (c2 = (T2*)s2.Get(k)) == null || (c3 = (T3*)s3.Get(k)) == null) continue;
        e = f.RefAt(k); return true;
      }
      e = default; c1 = null; c2 = null; c3 = null; return false;
    }
    public bool Next(out EntityRef e, out T1 c1, out T2 c2, out T3 c3) {
      if (NextUnsafe(out e, out var p1, out var p2, out var p3)) { c1 = *p1; c2 = *p2; c3 = *p3; return true; }
      c1 = default; c2 = default; c3 = default; return false;
    }
  }

  /// A set of component types a filter excludes (without) or needs one of (any); the game passes only the empty default.
  public readonly struct ComponentSet { }

  public struct EntityComponentPair<T> where T : unmanaged, IComponent {
    public EntityRef Entity;
    public T Component;
    public readonly void Deconstruct(out EntityRef entity, out T component) { entity = Entity; component = Component; }
  }

  public struct ComponentIterator<T> where T : unmanaged, IComponent {
    ComponentFilter<T> filter;
    EntityComponentPair<T> current;
    internal ComponentIterator(Frame f) { filter = new ComponentFilter<T>(f); current = default; }
    public ComponentIterator<T> GetEnumerator() => this;
    public EntityComponentPair<T> Current => current;
    public bool MoveNext() {
      if (!filter.Next(out var e, out var c)) return false;
      current = new EntityComponentPair<T> { Entity = e, Component = c };
      return true;
    }
  }

  /// Deterministic random numbers (PCG32) kept in the frame's globals.
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct RNGSession {
    public const int SIZE = 16;
    [FieldOffset(0)] ulong state;
    [FieldOffset(8)] ulong inc;
    public RNGSession(int seed) {
      state = 0; inc = ((ulong)(uint)seed << 1) | 1;
      NextUInt(); state += 0x853c49e6748fea9bUL ^ (ulong)seed; NextUInt();
    }
    public uint NextUInt() {
      var old = state;
      state = unchecked(old * 6364136223846793005UL + inc);
      uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
      int rot = (int)(old >> 59);
      return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
    }
    /// A value in [0, 1).
    public FP Next() => FP.FromRaw(NextUInt() & (FP.RAW_ONE - 1));
    public FP Next(FP min, FP max) => min + (max - min) * Next();
    /// An int in [min, max).
    public int Next(int min, int max) => max <= min ? min : min + (int)(NextUInt() % (uint)(max - min));
    public override readonly int GetHashCode() => HashCode.Combine(state, inc);
  }

  [StructLayout(LayoutKind.Explicit, Size = 48)]
  public struct FrameMetaData {
    public const int SIZE = 48;
    [FieldOffset(0)] public int Number;
    public override readonly int GetHashCode() => Number;
  }

  /// Reads or writes frame data through a BitStream (raw bytes per field).
  public sealed unsafe class FrameSerializer {
    public readonly BitStream Stream;
    public FrameSerializer(BitStream stream) { Stream = stream; }
    public bool Writing => Stream.Writing;
    public bool Reading => Stream.Reading;
    public void Serialize<T>(T* value) where T : unmanaged => Stream.Serialize((byte*)value, sizeof(T));
  }

  public partial struct FrameEvents {
    readonly Frame _f;
    internal FrameEvents(Frame f) { _f = f; }
    public Frame Frame => _f;
  }

  public partial struct FrameSignals {
    readonly Frame _f;
    internal FrameSignals(Frame f) { _f = f; }
    public void OnPlayerAdded(PlayerRef player, bool firstTime) { foreach (var s in _f.SignalTargets<ISignalOnPlayerAdded>()) s.OnPlayerAdded(_f, player, firstTime); }
    public void OnPlayerRemoved(PlayerRef player) { foreach (var s in _f.SignalTargets<ISignalOnPlayerRemoved>()) s.OnPlayerRemoved(_f, player); }
    public void OnPlayerDisconnected(PlayerRef player) { foreach (var s in _f.SignalTargets<ISignalOnPlayerDisconnected>()) s.OnPlayerDisconnected(_f, player); }
  }

  public partial class RuntimeConfig {
    public int Seed;
    public AssetRef<Map> Map;
  }

  public partial class RuntimePlayer {
    public string PlayerNickname;
  }
}
