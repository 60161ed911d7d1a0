/*
 * Keeps a catalog of content definitions looked up by integer ID or by string key, and spawns
 * entities from them. `TryGet` runs a binary search, so `Definitions` must be sorted by ascending
 * `Id`. `Get` and `ResolveId` also reject entries whose `Enabled` is false. `HeistContentSpawn`
 * finds the catalog through the runtime config's `HeistWorld` asset. It then creates and positions
 * the prototype and attaches a `HeistContent` component that starts at full health.
 */
using Photon.Deterministic;
using System;

namespace Quantum {
  [System.Serializable]
  public sealed class HeistContentDefinition {
    public int Id;
    public string Key;
    public bool Enabled;
    public HeistContentCategory Category;
    public HeistContentKind Kind;
    public AssetRef<EntityPrototype> Prototype;
    public int Value;
    public FP MaxHealth;
    public FP MoveSpeed;
  }

  public sealed class HeistContentCatalog : AssetObject {
    public HeistContentDefinition[] Definitions = Array.Empty<HeistContentDefinition>();
    public string SourceHash;

    /// <summary>
    /// Returns the entry even when it is disabled. With an empty array `high` starts at -1 and the
    /// loop never runs. Example: IDs [2,5,9] and id 9 give middle 1 (5 &lt; 9), then low 2, then
    /// middle 2, which matches. If IDs repeat, any one of them may be found.
    /// </summary>
    public bool TryGet(int id, out HeistContentDefinition definition) {
      var low = 0;
      var high = Definitions.Length - 1;
      while (low <= high) {
        var middle = low + (high - low) / 2;
        var candidate = Definitions[middle];
        if (candidate.Id == id) { definition = candidate; return true; }
        if (candidate.Id < id) low = middle + 1; else high = middle - 1;
      }
      definition = null;
      return false;
    }

    public HeistContentDefinition Get(int id) {
      // A missing ID and a disabled entry fail in the same way, so callers cannot tell the two
      // apart.
      if (!TryGet(id, out var definition) || !definition.Enabled) {
        throw new InvalidOperationException($"Content ID {id} is missing or retired.");
      }
      return definition;
    }

    /// <summary>
    /// Scans linearly with an ordinal, case-sensitive compare and returns the first enabled match,
    /// skipping disabled entries that share the key.
    /// </summary>
    public int ResolveId(string key) {
      foreach (var definition in Definitions) {
        if (definition.Enabled && string.Equals(definition.Key, key, StringComparison.Ordinal)) return definition.Id;
      }
      throw new InvalidOperationException($"Content key '{key}' is missing or retired.");
    }
  }

  public static class HeistContentSpawn {
    public static EntityRef Create(Frame frame, int contentId, FPVector3 position, FPQuaternion rotation) {
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      var catalog = frame.FindAsset<HeistContentCatalog>(world.ContentCatalog);
      var definition = catalog.Get(contentId);
      if (definition.Kind != HeistContentKind.QuantumPrototype || !definition.Prototype.IsValid) {
        throw new InvalidOperationException($"{definition.Key} is level scenery, not a Quantum spawn prototype.");
      }
      var entity = frame.Create(definition.Prototype);
      // A prototype without `Transform3D` could not be placed, so the new entity is destroyed
      // before throwing.
      if (!frame.TryGet<Transform3D>(entity, out var transform)) {
        frame.Destroy(entity);
        throw new InvalidOperationException($"{definition.Key} requires a Transform3D prototype.");
      }
      transform.Position = position;
      transform.Rotation = rotation;
      frame.Set(entity, transform);
      // Records which definition produced the entity and starts its health at the definition's
      // `MaxHealth`.
      frame.Set(entity, new HeistContent { DefinitionId = contentId, Health = definition.MaxHealth });
      return entity;
    }
  }
}
