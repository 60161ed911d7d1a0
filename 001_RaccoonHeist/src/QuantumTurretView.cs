using System;
using Quantum;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace RaccoonHeist
{
  /// <summary>
  /// Unity runs this component's Awake, LateUpdate and OnGUI after scripts with a lower execution
  /// order value in the same phase.
  /// </summary>
  [DefaultExecutionOrder(420)]
  public sealed class QuantumTurretView : Quantum.QuantumEntityViewComponent<HeistSession>
  {
    /// <summary>
    /// Slot table for tracer trails. Index i holds the bullet entity drawn by trails[i], and
    /// EntityRef.None marks a free slot. It stays parallel with trails and seen.
    /// </summary>
    private readonly EntityRef[] entities = new EntityRef[Capacity];
    private readonly LineRenderer[] trails = new LineRenderer[Capacity];
    /// <summary>
    /// Set for each slot whose bullet was found during the current OnUpdateView. Any slot left
    /// false afterwards is freed and its trail hidden.
    /// </summary>
    private readonly bool[] seen = new bool[Capacity];
    /// <summary>
    /// Backward travel of each of the two barrels in local units. Fired sets it and LateUpdate
    /// decays it exponentially.
    /// </summary>
    private readonly float[] recoil = new float[2];
    private readonly Vector3[] barrelRest = new Vector3[2];
    /// <summary>
    /// Round-robin pools of six voices. Shot voice 0 reuses the ShotAudio binding and the rest are
    /// created in Awake.
    /// </summary>
    private readonly AudioSource[] shotVoices = new AudioSource[6];
    private readonly AudioSource[] impactVoices = new AudioSource[6];
    /// <summary>
    /// World positions where each voice last started. LateUpdate writes them back while the voice
    /// plays, because the voices sit under effectsRoot, which moves with this entity.
    /// </summary>
    private readonly Vector3[] shotPositions = new Vector3[6];
    private readonly Vector3[] impactPositions = new Vector3[6];
    /// <summary>
    /// previousClip is -1 when no clip has been chosen yet. The other two are the next ring index
    /// into each voice pool.
    /// </summary>
    private int previousClip = -1, nextShotVoice, nextImpactVoice;
    /// <summary>
    /// Index into WeaponModels of the model currently shown, or -1 before any selection succeeds.
    /// </summary>
    private int presentedWeapon = -1;
    /// <summary>
    /// Unity frame counts that limit shot and impact sounds to one each per rendered frame.
    /// </summary>
    private int lastShotSoundFrame = -1;
    private int lastImpactSoundFrame = -1;
    /// <summary>
    /// Housing recoil weight from 0 to 1. It is scaled by Feedback.HousingTravel and decays with
    /// the barrel recoil.
    /// </summary>
    private float housingKick;
    /// <summary>
    /// Extra crosshair gap in unscaled GUI pixels. Fired sets it from the weapon feedback, and it
    /// decays at rate 22 per second.
    /// </summary>
    private float reticleKick;
    private ParticleSystem sparks, smoke, flash, casings;
    private Transform effectsRoot;
    private Light muzzleLight, flashlight;
    private BarrelFlashlight flashlightEffect;
    private AudioSource flashlightAudio;
    private Transform muzzleLightAnchor;
    /// <summary>
    /// Time.time at the last shot. UpdateMuzzleLight measures the light's fade from it.
    /// </summary>
    private float muzzleLightStarted;
    private HeistRaccoon player;
    private HeistTurret gun;
    /// <summary>
    /// Maximum number of this entity's bullets that get a tracer at once. Bullets past the 24th get
    /// no trail until a slot frees.
    /// </summary>
    private const int Capacity = 24;
    /// <summary>
    /// pitchRest is the Pitch local position captured in Awake. bob is the smoothed walking offset
    /// added to it.
    /// </summary>
    private Vector3 pitchRest, bob;
    /// <summary>
    /// True only when the view context's local view is bound to this same entity.
    /// </summary>
    private bool IsLocal
    {
      get => ViewContext != null && ViewContext.LocalView != null && ViewContext.LocalView.EntityRef == EntityRef;
    }
    public bool IsPresented
    {
      get => active && visible;
    }
    /// <summary>
    /// active spans OnActivate to OnDeactivate. visible is recomputed in each OnUpdateView from the
    /// vehicle and ride state.
    /// </summary>
    private bool active, visible, skateboarding;
    private QuantumRideView rideView;
    private QuantumVehicleView vehicleView;
    private Vector3 mountRestScale;
    private Renderer[] weaponRenderers;
    private MaterialPropertyBlock hurtProperties;
    /// <summary>
    /// The bone arrays and root bones each Harness skin had in Awake. SetMountedView restores them
    /// when the entity leaves a ride or vehicle.
    /// </summary>
    private Transform[][] walkingHarnessBones;
    private Transform[] walkingHarnessRoots;
    /// <summary>
    /// hitMarker counts down in seconds. bobPhase is in radians. yawLimit, presentedYaw and
    /// yawVelocity are in degrees.
    /// </summary>
    private float hitMarker, bobPhase, yawLimit, presentedYaw, yawVelocity;
    private SkinnedMeshRenderer mountedSkin;
    private Transform pump;
    private Vector3 pumpRest;
    private WeaponReloadVisual reloadVisual;
    private WeaponPurchaseVisual purchaseVisual;
    [Header("Prefab bindings")]
    public Transform BackSocket;
    public Transform Mount;
    public Transform Yaw;
    public Transform Pitch;
    public Transform[] Barrels, Muzzles;
    public WeaponFeedback Feedback;
    public AudioSource ShotAudio;
    public RaccoonRig BodyRig;
    public QuantumRaccoonView PlayerView;
    public SkinnedMeshRenderer[] Harness;
    public Transform EjectionPort;
    public Mesh CasingMesh;
    public Material CasingMaterial;
    [Header("Cosmetic response")]
    [Range(0, 0.015f)]
    public float BobAmount = 0.004f;
    [Range(1, 20)]
    public float BobResponse = 9f;
    [Tooltip("Weapon IDs match the immutable survival arsenal; every model shares the back mount and aim pivot.")]
    public WeaponModel[] WeaponModels;
    [Serializable]
    public sealed class WeaponModel
    {
      public GameObject Root;
      public Transform[] Barrels;
      public Transform[] Muzzles;
      public Transform EjectionPort;
      public WeaponFeedback Feedback;
      [Tooltip("Optional moving fore-end; follows the verified shot cooldown at the comic pose cadence.")]
      public Transform Pump;
      [Range(0, 0.1f)]
      public float PumpTravel = .04f;
    }
    /// <summary>
    /// Requires every prefab binding used later. On any missing one it logs and disables the
    /// component, so Unity stops calling its LateUpdate and OnGUI.
    /// </summary>
    private void Awake()
    {
      if (BackSocket == null || Mount == null || Yaw == null || Pitch == null || Barrels == null || Barrels.Length != 2 || Muzzles == null || Muzzles.Length != 2 || Feedback == null || Feedback.TracerMaterial == null || Feedback.SparkMaterial == null || Feedback.FlashMaterial == null || Feedback.SmokeMaterial == null || ShotAudio == null || EjectionPort == null || CasingMesh == null || CasingMaterial == null || Harness == null || Harness.Length == 0)
      {
        Debug.LogError("QuantumTurretView needs a WeaponFeedback asset, audio source, back socket, barrels/muzzles and casing bindings.", this);
        enabled = false;
        return;
      }
      // The rest poses are captured before SelectWeapon replaces Barrels, so the prefab's own
      // barrels can be restored on the first switch.
      pitchRest = Pitch.localPosition;
      mountRestScale = Mount.localScale;
      weaponRenderers = Mount.GetComponentsInChildren<Renderer>(true);
      // Includes inactive renderers and is handed to the flashlight effect.
      var playerRenderers = GetComponentsInChildren<Renderer>(true);
      walkingHarnessBones = new Transform[Harness.Length][];
      walkingHarnessRoots = new Transform[Harness.Length];
      for (var i = 0; i < Harness.Length; i++)
      {
        // The bones getter returns a copy of the array, so the walking skeleton stays recorded
        // even after the harness is rebound.
        walkingHarnessBones[i] = Harness[i].bones;
        walkingHarnessRoots[i] = Harness[i].rootBone;
        // Makes Unity recompute this skin's matrices for every render, so a harness rebound to
        // ride or vehicle bones is drawn against them.
        Harness[i].forceMatrixRecalculationPerRender = true;
      }
      for (var i = 0; i < 2; i++) barrelRest[i] = Barrels[i].localPosition;
      // presentedWeapon starts at -1, so SelectWeapon(0) always goes ahead here unless model 0
      // fails validation.
      if (WeaponModels != null && WeaponModels.Length > 0)
      {
        purchaseVisual = new WeaponPurchaseVisual(WeaponModels);
        SelectWeapon(0);
      }
      effectsRoot = new GameObject("Turret effects (pooled)").transform;
      effectsRoot.SetParent(transform, false);
      // ShotAudio becomes shot voice 0, so it gets the same settings that CreateVoice gives the
      // pooled voices.
      ShotAudio.Stop();
      ShotAudio.playOnAwake = false;
      ShotAudio.loop = false;
      ShotAudio.dopplerLevel = 0;
      ShotAudio.rolloffMode = AudioRolloffMode.Logarithmic;
      ShotAudio.priority = 80;
      for (var i = 0; i < shotVoices.Length; i++)
      {
        shotVoices[i] = i == 0 ? ShotAudio : CreateVoice("Gunshot voice " + i);
        impactVoices[i] = CreateVoice("Impact voice " + i);
      }
      // Preloads the clip data so the first shot or impact does not wait on loading.
      if (Feedback.ShotClips != null)
        foreach (var clip in Feedback.ShotClips)
          if (clip != null) clip.LoadAudioData();
      if (Feedback.ImpactClip != null) Feedback.ImpactClip.LoadAudioData();
      // Builds one LineRenderer per slot. Point 0 is the tail, which fades to transparent orange,
      // and point 1 is the bullet head at full opacity.
      for (var i = 0; i < Capacity; i++)
      {
        var trail = new GameObject("Bullet trail " + i);
        trail.transform.SetParent(effectsRoot, false);
        var line = trail.AddComponent<LineRenderer>();
        line.sharedMaterial = Feedback.TracerMaterial;
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = .008f;
        line.endWidth = Feedback.TracerWidth;
        line.startColor = new Color(1, .25f, .025f, 0);
        line.endColor = new Color(1, .84f, .4f, 1);
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.enabled = false;
        trails[i] = line;
      }
      // Arguments are name, material, particle cap, start size, lifetime and gravity modifier. The
      // smoke's negative gravity makes it drift upward.
      sparks = CreateParticles("Impact sparks", Feedback.SparkMaterial, 192, .02f, .25f, .7f);
      smoke = CreateParticles("Impact dust and muzzle smoke", Feedback.SmokeMaterial, 128, .09f, .45f, -.05f);
      var vents = CreateParticles(
        "Reload vent vapor (pooled)",
        Feedback.ReloadVaporMaterial != null ? Feedback.ReloadVaporMaterial : Feedback.SmokeMaterial,
        40, .08f, .75f, -.02f);
      reloadVisual = new WeaponReloadVisual(vents);
      // SelectWeapon(0) ran before reloadVisual existed, so its Bind call was skipped. The first
      // binding happens here when a model was selected.
      if (presentedWeapon >= 0)
        reloadVisual.Bind(
          WeaponModels[presentedWeapon].Root.transform,
          Muzzles[0], EjectionPort);
      flash = CreateParticles("Muzzle flash", Feedback.FlashMaterial, 64, .11f, .045f, 0);
      var lightObject = new GameObject("Muzzle glow (pooled)");
      lightObject.transform.SetParent(effectsRoot, false);
      muzzleLight = lightObject.AddComponent<Light>();
      muzzleLight.type = LightType.Point;
      muzzleLight.renderMode = LightRenderMode.ForcePixel;
      muzzleLight.shadows = LightShadows.Hard;
      muzzleLight.shadowCustomResolution = 256;
      muzzleLight.shadowBias = .025f;
      muzzleLight.shadowNormalBias = .08f;
      muzzleLight.shadowNearPlane = .02f;
      // The light starts disabled with zero intensity. Fired turns it on for each shot.
      ClearMuzzleLight();
      // Muzzles already refers to the selected model's muzzles here. Later switches move the light
      // through Attach in SelectWeapon.
      flashlightEffect = new BarrelFlashlight(Muzzles[0], Feedback,
        playerRenderers);
      flashlight = flashlightEffect.Light;
      flashlightAudio = CreateVoice("Flashlight switch");
      flashlightAudio.maxDistance = 12;
      flashlightAudio.minDistance = 1;
      if (Feedback.FlashlightClick != null)
        Feedback.FlashlightClick.LoadAudioData();
      casings = CreateParticles("Spent brass (cosmetic)", CasingMaterial,
        40, .045f, 2.2f, 1);
      var casingMain = casings.main;
      // Needed for the rotation3D values given in EmitParams to take effect.
      casingMain.startRotation3D = true;
      var casingSize = casings.sizeOverLifetime;
      // Turns off the fade and grow curves that CreateParticles set up, so brass keeps full size
      // and opacity for its whole life.
      casingSize.enabled = false;
      var casingColor = casings.colorOverLifetime;
      casingColor.enabled = false;
      var casingRenderer = casings.GetComponent<ParticleSystemRenderer>();
      casingRenderer.renderMode = ParticleSystemRenderMode.Mesh;
      casingRenderer.mesh = CasingMesh;
      casingRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
      casingRenderer.receiveShadows = true;
      // Spin scales linearly with particle speed over the 0 to 3 range, up to 14, 7 and 19 on the
      // x, y and z axes. Brass stops tumbling as it settles.
      var casingSpin = casings.rotationBySpeed;
      casingSpin.enabled = true;
      casingSpin.separateAxes = true;
      casingSpin.range = new Vector2(0, 3);
      casingSpin.x = new ParticleSystem.MinMaxCurve(14,
        AnimationCurve.Linear(0, 0, 1, 1));
      casingSpin.y = new ParticleSystem.MinMaxCurve(7,
        AnimationCurve.Linear(0, 0, 1, 1));
      casingSpin.z = new ParticleSystem.MinMaxCurve(19,
        AnimationCurve.Linear(0, 0, 1, 1));
      // Brass collides with static colliders on every layer (~0). Each hit keeps 35% bounce, loses
      // 48% of speed and 12% of lifetime, and pieces slower than 0.08 are removed.
      var brassCollision = casings.collision;
      brassCollision.enabled = true;
      brassCollision.type = ParticleSystemCollisionType.World;
      brassCollision.mode = ParticleSystemCollisionMode.Collision3D;
      brassCollision.quality = ParticleSystemCollisionQuality.High;
      brassCollision.collidesWith = ~0;
      brassCollision.bounce = .35f;
      brassCollision.dampen = .48f;
      brassCollision.radiusScale = .35f;
      brassCollision.lifetimeLoss = .12f;
      brassCollision.minKillSpeed = .08f;
      brassCollision.maxCollisionShapes = 64;
      // Dynamic colliders are ignored and no force is applied, so brass does not push rigidbodies.
      brassCollision.enableDynamicColliders = false;
      brassCollision.colliderForce = 0;
      brassCollision.sendCollisionMessages = false;
    }
    /// <summary>
    /// Builds a pooled particle system driven only by Emit. Emission and shape are off, start speed
    /// is 0 and velocity comes from EmitParams. World space keeps particles where they were emitted
    /// while the entity moves.
    /// </summary>
    private ParticleSystem CreateParticles(string title, Material material, int count, float size, float lifetime, float gravity)
    {
      var o = new GameObject(title);
      o.transform.SetParent(effectsRoot, false);
      var particles = o.AddComponent<ParticleSystem>();
      // Stops and clears a new system before configuring it, so nothing plays until the first Emit
      // call.
      particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = particles.main;
      main.playOnAwake = false;
      main.loop = false;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.maxParticles = count;
      main.startSpeed = 0;
      main.startSize = size;
      main.startLifetime = lifetime;
      main.gravityModifier = gravity;
      var emission = particles.emission; emission.enabled = false;
      var shape = particles.shape; shape.enabled = false;
      var color = particles.colorOverLifetime; color.enabled = true;
      var gradient = new Gradient();
      // Alpha fades 1 → 0.65 at 30% of life → 0 at the end. The colour stays white, so each
      // particle's start colour shows through.
      gradient.SetKeys(
        new[]
        {
          new GradientColorKey(Color.white, 0),
          new GradientColorKey(Color.white, 1)
        },
        new[]
        {
          new GradientAlphaKey(1, 0), new GradientAlphaKey(.65f, .3f),
          new GradientAlphaKey(0, 1)
        });
      color.color = gradient;
      var sizeOverLifetime = particles.sizeOverLifetime; sizeOverLifetime.enabled = true;
      // Size grows linearly from 0.5 to 1.5 times the start size over the particle's life.
      sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1,
        AnimationCurve.Linear(0, .5f, 1, 1.5f));
      var rendererComponent = particles.GetComponent<ParticleSystemRenderer>();
      rendererComponent.sharedMaterial = material;
      rendererComponent.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      rendererComponent.receiveShadows = false;
      return particles;
    }
    /// <summary>
    /// Called when the entity view binds to a frame. It resets the smoothing and sound-throttle
    /// state and reads the yaw limit. It subscribes three event handlers with this as listener so
    /// OnDeactivate can drop them all at once. It then runs one view update right away.
    /// </summary>
    public override void OnActivate(Quantum.Frame frame)
    {
      // Passes the player index read from the entity's HeistRaccoon component to the flashlight
      // effect.
      flashlightEffect?.BindOwner((int)frame.Get<HeistRaccoon>(EntityRef).Player);
      active = true;
      bob = Vector3.zero;
      bobPhase = 0;
      presentedYaw = yawVelocity = 0;
      lastShotSoundFrame = lastImpactSoundFrame = -1;
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      yawLimit = world.Turret.YawLimit.AsFloat;
      QuantumEvent.Subscribe(this, (EventHeistGunFired e) => Fired(e));
      QuantumEvent.Subscribe(this, (EventHeistBulletImpact e) => Impact(e));
      QuantumEvent.Subscribe(this, (EventHeistFlashlightEnabled e) => FlashlightEnabled(e));
      OnUpdateView();
    }
    /// <summary>
    /// Undoes everything the view drives. Tints, reload and purchase poses, pump, flashlight,
    /// harness bones, mount scale and muzzle light go back to rest, and the body rig's weapon pose
    /// is cleared. Events are unsubscribed, all trail slots freed, particles cleared and sounds
    /// stopped.
    /// </summary>
    public override void OnDeactivate()
    {
      ApplyHurtFlash(0);
      active = false;
      visible = false;
      reloadVisual?.Reset();
      purchaseVisual?.Reset();
      if (pump != null) pump.localPosition = pumpRest;
      ClearFlashlight();
      flashlightEffect?.ClearOwner();
      // Passing nulls rebinds each harness to its walking bones and roots, unless it was already
      // unmounted.
      SetMountedView(null, null);
      Mount.localScale = mountRestScale;
      ClearMuzzleLight();
      if (BodyRig != null) BodyRig.SetWeaponPresentation(false, transform.forward);
      QuantumEvent.UnsubscribeListener(this);
      for (var i = 0; i < Capacity; i++)
      {
        entities[i] = EntityRef.None;
        if (trails[i] != null) trails[i].enabled = false;
      }
      if (sparks != null) sparks.Clear();
      if (smoke != null) smoke.Clear();
      if (flash != null) flash.Clear();
      if (casings != null) casings.Clear();
      if (ShotAudio != null) ShotAudio.Stop();
      recoil[0] = recoil[1] = housingKick = reticleKick = hitMarker = 0;
      StopFeedback();
    }
    /// <summary>
    /// Per-view update. Weapon choice and the pump come from the verified frame, so the shown model
    /// follows confirmed state rather than predictions that may roll back. Mount selection,
    /// visibility, body pose and tracers come from the predicted frame. player and gun are cached
    /// here for LateUpdate, OnGUI and the event handlers.
    /// </summary>
    public override void OnUpdateView()
    {
      var frame = PredictedFrame;
      // Stops when the entity lacks either HeistRaccoon or HeistTurret. Nothing is updated and the
      // cached player and gun keep older values.
      if (!active || frame == null ||
        !frame.TryGet(EntityRef, out player) ||
        !frame.TryGet(EntityRef, out gun)) return;
      var verifiedFrame = VerifiedFrame;
      // With a survivor component, the purchase visual decides which model shows, given the frame
      // number, timestep, purchase time and an alive, free, on-foot flag. Without purchaseVisual
      // or config, the raw Weapon id is used.
      if (verifiedFrame != null &&
          verifiedFrame.TryGet(EntityRef, out HeistSurvivor authoritativeState))
      {
        var config = HeistHordeSystem.Config(verifiedFrame);
        SelectWeapon(purchaseVisual != null && config != null
          ? purchaseVisual.Select(authoritativeState,
              verifiedFrame.Number, verifiedFrame.DeltaTime.AsFloat,
              config.WeaponPurchaseTime.AsFloat,
              authoritativeState.Health > 0 && !player.Caught &&
                !player.Vehicle.IsValid)
          : authoritativeState.Weapon);
      }
      else if (verifiedFrame != null)
      {
        purchaseVisual?.Reset();
        SelectWeapon(3);
      }
      UpdatePump();
      skateboarding = HeistWeapons.IsSkateboarding(frame, player);
      QuantumRideView mountedRide = null;
      // A ride is used only when it exposes a weapon socket and a harness bone list as long as the
      // walking bone list. The harness bones are swapped wholesale, so a different count is
      // skipped and the weapon hides.
      if (skateboarding)
        foreach (var candidate in ViewContext.RideViews)
          if (candidate.EntityRef == player.Ride &&
              candidate.WeaponSocket != null &&
              candidate.WeaponHarnessBones != null &&
              candidate.WeaponHarnessBones.Length ==
                walkingHarnessBones[0].Length)
          {
            mountedRide = candidate;
            break;
          }
      QuantumVehicleView mountedVehicle = null;
      // A vehicle view qualifies only when it has a socket and skin for this occupant and the
      // simulation lists this entity as its Driver or Gunner.
      if (player.Vehicle.IsValid)
        foreach (var candidate in ViewContext.VehicleViews)
          if (candidate.EntityRef == player.Vehicle &&
              candidate.OccupantWeaponSocket(EntityRef) != null &&
              candidate.OccupantSkin(EntityRef) != null &&
              frame.TryGet(candidate.EntityRef, out HeistVehicle vehicle) &&
              (vehicle.Driver == EntityRef || vehicle.Gunner == EntityRef))
          {
            mountedVehicle = candidate;
            break;
          }
      SetMountedView(mountedRide, mountedVehicle);
      // In a vehicle the weapon shows only with a matching vehicle view. On a ride it needs a
      // matching ride view. On foot it always shows.
      visible =
        mountedVehicle != null ||
        (!player.Vehicle.IsValid &&
          (!player.Ride.IsValid || mountedRide != null));
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      yawLimit = (skateboarding
        ? world.Turret.SkateboardYawLimit
        : world.Turret.YawLimit).AsFloat;
      // The body rig holds the weapon pose only on foot, off the skateboard, not caught, with
      // nothing carried and with CombatHold above 0.
      if (BodyRig != null)
        BodyRig.SetWeaponPresentation(
          visible && !player.Vehicle.IsValid && !skateboarding && !player.Caught &&
            !player.CarriedItem.IsValid && gun.CombatHold > 0,
          gun.AimDirection.ToUnityVector3());
      Mount.gameObject.SetActive(visible);
      Array.Clear(seen, 0, Capacity);
      // A quantized GameObject transform interpolates between its last two render
      // states, creating a phantom receding muzzle. Tracers are standalone world
      // line segments, so each live rigid-body can use its own frame state.
      var bullets = frame.Filter<HeistBullet>();
      while (bullets.Next(out var entity, out var bullet))
      {
        // Only this entity's own bullets that were not fired from a vehicle get tracers.
        if (bullet.Owner != EntityRef || bullet.Vehicle.IsValid) continue;
        // Reuses the slot already tracking this bullet, otherwise claims the first free one. When
        // all 24 are taken, the bullet is skipped.
        var slot = -1;
        for (var i = 0; i < Capacity; i++)
          if (entities[i] == entity) { slot = i; break; }
        if (slot < 0)
          for (var i = 0; i < Capacity; i++)
            if (!entities[i].IsValid) { slot = i; entities[i] = entity; break; }
        if (slot < 0) continue;
        seen[slot] = true;
        var currentPosition = bullet.Position.ToUnityVector3();
        var currentVelocity = bullet.Velocity.ToUnityVector3();
        var projectile = HeistWeapons.ProjectileTuning(frame, bullet);
        // Seconds since spawn. For example, Lifetime 2 and Remaining 1.9 give 0.1.
        var age = (projectile.Lifetime - bullet.Remaining).AsFloat;
        // Blends position, velocity and age between the previous and current predicted frames by
        // the interpolation factor. At 0.25 the tracer sits a quarter of the way from the previous
        // state.
        if (PredictedPreviousFrame != null &&
            PredictedPreviousFrame.TryGet(entity, out HeistBullet previousBullet))
        {
          currentPosition = Vector3.Lerp(
            previousBullet.Position.ToUnityVector3(), currentPosition,
            Game.InterpolationFactor);
          currentVelocity = Vector3.Lerp(
            previousBullet.Velocity.ToUnityVector3(), currentVelocity,
            Game.InterpolationFactor);
          age = Mathf.Lerp(
            (projectile.Lifetime - previousBullet.Remaining).AsFloat, age,
            Game.InterpolationFactor);
        }
        // Trail length in seconds, capped at TracerSeconds and shortened for young bullets so the
        // tail does not reach behind the spawn point. With TracerSeconds 0.05 and age 0.02, tail
        // is 0.02.
        var tail = Mathf.Min(
          Feedback.TracerSeconds, Mathf.Max(0, age));
        var gravity = Vector3.down * projectile.Gravity.AsFloat;
        // The tail is back-extrapolated along the ballistic path: p − v·t + ½·g·t². At v = 100
        // forward, t = 0.02 and Gravity 9.8, it sits 2 units behind and about 0.002 below the
        // head.
        trails[slot].SetPosition(
          0,
          currentPosition - currentVelocity * tail +
            gravity * (.5f * tail * tail));
        trails[slot].SetPosition(1, currentPosition);
        trails[slot].endWidth = Feedback.TracerWidth;
        // Age 0 is the spawn frame, so no tracer is drawn until the bullet has moved.
        trails[slot].enabled = Feedback.Tracers && age > 0;
      }
      // Slots whose bullet no longer appears in the predicted frame are freed for reuse.
      for (var i = 0; i < Capacity; i++)
        if (!seen[i]) { trails[i].enabled = false; entities[i] = EntityRef.None; }
    }
    /// <summary>
    /// Switches the shown model. It does nothing for the current id, an out-of-range id or a model
    /// with incomplete bindings. The old barrels and pump go back to rest before the fields are
    /// repointed, because afterwards only the new model's transforms are touched.
    /// </summary>
    private void SelectWeapon(int id)
    {
      if (id == presentedWeapon || WeaponModels == null || id < 0 ||
        id >= WeaponModels.Length) return;
      var model = WeaponModels[id];
      if (model.Root == null || model.Feedback == null || model.Barrels == null ||
        model.Barrels.Length != 2 || model.Muzzles == null ||
        model.Muzzles.Length != 2 || model.EjectionPort == null)
      {
        Debug.LogError("Survival weapon has incomplete model bindings.", this);
        return;
      }
      for (var i = 0; i < 2; i++)
      {
        Barrels[i].localPosition = barrelRest[i];
        recoil[i] = 0;
      }
      if (pump != null) pump.localPosition = pumpRest;
      for (var i = 0; i < WeaponModels.Length; i++)
        WeaponModels[i].Root.SetActive(i == id);
      // These overwrite the inspector bindings, so the prefab-level values only serve until the
      // first successful selection.
      Barrels = model.Barrels;
      Muzzles = model.Muzzles;
      EjectionPort = model.EjectionPort;
      Feedback = model.Feedback;
      pump = model.Pump;
      // Rest pose of the new pump is captured while it is still at rest, since the old pump was
      // reset above.
      if (pump != null) pumpRest = pump.localPosition;
      for (var i = 0; i < 2; i++) barrelRest[i] = Barrels[i].localPosition;
      housingKick = 0;
      presentedWeapon = id;
      // The new model may have a different clip list, so the no-repeat memory is cleared.
      previousClip = -1;
      reloadVisual?.Bind(model.Root.transform, Muzzles[0], EjectionPort);
      ClearMuzzleLight();
      flashlightEffect?.Attach(Muzzles[0]);
    }
    /// <summary>
    /// Animates the fore-end from the verified shot cooldown. It resets to rest each call and moves
    /// only while the cooldown of the presented weapon is above 0. Elapsed time is snapped to
    /// twelfths of a second for a stepped look.
    /// </summary>
    private void UpdatePump()
    {
      if (pump == null) return;
      pump.localPosition = pumpRest;
      var frame = VerifiedFrame;
      if (frame == null || player.Caught || player.Vehicle.IsValid ||
        !frame.TryGet(EntityRef, out HeistSurvivor survivor) ||
        survivor.Weapon != presentedWeapon ||
        !frame.TryGet(EntityRef, out HeistTurret currentGun) ||
        currentGun.Cooldown <= 0) return;
      var definition = HeistHordeSystem.Config(frame)?.Weapon(presentedWeapon);
      if (definition == null || definition.ShotInterval <= 0) return;
      var interval = definition.ShotInterval.AsFloat;
      var elapsed = Mathf.Max(0, interval - currentGun.Cooldown.AsFloat);
      // With interval 0.5 and cooldown 0.3, elapsed is 0.2, Floor(2.4) is 2 and phase is 2 / 6 ≈
      // 0.333.
      var phase = Mathf.Clamp01(Mathf.Floor(elapsed * 12) / (12 * interval));
      // The pump rises from 14% to 50% of the cycle, holds, then returns from 58% to 91%. At phase
      // 0.333, InverseLerp gives 0.536 and SmoothStep gives about 0.554 of PumpTravel.
      var raise = phase < .52f
        ? Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.14f, .5f, phase))
        : 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.58f, .91f, phase));
      pump.localPosition = pumpRest -
        Vector3.forward * (WeaponModels[presentedWeapon].PumpTravel * raise);
    }
    /// <summary>
    /// Feeds verified reload state to the reload visual each LateUpdate. It resets that visual
    /// whenever the shown model differs from the survivor's weapon, or the survivor is dead,
    /// caught, in a vehicle or has no reload time.
    /// </summary>
    private void UpdateReload()
    {
      if (reloadVisual == null) return;
      var frame = VerifiedFrame;
      if (frame == null ||
        !frame.TryGet(EntityRef, out HeistSurvivor currentSurvivor) ||
        currentSurvivor.Weapon != presentedWeapon ||
        currentSurvivor.Health <= 0 || player.Caught ||
        player.Vehicle.IsValid)
      {
        reloadVisual.Reset();
        return;
      }
      var definition = HeistHordeSystem.Config(frame)?.Weapon(presentedWeapon);
      if (definition == null || definition.ReloadTime <= 0)
      {
        reloadVisual.Reset();
        return;
      }
      reloadVisual.SetState(
        currentSurvivor.Reload > 0,
        1 - (currentSurvivor.Reload / definition.ReloadTime).AsFloat,
        definition.ReloadTime.AsFloat,
        currentSurvivor.Magazine == definition.Magazine,
        active && visible, Feedback,
        UnityEngine.Time.deltaTime);
    }
    /// <summary>
    /// Rebinds every harness skin to the mount's skeleton. The early return skips reassigning bones
    /// when the ride, vehicle and skin are unchanged. A vehicle supplies both its occupant skin's
    /// bones and root. A ride supplies its harness bones with the rider skin's root. Unmounted
    /// restores the walking arrays.
    /// </summary>
    private void SetMountedView(QuantumRideView nextRide, QuantumVehicleView nextVehicle)
    {
      var nextSkin = nextVehicle != null
        ? nextVehicle.OccupantSkin(EntityRef)
        : nextRide != null ? nextRide.RiderSkin : null;
      if (rideView == nextRide && vehicleView == nextVehicle &&
        mountedSkin == nextSkin) return;
      flashlightEffect?.SetMountedOwner(nextSkin);
      mountedSkin = nextSkin;
      rideView = nextRide;
      vehicleView = nextVehicle;
      var bones = nextVehicle != null ? nextSkin.bones
        : nextRide != null ? nextRide.WeaponHarnessBones : null;
      for (var i = 0; i < Harness.Length; i++)
      {
        Harness[i].bones = bones ?? walkingHarnessBones[i];
        Harness[i].rootBone = nextSkin != null ? nextSkin.rootBone : walkingHarnessRoots[i];
      }
    }
    /// <summary>
    /// Applies one damage-flash amount to the weapon renderers and harness skins through one shared
    /// property block.
    /// </summary>
    private void ApplyHurtFlash(float amount)
    {
      if (weaponRenderers != null)
        foreach (var renderer in weaponRenderers) QuantumRaccoonView.ApplyDamageFlash(renderer, amount, ref hurtProperties);
      if (Harness != null)
        foreach (var renderer in Harness) QuantumRaccoonView.ApplyDamageFlash(renderer, amount, ref hurtProperties);
    }
    /// <summary>
    /// Shows a melee hit. Only the local player's view sets a hit marker, lengthened 1.3 times on a
    /// kill. It emits five dust puffs whose size and life grow with the index, up to 0.13 size and
    /// 0.26 seconds for the last.
    /// </summary>
    public void PresentMeleeContact(Vector3 position, bool killed)
    {
      if (!active) return;
      if (IsLocal) hitMarker = Feedback.HitMarkerDuration * (killed ? 1.3f : 1);
      if (!Feedback.ImpactParticles || smoke == null) return;
      for (var i = 0; i < 5; i++)
      {
        smoke.Emit(new ParticleSystem.EmitParams
        {
          position = position,
          velocity = Vector3.up * .22f + UnityEngine.Random.insideUnitSphere * .45f,
          startColor = new Color(.8f, .82f, .77f, .65f),
          startSize = .07f + i * .015f,
          startLifetime = .16f + i * .025f
        }, 1);
      }
    }
    /// <summary>
    /// Per-frame presentation after the view update. The flashlight is hidden first and shown again
    /// only at the end, so any early return leaves it off. Audio is pinned before the visibility
    /// check, so sounds still hold their positions while hidden.
    /// </summary>
    private void LateUpdate()
    {
      ApplyHurtFlash(PlayerView != null ? PlayerView.DamageFlash : 0);
      flashlightEffect?.Hide();
      foreach (var r in weaponRenderers) r.enabled = active && visible;
      foreach (var r in Harness) r.enabled = active && visible;
      for (var i = 0; i < shotVoices.Length; i++)
        if (shotVoices[i] != null && shotVoices[i].isPlaying)
          shotVoices[i].transform.position = shotPositions[i];
      for (var i = 0; i < impactVoices.Length; i++)
        if (impactVoices[i] != null && impactVoices[i].isPlaying)
          impactVoices[i].transform.position = impactPositions[i];
      // Hidden or inactive views drop the reload, purchase, muzzle light, reticle and yaw state,
      // so nothing resumes mid-motion when they reappear.
      if (!active || !visible)
      {
        reloadVisual?.Reset();
        purchaseVisual?.Reset();
        ClearMuzzleLight();
        reticleKick = hitMarker = yawVelocity = presentedYaw = 0;
        return;
      }

      // The mount follows the vehicle occupant socket, then the ride socket, then the back socket.
      var socket = vehicleView != null ? vehicleView.OccupantWeaponSocket(EntityRef)
        : rideView != null ? rideView.WeaponSocket : BackSocket;
      Mount.SetPositionAndRotation(socket.position, socket.rotation);
      // In a vehicle the weapon is scaled by the socket's world scale relative to the back socket.
      // Lossy x 0.5 against 1 halves it. The 0.0001 floor avoids dividing by zero.
      Mount.localScale = vehicleView != null
        ? mountRestScale * (socket.lossyScale.x / Mathf.Max(0.0001f, BackSocket.lossyScale.x))
        : mountRestScale;
      // In a vehicle the weapon is parked. Aim, recoil, bob and reticle effects are zeroed every
      // frame and the rest of the method is skipped.
      if (vehicleView != null)
      {
        reloadVisual?.Reset();
        Yaw.localRotation = Pitch.localRotation = Quaternion.identity;
        yawVelocity = presentedYaw = 0;
        Pitch.localPosition = pitchRest;
        bob = Vector3.zero;
        housingKick = reticleKick = hitMarker = 0;
        for (var i = 0; i < 2; i++)
        {
          Barrels[i].localPosition = barrelRest[i];
          recoil[i] = 0;
        }
        ClearMuzzleLight();
        return;
      }
      UpdateReload();
      var speed = new Vector2(
        player.Velocity.X.AsFloat, player.Velocity.Z.AsFloat).magnitude;
      // The phase advances 7 radians per unit of horizontal distance and wraps to [0, 2π).
      bobPhase = Mathf.Repeat(bobPhase + speed * UnityEngine.Time.deltaTime * 7, Mathf.PI * 2);
      // With animation-driven movement the bob follows the simulated gait phase, scaled by 2π.
      // Otherwise it uses the locally advanced phase.
      var gaitPhase = PredictedFrame.RuntimeConfig.AnimationDrivenMovement
        ? player.GaitPhase.AsFloat * Mathf.PI * 2
        : bobPhase;
      // Sideways sway runs once per cycle at 0.3 scale and vertical bob twice per cycle. Amplitude
      // reaches full at speed 2 or more, so speed 1 gives half.
      var targetBob = new Vector3(Mathf.Sin(gaitPhase) * .3f,
        Mathf.Sin(gaitPhase * 2), 0) * BobAmount *
        Mathf.Clamp01(speed / 2);
      // Frame-rate independent smoothing. At BobResponse 9 and 60 fps it moves about 14% of the
      // way toward the target each frame.
      bob = Vector3.Lerp(bob, targetBob,
        1 - Mathf.Exp(-BobResponse * UnityEngine.Time.deltaTime));
      var aim = gun.AimDirection.ToUnityVector3();
      // A near-zero aim direction falls back to the entity's forward.
      if (aim.sqrMagnitude < .1f) aim = transform.forward;
      var planarAim = Vector3.ProjectOnPlane(aim, Vector3.up);
      var planarForward = Vector3.ProjectOnPlane(
        transform.forward, Vector3.up).normalized;
      // Target yaw is the signed horizontal angle from body forward to aim, limited to ±yawLimit
      // degrees.
      var desiredYaw = Mathf.Clamp(
        Vector3.SignedAngle(planarForward, planarAim, Vector3.up),
        -yawLimit, yawLimit);
      // The yaw settles faster while CombatHold is above 0. It is capped at 720 degrees per second
      // in both modes.
      var yawTime = gun.CombatHold > 0 ? .045f : .16f;
      // A limit of 180 or more means free rotation, so angle-aware damping turns the short way
      // across ±180. Smaller limits damp linearly and clamp.
      presentedYaw = yawLimit >= 180
        ? Mathf.SmoothDampAngle(
          presentedYaw, desiredYaw, ref yawVelocity, yawTime, 720,
          UnityEngine.Time.deltaTime)
        : Mathf.SmoothDamp(
          presentedYaw, desiredYaw, ref yawVelocity, yawTime, 720,
          UnityEngine.Time.deltaTime);
      presentedYaw = yawLimit >= 180
        ? Mathf.DeltaAngle(0, presentedYaw)
        : Mathf.Clamp(presentedYaw, -yawLimit, yawLimit);
      Yaw.rotation = Quaternion.LookRotation(
        Quaternion.AngleAxis(presentedYaw, Vector3.up) * planarForward,
        Vector3.up);
      // The reload pose blends the yaw toward Feedback.ReloadYaw, and below the elevation toward
      // ReloadElevation, by the reload visual's pose weight.
      var reloadWeight = reloadVisual != null
        ? reloadVisual.PoseWeight : 0f;
      if (reloadWeight > 0)
        Yaw.rotation = Quaternion.Slerp(
          Yaw.rotation,
          Quaternion.LookRotation(
            Quaternion.AngleAxis(
              Feedback.ReloadYaw, Vector3.up) * planarForward,
            Vector3.up),
          reloadWeight);
      // Shared recoil decay. After RecoilRecovery seconds about e^-3 ≈ 5% of the kick remains. The
      // 0.025 floor keeps a zero setting from dividing by zero.
      var decay = Mathf.Exp(-3 * UnityEngine.Time.deltaTime / Mathf.Max(.025f, Feedback.RecoilRecovery));
      // The housing offset is applied before decaying, so a kick set by Fired shows at full
      // strength on its first frame.
      Pitch.localPosition = pitchRest + bob -
        Vector3.forward * (Feedback.HousingTravel * housingKick);
      housingKick *= decay;
      // Elevation aims from the pitch pivot at the simulated aim point. Within 0.1 units of the
      // pivot, the aim direction is used instead.
      var elevationTarget = gun.AimPoint.ToUnityVector3() - Pitch.position;
      if (elevationTarget.sqrMagnitude <= .01f) elevationTarget = aim;
      // Angle above the horizontal plane. Rise 1 over horizontal 1 gives 45°, applied as −45°
      // about X to tilt up, with the range clamped to ±85°.
      var elevation = Mathf.Atan2(
        elevationTarget.y,
        new Vector2(elevationTarget.x, elevationTarget.z).magnitude) *
        Mathf.Rad2Deg;
      Pitch.localRotation = Quaternion.Euler(
        -Mathf.Clamp(elevation, -85, 85), 0, 0);
      if (reloadWeight > 0)
        Pitch.localRotation = Quaternion.Slerp(
          Pitch.localRotation,
          Quaternion.Euler(-Feedback.ReloadElevation, 0, 0),
          reloadWeight);
      for (var i = 0; i < 2; i++)
      {
        Barrels[i].localPosition = barrelRest[i] - Vector3.forward * recoil[i];
        recoil[i] *= decay;
      }
      reloadVisual?.Present(Feedback, UnityEngine.Time.deltaTime);
      purchaseVisual?.Present();
      // The hit marker counts down in seconds. The reticle kick decays at rate 22 per second.
      hitMarker = Mathf.Max(0, hitMarker - UnityEngine.Time.deltaTime);
      reticleKick *= Mathf.Exp(-22 * UnityEngine.Time.deltaTime);
      UpdateMuzzleLight();
      // The flashlight shows only while the simulation has it on and the entity is free, not
      // reloading and not in a purchase. A line cast from the pitch pivot to the light, ignoring
      // Unity's Ignore Raycast and UI layers and triggers, must find nothing between them.
      if (flashlight != null && gun.FlashlightActive && !player.Caught &&
        (reloadVisual == null || !reloadVisual.IsReloading) &&
        (purchaseVisual == null || !purchaseVisual.Active))
      {
        var blocked = UnityEngine.Physics.Linecast(
          Pitch.position, flashlight.transform.position,
          ~((1 << 2) | (1 << 5)), QueryTriggerInteraction.Ignore);
        if (!blocked) flashlightEffect.Show(Feedback);
      }
    }
    private void ClearFlashlight()
    {
      flashlightEffect?.Hide();
      if (flashlightAudio != null) flashlightAudio.Stop();
    }
    /// <summary>
    /// Plays the switch click only for this entity in this game while it is visible, on foot and
    /// free. The local player hears it with the feedback's local spatial blend; others hear it
    /// fully 3D.
    /// </summary>
    private void FlashlightEnabled(EventHeistFlashlightEnabled e)
    {
      if (!active || !isActiveAndEnabled || e.Game != Game ||
        e.Owner != EntityRef || !visible || player.Vehicle.IsValid ||
        player.Caught || Feedback.FlashlightClick == null) return;
      flashlightAudio.transform.position = Muzzles[0].position;
      flashlightAudio.outputAudioMixerGroup = Feedback.Mixer;
      flashlightAudio.spatialBlend = IsLocal
        ? Feedback.LocalSpatialBlend : 1;
      flashlightAudio.PlayOneShot(Feedback.FlashlightClick,
        Feedback.FlashlightClickVolume);
    }
    /// <summary>
    /// Detaching the anchor also stops UpdateMuzzleLight from moving the light before the next
    /// shot.
    /// </summary>
    private void ClearMuzzleLight()
    {
      muzzleLightAnchor = null;
      if (muzzleLight == null) return;
      muzzleLight.intensity = 0;
      muzzleLight.enabled = false;
    }
    /// <summary>
    /// Component disable drops the poses, lights and sounds that LateUpdate would otherwise have
    /// reset.
    /// </summary>
    private void OnDisable()
    {
      reloadVisual?.Reset();
      purchaseVisual?.Reset();
      ClearMuzzleLight();
      ClearFlashlight();
      StopFeedback();
    }
    private void OnDestroy() => flashlightEffect?.Dispose();
    private void StopFeedback()
    {
      foreach (var voice in shotVoices)
        if (voice != null) voice.Stop();
      foreach (var voice in impactVoices)
        if (voice != null) voice.Stop();
    }
    /// <summary>
    /// Each pooled voice is a one-shot 2D/3D source with no Doppler, logarithmic rolloff and the
    /// same priority as ShotAudio.
    /// </summary>
    private AudioSource CreateVoice(string name)
    {
      var holder = new GameObject(name);
      holder.transform.SetParent(effectsRoot, false);
      var voice = holder.AddComponent<AudioSource>();
      voice.playOnAwake = false;
      voice.loop = false;
      voice.dopplerLevel = 0;
      voice.rolloffMode = AudioRolloffMode.Logarithmic;
      voice.priority = 80;
      return voice;
    }
    /// <summary>
    /// Plays a clip on the next voice in the ring, cutting off whatever that voice was playing.
    /// With six voices, the seventh sound steals the first voice. Mixer, distance and volume
    /// variation come from the currently presented Feedback.
    /// </summary>
    private void PlaySound(
      AudioSource[] voices, Vector3[] positions, ref int next,
      AudioClip clip, Vector3 position,
      float volume, Vector2 pitchRange, bool localShot)
    {
      if (clip == null || volume <= 0) return;
      var voice = voices[next];
      positions[next] = position;
      next = (next + 1) % voices.Length;
      voice.Stop();
      voice.transform.position = position;
      voice.clip = clip;
      voice.outputAudioMixerGroup = Feedback.Mixer;
      voice.spatialBlend = localShot ? Feedback.LocalSpatialBlend : 1;
      voice.minDistance = Feedback.MinDistance;
      voice.maxDistance = Feedback.MaxDistance;
      voice.pitch = UnityEngine.Random.Range(pitchRange.x, pitchRange.y);
      // Random attenuation. Volume 0.8 with variation 0.2 gives 0.64 to 0.8, clamped to 1 at most.
      voice.volume = Mathf.Clamp01(volume *
        UnityEngine.Random.Range(1 - Feedback.VolumeVariation, 1));
      voice.Play();
    }
    /// <summary>
    /// Picks a random shot clip but avoids repeating the last one. With 3 clips, previous 1 and a
    /// roll of 1, it steps to 2.
    /// </summary>
    private AudioClip ChooseShotClip(WeaponFeedback feedback)
    {
      var clips = feedback.ShotClips;
      if (clips == null || clips.Length == 0) return null;
      var next = UnityEngine.Random.Range(0, clips.Length);
      if (clips.Length > 1 && next == previousClip) next = (next + 1) % clips.Length;
      previousClip = next;
      return clips[next];
    }
    /// <summary>
    /// Fades the shot light. It holds full intensity for the first 35% of LightDuration, then falls
    /// off quadratically to 0. At fade 0.675 the curve is 0.5 and intensity is a quarter. It
    /// follows the muzzle when anchored.
    /// </summary>
    private void UpdateMuzzleLight()
    {
      if (muzzleLight == null || !muzzleLight.enabled) return;
      var fade = (UnityEngine.Time.time - muzzleLightStarted) / Mathf.Max(.03f, Feedback.LightDuration);
      if (fade >= 1 || !Feedback.MuzzleLight) { ClearMuzzleLight(); return; }
      if (muzzleLightAnchor != null)
        muzzleLight.transform.position = muzzleLightAnchor.position +
          muzzleLightAnchor.forward * .025f;
      var curve = 1 - Mathf.Clamp01((fade - .35f) / .65f);
      muzzleLight.intensity = Feedback.LightIntensity * curve * curve;
    }
    /// <summary>
    /// Reacts to this entity's own fire events outside vehicles. Recoil, body and camera reactions
    /// and brass apply only when the event's weapon is the one visibly presented on foot. Flash,
    /// smoke and sound use the fired weapon's feedback.
    /// </summary>
    private void Fired(EventHeistGunFired e)
    {
      if (!active || !isActiveAndEnabled || e.Game != Game || e.Owner != EntityRef || e.Vehicle.IsValid) return;
      var feedback = e.Weapon >= 0 && WeaponModels != null &&
        e.Weapon < WeaponModels.Length ? WeaponModels[e.Weapon].Feedback : Feedback;
      // A negative weapon id in the event counts as the presented weapon.
      var currentWeapon = visible && !player.Vehicle.IsValid &&
        (e.Weapon < 0 || e.Weapon == presentedWeapon);
      // Two-barrel weapons alternate by shot parity: sequence 1 uses barrel 0 and sequence 2 uses
      // barrel 1. Weapon 3 and negative ids always use barrel 0.
      var mechanismIndex = e.Weapon != 3 && e.Weapon >= 0
        ? (e.Sequence - 1) & 1 : 0;
      if (currentWeapon)
      {
        recoil[mechanismIndex] = feedback.MechanicalRecoil
          ? feedback.BarrelTravel : 0;
        housingKick = feedback.MechanicalRecoil ? 1 : 0;
      }
      // The reticle kicks even when the fired weapon is not the presented one.
      reticleKick = feedback.ReticleKick;
      var shotDirection = e.Direction.ToUnityVector3();
      // On a ride with a skate rig, that rig takes the body recoil instead of the raccoon rig.
      if (currentWeapon && rideView != null && rideView.SkateRig != null)
        rideView.SkateRig.ReactToWeaponShot(shotDirection,
          feedback.BodyRecoil);
      else if (BodyRig != null && currentWeapon)
        BodyRig.ReactToWeaponShot(shotDirection, feedback.BodyRecoil);
      // Only the local player's camera reacts and only their controller rumbles.
      if (IsLocal && currentWeapon)
      {
        ViewContext.LocalView.FollowCamera.ReactToShot(feedback, e.Sequence);
        if (feedback.ControllerRumble)
          ViewContext.PulseController(
            HeistControllerHaptics.Channel.Shot,
            feedback.LowRumble, feedback.HighRumble,
            feedback.RumbleDuration);
      }
      // Brass leaves the ejection port to the right, upward and slightly backward, plus the
      // player's velocity so it keeps pace with a moving shooter.
      if (currentWeapon && feedback.EjectCasings)
        casings.Emit(new ParticleSystem.EmitParams
        {
          position = EjectionPort.position,
          velocity = EjectionPort.right * UnityEngine.Random.Range(1.4f, 1.9f) +
            EjectionPort.up * UnityEngine.Random.Range(1.2f, 1.7f) -
            EjectionPort.forward * UnityEngine.Random.Range(0.25f, 0.6f) +
            player.Velocity.ToUnityVector3(),
          rotation3D = UnityEngine.Random.rotationUniform.eulerAngles,
          startSize = UnityEngine.Random.Range(0.042f, 0.048f),
          startLifetime = UnityEngine.Random.Range(1.8f, 2.4f),
          startColor = Color.white
        }, 1);
      // The flash is snapped onto the model's muzzle only when a verified bullet with this shot
      // sequence exists and the muzzle lies within 0.3 units (0.09 squared) of the simulated
      // origin. Otherwise effects stay at the simulated position.
      var origin = e.Position.ToUnityVector3();
      var owningBulletPresented = false;
      var verifiedFrame = VerifiedFrame;
      if (verifiedFrame != null)
      {
        var bullets = verifiedFrame.Filter<HeistBullet>();
        while (bullets.Next(out _, out var bullet))
          if (bullet.Owner == EntityRef &&
              bullet.ShotSequence == e.Sequence)
          {
            owningBulletPresented = true;
            break;
          }
      }
      var anchoredToMuzzle = owningBulletPresented &&
        currentWeapon &&
        (Muzzles[mechanismIndex].position - origin).sqrMagnitude < .09f;
      if (anchoredToMuzzle) origin = Muzzles[mechanismIndex].position;
      // An unanchored light stays where the shot happened. An anchored one tracks the muzzle in
      // UpdateMuzzleLight.
      if (currentWeapon && feedback.MuzzleLight)
      {
        muzzleLightAnchor = anchoredToMuzzle ? Muzzles[mechanismIndex] : null;
        muzzleLight.transform.position = origin + shotDirection * .025f;
        muzzleLight.color = feedback.LightColor;
        muzzleLight.range = feedback.LightRange;
        muzzleLight.intensity = feedback.LightIntensity;
        muzzleLightStarted = UnityEngine.Time.time;
        muzzleLight.enabled = true;
      }
      // Emits two flash particles: a main flash at the origin and a smaller, shorter, faster
      // streak 0.065 units ahead.
      if (feedback.MuzzleFlash)
      {
        flash.Emit(new ParticleSystem.EmitParams
        {
          position = origin,
          velocity = shotDirection * .4f,
          startColor = feedback.FlashColor,
          startSize = feedback.FlashSize,
          startLifetime = feedback.FlashDuration
        }, 1);
        flash.Emit(new ParticleSystem.EmitParams
        {
          position = origin + shotDirection * .065f,
          velocity = shotDirection * 2.4f,
          startColor = new Color(1, .97f, .78f, 1),
          startSize = feedback.FlashSize * .45f,
          startLifetime = feedback.FlashDuration * .65f
        }, 1);
      }
      if (feedback.MuzzleSmoke)
        smoke.Emit(new ParticleSystem.EmitParams
        {
          position = origin,
          velocity = shotDirection * .4f + Vector3.up * .28f,
          startColor = new Color(.5f, .46f, .38f, .32f),
          startSize = .085f,
          startLifetime = .30f
        }, 1);
      // Several fire events in one rendered frame produce a single shot sound.
      if (feedback.ShotSound && lastShotSoundFrame != UnityEngine.Time.frameCount)
      {
        lastShotSoundFrame = UnityEngine.Time.frameCount;
        PlaySound(shotVoices, shotPositions, ref nextShotVoice,
          ChooseShotClip(feedback),
          origin, feedback.ShotVolume, feedback.ShotPitch, IsLocal);
      }
    }
    /// <summary>
    /// Reacts to this entity's bullet impacts. Effects start 0.012 units off the surface along the
    /// normal, and a degenerate normal falls back to up. Counts, colours and sounds come from the
    /// presented Feedback.
    /// </summary>
    private void Impact(EventHeistBulletImpact e)
    {
      if (!active || !isActiveAndEnabled || e.Game != Game || e.Owner != EntityRef || e.Vehicle.IsValid) return;
      var normal = e.Normal.ToUnityVector3();
      if (normal.sqrMagnitude < .1f) normal = Vector3.up;
      var position = e.Position.ToUnityVector3() + normal * .012f;
      for (var i = 0; i < (Feedback.ImpactParticles ? Feedback.SparkCount : 0); i++)
      {
        var direction = UnityEngine.Random.insideUnitSphere;
        // Flips directions into the hemisphere facing away from the surface, so sparks leave the
        // hit side.
        if (Vector3.Dot(direction, normal) < 0) direction = -direction;
        sparks.Emit(new ParticleSystem.EmitParams
        {
          position = position,
          velocity = normal * UnityEngine.Random.Range(1.2f, 3) + direction * 3,
          startColor = Feedback.ImpactColor,
          startSize = Feedback.SparkSize * UnityEngine.Random.Range(.6f, 1.2f),
          startLifetime = UnityEngine.Random.Range(.16f, .35f)
        }, 1);
      }
      for (var i = 0; i < (Feedback.ImpactParticles ? Feedback.DustCount : 0); i++)
        smoke.Emit(new ParticleSystem.EmitParams
        {
          position = position,
          velocity = normal * .3f + UnityEngine.Random.insideUnitSphere * .25f,
          startColor = new Color(.49f, .43f, .34f, .55f),
          startSize = Feedback.DustSize * UnityEngine.Random.Range(.65f, 1.2f),
          startLifetime = .4f
        }, 1);
      // Several impacts in one rendered frame produce a single impact sound.
      if (Feedback.ImpactSound && lastImpactSoundFrame != UnityEngine.Time.frameCount)
      {
        lastImpactSoundFrame = UnityEngine.Time.frameCount;
        PlaySound(impactVoices, impactPositions, ref nextImpactVoice, Feedback.ImpactClip,
          position, Feedback.ImpactVolume, Feedback.ImpactPitch, false);
      }
      // Dynamic hits refresh the hit marker for any view. OnGUI draws it only for the local
      // player.
      if (e.Dynamic && Feedback.HitMarker) hitMarker = Feedback.HitMarkerDuration;
    }
    /// <summary>
    /// Draws the crosshair for the local player on foot while gameplay input is active and no menu
    /// is open. Sizes scale with screen height against 1080, so 1440 gives 1.33, clamped to 0.75–2.
    /// </summary>
    private void OnGUI()
    {
      if (!active || !visible || player.Vehicle.IsValid || ViewContext == null || ViewContext.MenuOpen || ViewContext.LocalView == null || ViewContext.LocalView.EntityRef != EntityRef || !ViewContext.LocalView.Input.GameplayActive) return;
      var oldColor = GUI.color;
      var camera = ViewContext.LocalView.FollowCamera;
      var uiScale = Mathf.Clamp(Screen.height / 1080f, .75f, 2);
      var center = camera.AimScreenPosition;
      var cx = center.x;
      var cy = center.y;
      var aim = camera.GetComponent<Camera>()
        .WorldToScreenPoint(gun.AimPoint.ToUnityVector3());
      // GUI coordinates run top-down, so the projected y is flipped before taking the offset from
      // the aim centre.
      var aimPoint = new Vector2(aim.x - cx,
        Screen.height - aim.y - cy);
      // The crosshair turns orange when the aim point is behind the camera or more than 24 scaled
      // pixels from the centre.
      var aimOffCenter = aim.z <= 0 ||
        aimPoint.sqrMagnitude > 24f * 24f * uiScale * uiScale;
      GUI.color = hitMarker > 0 ? new Color(1, .73f, .2f, .95f)
        : aimOffCenter ? new Color(1, .64f, .2f, .85f)
        : new Color(1, 1, 1, .85f);
      // The gap narrows from 6 to 3 pixels as the camera aim blend rises, widens by the reticle
      // kick, and then scales. Four 5×2 ticks are drawn around it.
      var gap = (Mathf.Lerp(6, 3, camera.AimBlend) + reticleKick) * uiScale;
      GUI.DrawTexture(new Rect(cx - gap - 5, cy - 1, 5, 2), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(cx + gap, cy - 1, 5, 2), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(cx - 1, cy - gap - 5, 2, 5), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(cx - 1, cy + gap, 2, 5), Texture2D.whiteTexture);
      // The hit marker is drawn as the same cross rotated 45°. Alpha fades out over its last 0.05
      // seconds and spread shrinks from 14 to 10 scaled pixels as it expires. GUI.matrix is
      // restored because RotateAroundPivot changes it.
      if (hitMarker > 0 && Feedback.HitMarker)
      {
        var matrix = GUI.matrix;
        GUI.color = new Color(1, .78f, .3f, Mathf.Clamp01(hitMarker / .05f));
        GUIUtility.RotateAroundPivot(45, new Vector2(cx, cy));
        var spread = (10 + 4 * hitMarker / Mathf.Max(.05f, Feedback.HitMarkerDuration)) * uiScale;
        GUI.DrawTexture(new Rect(cx - spread - 6 * uiScale, cy - uiScale, 6 * uiScale, 2 * uiScale), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx + spread, cy - uiScale, 6 * uiScale, 2 * uiScale), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx - uiScale, cy - spread - 6 * uiScale, 2 * uiScale, 6 * uiScale), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx - uiScale, cy + spread, 2 * uiScale, 6 * uiScale), Texture2D.whiteTexture);
        GUI.matrix = matrix;
      }
      GUI.color = oldColor;
    }
  }
}
