/*
 * Slows and nudges controller aiming toward a nearby visible zombie, using the verified Quantum
 * frame. Apply takes the camera ray and this frame's look change in degrees, and returns the
 * adjusted look change. It scans up to 64 zombies and keeps the best three in parallel arrays. It
 * then checks each one for line of sight, both from the camera and from the player. Friction and
 * tracking are applied for the first visible candidate only. The tracked target, the previous
 * offset and the previous frame persist between calls to estimate the target's angular velocity;
 * Reset clears them whenever assist does not apply.
 */
using UnityEngine;
using Quantum;

namespace RaccoonHeist
{
   /// <summary>Very small, local-only friction near a visible zombie.</summary>
   public sealed class HeistAimAssist
   {
      private readonly HeistSession session;
      /// <summary>
      /// These four arrays are parallel, sorted by score with slot 0 the best. They are reused
      /// every call so nothing is allocated.
      /// </summary>
      private readonly EntityRef[] candidates = new EntityRef[3];
      private readonly Vector3[] points = new Vector3[3];
      private readonly Vector3[] centers = new Vector3[3];
      private readonly float[] scores = new float[3];
      private EntityRef tracked;
      private Vector3 previousOffset;
      private int previousFrame;
      private Vector2 trackingVelocity;
      public HeistAimAssist(HeistSession owner) => session = owner;
      /// <summary>
      /// previousOffset is left alone because previousFrame = 0 already blocks the velocity branch
      /// that reads it.
      /// </summary>
      public void Reset() { tracked = EntityRef.None; previousFrame = 0; trackingVelocity = Vector2.zero; }
      public Vector2 Apply(Ray ray, Vector2 lookDegrees, float dt)
      {
         var view = session.LocalView; var input = view != null ? view.Input : null; var frame = session.Runner?.Game?.Frames.Verified;
         // Any failed precondition (no controller, assist at 0, overhead aim, dead, or in a
         // vehicle or ride) clears tracking and returns the input unchanged.
         if (input == null || frame == null || !input.UsingController || !input.GameplayActive ||
            input.ControllerSettings.Assist <= 0f || !view.FollowCamera.AimReady || view.FollowCamera.OverheadAim ||
            session.LocalVehicle != null || !frame.TryGet(view.EntityRef, out HeistSurvivor survivor) || survivor.Health <= 0 ||
            !frame.TryGet(view.EntityRef, out HeistRaccoon raccoon) || raccoon.Vehicle.IsValid || raccoon.Ride.IsValid) { Reset(); return lookDegrees; }
         for (int i = 0; i < 3; i++) { scores[i] = float.MaxValue; candidates[i] = EntityRef.None; }
         var filter = frame.Filter<HeistZombie, Transform3D>();
         // The counter is incremented before Next is called, so at most 64 zombies are inspected.
         // Skipped zombies also count toward that limit.
         for (int inspected = 0; inspected++ < 64 && filter.Next(out var entity, out var zombie, out var transform); )
         {
            if (zombie.Health <= 0 || zombie.State == (int)HeistZombie.States.Dead || zombie.State == (int)HeistZombie.States.Eating) continue;
            Vector3 position = transform.Position.ToUnityVector3(); float height = zombie.Kind == (int)HeistZombie.Kinds.Boss ? 2.3f : 1.75f;
            Vector3 center = position + Vector3.up * (height * 0.6f);
            float rayDistance = Vector3.Dot(center - ray.origin, ray.direction); if (rayDistance <= 0f) continue;
            // The assist point is where the ray crosses at that depth, clamped to 25–94% of body
            // height. For a 1.75 tall zombie, that is 0.44 to 1.65 above its feet.
            float verticalPosition = Mathf.Clamp(ray.GetPoint(rayDistance).y - position.y, height * 0.25f, height * 0.94f);
            Vector3 point = position + Vector3.up * verticalPosition; Vector3 offset = point - ray.origin; float distance = offset.magnitude;
            // The cone narrows with distance. At 10 units it is atan2(0.6, 10) ≈ 3.4° plus 2.5° =
            // 5.9°. At 1 unit it clamps to 10°, and at 40 units it clamps to 3.5°.
            if (distance < 0.5f || distance > 40f) continue; float angle = Vector3.Angle(ray.direction, offset), limit = AssistCone(distance);
            // The already-tracked target gets a 0.25 bonus for stickiness. For example, a tracked
            // target at 0.9 scores 0.65 and beats a new one at 0.7.
            if (angle > limit) continue; float score = angle / limit - (entity == tracked ? 0.25f : 0f);
            // This is an insertion into the sorted slots: lower entries shift down one place and
            // the third is dropped.
            for (int slot = 0; slot < 3; slot++) if (score < scores[slot])
               {   // shift to maintain a small stable target list
                  for (int later = 2; later > slot; later--) { scores[later] = scores[later - 1]; candidates[later] = candidates[later - 1]; points[later] = points[later - 1]; centers[later] = centers[later - 1]; }
                  scores[slot] = score; candidates[slot] = entity; points[slot] = point; centers[slot] = center; break;
               }
         }
         Vector3 eye = frame.Get<Transform3D>(view.EntityRef).Position.ToUnityVector3() + Vector3.up * 0.7f;
         for (int i = 0; i < 3; i++)
         {
            // Slots fill in order, so the first empty slot means no candidates remain.
            if (!candidates[i].IsValid) break;
            if (!Visible(frame, view.EntityRef, candidates[i], ray.origin, points[i]) ||
               !Visible(frame, view.EntityRef, candidates[i], eye, points[i])) continue;

            Vector3 offset = points[i] - ray.origin; float limit = AssistCone(offset.magnitude), normalizedAngle = Vector3.Angle(ray.direction, offset) / limit;
            // Pull is full up to 40% of the cone and eases to zero at its edge. Holding aim
            // doubles the resulting strength.
            float pull = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1f, normalizedAngle));
            float strength = input.ControllerSettings.Assist * pull * (input.AimHeld ? 1f : 0.5f);
            // Stick deflection above 0.85 fades the assist out, reaching zero at full deflection.
            float currentStickCancel = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1f, input.AimStick.magnitude));
            // Friction: at strength 1 with no stick cancel, the look change is scaled to 25%.
            var original = lookDegrees; lookDegrees *= 1f - 0.75f * strength * currentStickCancel;
            Vector3 trackingOffset = centers[i] - ray.origin;
            if (tracked != candidates[i]) trackingVelocity = Vector2.zero;
            else if (frame.Number > previousFrame && previousFrame > 0)
            {
               float elapsed = (frame.Number - previousFrame) * frame.DeltaTime.AsFloat;
               if (elapsed < 0.15f)
               {
                  // DeltaAngle wraps yaw so that crossing ±180° does not register as a 360° jump.
                  // Velocity is only measured over gaps shorter than 0.15 s and is capped at
                  // 65°/s.
                  Vector2 delta = Angles(trackingOffset) - Angles(previousOffset); delta.x = Mathf.DeltaAngle(0f, delta.x);
                  trackingVelocity = Vector2.ClampMagnitude(delta / Mathf.Max(0.001f, elapsed), 65f);
               }
               else trackingVelocity = Vector2.zero;
            }
            // The sqrMagnitude threshold of 0.000625 is a stick magnitude of 0.025.
            if (input.Move.sqrMagnitude > 0.01f || input.AimStick.sqrMagnitude > 0.000625f)
            {
               float seconds = Mathf.Clamp(dt, 0f, 0.05f);
               Vector2 desired = Angles(offset) - Angles(ray.direction); desired.x = Mathf.DeltaAngle(0f, desired.x);
               // The correction is five times the angular error, capped at 30. A 2° yaw error
               // therefore gives 10°/s.
               Vector2 correction = Vector2.ClampMagnitude(desired * 5f, 30f);
               Vector2 tracking = Vector2.ClampMagnitude(trackingVelocity * 0.85f + correction, 70f) * seconds * strength * currentStickCancel;
               // Never reverse the player's input direction.
               if (original.x * tracking.x < 0f) tracking.x = 0f; if (original.y * tracking.y < 0f) tracking.y = 0f;
               lookDegrees += tracking;
            }
            // The baseline is recorded once per verified frame, so repeated calls within one frame
            // measure velocity from the same start.
            if (frame.Number != previousFrame || tracked != candidates[i]) { previousOffset = trackingOffset; previousFrame = frame.Number; }
            tracked = candidates[i]; return lookDegrees;
         }
         Reset();
         return lookDegrees;
      }
      private static float AssistCone(float distance) => Mathf.Clamp(Mathf.Atan2(0.6f, distance) * Mathf.Rad2Deg + 2.5f, 3.5f, 10f);
      /// <summary>
      /// The x component is yaw from atan2(x, z); the y component is elevation above the horizontal
      /// plane.
      /// </summary>
      private static Vector2 Angles(Vector3 direction) => new Vector2(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg);
      /// <summary>
      /// Raycasts against all layers along the segment. Any hit other than the player or the target
      /// counts as blocking.
      /// </summary>
      private static bool Visible(Frame frame, EntityRef player, EntityRef target, Vector3 from, Vector3 to)
      {
         var origin = from.ToFPVector3(); var delta = to.ToFPVector3() - origin;
         var hits = frame.Physics3D.RaycastAll(origin, delta.Normalized, delta.Magnitude, -1,
            QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
         for (int i=0;i<hits.Count;i++) if(hits[i].Entity != player && hits[i].Entity != target) return false; return true;
      }
   }
}
