// Stand-in for Quantum's 3D physics step: moves dynamic bodies by their forces, gravity and velocity, resolves their
// contacts with static, kinematic and other dynamic colliders, and raises ISignalOnCollision3D for bodies that asked for it.
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum {
  public unsafe class PhysicsSystem3D : SystemMainThread {
    /// <summary>
    /// Gravity is a fixed constant in this stub. In Quantum, it is read from the physics settings
    /// of the simulation config.
    /// </summary>
    static readonly FPVector3 Gravity = new FPVector3(0, -(FP)981 / 100, 0);
    /// <summary>
    /// A single friction value is used for every contact in this stub. Quantum takes friction from
    /// the physics materials of the colliders involved.
    /// </summary>
    static readonly FP Friction = FP._0_50;
    internal const QueryOptions Solids = QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics;

    struct Contact { public CollisionInfo3D Info; public FPVector3 Sum; }

    public override void Update(Frame frame) {
      var dt = frame.DeltaTime;
      var contacts = new Dictionary<(EntityRef, EntityRef, int), Contact>();
      var bodies = frame.Filter<PhysicsBody3D, Transform3D>();
      while (bodies.NextUnsafe(out var entity, out var body, out var transform)) {
        if (body->IsKinematic || body->Mass <= 0) { body->Force = body->Torque = FPVector3.Zero; continue; }
        frame.Unsafe.TryGetPointer<PhysicsCollider3D>(entity, out var collider);
        if (collider != null && body->Inertia == FPVector3.Zero) body->ResetInertia(frame, entity);
        transform->Rotation = PhysicsGeometry.Rot(transform->Rotation);
        body->Velocity += (body->Force / body->Mass + Gravity) * dt;
        body->AngularVelocity += body->InverseInertiaWorld(transform->Rotation, body->Torque) * dt;
        body->Velocity *= FPMath.Max(0, 1 - body->Drag * dt);
        body->AngularVelocity *= FPMath.Max(0, 1 - body->AngularDrag * dt);
        body->Force = body->Torque = FPVector3.Zero;
        var solid = collider != null && collider->Enabled && !collider->IsTrigger;
        var steps = solid ? Math.Clamp(FPMath.CeilToInt(body->Velocity.Magnitude * dt / FPMath.Max(Thin(collider->Shape) / 2, FP._1 / 100)), 1, 8) : 1;
        for (var step = 0; step < steps; step++) {
          transform->Position += body->Velocity * (dt / steps);
          transform->Rotation = Turn(transform->Rotation, body->AngularVelocity * (dt / steps));
          if (solid && Resolve(frame, entity, body, transform, collider, contacts) && step == steps - 1 &&
              body->Velocity.SqrMagnitude < FP._1 / 2500 && body->AngularVelocity.SqrMagnitude < FP._1 / 400)
            body->Velocity = body->AngularVelocity = FPVector3.Zero;
        }
      }
      foreach (var contact in contacts.Values) {
        var info = contact.Info;
        info.ContactPoints.Average = contact.Sum / info.ContactPoints.Count;
        // This stub raises only ISignalOnCollision3D, once per recorded pair in each update.
        // Quantum also raises collision enter and exit signals and trigger signals, and none of
        // these fire here.
        foreach (var target in frame.SignalTargets<ISignalOnCollision3D>()) target.OnCollision3D(frame, info);
      }
    }

    static FPQuaternion Turn(FPQuaternion q, FPVector3 angle) {
      if (angle == FPVector3.Zero) return q;
      var spin = new FPQuaternion(angle.X, angle.Y, angle.Z, 0) * q;
      return new FPQuaternion(q.X + spin.X / 2, q.Y + spin.Y / 2, q.Z + spin.Z / 2, q.W + spin.W / 2).Normalized;
    }

    static FP Thin(in Shape3D shape) {
      var list = new List<WorldShape>();
      PhysicsGeometry.Place(in shape, FPVector3.Zero, FPQuaternion.Identity, list);
      FP thin = 1;
      foreach (var s in list) thin = FPMath.Min(thin, s.Type == Shape3DType.Box ? FPMath.Min(s.Extents.X, FPMath.Min(s.Extents.Y, s.Extents.Z)) : s.Radius);
      return thin;
    }

    /// True when the body touched something.
    static bool Resolve(Frame frame, EntityRef entity, PhysicsBody3D* body, Transform3D* transform, PhysicsCollider3D* collider, Dictionary<(EntityRef, EntityRef, int), Contact> contacts) {
      var points = new List<FPVector3>();
      for (var pass = 0; pass < 2; pass++) {
        var shapes = new List<WorldShape>();
        PhysicsGeometry.Place(in collider->Shape, transform->Position, transform->Rotation, shapes);
        if (shapes.Count == 0) return false;
        FPVector3 min = shapes[0].Min, max = shapes[0].Max;
        foreach (var s in shapes) { min = FPVector3.Min(min, s.Min); max = FPVector3.Max(max, s.Max); }
        var touched = false;
        foreach (var other in frame.Physics3D.Gather(Solids, -1, min, max, entity)) {
          FP depth = 0; FPVector3 normal = default, point = default; WorldShape mine = default, theirs = default;
          foreach (var q in shapes)
          foreach (var s in other.Shapes)
            if (PhysicsGeometry.Touches(s, q.Min, q.Max) && PhysicsGeometry.Overlap(q, s, out var d, out var n, out var p) && d > depth) {
              depth = d; normal = n; point = p; mine = q; theirs = s;
            }
          if (depth <= 0) continue;
          PhysicsGeometry.Contacts(mine, theirs, point, points);
          touched = true;
          PhysicsBody3D* otherBody = null; Transform3D* otherTransform = null;
          if (other.Kind == PhysicsEngine3D.Dynamic) {
            frame.Unsafe.TryGetPointer(other.Entity, out otherBody);
            frame.Unsafe.TryGetPointer(other.Entity, out otherTransform);
            if (otherBody->Mass <= 0) otherBody = null;
          }
          var share = otherBody == null ? FP._1 : otherBody->Mass / (body->Mass + otherBody->Mass);
          transform->Position += normal * (depth * share);
          if (otherBody != null) otherTransform->Position -= normal * (depth * (1 - share));
          Impulse(body, *transform, otherBody, otherTransform, normal, points);
          Record(contacts, frame, entity, collider, other.Entity, other.StaticIndex, normal, point);
          if (otherBody != null && frame.Unsafe.TryGetPointer<PhysicsCollider3D>(other.Entity, out var otherCollider))
            Record(contacts, frame, other.Entity, otherCollider, entity, -1, -normal, point);
        }
        if (!touched) return pass > 0;
      }
      return true;
    }

    /// Inelastic contact impulses with friction over the contact points (accumulated and clamped, so a resting face settles);
    /// the other body is immovable when null.
    static void Impulse(PhysicsBody3D* a, Transform3D ta, PhysicsBody3D* b, Transform3D* tb, FPVector3 n, List<FPVector3> points) {
      var pushed = new FP[points.Count];
      for (var round = 0; round < 8; round++)
        for (var i = 0; i < points.Count; i++) {
          Arms(a, ta, b, tb, points[i], out var ra, out var rb);
          var total = FPMath.Max(0, pushed[i] - FPVector3.Dot(Relative(a, ra, b, rb), n) / Resistance(a, ta, ra, b, tb, rb, n));
          Apply(a, ta, ra, b, tb, rb, n * (total - pushed[i]));
          pushed[i] = total;
        }
      for (var i = 0; i < points.Count; i++) {
        Arms(a, ta, b, tb, points[i], out var ra, out var rb);
        var relative = Relative(a, ra, b, rb);
        var tangent = relative - n * FPVector3.Dot(relative, n);
        var slide = tangent.Magnitude;
        if (slide <= FP._1 / 10000) continue;
        tangent /= slide;
        Apply(a, ta, ra, b, tb, rb, -tangent * FPMath.Min(slide / Resistance(a, ta, ra, b, tb, rb, tangent), Friction * pushed[i]));
      }
    }

    static void Arms(PhysicsBody3D* a, Transform3D ta, PhysicsBody3D* b, Transform3D* tb, FPVector3 p, out FPVector3 ra, out FPVector3 rb) {
      ra = p - a->WorldCenterOfMass(ta);
      rb = b == null ? FPVector3.Zero : p - b->WorldCenterOfMass(*tb);
    }

    static FPVector3 Relative(PhysicsBody3D* a, FPVector3 ra, PhysicsBody3D* b, FPVector3 rb) {
      var v = a->Velocity + FPVector3.Cross(a->AngularVelocity, ra);
      return b == null ? v : v - b->Velocity - FPVector3.Cross(b->AngularVelocity, rb);
    }

    static FP Resistance(PhysicsBody3D* a, Transform3D ta, FPVector3 ra, PhysicsBody3D* b, Transform3D* tb, FPVector3 rb, FPVector3 n) {
      var k = 1 / a->Mass + FPVector3.Dot(n, FPVector3.Cross(a->InverseInertiaWorld(ta.Rotation, FPVector3.Cross(ra, n)), ra));
      if (b != null) k += 1 / b->Mass + FPVector3.Dot(n, FPVector3.Cross(b->InverseInertiaWorld(tb->Rotation, FPVector3.Cross(rb, n)), rb));
      return k;
    }

    static void Apply(PhysicsBody3D* a, Transform3D ta, FPVector3 ra, PhysicsBody3D* b, Transform3D* tb, FPVector3 rb, FPVector3 impulse) {
      a->Velocity += impulse / a->Mass;
      a->AngularVelocity += a->InverseInertiaWorld(ta.Rotation, FPVector3.Cross(ra, impulse));
      if (b == null) return;
      b->Velocity -= impulse / b->Mass;
      b->AngularVelocity -= b->InverseInertiaWorld(tb->Rotation, FPVector3.Cross(rb, impulse));
    }

    static void Record(Dictionary<(EntityRef, EntityRef, int), Contact> contacts, Frame frame, EntityRef entity, PhysicsCollider3D* collider,
                       EntityRef other, int staticIndex, FPVector3 normal, FPVector3 point) {
      if ((collider->Callbacks & CallbackFlags.OnDynamicCollision) == 0) return;
      var key = (entity, other, staticIndex);
      if (!contacts.TryGetValue(key, out var contact))
        contact.Info = new CollisionInfo3D { Entity = entity, Other = other, ContactNormal = normal };
      contact.Info.ContactPoints.Count++;
      contact.Sum += point;
      contacts[key] = contact;
    }
  }
}
