/*
 * Presents a vehicle's roof turret from Quantum simulation state. It eases the displayed aim
 * toward the simulated aim, draws tracers and rounds for the vehicle's live bullet entities, and
 * plays muzzle, impact and explosion feedback from simulation events. Awake checks the references
 * and builds every pooled trail, particle system, light and audio source once, and each callback
 * is guarded by the resulting ready flag. OnActivate caches the vehicle state and armament and
 * subscribes to events. OnUpdateView matches bullet slots against the predicted frame, LateUpdate
 * animates aim, recoil, lights and audio, and OnGUI draws the local controller's reticle and
 * cooldown bar.
 */
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist {
	/// <summary>
	/// Unity runs this component's LateUpdate and other callbacks after components that have a
	/// lower execution order value.
	/// </summary>
	[DefaultExecutionOrder(430)]
	public sealed unsafe class VehicleTurretView : QuantumEntityViewComponent<HeistSession> {
		public QuantumVehicleView Vehicle;
		[Tooltip("Visual aim response per second. Higher follows faster; zero disables easing. Does not affect Quantum aim or shots.")] [Min(0f)]
		public float AimResponse = 35f;
		public Transform Yaw, Pitch;
		public Transform[] RecoilPods;
		public Transform[] MachineMuzzles, HeavyMuzzles;
		public WeaponFeedback MachineFeedback, HeavyFeedback;
		public Mesh ProjectileMesh, ExplosionMesh;
		public Material ProjectileMaterial;
		/// <summary>
		/// Fixed pool of bullet slots. At most 24 of this vehicle's bullets get visuals at once,
		/// and any bullet beyond that is skipped until a slot frees up.
		/// </summary>
		const int Capacity = 24;
		/// <summary>
		/// A slot is free when its entity is EntityRef.None. The seen flags are cleared on every
		/// view update so that slots whose bullet vanished can be released.
		/// </summary>
		readonly EntityRef[] tracked = new EntityRef[Capacity];
		readonly bool[] seen = new bool[Capacity];
		readonly LineRenderer[] trails = new LineRenderer[Capacity];
		readonly Transform[] heads = new Transform[Capacity];
		/// <summary>
		/// Indexed by recoil pod (0 or 1): rest position, current backward offset and recovery
		/// time.
		/// </summary>
		readonly Vector3[] rest = new Vector3[2];
		readonly float[] kick = new float[2], recovery = new float[2];
		/// <summary>
		/// Slot 0 is the muzzle light and slots 1 to 4 rotate for explosions. lightEnd holds an
		/// absolute Time.time.
		/// </summary>
		readonly Light[] lights = new Light[5];
		readonly float[] lightEnd = new float[5], lightDuration = new float[5], lightIntensity = new float[5];
		readonly AudioSource[] voices = new AudioSource[10];
		readonly Vector3[] voicePositions = new Vector3[10];
		ParticleSystem flash, sparks, smoke, blast;
		Transform pool, lightAnchor;
		HeistVehicle state;
		HeistVehicleArmament armament;
		float reticleKick, hitMarker, housingKick;
		/// <summary>
		/// explosionLightIndex starts at 1 so explosions never take the muzzle light.
		/// lastSoundFrame limits shot sounds to one per rendered frame.
		/// </summary>
		int explosionLightIndex = 1, voiceIndex, lastSoundFrame = -1;
		Vector3 pitchRest;
		Quaternion displayedAim;
		bool hasDisplayedAim, ready;
		/// <summary>
		/// True when the cached state's weapon controller is the local player's entity.
		/// </summary>
		bool IsLocal => ViewContext != null && ViewContext.LocalView != null && HeistVehicles.WeaponController(state) == ViewContext.LocalView.EntityRef;

		void Awake() {
			// The exact counts matter: Fired indexes pods and cannon muzzles with & 1 and machine
			// muzzles with & 3. On failure the component disables itself and ready stays false.
			if (Vehicle == null || Yaw == null || Pitch == null || RecoilPods == null || RecoilPods.Length != 2 || MachineMuzzles == null || MachineMuzzles.Length != 4 || HeavyMuzzles == null || HeavyMuzzles.Length != 2 || MachineFeedback == null || HeavyFeedback == null || ProjectileMesh == null || ProjectileMaterial == null || ExplosionMesh == null) {
				Debug.LogError("VehicleTurretView needs its vehicle, roof pivots, two recoil pods, four machine muzzles, two cannon muzzles and feedback/mesh assets.", this); enabled = false; return;
			}
			ready = true; pitchRest = Pitch.localPosition;
			for (var i = 0; i < 2; i++) rest[i] = RecoilPods[i].localPosition;
			// Pooled objects are parented under this transform. Trails use world space, so only
			// their visibility depends on the pool.
			pool = new GameObject("Roof turret effects (pooled)").transform; pool.SetParent(transform, false);
			for (var i = 0; i < Capacity; i++) {
				GameObject trail = new GameObject("Roof projectile " + i), head = new GameObject("Round"); trail.transform.SetParent(pool, false); head.transform.SetParent(pool, false);
				var line = trail.AddComponent<LineRenderer>(); trails[i] = line; line.sharedMaterial = MachineFeedback.TracerMaterial; line.positionCount = 2; line.useWorldSpace = true; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
				// Position 0 is the tail and position 1 the round, so the tracer fades from
				// transparent at the tail to opaque at the head.
				line.startColor = new Color(1f, 0.35f, 0.05f, 0f); line.endColor = new Color(1f, 0.85f, 0.4f); line.enabled = false;
				head.AddComponent<MeshFilter>().sharedMesh = ProjectileMesh; head.AddComponent<MeshRenderer>().sharedMaterial = ProjectileMaterial; head.SetActive(false); heads[i] = head.transform;
			}
			flash = Particles("Roof muzzle flash", MachineFeedback.FlashMaterial, 48); sparks = Particles("Roof impact sparks", MachineFeedback.SparkMaterial, 128); smoke = Particles("Roof smoke", MachineFeedback.SmokeMaterial, 96);
			// Explosion particles are drawn as copies of ExplosionMesh instead of billboards.
			blast = Particles("Faceted heavy explosion", HeavyFeedback.ExplosionMaterial, 48); var blastRenderer = blast.GetComponent<ParticleSystemRenderer>(); blastRenderer.renderMode = ParticleSystemRenderMode.Mesh; blastRenderer.mesh = ExplosionMesh;
			for (var i = 0; i < lights.Length; i++) {
				var point = new GameObject(i == 0 ? "Roof muzzle light" : "Impact light " + i); point.transform.SetParent(pool, false); var light = point.AddComponent<Light>(); lights[i] = light;
				light.type = LightType.Point; light.renderMode = LightRenderMode.ForcePixel; light.shadows = LightShadows.Hard; light.shadowCustomResolution = 256; light.shadowBias = 0.025f; light.shadowNormalBias = 0.08f; light.enabled = false;
			}
			for (var i = 0; i < voices.Length; i++) {
				var voice = new GameObject("Roof weapon audio " + i); voice.transform.SetParent(pool, false); var source = voice.AddComponent<AudioSource>(); voices[i] = source;
				source.playOnAwake = false; source.dopplerLevel = 0f; source.rolloffMode = AudioRolloffMode.Logarithmic;
			}
		}
		/// <summary>
		/// Builds a world-space, non-looping particle system with emission and shape disabled, so
		/// particles appear only through explicit Emit calls. The size curve grows from 20% to full
		/// size at a quarter of the lifetime, then shrinks to 5%.
		/// </summary>
		ParticleSystem Particles(string title, Material material, int capacity) {
			var root = new GameObject(title); root.transform.SetParent(pool, false); var particle = root.AddComponent<ParticleSystem>(); particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			var main = particle.main; main.playOnAwake = false; main.loop = false; main.maxParticles = capacity; main.simulationSpace = ParticleSystemSimulationSpace.World; main.startSpeed = 0f; main.startRotation3D = true;
			var emission = particle.emission; emission.enabled = false; var shape = particle.shape; shape.enabled = false;
			var size = particle.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.05f)));
			var renderer = particle.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; return particle;
		}
		public override void OnActivate(Frame frame) {
			// The state is cached here so IsLocal and LateUpdate have data before the first
			// OnUpdateView. The armament comes from the vehicle's config asset.
			if (!ready) return; state = frame.Get<HeistVehicle>(EntityRef); armament = frame.FindAsset(state.Config).Armament; hasDisplayedAim = false;
			QuantumEvent.Subscribe<EventHeistGunFired>(this, Fired); QuantumEvent.Subscribe<EventHeistBulletImpact>(this, Impact);
		}
		public override void OnDeactivate() {
			// The reset below touches pooled objects, which exist only when Awake passed its
			// check.
			hasDisplayedAim = false; QuantumEvent.UnsubscribeListener(this); if (!ready) return;
			foreach (var voice in voices) voice.Stop(); foreach (var light in lights) light.enabled = false;
			flash.Clear(); sparks.Clear(); smoke.Clear(); blast.Clear();
			for (var i = 0; i < Capacity; i++) { tracked[i] = EntityRef.None; trails[i].enabled = false; heads[i].gameObject.SetActive(false); }
			for (var i = 0; i < 2; i++) { kick[i] = 0f; RecoilPods[i].localPosition = rest[i]; } hitMarker = reticleKick = housingKick = 0f; Pitch.localPosition = pitchRest;
		}
		public override void OnUpdateView() {
			// The previous controller is read from the cached state before TryGet overwrites it.
			// When the controller changes, the displayed aim snaps to the new aim instead of
			// easing from the old controller's aim.
			var previousController = HeistVehicles.WeaponController(state); if (!ready || PredictedFrame == null || !PredictedFrame.TryGet<HeistVehicle>(EntityRef, out state)) return;
			if (previousController != HeistVehicles.WeaponController(state)) hasDisplayedAim = false;
			System.Array.Clear(seen, 0, Capacity); var filter = PredictedFrame.Filter<HeistBullet>();
			while (filter.Next(out var entity, out var bullet)) {
				if (bullet.Vehicle != EntityRef) continue;
				// The slot already tracking this entity is reused; otherwise the first free slot
				// is claimed. When all 24 slots are taken, the bullet is skipped.
				var index = -1; for (var i = 0; i < Capacity; i++) if (tracked[i] == entity) { index = i; break; }
				if (index < 0) for (var i = 0; i < Capacity; i++) if (!tracked[i].IsValid) { index = i; tracked[i] = entity; break; }
				if (index < 0) continue;
				seen[index] = true;
				// Mode 1 is the heavy cannon; every other mode uses the machine-gun feedback.
				var projectile = armament.Projectile(bullet.Mode); var feedback = bullet.Mode == 1 ? HeavyFeedback : MachineFeedback;
				var current = bullet.Position.ToUnityVector3();
				var currentVelocity = bullet.Velocity.ToUnityVector3();
				// Seconds since the bullet spawned: its projectile lifetime minus the time it has
				// left.
				var elapsed = (projectile.Lifetime - bullet.Remaining).AsFloat;

				// Position, velocity and age are blended between the previous and current
				// predicted frames. A bullet missing from the previous frame keeps its raw current
				// values.
				if (PredictedPreviousFrame != null && PredictedPreviousFrame.TryGet<HeistBullet>(entity, out var previousBullet)) {
					current = Vector3.Lerp(previousBullet.Position.ToUnityVector3(), current, Game.InterpolationFactor);
					currentVelocity = Vector3.Lerp(previousBullet.Velocity.ToUnityVector3(), currentVelocity, Game.InterpolationFactor);
					elapsed = Mathf.Lerp((projectile.Lifetime - previousBullet.Remaining).AsFloat, elapsed, Game.InterpolationFactor);
				}

				// The tail length never exceeds the bullet's age, so a trail cannot reach behind
				// its spawn point. For example, with TracerSeconds 0.05 and an age of 0.02, the
				// tail covers only 0.02 s.
				var visibleTail = Mathf.Min(feedback.TracerSeconds, Mathf.Max(0f, elapsed));
				// The tail is offset back along the velocity by visibleTail seconds, plus a
				// gravity term of g/2·t² along Vector3.down.
				var tail = current - currentVelocity * visibleTail + Vector3.down * (projectile.Gravity.AsFloat * 0.5f * visibleTail * visibleTail);
				trails[index].SetPosition(0, tail); trails[index].SetPosition(1, current);
				trails[index].startWidth = feedback.TracerWidth * 0.12f; trails[index].endWidth = feedback.TracerWidth;
				// At zero age the trail has no length, so it stays hidden.
				trails[index].enabled = feedback.Tracers && elapsed > 0f;
				heads[index].SetPositionAndRotation(current, Quaternion.LookRotation(currentVelocity));
				heads[index].localScale = bullet.Mode == 1 ? new Vector3(0.22f, 0.22f, 0.42f) : new Vector3(0.045f, 0.045f, 0.15f);
				heads[index].gameObject.SetActive(feedback.Tracers);
			}
			// Slots whose bullet was not found this update are released and their visuals hidden.
			for (var i = 0; i < Capacity; i++) if (!seen[i]) { tracked[i] = EntityRef.None; trails[i].enabled = false; heads[i].gameObject.SetActive(false); }
		}
		void LateUpdate() {
			// An aim vector with squared length under 0.1 is treated as unset, and the vehicle's
			// forward is used instead.
			if (!ready || !IsActive || armament == null) return; var direction = state.WeaponAim.ToUnityVector3(); if (direction.sqrMagnitude < .1f) direction = transform.forward;
			// Eases between the previous and current predicted aim only once an aim has been shown
			// and the controller is unchanged, so a handover does not sweep between two players'
			// aims.
			if (hasDisplayedAim && PredictedPreviousFrame != null && PredictedPreviousFrame.TryGet<HeistVehicle>(EntityRef, out var previousState) && HeistVehicles.WeaponController(previousState) == HeistVehicles.WeaponController(state)) {
				var previousDirection = previousState.WeaponAim.ToUnityVector3();
				if (previousDirection.sqrMagnitude >= .1f) direction = Quaternion.Slerp(Quaternion.LookRotation(previousDirection), Quaternion.LookRotation(direction), Game.InterpolationFactor) * Vector3.forward;
			}
			// housingKick pushes the pitch housing back along its local -z axis.
			PresentAim(direction, Time.deltaTime); Pitch.localPosition = pitchRest - Vector3.forward * housingKick;
			// Both offsets decay exponentially: the housing at 12 per second, each pod at
			// 3/recovery per second with recovery floored at 0.03. With recovery 0.3 the rate is
			// 10 per second, so after 0.1 s the kick is about 37% of its start.
			housingKick *= Mathf.Exp(-Time.deltaTime * 12f); for (var i = 0; i < 2; i++) { RecoilPods[i].localPosition = rest[i] - Vector3.forward * kick[i]; kick[i] *= Mathf.Exp(-Time.deltaTime * 3f / Mathf.Max(.03f, recovery[i])); }
			// The remaining fraction falls from 1 to 0 over the burst, and intensity follows its
			// square. The duration floor of 0.01 prevents a division by zero. The muzzle light
			// follows the muzzle while anchored.
			for (var i = 0; i < lights.Length; i++) { var remaining = Mathf.Clamp01((lightEnd[i] - Time.time) / Mathf.Max(.01f, lightDuration[i])); lights[i].intensity = lightIntensity[i] * remaining * remaining; lights[i].enabled = remaining > 0f; if (i == 0 && lightAnchor != null) lights[i].transform.position = lightAnchor.position; }
			// Playing voices are put back at their emit point every frame so the pool's parent
			// cannot drag them along.
			for (var i = 0; i < voices.Length; i++) if (voices[i].isPlaying) voices[i].transform.position = voicePositions[i];
			// The reticle kick decays at 14 per second. The hit marker counts down in seconds.
			reticleKick *= Mathf.Exp(-Time.deltaTime * 14f); hitMarker = Mathf.Max(0f, hitMarker - Time.deltaTime);
		}
		void PresentAim(Vector3 direction, float deltaTime) {
			var targetAim = Quaternion.LookRotation(direction);
			// Frame-rate-independent easing: with AimResponse 35 at 60 fps, each frame covers 1 -
			// e^-0.583, about 44% of the remaining angle. The first call, or a response of zero,
			// snaps straight to the target.
			displayedAim = !hasDisplayedAim || AimResponse <= 0f ? targetAim : Quaternion.Slerp(displayedAim, targetAim, 1f - Mathf.Exp(-AimResponse * deltaTime));
			hasDisplayedAim = true; direction = displayedAim * Vector3.forward;
			// Yaw is the heading of the direction in the yaw pivot's parent space, atan2(x, z).
			var yawSpace = Yaw.parent.InverseTransformDirection(direction); Yaw.localRotation = Quaternion.Euler(0f, Mathf.Atan2(yawSpace.x, yawSpace.z) * Mathf.Rad2Deg, 0f);
			// Pitch is measured in the yaw pivot's space after yaw is applied. It is negated
			// because a positive x rotation in Unity tilts forward downward.
			yawSpace = Yaw.InverseTransformDirection(direction); Pitch.localRotation = Quaternion.Euler(-Mathf.Atan2(yawSpace.y, new Vector2(yawSpace.x, yawSpace.z).magnitude) * Mathf.Rad2Deg, 0f, 0f);
		}
		/// <summary>
		/// Only stores the burst parameters; LateUpdate turns the light on, fades it and turns it
		/// off.
		/// </summary>
		void LightBurst(int index, Vector3 point, Color color, float intensity, float range, float duration) { lights[index].transform.position = point; lights[index].color = color; lights[index].range = range; lightIntensity[index] = intensity; lightDuration[index] = duration; lightEnd[index] = Time.time + duration; }
		void Sound(WeaponFeedback feedback, AudioClip clip, Vector3 point, float volume, Vector2 pitch, bool local) {
			// The ten voices are used round-robin, so an eleventh sound cuts off the oldest one.
			if (clip == null) return; var slot = voiceIndex++ % voices.Length; var source = voices[slot]; source.Stop(); voicePositions[slot] = point; source.transform.position = point; source.clip = clip;
			// The local shooter hears the feedback's own spatial blend, while other listeners hear
			// the sound as fully 3D.
			source.outputAudioMixerGroup = feedback.Mixer; source.spatialBlend = local ? feedback.LocalSpatialBlend : 1f; source.minDistance = feedback.MinDistance; source.maxDistance = feedback.MaxDistance;
			// Volume is randomized between (1 - VolumeVariation) and full, and pitch between the
			// two components of the given range.
			source.volume = volume * Random.Range(1f - feedback.VolumeVariation, 1f); source.pitch = Random.Range(pitch.x, pitch.y); source.Play();
		}
		void Fired(EventHeistGunFired e) {
			// Subtraction binds tighter than &, so the pod alternates by sequence: 1→0, 2→1, 3→0.
			// Machine muzzles cycle through four (sequence 5 → 4 & 3 = 0).
			if (!ready || !IsActive || e.Game != Game || e.Vehicle != EntityRef) return; var feedback = e.Heavy ? HeavyFeedback : MachineFeedback; var roofBarrel = e.Sequence - 1 & 1;
			var muzzle = e.Heavy ? HeavyMuzzles[roofBarrel] : MachineMuzzles[e.Sequence - 1 & 3]; kick[roofBarrel] = feedback.MechanicalRecoil ? feedback.BarrelTravel : 0f; recovery[roofBarrel] = feedback.RecoilRecovery;
			housingKick = feedback.MechanicalRecoil ? feedback.HousingTravel : 0f; reticleKick = feedback.ReticleKick; var point = e.Position.ToUnityVector3(); var direction = e.Direction.ToUnityVector3();
			// When the simulated muzzle point lies within 0.5 units of the muzzle transform,
			// effects snap to the muzzle and the muzzle light follows it.
			var attached = (muzzle.position - point).sqrMagnitude < .25f; if (attached) point = muzzle.position;
			if (feedback.MuzzleFlash) flash.Emit(new ParticleSystem.EmitParams { position = point, velocity = direction * 2f, startSize = feedback.FlashSize, startLifetime = feedback.FlashDuration, startColor = feedback.FlashColor }, 1);
			if (feedback.MuzzleSmoke) smoke.Emit(new ParticleSystem.EmitParams { position = point, velocity = direction * 1.5f + Vector3.up, startSize = e.Heavy ? .45f : .14f, startLifetime = .35f, startColor = new Color(.37f, .32f, .25f, .75f) }, e.Heavy ? 3 : 1);
			if (feedback.MuzzleLight) { lightAnchor = attached ? muzzle : null; LightBurst(0, point, feedback.LightColor, feedback.LightIntensity, feedback.LightRange, feedback.LightDuration); }
			// A single shot sound per rendered frame, shared by both weapons.
			if (feedback.ShotSound && feedback.ShotClips != null && feedback.ShotClips.Length > 0 && lastSoundFrame != Time.frameCount) {
				lastSoundFrame = Time.frameCount; Sound(feedback, feedback.ShotClips[Random.Range(0, feedback.ShotClips.Length)], point, feedback.ShotVolume, feedback.ShotPitch, IsLocal);
			}
			// Vehicle reaction and rumble run only when the local controller owns the shot.
			if (IsLocal && HeistVehicles.WeaponController(state) == e.Owner) {
				Vehicle.ReactToWeapon(feedback, e.Sequence); if (feedback.ControllerRumble) ViewContext.PulseController(HeistControllerHaptics.Channel.Shot, feedback.LowRumble, feedback.HighRumble, feedback.RumbleDuration);
			}
		}
		void Impact(EventHeistBulletImpact e) {
			// A near-zero normal falls back to up. The point is lifted 0.06 along the normal so
			// effects sit just off the surface.
			if (!ready || !IsActive || e.Game != Game || e.Vehicle != EntityRef) return; var feedback = e.Heavy ? HeavyFeedback : MachineFeedback; var normal = e.Normal.ToUnityVector3(); if (normal.sqrMagnitude < .1f) normal = Vector3.up;
			var point = e.Position.ToUnityVector3() + normal * .06f;
			if (feedback.ImpactParticles) for (var i = 0; i < feedback.SparkCount; i++) sparks.Emit(new ParticleSystem.EmitParams { position = point, velocity = (normal + Random.insideUnitSphere) * (e.Heavy ? 5f : 2.5f), startSize = feedback.SparkSize, startLifetime = Random.Range(.15f, .4f), startColor = feedback.ImpactColor }, 1);
			if (e.Heavy && feedback.Explosion) {
				const int Puffs = 7;
				for (var i = 0; i < Puffs; i++) {
					// The offset is mirrored into the hemisphere on the normal's side.
					var offset = Random.insideUnitSphere * .45f; if (Vector3.Dot(offset, normal) < 0f) offset = -offset;
					// The first two puffs are a yellow core and the rest orange.
					blast.Emit(new ParticleSystem.EmitParams { position = point + offset * .3f, velocity = offset * 3f, startSize = feedback.ExplosionSize * Random.Range(.65f, 1.1f), startLifetime = feedback.ExplosionDuration * Random.Range(.75f, 1.2f), startColor = i < 2 ? new Color(1f, .9f, .35f) : new Color(1f, .35f, .04f), rotation3D = Random.insideUnitSphere * 180f }, 1);
					smoke.Emit(new ParticleSystem.EmitParams { position = point + offset, velocity = normal * .9f + offset, startSize = feedback.ExplosionSize * .7f, startLifetime = .65f, startColor = new Color(.18f, .16f, .14f, .9f) }, 1);
				}
				// Cycles 1, 2, 3, 4, 1 (4 % 4 + 1 = 1), never using slot 0.
				var lightSlot = explosionLightIndex; explosionLightIndex = explosionLightIndex % 4 + 1;
				LightBurst(lightSlot, point + normal * .25f, feedback.LightColor, feedback.ExplosionLightIntensity, feedback.ExplosionLightRange, feedback.ExplosionLightDuration);
				if (feedback.ImpactSound) Sound(feedback, feedback.ExplosionClip, point, feedback.ExplosionVolume, feedback.ExplosionPitch, false);
			} else if (feedback.ImpactSound) Sound(feedback, feedback.ImpactClip, point, feedback.ImpactVolume, feedback.ImpactPitch, false);
			// The hit marker shows only for dynamic hits while the local player controls the
			// weapon.
			if (e.Dynamic && IsLocal) hitMarker = feedback.HitMarkerDuration;
		}
		/// <summary>
		/// Draws only for the local controller, with the menu closed and gameplay input active.
		/// </summary>
		void OnGUI() {
			if (!ready || !IsActive || !IsLocal || ViewContext.MenuOpen || !ViewContext.LocalView.Input.GameplayActive) return;
			// Scale is 1 at 1080 pixels high, clamped to 0.75–2; a screen 2160 pixels high gives
			// 2.
			var scale = Mathf.Clamp(Screen.height / 1080f, .75f, 2f);
			var aim = Vehicle.AimScreenPoint;
			// GUI rects use a top-left origin, so y is flipped. The off-target test below compares
			// the unflipped aim.y with WorldToScreenPoint's bottom-left origin.
			var screenX = aim.x; var screenY = Screen.height - aim.y;
			var muzzleScreen = Vehicle.ChaseCamera.WorldToScreenPoint(state.WeaponAimPoint.ToUnityVector3());
			// Off target when the weapon aim point is behind the camera or more than 24 scaled
			// pixels from the reticle. At scale 1, a 30 px gap turns the reticle orange.
			var offTarget = muzzleScreen.z <= 0f || new Vector2(muzzleScreen.x - aim.x, muzzleScreen.y - aim.y).sqrMagnitude > 24f * 24f * scale * scale;
			var previous = GUI.color; GUI.color = Vehicle.WeaponReady && !offTarget ? Color.white : new Color(1f, .65f, .2f);
			// The gap between the four ticks is 10 for mode 1 and 5 otherwise, widened by the shot
			// kick.
			var spread = (state.WeaponMode == 1 ? 10 : 5) * scale + reticleKick * scale;
			GUI.DrawTexture(new Rect(screenX - spread - 7f * scale, screenY - scale, 7f * scale, 2f * scale), Texture2D.whiteTexture);
			GUI.DrawTexture(new Rect(screenX + spread, screenY - scale, 7f * scale, 2f * scale), Texture2D.whiteTexture);
			GUI.DrawTexture(new Rect(screenX - scale, screenY - spread - 7f * scale, 2f * scale, 7f * scale), Texture2D.whiteTexture);
			GUI.DrawTexture(new Rect(screenX - scale, screenY + spread, 2f * scale, 7f * scale), Texture2D.whiteTexture);
			if (hitMarker > 0f) GUI.DrawTexture(new Rect(screenX - 2f * scale, screenY - 2f * scale, 4f * scale, 4f * scale), Texture2D.whiteTexture);
			// The bar fills as the cooldown drains: the remaining cooldown as a fraction of the
			// mode's interval, clamped to 0–1, so the bar is full when the weapon is ready.
			var cooldown = Mathf.Clamp01(state.WeaponCooldown.AsFloat / armament.Interval(state.WeaponMode).AsFloat); GUI.color = new Color(.15f, .17f, .2f, .8f); GUI.DrawTexture(new Rect(screenX - 40f * scale, screenY + 69f * scale, 80f * scale, 3f * scale), Texture2D.whiteTexture);
			GUI.color = new Color(1f, .68f, .15f); GUI.DrawTexture(new Rect(screenX - 40f * scale, screenY + 69f * scale, 80f * scale * (1f - cooldown), 3f * scale), Texture2D.whiteTexture); GUI.color = previous;
		}
	}
}
