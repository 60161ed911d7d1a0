// Stand-in for Quantum's 3D physics shapes (Shape3D, compound shapes) and the map's static colliders.
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  public enum Shape3DType : byte { None, Sphere, Box, Capsule, Plane, Compound }

  /// A shape in its owner's local space. Capsules run along local Y: Extent is half the straight part.
  /// Plane (statics only): the plane through the owner's position with normal Rotation*Up, solid below.
  public unsafe struct Shape3D {
    public Shape3DType Type;
    public FPVector3 PositionOffset;
    public FPQuaternion RotationOffset;
    public FPVector3 BoxExtents;
    public FP Radius, Extent;
    public int UserTag;
    public CompoundShape3D Compound;

    public static Shape3D CreateSphere(FP radius, FPVector3 center = default) =>
      new Shape3D { Type = Shape3DType.Sphere, Radius = radius, PositionOffset = center, RotationOffset = FPQuaternion.Identity };
    public static Shape3D CreateBox(FPVector3 extents, FPVector3 center = default, FPQuaternion? rotation = null) =>
      new Shape3D { Type = Shape3DType.Box, BoxExtents = extents, PositionOffset = center, RotationOffset = rotation ?? FPQuaternion.Identity };
    public static Shape3D CreateCapsule(FP radius, FP extent, FPVector3 center = default) =>
      new Shape3D { Type = Shape3DType.Capsule, Radius = radius, Extent = FPMath.Max(0, extent), PositionOffset = center, RotationOffset = FPQuaternion.Identity };
    public static Shape3D CreatePersistentCompound() => new Shape3D { Type = Shape3DType.Compound, RotationOffset = FPQuaternion.Identity };
  }

  /// Child shapes of a compound, held in native memory so the shape stays an unmanaged value.
  public unsafe struct CompoundShape3D {
    internal Shape3D* Shapes;
    internal int Count, Capacity;

    public void AddShape(FrameBase frame, ref Shape3D shape) {
      if (Count == Capacity) {
        Capacity = Math.Max(4, Capacity * 2);
        Shapes = (Shape3D*)NativeMemory.Realloc(Shapes, (nuint)(Capacity * sizeof(Shape3D)));
      }
      Shapes[Count++] = shape;
    }

    /// Children may be edited in place (for example a tagged box replaced by a new one).
    public bool GetShapes(FrameBase frame, out Shape3D* shapes, out int count) {
      shapes = Shapes; count = Count;
      return Shapes != null;
    }

    public void FreePersistent(FrameBase frame) {
      if (Shapes != null) NativeMemory.Free(Shapes);
      Shapes = null; Count = Capacity = 0;
    }

    internal CompoundShape3D Copy() {
      var copy = new CompoundShape3D();
      for (var i = 0; i < Count; i++) copy.AddShape(null, ref Shapes[i]);
      return copy;
    }
  }

  [Serializable]
  public struct StaticCollider3D {
    public FPVector3 Position;
    public FPQuaternion Rotation;
    public Shape3D Shape;
    public int Layer;
    public bool IsTrigger;
  }

  public partial class Map {
    /// The level's static colliders; a hit's StaticColliderIndex is the index in this array.
    public StaticCollider3D[] StaticColliders3D = Array.Empty<StaticCollider3D>();
  }
}
