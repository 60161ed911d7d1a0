/*
 * Per-tick probe for the raccoon's character controller: it measures side and roof clearance to
 * set Narrowness, WallBias and a crouch height, detects walls ahead that are not steppable ledges,
 * and samples the ground to set a tilt normal, body offset and step height. The motor fields ease
 * toward their targets with one shared response factor. It may bend the caller's direction to
 * slide along a wall, and returns how far the controller may still move forward, with 100 meaning
 * unblocked.
 */
using Photon.Deterministic;
namespace Quantum {
  public static class HeistTraversal {
    public static unsafe FP Sample(KCCContext context, HeistRaccoon* motor, ref FPVector3 direction) {
      ref KCCData data = ref context.KCC->Data;
      // response = clamp01(12·delta): at 60 ticks per second each eased value closes 20% of its
      // gap per tick.
      FP delta = context.Frame.DeltaTime, response = FPMath.Clamp01(12 * delta);
      FPVector3 origin = data.BasePosition;
      HeistLootDefinition carryObject = HeistInteractions.CarriedDefinition(context.Frame, *motor);
      data.Radius = carryObject != null ? HeistInteractions.CarryRadius(carryObject) : context.Settings.Radius;
      FPVector3 forward = data.TransformDirection, right = FPVector3.Cross(FPVector3.Up, forward);
      FP leftClearance = HeistMath.F(550), rightClearance = HeistMath.F(550), roof = HeistMath.F(820), blockedMovement = 100;
      // Probes run once ahead of and once behind the body; the smaller side clearance and the
      // lowest roof win.
      for (int index = 0; index < 2; index++) {
        FPVector3 point = origin + FPVector3.Up * HeistMath.F(300) + forward * (index == 0 ? HeistMath.F(200) : -HeistMath.F(220));
        if (HeistQueries.Cast(context, point, HeistMath.F(55), -right, HeistMath.F(550), out _, out FP cast))
          leftClearance = FPMath.Min(leftClearance, cast);
        if (HeistQueries.Cast(context, point, HeistMath.F(55), right, HeistMath.F(550), out _, out cast))
          rightClearance = FPMath.Min(rightClearance, cast);
        // Only downward-facing hits count as a roof.
        if (HeistQueries.Cast(context, point, HeistMath.F(100), FPVector3.Up, HeistMath.F(620), out var upper, out _) && upper.Normal.Y < -HeistMath.F(300))
          roof = FPMath.Min(roof, upper.Point.Y - origin.Y - HeistMath.F(35));
      }
      motor->Narrowness = FPMath.Lerp(motor->Narrowness, 1 - HeistMath.Inverse(HeistMath.F(580), HeistMath.F(900), leftClearance + rightClearance), response);
      motor->WallBias = FPMath.Lerp(motor->WallBias, FPMath.Clamp((leftClearance - rightClearance) / HeistMath.F(550), -1, 1), response);
      FP cavityLimit = FPMath.Clamp(roof, HeistMath.F(485), HeistMath.F(620));
      if (carryObject != null) cavityLimit = HeistInteractions.CarryHeight(carryObject);
      FP targetHeight = HeistMath.Move(data.Height, cavityLimit, delta * HeistMath.F(900));
      if (carryObject != null) targetHeight = cavityLimit;
      // Shrinking is always allowed, while growing needs Occupy to confirm the taller capsule
      // fits.
      if (targetHeight <= data.Height || HeistQueries.Occupy(context, origin, targetHeight)) data.Height = targetHeight;
      motor->Height = data.Height;
      motor->Crouch = carryObject != null ? 0 : HeistMath.Inverse(HeistMath.F(620), HeistMath.F(485), data.Height);
      if (data.IsGrounded && direction.SqrMagnitude > HeistMath.F(100)) {
        FPVector3 ray = origin + FPVector3.Up * (data.Height / 2 + HeistMath.F(80));
        if (HeistQueries.Cast(context, ray, HeistMath.F(70), direction, HeistMath.F(400) + data.RealSpeed * HeistMath.F(220), out var blocker, out FP onset) &&
            FPMath.Abs(blocker.Normal.Y) < HeistMath.F(400) && FPVector3.Dot(blocker.Normal, direction) < -HeistMath.F(150)) {
          FPVector3 ledge = blocker.Point + direction * HeistMath.F(80);
          ledge.Y = origin.Y + HeistMath.F(240);
          // A flat top no higher than HeistMath.F(190) above the feet makes this a step, so
          // movement stays unblocked.
          if (!(HeistQueries.Cast(context, ledge, 0, FPVector3.Down, HeistMath.F(270), out var top, out _) && top.Normal.Y >= HeistMath.F(669) &&
              top.Point.Y <= origin.Y + HeistMath.F(190))) {
            // The cast uses a thinner sphere than the body, so the difference between Radius and
            // that probe radius, plus a HeistMath.F(15) margin, is taken off the hit distance.
            blockedMovement = FPMath.Max(FP._0, onset - (data.Radius - HeistMath.F(70)) - HeistMath.F(15));
            // Corners are common around open cavities; let forward input lose only its wall component
            // so the player follows cover instead of stopping dead against one edge.
            FPVector3 wallNormal = blocker.Normal.XZ.XOY.Normalized;
            FPVector3 slide = direction - wallNormal * FPVector3.Dot(direction, wallNormal);
            if (blockedMovement < HeistMath.F(350) && slide.SqrMagnitude >= HeistMath.F(160)) {
              FP blend = 1 - HeistMath.Inverse(HeistMath.F(20), HeistMath.F(350), blockedMovement);
              direction = FPVector3.Lerp(direction, slide.Normalized, blend).Normalized;
              // Dividing by the remaining approach component turns the gap into travel along the
              // bent direction; at a full blend the cap is lifted.
              blockedMovement /= FPMath.Max(HeistMath.F(20), -FPVector3.Dot(direction, wallNormal));
              if (blend >= HeistMath.F(990)) blockedMovement = 100;
            }
          }
        }
      }
      FP targetOffset = 0, targetStep = 0;
      FPVector3 targetSlope = FPVector3.Up;
      if (data.IsGrounded) {
        if (Ground(context, origin + forward * HeistMath.F(240), out var front) && Ground(context, origin - forward * HeistMath.F(260), out var back) &&
            Ground(context, origin - right * HeistMath.F(130), out var leftPoint) && Ground(context, origin + right * HeistMath.F(130), out var rightPoint) &&
            FPMath.Abs(front.Y - back.Y) < HeistMath.F(600)) {
          // front − back runs forward and right − left runs sideways; their cross product in this
          // order points up on level ground. Steep results fall back to Up.
          targetSlope = FPVector3.Cross(front - back, rightPoint - leftPoint).Normalized;
          if (targetSlope.Y < HeistMath.F(400)) targetSlope = FPVector3.Up;
          // targetOffset is the mean of the four ground heights relative to the base, clamped to
          // ±HeistMath.F(80).
          targetOffset = FPMath.Clamp((front.Y + back.Y + leftPoint.Y + rightPoint.Y) / 4 - origin.Y, -HeistMath.F(80), HeistMath.F(80));
        }
        if (direction.SqrMagnitude > HeistMath.F(100) && Ground(context, origin + direction * FPMath.Clamp(HeistMath.F(220) + data.RealSpeed * HeistMath.F(70), HeistMath.F(220), HeistMath.F(420)), out var ahead)) {
          FP step = ahead.Y - origin.Y;
          // Only rises between HeistMath.F(25) and HeistMath.F(190) count as a step.
          if (step > HeistMath.F(25) && step <= HeistMath.F(190)) targetStep = step;
        }
      }
      motor->BodyOffset = FPMath.Lerp(motor->BodyOffset, targetOffset, response);
      motor->StepHeight = FPMath.Lerp(motor->StepHeight, targetStep, response);
      motor->SupportNormal = FPVector3.Lerp(motor->SupportNormal, targetSlope, response).Normalized;
      return blockedMovement;
    }
    private static bool Ground(KCCContext context, FPVector3 p, out FPVector3 point) {
      // Ground accepts only hits with a normal Y above HeistMath.F(550); point is filled even on a
      // miss, so callers must check the result.
      bool hit = HeistQueries.Cast(context, p + FPVector3.Up * HeistMath.F(400), 0, FPVector3.Down, HeistMath.F(850), out var found, out _) && found.Normal.Y > HeistMath.F(550);
      point = found.Point;
      return hit;
    }
  }
}
