/*
 * Presents one Quantum ride entity and whoever is riding it. OnUpdateView reads the predicted
 * frame's HeistRide into cached fields and shows or hides the rider mesh. When the rider entity
 * changes, it reapplies that player's appearance, resets the rigs and finds the rider's own view
 * for its damage flash. Landing sounds come only from the verified frame, when its landing
 * sequence advances. LateUpdate then turns the cached state into audio, tilt, wheel and deck
 * poses, and feeds interpolated timing to whichever native rig exists. Awake must succeed first,
 * because it captures the rest rotations that every later pose is built on.
 */
namespace RaccoonHeist
{
  using Quantum;
  using UnityEngine;

  /// <summary>Presents a synchronized heist ride and passenger through Quantum's view lifecycle.</summary>
  [DefaultExecutionOrder(260)]
  public sealed unsafe class QuantumRideView : QuantumEntityViewComponent<HeistSession>
  {
    public HeistRideConfig Config;
    public Transform VisualRoot, Deck, Handlebar;
    public GameObject RiderRoot;
    public SkinnedMeshRenderer RiderSkin;
    [Tooltip("Original ride motion references: ride, push, left, right, jump, trick, brake. Native rigs supply the displayed pose.")]
    public AnimationClip[] Clips;
    public Transform[] Wheels;
    public AudioSource RollingAudio;
    public AudioSource LandingAudio;
    public AudioClip LandingClip;
    public RaccoonPoseCadence PoseCadence;
    public RaccoonSkateRig SkateRig;

    [Header("Skateboard weapon attachment")]
    public Transform WeaponSocket;
    [Tooltip("Rider bones in the walking harness mesh's bind-pose order. Used only by the occupying player's weapon view.")]
    public Transform[] WeaponHarnessBones;
    public RaccoonScooterRig ScooterRig;
    public SkateRoadContact RoadContact;
    public SkateRollingAudio SkateAudio;
    public Transform LeftFootTarget, RightFootTarget, LeftGrip, RightGrip;
    public Transform[] Tail;

    [Header("Ramp presentation")]
    [Tooltip("Maximum support tilt change in degrees per second. The complete rider and ride share this frame.")]
    [Range(90.0f, 360.0f)]
    public float GroundTiltRate = 180.0f;
    [Range(45.0f, 180.0f)]
    public float AirLevelRate   = 100.0f;

    /// <summary>
    /// Rest rotations captured once in Awake; each LateUpdate composes its pose onto them instead
    /// of onto the previous pose, so rotations never accumulate.
    /// </summary>
    private Quaternion visualRest, deckRest, handleRest;
    /// <summary>
    /// Local-space smoothed support normal; while hasSupportPose is false, the next SupportNormal
    /// call snaps to its target instead of easing.
    /// </summary>
    private bool hasSupportPose;
    private Vector3 supportUp = Vector3.up;
    private float wheelAngle;
    private EntityRef visibleRider;
    private QuantumRaccoonView riderView;
    private MaterialPropertyBlock appearance;
    /// <summary>
    /// Cached from PredictedFrame by OnUpdateView and read by LateUpdate; if OnUpdateView returns
    /// early, the previous values stay in use.
    /// </summary>
    private HeistRide rideState;
    private HeistRaccoon motorState;
    private KCC controller;
    private bool presenting;
    /// <summary>
    /// Last verified landing sequence; -1 means no baseline yet, so the first verified frame only
    /// records a value and plays nothing.
    /// </summary>
    private int verifiedLanding = -1;
    private Quaternion[] wheelRest;

    private void Awake()
    {
      // Any missing reference, or a rig that doesn't match Config.Kind, disables the component, so
      // LateUpdate never runs with null parts.
      if (Config == null || VisualRoot == null || Deck == null || RiderRoot == null || RiderSkin == null || PoseCadence == null ||
          (Config.Kind == HeistRideKind.Skateboard && SkateRig == null) || (Config.Kind == HeistRideKind.Scooter && ScooterRig == null))
      {
        Debug.LogError("QuantumRideView needs its configuration, visual/deck, rider, cadence and matching native ride rig.", this);
        enabled = false;
        return;
      }

      visualRest = VisualRoot.localRotation;
      deckRest = Deck.localRotation;
      handleRest = Handlebar != null ? Handlebar.localRotation : Quaternion.identity;
      // wheelRest is indexed in parallel with Wheels.
      wheelRest = new Quaternion[Wheels.Length];
      for (int index = 0; index < Wheels.Length; ++index) wheelRest[index] = Wheels[index].localRotation;
      if (SkateRig != null && !SkateRig.Initialize()) { enabled = false; return; }
      if (ScooterRig != null && !ScooterRig.Initialize()) { enabled = false; return; }
      if (RoadContact != null && !RoadContact.Initialize()) { enabled = false; return; }
      if (SkateAudio != null && !SkateAudio.Initialize()) { enabled = false; return; }
      RiderSkin.forceMatrixRecalculationPerRender = true;
      // The rider stays hidden until OnUpdateView finds a valid rider with both required
      // components.
      RiderRoot.SetActive(false);
    }

    public override void OnActivate(Frame frame)
    {
      // The Contains check keeps the view from being registered twice if it is activated again.
      if (!ViewContext.RideViews.Contains(this)) ViewContext.RideViews.Add(this);
      // Clearing the baseline stops a landing that happened before activation from being replayed.
      verifiedLanding = -1;
      // Runs an update at once, so the cached ride state exists before the first LateUpdate.
      OnUpdateView();
    }

    public override void OnDeactivate()
    {
      // Clears the rider, flash, support pose, audio and every rig, so a later activation starts
      // from rest.
      presenting = false;
      visibleRider = EntityRef.None;
      riderView = null;
      QuantumRaccoonView.ApplyDamageFlash(RiderSkin, 0.0f, ref appearance);
      if (ViewContext != null) ViewContext.RideViews.Remove(this);
      hasSupportPose = false;
      if (RiderRoot != null) RiderRoot.SetActive(false);
      if (RollingAudio != null) RollingAudio.Stop();
      if (SkateAudio != null) SkateAudio.ResetAudio();
      if (SkateRig != null) SkateRig.ResetMotion();
      if (ScooterRig != null) ScooterRig.ResetMotion();
      if (RoadContact != null) RoadContact.ResetMotion();
    }

    public override void OnUpdateView()
    {
      Frame frame = PredictedFrame;
      if (frame == null || !frame.TryGet(EntityRef, out rideState)) return;
      // Presenting needs a valid rider that has both HeistRaccoon and KCC; either missing one
      // hides the rider.
      presenting = rideState.Rider.IsValid && frame.TryGet(rideState.Rider, out motorState) && frame.TryGet(rideState.Rider, out controller);
      if (RiderRoot.activeSelf != presenting) RiderRoot.SetActive(presenting);

      // On a rider change the support pose is dropped, so the new rider snaps to ground tilt
      // instead of easing from the old one.
      if (visibleRider != rideState.Rider)
      {
        visibleRider = rideState.Rider;
        riderView = null;
        hasSupportPose = false;
        if (RoadContact != null) RoadContact.ResetMotion();
        if (presenting)
        {
          if (SkateAudio != null) SkateAudio.ResetAudio();
          RuntimePlayer player = frame.GetPlayerData(motorState.Player);
          QuantumRaccoonView.ApplyPlayerAppearance(RiderSkin, player, ref appearance);
          if (SkateRig != null) SkateRig.ResetMotion();
          if (ScooterRig != null) ScooterRig.ResetMotion();
        }
      }
      // The rider's view may not exist yet, so the lookup is retried on each update until it is
      // found.
      if (visibleRider.IsValid && riderView == null)
      {
        QuantumEntityView view = ViewContext.ViewUpdater.GetView(visibleRider);
        riderView = view != null ? view.GetComponent<QuantumRaccoonView>() : null;
      }

      HeistRide verified;
      if (VerifiedFrame != null && VerifiedFrame.TryGet(EntityRef, out verified))
      {
        // A sound plays only once a baseline exists and the sequence has risen, e.g. baseline 3
        // and verified 4. SkateAudio is preferred, but this still requires LandingAudio and
        // LandingClip; the fallback volume is 0.6 for quality 0, otherwise 0.3.
        if (verifiedLanding >= 0 && verified.LandingSequence > verifiedLanding && verified.Rider.IsValid && LandingAudio != null && LandingClip != null)
        {
          HeistRaccoon rider;
          if (SkateAudio != null && VerifiedFrame.TryGet(verified.Rider, out rider))
            SkateAudio.PlayLanding(rider.LandingSpeed.AsFloat, verified.Speed.AsFloat, verified.LandingQuality);
          else LandingAudio.PlayOneShot(LandingClip, verified.LandingQuality == 0 ? 0.6f : 0.3f);
        }
        // Max keeps the baseline from moving backwards.
        verifiedLanding = System.Math.Max(verifiedLanding, verified.LandingSequence);
      }
    }

    private void LateUpdate()
    {
      // && binds before ||, so this returns when inactive or when neither rig exists.
      if (!IsActive || SkateRig == null && ScooterRig == null) return;
      QuantumRaccoonView.ApplyDamageFlash(RiderSkin, presenting && riderView != null ? riderView.DamageFlash : 0.0f, ref appearance);
      float speed = presenting ? rideState.Speed.AsFloat : 0.0f;
      if (SkateAudio != null)
      {
        // Sideways part of the rider's velocity along the view's right axis.
        float lateral = presenting ? Mathf.Abs(Vector3.Dot(FPMathUtils.ToUnityVector3(motorState.Velocity), transform.right)) : 0.0f;
        SkateAudio.Present(Time.deltaTime, presenting, rideState.Grounded, speed, Config.TopSpeed.AsFloat, rideState.Steering.AsFloat, rideState.Braking,
          lateral, rideState.Pushing, rideState.PushPhase.AsFloat, RoadContact != null ? RoadContact.RollingTexture : 0.0f, rideState.Grinding);
      }
      else if (RollingAudio != null)
      {
        float contactTexture = RoadContact != null ? RoadContact.RollingTexture : 0.0f;
        // Example: speed 4 and texture 0.5 give 0.5 × 0.25 × 1.15 ≈ 0.144; the speed part caps at
        // speed 8.
        float target = presenting && rideState.Grounded ? Mathf.Clamp01(speed / 8.0f) * 0.25f * (1.0f + contactTexture * 0.3f) : 0.0f;
        // Volume slides at 2 units per second; pitch is 1.01 at speed 4 with no texture.
        RollingAudio.volume = Mathf.MoveTowards(RollingAudio.volume, target, Time.deltaTime * 2.0f);
        RollingAudio.pitch = 0.65f + speed * 0.09f + contactTexture * 0.035f;
        // Starts playback once the target passes 0.01, and stops it only after the volume has
        // faded out.
        if (!RollingAudio.isPlaying && target > 0.01f) RollingAudio.Play();
        else if (RollingAudio.volume <= 0.001f) RollingAudio.Stop();
      }

      // An empty ride rests flat, with the deck showing only its reversal.
      if (!presenting)
      {
        if (RoadContact != null) RoadContact.ResetMotion();
        VisualRoot.localRotation = visualRest;
        Deck.localRotation = deckRest * DeckRotation(0, 0.0f, rideState.DeckReversed);
        if (RoadContact != null) RoadContact.Present(Time.deltaTime, 0.0f, true, transform.position, transform.up);
        return;
      }

      // The Quantum ride is a controller point; the rider is anatomy. KCC's ground normal is the
      // authoritative frame at the rider's support points, so the complete kinematic tree moves as
      // its skateboard instead of letting feet or hands drift across a curved underside. Only a real
      // support ground is baked into the chain; air and discrete grind rails relax gradually toward
      // the local level normal so the complete rider and board remain continuous.
      Vector3 worldUp = controller.Data.IsGrounded ? FPMathUtils.ToUnityVector3(controller.Data.GroundNormal) : Vector3.up;
      // Normals that are degenerate or too steep (y ≤ 0.2) fall back to world up.
      worldUp = worldUp.sqrMagnitude > 0.5f && worldUp.y > 0.2f ? worldUp.normalized : Vector3.up;
      Vector3 supportNormal = SupportNormal(worldUp, Time.deltaTime);
      float relativeSpeed = rideState.Speed.AsFloat;
      // Example: steering 0.5 at speed 5 gives clamp(8, 0, 6) = 6, so the bank is -3 degrees; with
      // RoadContact the clamp is 2 instead.
      float bank = -rideState.Steering.AsFloat * Mathf.Clamp(relativeSpeed * 1.6f, 0.0f, RoadContact != null ? 2.0f : 6.0f);
      VisualRoot.localRotation = Quaternion.FromToRotation(Vector3.up, supportNormal)
        * visualRest * Quaternion.Euler(0.0f, 0.0f, bank);
      // The handlebar yaws up to 18 degrees at full steering.
      if (Handlebar != null) Handlebar.localRotation = handleRest * Quaternion.Euler(0.0f, rideState.Steering.AsFloat * 18.0f, 0.0f);
      float direction = rideState.DeckReversed ? -1.0f : 1.0f;
      // The wheels spin 1100 degrees per unit of speed per second, backwards when the deck is
      // reversed; speed 2 over 0.02 s adds 44 degrees, wrapped to [0, 360).
      wheelAngle = Mathf.Repeat(wheelAngle + relativeSpeed * Time.deltaTime * 1100.0f * direction, 360.0f);
      for (int index = 0; index < Wheels.Length; ++index)
        Wheels[index].localRotation = wheelRest[index] * Quaternion.Euler(wheelAngle, 0.0f, 0.0f);

      // Continuous simulation time in seconds, e.g. frame 120, factor 0.5, step 1/60 gives about
      // 2.008.
      float shared = (PredictedFrame.Number + Game.InterpolationFactor) * PredictedFrame.DeltaTime.AsFloat;
      float airTime = rideState.AirTime.AsFloat;
      bool rotating = rideState.Trick != 0 && !rideState.Grounded;
      // Trick time is pushed forward by the interpolation fraction only while the board is
      // airborne.
      float turn = rideState.TrickTime.AsFloat + (rotating ? Game.InterpolationFactor * PredictedFrame.DeltaTime.AsFloat : 0.0f);
      // A zero trick duration yields progress 0 rather than a division.
      float progress = rotating && rideState.TrickDuration > 0 ? Mathf.Clamp01(turn / rideState.TrickDuration.AsFloat) : 0.0f;
      Deck.localRotation = deckRest * DeckRotation(rotating ? rideState.Trick : 0, progress, rideState.DeckReversed);

      if (RoadContact != null)
      {
        // Source-frame ground patch relative to the kinematic position. This keeps contact
        // presentation in Quantum's built motion timeline, including frame-sliced convergence.
        Vector3 sourceOffset = FPMathUtils.ToUnityVector3(controller.Data.GroundPosition) + transform.position - FPMathUtils.ToUnityVector3(controller.Data.TargetPosition);
        RoadContact.Present(Time.deltaTime, speed, rideState.Grounded && !rideState.Grinding, sourceOffset, worldUp);
        if (rideState.Grinding) VisualRoot.localPosition += Vector3.down * 0.115f;
      }
      if (SkateRig != null)
      {
        // While pushing, the extrapolated phase wraps; otherwise it clamps at 1. Example: 0.9 with
        // factor 0.5, step 1/60 and period 0.5 becomes about 0.933.
        float push = rideState.PushPhase.AsFloat;
        if (push > 0.0f || rideState.Pushing)
        {
          push += Game.InterpolationFactor * PredictedFrame.DeltaTime.AsFloat / Config.PushPeriod.AsFloat;
          push = rideState.Pushing ? Mathf.Repeat(push, 1.0f) : Mathf.Min(push, 1.0f);
        }
        // The tenth argument takes the largest of 0.32 while grinding, a slope term while grounded
        // (worldUp.y 0.72 gives 0.15) and the charge ratio.
        SkateRig.Present(shared, Time.deltaTime, push, Config.PushPeriod.AsFloat, speed, rideState.Steering.AsFloat,
          rideState.Pushing, rideState.Grounded, rideState.Braking,
          Mathf.Max(rideState.Grinding ? 0.32f : rideState.Grounded ? Mathf.InverseLerp(0.94f, 0.5f, worldUp.y) * 0.3f : 0.0f,
            rideState.Charge.AsFloat / Config.ChargeTime.AsFloat),
          rideState.Recovery.AsFloat, airTime, rotating, worldUp, rideState.Trick == HeistRides.PopShuvit, progress,
          RoadContact != null ? RoadContact.BodyOffset : 0.0f, RoadContact != null ? RoadContact.BodyAngles : Vector3.zero);
      }
      else if (ScooterRig != null)
      {
        float push = rideState.PushPhase.AsFloat;
        if (push > 0.0f || rideState.Pushing)
        {
          push += Game.InterpolationFactor * PredictedFrame.DeltaTime.AsFloat / Config.PushPeriod.AsFloat;
          push = rideState.Pushing ? Mathf.Repeat(push, 1.0f) : Mathf.Min(push, 1.0f);
        }
        // Same push extrapolation as the skateboard, but with no slope or grind term.
        ScooterRig.Present(shared, Time.deltaTime, push, Config.PushPeriod.AsFloat, speed, rideState.Steering.AsFloat, rideState.Pushing,
          rideState.Grounded, rideState.Braking, rideState.Charge.AsFloat / Config.ChargeTime.AsFloat, rideState.Recovery.AsFloat,
          airTime, rotating, progress, worldUp);
      }
    }

    /// <summary>
    /// Works in local space. Delta time is clamped to 0.05 s, so a frame hitch can't swing the tilt
    /// far. In short air under 0.08 s the last tilt is held. Otherwise it eases exponentially, then
    /// is rate-limited: grounded at a delta of 0.02 s the ease is about 36% and the cap 3.6
    /// degrees.
    /// </summary>
    private Vector3 SupportNormal(Vector3 groundNormal, float dt)
    {
      bool ground = rideState.Grounded && !rideState.Grinding;
      Vector3 target = ground ? transform.InverseTransformDirection(groundNormal) : Vector3.up;
      if (!hasSupportPose)
      {
        supportUp = target;
        hasSupportPose = true;
      }

      dt = Mathf.Clamp(dt, 0.0f, 0.05f);
      const float GroundAlignment = 22.0f, DegreesToRadians = Mathf.Deg2Rad;
      // Grinding sets ground false but skips this hold, so a grind keeps easing toward level at
      // rate 5.
      if (!ground && !rideState.Grinding && rideState.AirTime.AsFloat < 0.08f) return supportUp;

      Vector3 tilt = Vector3.Slerp(supportUp, target, 1.0f - Mathf.Exp(-(ground ? GroundAlignment : 5.0f) * dt));
      supportUp = Vector3.RotateTowards(supportUp, tilt, (ground ? GroundTiltRate : AirLevelRate) * DegreesToRadians * dt, 0.0f).normalized;
      return supportUp;
    }

    /// <summary>
    /// Reversal adds 180 degrees of yaw. PopShuvit eases 180 degrees across progress 0.1 to 0.88,
    /// Tailwhip 360 degrees of yaw, and BoardFlip 360 degrees of roll. Example: PopShuvit at
    /// progress 0.5 maps to 0.513, smoothed to 0.519, giving about 93 degrees.
    /// </summary>
    public static Quaternion DeckRotation(int trick, float progress, bool reversed)
    {
      float yaw = reversed ? 180.0f : 0.0f;
      if (trick == HeistRides.PopShuvit) yaw += Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.1f, 0.88f, progress)) * 180.0f;
      else if (trick == HeistRides.Tailwhip) yaw += Mathf.SmoothStep(0.0f, 1.0f, progress) * 360.0f;
      float roll = trick == HeistRides.BoardFlip ? Mathf.SmoothStep(0.0f, 1.0f, progress) * 360.0f : 0.0f;
      return Quaternion.Euler(0.0f, yaw, roll);
    }
  }
}
