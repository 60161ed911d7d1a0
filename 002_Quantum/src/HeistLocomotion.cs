/*
 * Drives clip-based ground locomotion: start, stop and pivot motions whose velocity or yaw follow
 * sampled travel curves, with plain cruising otherwise. Steer picks and advances a motion in the
 * raccoon state, overrides velocity or look yaw, and returns whether it did so. AfterMove advances
 * gait phase from the resulting speed. Clips needs eight entries: 0–1 start, 2–3 stop, 4–7 pivot.
 */
using System;
using Photon.Deterministic;

namespace Quantum
{
	[Serializable]
	public sealed class HeistMotionClip
	{
		public FP Duration;
		public FP ReferenceSpeed;
		public FP[] Travel = Array.Empty<FP>();
		public FP Sample(FP phase)
		{
			// Phase 0–1 is spread across the samples and interpolated linearly. For example, 5
			// samples at phase 0.6 give 2.4, which blends Travel[2] and Travel[3] by 0.4. At least
			// two samples are needed.
			var value = FPMath.Clamp01(phase) * (Travel.Length - 1);
			var index = Math.Min(value.AsInt, Travel.Length - 2);
			return FPMath.Lerp(Travel[index], Travel[index + 1], value - index);
		}
	}
	[Serializable]
	public sealed class HeistLocomotionData
	{
		public HeistMotionClip[] Clips = Array.Empty<HeistMotionClip>();
		public FP WalkStride;
		public FP RunStride;
		public FP MaximumStep;
		public bool IsValid => Clips != null && Clips.Length == 8 && WalkStride > 0 && RunStride > 0;
	}
	public static class HeistLocomotion
	{
		public const int Cruise = 0, Start = 1, Stop = 2, Pivot = 3;
		public static unsafe bool Steer(HeistLocomotionData clips, HeistMotor tuning, HeistRaccoon* state,
			ref KCCData data, FPVector3 direction, FP targetSpeed, FP clearance, FP dt)
		{
			if (!data.IsGrounded || state->Preparing || state->Assisting)
			{
				state->Motion = Cruise;
				return false;
			}
			var speed = state->Velocity.XZ.Magnitude;
			var desiredYaw = state->Moving ? HeistMath.Yaw(direction) : data.LookYaw;
			var turn = HeistMath.DeltaAngle(data.LookYaw, desiredYaw);
			var absoluteTurn = FPMath.Abs(turn);
			var sharpTurn = state->Moving && absoluteTurn > tuning.PivotAngle;
			state->TurnIntent = turn;
			// A running motion drops back to Cruise when input no longer fits it. A start ends on
			// release, a sharp turn or a low target speed. A stop ends once the raccoon moves
			// straight again. A pivot ends when the goal drifts more than 25° from its end yaw.
			if (state->Motion == Start && ((!state->Moving || sharpTurn) || targetSpeed < HeistMath.F(50)))
				state->Motion = Cruise;
			if (state->Motion == Stop && state->Moving && !sharpTurn)
				state->Motion = Cruise;
			if (state->Motion == Pivot && (!state->Moving || FPMath.Abs(HeistMath.DeltaAngle(state->MotionStartYaw + state->MotionYaw, desiredYaw)) > 25))
				state->Motion = Cruise;
			if (state->Motion == Cruise)
			{
				// From Cruise, a sharp turn nearly at rest pivots, a release or sharp turn while
				// moving stops, and a push from rest starts. Otherwise Steer leaves movement
				// alone.
				if (sharpTurn && speed < HeistMath.F(150))
				{
					// Pivot variant is 4, plus 1 for a positive turn, plus 2 beyond 130°. For
					// example, a turn of +150° picks 7 and a turn of -90° picks 4.
					var variant = 4 + (turn > 0 ? 1 : 0) + (absoluteTurn > 130 ? 2 : 0);
					Begin(state, Pivot, variant, clips.Clips[variant].Duration);
					state->MotionYaw = turn;
					state->MotionStartYaw = data.LookYaw;
					state->AngularVelocity = 0;
				}
				else if ((!state->Moving || sharpTurn) && speed > HeistMath.F(50))
				{
					var variant = speed > HeistMath.F(2400) ? 3 : 2;
					Begin(state, Stop, variant, clips.Clips[variant].Duration);
					state->MotionSpeed = speed;
				}
				else if (state->Moving && speed < HeistMath.F(50) && targetSpeed > HeistMath.F(100) && absoluteTurn < 65)
				{
					var variant = targetSpeed > HeistMath.F(2400) ? 1 : 0;
					Begin(state, Start, variant, clips.Clips[variant].Duration);
					state->MotionSpeed = targetSpeed;
					state->GaitPhase = 0;
				}
				else return false;
			}
			var clip = clips.Clips[state->MotionVariant];
			var before = state->MotionTime / state->MotionDuration;
			state->MotionTime = FPMath.Min(state->MotionTime + dt, state->MotionDuration);
			var progress = state->MotionTime / state->MotionDuration;
			var oldYaw = data.LookYaw;
			if (state->Motion == Pivot)
			{
				// Pivot yaw follows the clip's travel divided by its final value, so it reaches
				// MotionStartYaw + MotionYaw exactly at the end while velocity is held at zero.
				var weight = clip.Sample(progress) / clip.Sample(1);
				data.LookYaw = state->MotionStartYaw + state->MotionYaw * weight;
				state->Velocity = FPVector3.Zero;
				state->Pivoting = true;
				state->Braking = 0;
			}
			else
			{
				if (state->Motion == Start)
				{
					state->MotionSpeed = targetSpeed;
					data.LookYaw = HeistMath.Damp(oldYaw, oldYaw + turn, ref state->AngularVelocity,
						tuning.WalkTurnSmooth, tuning.TurnSpeed, dt);
				}
				var delta = (clip.Sample(progress) - clip.Sample(before)) / dt;
				// Speed is the clip's travel rate scaled by MotionSpeed / ReferenceSpeed. It is
				// then capped at sqrt(2·Braking·clearance), the speed from which braking stops
				// within the clearance. For example, braking 8 with clearance 1 caps speed at 4.
				var reference = delta * state->MotionSpeed / clip.ReferenceSpeed;
				reference = FPMath.Min(reference, FPMath.Sqrt(2 * tuning.Braking * clearance));
				if (state->Motion == Start)
					reference = FPMath.Min(reference, targetSpeed);
				state->Velocity = HeistMath.Forward(data.LookYaw) * FPMath.Max(0, reference);
				// Braking is this tick's speed drop relative to one tick of full braking, clamped
				// to 0–1, with a 0.01 floor on the divisor.
				state->Braking = FPMath.Clamp01((speed - reference) / FPMath.Max(HeistMath.F(10), dt * tuning.Braking));
				state->Pivoting = sharpTurn;
			}
			state->TurnRate = HeistMath.DeltaAngle(oldYaw, data.LookYaw) / dt;
			// A finished stop or pivot zeroes any leftover velocity before returning to Cruise.
			if (state->MotionTime >= state->MotionDuration)
			{
				if (state->Motion == Stop || state->Motion == Pivot)
					state->Velocity = FPVector3.Zero;
				state->Motion = Cruise;
			}
			return true;
		}
		static unsafe void Begin(HeistRaccoon* state, int motion, int variant, FP duration)
		{
			state->Motion = motion;
			state->MotionVariant = variant;
			state->MotionTime = 0;
			state->MotionDuration = duration;
		}
		public static unsafe void AfterMove(HeistLocomotionData clips, HeistRaccoon* state,
			in KCCData data, FP dt)
		{
			if (!data.IsGrounded || state->Assisting || state->Preparing)
			{
				state->Motion = Cruise;
				return;
			}
			var speed = state->Velocity.XZ.Magnitude;
			// Stride blends from walk to run stride as speed rises from 1.4 to 3.6. It then
			// shrinks toward 72% as narrowness, crouch, or step height relative to MaximumStep
			// nears 1.
			var stride = FPMath.Lerp(clips.WalkStride, clips.RunStride,
				HeistMath.Inverse(HeistMath.F(1400), HeistMath.F(3600), speed));
			stride *= FPMath.Lerp(1, HeistMath.F(720), FPMath.Clamp01(
				FPMath.Max(FPMath.Max(state->Narrowness, state->Crouch), state->StepHeight / clips.MaximumStep)));
			// Phase advances by distance over stride and wraps at 1. For example, speed 2, dt 0.05
			// and stride 0.5 add 0.2.
			state->GaitPhase = (state->GaitPhase + speed * dt / stride) % 1;
			if ((state->Motion == Start || state->Motion == Stop) && state->MotionTime > HeistMath.F(80) && speed < HeistMath.F(15))
				state->Motion = Cruise;
		}
	}
}
