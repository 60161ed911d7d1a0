/*
 * Presents one raccoon entity. OnActivate registers the view in the shared view context, applies
 * the player's tint through a MaterialPropertyBlock, and works out whether the player is local. It
 * also hands the motor, capsule and security target to external simulation and enables input and
 * owner-only behaviours only for the local player. OnUpdateView reads the predicted frame on every
 * view update and pushes a RaccoonMotionState into the motor; with animation-driven movement, gait
 * and motion phase are interpolated against the previous predicted frame. Hurt events start a
 * brief damage flash written in LateUpdate, OnGUI labels remote raccoons through the local camera,
 * and OnDeactivate undoes the registration, bindings and appearance.
 */
using Quantum;
using UnityEngine;
using UnityEngine.InputSystem;
using RaccoonHeist.Security;
using System.Collections.Generic;

namespace RaccoonHeist {
public sealed class QuantumRaccoonView : QuantumEntityViewComponent<HeistSession> {
	public RaccoonMotor Motor; public RaccoonTraversal Traversal; public RaccoonInput Input; public RaccoonCamera FollowCamera;
	public CharacterController Capsule; public SecurityCameraTarget Target; public Behaviour[] OwnerOnly;
	public SkinnedMeshRenderer VisualRenderer;
	static readonly int PlayerTintId = Shader.PropertyToID("_PlayerTint");
	static readonly int SecondaryTintId = Shader.PropertyToID("_PlayerSecondaryTint");
	static readonly int CleanSkinId = Shader.PropertyToID("_CleanSkin");
	static readonly int PlayerDamageFlashId = Shader.PropertyToID("_PlayerDamageFlash");
	/// <summary>
	/// -1 while no entity is active.
	/// </summary>
	public int PlayerSlot { get; private set; } = -1;
	public bool CleanSkin { get; private set; }
	public bool ArmedRide { get; private set; }
	GUIStyle nameStyle;
	bool local;
	string displayName;
	Renderer[] characterRenderers;
	bool seated;
	MaterialPropertyBlock tintProperties;
	float damageFlashUntil;
	/// <summary>
	/// Peaks at .9 and fades over the last .16 s of the .22 s window set by SurvivorHurt, so it
	/// stays full for the first .06 s. With .08 s left, SmoothStep(.5) gives .45.
	/// </summary>
	internal float DamageFlash => IsActive ? .9f * Mathf.SmoothStep(0, 1, Mathf.Clamp01((damageFlashUntil - Time.unscaledTime) / .16f)) : 0;
	/// <summary>
	/// Reads the renderer's current block before writing, so tint values set by
	/// ApplyPlayerAppearance survive; the block is cleared afterwards because it is reused.
	/// </summary>
	internal static void ApplyDamageFlash(Renderer renderer, float amount, ref MaterialPropertyBlock properties) {
		if (renderer == null) return;
		if (properties == null) properties = new MaterialPropertyBlock();
		renderer.GetPropertyBlock(properties); properties.SetFloat(PlayerDamageFlashId, amount); renderer.SetPropertyBlock(properties); properties.Clear();
	}
	void SurvivorHurt(EventHeistSurvivorHurt hit) { if (IsActive && hit.Game == Game && hit.Player == EntityRef) damageFlashUntil = Time.unscaledTime + .22f; }
	void LateUpdate() { if (IsActive) ApplyDamageFlash(VisualRenderer, DamageFlash, ref tintProperties); }
	/// <summary>
	/// Offline play is always white; online, slot 0 is tinted blue and slot 1 red, and other slots
	/// stay white.
	/// </summary>
	internal static Color PlayerTint(int slot, bool online) {
		if (!online) return Color.white;
		return slot == 0 ? new Color(.68f, .82f, 1) : slot == 1 ? new Color(1, .7f, .7f) : Color.white;
	}
	/// <summary>
	/// Converts the color to linear space and uses white as the secondary tint.
	/// </summary>
	internal static void ApplyPlayerAppearance(Renderer renderer, Color tint, bool cleanSkin, ref MaterialPropertyBlock properties) => ApplyPlayerAppearance(renderer, tint.linear, Vector4.one, cleanSkin, ref properties);
	internal static void ApplyPlayerAppearance(Renderer renderer, RuntimePlayer player, ref MaterialPropertyBlock properties) => ApplyPlayerAppearance(renderer, HeistAppearance.PrimaryTint(player.PrimaryColor, player.RaccoonColor), HeistAppearance.SecondaryTint(player.SecondaryColor), player.CleanRaccoonSkin, ref properties);
	internal static void ApplyPlayerAppearance(Renderer renderer, Vector4 primary, Vector4 secondary, bool cleanSkin, ref MaterialPropertyBlock properties) {
		if (renderer == null) return;
		// Sets two-sided shadow casting on every call, including the reset in OnDeactivate.
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
		if (properties == null) properties = new MaterialPropertyBlock();
		renderer.GetPropertyBlock(properties);
		properties.SetVector(PlayerTintId, primary); properties.SetVector(SecondaryTintId, secondary); properties.SetFloat(CleanSkinId, cleanSkin ? 1 : 0);
		renderer.SetPropertyBlock(properties); properties.Clear();
	}
	public override void OnActivate(Frame frame) {
		damageFlashUntil = 0; ApplyDamageFlash(VisualRenderer, 0, ref tintProperties);
		QuantumEvent.Subscribe<EventHeistSurvivorHurt>(this, SurvivorHurt);
		// The Contains check stops a repeated activation from registering the view twice.
		if (!ViewContext.RaccoonViews.Contains(this)) ViewContext.RaccoonViews.Add(this);
		HeistRaccoon data = frame.Get<HeistRaccoon>(EntityRef);
		PlayerSlot = (int)data.Player;
		CleanSkin = frame.GetPlayerData(data.Player).CleanRaccoonSkin;
		ApplyPlayerAppearance(VisualRenderer, frame.GetPlayerData(data.Player), ref tintProperties);
		local = Game.PlayerIsLocal(data.Player);
		// The label shows a 1-based slot number.
		displayName = $"{frame.GetPlayerData(data.Player).PlayerNickname} · {PlayerSlot + 1}";
		// Collects renderers, including inactive ones, so the whole character can be hidden while
		// seated; the motor and capsule are switched off because the frame now drives them.
		Motor.ExternalSimulation = true; characterRenderers = Motor.GetComponentsInChildren<Renderer>(true); Motor.enabled = Capsule.enabled = false;
		// The local HUD is shown only when the frame has no horde config.
		Target.ExternalSimulation = true; Target.ShowLocalHud = local && HeistHordeSystem.Config(frame) == null;
		foreach (Behaviour behaviour in OwnerOnly) if (behaviour != null) behaviour.enabled = local;
		Input.enabled = local;
		if (local) { ViewContext.BindLocal(this); FollowCamera.SnapToTarget(); }
		// Applies the frame state right away so the first rendered pose already matches the
		// entity.
		OnUpdateView();
	}
	public override void OnDeactivate() {
		QuantumEvent.UnsubscribeListener(this);
		damageFlashUntil = 0; ApplyDamageFlash(VisualRenderer, 0, ref tintProperties);
		if (ViewContext != null) ViewContext.RaccoonViews.Remove(this);
		// Only the local view was bound in OnActivate, so only it is unbound.
		if (local && ViewContext != null) ViewContext.UnbindLocal(this);
		Input.enabled = false; Input.VehicleControls = Input.RideControls = false;
		foreach (Behaviour behaviour in OwnerOnly) if (behaviour != null) behaviour.enabled = false;
		ApplyPlayerAppearance(VisualRenderer, Color.white, false, ref tintProperties);
		CleanSkin = false;
		PlayerSlot = -1; local = false; ArmedRide = false;
	}
	public override void OnUpdateView() {
		Frame frame = PredictedFrame;
		// Does nothing unless the frame has both the raccoon and its KCC.
		if (frame == null || !frame.TryGet(EntityRef, out HeistRaccoon animation) || !frame.TryGet(EntityRef, out KCC kcc)) return;
		KCCData movement = kcc.Data;
		bool seatedNow = animation.Vehicle.IsValid || animation.Ride.IsValid;
		ArmedRide = HeistWeapons.IsSkateboarding(frame, animation);
		if (local) { Input.VehicleControls = seatedNow; Input.RideControls = animation.Ride.IsValid; FollowCamera.SetRidingMode(animation.Ride.IsValid, animation.Velocity.Magnitude.AsFloat, ArmedRide); }
		if (local) {
			Transform3D transform = frame.Get<Transform3D>(EntityRef); var weapon = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Turret;
			// Aim height is the weapon mount's Y minus the entity's Y. The mount is placed using
			// the ground normal when grounded and world up otherwise.
			FollowCamera.SetWeaponAimHeight((HeistWeapons.MountPosition(transform, animation, weapon, ArmedRide, movement.IsGrounded ? movement.GroundNormal : Photon.Deterministic.FPVector3.Up).Y - transform.Position.Y).AsFloat);
		}
		if (local) FollowCamera.SetInteriorMode(!seatedNow && animation.SupportVehicle.IsValid);
		// Renderers are toggled only when the seated state changes.
		if (seatedNow != seated) {
			seated = seatedNow;
			foreach (Renderer renderer in characterRenderers) if (renderer != null) renderer.enabled = !seated;
		}
		// While seated the motor is posed as grounded on flat ground, and velocity is passed only
		// when riding.
		if (seatedNow) Motor.ApplyExternalState(new RaccoonMotionState { hybridLocomotion = frame.RuntimeConfig.AnimationDrivenMovement, grounded = true, groundNormal = Vector3.up, direction = animation.Direction.ToUnityVector3(), velocity = animation.Ride.IsValid ? animation.Velocity.ToUnityVector3() : Vector3.zero, jumpSequence = animation.JumpSequence, anticipationSequence = animation.AnticipationSequence, landingSequence = animation.LandingSequence });
		else {
			// Seconds since the last jump, computed from frame number times delta time.
			float lastJump = (frame.Number * frame.DeltaTime - animation.LastJump).AsFloat;
			float gaitPhase = animation.GaitPhase.AsFloat, gaitRate = 0;
			float motionPhase = animation.MotionDuration > 0 ? (animation.MotionTime / animation.MotionDuration).AsFloat : 0, remainingTravel = 0;
			if (frame.RuntimeConfig.AnimationDrivenMovement) {
				Frame previous = PredictedPreviousFrame;
				if (previous != null && previous.TryGet(EntityRef, out HeistRaccoon older)) {
					// A Start motion counts as restarted when it has just begun or its time went
					// backwards.
					bool restartedRun = animation.Motion == HeistLocomotion.Start && (older.Motion != animation.Motion || older.MotionTime > animation.MotionTime);
					// Wraps the gait change to the shortest signed fraction of a cycle. For
					// example, going from .95 to .05 gives DeltaAngle(342, 18) = 36°, which is .1.
					float phaseDelta = (Mathf.DeltaAngle(older.GaitPhase.AsFloat * 360, gaitPhase * 360) / 360);
					// Only forward steps under a quarter cycle are blended; otherwise the raw
					// phase is kept with zero rate.
					if (!restartedRun && phaseDelta >= 0 && phaseDelta < .25f) {
						gaitRate = phaseDelta / frame.DeltaTime.AsFloat;
						gaitPhase = Mathf.Repeat(older.GaitPhase.AsFloat + phaseDelta * Game.InterpolationFactor, 1);
					}
					// Motion phase is blended only within the same clip and variant while its time
					// has not gone back.
					if (older.Motion == animation.Motion && older.MotionVariant == animation.MotionVariant && older.MotionTime <= animation.MotionTime && older.MotionDuration > 0) motionPhase = Mathf.Lerp((older.MotionTime / older.MotionDuration).AsFloat, motionPhase, Game.InterpolationFactor);
				}
				if (animation.Motion == HeistLocomotion.Stop) {
					var locomotion = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Locomotion;
					// Remaining travel is the clip's sample at the end minus its sample at the
					// current phase, scaled by the motion speed over the clip's reference speed.
					var clip = locomotion.Clips[animation.MotionVariant]; remainingTravel = ((clip.Sample(Photon.Deterministic.FP._1) - clip.Sample(animation.MotionTime / animation.MotionDuration)) * animation.MotionSpeed / clip.ReferenceSpeed).AsFloat;
				}
			}
			// jumpPose rises from 0 to .32 with preparation progress, then ramps from .32 to 1
			// over .14 s after the jump. While assisting, the motor gets the KCC's real velocity
			// instead of the animation velocity.
			Motor.ApplyExternalState(new RaccoonMotionState {
				hybridLocomotion = frame.RuntimeConfig.AnimationDrivenMovement, combatFacing = !animation.Caught && !animation.Assisting && frame.TryGet(EntityRef, out HeistTurret combat) && combat.CombatHold > 0,
				motion = animation.Motion, motionVariant = animation.MotionVariant, motionPhase = motionPhase, motionDuration = animation.MotionDuration.AsFloat, motionRemainingTravel = remainingTravel,
				gaitPhase = gaitPhase, gaitRate = gaitRate,
				velocity = (animation.Assisting ? kcc.Data.RealVelocity : animation.Velocity).ToUnityVector3(), verticalSpeed = animation.VerticalSpeed.AsFloat, direction = animation.Direction.ToUnityVector3(), groundNormal = kcc.Data.IsGrounded ? kcc.Data.GroundNormal.ToUnityVector3() : Vector3.up,
				surfaceVelocity = animation.SurfaceVelocity.ToUnityVector3(), turnRate = animation.TurnRate.AsFloat, turnIntent = animation.TurnIntent.AsFloat, braking = animation.Braking.AsFloat,
				jumpPose = animation.Preparing ? .32f * Mathf.Clamp01(animation.Preparation.AsFloat / Mathf.Max(.001f, animation.PreparationDuration.AsFloat)) : Mathf.Lerp(.32f, 1, Mathf.Clamp01(lastJump / .14f)), landingSpeed = animation.LandingSpeed.AsFloat, landingApproach = animation.LandingApproach.AsFloat, jumpTravel = animation.JumpTravel.AsFloat, grounded = kcc.Data.IsGrounded,
				sneaking = animation.Sneaking, moving = animation.Moving, preparing = animation.Preparing, pivoting = animation.Pivoting, assisted = animation.HasPlan || animation.Assisting,
				jumpSequence = animation.JumpSequence, anticipationSequence = animation.AnticipationSequence, landingSequence = animation.LandingSequence
			});
			Traversal.ApplyExternalPosture(animation.Crouch.AsFloat, animation.Narrowness.AsFloat, animation.WallBias.AsFloat, animation.BodyOffset.AsFloat, animation.StepHeight.AsFloat, animation.SupportNormal.ToUnityVector3(), kcc.Data.Height.AsFloat);
			// Caught state is taken from the verified frame only.
			if (VerifiedFrame != null && VerifiedFrame.TryGet(EntityRef, out HeistRaccoon verified)) Target.ApplyExternalCaught(verified.Caught);
		}
	}
	void OnGUI() {
		// Labels are drawn only for remote raccoons, and only while a local view exists and the
		// menu is closed.
		if (local || !IsActive || ViewContext == null || ViewContext.MenuOpen || ViewContext.LocalView == null) return;
		Camera camera = ViewContext.LocalView.FollowCamera.GetComponent<Camera>(); Vector3 point = camera.WorldToScreenPoint(Motor.transform.position + Vector3.up * .9f);
		// Skips points behind the camera or horizontally off screen.
		if (point.z <= 0 || point.x < 0 || point.x > Screen.width) return;
		if (nameStyle == null) nameStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
		// Screen points have y measured from the bottom, so y is flipped for GUI; the 130 by 24
		// box is centered on the point.
		GUI.Label(new Rect(point.x - 65, Screen.height - point.y - 12, 130, 24), displayName, nameStyle);
	}
}
}
