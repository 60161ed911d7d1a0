// Stand-in for Quantum's prototype support: ComponentPrototype, StructPrototype, MapEntityId, materialization context, PrototypeValidator.
using System;
using Quantum.Core;

namespace Quantum {
  [Serializable]
  public abstract class ComponentPrototype {
    public abstract bool AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context);
  }
  [Serializable]
  public abstract class ComponentPrototype<T> : ComponentPrototype where T : unmanaged, IComponent { }
  [Serializable]
  public abstract class StructPrototype { }

  /// An index into the map entities a prototype refers to (0 = none).
  [Serializable]
  public struct MapEntityId : IEquatable<MapEntityId> {
    public int Value;
    public static MapEntityId Invalid => default;
    public static MapEntityId None => default;
    public readonly bool IsValid => Value > 0;
    public static MapEntityId Create(int index) => new MapEntityId { Value = index + 1 };
    public readonly bool Equals(MapEntityId o) => Value == o.Value;
    public override readonly bool Equals(object o) => o is MapEntityId m && m.Value == Value;
    public override readonly int GetHashCode() => Value;
  }

  public readonly struct PrototypeMaterializationContext {
    public readonly Frame Frame;
    public readonly EntityRef Entity;
    /// Entities map entity ids resolve to (id N → MapEntities[N-1]).
    public readonly EntityRef[] MapEntities;
    public PrototypeMaterializationContext(Frame frame, EntityRef entity, EntityRef[] mapEntities = null) { Frame = frame; Entity = entity; MapEntities = mapEntities; }
  }

  public static class PrototypeValidator {
    public static bool FindMapEntity(MapEntityId id, in PrototypeMaterializationContext context, out EntityRef entity) {
      var map = context.MapEntities;
      entity = id.IsValid && map != null && id.Value <= map.Length ? map[id.Value - 1] : EntityRef.None;
      return entity.IsValid;
    }
    public static int CheckLength<T>(T[] array, int length, in PrototypeMaterializationContext context) =>
      array == null ? 0 : Math.Min(array.Length, length);
  }
}

namespace Quantum.Prototypes {
  using Photon.Deterministic;

  [Serializable]
  public class Transform3DPrototype : ComponentPrototype<Transform3D> {
    public FPVector3 Position;
    /// Euler angles in degrees.
    public FPVector3 Rotation;
    public override bool AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) =>
      f.Set(entity, new Transform3D { Position = Position, Rotation = FPQuaternion.Euler(Rotation) }) == SetResult.ComponentAdded;
  }

  [Serializable]
  public class ViewPrototype : ComponentPrototype<View> {
    public AssetRef<EntityView> Current;
    public override bool AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) =>
      f.Set(entity, new View { Current = Current }) == SetResult.ComponentAdded;
  }
}
