/*
 * Drives the security cameras each frame: each camera's yaw is recomputed from elapsed time by
 * Sweep, and every raccoon's body centre is checked against the view volume by Contains and
 * against obstacles by Visible, raising or lowering that player's Exposure slot. Sweep and
 * Contains are static and change no state, so the same sweep and cone tests can be reused outside
 * Update.
 */
using Photon.Deterministic;
using System.Linq;
namespace Quantum {
  public class HeistSecurity : SystemMainThread {
    public override unsafe void Update(Frame frame) {
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      var iterator = frame.Filter<HeistCamera>();
      while (iterator.NextUnsafe(out var entity, out var camera)) {
        HeistCameraDefinition definition = world.Cameras[camera->Index];
        // Yaw comes from the frame number times DeltaTime rather than from an accumulated value,
        // so every peer and every resimulated frame gets the same angle.
        camera->Yaw = Sweep(definition, frame.Number * frame.DeltaTime);
        var rotation = definition.Heading * FPQuaternion.Euler(0, definition.Aim + camera->Yaw, 0);
        // A raccoon seen at its body's centre fills its slot in 1 s; out of sight it drains in 2 s.
        var raccoons = frame.Filter<HeistRaccoon, Transform3D>();
        while (raccoons.NextUnsafe(out _, out var raccoon, out var transform)) {
          var slot = (int)raccoon->Player;
          var seen = Visible(frame, definition, rotation, transform->Position + FPVector3.Up * (raccoon->Height / 2));
          camera->Exposure[slot] = FPMath.Clamp01(camera->Exposure[slot] + (seen ? frame.DeltaTime : -frame.DeltaTime / 2));
        }
      }
    }
    /// <summary>
    /// Ping-pongs between Start and End with a cosine ease and a Pause at each end; movement =
    /// arc·π/(2·Speed) makes Speed the peak angular rate. Example: arc 90, Speed 45, Pause 1 gives
    /// movement ≈ 3.14 s and a cycle ≈ 8.28 s. Without CustomLimits the cursor starts half a
    /// movement in, and Phase shifts it by a fraction of the cycle.
    /// </summary>
    public static FP Sweep(HeistCameraDefinition camera, FP time) {
      FP arc = FPMath.Abs(camera.End - camera.Start);
      if (arc < HeistMath.F(10) || camera.Speed <= 0) return camera.CustomLimits ? camera.Start : FP._0;
      FP movement = arc * FP.Pi / (2 * camera.Speed), pause = FPMath.Max(FP._0, camera.Pause), cycle = 2 * (movement + pause),
        cursor = (FPMath.Max(FP._0, time) + (camera.CustomLimits ? FP._0 : movement / 2) + camera.Phase * cycle) % cycle;
      if (cursor < movement) return FPMath.Lerp(camera.Start, camera.End, (1 - FPMath.Cos(FP.Pi * cursor / movement)) / 2); cursor -= movement;
      if (cursor < pause) return camera.End; cursor -= pause;
      if (cursor < movement) return FPMath.Lerp(camera.End, camera.Start, (1 - FPMath.Cos(FP.Pi * cursor / movement)) / 2);
      return camera.Start;
    }
    public static bool Contains(HeistCameraDefinition camera, FPQuaternion rotation, FPVector3 point) {
      FPVector3 local = FPQuaternion.Inverse(rotation) * (point - camera.Origin);
      if (local.Z < 0 || local.SqrMagnitude > camera.Range * camera.Range) return false;
      FP depth = local.XZ.Magnitude;
      if (depth < camera.Near) return false;
      FP horizontal = depth > HeistMath.F(1) ? FPMath.Atan2(local.X, local.Z) * FP.Rad2Deg : FP._0;
      if (FPMath.Abs(horizontal) > camera.HorizontalFov / 2) return false;
      // The vertical limit shrinks along an ellipse: at the horizontal centre it is VerticalFov/2
      // − Tilt, at the horizontal edge only −Tilt, and it never exceeds 90°.
      FP normalized = horizontal / (camera.HorizontalFov / 2), maximum = FPMath.Min((FP)90, -camera.Tilt + camera.VerticalFov / 2 * FPMath.Sqrt(FPMath.Max(FP._0, 1 - normalized * normalized)));
      return FPMath.Atan2(local.Y, depth) * FP.Rad2Deg <= maximum;
    }
    private static bool Visible(Frame frame, HeistCameraDefinition camera, FPQuaternion rotation, FPVector3 point) {
      if (!Contains(camera, rotation, point)) return false;
      FPVector3 delta = point - camera.Origin;
      FP distance = delta.Magnitude;
      if (distance <= HeistMath.F(1)) return true;
      var hits = frame.Physics3D.RaycastAll(camera.Origin, delta / distance, distance, camera.ObstructionMask,
        QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
      // Any non-static hit blocks the view; a static hit is skipped only when its collider index
      // is listed in IgnoredColliders.
      for (int i = 0; i < hits.Count; i++) {
        bool ignored = false;
        if (hits[i].IsStatic) {
          foreach (int colliderIndex in camera.IgnoredColliders)
            if (colliderIndex == hits[i].StaticColliderIndex) { ignored = true; break; }
        }
        if (!ignored) return false;
      }
      return true;
    }
  }
}
