// Stand-in for Quantum's 3D collision geometry: exact rays and overlap tests for spheres, capsules, boxes and planes.
using System.Collections.Generic;
using Photon.Deterministic;

namespace Quantum.Physics3D {
  /// A shape placed in the world. Sphere and capsule are a segment A..B with a Radius; box is Center/Rotation/Extents.
  internal struct WorldShape {
    public Shape3DType Type;
    public FPVector3 Center, Extents, A, B, Normal, Min, Max;
    public FPQuaternion Rotation;
    public FP Radius;

    public bool Round => Type == Shape3DType.Sphere || Type == Shape3DType.Capsule;

    public void Translate(FPVector3 v) { Center += v; A += v; B += v; Min += v; Max += v; }
  }

  internal static unsafe class PhysicsGeometry {
    static readonly FP Big = 100000;
    static readonly FP Tiny = FP.FromRaw(16);

    /// A zeroed quaternion (an unset rotation) counts as identity.
    public static FPQuaternion Rot(FPQuaternion q) => q.X == 0 && q.Y == 0 && q.Z == 0 && q.W == 0 ? FPQuaternion.Identity : q;

    public static void Place(in Shape3D shape, FPVector3 position, FPQuaternion rotation, List<WorldShape> into) {
      rotation = Rot(rotation);
      if (shape.Type == Shape3DType.Compound) {
        for (var i = 0; i < shape.Compound.Count; i++) Place(in shape.Compound.Shapes[i], position, rotation, into);
        return;
      }
      if (shape.Type == Shape3DType.None) return;
      var s = new WorldShape { Type = shape.Type, Radius = shape.Radius };
      s.Center = position + rotation * shape.PositionOffset;
      s.Rotation = Rot(rotation * Rot(shape.RotationOffset));
      switch (shape.Type) {
        case Shape3DType.Box:
          s.Extents = shape.BoxExtents;
          var half = new FPVector3(Reach(s.Rotation, s.Extents, FPVector3.Right), Reach(s.Rotation, s.Extents, FPVector3.Up), Reach(s.Rotation, s.Extents, FPVector3.Forward));
          s.Min = s.Center - half; s.Max = s.Center + half;
          break;
        case Shape3DType.Plane:
          s.Center = position; s.Normal = rotation * FPVector3.Up;
          s.Min = -FPVector3.One * Big; s.Max = FPVector3.One * Big;
          break;
        default:
          var axis = s.Type == Shape3DType.Capsule ? s.Rotation * FPVector3.Up * shape.Extent : FPVector3.Zero;
          s.A = s.Center - axis; s.B = s.Center + axis;
          var r = FPVector3.One * s.Radius;
          s.Min = FPVector3.Min(s.A, s.B) - r; s.Max = FPVector3.Max(s.A, s.B) + r;
          break;
      }
      into.Add(s);
    }

    static FP Reach(FPQuaternion rotation, FPVector3 extents, FPVector3 axis) {
      var local = FPQuaternion.Inverse(rotation) * axis;
      return FPMath.Abs(local.X) * extents.X + FPMath.Abs(local.Y) * extents.Y + FPMath.Abs(local.Z) * extents.Z;
    }

    public static bool Touches(in WorldShape a, FPVector3 min, FPVector3 max) =>
      a.Min.X <= max.X && a.Max.X >= min.X && a.Min.Y <= max.Y && a.Max.Y >= min.Y && a.Min.Z <= max.Z && a.Max.Z >= min.Z;

    public static FPVector3 BoxInertia(in Shape3D shape, FP mass) {
      var list = new List<WorldShape>();
      Place(in shape, FPVector3.Zero, FPQuaternion.Identity, list);
      if (list.Count == 0) return FPVector3.One * mass;
      FPVector3 min = list[0].Min, max = list[0].Max;
      foreach (var s in list) { min = FPVector3.Min(min, s.Min); max = FPVector3.Max(max, s.Max); }
      var e = (max - min) / 2;
      return new FPVector3(e.Y * e.Y + e.Z * e.Z, e.X * e.X + e.Z * e.Z, e.X * e.X + e.Y * e.Y) * (mass / 3);
    }

    // ---------- rays (origin outside the shape; a ray starting inside finds nothing) ----------

    public static bool Ray(in WorldShape s, FPVector3 o, FPVector3 d, FP max, out FP t, out FPVector3 n) {
      switch (s.Type) {
        case Shape3DType.Box: return RayBox(s.Center, s.Rotation, s.Extents, o, d, max, out t, out n);
        case Shape3DType.Plane: return RayPlane(s.Center, s.Normal, o, d, max, out t, out n);
        default: return RayCapsule(s.A, s.B, s.Radius, o, d, max, out t, out n);
      }
    }

    public static bool RaySphere(FPVector3 c, FP r, FPVector3 o, FPVector3 d, FP max, out FP t, out FPVector3 n) {
      t = 0; n = default;
      var m = o - c;
      var b = FPVector3.Dot(m, d);
      var cc = m.SqrMagnitude - r * r;
      if (cc <= 0 || b > 0) return false;
      var disc = b * b - cc;
      if (disc < 0) return false;
      t = -b - FPMath.Sqrt(disc);
      if (t < 0 || t > max) return false;
      n = (o + d * t - c).Normalized;
      return true;
    }

    public static bool RayCapsule(FPVector3 a, FPVector3 b, FP r, FPVector3 o, FPVector3 d, FP max, out FP t, out FPVector3 n) {
      t = 0; n = default;
      if ((ClosestOnSegment(a, b, o) - o).SqrMagnitude <= r * r) return false;
      var found = false;
      var axis = b - a; var length = axis.Magnitude;
      if (length > Tiny) {
        var u = axis / length;
        var dp = d - u * FPVector3.Dot(d, u);
        var m = o - a; var mp = m - u * FPVector3.Dot(m, u);
        var qa = dp.SqrMagnitude;
        if (qa > Tiny) {
          var qb = FPVector3.Dot(mp, dp); var qc = mp.SqrMagnitude - r * r;
          var disc = qb * qb - qa * qc;
          if (disc >= 0) {
            var hit = (-qb - FPMath.Sqrt(disc)) / qa;
            var along = FPVector3.Dot(m + d * hit, u);
            if (hit >= 0 && hit <= max && along >= 0 && along <= length) {
              t = hit; found = true;
              var p = o + d * hit;
              n = (p - (a + u * along)).Normalized;
            }
          }
        }
      }
      if (RaySphere(a, r, o, d, max, out var ta, out var na) && (!found || ta < t)) { t = ta; n = na; found = true; }
      if (length > Tiny && RaySphere(b, r, o, d, max, out var tb, out var nb) && (!found || tb < t)) { t = tb; n = nb; found = true; }
      return found;
    }

    public static bool RayBox(FPVector3 c, FPQuaternion rotation, FPVector3 e, FPVector3 o, FPVector3 d, FP max, out FP t, out FPVector3 n) {
      t = 0; n = default;
      var inverse = FPQuaternion.Inverse(rotation);
      var lo = inverse * (o - c); var ld = inverse * d;
      FP enter = -Big, exit = Big; var axis = -1; FP sign = 0;
      for (var i = 0; i < 3; i++) {
        FP oi = Get(lo, i), di = Get(ld, i), ei = Get(e, i);
        if (FPMath.Abs(di) < Tiny) {
          if (oi < -ei || oi > ei) return false;
          continue;
        }
        FP t1 = (-ei - oi) / di, t2 = (ei - oi) / di, s = -1;
        if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1; }
        if (t1 > enter) { enter = t1; axis = i; sign = s; }
        if (t2 < exit) exit = t2;
        if (enter > exit) return false;
      }
      if (axis < 0 || enter < 0 || enter > max) return false;
      t = enter;
      n = rotation * Axis(axis, sign);
      return true;
    }

    public static bool RayPlane(FPVector3 p, FPVector3 normal, FPVector3 o, FPVector3 d, FP max, out FP t, out FPVector3 n) {
      t = 0; n = normal;
      var height = FPVector3.Dot(o - p, normal); var speed = FPVector3.Dot(d, normal);
      if (height < 0 || speed >= 0) return false;
      t = -height / speed;
      return t <= max;
    }

    /// Sphere sweep of radius r from o along unit d, exact: a ray against the shape grown by r.
    public static bool SphereCast(in WorldShape s, FP r, FPVector3 o, FPVector3 d, FP max, out FP t, out FPVector3 n) {
      switch (s.Type) {
        case Shape3DType.Plane: return RayPlane(s.Center + s.Normal * r, s.Normal, o, d, max, out t, out n);
        case Shape3DType.Box:
          t = 0; n = default;
          var grownAll = s.Extents + FPVector3.One * r; var lo = FPQuaternion.Inverse(s.Rotation) * (o - s.Center);
          var within = FPMath.Abs(lo.X) <= grownAll.X && FPMath.Abs(lo.Y) <= grownAll.Y && FPMath.Abs(lo.Z) <= grownAll.Z;
          if (!within && !RayBox(s.Center, s.Rotation, grownAll, o, d, max, out _, out _)) return false;
          var found = false;
          for (var i = 0; i < 3; i++) {
            var grown = s.Extents + Axis(i, 1) * r;
            if (RayBox(s.Center, s.Rotation, grown, o, d, max, out var ti, out var ni) && (!found || ti < t)) { t = ti; n = ni; found = true; }
          }
          var e = s.Extents;
          for (var i = 0; i < 3; i++)
          for (var corner = 0; corner < 4; corner++) {
            var j = (i + 1) % 3; var k = (i + 2) % 3;
            var offset = Axis(j, (corner & 1) == 0 ? -1 : 1) * Get(e, j) + Axis(k, (corner & 2) == 0 ? -1 : 1) * Get(e, k);
            var a = s.Center + s.Rotation * (offset - Axis(i, 1) * Get(e, i));
            var b = s.Center + s.Rotation * (offset + Axis(i, 1) * Get(e, i));
            if (RayCapsule(a, b, r, o, d, max, out var ti, out var ni) && (!found || ti < t)) { t = ti; n = ni; found = true; }
          }
          return found;
        default: return RayCapsule(s.A, s.B, s.Radius + r, o, d, max, out t, out n);
      }
    }

    // ---------- overlaps: depth > 0 when they intersect; normal points from target towards query ----------

    public static bool Overlap(in WorldShape q, in WorldShape t, out FP depth, out FPVector3 normal, out FPVector3 point) {
      if (t.Type == Shape3DType.Plane) return PlaneOverlap(q, t, out depth, out normal, out point);
      if (q.Round && t.Round) return RoundRound(q, t, out depth, out normal, out point);
      if (q.Round) return RoundBox(q.A, q.B, q.Radius, t, out depth, out normal, out point);
      if (t.Round) {
        var hit = RoundBox(t.A, t.B, t.Radius, q, out depth, out normal, out point);
        normal = -normal;
        return hit;
      }
      return BoxBox(q, t, out depth, out normal, out point);
    }

    static bool PlaneOverlap(in WorldShape q, in WorldShape plane, out FP depth, out FPVector3 normal, out FPVector3 point) {
      normal = plane.Normal;
      if (q.Round) {
        FP da = FPVector3.Dot(q.A - plane.Center, normal), db = FPVector3.Dot(q.B - plane.Center, normal);
        var low = FPMath.Min(da, db);
        depth = q.Radius - low;
        var core = FPMath.Abs(da - db) < FP._1 / 100 ? (q.A + q.B) / 2 : da < db ? q.A : q.B;
        point = core - normal * FPVector3.Dot(core - plane.Center, normal);
        return depth > 0;
      }
      FP lowest = Big; var sum = FPVector3.Zero; var count = 0;
      for (var i = 0; i < 8; i++) lowest = FPMath.Min(lowest, FPVector3.Dot(Corner(q, i) - plane.Center, normal));
      for (var i = 0; i < 8; i++) {
        var v = Corner(q, i);
        if (FPVector3.Dot(v - plane.Center, normal) <= lowest + FP._1 / 100) { sum += v; count++; }
      }
      depth = -lowest;
      point = sum / count;
      return depth > 0;
    }

    static bool RoundRound(in WorldShape q, in WorldShape t, out FP depth, out FPVector3 normal, out FPVector3 point) {
      SegmentSegment(q.A, q.B, t.A, t.B, out var p, out var c);
      var delta = p - c; var distance = delta.Magnitude;
      depth = q.Radius + t.Radius - distance;
      normal = distance > Tiny ? delta / distance : FPVector3.Up;
      point = c + normal * t.Radius;
      return depth > 0;
    }

    static bool RoundBox(FPVector3 a, FPVector3 b, FP r, in WorldShape box, out FP depth, out FPVector3 normal, out FPVector3 point) {
      var inverse = FPQuaternion.Inverse(box.Rotation);
      FPVector3 la = inverse * (a - box.Center), lb = inverse * (b - box.Center), e = box.Extents;
      // Distance from a point of the segment to the box is convex along the segment, so a ternary search finds the nearest point.
      FP lo = 0, hi = 1;
      if (la != lb)
        for (var i = 0; i < 24; i++) {
          FP m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
          if (BoxDistance(la + (lb - la) * m1, e) <= BoxDistance(la + (lb - la) * m2, e)) hi = m2; else lo = m1;
        }
      var p = la + (lb - la) * ((lo + hi) / 2);
      var q = Clamp(p, e);
      var delta = p - q; var distance = delta.Magnitude;
      if (distance > Tiny) {
        depth = r - distance;
        normal = box.Rotation * (delta / distance);
        point = box.Center + box.Rotation * q;
        return depth > 0;
      }
      // The core is inside the box: push out along the box axis that needs the least travel.
      depth = Big; normal = FPVector3.Up;
      for (var i = 0; i < 3; i++) {
        FP low = FPMath.Min(Get(la, i), Get(lb, i)) - r, high = FPMath.Max(Get(la, i), Get(lb, i)) + r, ei = Get(e, i);
        if (ei - low < depth) { depth = ei - low; normal = box.Rotation * Axis(i, 1); }
        if (high + ei < depth) { depth = high + ei; normal = box.Rotation * Axis(i, -1); }
      }
      point = box.Center + box.Rotation * p;
      return true;
    }

    static FP BoxDistance(FPVector3 p, FPVector3 e) => (p - Clamp(p, e)).SqrMagnitude;

    static bool BoxBox(in WorldShape q, in WorldShape t, out FP depth, out FPVector3 normal, out FPVector3 point) {
      depth = Big; normal = FPVector3.Up; point = default;
      var between = q.Center - t.Center;
      for (var i = 0; i < 15; i++) {
        FPVector3 axis;
        if (i < 3) axis = q.Rotation * Axis(i, 1);
        else if (i < 6) axis = t.Rotation * Axis(i - 3, 1);
        else {
          axis = FPVector3.Cross(q.Rotation * Axis((i - 6) / 3, 1), t.Rotation * Axis((i - 6) % 3, 1));
          if (axis.SqrMagnitude < FP._1 / 1000) continue;
          axis = axis.Normalized;
        }
        var overlap = Reach(q.Rotation, q.Extents, axis) + Reach(t.Rotation, t.Extents, axis) - FPMath.Abs(FPVector3.Dot(between, axis));
        if (overlap <= 0) return false;
        // Face axes win small ties so resting boxes report clean face normals.
        if (overlap < depth - (i < 6 ? 0 : FP._1 / 1000)) { depth = overlap; normal = FPVector3.Dot(between, axis) < 0 ? -axis : axis; }
      }
      var sum = FPVector3.Zero; var count = 0;
      for (var i = 0; i < 8; i++) {
        var v = Corner(q, i);
        if (Inside(t, v)) { sum += v; count++; }
        v = Corner(t, i);
        if (Inside(q, v)) { sum += v; count++; }
      }
      point = count > 0 ? sum / count : (q.Center + t.Center) / 2;
      return true;
    }

    /// Contact points of an overlap for the body step: the touching corners of a box, otherwise the single point.
    public static void Contacts(in WorldShape q, in WorldShape t, FPVector3 point, List<FPVector3> into) {
      into.Clear();
      if (q.Type == Shape3DType.Box && t.Type == Shape3DType.Plane) {
        FP lowest = Big;
        for (var i = 0; i < 8; i++) lowest = FPMath.Min(lowest, FPVector3.Dot(Corner(q, i) - t.Center, t.Normal));
        for (var i = 0; i < 8; i++) if (FPVector3.Dot(Corner(q, i) - t.Center, t.Normal) <= FPMath.Max(lowest, 0) + FP._1 / 500) into.Add(Corner(q, i));
      } else if (q.Type == Shape3DType.Box && t.Type == Shape3DType.Box)
        for (var i = 0; i < 8; i++) {
          if (Inside(t, Corner(q, i))) into.Add(Corner(q, i));
          if (Inside(q, Corner(t, i))) into.Add(Corner(t, i));
        }
      if (into.Count == 0) into.Add(point);
    }

    static bool Inside(in WorldShape box, FPVector3 p) {
      var l = FPQuaternion.Inverse(box.Rotation) * (p - box.Center); var e = box.Extents + FPVector3.One * (FP._1 / 100);
      return FPMath.Abs(l.X) <= e.X && FPMath.Abs(l.Y) <= e.Y && FPMath.Abs(l.Z) <= e.Z;
    }

    static FPVector3 Corner(in WorldShape box, int i) =>
      box.Center + box.Rotation * new FPVector3((i & 1) == 0 ? -box.Extents.X : box.Extents.X, (i & 2) == 0 ? -box.Extents.Y : box.Extents.Y, (i & 4) == 0 ? -box.Extents.Z : box.Extents.Z);

    // ---------- helpers ----------

    public static FPVector3 ClosestOnSegment(FPVector3 a, FPVector3 b, FPVector3 p) {
      var ab = b - a; var l = ab.SqrMagnitude;
      return l <= Tiny ? a : a + ab * FPMath.Clamp01(FPVector3.Dot(p - a, ab) / l);
    }

    static void SegmentSegment(FPVector3 p1, FPVector3 q1, FPVector3 p2, FPVector3 q2, out FPVector3 c1, out FPVector3 c2) {
      FPVector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
      FP a = d1.SqrMagnitude, e = d2.SqrMagnitude, f = FPVector3.Dot(d2, r), s, t;
      if (a <= Tiny && e <= Tiny) { c1 = p1; c2 = p2; return; }
      if (a <= Tiny) { s = 0; t = FPMath.Clamp01(f / e); }
      else {
        var c = FPVector3.Dot(d1, r);
        if (e <= Tiny) { t = 0; s = FPMath.Clamp01(-c / a); }
        else {
          var b = FPVector3.Dot(d1, d2); var denom = a * e - b * b;
          s = denom > Tiny ? FPMath.Clamp01((b * f - c * e) / denom) : 0;
          t = (b * s + f) / e;
          if (t < 0) { t = 0; s = FPMath.Clamp01(-c / a); }
          else if (t > 1) { t = 1; s = FPMath.Clamp01((b - c) / a); }
        }
      }
      c1 = p1 + d1 * s; c2 = p2 + d2 * t;
    }

    static FPVector3 Clamp(FPVector3 p, FPVector3 e) =>
      new FPVector3(FPMath.Clamp(p.X, -e.X, e.X), FPMath.Clamp(p.Y, -e.Y, e.Y), FPMath.Clamp(p.Z, -e.Z, e.Z));
    static FP Get(FPVector3 v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
    static FPVector3 Axis(int i, FP sign) => i == 0 ? new FPVector3(sign, 0, 0) : i == 1 ? new FPVector3(0, sign, 0) : new FPVector3(0, 0, sign);
  }
}
