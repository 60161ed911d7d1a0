/*
 * Marks a scene prop as carryable loot and holds its carry, weight, range and mouth-grip settings.
 * In the editor, Reset fits the required box collider around every child mesh. At runtime, Awake
 * hides the prop's own renderers and colliders once a baked view is linked, and logs an error if
 * it is not.
 */
using System;
using UnityEngine;

namespace RaccoonHeist {
  /// <summary>Authored prop proxy. A baked view hides its renderers/colliders, so the prop is player-carryable when authorized by Quantum data.</summary>
  [AddComponentMenu("Raccoon Heist/Stealable Item"), DisallowMultipleComponent, RequireComponent(typeof(BoxCollider)), DefaultExecutionOrder(-180)]
  public sealed class HeistStealable : MonoBehaviour {
    public string DisplayName = "Loot";
    public Quantum.HeistCarryMode CarryMode;
    [Min(0)] public float WeightKg = 0.3f;
    [Range(0.2f, 1.5f)] public float InteractionRange = 0.8f;
    [Tooltip("Item rotation relative to the carry socket. Geometry keeps its authored size.")]
    public Vector3 CarryEuler;
    public Vector3 CarryOffset;
    [Header("Mouth grip")]
    [Tooltip("Thickness in metres at the bite point, not the item's total size. The lower jaw opens to fit this grip.")][Range(.01f,.08f)] public float MouthGripThickness = .035f;
    [Tooltip("Optional child marker at the part to bite. Empty uses the collider center. Carry Euler sets the item's orientation.")]
    public Transform MouthGrip;
    /// <summary>
    /// Filled in by the level bake; its presence is what lets Awake hide the authored geometry.
    /// </summary>
    [HideInInspector] public Quantum.EntityView BakedView;

    /// <summary>
    /// Transforms all 8 corners of each mesh's local bounds into this object's space, so rotated or
    /// scaled child meshes still fit inside the box.
    /// </summary>
    void Reset() {
      DisplayName = gameObject.name;
      var box = GetComponent<BoxCollider>();
      bool found = false;
      Bounds local = default;
      foreach (var mesh in GetComponentsInChildren<MeshFilter>(true)) {
        if (mesh.sharedMesh == null) continue;
        var bounds = mesh.sharedMesh.bounds;
        for (int i = 0; i < 8; ++i) {
          var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
          var point = transform.InverseTransformPoint(mesh.transform.TransformPoint(corner));
          if (!found) { local = new Bounds(point, Vector3.zero); found = true; } else local.Encapsulate(point);
        }
      }
      // With no meshes found, the collider keeps its current center and size.
      if (!found) return;
      box.center = local.center; box.size = local.size;
    }

    void Awake() {
      // Without a baked view, the prop stays visible and collidable.
      if (BakedView == null) { Debug.LogError("Stealable Item needs Bake Active Co-op Level before play.", this); return; }
      foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
      foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = false;
    }
  }
}
