// Stand-in for Unity's built-in physics (Rigidbody, colliders, joints, materials, Physics queries): values are kept,
// nothing is simulated and every query finds nothing.
using System.Collections.Generic;

namespace UnityEngine {
  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
  public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
  public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
  public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }

  public struct RaycastHit {
    public Vector3 point, normal;
    public float distance;
    public Collider collider => null;
    public Transform transform => null;
  }

  public class PhysicsMaterial : Object {
    public float dynamicFriction = .6f, staticFriction = .6f, bounciness;
    public PhysicsMaterialCombine frictionCombine, bounceCombine;
    public PhysicsMaterial() { }
    public PhysicsMaterial(string name) { this.name = name; }
  }

  public class Collider : Component {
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

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance) {
      direction = Vector3.zero; distance = 0f; return false;
    }
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) {
      var key = Pair(collider1.GetInstanceID(), collider2.GetInstanceID());
      if (ignore) ignoredPairs.Add(key); else ignoredPairs.Remove(key);
    }
    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignoredPairs.Contains(Pair(collider1.GetInstanceID(), collider2.GetInstanceID()));
    public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
    public static void SyncTransforms() { }
  }
}
