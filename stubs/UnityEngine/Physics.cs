// Stand-in for Unity's built-in physics (Rigidbody, colliders, joints, materials, Physics queries): values are kept and
// nothing is simulated. Rays, sphere casts (rays against shapes grown by the radius), line casts and box overlaps test
// the enabled colliders of the loaded scenes in world space: boxes, meshes by their bounds, capsules and character
// controllers as capsules. ComputePenetration, which the game reaches only for a door it animates itself, finds nothing.
using System.Collections.Generic;

namespace UnityEngine {
  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
  public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
  public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
  public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }

  public struct RaycastHit {
    public Vector3 point, normal;
    public float distance;
    internal Collider m_Collider;
    public Collider collider => m_Collider;
    /// <summary>
    /// Always the collider's own transform here. Unity gives the transform of the attached
    /// Rigidbody when the hit collider has one.
    /// </summary>
    public Transform transform => m_Collider != null ? m_Collider.transform : null;
  }

  public class PhysicsMaterial : Object {
    public float dynamicFriction = .6f, staticFriction = .6f, bounciness;
    public PhysicsMaterialCombine frictionCombine, bounceCombine;
    public PhysicsMaterial() { }
    public PhysicsMaterial(string name) { this.name = name; }
  }

  public class Collider : Component {
    // Every collider made, for the queries; destroyed ones are dropped when a query next runs.
    internal static readonly List<Collider> s_All = new List<Collider>();
    public Collider() { s_All.Add(this); }
    public bool enabled = true, isTrigger;
    public int layerOverridePriority;
    public LayerMask excludeLayers, includeLayers;
    public PhysicsMaterial sharedMaterial;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
    public Bounds bounds => Renderer.ToWorld(transform, LocalBounds);
  }

  public class BoxCollider : Collider {
    public Vector3 center, size = Vector3.one;
    internal override Bounds LocalBounds => new Bounds(center, size);
  }

  public class CapsuleCollider : Collider {
    public Vector3 center;
    public float radius = .5f, height = 2f;
    public int direction = 1;
    internal override Bounds LocalBounds {
      get { var size = Vector3.one * radius * 2f; size[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, size); }
    }
  }

  public class MeshCollider : Collider {
    public Mesh sharedMesh;
    public bool convex;
    internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
  }

  public class CharacterController : Collider {
    public Vector3 center, velocity;
    public float radius = .5f, height = 2f;
    internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
  }

  public class Rigidbody : Component {
    public bool isKinematic, useGravity = true;
    public RigidbodyInterpolation interpolation;
    public CollisionDetectionMode collisionDetectionMode;
    public Vector3 linearVelocity, angularVelocity, centerOfMass;
    public float mass = 1f, linearDamping, angularDamping = .05f, maxDepenetrationVelocity = 1e32f, maxAngularVelocity = 50f;
    public int solverIterations = 6, solverVelocityIterations = 1;
    public LayerMask excludeLayers, includeLayers;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    /// <summary>
    /// MovePosition and MoveRotation set the transform at once here. Unity applies them to the body
    /// during the next physics step.
    /// </summary>
    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    public void WakeUp() { }
  }

  public struct SoftJointLimit { public float limit, bounciness; }

  public class Joint : Component {
    public Rigidbody connectedBody;
    public Vector3 anchor, connectedAnchor, axis = Vector3.right;
    public bool autoConfigureConnectedAnchor = true, enablePreprocessing = true;
  }

  public class CharacterJoint : Joint {
    public Vector3 swingAxis = Vector3.up;
    public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
    public bool enableProjection;
    public float projectionDistance = .1f, projectionAngle = 180f;
  }

  public static class Physics {
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    public static Vector3 gravity = new Vector3(0, -9.81f, 0);
    static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
    static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
      var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
      hitInfo = hits.Count > 0 ? hits[0] : default;
      return hits.Count > 0;
    }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    /// <summary>
    /// Hits come out nearest first here, because Cast sorts them, and when results is too short the
    /// nearest are kept. Unity gives these hits in no guaranteed order.
    /// </summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
      int count = 0;
      var box = new Shape { center = center, rotation = orientation, half = halfExtents };
      foreach (var collider in Colliders(mask, queryTriggerInteraction)) {
        if (count == results.Length) break;
        if (Overlaps(ShapeOf(collider), box)) results[count++] = collider;
      }
      return count;
    }
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance) {
      direction = Vector3.zero; distance = 0f; return false;
    }
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) {
      var key = Pair(collider1.GetInstanceID(), collider2.GetInstanceID());
      if (ignore) ignoredPairs.Add(key); else ignoredPairs.Remove(key);
    }
    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignoredPairs.Contains(Pair(collider1.GetInstanceID(), collider2.GetInstanceID()));
    /// <summary>
    /// Always false here. Unity returns whether collisions between the two layers have been turned
    /// off.
    /// </summary>
    public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
    /// <summary>
    /// Does nothing here, because every query reads the transforms directly. In Unity this pushes
    /// pending transform changes into the physics scene.
    /// </summary>
    public static void SyncTransforms() { }

    // A collider in world space: an oriented box (center, rotation, half extents), or a capsule of the given radius
    // around the segment a-b.
    struct Shape {
      public bool capsule;
      public Vector3 center, half, a, b;
      public Quaternion rotation;
      public float radius;
    }
    static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
    static readonly Vector3[] s_Axes = { Vector3.right, Vector3.up, Vector3.forward };

    // The enabled colliders on active objects (so in the loaded scenes, not in prefab assets), on a layer of the mask;
    // triggers unless ignored.
    static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) {
      Collider.s_All.RemoveAll(c => c.m_Destroyed);
      for (int i = 0; i < Collider.s_All.Count; i++) {
        var collider = Collider.s_All[i];
        var go = collider.gameObject;
        if (go == null || !collider.enabled || (layerMask & 1 << go.layer) == 0 || !go.activeInHierarchy) continue;
        if (!(collider.isTrigger && query == QueryTriggerInteraction.Ignore)) yield return collider;
      }
    }

    static Shape ShapeOf(Collider collider) {
      var t = collider.transform;
      var s = t.lossyScale;
      s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
      switch (collider) {
        case CapsuleCollider c: return Capsule(t, s, c.center, c.radius, c.height, c.direction);
        case CharacterController c: return Capsule(t, s, c.center, c.radius, c.height, 1);
        default:
          var bounds = collider.LocalBounds;
          return new Shape { center = t.TransformPoint(bounds.center), rotation = t.rotation, half = Vector3.Scale(bounds.extents, s) };
      }
    }
    static Shape Capsule(Transform t, Vector3 scale, Vector3 center, float radius, float height, int direction) {
      float r = radius * Mathf.Max(scale[(direction + 1) % 3], scale[(direction + 2) % 3]);
      var half = t.rotation * s_Axes[direction] * Mathf.Max(0f, height * scale[direction] * .5f - r);
      var c = t.TransformPoint(center);
      return new Shape { capsule = true, a = c - half, b = c + half, radius = r };
    }

    // All hits of a ray (radius 0) or sphere cast, nearest first. A ray does not find a collider it starts in; a sphere
    // cast reports one at distance 0 with the normal against the direction and point zero.
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query) {
      s_Hits.Clear();
      float length = direction.magnitude;
      if (length < 1e-8f) return s_Hits;
      direction /= length;
      foreach (var collider in Colliders(layerMask, query)) {
        if (!Enter(ShapeOf(collider), origin, direction, radius, out float distance, out Vector3 normal) || distance > maxDistance) continue;
        if (distance < 0f && radius <= 0f) continue;
        bool inside = distance < 0f;
        s_Hits.Add(new RaycastHit {
          point = inside ? Vector3.zero : origin + direction * distance - normal * radius, normal = inside ? -direction : normal,
          distance = Mathf.Max(0f, distance), m_Collider = collider });
      }
      s_Hits.Sort((x, y) => x.distance.CompareTo(y.distance));
      return s_Hits;
    }
    static int Fill(List<RaycastHit> hits, RaycastHit[] results) {
      int count = Mathf.Min(hits.Count, results.Length);
      hits.CopyTo(0, results, 0, count);
      return count;
    }

    // Where a unit-direction ray enters the shape grown by grow, with the surface normal there; a negative distance
    // when it starts inside.
    static bool Enter(Shape shape, Vector3 origin, Vector3 direction, float grow, out float distance, out Vector3 normal) {
      distance = float.PositiveInfinity; normal = Vector3.zero;
      if (shape.capsule) {
        float r = shape.radius + grow;
        if ((origin - Closest(shape.a, shape.b, origin)).sqrMagnitude <= r * r) { distance = -1f; return true; }
        Vector3 axis = shape.b - shape.a, m = origin - shape.a;
        float length = axis.magnitude;
        if (length > 1e-6f) {
          axis /= length;
          // The side: the ray and its start, without their parts along the axis, against a circle of radius r.
          Vector3 d = direction - axis * Vector3.Dot(direction, axis), p = m - axis * Vector3.Dot(m, axis);
          float qa = d.sqrMagnitude, qb = Vector3.Dot(p, d), disc = qb * qb - qa * (p.sqrMagnitude - r * r);
          if (qa > 1e-8f && disc >= 0f) {
            float t = (-qb - Mathf.Sqrt(disc)) / qa, along = Vector3.Dot(m + direction * t, axis);
            if (t >= 0f && along >= 0f && along <= length) { distance = t; normal = (p + d * t).normalized; }
          }
        }
        // The two end spheres.
        foreach (var end in new[] { shape.a, shape.b }) {
          var e = origin - end;
          float b = Vector3.Dot(e, direction), disc = b * b - (e.sqrMagnitude - r * r);
          if (b > 0f || disc < 0f || -b - Mathf.Sqrt(disc) >= distance) continue;
          distance = -b - Mathf.Sqrt(disc);
          normal = (e + direction * distance).normalized;
        }
        return !float.IsPositiveInfinity(distance);
      }
      // The box: slabs in its own frame.
      var inverse = Quaternion.Inverse(shape.rotation);
      Vector3 o = inverse * (origin - shape.center), dir = inverse * direction, h = shape.half + Vector3.one * grow;
      float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
      int face = -1;
      for (int i = 0; i < 3; i++) {
        if (Mathf.Abs(dir[i]) < 1e-8f) { if (Mathf.Abs(o[i]) > h[i]) return false; continue; }
        float t1 = (-h[i] - o[i]) / dir[i], t2 = (h[i] - o[i]) / dir[i];
        if (t1 > t2) (t1, t2) = (t2, t1);
        if (t1 > enter) { enter = t1; face = i; }
        exit = Mathf.Min(exit, t2);
      }
      if (face < 0 || enter > exit || exit < 0f) return false;
      distance = enter < 0f ? -1f : enter;
      normal = shape.rotation * s_Axes[face] * -Mathf.Sign(dir[face]);
      return true;
    }
    static Vector3 Closest(Vector3 a, Vector3 b, Vector3 point) {
      var ab = b - a;
      float sqr = ab.sqrMagnitude;
      return sqr < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / sqr);
    }

    // A collider against the query box: boxes by separating axes, capsules by their segment's nearest approach to it.
    static bool Overlaps(Shape shape, Shape box) {
      if (shape.capsule) {
        // The squared distance from a point of the segment to the box is convex along it, so a ternary search finds
        // the nearest.
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 40; i++) {
          float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
          if (BoxDistance(box, Vector3.Lerp(shape.a, shape.b, m1)) > BoxDistance(box, Vector3.Lerp(shape.a, shape.b, m2))) lo = m1; else hi = m2;
        }
        return BoxDistance(box, Vector3.Lerp(shape.a, shape.b, (lo + hi) * .5f)) <= shape.radius * shape.radius;
      }
      var offset = box.center - shape.center;
      for (int i = 0; i < 15; i++) {
        var axis = i < 3 ? shape.rotation * s_Axes[i] : i < 6 ? box.rotation * s_Axes[i - 3]
          : Vector3.Cross(shape.rotation * s_Axes[(i - 6) / 3], box.rotation * s_Axes[(i - 6) % 3]);
        if (axis.sqrMagnitude < 1e-10f) continue;
        if (Mathf.Abs(Vector3.Dot(offset, axis)) > Reach(shape, axis) + Reach(box, axis)) return false;
      }
      return true;
    }
    static float Reach(Shape box, Vector3 axis) {
      float reach = 0f;
      for (int i = 0; i < 3; i++) reach += Mathf.Abs(Vector3.Dot(box.rotation * s_Axes[i], axis)) * box.half[i];
      return reach;
    }
    static float BoxDistance(Shape box, Vector3 point) {
      var p = Quaternion.Inverse(box.rotation) * (point - box.center);
      return (p - Vector3.Max(-box.half, Vector3.Min(box.half, p))).sqrMagnitude;
    }
  }
}
