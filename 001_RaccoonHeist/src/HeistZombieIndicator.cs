/*
 * Draws a dashed ground trail from the local player toward the nearest living zombie. The trail
 * appears only when that zombie is beyond a minimum distance and no zombie has been visible to the
 * camera for a set delay. Update takes the frame delta: it rescans zombies every 0.1 s or as soon
 * as the target is no longer alive, rebuilds the trail every 0.3 s or when the target changes, and
 * draws the cached mesh with an opacity that fades in. BuildTrail asks the Quantum navmesh for a
 * path, places dashes at fixed spacing along it with SamplePath, and snaps each dash to static
 * ground with Ground, writing into preallocated buffers. Reset clears the tracking state, and
 * Dispose also destroys the mesh.
 */
using Photon.Deterministic;
using Quantum;
using Quantum.Navigation;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist {
  internal sealed class HeistZombieIndicator {
    private static readonly int Opacity = Shader.PropertyToID("_Opacity");
    /// <summary>
    /// Holds the corrected start plus up to 127 waypoints. The corrected end is added only if a
    /// slot is still free.
    /// </summary>
    private readonly Vector3[] path = new Vector3[128];
    /// <summary>
    /// Each dash takes four vertices and six triangle indices, so these buffers limit a trail to
    /// MaxDashes dashes.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[MaxDashes * 4];
    private readonly Vector2[] uvs = new Vector2[MaxDashes * 4];
    private readonly Color[] colors = new Color[MaxDashes * 4];
    private readonly int[] triangles = new int[MaxDashes * 6];
    /// <summary>
    /// If a ray fills all 16 slots, Ground treats the result as incomplete and rejects the point.
    /// </summary>
    private readonly RaycastHit[] groundHits = new RaycastHit[16];
    private const int MaxDashes = 24;
    private EntityRef target;
    private Vector3 targetPosition;
    private MaterialPropertyBlock properties;
    private Mesh mesh;
    private EntityRef pathTarget;
    private float unseenSeconds;
    private float scanClock;
    private float alpha;
    private float pathClock;
    private int pathCount;
    private int dashCount;
    private bool distant;
    private bool seen;

    /// <summary>
    /// The mesh and property block are left alone so the next trail can reuse them.
    /// </summary>
    public void Reset() {
      target = EntityRef.None;
      alpha = scanClock = unseenSeconds = 0f;
      distant = seen = false;
      pathTarget = EntityRef.None;
      pathClock = 0f;
      pathCount = dashCount = 0;
    }

    public void Dispose() {
      Reset();
      if (mesh == null) return;
      // Object.Destroy works only in play mode; outside play mode the mesh has to be destroyed
      // immediately.
      if (Application.isPlaying) Object.Destroy(mesh);
      else Object.DestroyImmediate(mesh);
      mesh = null;
    }

    public void Update(Frame frame, HeistSession session, Camera camera, Material material,
                       float delay, float minimumDistance, float dt) {
      EntityRef owner = session.LocalView.EntityRef;
      // Without a local player transform there is nothing to measure from, so all state is
      // cleared.
      if (!frame.TryGet(owner, out Transform3D self)) { Reset(); return; }
      // Clamping dt stops a frame hitch from advancing the timers in one large jump; a 1 s stall
      // counts as 0.25 s.
      dt = Mathf.Clamp(dt, 0f, 0.25f);

      scanClock -= dt;
      // If the current target has died, the scan runs right away instead of waiting for the 0.1 s
      // timer, so the trail never points at a dead zombie.
      bool targetStillValid = target.IsValid && frame.TryGet(target, out HeistZombie current) &&
                              current.Health > 0 && current.State != (byte)HeistZombieState.Dead;
      if (scanClock <= 0f || !targetStillValid) {
        scanClock = 0.1f;
        Scan(frame, session, camera, owner, self.Position.ToUnityVector3(), minimumDistance);
      }
      // No living zombie was found.
      if (!target.IsValid) { Reset(); return; }

      if (seen) unseenSeconds = 0f;
      else unseenSeconds += dt;
      // With delay 2, the trail becomes eligible after 2 s in which no zombie was seen. alpha then
      // rises at 4 per second, so it reaches full in 0.25 s, and it drops to 0 at once when the
      // trail becomes ineligible.
      bool eligible = !seen && distant && unseenSeconds >= Mathf.Max(0f, delay);
      alpha = eligible ? Mathf.MoveTowards(alpha, 1f, dt * 4f) : 0f;
      // Setting pathClock to zero makes the next eligible frame rebuild the trail straight away.
      if (!eligible || material == null) { pathClock = 0f; return; }

      pathClock -= dt;
      if (pathClock <= 0f || pathTarget != target) {
        pathClock = 0.3f;
        pathTarget = target;
        BuildTrail(frame, session.LocalView.transform, self.Position.ToUnityVector3());
      }
      // A dash count above zero means BuildTrail has already created both the mesh and the
      // property block.
      if (dashCount == 0) return;
      properties.SetFloat(Opacity, alpha);
      // The vertices are stored in world space, so the mesh is drawn with the identity matrix.
      Graphics.DrawMesh(mesh, Matrix4x4.identity, material, 0, camera, 0, properties,
                        ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
    }

    private void Scan(Frame frame, HeistSession session, Camera camera, EntityRef owner,
                      Vector3 playerPosition, float minimumDistance) {
      target = EntityRef.None;
      seen = false;
      float nearest = float.PositiveInfinity;
      // The player's vehicle is passed to Visible so it does not count as blocking the view.
      EntityRef vehicle = frame.TryGet(owner, out HeistRaccoon raccoon) ? raccoon.Vehicle : EntityRef.None;
      var filter = frame.Filter<HeistZombie, Transform3D>();
      while (filter.Next(out var entity, out var zombie, out var transform)) {
        if (zombie.Health <= 0 || zombie.State == (byte)HeistZombieState.Dead) continue;
        Vector3 position = transform.Position.ToUnityVector3();
        float distance = (position - playerPosition).sqrMagnitude;
        // The nearest zombie is chosen from all living zombies, whether visible or not. Visibility
        // tests stop once any zombie has been seen.
        if (distance < nearest) { nearest = distance; target = entity; targetPosition = position; }
        if (seen) continue;
        var view = session.ViewUpdater != null ? session.ViewUpdater.GetView(entity) : null;
        if (view == null || !view.gameObject.activeInHierarchy) continue;
        // Two points are tested, at 60% and 92% of a fixed height (taller for brutes), so a partly
        // hidden zombie still counts as seen. The points come from the view transform, not the
        // simulation position.
        float height = zombie.Kind == (byte)HeistZombieKind.Brute ? 2.3f : 1.75f;
        position = view.transform.position;
        seen = Visible(frame, camera, owner, vehicle, entity, position + Vector3.up * (height * 0.6f))
            || Visible(frame, camera, owner, vehicle, entity, position + Vector3.up * (height * 0.92f));
      }
      // The minimum distance is floored at 1 and squared to match the squared distance in nearest;
      // a value of 10 compares against 100.
      float eligibleDistance = Mathf.Max(1f, minimumDistance);
      distant = nearest >= eligibleDistance * eligibleDistance;
    }

    private static bool Visible(Frame frame, Camera camera, EntityRef owner, EntityRef vehicle,
                                EntityRef zombie, Vector3 point) {
      // The point must lie between the clip planes and inside the 0–1 viewport before any raycast
      // is made.
      Vector3 viewport = camera.WorldToViewportPoint(point);
      if (viewport.z < camera.nearClipPlane || viewport.z > camera.farClipPlane ||
          viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) return false;
      FPVector3 origin = camera.transform.position.ToFPVector3();
      FPVector3 delta = point.ToFPVector3() - origin;
      // Any hit that is not the player, the zombie itself or the player's vehicle blocks the line
      // of sight.
      var hits = frame.Physics3D.RaycastAll(origin, delta.Normalized, delta.Magnitude,
        options: QueryOptions.HitStatics | QueryOptions.HitDynamics | QueryOptions.HitKinematics |
                 QueryOptions.ComputeDetailedInfo);
      for (int i = 0; i < hits.Count; i++) {
        EntityRef hit = hits[i].Entity;
        if (hit == owner || hit == zombie || (vehicle.IsValid && hit == vehicle)) continue;
        return false;
      }
      return true;
    }

    /// <summary>
    /// On every early return dashCount is left at 0, so Update skips drawing.
    /// </summary>
    private void BuildTrail(Frame frame, Transform player, Vector3 from) {
      pathCount = dashCount = 0;
      HeistHordeConfig config = HeistHordeSystem.Config(frame);
      if (config == null || !config.Navigation.IsValid) return;
      var mask = HeistProgression.GetNavigationMask(frame);
      FindPathResult result = frame.Navigation.FindPath(frame, from.ToFPVector3(), targetPosition.ToFPVector3(),
        frame.FindAsset(config.Navigation), ref mask);
      if (result.Result != NavMeshPathResult.Success) return;
      path[pathCount++] = result.CorrectedStartPosition.ToUnityVector3();
      // Copying is capped at 127 waypoints because slot 0 already holds the start.
      int count = result.PathSize < path.Length - 1 ? result.PathSize : path.Length - 1;
      for (int i = 0; i < count; i++) {
        Vector3 waypoint = result.Path[i].Point.ToUnityVector3();
        // Points within 1 cm of the previous one are dropped (0.0001 is the squared distance).
        if ((waypoint - path[pathCount - 1]).sqrMagnitude > 0.0001f) path[pathCount++] = waypoint;
      }
      Vector3 corrected = result.CorrectedEndPosition.ToUnityVector3();
      if (pathCount < path.Length && (corrected - path[pathCount - 1]).sqrMagnitude > 0.0001f)
        path[pathCount++] = corrected;
      // At least two points are needed to form a segment.
      if (pathCount < 2) return;
      if (mesh == null) {
        mesh = new Mesh { name = "Local zombie ground trail", hideFlags = HideFlags.HideAndDontSave };
        mesh.MarkDynamic();
        properties = new MaterialPropertyBlock();
      }
      // Dashes start 1.3 m along the path, repeat every 0.9 m and are 0.34 m long. width is a
      // half-width, so each dash is 0.09 m wide, and it sits 2.5 cm above the ground.
      const float dashLength = 0.34f, dashPeriod = 0.9f, firstDash = 1.3f, width = 0.045f, lift = 0.025f;
      for (int index = 0; index < MaxDashes; index++) {
        float distance = firstDash + index * dashPeriod;
        // The loop ends at the first dash that runs past the end of the path.
        if (!SamplePath(distance, out Vector3 start) ||
            !SamplePath(distance + dashLength, out Vector3 end)) break;
        // A dash with no ground under one end, or whose ends differ in height by more than 0.3 m,
        // is skipped and leaves a gap; later dashes are still tried.
        if (!Ground(start, player, out RaycastHit startHit) || !Ground(end, player, out RaycastHit endHit) ||
            Mathf.Abs(startHit.point.y - endHit.point.y) > 0.3f) continue;
        Vector3 direction = end - start;
        if (direction.sqrMagnitude < 0.001f) continue;
        // Crossing the surface normal with the dash direction gives a sideways offset that lies
        // flat on the ground.
        Vector3 startOffset = Vector3.Cross(startHit.normal, direction).normalized * width;
        Vector3 endOffset = Vector3.Cross(endHit.normal, direction).normalized * width;
        Vector3 a = startHit.point + startHit.normal * lift, b = endHit.point + endHit.normal * lift;
        int v = dashCount * 4, t = dashCount * 6;
        vertices[v] = a - startOffset; vertices[v + 1] = a + startOffset;
        vertices[v + 2] = b + endOffset; vertices[v + 3] = b - endOffset;
        uvs[v] = Vector2.zero; uvs[v + 1] = Vector2.right;
        uvs[v + 2] = Vector2.one; uvs[v + 3] = Vector2.up;
        // Opacity fades in between 0.6 m and 2 m and fades out between 12 m and 24 m. The first
        // dash, at 1.3 m, gets 0.5; a dash at 22 m gets about 0.17.
        float opacity = Mathf.InverseLerp(0.6f, 2f, distance) * (1f - Mathf.InverseLerp(12f, 24f, distance));
        var color = new Color(1f, 1f, 1f, opacity);
        for (int i = 0; i < 4; i++) colors[v + i] = color;
        triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
        triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        dashCount++;
      }
      // Only the dashes actually written are uploaded to the mesh.
      mesh.Clear();
      mesh.SetVertices(vertices, 0, dashCount * 4);
      mesh.SetUVs(0, uvs, 0, dashCount * 4);
      mesh.SetColors(colors, 0, dashCount * 4);
      mesh.SetTriangles(triangles, 0, dashCount * 6, 0);
    }

    /// <summary>
    /// Walks the segments, subtracting each segment's length until the distance falls inside one,
    /// then interpolates. Near-zero segments are passed over, and a distance past the end of the
    /// path returns false.
    /// </summary>
    private bool SamplePath(float distance, out Vector3 point) {
      for (int i = 1; i < pathCount; i++) {
        float length = Vector3.Distance(path[i - 1], path[i]);
        if (distance <= length && length > 0.0001f) {
          point = Vector3.Lerp(path[i - 1], path[i], distance / length);
          return true;
        }
        distance -= length;
      }
      point = default;
      return false;
    }

    private bool Ground(Vector3 point, Transform player, out RaycastHit nearest) {
      nearest = default;
      // The ray starts 0.6 m above the point and is 1.2 m long, so ground is found up to 0.6 m
      // above or below it.
      int count = Physics.RaycastNonAlloc(point + Vector3.up * 0.6f, Vector3.down, groundHits, 1.2f,
        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
      // A full buffer means some hits may have been missed, so the point is rejected.
      if (count == groundHits.Length) return false;
      float nearestDistance = float.PositiveInfinity;
      for (int i = 0; i < count; i++) {
        RaycastHit hit = groundHits[i];
        // Surfaces with a normal y below 0.6 (steeper than about 53°) and the player's own
        // colliders are ignored; the closest remaining hit is kept.
        if (hit.normal.y < 0.6f || hit.transform.IsChildOf(player) || hit.distance >= nearestDistance) continue;
        nearest = hit; nearestDistance = hit.distance;
      }
      // Ground belonging to a rigidbody or an entity view is rejected, so dashes lie only on
      // static scenery.
      return nearestDistance < float.PositiveInfinity &&
             nearest.collider.attachedRigidbody == null &&
             nearest.collider.GetComponentInParent<QuantumEntityView>() == null;
    }
  }
}
