// Stand-in for Quantum's core components: Transform3D and View.
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public struct Transform3D : IComponent {
    public const int SIZE = 56;
    [FieldOffset(0)] public FPVector3 Position;
    [FieldOffset(24)] public FPQuaternion Rotation;
    public static Transform3D Create(FPVector3 position = default, FPQuaternion? rotation = null) =>
      new Transform3D { Position = position, Rotation = rotation ?? FPQuaternion.Identity };
    public readonly FPVector3 Forward => Rotation * FPVector3.Forward;
    public readonly FPVector3 Up => Rotation * FPVector3.Up;
    public readonly FPVector3 Right => Rotation * FPVector3.Right;
    public readonly FPVector3 TransformPoint(FPVector3 p) => Position + Rotation * p;
    public readonly FPVector3 InverseTransformPoint(FPVector3 p) => FPQuaternion.Inverse(Rotation) * (p - Position);
    public readonly FPVector3 TransformDirection(FPVector3 d) => Rotation * d;
    public readonly FPVector3 InverseTransformDirection(FPVector3 d) => FPQuaternion.Inverse(Rotation) * d;
    public override readonly int GetHashCode() { unchecked { return Position.GetHashCode() * 31 + Rotation.GetHashCode(); } }
  }

  [StructLayout(LayoutKind.Explicit)]
  public struct View : IComponent {
    public const int SIZE = 8;
    [FieldOffset(0)] public AssetRef<EntityView> Current;
    public override readonly int GetHashCode() => Current.GetHashCode();
  }
}
