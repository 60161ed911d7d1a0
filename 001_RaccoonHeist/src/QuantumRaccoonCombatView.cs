/*
 * Drives the melee and hurt animation of one raccoon entity. Each Update reads the predicted
 * frame's melee state and smooths the clip time against the previous predicted frame. It then
 * writes animator layer weights, normalized clip times and rig pose weights. Melee-contact and
 * survivor-hurt events, subscribed between OnActivate and OnDeactivate, play impact audio, set a
 * short pose freeze for the local player, and start a directional hurt reaction timed in unscaled
 * time. Swing audio plays once per melee sequence, and layer indices are looked up again whenever
 * the animator controller changes.
 */
using System;
using Quantum;
using RaccoonHeist.Security;
using UnityEngine;

namespace RaccoonHeist {
[DefaultExecutionOrder(275)]
public sealed class QuantumRaccoonCombatView : QuantumEntityViewComponent<HeistSession> {
	static readonly int MeleeTime = Animator.StringToHash("MeleeTime");
	static readonly int HurtTime = Animator.StringToHash("HurtTime");
	/// <summary>
	/// Length of the hurt reaction in seconds; Update treats anything below .1 as .1.
	/// </summary>
	[Range(.2f,.8f)] public float HurtDuration = .44f;
	public QuantumRaccoonView Player;
	public QuantumTurretView Weapon;
	public Animator Animator; public RaccoonRig GroundRig; public RaccoonStopTransition StopRig;
	public AudioSource SwingAudio, ImpactAudio;
	public AudioClip SwingSound, ContactSound, HurtSound;
	readonly int[] attacks = { Animator.StringToHash("Melee.Attack1"), Animator.StringToHash("Melee.Attack2"), Animator.StringToHash("Melee.Attack3") };
	readonly int[] hurts = { Animator.StringToHash("Hurt.Front"), Animator.StringToHash("Hurt.Back"), Animator.StringToHash("Hurt.Side") };
	/// <summary>
	/// A layer index of -1 means it has not been looked up yet. playedSwing is the last melee
	/// sequence that played swing audio, and poseSequence is the sequence the current pose belongs
	/// to.
	/// </summary>
	RuntimeAnimatorController controller; int meleeLayer = -1, hurtLayer = -1, playedSwing, poseSequence, hurtVariant;
	/// <summary>
	/// hurtStarted begins at -100 so hurtAge is far above 1, which keeps the hurt weight at zero
	/// until a hurt event arrives.
	/// </summary>
	float meleeWeight, hurtStarted = -100f, freezeUntil, poseTime;
	bool active; bool Local => ViewContext != null && ViewContext.LocalView == Player;
	void Awake() {
		if (Player == null || Weapon == null || Animator == null || GroundRig == null || StopRig == null || SwingAudio == null || ImpactAudio == null || SwingSound == null || ContactSound == null || HurtSound == null) { Debug.LogError("Raccoon combat needs its player, rig, weapon and melee audio bindings.", this); enabled = false; }
	}
	public override void OnActivate(Frame frame) {
		active = true; hurtStarted = -100f; meleeWeight = 0; freezeUntil = 0;
		// Starting from the current sequence keeps a swing that is already running at activation
		// from playing its swing sound.
		playedSwing = frame.TryGet(EntityRef, out HeistMeleeState start) ? start.Sequence : 0;
		QuantumEvent.Subscribe<EventHeistMeleeContact>(this, Contact);
		QuantumEvent.Subscribe<EventHeistSurvivorHurt>(this, Hurt);
	}
	public override void OnDeactivate() {
		active = false; QuantumEvent.UnsubscribeListener(this);
		GroundRig.MeleePoseWeight = GroundRig.HurtPoseWeight = 0; StopRig.ActionPose = false;
		if (meleeLayer >= 0) Animator.SetLayerWeight(meleeLayer, 0); if (hurtLayer >= 0) Animator.SetLayerWeight(hurtLayer, 0);
		SwingAudio.Stop(); ImpactAudio.Stop();
	}
	void Update() {
		if (!active || PredictedFrame == null) return;
		// Comparing the controller reference looks the layers up again after a controller swap; if
		// either layer is missing, the component disables itself.
		if (controller != Animator.runtimeAnimatorController) {
			controller = Animator.runtimeAnimatorController; meleeLayer = Animator.GetLayerIndex("Melee"); hurtLayer = Animator.GetLayerIndex("Hurt");
			if (meleeLayer < 0 || hurtLayer < 0) { Debug.LogError("Raccoon controller is missing its Melee/Hurt presentation layers.", this); enabled = false; return; }
		}
		bool alive = PredictedFrame.TryGet(EntityRef, out HeistSurvivor health) && health.Health > 0;
		bool groundable = PredictedFrame.TryGet(EntityRef, out HeistRaccoon raccoon) && !raccoon.Vehicle.IsValid && !raccoon.Ride.IsValid;
		bool swinging = alive && groundable && PredictedFrame.TryGet(EntityRef, out HeistMeleeState melee) && (bool)melee.Active;
		if (swinging) {
			melee = PredictedFrame.Get<HeistMeleeState>(EntityRef);
			var strike = HeistHordeSystem.Config(PredictedFrame).MeleeStrikes[melee.Variant];
			float timeInClip = melee.Elapsed.AsFloat;
			// Interpolates only when the previous frame shows the same active sequence, so a new
			// swing never blends from the old swing's elapsed time.
			if (PredictedPreviousFrame != null && PredictedPreviousFrame.TryGet(EntityRef, out HeistMeleeState old) && (bool)old.Active && old.Sequence == melee.Sequence) timeInClip = Mathf.Lerp(old.Elapsed.AsFloat, timeInClip, Game.InterpolationFactor);
			if (poseSequence != melee.Sequence) { poseSequence = melee.Sequence; freezeUntil = 0; }
			// While the freeze set in Contact lasts, poseTime keeps its last value, which holds
			// the pose still for a moment.
			if (Time.unscaledTime >= freezeUntil) poseTime = Mathf.Clamp01(timeInClip / strike.Duration.AsFloat);
			// The state is restarted at time 0 every frame; the pose's actual progress comes from
			// the MeleeTime parameter.
			Animator.Play(attacks[melee.Variant % attacks.Length], meleeLayer, 0);
			Animator.SetFloat(MeleeTime, poseTime);
			// Fades in over the first .065 s and out over the last .13 s; SmoothStep clamps its
			// input, so the weight stays at 1 in between. For example, at .0325 s the first factor
			// is .5.
			meleeWeight = Mathf.SmoothStep(0, 1, timeInClip / .065f) * Mathf.SmoothStep(0, 1, (strike.Duration.AsFloat - timeInClip) / .13f);
			HeistMeleeState eventState = melee;
			// Remote raccoons take the swing-sound decision from the verified frame; if that frame
			// lacks the state, the default keeps Active false and no sound plays.
			if (!Local && (VerifiedFrame == null || !VerifiedFrame.TryGet(EntityRef, out eventState))) eventState = default;
			// The sound waits until .08 s into a newer sequence. Pitch rises .055 per variant, so
			// variant 2 plays at 1.07.
			if (eventState.Active && eventState.Sequence > playedSwing && eventState.Elapsed.AsFloat >= .08f) { playedSwing = eventState.Sequence; Play(SwingAudio, SwingSound, Player.transform.position, .36f, .96f + eventState.Variant * .055f); if (Local) Player.FollowCamera.ReactToMelee(false, eventState.Variant); }
		} else meleeWeight = Mathf.MoveTowards(meleeWeight, 0, Time.deltaTime / .09f);
		float hurtAge = (Time.unscaledTime - hurtStarted) / Mathf.Max(.1f, HurtDuration);
		// Fades in over the first 12% and out over the last 48% of the window. With HurtDuration
		// .44, at .22 s the age is .5 and both factors clamp to 1.
		float hurtWeight = groundable && hurtAge >= 0 && hurtAge < 1 ? Mathf.SmoothStep(0, 1, hurtAge / .12f) * Mathf.SmoothStep(0, 1, (1 - hurtAge) / .48f) : 0;
		if (hurtWeight > 0) { Animator.Play(hurts[hurtVariant], hurtLayer, 0); Animator.SetFloat(HurtTime, Mathf.Clamp01(hurtAge)); }
		// The hurt layer is scaled to .48 while swinging and to .9 otherwise.
		Animator.SetLayerWeight(meleeLayer, meleeWeight); Animator.SetLayerWeight(hurtLayer, hurtWeight * (swinging ? .48f : .9f));
		GroundRig.MeleePoseWeight = meleeWeight; GroundRig.HurtPoseWeight = hurtWeight;
		// Full snap-to-stop would tug impact-frozen hands forward; zero that single handoff only while an action is visible.
		StopRig.ActionPose = meleeWeight > .01f || hurtWeight > .01f;
	}
	void Contact(EventHeistMeleeContact hit) {
		// Events reach every listener, so only those for this game and this entity are handled.
		if (!active || hit.Game != Game || hit.Player != EntityRef) return;
		// Pitch steps through .94, .98 and 1.02 with the sequence modulo 3.
		Vector3 position = hit.Position.ToUnityVector3(); Play(ImpactAudio, ContactSound, position, hit.Killed ? .85f : .7f, .94f + hit.Sequence % 3 * .04f);
		Weapon.PresentMeleeContact(position, hit.Killed);
		// Only the local player gets the camera reaction and the 45 ms freeze, and the freeze
		// applies only when the contact belongs to the swing being posed.
		if (Local) { Player.FollowCamera.ReactToMelee(true, hit.Sequence); if (poseSequence == hit.Sequence) freezeUntil = Time.unscaledTime + .045f; }
	}
	void Hurt(EventHeistSurvivorHurt hit) {
		if (!active || hit.Game != Game || hit.Player != EntityRef) return;
		Vector3 local = Player.transform.InverseTransformDirection(hit.Direction.ToUnityVector3());
		// Picks the variant by the larger axis of the hit direction in the player's local space: 2
		// (Side) when the sideways part dominates, otherwise 0 (Front) for z >= 0 and 1 (Back) for
		// negative z.
		hurtVariant = Mathf.Abs(local.x) > Mathf.Abs(local.z) ? 2 : local.z >= 0 ? 0 : 1; hurtStarted = Time.unscaledTime;
		Play(ImpactAudio, HurtSound, Player.transform.position, .5f, 1);
	}
	/// <summary>
	/// The source is moved to the sound's position first. The local player's sounds are partly 2D
	/// (.35 blend), while remote sounds are fully 3D.
	/// </summary>
	void Play(AudioSource source, AudioClip clip, Vector3 position, float volume, float pitch) { source.transform.position = position; source.spatialBlend = Local ? .35f : 1; source.pitch = pitch; source.PlayOneShot(clip, volume); }
}
}
