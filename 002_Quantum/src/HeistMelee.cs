/*
 * Runs raccoon melee combos: strikes from the horde config play in order, and each deals damage
 * once when its elapsed time crosses the contact mark. Update advances each raccoon's melee state.
 * It chains to the next strike when a press was buffered near the end of a strike or came within
 * the combo grace afterward. Contact picks the nearest eligible zombie in a forward cone and may
 * stagger it back into chasing.
 */
using System;
using Photon.Deterministic;

namespace Quantum
{
	[Serializable]
	public class HeistMeleeStrike
	{
		public FP Duration;
		public FP Contact;
		public FP Damage;
		public FP Reach;
		public FP[] Travel = Array.Empty<FP>();
		public FP Distance(FP elapsed)
		{
			// With fewer than two samples or no duration, Distance yields zero travel.
			if (Travel == null || Travel.Length < 2 || Duration <= 0)
				return 0;
			var value = FPMath.Clamp01(elapsed / Duration) * (Travel.Length - 1);
			var index = Math.Min(Travel.Length - 2, FPMath.FloorToInt(value));
			return FPMath.Lerp(Travel[index], Travel[index + 1], value - index);
		}
		/// <summary>
		/// Three strikes, the last being longer, with later contact, more damage and longer reach.
		/// </summary>
		public static HeistMeleeStrike[] Defaults() => new[]
		{
			new HeistMeleeStrike { Duration = HeistMath.F(620), Contact = HeistMath.F(250), Damage = 75, Reach = HeistMath.F(1250) },
			new HeistMeleeStrike { Duration = HeistMath.F(500), Contact = HeistMath.F(200), Damage = 75, Reach = HeistMath.F(1250) },
			new HeistMeleeStrike { Duration = HeistMath.F(780), Contact = HeistMath.F(320), Damage = 95, Reach = HeistMath.F(1350) },
		};
	}
	public class HeistMelee : SystemMainThread
	{
		/// <summary>
		/// Returns false for entities without a melee state.
		/// </summary>
		public static bool Active(Frame frame, EntityRef entity) =>
			frame.TryGet(entity, out HeistMeleeState melee) && melee.Active;
		public override unsafe void Update(Frame frame)
		{
			var config = HeistHordeSystem.Config(frame);
			// Without a config or any strikes, no raccoon's melee state is touched.
			if (config == null || config.MeleeStrikes.Length == 0)
				return;
			var players = frame.Filter<HeistRaccoon, HeistMeleeState, Transform3D>();
			while (players.NextUnsafe(out var entity, out var player, out var melee, out var pose))
			{
				// Seated, riding, caught or downed raccoons drop the swing and the combo.
				if (!HeistSurvival.CanAct(frame, entity) || player->Caught || player->Vehicle.IsValid || player->Ride.IsValid)
				{
					melee->Active = melee->Buffered = false;
					melee->ComboGrace = 0;
					continue;
				}
				var pressed = frame.GetPlayerInput(player->Player)->Melee.WasPressed;
				if (!melee->Active)
				{
					// Grace counts down only between strikes and is floored at zero.
					melee->ComboGrace = FPMath.Max(0, melee->ComboGrace - frame.DeltaTime);
					// A press inside the grace after a strike continues the combo; otherwise, and
					// after the last strike, it starts again from the first.
					if (pressed)
						Start(frame, melee, *pose, melee->ComboGrace > 0 && melee->Variant < config.MeleeStrikes.Length - 1 ? melee->Variant + 1 : 0);
					continue;
				}
				var strike = config.MeleeStrikes[melee->Variant];
				var before = melee->Elapsed;
				melee->Elapsed += frame.DeltaTime;
				// Presses in the last MeleeBuffer seconds of a strike queue the next one.
				if (pressed && melee->Elapsed >= strike.Duration - config.MeleeBuffer)
					melee->Buffered = true;
				// Contact fires once, on the tick that crosses the contact time. For example, with
				// contact 0.25 and ticks ending at 0.233 and 0.25, it fires on the second.
				if (before < strike.Contact && melee->Elapsed >= strike.Contact)
					Contact(frame, entity, melee, pose->Position, config, strike);
				if (melee->Elapsed < strike.Duration)
					continue;
				// Finishing the last strike, or finishing without a buffered press, ends the combo
				// and opens the grace window.
				if (melee->Buffered && melee->Variant < config.MeleeStrikes.Length - 1)
					Start(frame, melee, *pose, melee->Variant + 1);
				else
				{
					melee->Active = melee->Buffered = false;
					melee->ComboGrace = config.MeleeComboGrace;
				}
			}
		}
		/// <summary>
		/// The swing keeps the flat facing it started with, so the contact cone does not follow a
		/// turning body.
		/// </summary>
		static unsafe void Start(Frame frame, HeistMeleeState* melee, Transform3D pose, int variant)
		{
			var facing = (pose.Rotation * FPVector3.Forward).XZ.XOY;
			// A forward with flat squared length under 0.001 falls back to world forward.
			melee->Facing = facing.SqrMagnitude < HeistMath.F(1) ? FPVector3.Forward : facing.Normalized;
			melee->Active = true;
			melee->Buffered = false;
			melee->Variant = variant;
			melee->Elapsed = 0;
			melee->ComboGrace = 0;
			// Sequence tags this swing in contact events, and Hit is cleared so it names only this
			// swing's victim.
			melee->Sequence++;
			melee->StartFrame = frame.Number;
			melee->Hit = default;
		}
		public static bool InArc(FPVector3 origin, FPVector3 forward, FPVector3 target, FP reach)
		{
			var delta = target - origin;
			// Targets more than 0.85 above or below, or beyond reach on the ground plane, are out.
			// Anything within 60° of facing counts, and so does a target almost directly at the
			// origin.
			if (FPMath.Abs(delta.Y) > HeistMath.F(850) || delta.XZ.SqrMagnitude > reach * reach)
				return false;
			return delta.XZ.SqrMagnitude < HeistMath.F(1) ||
				FPVector3.Dot(forward, delta.XZ.XOY.Normalized) >= HeistMath.F(500);
		}
		static unsafe void Contact(Frame frame, EntityRef attacker, HeistMeleeState* melee,
			FPVector3 origin, HeistHordeConfig config, HeistMeleeStrike strike)
		{
			var victim = default(EntityRef);
			var best = FP.MaxValue;
			var serial = int.MaxValue;
			var zombies = frame.Filter<HeistZombie, Transform3D>();
			while (zombies.Next(out var entity, out var zombie, out var transform))
			{
				if (zombie.Health <= 0 || zombie.State == HeistHordeSystem.Emerging || !HeistMelee.InArc(origin, melee->Facing, transform.Position, strike.Reach))
					continue;
				var distance = (transform.Position - origin).SqrMagnitude;
				// Keeps the nearest zombie by squared distance, with ties going to the lower
				// Serial. The clear-attack check runs only for candidates that would win.
				if (distance > best || (distance == best && zombie.Serial >= serial) ||
					!HeistHordeSystem.ClearAttack(frame, attacker, entity, origin, transform.Position))
					continue;
				victim = entity;
				best = distance;
				serial = zombie.Serial;
			}
			if (!victim.IsValid)
				return;
			var point = frame.Get<Transform3D>(victim).Position + FPVector3.Up * HeistMath.F(550);
			// When Damage returns false, there is no hit, no stagger and no event.
			if (!HeistHordeSystem.Damage(frame, victim, attacker, point, strike.Damage, false, false))
				return;
			melee->Hit = victim;
			var struck = frame.Unsafe.GetPointer<HeistZombie>(victim);
			var defeated = struck->Health <= 0;
			// Surviving zombies that were chasing, attacking or recovering, except Kind 2, are
			// forced back to chasing with the configured stagger, and their repath and clock are
			// reset.
			if (!defeated && (struck->State == HeistHordeSystem.Chasing || struck->State == HeistHordeSystem.Attacking || struck->State == HeistHordeSystem.Recovering) && struck->Kind != 2)
			{
				struck->State = HeistHordeSystem.Chasing;
				struck->StateFrame = frame.Number;
				struck->Stagger = config.MeleeStagger;
				struck->Repath = 0;
				struck->Clock = 0;
			}
			// The event carries the swing's Sequence and whether the strike defeated the victim.
			frame.Events.HeistMeleeContact(attacker, victim, point, melee->Sequence, defeated);
		}
	}
}
