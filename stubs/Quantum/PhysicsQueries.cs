// Stand-in for Quantum's Physics3D queries (rays, shape casts, overlaps) over entity colliders and the map's static colliders.
using System;
using System.Collections.Generic;
using Photon.Deterministic;

namespace Quantum {
  [Flags]
  public enum QueryOptions {
    HitStatics = 1, HitKinematics = 2, HitDynamics = 4, HitTriggers = 8,
    HitAll = HitStatics | HitKinematics | HitDynamics | HitTriggers,
    ComputeDetailedInfo = 16,
  }
}

namespace Quantum.Physics3D {

  public struct Hit3D {
    public EntityRef Entity;
    public FPVector3 Point, Normal;
    /// Fraction of the cast distance (0 for overlaps).
    public FP CastDistanceNormalized;
    public FP OverlapPenetration;
    public bool IsStatic, IsTrigger;
    /// Index into Map.StaticColliders3D, or -1 for entity colliders.
    public int StaticColliderIndex;
  }

  public sealed class HitCollection3D {
    readonly List<Hit3D> hits = new List<Hit3D>();
    public int Count => hits.Count;
    public Hit3D this[int index] => hits[index];
    internal void Add(Hit3D hit) => hits.Add(hit);
    /// Nearest to the point first.
    public void Sort(FPVector3 point) => hits.Sort((a, b) => (a.Point - point).SqrMagnitude.CompareTo((b.Point - point).SqrMagnitude));
    internal void SortByDistance() => hits.Sort((a, b) => a.CastDistanceNormalized.CompareTo(b.CastDistanceNormalized));
  }

  internal sealed class QueryCollider {
    public EntityRef Entity;
    public int StaticIndex = -1, Kind, Layer;
    public bool IsTrigger;
    public readonly List<WorldShape> Shapes = new List<WorldShape>();
    public FPVector3 Min, Max;
    public bool IsStatic => StaticIndex >= 0;
  }

  public sealed unsafe class PhysicsEngine3D {
    internal const int Static = 1, Kinematic = 2, Dynamic = 4;
    readonly Frame frame;
    internal PhysicsEngine3D(Frame frame) { this.frame = frame; }

    /// Colliders passing the options and layer mask whose bounds touch the box (an entity to skip may be given).
    internal List<QueryCollider> Gather(QueryOptions options, int layerMask, FPVector3 min, FPVector3 max, EntityRef skip = default) {
      var list = new List<QueryCollider>();
      bool triggers = (options & QueryOptions.HitTriggers) != 0;
      if ((options & QueryOptions.HitStatics) != 0)
        foreach (var c in Statics())
          if ((!c.IsTrigger || triggers) && InMask(layerMask, c.Layer) && Overlaps(c.Min, c.Max, min, max)) list.Add(c);
      var colliders = frame.Filter<PhysicsCollider3D, Transform3D>();
      while (colliders.NextUnsafe(out var entity, out var collider, out var transform)) {
        if (!collider->Enabled || entity == skip || (collider->IsTrigger && !triggers) || !InMask(layerMask, collider->Layer)) continue;
        var reach = FPVector3.One * Reach(collider->Shape);
        if (!Overlaps(transform->Position - reach, transform->Position + reach, min, max)) continue;
        var kind = frame.Unsafe.TryGetPointer<PhysicsBody3D>(entity, out var body) && !body->IsKinematic ? Dynamic : Kinematic;
        if (((int)options & kind) == 0) continue;
        var c = new QueryCollider { Entity = entity, Kind = kind, IsTrigger = collider->IsTrigger };
        if (Fill(c, in collider->Shape, transform->Position, transform->Rotation) && Overlaps(c.Min, c.Max, min, max)) list.Add(c);
      }
      return list;
    }

    /// The map's static colliders, placed once per map.
    List<QueryCollider> Statics() {
      var map = frame.Map;
      if (map == staticsMap && statics != null) return statics;
      staticsMap = map; statics = new List<QueryCollider>();
      var all = map?.StaticColliders3D;
      if (all != null)
        for (var i = 0; i < all.Length; i++) {
          var c = new QueryCollider { StaticIndex = i, Kind = Static, IsTrigger = all[i].IsTrigger, Layer = all[i].Layer };
          if (Fill(c, in all[i].Shape, all[i].Position, all[i].Rotation)) statics.Add(c);
        }
      return statics;
    }
    Map staticsMap;
    List<QueryCollider> statics;

    /// A cheap bound of how far a shape reaches from its owner's position.
    static FP Reach(in Shape3D shape) {
      FP offset = FPMath.Abs(shape.PositionOffset.X) + FPMath.Abs(shape.PositionOffset.Y) + FPMath.Abs(shape.PositionOffset.Z);
      switch (shape.Type) {
        case Shape3DType.Box: return offset + shape.BoxExtents.X + shape.BoxExtents.Y + shape.BoxExtents.Z;
        case Shape3DType.Compound:
          FP reach = 0;
          for (var i = 0; i < shape.Compound.Count; i++) reach = FPMath.Max(reach, Reach(in shape.Compound.Shapes[i]));
          return reach;
        default: return offset + shape.Radius + shape.Extent;
      }
    }

    static bool Overlaps(FPVector3 aMin, FPVector3 aMax, FPVector3 min, FPVector3 max) =>
      aMin.X <= max.X && aMax.X >= min.X && aMin.Y <= max.Y && aMax.Y >= min.Y && aMin.Z <= max.Z && aMax.Z >= min.Z;

    static bool InMask(int mask, int layer) => (mask & (1 << (layer & 31))) != 0;

    static bool Fill(QueryCollider c, in Shape3D shape, FPVector3 position, FPQuaternion rotation) {
      PhysicsGeometry.Place(in shape, position, rotation, c.Shapes);
      if (c.Shapes.Count == 0) return false;
      c.Min = c.Shapes[0].Min; c.Max = c.Shapes[0].Max;
      foreach (var s in c.Shapes) { c.Min = FPVector3.Min(c.Min, s.Min); c.Max = FPVector3.Max(c.Max, s.Max); }
      return true;
    }

    static Hit3D NewHit(QueryCollider c) =>
      new Hit3D { Entity = c.Entity, IsStatic = c.IsStatic, IsTrigger = c.IsTrigger, StaticColliderIndex = c.StaticIndex };

    public Hit3D? Raycast(FPVector3 origin, FPVector3 direction, FP distance, int layerMask = -1, QueryOptions options = default) {
      var hits = RaycastAll(origin, direction, distance, layerMask, options);
      if (hits.Count == 0) return null;
      hits.SortByDistance();
      return hits[0];
    }

    /// <summary>
    /// Every hit gets its Point, Normal and CastDistanceNormalized in this stub, whatever the
    /// options. In Quantum, the point and normal are computed only when
    /// QueryOptions.ComputeDetailedInfo is passed.
    /// </summary>
    public HitCollection3D RaycastAll(FPVector3 origin, FPVector3 direction, FP distance, int layerMask = -1, QueryOptions options = default) {
      var result = new HitCollection3D();
      direction = direction.Normalized;
      if (direction == FPVector3.Zero || distance <= 0) return result;
      var end = origin + direction * distance;
      foreach (var c in Gather(options, layerMask, FPVector3.Min(origin, end), FPVector3.Max(origin, end))) {
        var best = FP.MaxValue; var normal = FPVector3.Zero;
        foreach (var s in c.Shapes)
          if (PhysicsGeometry.Ray(s, origin, direction, distance, out var t, out var n) && t < best) { best = t; normal = n; }
        if (best == FP.MaxValue) continue;
        var hit = NewHit(c);
        hit.Point = origin + direction * best; hit.Normal = normal; hit.CastDistanceNormalized = best / distance;
        result.Add(hit);
      }
      return result;
    }

    public HitCollection3D OverlapShape(FPVector3 position, FPQuaternion rotation, Shape3D shape, int layerMask = -1, QueryOptions options = default) =>
      Overlap(position, rotation, shape, layerMask, options, default);

    /// <summary>
    /// Every overlap hit gets its penetration depth, normal and point in this stub, with or without
    /// ComputeDetailedInfo. Quantum computes these details only when that option is set.
    /// </summary>
    internal HitCollection3D Overlap(FPVector3 position, FPQuaternion rotation, Shape3D shape, int layerMask, QueryOptions options, EntityRef skip) {
      var result = new HitCollection3D();
      var query = new List<WorldShape>();
      PhysicsGeometry.Place(in shape, position, rotation, query);
      if (query.Count == 0) return result;
      Bounds(query, FPVector3.Zero, out var min, out var max);
      foreach (var c in Gather(options, layerMask, min, max, skip)) {
        var hit = NewHit(c); var found = false;
        foreach (var q in query)
        foreach (var s in c.Shapes) {
          if (!PhysicsGeometry.Touches(s, q.Min, q.Max) || !PhysicsGeometry.Overlap(q, s, out var depth, out var n, out var p)) continue;
          if (found && depth <= hit.OverlapPenetration) continue;
          found = true; hit.OverlapPenetration = depth; hit.Normal = n; hit.Point = p;
        }
        if (found) result.Add(hit);
      }
      return result;
    }

    public HitCollection3D ShapeCastAll(FPVector3 position, FPQuaternion rotation, Shape3D shape, FPVector3 translation, int layerMask = -1, QueryOptions options = default) =>
      ShapeCast(position, rotation, shape, translation, layerMask, options, default);

    internal HitCollection3D ShapeCast(FPVector3 position, FPQuaternion rotation, Shape3D shape, FPVector3 translation, int layerMask, QueryOptions options, EntityRef skip) {
      var result = new HitCollection3D();
      var query = new List<WorldShape>();
      PhysicsGeometry.Place(in shape, position, rotation, query);
      if (query.Count == 0) return result;
      Bounds(query, translation, out var min, out var max);
      var length = translation.Magnitude;
      foreach (var c in Gather(options, layerMask, min, max, skip)) {
        var hit = NewHit(c); var best = FP.MaxValue;
        foreach (var q in query)
        foreach (var s in c.Shapes)
          if (Sweep(q, s, translation, length, out var fraction, out var n, out var p) && fraction < best) {
            best = fraction; hit.Normal = n; hit.Point = p; hit.CastDistanceNormalized = fraction;
          }
        if (best != FP.MaxValue) result.Add(hit);
      }
      return result;
    }

    static void Bounds(List<WorldShape> shapes, FPVector3 translation, out FPVector3 min, out FPVector3 max) {
      min = shapes[0].Min; max = shapes[0].Max;
      foreach (var s in shapes) { min = FPVector3.Min(min, s.Min); max = FPVector3.Max(max, s.Max); }
      min = FPVector3.Min(min, min + translation); max = FPVector3.Max(max, max + translation);
    }

    /// First contact of q moved along v with s. A start already inside counts only when moving further in.
    static bool Sweep(WorldShape q, in WorldShape s, FPVector3 v, FP length, out FP fraction, out FPVector3 normal, out FPVector3 point) {
      fraction = 0;
      var moved = q; moved.Translate(v);
      FPVector3 min = FPVector3.Min(q.Min, moved.Min), max = FPVector3.Max(q.Max, moved.Max);
      if (!PhysicsGeometry.Touches(s, min, max)) { normal = point = default; return false; }
      if (PhysicsGeometry.Overlap(q, s, out _, out normal, out point))
        return length == 0 || FPVector3.Dot(normal, v) < 0;
      if (length == 0) return false;
      if (q.Type == Shape3DType.Sphere) {
        var direction = v / length;
        if (!PhysicsGeometry.SphereCast(s, q.Radius, q.A, direction, length, out var t, out normal)) return false;
        fraction = t / length;
        point = q.A + direction * t - normal * q.Radius;
        return true;
      }
      // Other shapes advance in steps of half their thinnest size, then bisect the first step that touches.
      var thin = q.Type == Shape3DType.Box ? FPMath.Min(q.Extents.X, FPMath.Min(q.Extents.Y, q.Extents.Z)) : q.Radius;
      var steps = Math.Clamp(FPMath.CeilToInt(length / FPMath.Max(thin / 2, FP._1 / 100)), 1, 256);
      FP free = 0;
      for (var k = 1; k <= steps; k++) {
        FP at = (FP)k / steps;
        var probe = q; probe.Translate(v * at);
        if (!PhysicsGeometry.Overlap(probe, s, out _, out _, out _)) { free = at; continue; }
        for (var i = 0; i < 12; i++) {
          var mid = (free + at) / 2;
          probe = q; probe.Translate(v * mid);
          if (PhysicsGeometry.Overlap(probe, s, out _, out _, out _)) at = mid; else free = mid;
        }
        probe = q; probe.Translate(v * at);
        PhysicsGeometry.Overlap(probe, s, out _, out normal, out point);
        fraction = free;
        return true;
      }
      return false;
    }

    public void SetCallbacks(EntityRef entity, CallbackFlags flags) {
      if (frame.Unsafe.TryGetPointer<PhysicsCollider3D>(entity, out var collider)) collider->Callbacks = flags;
    }
  }
}

namespace Quantum {
  public unsafe partial class Frame {
    global::Quantum.Physics3D.PhysicsEngine3D physics3D;
    public global::Quantum.Physics3D.PhysicsEngine3D Physics3D => physics3D ??= new global::Quantum.Physics3D.PhysicsEngine3D(this);
  }
}

namespace Quantum.Physics2D {
  /// Only the namespace is used (an alias in HeistTurretTuning).
  internal static class Namespace { }
}
