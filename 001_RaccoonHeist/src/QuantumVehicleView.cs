/*
 * Presents a Quantum-simulated vehicle entity in Unity. Each view update reads the predicted
 * HeistVehicle and its physics body, and LateUpdate turns that state into motion for the wheels,
 * body, steering wheel and windows, plus lights, tyre trails, smoke and engine and tyre audio.
 * Damage visuals and the hull bar read the verified frame instead. When the local raccoon becomes
 * the driver or gunner, SetDriving takes the camera over from that raccoon's follow camera, and
 * UpdateCamera then runs every LateUpdate, blending in from the captured scene camera over 1.15
 * seconds. OnActivate caches the config, the reveal renderers and the body pose that the later
 * callbacks read, and OnDeactivate undoes the tints, lights, camera takeover and registration.
 */
using System.Collections.Generic;
using RaccoonHeist.Comic;
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
	/// <summary>A physical, deterministic gameplay vehicle. The Quantum part is the RWD
	/// arcade body; this part contributes its actual occupant skin and chase camera.</summary>
	[DefaultExecutionOrder(100)]
	public sealed class QuantumVehicleView : QuantumEntityViewComponent<HeistSession>
	{
		/// <summary>
		/// OnActivate records its local position as the rest pose, and LateUpdate rewrites that
		/// pose every frame. Only its local rotation carries the pitch and roll.
		/// </summary>
		public Transform Body;
		/// <summary>
		/// Indexed in step with config.Wheels, state.Suspension and state.WheelRotation. Entries 0
		/// and 1 also take the steering angle.
		/// </summary>
		public Transform[] Wheels;
		public Transform SteeringWheel;
		/// <summary>
		/// Local axis the steering wheel turns about, at 1.4 degrees per degree of state.Steering.
		/// </summary>
		public Vector3 SteeringAxis = Vector3.up;
		public GameObject DriverSilhouette;
		public RaccoonDriverRig DriverRig;
		public VehicleBoardingView Boarding;
		[Tooltip("Back socket on the driver rig. The occupant's turret and harness follow this rig throughout entry, driving and exit.")]
		public Transform WeaponSocket;
		public VehicleTurretView RoofTurret;
		public GameObject GunnerSilhouette;
		public RaccoonDriverRig GunnerRig;
		public VehicleBoardingView GunnerBoarding;
		public Transform GunnerWeaponSocket;
		public Camera ChaseCamera;
		public AudioListener Listener;
		public Light[] Headlights;
		public Light[] BrakeLights;
		/// <summary>
		/// Entry i sits at the contact patch of wheel i + 2. TireSmoke is read with the same index,
		/// so it needs at least as many entries.
		/// </summary>
		public TrailRenderer[] TireTrails;
		public ParticleSystem[] TireSmoke;
		public AudioSource Engine;
		public AudioSource Tires;
		public VehicleDamageView DamageView;
		public string DisplayName = "NIGHT RUNNER";
		public string VehicleType = "MUSCLE CAR";
		/// <summary>
		/// Vehicle-local offset of the point the chase boom orbits and looks at; see CameraFocus.
		/// </summary>
		public Vector3 CameraTarget = new Vector3(0f, 1.25f, 0f);
		/// <summary>
		/// Boom length at rest. It lerps toward CameraFarDistance as speed rises to 34.
		/// </summary>
		public float CameraNearDistance = 6.6f;
		public float CameraFarDistance = 8.2f;
		public float EnginePitchScale = 1f;
		public Transform[] DoorWindows = new Transform[0];
		/// <summary>
		/// Each door window sits at WindowDirection × WindowDrop × the smoothed open amount from
		/// its local origin, so a closed amount of 0 puts it at local zero.
		/// </summary>
		public float WindowDrop = 0.46f;
		public Vector3 WindowDirection = Vector3.down;

		[Header("Vehicle cameras"), Min(0)]
		public float RecenterDelay = 1.8f;
		[Min(0)]
		public float RecenterSpeed = 1.35f;
		/// <summary>
		/// Below this speed no recentering happens. The assist then ramps up to full RecenterSpeed
		/// over the next 6 units of speed.
		/// </summary>
		[Min(0)]
		public float RecenterMinimumSpeed = 3.5f;
		/// <summary>
		/// y lifts the gunner camera above the armament pivot. x and z form a boom that turns with
		/// the gunner's yaw and pitch.
		/// </summary>
		public Vector3 GunnerCameraOffset = new Vector3(0f, 0.32f, -0.8f);
		public float GunnerFieldOfView = 58f;
		public float GunnerAimFieldOfView = 44f;
		[SerializeField] private Font comicDisplayFont;
		[Tooltip("Optional luminous lens overlays, fitted to the authored headlamp faces.")]
		public Renderer[] HeadlightLenses = new Renderer[0];
		[Tooltip("Exterior body, glass and roof equipment meshes used only for cosmetic zombie ragdoll contacts.")]
		public MeshFilter[] RagdollSurfaces = new MeshFilter[0];
		/// <summary>
		/// Both camera sphere casts also clear layer 2 from this mask.
		/// </summary>
		public LayerMask CameraObstructions = ~0;

		private HeistVehicleConfig config;
		private ZombieVehicleContact ragdollContact;
		private HeistVehicle state;
		/// <summary>
		/// Local raccoon view whose owner-only behaviours were turned off on entry. It is set when
		/// driving starts and cleared when driving ends.
		/// </summary>
		private QuantumRaccoonView cameraOwner;
		/// <summary>
		/// Leftover rotation between a pure look-at from the entry camera and that camera's real
		/// rotation. It decays to identity, so the boom's aim does not snap on entry.
		/// </summary>
		private Quaternion cameraEntryAim = Quaternion.identity;
		private Vector3 bodyAngles, bodyAngleVelocity, velocity, lastPosition;
		private Vector3 bodyHome;
		private Quaternion steeringHome;
		/// <summary>
		/// Boom yaw relative to the vehicle heading, in degrees, wrapped into [-180, 180).
		/// </summary>
		private float orbit;
		private float lastLook;
		private float cameraFov;
		private float rpm, previousSpeed, acceleration;
		private float cameraYaw, cameraPitch, cameraYawVelocity, cameraPitchVelocity;
		private float cameraDistance, cameraDistanceVelocity;
		private float cameraClearance, cameraClearanceVelocity;
		private float driverAnimationTime;
		private float pitch = 13f;
		private float windowAmount;
		/// <summary>
		/// Seconds since entering. While it is below 1.15 the entry blend runs, recentering is held
		/// off and WeaponReady stays false.
		/// </summary>
		private float cameraEntryTime;
		/// <summary>
		/// weaponKick and weaponSideKick are recoil degrees applied after the clean camera rotation
		/// is stored. weaponYaw is the world yaw that drives aim for armed vehicles and gunners.
		/// weaponHoldUntil blocks recentering until that unscaled time.
		/// </summary>
		private float weaponAimBlend, weaponKick, weaponKickRecovery = .1f, weaponSideKick, weaponHoldUntil, weaponYaw;
		private Quaternion cleanCameraRotation;
		private Vector3 cameraEntryPosition;
		private Quaternion cameraEntryRotation;
		private Matrix4x4 cameraEntryProjection;
		/// <summary>
		/// Frame of the last UpdateCamera. GetAimRay compares it with Time.frameCount to tell
		/// whether this frame's look input is already in cleanCameraRotation.
		/// </summary>
		private int cameraUpdatedFrame = -1;
		private static readonly Color Panel = ComicGui.Paper, Accent = ComicGui.Yellow;
		private QuantumRaccoonView occupantView;
		private EntityRef occupant;
		private QuantumRaccoonView gunnerView;
		private EntityRef gunner;
		private MaterialPropertyBlock gunnerTintProperties;
		/// <summary>
		/// int.MinValue never equals a player slot or the -1 used for an empty seat, so the first
		/// tint update always applies.
		/// </summary>
		private int gunnerTintSlot = int.MinValue;
		private int gunnerPrimary, gunnerSecondary, gunnerLegacy;
		private bool gunnerCleanSkin;
		private bool driving, initialized;
		/// <summary>
		/// Child mesh renderers with at least one material that exposes _OcclusionProtected.
		/// </summary>
		private MeshRenderer[] revealRenderers;
		private MaterialPropertyBlock revealProperties, driverTintProperties;
		private int driverTintSlot = int.MinValue;
		private int driverPrimary, driverSecondary, driverLegacy;
		private bool driverCleanSkin;
		private static readonly int OcclusionProtected = Shader.PropertyToID("_OcclusionProtected");
		/// <summary>
		/// Last protection value written, so renderers are only touched when it changes.
		/// </summary>
		private bool protectedFromReveal;
		private float revealProtectionUntil;
		/// <summary>
		/// Shared buffer for both camera sphere casts. A non-alloc cast keeps at most 24 hits.
		/// </summary>
		private readonly RaycastHit[] cameraHits = new RaycastHit[24];
		private EntityRef revealPlayer;
		private GUIStyle promptStyle, speedStyle, smallStyle, gearStyle;

		/// <summary>
		/// Compares against state, the copy cached by the last OnUpdateView, not a fresh frame
		/// read.
		/// </summary>
		public bool LocalGunner => ViewContext != null && ViewContext.LocalView != null && state.Gunner == ViewContext.LocalView.EntityRef;
		public bool ControlsWeapon => Armed && ViewContext != null && ViewContext.LocalView != null && HeistVehicles.WeaponController(state) == ViewContext.LocalView.EntityRef;
		/// <summary>
		/// True only after the 1.15 second entry blend, while the local player controls a seated
		/// weapon on a live vehicle.
		/// </summary>
		public bool WeaponReady => ControlsWeapon && driving && state.Health > 0 && HeistVehicles.WeaponSeated(state) && cameraEntryTime >= 1.15f;
		public bool Armed => config != null && config.Armament != null && config.Armament.Enabled && RoofTurret != null;
		/// <summary>
		/// Reads the predicted frame directly, so it is correct even before OnUpdateView has
		/// refreshed state.
		/// </summary>
		private bool IsGunnerOccupant(EntityRef player) => PredictedFrame != null && PredictedFrame.TryGet(EntityRef, out HeistVehicle vehicle) && vehicle.Gunner == player;
		public SkinnedMeshRenderer OccupantSkin(EntityRef player) => IsGunnerOccupant(player) ? GunnerBoarding?.DriverMesh : Boarding?.DriverMesh;
		public Transform OccupantWeaponSocket(EntityRef player) => IsGunnerOccupant(player) ? GunnerWeaponSocket : WeaponSocket;
		/// <summary>
		/// Projects the point 100 units along the aim ray, which uses the camera rotation without
		/// recoil kick.
		/// </summary>
		public Vector3 AimScreenPoint => ChaseCamera.WorldToScreenPoint(GetAimRay().GetPoint(100f));

		/// <summary>
		/// Starts from cleanCameraRotation, the camera rotation stored before recoil. If
		/// UpdateCamera has not run yet this frame, pending look input is added as a world-up yaw
		/// on the left and a local pitch on the right, so callers that run before LateUpdate still
		/// get this frame's aim.
		/// </summary>
		public Ray GetAimRay()
		{
			var cleanRotation = cleanCameraRotation;
			if (Armed && cameraUpdatedFrame != Time.frameCount && cameraOwner != null && cameraOwner.Input.GameplayActive && !ViewContext.MenuOpen)
			{
				var input = cameraOwner.Input.Look;
				var look = VehicleLook(input, Mathf.Min(Time.deltaTime, .05f));
				cleanRotation = Quaternion.Euler(0, look.x, 0) * cleanRotation * Quaternion.Euler(-look.y, 0, 0);
			}
			return new Ray(ChaseCamera.transform.position, cleanRotation * Vector3.forward);
		}

		/// <summary>
		/// Kick builds up and is capped at 5 degrees. Aiming scales it down, e.g. 2 kick degrees
		/// with AimedKickScale 0.5 while fully aimed adds 1 degree. Even sequence numbers push
		/// right and odd ones push left. Each shot also blocks recentering for one second.
		/// </summary>
		public void ReactToWeapon(WeaponFeedback feedback, int sequence)
		{
			if (!driving || !feedback.CameraKick || ViewContext.MenuOpen) return;
			var scale = Mathf.Lerp(1, feedback.AimedKickScale, weaponAimBlend);
			weaponKick = Mathf.Min(5f, weaponKick + feedback.CameraKickDegrees * scale);
			weaponSideKick = ((sequence & 1) == 0 ? 1 : -1) * feedback.CameraSideKick * scale;
			weaponKickRecovery = feedback.CameraRecovery;
			weaponHoldUntil = Time.unscaledTime + 1.0f;
		}

		public override void OnActivate(Frame frame)
		{
			if (Boarding != null && WeaponSocket == null)
				Debug.LogError("QuantumVehicleView needs a weapon socket on its driver rig.", this);
			state = frame.Get<HeistVehicle>(EntityRef);
			config = frame.FindAsset<HeistVehicleConfig>(state.Config);
			if (DamageView != null) DamageView.Initialize(config);
			if (ragdollContact == null && RagdollSurfaces.Length > 0)
				ragdollContact = new ZombieVehicleContact(transform, RagdollSurfaces);
			// Sampled once with zero velocity here; LateUpdate samples later with the physics body
			// velocity.
			ragdollContact?.Sample(Vector3.zero);

			var protectedRenderers = new List<MeshRenderer>();
			// Includes inactive children. One matching material is enough to add a renderer, hence
			// the break.
			foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
				foreach (var material in renderer.sharedMaterials)
					if (material != null && material.HasProperty(OcclusionProtected))
					{
						protectedRenderers.Add(renderer);
						break;
					}
			revealRenderers = protectedRenderers.ToArray();
			revealProperties = new MaterialPropertyBlock();
			revealProtectionUntil = 0f;
			revealPlayer = EntityRef.None;
			// The guard keeps a reactivated view from being listed twice.
			if (!ViewContext.VehicleViews.Contains(this)) ViewContext.VehicleViews.Add(this);
			if (Boarding != null) Boarding.Config = config;
			if (GunnerBoarding != null) GunnerBoarding.Config = config;
			bodyHome = Body.localPosition;
			if (SteeringWheel != null) steeringHome = SteeringWheel.localRotation;
			// Camera and listener stay off until a local occupant triggers SetDriving(true).
			ChaseCamera.enabled = Listener.enabled = false;
			cameraFov = 60f;
			// Makes the first LateUpdate use zero acceleration instead of differencing against a
			// stale previousSpeed.
			initialized = false;
			driverTintSlot = int.MinValue;
			gunnerTintSlot = int.MinValue;
			lastPosition = transform.position;
			// Animation clock seeded from simulation time, e.g. frame 600 at 1/60 gives 10
			// seconds, then advanced by render time in LateUpdate.
			driverAnimationTime = (frame.Number * frame.DeltaTime).AsFloat;
			windowAmount = state.WindowOpenAmount.AsFloat;
			PresentWindows();
			// Switchable cars follow the headlight flag, others light up whenever a driver is
			// seated. At zero health they are always off.
			PresentHeadlights(state.Health > 0 && (config.SwitchableHeadlights ? (bool)state.HeadlightsOn : state.Driver.IsValid));
			if (Engine != null)
			{
				Engine.volume = 0f;
				Engine.Play();
			}

			if (Tires != null)
			{
				Tires.volume = 0f;
				Tires.Play();
			}

			// Clearing here keeps trails from drawing a streak from wherever the pooled object
			// last was.
			foreach (var trail in TireTrails)
			{
				trail.emitting = false;
				trail.Clear();
			}

			// Runs one update at once, so seats, tints and the driving flag match this frame
			// before the first LateUpdate.
			OnUpdateView();
		}

		public override void OnDeactivate()
		{
			// Temporary appearance tint must not survive a prediction-state change.
			if (Boarding != null) QuantumRaccoonView.ApplyDamageFlash(Boarding.DriverMesh, 0f, ref driverTintProperties);
			if (GunnerBoarding != null) QuantumRaccoonView.ApplyDamageFlash(GunnerBoarding.DriverMesh, 0f, ref gunnerTintProperties);
			ragdollContact?.Reset();
			if (DamageView != null) DamageView.ResetPresentation();
			PresentHeadlights(false);
			ViewContext.VehicleViews.Remove(this);
			SetRevealProtection(false);
			SetDriving(false);
			if (Boarding != null) QuantumRaccoonView.ApplyPlayerAppearance(Boarding.DriverMesh, Color.white, false, ref driverTintProperties);
			if (DriverSilhouette != null) DriverSilhouette.SetActive(false);
			if (GunnerBoarding != null) QuantumRaccoonView.ApplyPlayerAppearance(GunnerBoarding.DriverMesh, Color.white, false, ref gunnerTintProperties);
			if (GunnerSilhouette != null) GunnerSilhouette.SetActive(false);
			if (Engine != null) Engine.Stop();
			if (Tires != null) Tires.Stop();
		}

		public override void OnUpdateView()
		{
			// Refreshes state from the predicted frame. If the entity is missing, the old state
			// stays and nothing else runs.
			if (PredictedFrame == null || !PredictedFrame.TryGet(EntityRef, out state)) return;

			// Damage presentation follows verified state; local reconciliation must not
			// consume one-frame hit events twice.
			if (DamageView != null && VerifiedFrame != null && VerifiedFrame.TryGet(EntityRef, out HeistVehicle verifiedState))
				DamageView.Present(verifiedState, VerifiedFrame.Number, VerifiedFrame.DeltaTime.AsFloat);

			UpdateDriverTint();
			UpdateGunnerTint();

			UpdateRevealProtection();

			// Toggled only on change, to avoid calling SetActive every update.
			if (DriverSilhouette != null && DriverSilhouette.activeSelf != state.Driver.IsValid)
				DriverSilhouette.SetActive(state.Driver.IsValid);
			if (GunnerSilhouette != null && GunnerSilhouette.activeSelf != state.Gunner.IsValid)
				GunnerSilhouette.SetActive(state.Gunner.IsValid);

			// Without a physics body, velocity keeps its last value.
			if (PredictedFrame.TryGet(EntityRef, out PhysicsBody3D body))
				velocity = body.Velocity.ToUnityVector3();

			var occupies = ViewContext.LocalView != null && state.Driver == ViewContext.LocalView.EntityRef;
			// Also retries when the seat is taken but no view was found yet, since an occupant's
			// view may appear a few updates later.
			if (occupant != state.Driver || state.Driver.IsValid && occupantView == null)
			{
				occupant = state.Driver;
				var view = occupant.IsValid ? ViewContext.ViewUpdater.GetView(occupant) : null;
				occupantView = view != null ? view.GetComponent<QuantumRaccoonView>() : null;
			}
			if (gunner != state.Gunner || state.Gunner.IsValid && gunnerView == null)
			{
				gunner = state.Gunner;
				var view = gunner.IsValid ? ViewContext.ViewUpdater.GetView(gunner) : null;
				gunnerView = view != null ? view.GetComponent<QuantumRaccoonView>() : null;
			}

			// Either seat puts this vehicle's camera in charge, and SetDriving runs only on a
			// change.
			var shouldDrive = occupies || LocalGunner;
			if (shouldDrive != driving) SetDriving(shouldDrive);
		}

		/// <summary>
		/// Same cache-and-compare scheme as UpdateDriverTint, applied to the gunner seat's mesh.
		/// </summary>
		private void UpdateGunnerTint()
		{
			if (GunnerBoarding == null) return;
			HeistRaccoon gunnerData = default;
			bool found = state.Gunner.IsValid && PredictedFrame.TryGet(state.Gunner, out gunnerData);
			int tintSlot = found ? gunnerData.Player : -1;
			var gunnerPlayer = found ? PredictedFrame.GetPlayerData(gunnerData.Player) : null;
			bool cleanSkin = gunnerPlayer?.CleanRaccoonSkin ?? false;
			int primary = gunnerPlayer?.PrimaryColor ?? 0;
			int secondary = gunnerPlayer?.SecondaryColor ?? 0;
			int legacy = gunnerPlayer?.RaccoonColor ?? 0;
			if (tintSlot == gunnerTintSlot && cleanSkin == gunnerCleanSkin
				&& primary == gunnerPrimary && secondary == gunnerSecondary && legacy == gunnerLegacy) return;
			gunnerTintSlot = tintSlot;
			gunnerCleanSkin = cleanSkin;
			gunnerPrimary = primary;
			gunnerSecondary = secondary;
			gunnerLegacy = legacy;
			QuantumRaccoonView.ApplyPlayerAppearance(GunnerBoarding.DriverMesh,
				HeistAppearance.PrimaryTint(primary, legacy), HeistAppearance.SecondaryTint(secondary),
				cleanSkin, ref gunnerTintProperties);
		}

		/// <summary>
		/// An empty seat gives slot -1 and zero colours. The appearance is only reapplied when
		/// slot, clean-skin flag or any of the three colours differ from the cached values.
		/// </summary>
		private void UpdateDriverTint()
		{
			if (Boarding == null) return;

			HeistRaccoon driverData = default;
			bool found = state.Driver.IsValid && PredictedFrame.TryGet(state.Driver, out driverData);
			int tintSlot = found ? driverData.Player : -1;
			var driverPlayer = found ? PredictedFrame.GetPlayerData(driverData.Player) : null;
			bool cleanSkin = driverPlayer?.CleanRaccoonSkin ?? false;
			int primary = driverPlayer?.PrimaryColor ?? 0;
			int secondary = driverPlayer?.SecondaryColor ?? 0;
			int legacy = driverPlayer?.RaccoonColor ?? 0;
			if (tintSlot == driverTintSlot && cleanSkin == driverCleanSkin
				&& primary == driverPrimary && secondary == driverSecondary && legacy == driverLegacy) return;
			driverTintSlot = tintSlot;
			driverCleanSkin = cleanSkin;
			driverPrimary = primary;
			driverSecondary = secondary;
			driverLegacy = legacy;

			QuantumRaccoonView.ApplyPlayerAppearance(
				Boarding.DriverMesh,
				HeistAppearance.PrimaryTint(primary, legacy), HeistAppearance.SecondaryTint(secondary),
				cleanSkin,
				ref driverTintProperties);
		}

		private void UpdateRevealProtection()
		{
			// Decides whether the local raccoon counts as inside, keeps a 1.2 second grace after
			// leaving, and pushes the result to the shader flag.
			var local = ViewContext.LocalView;
			if (local == null || !PredictedFrame.TryGet(local.EntityRef, out HeistRaccoon raccoonData))
			{
				revealProtectionUntil = 0f;
				revealPlayer = EntityRef.None;
				SetRevealProtection(false);
				return;
			}

			// A different local raccoon must not inherit the previous one's grace period.
			if (revealPlayer != local.EntityRef)
			{
				revealPlayer = local.EntityRef;
				revealProtectionUntil = 0f;
			}

			bool inside = raccoonData.Vehicle == EntityRef || raccoonData.SupportVehicle == EntityRef;
			if (config.WalkableInterior)
			{
				// Mirror the interior extent in the vehicle's local space.
				Vector3 localRacoon = transform.InverseTransformPoint(local.Motor.transform.position);
				// Bounds takes a full size, hence extents × 2.
				var interior = new Bounds(config.BodyCenter.ToUnityVector3(), config.BodyExtents.ToUnityVector3() * 2f);
				inside |= interior.Contains(localRacoon);

				// Keep the reveal active while the raccoon is passing through the open
				// entrance volume.
				inside |= state.EntranceDoorAmount.AsFloat > .05f &&
					(localRacoon - config.Entrance.ToUnityVector3()).sqrMagnitude < 1f;
			}

			// Only an actual seated or walkable interior occupancy refreshes the grace.
			if (inside) revealProtectionUntil = Time.unscaledTime + 1.2f;
			// E.g. the last inside update at 10.0 s keeps protection on until 11.2 s of unscaled
			// time.
			SetRevealProtection(inside || Time.unscaledTime < revealProtectionUntil);
		}

		private void SetRevealProtection(bool value)
		{
			if (protectedFromReveal == value) return;
			protectedFromReveal = value;
			if (revealRenderers == null) return;
			foreach (var renderer in revealRenderers)
			{
				if (renderer == null) continue;
				// Reads the existing block first so other per-renderer properties survive, then
				// clears it for reuse on the next renderer.
				renderer.GetPropertyBlock(revealProperties);
				revealProperties.SetFloat(OcclusionProtected, value ? 1f : 0f);
				renderer.SetPropertyBlock(revealProperties);
				revealProperties.Clear();
			}
		}

		/// <summary>
		/// Tests the ray segment against each eligible renderer's world bounds, then more tightly
		/// against its local bounds. It returns true when the hit lies more than 0.1 above the
		/// ground plane. While protected it never reports a block.
		/// </summary>
		internal bool BlocksSceneryReveal(Ray ray, float length, int mask, Vector4 ground)
		{
			if (!IsActive || protectedFromReveal || revealRenderers == null) return false;
			foreach (var renderer in revealRenderers)
			{
				if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
					((mask >> renderer.gameObject.layer) & 1) == 0 || !renderer.bounds.IntersectRay(ray)) continue;

				var transform = renderer.transform;
				var local = transform.worldToLocalMatrix;
				var origin = local.MultiplyPoint3x4(ray.origin);
				// Transforming the end point instead of normalising keeps the scale, e.g. a
				// uniform scale of 2 gives localLength = length / 2.
				var direction = local.MultiplyPoint3x4(ray.GetPoint(length)) - origin;
				float localLength = direction.magnitude;
				if (localLength <= .0001f || !renderer.localBounds.IntersectRay(new Ray(origin, direction / localLength),
					out float localDistance) || localDistance < 0f || localDistance >= localLength) continue;
				// Converts the local hit distance back to world distance with the ratio length /
				// localLength.
				var hit = ray.GetPoint(localDistance * length / localLength);
				// ground is a plane as (normal, offset). With (0, 1, 0, 0), a hit at y = 0.3 gives
				// 0.3 > 0.1 and blocks.
				if (Vector4.Dot(ground, new Vector4(hit.x, hit.y, hit.z, 1f)) > .1f) return true;
			}
			return false;
		}

		private void SetDriving(bool value)
		{
			if (value == driving) return;
			driving = value;
			if (value)
			{
				ViewContext.LocalVehicle = this;
				cameraOwner = ViewContext.LocalView;
				// Records the follow camera's pose and projection so UpdateCamera can blend from
				// exactly this view.
				var sceneCamera = cameraOwner.FollowCamera.GetComponent<Camera>();
				cameraEntryPosition = sceneCamera.transform.position;
				cameraEntryRotation = sceneCamera.transform.rotation;
				cameraEntryProjection = sceneCamera.projectionMatrix;
				cameraEntryTime = 0f;
				ChaseCamera.transform.SetPositionAndRotation(cameraEntryPosition, cameraEntryRotation);
				cameraFov = sceneCamera.fieldOfView;
				foreach (var behaviour in cameraOwner.OwnerOnly)
					if (behaviour != null) behaviour.enabled = false;
				var to = CameraFocus - sceneCamera.transform.position;
				// Boom distance and clearance start at the current camera-to-focus distance, at
				// least 0.5, so the view does not jump outward.
				cameraClearance = cameraDistance = Mathf.Max(.5f, to.magnitude);
				var rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
				cameraYaw = rotation.eulerAngles.y;
				weaponYaw = cameraYaw;
				cleanCameraRotation = sceneCamera.transform.rotation;
				weaponAimBlend = weaponKick = weaponSideKick = 0f;
				// DeltaAngle turns an euler x of 350 into -10, so pitch clamps work on signed
				// angles.
				cameraPitch = Mathf.DeltaAngle(0f, rotation.eulerAngles.x);
				// Holds the difference between looking straight at the focus and the real camera
				// rotation; UpdateCameraBoom decays it.
				cameraEntryAim = Quaternion.Inverse(rotation) * sceneCamera.transform.rotation;
				cameraClearanceVelocity = cameraDistanceVelocity = cameraPitchVelocity = cameraYawVelocity = 0f;
				orbit = Mathf.DeltaAngle(transform.eulerAngles.y, cameraYaw);
				pitch = 13f;
				lastLook = Time.unscaledTime;
				// Gunners start level and aimed along the vehicle heading.
				if (LocalGunner)
				{
					pitch = 0f;
					weaponYaw = transform.eulerAngles.y;
				}
			}
			else if (cameraOwner != null)
			{
				// Only clears the shared slot if another vehicle has not claimed it since.
				if (ViewContext.LocalVehicle == this) ViewContext.LocalVehicle = null;
				foreach (var behaviour in cameraOwner.OwnerOnly)
					if (behaviour != null) behaviour.enabled = true;
				// Snaps the follow camera to its target, then blends from the chase camera's last
				// view over 1.1 seconds.
				cameraOwner.FollowCamera.SnapToTarget();
				cameraOwner.FollowCamera.BlendFrom(ChaseCamera, 1.1f);
				cameraOwner = null;
			}
			// Toggled together, so the chase camera's listener only runs while this view owns the
			// camera.
			ChaseCamera.enabled = Listener.enabled = value;
		}

		private void FixedUpdate()
		{
			if (IsActive) ragdollContact?.FixedStep();
		}

		private void OnDestroy() => ragdollContact?.Dispose();

		private void LateUpdate()
		{
			// The overlay and lighting use IsActive; a stale Unity reference can remain
			// enabled until this destroyed MonoBehaviour receives its OnDestroy callback.
			if (!IsActive || config == null) return;
			// Flash comes from the seated raccoon's view and drops to zero when the seat empties.
			if (Boarding != null)
				QuantumRaccoonView.ApplyDamageFlash(Boarding.DriverMesh,
					state.Driver.IsValid && occupantView != null ? occupantView.DamageFlash : 0f,
					ref driverTintProperties);
			if (GunnerBoarding != null)
				QuantumRaccoonView.ApplyDamageFlash(GunnerBoarding.DriverMesh,
					state.Gunner.IsValid && gunnerView != null ? gunnerView.DamageFlash : 0f, ref gunnerTintProperties);
			// Caps the step, e.g. a 0.2 s hitch is treated as 0.05 s. A zero step, such as when
			// paused, skips all motion.
			float dt = Mathf.Min(Time.deltaTime, .05f);
			if (dt <= 0f) return;

			float speed = state.Speed.AsFloat;
			float magnitude = Mathf.Abs(speed);
			// Respawn and netcode corrections can move the entity by a long straight-line
			// distance in one frame. Clear trail geometry instead of drawing a false streak.
			if ((transform.position - lastPosition).sqrMagnitude > 16f)
				foreach (var trail in TireTrails) trail.Clear();
			lastPosition = transform.position;
			// Raw acceleration is clamped to -18..14 and smoothed at rate 6. The 1 - exp(-k·dt)
			// factors here and below keep smoothing the same at any frame rate.
			acceleration = Mathf.Lerp(acceleration,
				initialized ? Mathf.Clamp((speed - previousSpeed) / dt, -18f, 14f) : 0f, 1f - Mathf.Exp(-6f * dt));
			previousSpeed = speed;
			initialized = true;

			for (int i = 0; i < Wheels.Length; i++)
			{
				// Rest position from config, lowered by that wheel's suspension value.
				var home = config.Wheels[i].ToUnityVector3();
				home.y -= state.Suspension[i].AsFloat;
				// At 60 fps, 1 - exp(-22/60) ≈ 0.31, so each frame closes about 31% of the gap.
				Wheels[i].localPosition = Vector3.Lerp(Wheels[i].localPosition, home, 1f - Mathf.Exp(-22f * dt));
				Wheels[i].localRotation = Quaternion.Euler(0f, i < 2 ? state.Steering.AsFloat : 0f, 0f) *
					Quaternion.Euler(state.WheelRotation[i].AsFloat * Mathf.Rad2Deg, 0f, 0f);
			}

			// Use live acceleration for body pitch rather than replicating forward
			// acceleration for a cosmetic shock absorber.
			var targetAngles = new Vector3(Mathf.Clamp(acceleration * .13f, -2f, 2f), 0f,
				Mathf.Clamp(-state.Steering.AsFloat * speed * .007f, -2.5f, 2.5f));
			// Walkable-interior vehicles keep a level body.
			if (config.WalkableInterior) targetAngles = Vector3.zero;
			bodyAngles = Vector3.SmoothDamp(bodyAngles, targetAngles,
				ref bodyAngleVelocity, .16f, 100f, dt);
			Body.localRotation = Quaternion.Euler(bodyAngles);
			// Reset to the rest pose every frame, so the body only rotates.
			Body.localPosition = bodyHome;
			windowAmount = Mathf.Lerp(windowAmount, state.WindowOpenAmount.AsFloat, 1f - Mathf.Exp(-24f * dt));
			PresentWindows();
			if (SteeringWheel != null)
				SteeringWheel.localRotation = steeringHome * Quaternion.AngleAxis(state.Steering.AsFloat * 1.4f, SteeringAxis);
			driverAnimationTime += dt;
			// Restore the cosmetic driver before installing the interior camera so the
			// socket follower and turret rotation use this frame's pilot AnimationState.
			if (Boarding != null) Boarding.RestoreDriver();
			if (state.Driver.IsValid && DriverRig != null)
				DriverRig.Present(driverAnimationTime, speed, state.Steering.AsFloat,
					acceleration, state.Handbraking);
			if (Boarding != null)
			{
				Boarding.IgnoreDoorMask = state.Gunner.IsValid ? 2 : 0;
				Boarding.Present(state, occupantView, dt);
			}
			if (GunnerBoarding != null && state.Gunner.IsValid)
			{
				GunnerBoarding.RestoreDriver();
				if (GunnerRig != null) GunnerRig.Present(driverAnimationTime, speed, 0f, acceleration, false);
				// The gunner seat's boarding view gets a seat state derived from the vehicle
				// state.
				GunnerBoarding.Present(HeistVehicles.GunnerState(state), gunnerView, dt);
			}
			PresentHeadlights(state.Health > 0 && (config.SwitchableHeadlights ? (bool)state.HeadlightsOn : state.Driver.IsValid));

			foreach (var light in BrakeLights)
				if (light != null) light.intensity = state.Brake > 0 || (bool)state.Handbraking ? 3.5f : .3f;

			// E.g. Slip 3.2 gives (3.2 - 1.2) / 4 = 0.5. The handbrake above speed 3 adds 0.65,
			// and the sum clamps to 1.
			float slipAmount = Mathf.Clamp01((state.Slip.AsFloat - 1.2f) / 4f +
				(state.Handbraking && magnitude > 3f ? .65f : 0f));
			for (int index = 0; index < TireTrails.Length; index++)
			{
				// A wheel at or within 0.01 of full suspension extension counts as airborne and
				// leaves no trail or smoke.
				bool grounded = state.Suspension[index + 2].AsFloat < config.SuspensionLength.AsFloat - .01f;
				var patch = config.Wheels[index + 2].ToUnityVector3();
				// Contact patch: wheel centre lowered by suspension plus radius, then raised
				// 0.018.
				patch.y -= state.Suspension[index + 2].AsFloat + config.WheelRadius(index + 2).AsFloat - 0.018f;
				TireTrails[index].transform.localPosition = patch;
				TireTrails[index].emitting = grounded && slipAmount > .18f && magnitude > 2f;
				var emission = TireSmoke[index].emission;
				emission.rateOverTime = grounded && magnitude > 3f ? slipAmount * 18f : 0f;
			}

			// E.g. speed 20 gives gear 3 and gearSpan (20 - 15) / 9 ≈ 0.56. Full throttle then
			// targets 850 + 5450 × (0.44 + 0.2) ≈ 4360 rpm.
			int gear = Gear(magnitude);
			float gearSpan = Mathf.Clamp01((magnitude - (gear - 1) * 7.5f) / 9f);
			rpm = Mathf.Lerp(rpm, Mathf.Lerp(850f, 6300f,
				Mathf.Clamp01(gearSpan * .8f + Mathf.Abs(state.Throttle.AsFloat) * .2f)),
				1f - Mathf.Exp(-9f * dt));
			if (Engine != null)
			{
				// rpm 0 to 6500 maps to pitch 0.65 to 2.25 before EnginePitchScale.
				Engine.pitch = Mathf.Lerp(.65f, 2.25f, rpm / 6500f) * EnginePitchScale;
				// Idle volume 0.16 plus up to 0.23 from throttle, moving at 1 per second. It fades
				// to silence with no driver or no health.
				Engine.volume = Mathf.MoveTowards(Engine.volume,
					state.Health > 0 && state.Driver.IsValid ? .16f + Mathf.Abs(state.Throttle.AsFloat) * .23f : 0f, dt);
			}

			if (Tires != null)
			{
				// Tyre volume follows slip up to 0.28. Pitch rises by 1 for every 60 units of
				// speed.
				Tires.volume = Mathf.MoveTowards(Tires.volume, slipAmount * .28f, dt * 2f);
				Tires.pitch = .8f + magnitude / 60f;
			}

			// Runs after body and boarding poses, so the gunner boom uses this frame's vehicle
			// transform.
			if (driving && cameraOwner != null) UpdateCamera(dt, magnitude);
			ragdollContact?.Sample(velocity);
		}

		private void PresentHeadlights(bool on)
		{
			foreach (var light in Headlights)
				if (light != null) light.enabled = on;
			foreach (var lens in HeadlightLenses)
				if (lens != null) lens.enabled = on;
		}

		private void PresentWindows()
		{
			foreach (var window in DoorWindows)
				if (window != null) window.localPosition = WindowDirection * (WindowDrop * windowAmount);
		}

		/// <summary>
		/// Controllers use their own settings. A pointer scales delta by 0.13, other input by 140
		/// degrees per second × dt. Armed vehicles cut both down to 65% when fully aimed.
		/// </summary>
		private Vector2 VehicleLook(Vector2 look, float dt)
		{
			var input = cameraOwner.Input;
			return input.UsingController ? input.ControllerSettings.LookDegrees(look, Armed ? weaponAimBlend : 0f, dt) :
				look * (input.LookIsPointer ? .13f : 140f * dt) * (Armed ? Mathf.Lerp(1f, .65f, weaponAimBlend) : 1f);
		}

		private void UpdateCamera(float dt, float speed)
		{
			bool weaponControl = ControlsWeapon && cameraOwner.Input.GameplayActive && !ViewContext.MenuOpen;
			if (weaponControl && (cameraOwner.Input.AimHeld || cameraOwner.Input.FireHeld))
				weaponHoldUntil = Time.unscaledTime + RecenterDelay;
			// Moves 6 per second, so a full aim blend takes about 0.17 s.
			weaponAimBlend = Mathf.MoveTowards(weaponAimBlend, weaponControl && cameraOwner.Input.AimHeld ? 1f : 0f, dt * 6f);
			if (!ViewContext.MenuOpen && cameraOwner.Input.GameplayActive)
			{
				Vector2 look = cameraOwner.Input.Look;
				if (look.sqrMagnitude > 1e-6f)
				{
					var scaled = VehicleLook(look, dt);
					// Wraps into [-180, 180), e.g. 170 + 20 → Repeat(370, 360) - 180 = -170.
					orbit = Mathf.Repeat(orbit + scaled.x + 180f, 360f) - 180f;
					weaponYaw += scaled.x;
					// Pitch limits: gunners -65..10, armed drivers -55..40, unarmed drivers
					// -8..40.
					pitch = Mathf.Clamp(pitch - scaled.y, LocalGunner ? -65f : Armed ? -55f : -8f, LocalGunner ? 10f : 40f);
					lastLook = Time.unscaledTime;
				}
			}
			// Armed vehicles derive orbit from weaponYaw, so the aim yaw is what steers the boom.
			if (Armed) orbit = Mathf.DeltaAngle(transform.eulerAngles.y, weaponYaw);

			if (!LocalGunner && !ViewContext.MenuOpen && cameraOwner.Input.GameplayActive &&
				state.TransferPhase == TransferPhase.Idle && !state.Handbraking && cameraEntryTime >= 1.15f &&
				Time.unscaledTime - lastLook > RecenterDelay && speed > RecenterMinimumSpeed &&
				Time.unscaledTime > weaponHoldUntil)
			{
				// E.g. RecenterSpeed 1.35 at speed 6.5 with the default minimum: SmoothStep of (3
				// / 6) = 0.5 gives an assist rate of 0.675.
				float assist = RecenterSpeed * Mathf.SmoothStep(0f, 1f, (speed - RecenterMinimumSpeed) / 6f);
				// Below speed -1 the boom swings to 180, facing the other way while reversing.
				orbit = Mathf.LerpAngle(orbit, state.Speed.AsFloat < -1f ? 180f : 0f, 1f - Mathf.Exp(-assist * dt));
				pitch = Mathf.Lerp(pitch, 13f, 1f - Mathf.Exp(-assist * .5f * dt));
				weaponYaw = transform.eulerAngles.y + orbit;
			}
			if (LocalGunner) UpdateGunnerCamera();
			else UpdateCameraBoom(dt, speed);
			// The driver's FOV widens from 60 to 72 by speed 32, e.g. 66 at speed 16, and narrows
			// to 48 when aimed.
			float targetFov = LocalGunner ? Mathf.Lerp(GunnerFieldOfView, GunnerAimFieldOfView, weaponAimBlend) :
				Mathf.Lerp(60f + Mathf.Clamp01(speed / 32f) * 12f, 48f, weaponAimBlend);
			cameraFov = Mathf.Lerp(cameraFov, targetFov, 1f - Mathf.Exp(-6f * dt));
			ChaseCamera.fieldOfView = cameraFov;
			// Resetting makes projectionMatrix reflect the new FOV before the entry blend reads
			// it.
			ChaseCamera.ResetProjectionMatrix();
			cameraEntryTime += dt;
			if (cameraEntryTime < 1.15f)
			{
				float progress = Mathf.Clamp01(cameraEntryTime / 1.15f);
				// Smootherstep 6t⁵ − 15t⁴ + 10t³, e.g. t = 0.5 stays 0.5, with zero slope at both
				// ends.
				progress = progress * progress * progress * (progress * (progress * 6f - 15f) + 10f);
				ChaseCamera.transform.SetPositionAndRotation(
					Vector3.Lerp(cameraEntryPosition, ChaseCamera.transform.position, progress),
					Quaternion.Slerp(cameraEntryRotation, ChaseCamera.transform.rotation, progress));
				// At all times its projection is a convex combination of the entry camera's
				// projection and the new one (including the explicit FOV animation),
				// so it cannot leave a thin, wide-angle sliver during the transition.
				var projection = ChaseCamera.projectionMatrix;
				for (int i = 0; i < 16; i++) projection[i] = Mathf.Lerp(cameraEntryProjection[i], projection[i], progress);
				ChaseCamera.projectionMatrix = projection;
			}
			// Stored before recoil, so GetAimRay and AimScreenPoint ignore camera kick.
			cleanCameraRotation = ChaseCamera.transform.rotation;
			cameraUpdatedFrame = Time.frameCount;
			ChaseCamera.transform.rotation *= Quaternion.Euler(-weaponKick, weaponSideKick, 0f);
			// E.g. recovery 0.1 at 60 fps keeps exp(-0.5) ≈ 61% of the kick each frame. The 0.03
			// floor stops the divisor reaching zero.
			float damping = Mathf.Exp(-dt * 3f / Mathf.Max(.03f, weaponKickRecovery));
			weaponKick *= damping;
			weaponSideKick *= damping;
		}

		private Vector3 CameraFocus => transform.position + transform.rotation * CameraTarget;

		private void UpdateGunnerCamera()
		{
			// Casts from above the armament pivot along the rotated boom and stops short of
			// anything not part of the vehicle or the owner.
			var rotation = Quaternion.Euler(pitch, weaponYaw, 0f);
			var origin = transform.TransformPoint(config.Armament.Pivot.ToUnityVector3());
			var neutral = origin + Vector3.up * GunnerCameraOffset.y;
			var boom = rotation * new Vector3(GunnerCameraOffset.x, 0, GunnerCameraOffset.z);
			float distance = boom.magnitude;
			int hits = Physics.SphereCastNonAlloc(neutral, .12f, boom.normalized, cameraHits,
				distance, CameraObstructions & ~(1 << 2), QueryTriggerInteraction.Ignore);
			for (int i = 0; i < hits; i++) if (!cameraHits[i].transform.IsChildOf(transform) &&
				!cameraHits[i].transform.IsChildOf(cameraOwner.transform))
					distance = Mathf.Min(distance, Mathf.Max(.05f, cameraHits[i].distance - .08f));
			ChaseCamera.transform.SetPositionAndRotation(neutral + boom.normalized * distance, rotation);
		}

		private void UpdateCameraBoom(float dt, float speed)
		{
			// Yaw and pitch trail their targets with a 0.075 s smooth time.
			cameraYaw = Mathf.SmoothDampAngle(cameraYaw, transform.eulerAngles.y + orbit,
				ref cameraYawVelocity, .075f, Mathf.Infinity, dt);
			cameraPitch = Mathf.SmoothDampAngle(cameraPitch, pitch, ref cameraPitchVelocity, .075f, Mathf.Infinity, dt);
			// After the entry blend, armed vehicles take yaw and pitch directly, so aim has no
			// lag.
			if (Armed && cameraEntryTime >= 1.15f)
			{
				cameraYaw = weaponYaw;
				cameraPitch = pitch;
			}
			// E.g. near 6.6 and far 8.2 at speed 17 give 7.4. Full aim pulls it toward 5.2. Lerp
			// clamps speeds above 34.
			cameraDistance = Mathf.SmoothDamp(cameraDistance,
				Mathf.Lerp(Mathf.Lerp(CameraNearDistance, CameraFarDistance, speed / 34f), 5.2f, weaponAimBlend),
				ref cameraDistanceVelocity, .25f, Mathf.Infinity, dt);
			var rotation = Quaternion.Euler(cameraPitch, cameraYaw, 0f);
			var focus = CameraFocus;
			// When aiming, the focus moves up to 0.55 to the camera's right.
			if (Armed) focus += rotation * Vector3.right * (.55f * weaponAimBlend);
			var back = -(rotation * Vector3.forward);
			int hits = Physics.SphereCastNonAlloc(focus, .25f, back, cameraHits, cameraDistance, CameraObstructions & ~(1 << 2),
				QueryTriggerInteraction.Ignore);
			float target = cameraDistance;
			for (int i = 0; i < hits; i++)
			{
				var hit = cameraHits[i];
				if (hit.transform.IsChildOf(transform) || cameraOwner != null && hit.transform.IsChildOf(cameraOwner.transform))
					continue;
				// Stops 0.15 short of the hit, but never closer than 0.5.
				target = Mathf.Min(target, Mathf.Max(.5f, hit.distance - .15f));
			}
			// Quickly push inward when geometry appears; release the clearance slowly so
			// passing a wall or pillar cannot jerk the rear view.
			if (target < cameraClearance)
			{
				cameraClearance = target;
				cameraClearanceVelocity = 0f;
			}
			else cameraClearance = Mathf.Min(target, Mathf.SmoothDamp(cameraClearance, target, ref cameraClearanceVelocity, .2f, Mathf.Infinity, dt));
			cameraEntryAim = Quaternion.Slerp(cameraEntryAim, Quaternion.identity, 1f - Mathf.Exp(-12f * dt));
			ChaseCamera.transform.SetPositionAndRotation(focus + back * cameraClearance, rotation * cameraEntryAim);
		}

		/// <summary>
		/// Each 7.5 units of speed is one gear, clamped to 1..5, e.g. 40 gives 1 + 5 = 6, clamped
		/// to 5.
		/// </summary>
		private static int Gear(float speed) => Mathf.Clamp(1 + Mathf.FloorToInt(speed / 7.5f), 1, 5);

		private void OnGUI()
		{
			if (!IsActive || ViewContext == null || ViewContext.MenuOpen || ViewContext.LocalView == null || config == null) return;
			// No vehicle HUD while a horde is active.
			if (ViewContext.World.Horde.IsValid) return;
			// Styles are built once, inside OnGUI, where GUI.skin is available.
			if (promptStyle == null)
				promptStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = ComicGui.Ink } };
			if (speedStyle == null)
				speedStyle = new GUIStyle(promptStyle) { fontSize = 52, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
			if (smallStyle == null)
				smallStyle = new GUIStyle(promptStyle) { fontSize = 12, normal = { textColor = ComicGui.Ink } };
			if (gearStyle == null)
				gearStyle = new GUIStyle(promptStyle) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = ComicGui.Ink } };
			if (comicDisplayFont != null)
			{
				speedStyle.font = gearStyle.font = comicDisplayFont;
				speedStyle.fontStyle = gearStyle.fontStyle = FontStyle.Normal;
			}

			// Layout uses a 900-pixel-tall virtual screen, e.g. 1080 pixels gives scale 1.2, and
			// the clamp keeps it between 0.75 and 1.4.
			float gameplaySize = Mathf.Clamp(Screen.height / 900f, 0.75f, 1.4f);
			var previousGuiMatrix = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(gameplaySize, gameplaySize, 1)); float screenWidth = Screen.width / gameplaySize, screenHeight = Screen.height / gameplaySize;
			if (driving && LocalGunner)
			{
				ComicGui.Panel(new Rect(screenWidth / 2 - 230, screenHeight - 65, 460, 52), Panel, true);
				string gunnerPrompt = state.GunnerTransferPhase == TransferPhase.Entering ? "CLIMBING INTO GUNNER SEAT…" :
					state.GunnerTransferPhase == TransferPhase.Exiting ? "CLIMBING OUT…" :
					velocity.magnitude <= config.ExitMaxSpeed.AsFloat ? "GUNNER   ·   [ E ] EXIT" : "GUNNER   ·   STOP VEHICLE TO EXIT";
				GUI.Label(new Rect(screenWidth / 2 - 225, screenHeight - 58, 450, 35), gunnerPrompt, promptStyle);
			}
			else if (driving)
			{
				float left = screenWidth - 260f, top = screenHeight - 170f;
				ComicGui.Panel(new Rect(left, top, 230f, 138f), Panel, true);
				Fill(new Rect(left + 2, top + 2, 226, 26), Accent);
				Fill(new Rect(left + 158, top + 40, 55, 35), Accent);
				GUI.Label(new Rect(left + 12, top + 8, 205, 20), $"{DisplayName}  /  RWD", smallStyle);
				GUI.Label(new Rect(left + 12, top + 30, 143, 62),
					Mathf.RoundToInt(Mathf.Abs(state.Speed.AsFloat) * 3.6f).ToString("000"), speedStyle);
				// Shows R as soon as throttle is slightly negative or the car rolls backward
				// faster than 0.5.
				bool reverse = state.Throttle.AsFloat < -.05f || state.Speed.AsFloat < -.5f;
				GUI.Label(new Rect(left + 158, top + 42, 55, 32),
					reverse ? "R" : Gear(Mathf.Abs(state.Speed.AsFloat)).ToString(), gearStyle);
				GUI.Label(new Rect(left + 158, top + 73, 55, 18), "KM/H", smallStyle);
				if (config.SwitchableHeadlights)
					GUI.Label(new Rect(left + 12, top + 87, 205, 18), $"F  HEADLIGHTS {(state.HeadlightsOn ? "ON" : "OFF")}", smallStyle);
				Fill(new Rect(left + 18, top + 108, 194, 4), new Color(.18f, .21f, .25f));
				// Bar fills at 6500 rpm.
				Fill(new Rect(left + 18, top + 108, 194 * rpm / 6500f, 4), Accent);
				string handling = state.Handbraking ? "HANDBRAKE" : "W  ACCELERATE   ·   HOLD S  BRAKE / REVERSE";
				ComicGui.Panel(new Rect(screenWidth / 2 - 326, screenHeight - 92, 652, 82), Panel, true);
				GUI.Label(new Rect(screenWidth / 2 - 250, screenHeight - 56, 500, 25), handling, smallStyle);
				GUI.Label(new Rect(screenWidth / 2 - 320, screenHeight - 34, 640, 20),
					$"A / D  STEER   ·   SPACE  HANDBRAKE{(config.HasWindows ? $"   ·   O  {(state.WindowsOpen ? "CLOSE WINDOWS" : "OPEN WINDOWS")}" : "")}",
					smallStyle);
				string action = state.TransferPhase == TransferPhase.Entering ? "CLIMBING IN…" :
					state.TransferPhase == TransferPhase.Exiting ? "CLIMBING OUT…" :
					velocity.magnitude <= config.ExitMaxSpeed.AsFloat ?
						(config.WalkableInterior ? "[ E ]  LEAVE DRIVER'S SEAT" : "[ E ]  EXIT VEHICLE") : "BRAKE TO EXIT";
				GUI.Label(new Rect(screenWidth / 2 - 250, screenHeight - 87, 500, 28), action, promptStyle);
			}

			if (driving && VerifiedFrame != null && VerifiedFrame.TryGet(EntityRef, out HeistVehicle vehicleState))
			{
				// Hull readout uses the verified frame, like DamageView.
				float integrity = Mathf.Clamp01(vehicleState.Health.AsFloat / config.Damage.MaximumHealth.AsFloat);
				// Red at or below the fire fraction, accent yellow at or below the smoke fraction,
				// green otherwise.
				Color barColour = integrity <= config.Damage.FireHealthFraction.AsFloat ? new Color(.85f, .17f, .08f) :
					integrity <= config.Damage.SmokeHealthFraction.AsFloat ? Accent : new Color(.24f, .6f, .39f);
				float left = screenWidth - 260f, top = screenHeight - 239f;
				ComicGui.Panel(new Rect(left, top, 230f, 60f), Panel, true);
				string label = vehicleState.Health <= 0 ? "WRECKED - EXIT VEHICLE" :
					integrity <= config.Damage.FireHealthFraction.AsFloat ? "ENGINE FIRE - GET OUT" :
					$"HULL  {Mathf.CeilToInt(vehicleState.Health.AsFloat)} / {config.Damage.MaximumHealth.AsInt}";
				GUI.Label(new Rect(left + 9, top + 7, 212, 22), label, smallStyle);
				Fill(new Rect(left + 14, top + 35, 202, 9), new Color(.16f, .16f, .18f));
				Fill(new Rect(left + 14, top + 35, 202 * integrity, 9), barColour);
			}
			// Restores the matrix that was saved before scaling, so later GUI drawing is unscaled.
			GUI.matrix = previousGuiMatrix;
		}

		private static void Fill(Rect rect, Color color)
		{
			// Tints the white texture with the given colour, then puts GUI.color back.
			var previous = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = previous;
		}
	}
}
