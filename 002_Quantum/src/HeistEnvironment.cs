/*
 * Lets a kinematic character controller grind along straight rails listed in the `HeistWorld`
 * asset. `BeforeMove` runs before the controller moves. While grinding, it sets the speed along
 * the rail, charges a jump, and steers the controller to the next point on the rail, or leaves the
 * rail and launches. `AfterMove` runs after the move and leaves the rail if the controller did not
 * reach that point. When not grinding, it looks for a rail to latch onto. Both return true only
 * while the ride is on a rail, and both leave through `Exit`, which also scores the grind.
 */
using Photon.Deterministic;
using System;

namespace Quantum {
  [System.Serializable]
  public class HeistRailDefinition {
    public FPVector3 Start, End;
  }

  public static class HeistGrind {
    public static unsafe bool BeforeMove(KCCContext ctx, HeistRaccoon* motor, HeistRide* ride, HeistRideConfig config) {
      ride->RailCooldown = FPMath.Max(0, ride->RailCooldown - ctx.Frame.DeltaTime);
      if (!ride->Grinding) return false;
      var rails = ctx.Frame.FindAsset<HeistWorld>(ctx.Frame.RuntimeConfig.HeistWorld).Rails;
      var rail = rails[ride->RailIndex];
      var direction = (rail.End - rail.Start).Normalized * ride->RailDirection;
      var input = *ctx.Frame.GetPlayerInput(motor->Player);
      ref var data = ref ctx.KCC->Data;
      // Speed loses either `BrakeDeceleration` (sneak or pulling back) or a fixed drag, plus
      // gravity along the rail. When `direction.Y` is positive, travel is uphill and slows, and a
      // downhill run speeds up. Speed never drops below 0.
      var speed = FPMath.Max(0, ride->Speed - ((input.Sneak.IsDown || input.Drive.Y < -HeistMath.F(100)) ? config.BrakeDeceleration : HeistMath.F(350)) * ctx.Frame.DeltaTime - direction.Y * config.Gravity * ctx.Frame.DeltaTime);
      motor->Velocity = direction * speed;
      ride->Speed = speed;
      ride->Pushing = ride->Braking = false;
      ride->Steering = input.Drive.X;
      // Holding jump builds `Charge` up to `ChargeTime`. Releasing it with some charge, checked
      // just below, triggers the jump.
      if (input.Jump.IsDown) ride->Charge = FPMath.Min(config.ChargeTime, ride->Charge + ctx.Frame.DeltaTime);
      var reached = ride->RailDistance + ride->RailDirection * speed * ctx.Frame.DeltaTime;
      var jump = ride->Charge > 0 && !input.Jump.IsDown;
      // Leaves on a jump release, on dropping below a minimum speed, or when the next distance
      // passes either rail end.
      if (jump || speed < HeistMath.F(500) || reached < 0 || reached > (rail.End - rail.Start).Magnitude) {
        Exit(motor, ride);
        // A charged jump uses v = sqrt(2·g·h), with h blended between the minimum and maximum jump
        // heights by the charge fraction. Other exits get a small fixed hop.
        motor->VerticalSpeed += jump ? FPMath.Sqrt(2 * config.Gravity * FPMath.Lerp(config.MinimumJumpHeight, config.MaximumJumpHeight, ride->Charge / config.ChargeTime)) : HeistMath.F(300);
        // Adds sideways speed perpendicular to the rail in the ground plane, scaled by steering
        // input times 2.
        if (jump) motor->Velocity += new FPVector3(direction.Z, 0, -direction.X) * input.Drive.X * FP._2;
        ride->Charge = 0;
        if (jump && input.Sprint.IsDown) HeistRides.StartTrick(ride, config, motor->VerticalSpeed);
        motor->LastJump = ctx.Frame.Number * ctx.Frame.DeltaTime;
        motor->LastGrounded = -1000;
        motor->JumpSequence++;
        data.HasJumped = true; data.IsGrounded = false;
        return false;
      }
      ride->RailDistance = reached;
      ride->GrindTime += ctx.Frame.DeltaTime;
      var target = rail.Start + (rail.End - rail.Start).Normalized * reached + FPVector3.Up * HeistMath.F(25);
      // Chooses a kinematic velocity that carries the controller exactly to the target point, just
      // above the rail, in one step.
      data.KinematicVelocity = (target - data.TargetPosition) / ctx.Frame.DeltaTime;
      data.DynamicVelocity = FPVector3.Zero; data.IsGrounded = false;
      data.LookYaw = HeistMath.Yaw(direction);
      motor->VerticalSpeed = 0; motor->Direction = direction.XZ.XOY.Normalized; motor->Moving = true; motor->TurnRate = motor->TurnIntent = 0;
      return true;
    }

    public static unsafe bool AfterMove(KCCContext ctx, HeistRaccoon* motor, HeistRide* ride) {
      ref var data = ref ctx.KCC->Data;
      var rails = ctx.Frame.FindAsset<HeistWorld>(ctx.Frame.RuntimeConfig.HeistWorld).Rails;
      if (ride->Grinding) {
        var rail = rails[ride->RailIndex];
        var target = rail.Start + (rail.End - rail.Start).Normalized * ride->RailDistance + FPVector3.Up * HeistMath.F(25);
        // If the move ended too far from the rail point (for example a collision stopped it), the
        // ride leaves the rail and loses speed.
        if ((data.TargetPosition - target).SqrMagnitude > HeistMath.F(25)) { Exit(motor, ride); motor->Velocity *= HeistMath.F(500); return false; }
        ride->Grounded = true;
        return true;
      }
      // Latching needs an expired cooldown, some airtime, limited upward speed, enough ground
      // speed, and no trick still in progress.
      if (ride->RailCooldown > 0 || ride->AirTime < HeistMath.F(80) || motor->VerticalSpeed > HeistMath.F(500) || motor->Velocity.XZ.Magnitude < HeistMath.F(1500) || ride->Trick != 0 && ride->TrickTime < ride->TrickDuration) return false;
      var forward = motor->Velocity.XZ.XOY.Normalized;
      for (var i = 0; i < rails.Length; ++i) {
        var rail = rails[i];
        var axis = rail.End - rail.Start;
        var flat = axis.XZ.XOY;
        // Projects the position onto the rail's ground-plane axis, where 0 is `Start` and 1 is
        // `End`. Points beyond either end are skipped.
        var time = FPVector3.Dot((data.TargetPosition - rail.Start).XZ.XOY, flat) / flat.SqrMagnitude;
        if (time < 0 || time > 1) continue;
        var point = rail.Start + axis * time;
        // Requires horizontal closeness, a height window around the rail point, and a heading
        // closely aligned with the rail in either direction.
        if ((point - data.TargetPosition).XZ.SqrMagnitude > HeistMath.F(48) || data.BasePosition.Y < point.Y - HeistMath.F(80) || data.TargetPosition.Y > point.Y + HeistMath.F(160) || data.TargetPosition.Y < point.Y - HeistMath.F(100) || FPMath.Abs(FPVector3.Dot(forward, flat.Normalized)) < HeistMath.F(850)) continue;
        ride->Grinding = true; ride->RailIndex = i; ride->RailDistance = axis.Magnitude * time;
        // Grinds in whichever rail direction the current heading points along.
        ride->RailDirection = FPVector3.Dot(forward, flat) >= 0 ? FP._1 : -FP._1;
        ride->Speed = motor->Velocity.XZ.Magnitude; ride->GrindTime = 0;
        // Landing on a rail from a board slide flips which way the deck faces.
        if (ride->Trick == (int)HeistRideTrick.BoardSlide) ride->DeckReversed = !ride->DeckReversed;
        ride->Trick = 0; ride->Spin = ride->AirTime = ride->TrickDuration = ride->TrickTime = 0;
        ride->LandingQuality = 2; ride->LandingSequence++;
        motor->LandingSpeed = FPMath.Abs(motor->VerticalSpeed); motor->VerticalSpeed = 0; ride->Grounded = true;
        return true;
      }
      return false;
    }

    private static unsafe void Exit(HeistRaccoon* motor, HeistRide* ride) {
      // Splits velocity so the vertical part becomes `VerticalSpeed` and the rest stays
      // horizontal. The cooldown stops the ride from latching onto the same rail again at once.
      ride->Grinding = false; ride->RailCooldown = HeistMath.F(350); ride->Grounded = false; motor->VerticalSpeed = motor->Velocity.Y; motor->Velocity = motor->Velocity.XZ.XOY; ride->Spin = ride->AirTime = 0;
      // Only grinds longer than a threshold score. Combo is capped at 8. Example: a 1.5-unit grind
      // raising the combo from 2 to 3 adds 150 × 3 = 450.
      if (ride->GrindTime > HeistMath.F(250)) { ride->Combo = Math.Min(8, ride->Combo + 1); ride->Score += (ride->GrindTime * 100).AsInt * ride->Combo; ride->ComboTimer = 3; }
      ride->GrindTime = 0;
    }
  }
}
