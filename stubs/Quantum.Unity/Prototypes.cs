// Stand-in for Quantum's Unity-side prototype baking: QuantumEntityPrototype, QuantumUnityPrototypeAdapter and QuantumEntityPrototypeConverter.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quantum {
  /// <summary>Marks a GameObject as an entity prototype: its transform, view and component adapters bake into an EntityPrototype.</summary>
  public class QuantumEntityPrototype : MonoBehaviour {
    public bool HasTransform3D = true;
    public AssetRef<EntityView> View;
    public List<QuantumUnityPrototypeAdapter> Adapters = new List<QuantumUnityPrototypeAdapter>();
  }

  public abstract class QuantumUnityPrototypeAdapter {
    public abstract ComponentPrototype ConvertPrototype(QuantumEntityPrototypeConverter converter);
  }

  /// <summary>Editor-side data of one component, turned into the simulation's prototype by Convert.</summary>
  public abstract class QuantumUnityPrototypeAdapter<T> : QuantumUnityPrototypeAdapter where T : ComponentPrototype {
    public abstract T Convert(QuantumEntityPrototypeConverter converter);
    public sealed override ComponentPrototype ConvertPrototype(QuantumEntityPrototypeConverter converter) => Convert(converter);
  }

  /// <summary>
  /// One conversion pass over a set of entity prototypes (a map's entities, or a single prefab): entity references
  /// resolve to the MapEntityId of their target within the pass.
  /// </summary>
  public sealed class QuantumEntityPrototypeConverter {
    readonly List<QuantumEntityPrototype> pass = new List<QuantumEntityPrototype>();

    public QuantumEntityPrototypeConverter(params QuantumEntityPrototype[] entities) { pass.AddRange(entities); }

    public void Convert(QuantumEntityPrototype value, out MapEntityId result) {
      int index = value == null ? -1 : pass.IndexOf(value);
      result = index < 0 ? MapEntityId.Invalid : MapEntityId.Create(index);
    }

    public void Convert<T>(T value, out T result) => result = value;

    public void Convert<T>(T[] value, out T[] result) => result = value == null ? null : (T[])value.Clone();

    /// <summary>Builds the EntityPrototype asset for one prototype: Transform3D from the GameObject, its View, then each adapter's Convert.</summary>
    public EntityPrototype Bake(QuantumEntityPrototype entity) {
      var components = new List<ComponentPrototype>();
      if (entity.HasTransform3D)
        components.Add(new Prototypes.Transform3DPrototype { Position = entity.transform.position.ToFPVector3(), Rotation = entity.transform.eulerAngles.ToFPVector3() });
      if (entity.View.IsValid) components.Add(new Prototypes.ViewPrototype { Current = entity.View });
      foreach (var adapter in entity.Adapters) components.Add(adapter.ConvertPrototype(this));
      return new EntityPrototype { Name = entity.name, Components = components.ToArray() };
    }

    /// <summary>Bakes a prefab's QuantumEntityPrototype on its own.</summary>
    public static EntityPrototype Bake(GameObject prefab) {
      var entity = prefab.GetComponent<QuantumEntityPrototype>();
      if (entity == null) throw new ArgumentException($"{prefab.name} has no QuantumEntityPrototype.");
      return new QuantumEntityPrototypeConverter(entity).Bake(entity);
    }
  }
}
