/*
 * Drives every hinged door each frame, turning its `Angle` toward a `Target` swing. Raccoons
 * inside a box around the panel push the door away from themselves, and living zombies near the
 * doorway push it open too. Doors tied to an unlock route are forced open once the route opens.
 * `Hold` counts down and closes the door when it runs out. Motion is damped toward the target and
 * split into substeps, and each substep is checked by `Blocked` against physics overlaps and
 * raccoon bodies, so the door stops at the last free angle.
 */
using Photon.Deterministic;
using System;

namespace Quantum {
  public class HeistDoors : SystemMainThread {
    public override unsafe void Update(Frame frame) {
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      var doors = frame.Filter<HeistDoor, Transform3D>();
      while (doors.NextUnsafe(out var entity, out var door, out var transform)) {
        var definition = world.Doors[door->Index];
        // Route doors copy their lock state from the horde progression every frame, but only when
        // a horde config exists.
        if (definition.UnlockRoute >= 0 && HeistHordeSystem.Config(frame) != null) door->Locked = !HeistProgression.RouteOpen(frame.GetSingleton<HeistHorde>(), definition.UnlockRoute);
        // The panel turns about the hinge at `definition.Position`, so its center is `Center`
        // rotated by the current angle.
        var rotation = definition.Rotation * FPQuaternion.Euler(0, door->Angle, 0);
        var panelCenter = definition.Position + rotation * definition.Center;
        var forward = rotation * FPVector3.Forward;
        var openingSpeedScale = FP._1;
        door->Hold = FPMath.Max(0, door->Hold - frame.DeltaTime);
        var touching = frame.Filter<HeistRaccoon, Transform3D>();
        while (touching.NextUnsafe(out _, out var motor, out var motorTransform)) {
          // Moves the raccoon's mid-height point into panel-local space, so the trigger test below
          // becomes an axis-aligned box check.
          var local = FPQuaternion.Inverse(rotation) * (motorTransform->Position + FPVector3.Up * (motor->Height / 2) - panelCenter);
          var trigger = definition.Extents + new FPVector3(HeistMath.F(265), motor->Height / 2, definition.PushReach + HeistMath.F(230));
          if (FPMath.Abs(local.X) > trigger.X || FPMath.Abs(local.Y) > trigger.Y || FPMath.Abs(local.Z) > trigger.Z) continue;
          // Any raccoon in the trigger refreshes `Hold` while the door stands open, even when
          // locked or standing still, so the door does not close on someone in the doorway.
          if (FPMath.Abs(door->Angle) > 2) door->Hold = definition.HoldTime;
          if (door->Locked || !motor->Moving) continue;
          // `side` tells which face the raccoon is on. The check below keeps only raccoons moving
          // into the panel from that face by more than a threshold.
          var side = FPVector3.Dot(motorTransform->Position - panelCenter, forward) >= 0 ? FP._1 : -FP._1;
          if (FPVector3.Dot(motor->Direction, forward) * side > -HeistMath.F(200)) continue;
          // Projects hinge-arm × move direction onto the door's up axis, like a torque. Its sign
          // picks the swing direction away from the pusher, and a small magnitude means a push
          // near the hinge line, which is ignored.
          var turn = FPVector3.Dot(FPVector3.Cross(panelCenter - definition.Position, motor->Direction), rotation * FPVector3.Up);
          if (FPMath.Abs(turn) < HeistMath.F(50)) continue;
          door->Target = (turn >= 0 ? 1 : -1) * definition.OpeningAngle;
          door->Hold = definition.HoldTime;
          // Sneaking opens at a fixed slower scale, otherwise the scale grows with speed up to a
          // cap. When several raccoons push, the last one processed sets the scale.
          openingSpeedScale = motor->Sneaking ? HeistMath.F(600) : FPMath.Lerp(FP._1, HeistMath.F(1550), FPMath.Clamp01(motor->Velocity.Magnitude / HeistMath.F(4200)));
        }
        if (!door->Locked && world.Horde.IsValid) {
          var nearby = frame.Filter<HeistZombie, Transform3D>();
          while (nearby.Next(out _, out var zombie, out var zombieTransform)) {
            // Skips dead zombies and any zombie more than 3 units from the panel center (squared
            // distance 9).
            if (zombie.State == (int)HeistZombieState.Dead || (zombieTransform.Position - panelCenter).SqrMagnitude > 9) continue;
            // Uses the closed-door rotation, so the doorway slab is tested in a fixed frame
            // whatever the current angle.
            var plane = FPQuaternion.Inverse(definition.Rotation) * (zombieTransform.Position - definition.Position - FPVector3.Up * HeistMath.F(300));
            if (FPMath.Abs(plane.Y) > 2 || FPMath.Abs(plane.Z) > 2) continue;
            var toHand = (panelCenter - zombieTransform.Position).XZ.XOY;
            var toward = FPVector3.Cross(panelCenter - definition.Position, toHand);
            var side = FPVector3.Dot(toward, FPVector3.Up);
            door->Target = (side >= 0 ? 1 : -1) * definition.OpeningAngle;
            door->Hold = definition.HoldTime;
          }
        }
        // An expired hold or a lock overrides any push made this frame and sends the door back to
        // closed.
        if (door->Hold <= 0 || door->Locked) door->Target = 0;
        // An unlocked route door always targets full open, swinging toward the side opposite the
        // sign of `Center.X`.
        if (definition.UnlockRoute >= 0 && !door->Locked) door->Target = (definition.Center.X < 0 ? 1 : -1) * definition.OpeningAngle;
        // Once settled the door keeps its angle and its transform is left alone.
        if (FPMath.Abs(door->Angle - door->Target) < HeistMath.F(1) && FPMath.Abs(door->AngularVelocity) < HeistMath.F(10)) {
          door->Blocked = false;
        } else {
          // Closing speed is capped by a blend of 14 and `ClosingSpeed` that depends on the
          // current angle magnitude. Opening uses `OpeningSpeed` times the pusher's scale.
          var limit = door->Target == 0 ? FPMath.Lerp(14, definition.ClosingSpeed, HeistMath.Inverse(FP._0, 18, FPMath.Abs(door->Angle))) : definition.OpeningSpeed * openingSpeedScale;
          var requested = HeistMath.Damp(door->Angle, door->Target, ref door->AngularVelocity, definition.Response, limit, frame.DeltaTime);
          door->Blocked = false;
          // Splits the swing into steps of at most `HeistMath.F(1500)`, with at least 1, so a fast
          // swing cannot skip past an obstacle. Example: a delta of 3.2 steps gives 4.
          var steps = Math.Max(1, FPMath.CeilToInt(FPMath.Abs(requested - door->Angle) / HeistMath.F(1500)));
          var current = door->Angle;
          for (var step = 1; step <= steps; ++step) {
            var proposed = FPMath.Lerp(current, requested, (FP)step / steps);
            // Each step is checked from the last accepted angle. On a hit the door keeps that
            // angle and loses its angular velocity.
            if (Blocked(frame, entity, definition, door->Angle, proposed)) {
              door->Blocked = true;
              door->AngularVelocity = 0;
              break;
            }
            door->Angle = proposed;
          }
          // Snaps a nearly closed door, moving freely, to exactly zero.
          if (FPMath.Abs(door->Angle) < HeistMath.F(100) && door->Target == 0 && !door->Blocked) door->Angle = 0;
          transform->Rotation = definition.Rotation * FPQuaternion.Euler(0, door->Angle, 0);
        }
      }
    }

    /// <summary>
    /// Reports whether turning from `from` to `to` would push further into anything. Overlaps that
    /// already exist at `from` are allowed unless the proposed penetration exceeds them by more
    /// than a margin, so a door resting against something can still move away. Hits on the door
    /// entity, shallow hits and the door's own frame colliders are ignored.
    /// </summary>
    private static unsafe bool Blocked(Frame frame, EntityRef entity, HeistDoorDefinition definition, FP from, FP to) {
      var box = Shape3D.CreateBox(definition.Extents, definition.Center);
      var proposed = frame.Physics3D.OverlapShape(definition.Position, definition.Rotation * FPQuaternion.Euler(0, to, 0), box, -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
      var current = frame.Physics3D.OverlapShape(definition.Position, definition.Rotation * FPQuaternion.Euler(0, from, 0), box, -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
      for (var i = 0; i < proposed.Count; ++i) {
        var hit = proposed[i];
        if (hit.Entity == entity || hit.OverlapPenetration < HeistMath.F(5)) continue;
        var frameFace = false;
        if (hit.IsStatic) foreach (var index in definition.FrameColliders) if (index == hit.StaticColliderIndex) { frameFace = true; break; }
        if (frameFace) continue;
        var previous = FP._0;
        for (var j = 0; j < current.Count; ++j) if (current[j].Entity == hit.Entity && current[j].StaticColliderIndex == hit.StaticColliderIndex) previous = FPMath.Max(previous, current[j].OverlapPenetration);
        if (hit.OverlapPenetration > previous + HeistMath.F(2)) return true;
      }
      var actors = frame.Filter<HeistRaccoon, Transform3D>();
      while (actors.Next(out _, out var actor, out var transform)) {
        var height = actor.Height;
        var previousDistance = CapsuleBoxDistance(definition, definition.Rotation * FPQuaternion.Euler(0, from, 0), transform.Position, height);
        var distance = CapsuleBoxDistance(definition, definition.Rotation * FPQuaternion.Euler(0, to, 0), transform.Position, height);
        // A raccoon blocks only when it is within reach of the panel and the step brings the panel
        // more than `HeistMath.F(1)` closer. Moving away from a raccoon is always allowed.
        if (distance < HeistMath.F(230) && distance < previousDistance - HeistMath.F(1)) return true;
      }
      return false;
    }

    /// <summary>
    /// Measures from the actor's mid-height point to the panel box in panel space. The box's Y
    /// extent grows by half the height beyond `HeistMath.F(230)`, and the result is zero when the
    /// point is inside.
    /// </summary>
    private static FP CapsuleBoxDistance(HeistDoorDefinition definition, FPQuaternion rotation, FPVector3 bottom, FP height) {
      var center = definition.Position + rotation * definition.Center;
      var local = FPQuaternion.Inverse(rotation) * (bottom + FPVector3.Up * (height / 2) - center);
      var inside = new FPVector3(
        FPMath.Max(0, FPMath.Abs(local.X) - definition.Extents.X),
        FPMath.Max(0, FPMath.Abs(local.Y) - definition.Extents.Y - FPMath.Max(0, height / 2 - HeistMath.F(230))),
        FPMath.Max(0, FPMath.Abs(local.Z) - definition.Extents.Z));
      return inside.Magnitude;
    }
  }
}
