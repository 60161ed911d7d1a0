// Stand-in for Quantum's 3D physics components (PhysicsCollider3D, PhysicsBody3D), collision callbacks and physics globals.
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  [Flags]
  public enum CallbackFlags { None = 0, OnDynamicCollision = 1, OnDynamicTrigger = 2 }

  public unsafe struct PhysicsCollider3D : IComponent {
    public Shape3D Shape;
    public bool Enabled, IsTrigger;
    public int Layer;
    internal CallbackFlags Callbacks;

    /// A compound shape is copied, so the caller may free its own persistent compound afterwards.
    public static PhysicsCollider3D Create(FrameBase frame, Shape3D shape, AssetObject material = null, bool isTrigger = false, int layer = 0) {
      if (shape.Type == Shape3DType.Compound) shape.Compound = shape.Compound.Copy();
      // The material argument is dropped in this stub, while Quantum keeps it on the collider as
      // its physics material.
      return new PhysicsCollider3D { Shape = shape, Enabled = true, IsTrigger = isTrigger, Layer = layer };
    }
  }

  /// A rigid body moved by PhysicsSystem3D. Inertia is a box inertia over the collider's bounds.
  public unsafe struct PhysicsBody3D : IComponent {
    public FPVector3 Velocity, AngularVelocity, Force, Torque, CenterOfMass;
    public FP Mass, Drag, AngularDrag, InertiaScale;
    public bool IsKinematic, UseContinuousCollisionDetection;
    internal FPVector3 Inertia;

    public static PhysicsBody3D CreateDynamic(FP mass, FP drag = default, FP angularDrag = default, FPVector3 centerOfMass = default) =>
      new PhysicsBody3D { Mass = mass, Drag = drag, AngularDrag = angularDrag, CenterOfMass = centerOfMass, InertiaScale = 1 };

    /// <summary>
    /// Empty in this stub, whereas Quantum's WakeUp wakes a sleeping body.
    /// </summary>
    public void WakeUp() { }
    public void AddForce(FPVector3 force) => Force += force;
    public void AddTorque(FPVector3 torque) => Torque += torque;
    public void AddForceAtPosition(FPVector3 force, FPVector3 position, Transform3D* transform) {
      Force += force;
      Torque += FPVector3.Cross(position - WorldCenterOfMass(*transform), force);
    }
    public void AddLinearImpulse(FPVector3 impulse) { if (Mass > 0) Velocity += impulse / Mass; }
    public void AddLinearImpulseAtPosition(FPVector3 impulse, FPVector3 position, Transform3D transform) {
      AddLinearImpulse(impulse);
      AngularVelocity += InverseInertiaWorld(transform.Rotation, FPVector3.Cross(position - WorldCenterOfMass(transform), impulse));
    }
    public FPVector3 GetPointVelocity(FPVector3 point, Transform3D* transform) =>
      Velocity + FPVector3.Cross(AngularVelocity, point - WorldCenterOfMass(*transform));

    public void ResetInertia(FrameBase frame, EntityRef entity) {
      Inertia = default;
      if (frame.TryGet(entity, out PhysicsCollider3D collider)) Inertia = Physics3D.PhysicsGeometry.BoxInertia(collider.Shape, Mass) * InertiaScale;
    }

    internal readonly FPVector3 WorldCenterOfMass(Transform3D t) => t.Position + Physics3D.PhysicsGeometry.Rot(t.Rotation) * CenterOfMass;

    internal readonly FPVector3 InverseInertiaWorld(FPQuaternion rotation, FPVector3 v) {
      if (Inertia.X <= 0 || Inertia.Y <= 0 || Inertia.Z <= 0) return FPVector3.Zero;
      rotation = Physics3D.PhysicsGeometry.Rot(rotation);
      var local = FPQuaternion.Inverse(rotation) * v;
      return rotation * new FPVector3(local.X / Inertia.X, local.Y / Inertia.Y, local.Z / Inertia.Z);
    }
  }

  public struct ContactPoints3D {
    public int Count;
    public FPVector3 Average;
  }

  public struct CollisionInfo3D {
    public EntityRef Entity, Other;
    public bool IsSpeculativeCcdCollision;
    public ContactPoints3D ContactPoints;
    public FPVector3 ContactNormal;
  }

  public interface ISignalOnCollision3D {
    void OnCollision3D(Frame frame, CollisionInfo3D info);
  }

  [StructLayout(LayoutKind.Sequential, Size = 16)]
  public struct PhysicsEngineState { public const int SIZE = 16; }

  [StructLayout(LayoutKind.Sequential, Size = 296)]
  public struct PhysicsSceneSettings { public const int SIZE = 296; }
}
