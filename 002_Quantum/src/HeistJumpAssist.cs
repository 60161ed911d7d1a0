/*
 * Plans assisted jumps onto ledges. TryPlan probes landing spots ahead of the character and keeps
 * flat static ones with headroom and footing. It then asks BuildArc for an obstacle-free
 * trajectory, either directly or from a short run-up spot behind the start. BuildArc stores the
 * first clear arc in the motor's Assist fields, which Position evaluates over time. A shared
 * budget limits how many arcs get sampled.
 */
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum
{
	public static class HeistJumpAssist
	{
		public static FPVector3 Position(in HeistRaccoon motor, FP time, FP gravity)
		{
			time = FPMath.Clamp(time, 0, motor.AssistDuration);
			var position = FPVector3.Lerp(motor.AssistStart, motor.AssistEnd, HeistMath.Smooth(time / motor.AssistDuration));
			// Height ignores the lerped Y and follows a ballistic curve instead. With the lift
			// that BuildArc computes, sqrt(2·g·apex), this returns exactly start.Y plus rise at t
			// = duration.
			position.Y = motor.AssistStart.Y + motor.AssistLift * time - gravity * time * time / 2;
			return position;
		}
		public static unsafe bool TryPlan(KCCContext context, HeistRaccoon* motor, FPVector3 direction, FP gravity)
		{
			var start = context.KCC->Data.BasePosition;
			// Directions with squared length below 0.5 (length under about 0.71) plan nothing.
			if (direction.SqrMagnitude < HeistMath.F(500))
				return false;
			// All candidates share eight arc samplings. The scan covers 12 distances from 0.45 to
			// 2.21, each tried at 0°, +10° and -10° yaw.
			var budget = 8;
			for (var scan = 450; scan <= 2300; scan += 160)
			for (var turn = 0; turn < 3; turn++)
			{
				var yaw = turn == 0 ? 0 : turn == 1 ? 10 : -10;
				var shifted = FPQuaternion.Euler(0, yaw, 0) * direction.Normalized;
				var origin = start + shifted * HeistMath.F(scan) + FPVector3.Up * HeistMath.F(1700);
				if (!HeistQueries.Cast(context, origin, 0, FPVector3.Down, HeistMath.F(1900), out var landing, out _))
					continue;
				// Hits with normal Y under 0.788 (slopes steeper than about 38°) or non-static
				// hits are skipped.
				if (landing.Normal.Y < HeistMath.F(788) || !landing.IsStatic)
					continue;
				var rise = landing.Point.Y - start.Y;
				// A landing qualifies only if it is 0.25 to 1.4 above the start and has footing on
				// all four sides.
				if (rise < HeistMath.F(250) || rise > HeistMath.F(1400) || !Supported(context, landing, shifted))
					continue;
				var end = landing.Point + FPVector3.Up * HeistMath.F(30);
				if (!HeistQueries.Occupy(context, end, context.KCC->Data.Height))
					continue;
				if (BuildArc(context, motor, start, end, gravity, ref budget))
					return true;
				if (budget == 0)
					return false;
				// If the direct arc fails, retry from 0.1, 0.2 or 0.3 behind the start. That spot
				// must have ground within 0.1 of the start height and be reachable by a clear
				// segment.
				for (var before = 100; before <= 300; before += 100)
				{
					var support = start - shifted * HeistMath.F(before);
					if (!HeistQueries.Cast(context, support + FPVector3.Up * HeistMath.F(250), 0, FPVector3.Down, HeistMath.F(450), out var ground, out _))
						continue;
					if (FPMath.Abs(ground.Point.Y - start.Y) > HeistMath.F(100) || ground.Normal.Y < HeistMath.F(788) || !Supported(context, ground, shifted))
						continue;
					support.Y = ground.Point.Y + HeistMath.F(20);
					if (HeistQueries.Occupy(context, support, context.KCC->Data.Height) &&
						HeistQueries.ClearSegment(context, start, support) && BuildArc(context, motor, support, end, gravity, ref budget))
						return true;
					if (budget == 0)
						return false;
				}
			}
			return false;
		}
		public static unsafe bool BuildArc(KCCContext context, HeistRaccoon* motor, FPVector3 start, FPVector3 end, FP gravity)
		{
			var budget = 4;
			return BuildArc(context, motor, start, end, gravity, ref budget);
		}
		static unsafe bool BuildArc(KCCContext context, HeistRaccoon* motor, FPVector3 start, FPVector3 end, FP gravity, ref int arcBudget)
		{
			var rise = end.Y - start.Y;
			if (rise < 0 || rise > HeistMath.F(1430) || (end - start).XZ.Magnitude > HeistMath.F(2300))
				return false;
			for (var extra = 0; extra < 4; extra++)
			{
				// The apex is 0.3 to 0.84 above the rise and capped at 1.9. For example, with a
				// rise of 1.43 only the 1.73 apex is tried.
				var apex = rise + HeistMath.F(300 + extra * 180);
				if (apex > HeistMath.F(1900))
					break;
				var lift = FPMath.Sqrt(2 * gravity * apex);
				var duration = lift / gravity + FPMath.Sqrt(2 * (apex - rise) / gravity);
				// Arcs whose horizontal speed would be too fast are skipped before any budget is
				// spent.
				if (HeistMath.F(1500) * (end - start).XZ.Magnitude / duration > HeistMath.F(5500))
					continue;
				if (arcBudget == 0)
					return false;
				arcBudget--;
				// The arc is trialled on a copy, so the motor is written only when all 20 sampled
				// segments are clear.
				var candidate = *motor;
				candidate.AssistStart = start;
				candidate.AssistEnd = end;
				candidate.AssistLift = lift;
				candidate.AssistDuration = duration;
				var point = start;
				var clear = true;
				for (var step = 1; step <= 20; step++)
				{
					var next = Position(in candidate, duration * step / 20, gravity);
					if (!HeistQueries.ClearSegment(context, point, next))
					{
						clear = false;
						break;
					}
					point = next;
				}
				if (!clear)
					continue;
				motor->AssistStart = start;
				motor->AssistEnd = end;
				motor->AssistLift = lift;
				motor->AssistDuration = duration;
				return true;
			}
			return false;
		}
		static unsafe bool Supported(KCCContext context, Hit3D center, FPVector3 forward)
		{
			// Four probes at radius + 0.07 ahead, behind, right and left of the hit must each find
			// walkable ground within 0.12 of its height.
			var right = FPVector3.Cross(FPVector3.Up, forward);
			var span = context.KCC->Data.Radius + HeistMath.F(70);
			for (var point = 0; point < 4; point++)
			{
				var offset = (point < 2 ? forward : right) * span * (point % 2 == 0 ? 1 : -1);
				if (!HeistQueries.Cast(context, center.Point + offset + FPVector3.Up * HeistMath.F(150),
					0, FPVector3.Down, HeistMath.F(300), out var hit, out _) ||
					hit.Normal.Y < HeistMath.F(788) || FPMath.Abs(hit.Point.Y - center.Point.Y) > HeistMath.F(120))
					return false;
			}
			return true;
		}
	}
}
