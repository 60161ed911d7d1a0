/*
 * Deterministic fixed-point helpers: thousandths to FP, clamped stepping, range remapping,
 * smoothstep, signed degree differences, yaw conversion, and damped smoothing.
 */
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum
{
	public static class HeistMath
	{
		public static FP F(int thousandths) => thousandths / (FP)1000;
		public static FP Move(FP value, FP target, FP step) =>
			value + FPMath.Clamp(target - value, -step, step);
		public static FPVector3 Move(FPVector3 value, FPVector3 target, FP step)
		{
			var delta = target - value;
			var magnitude = delta.Magnitude;
			// Snaps to the target when it is within one step, which also avoids dividing by a zero
			// magnitude.
			return magnitude <= step || magnitude == 0 ? target : value + delta * (step / magnitude);
		}
		public static FP Inverse(FP a, FP b, FP v) => a == b ? 0 : FPMath.Clamp01((v - a) / (b - a));
		public static FP Smooth(FP v)
		{
			v = FPMath.Clamp01(v);
			return v * v * (3 - 2 * v);
		}
		public static FP DeltaAngle(FP a, FP b)
		{
			// Wraps the difference to -180..180. For example, 350 to 10 gives 20, and 10 to 350
			// gives -20.
			var delta = (b - a) % 360;
			if (delta > 180) delta -= 360;
			if (delta < -180) delta += 360;
			return delta;
		}
		public static FP Yaw(FPVector3 v) => FPMath.Atan2(v.X, v.Z) * FP.Rad2Deg;
		public static FPVector3 Forward(FP yaw) => FPQuaternion.Euler(0, yaw, 0) * FPVector3.Forward;
		public static FP Damp(FP current, FP target, ref FP velocity, FP smooth, FP speed, FP dt)
		{
			smooth = FPMath.Max(F(1), smooth);
			var rate = 2 / smooth;
			var x = rate * dt;
			// The usual polynomial approximation of exp(-x) for smooth damping. Smooth is floored
			// at 0.001 to keep the rate finite.
			var decay = 1 / (1 + x + F(480) * x * x + F(235) * x * x * x);
			var original = target;
			var clampedDelta = FPMath.Clamp(current - target, -speed * smooth, speed * smooth);
			target = current - clampedDelta;
			var pull = (velocity + rate * clampedDelta) * dt;
			velocity = (velocity - rate * pull) * decay;
			var result = target + (clampedDelta + pull) * decay;
			// If the step overshot the target, it snaps to the target and zeroes the velocity.
			if (original > current == result > original)
			{
				result = original;
				velocity = 0;
			}
			return result;
		}
	}
}
