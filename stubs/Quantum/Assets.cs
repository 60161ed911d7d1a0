// Stand-in for Quantum's asset system: AssetObject, AssetGuid, AssetRef/AssetRef<T>, the asset database and core asset types.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Quantum {
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct AssetGuid : IEquatable<AssetGuid> {
    [FieldOffset(0)] public long Value;
    public AssetGuid(long value) { Value = value; }
    public readonly bool IsValid => Value != 0;
    public static bool operator ==(AssetGuid a, AssetGuid b) => a.Value == b.Value;
    public static bool operator !=(AssetGuid a, AssetGuid b) => a.Value != b.Value;
    public readonly bool Equals(AssetGuid o) => Value == o.Value;
    public override readonly bool Equals(object o) => o is AssetGuid g && g.Value == Value;
    public override readonly int GetHashCode() => Value.GetHashCode();
    public override readonly string ToString() => Value.ToString();
  }

  /// Base of every simulation asset. A plain class: register it (AssetDB.Register) or turn it into an AssetRef.
  [Serializable]
  public class AssetObject {
    public AssetGuid Guid;
    public string Name;
  }

  /// The process-wide asset database frames look assets up in.
  public static class AssetDB {
    static readonly Dictionary<long, AssetObject> assets = new Dictionary<long, AssetObject>();
    static long next;
    public static AssetGuid Register(AssetObject asset) {
      if (asset == null) return default;
      lock (assets) {
        if (!asset.Guid.IsValid) asset.Guid = new AssetGuid(++next);
        else if (asset.Guid.Value > next) next = asset.Guid.Value;
        assets[asset.Guid.Value] = asset;
        return asset.Guid;
      }
    }
    public static AssetObject Find(AssetGuid guid) {
      lock (assets) return guid.IsValid && assets.TryGetValue(guid.Value, out var a) ? a : null;
    }
    public static T Find<T>(AssetGuid guid) where T : AssetObject => Find(guid) as T;
  }

  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct AssetRef : IEquatable<AssetRef> {
    public const int SIZE = 8;
    [FieldOffset(0)] public AssetGuid Id;
    public AssetRef(AssetGuid id) { Id = id; }
    public readonly bool IsValid => Id.IsValid;
    public static bool operator ==(AssetRef a, AssetRef b) => a.Id == b.Id;
    public static bool operator !=(AssetRef a, AssetRef b) => a.Id != b.Id;
    public static implicit operator AssetRef(AssetObject asset) => new AssetRef(AssetDB.Register(asset));
    public readonly bool Equals(AssetRef o) => Id == o.Id;
    public override readonly bool Equals(object o) => o is AssetRef r && r.Id == Id;
    public override readonly int GetHashCode() => Id.GetHashCode();
  }

  [Serializable, StructLayout(LayoutKind.Sequential)]
  public struct AssetRef<T> : IEquatable<AssetRef<T>> where T : AssetObject {
    public const int SIZE = 8;
    public AssetGuid Id;
    public AssetRef(AssetGuid id) { Id = id; }
    public readonly bool IsValid => Id.IsValid;
    public static bool operator ==(AssetRef<T> a, AssetRef<T> b) => a.Id == b.Id;
    public static bool operator !=(AssetRef<T> a, AssetRef<T> b) => a.Id != b.Id;
    /// Registers the asset (gives it a guid) and refers to it.
    public static implicit operator AssetRef<T>(T asset) => new AssetRef<T>(AssetDB.Register(asset));
    public static implicit operator AssetRef(AssetRef<T> r) => new AssetRef(r.Id);
    public static explicit operator AssetRef<T>(AssetRef r) => new AssetRef<T>(r.Id);
    public readonly bool Equals(AssetRef<T> o) => Id == o.Id;
    public override readonly bool Equals(object o) => o is AssetRef<T> r && r.Id == Id;
    public override readonly int GetHashCode() => Id.GetHashCode();
  }

  /// An entity template: its component prototypes are added in order by Frame.Create(AssetRef<EntityPrototype>).
  public class EntityPrototype : AssetObject {
    public ComponentPrototype[] Components = Array.Empty<ComponentPrototype>();
  }

  /// The view a presentation layer shows for an entity.
  public class EntityView : AssetObject {
    public UnityEngine.GameObject Prefab;
  }

  /// The map: the physics and navigation parts (static colliders, navmeshes) are added by their own files.
  public partial class Map : AssetObject {
  }
}
