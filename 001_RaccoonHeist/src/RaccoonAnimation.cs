/*
 * Drives the raccoon Animator each frame from the motor's locomotion state. Update first swaps
 * between the classic and hybrid controllers when the motor's mode changes. It then sends grounded
 * hybrid motion to UpdateHybridLocomotion, which forces states with Play at a continuous gait
 * phase, and everything else to UpdateLocomotion, which sets damped parameters with hysteresis on
 * the moving flag. Both paths hand stops and pose blends to the stop-transition component. Update
 * then writes the shared turn, airborne, landing and jump parameters, and UpdateIdleVariation
 * picks idle variants or forces the weapon idle.
 */
using UnityEngine;

namespace RaccoonHeist {

/// <summary>Maps locomotion facts onto the raccoon Animator.</summary>
[DefaultExecutionOrder(-50)]
[DisallowMultipleComponent]
public sealed class RaccoonAnimation : MonoBehaviour {
  /// <summary>
  /// Awake requires motor and animator. The traversal, stop-transition and weapon-rig references
  /// are null-checked before use.
  /// </summary>
  [SerializeField] private RaccoonMotor motor;
  [SerializeField] private Animator animator;
  [SerializeField] private RaccoonTraversal traversal;
  [SerializeField] private RaccoonStopTransition stopTransition;
  [SerializeField] private RaccoonRig weaponRig;
  [Tooltip("Optional hybrid controller. Classic retains the original controller and playback path.")]
  [SerializeField] private RuntimeAnimatorController hybridController;
  /// <summary>
  /// Holds the controller assigned in the inspector, so turning hybrid mode off can restore it.
  /// </summary>
  private RuntimeAnimatorController classicController;
  private bool usingHybrid;
  private static readonly int HybridPivot = Animator.StringToHash("Hybrid Pivot");
  private static readonly int TakeoffState = Animator.StringToHash("Takeoff");
  private static readonly int RiseState = Animator.StringToHash("Rise");
  private static readonly int FallState = Animator.StringToHash("Fall");
  private static readonly int LandState = Animator.StringToHash("Land");
  /// <summary>
  /// Hash of the state the hybrid path last forced with Play, or 0 for none. It is cleared on a
  /// controller swap and whenever the classic path runs, so the next hybrid frame always replays a
  /// state.
  /// </summary>
  private int hybridState;
  private int previousMotion;
  /// <summary>
  /// renderedGait is the phase actually played. gaitOffset keeps it continuous when the motor's
  /// phase jumps. previousGaitSample is last frame's raw phase.
  /// </summary>
  private float renderedGait, gaitOffset, previousGaitSample;
  private bool hasGaitSample;
  private bool moving;
  /// <summary>
  /// Seconds spent below the speed threshold; moving clears only once this reaches idleDelay.
  /// </summary>
  private float stoppedTime;
  /// <summary>
  /// Damp time for the Speed parameter. Deceleration uses 0.45 of it, so stopping settles faster
  /// than starting.
  /// </summary>
  [SerializeField, Min(0.01f)] private float speedDamping = 0.085f;
  [SerializeField, Min(0f)] private float idleDelay = 0.12f;
  private static readonly int MotionVariant = Animator.StringToHash("MotionVariant");
  [Header("Airborne arc")]
  [Tooltip("Vertical speed at the full ascending or descending pose. Blends through a level pose at the apex.")]
  [SerializeField, Min(1f)] private float airbornePoseSpeed = 5f;
  [SerializeField, Range(0.01f, 0.2f)] private float airbornePoseDamping = 0.06f;
  private static readonly int AirborneBlend = Animator.StringToHash("AirborneBlend");
  private static readonly int AirbornePoseTime = Animator.StringToHash("AirbornePoseTime");
  private float airbornePoseTime;
  private static readonly int LocomotionState = Animator.StringToHash("Locomotion");
  private static readonly int IdleState = Animator.StringToHash("Idle");
  private static readonly int EarScratchState = Animator.StringToHash("Idle Variation 1");
  private static readonly int IdleTag = Animator.StringToHash("Idle");
  private static readonly int IdleVariation = Animator.StringToHash("IdleVariation");
  [Header("Idle variety")]
  [SerializeField] private bool idleVariations = true;
  [Tooltip("Seconds before changing a looping idle. The ear-scratch idle plays once, then changes immediately.")]
  [SerializeField] private Vector2 idleVariationDelay = new Vector2(4f, 8f);
  /// <summary>
  /// True while a random delay is counting down in idleVariationTimer. Any ineligible frame clears
  /// it, so the next wait draws a fresh delay.
  /// </summary>
  private bool waitingForIdleVariation;
  private float idleVariationTimer;
  private static readonly int Speed = Animator.StringToHash("Speed");
  private static readonly int Turn = Animator.StringToHash("Turn");
  private static readonly int Moving = Animator.StringToHash("Moving");
  private static readonly int Turning = Animator.StringToHash("Turning");
  private static readonly int TurnPlayback = Animator.StringToHash("TurnPlayback");
  private static readonly int Grounded = Animator.StringToHash("Grounded");
  private static readonly int VerticalSpeed = Animator.StringToHash("VerticalSpeed");
  private static readonly int Jump = Animator.StringToHash("Jump");
  private static readonly int Landing = Animator.StringToHash("Landing");
  private static readonly int StrideRate = Animator.StringToHash("StrideRate");
  private static readonly int Preparing = Animator.StringToHash("Preparing");
  private static readonly int JumpPose = Animator.StringToHash("JumpPose");
  private static readonly int LandRate = Animator.StringToHash("LandRate");
  private static readonly int LandingApproach = Animator.StringToHash("LandingApproach");
  private static readonly int JumpTravel = Animator.StringToHash("JumpTravel");

  private void Awake() {
    // Disabling here means Update never runs, so later code can assume motor and animator exist.
    if (motor == null || animator == null || animator.runtimeAnimatorController == null) {
      Debug.LogError("RaccoonAnimation requires the motor and locomotion Animator.", this);
      enabled = false;
      return;
    }

    // Physics owns the character; Mecanim never moves the root.
    animator.applyRootMotion = false;
    // Must be captured before Update ever replaces runtimeAnimatorController.
    classicController = animator.runtimeAnimatorController;
    // Keeps the Animator updating off screen, because the state queries below read its current
    // state every frame.
    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
  }

  private void Update() {
    // Paused frames are skipped so the timers and damped parameters never step with a zero delta.
    if (Time.deltaTime <= 0f) return;
    // usingHybrid starts false, so the first hybrid frame also swaps. Clearing hybridState and
    // hasGaitSample makes the new controller replay from the motor's phase.
    if (motor.HybridLocomotion != usingHybrid) {
      usingHybrid = motor.HybridLocomotion;
      if (usingHybrid && hybridController == null) {
        Debug.LogError("Hybrid locomotion needs its baked animator controller.", this);
        enabled = false;
        return;
      }
      animator.runtimeAnimatorController = usingHybrid ? hybridController : classicController;
      hybridState = 0;
      hasGaitSample = false;
    }
    // Turning in place needs slow, steered, grounded movement outside combat facing. For example,
    // a speed of 0.2 with a turn rate of 40 counts; a speed of 0.5 does not.
    bool turning = !motor.CombatFacing && motor.IsGrounded && motor.HasMoveInput &&
                   motor.Speed < 0.3f && Mathf.Abs(motor.TurnRate) > 15f;

    // Checks the next state too, so the hybrid path yields until a jump transition has fully left
    // the jump states.
    bool inJumpState = usingHybrid &&
      (IsJumpState(animator.GetCurrentAnimatorStateInfo(0).shortNameHash) ||
       (animator.IsInTransition(0) && IsJumpState(animator.GetNextAnimatorStateInfo(0).shortNameHash)));
    bool authoredLocomotion = usingHybrid && motor.IsGrounded && !motor.PreparingJump &&
                              !motor.JumpAnticipatedThisFrame && !inJumpState;

    if (authoredLocomotion) {
      // On the authored path, turning means only the motor's Pivot motion.
      turning = motor.Motion == Quantum.HeistLocomotion.Pivot;
      UpdateHybridLocomotion();
    } else {
      // Leaving an authored hybrid state such as Pivot: blend the pose and restart Locomotion or
      // Idle at the motor's gait phase so the classic path takes over from a known state.
      if (usingHybrid && hybridState != 0 && hybridState != LocomotionState &&
          hybridState != IdleState) {
        stopTransition?.BlendPose(0.065f);
        animator.Play(motor.Speed > 0.1f ? LocomotionState : IdleState, 0, motor.GaitPhase);
      }
      hybridState = 0;
      hasGaitSample = false;
      UpdateLocomotion(Time.deltaTime, turning);
    }

    // Moving is held false during a turn so the turn animation wins.
    animator.SetBool(Moving, moving && !turning);
    animator.SetBool(Turning, turning);
    if (turning) animator.SetFloat(Turn, Mathf.Sign(motor.TurnRate));
    // For example, 54 deg/s plays turns at 0.5 speed, and 400 deg/s is capped at 2.8.
    animator.SetFloat(TurnPlayback, Mathf.Clamp(Mathf.Abs(motor.TurnRate) / 108f,
                                               0.15f, 2.8f));
    animator.SetFloat(VerticalSpeed, motor.VerticalSpeed);
    // Restart the airborne pose clock on takeoff and while grounded; advance it while in the air.
    if (motor.JumpedThisFrame || motor.IsGrounded) airbornePoseTime = 0f;
    else airbornePoseTime += Time.deltaTime * 2.4f;
    // Continuous position in the arc (+1 rising, 0 apex, -1 falling),
    // blended through the animator so the rise, apex, and fall cross-fade
    // instead of hard-switching.
    // The first frame of a jump snaps so it reads as a clear leap; later
    // frames ease, matching the speed-blend pattern.
    float airborneTarget = motor.IsGrounded ? 0f :
      Mathf.Clamp(motor.VerticalSpeed / airbornePoseSpeed, -1f, 1f);
    // With the default airbornePoseSpeed of 5, a vertical speed of 2.5 targets 0.5, and -8 clamps
    // to -1.
    if (motor.JumpedThisFrame) animator.SetFloat(AirborneBlend, airborneTarget);
    else animator.SetFloat(AirborneBlend, airborneTarget, airbornePoseDamping, Time.deltaTime);
    // The clock advances 2.4 units per second, so the wrapped value cycles about every 0.42 s.
    animator.SetFloat(AirbornePoseTime, Mathf.Repeat(airbornePoseTime, 1f));
    animator.SetBool(Grounded, motor.IsGrounded);
    // For example, a landing speed of 4 gives 0.5; 8 or more gives 1.
    animator.SetFloat(Landing, Mathf.Clamp01(motor.LandingSpeed / 8f));
    animator.SetBool(Preparing, motor.PreparingJump);
    animator.SetFloat(JumpPose, motor.JumpPose);
    // Slow the land dismount on a heavy fall so the recovery reads as heavier.
    animator.SetFloat(LandRate, Mathf.Lerp(2.4f, 1.5f, Mathf.InverseLerp(5f, 11f, motor.LandingSpeed)));
    // Ease toward the motor's landing approach.
    animator.SetFloat(LandingApproach, motor.LandingApproach, 0.06f, Time.deltaTime);
    animator.SetFloat(JumpTravel, motor.JumpTravel);
    UpdateIdleVariation(Time.deltaTime, turning);

    // Reset then Set leaves exactly one pending Jump trigger, fired only on the anticipation
    // frame.
    if (motor.JumpAnticipatedThisFrame) {
      animator.ResetTrigger(Jump);
      animator.SetTrigger(Jump);
    }
  }

  private static bool IsJumpState(int state) =>
    state == TakeoffState || state == RiseState || state == FallState || state == LandState;

  /// <summary>
  /// Classic path: keeps the moving flag with hysteresis, starts or cancels root stops through
  /// stopTransition, and feeds damped Speed and StrideRate.
  /// </summary>
  private void UpdateLocomotion(float dt, bool turning) {
    bool animatorMoving = animator.GetCurrentAnimatorStateInfo(0).shortNameHash == LocomotionState ||
      (animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).shortNameHash == LocomotionState);
    bool wasMoving = moving;
    // Moving starts above 0.1 and continues while above 0.055. Dropping out also requires
    // idleDelay seconds below, 0.12 s by default.
    if (motor.Speed > (moving ? 0.055f : 0.1f)) {
      moving = true;
      stoppedTime = 0f;
    } else {
      stoppedTime += dt;
      if (stoppedTime >= idleDelay) moving = false;
    }

    bool authoredLocomotion = animatorMoving && motor.IsGrounded && !turning && !motor.PreparingJump &&
                              !motor.JumpAnticipatedThisFrame;
    bool wantsStill = !motor.HasMoveInput || motor.Speed < 0.055f;
    if (stopTransition != null && stopTransition.isActiveAndEnabled) {
      // A stop begins only on the frame movement ends while the Animator is still in Locomotion,
      // and only once stopTransition has pose history.
      if (wasMoving && authoredLocomotion && wantsStill && !stopTransition.IsStopping &&
          stopTransition.HasHistory) {
        // A sampled locomotion frame with a finished stride is the root stop.
        stopTransition.BeginStop(animator.GetFloat(Speed));
        // Idle is entered at once while stopTransition blends the pose. stoppedTime is set to
        // idleDelay so moving stays false without waiting again.
        animator.Play(IdleState, 0, 0f);
        moving = false;
        stoppedTime = idleDelay;
      } else if (stopTransition.IsStopping) {
        // Any resumed input, turn, airborne state or jump preparation releases the stop. Otherwise
        // moving is held false until the stop finishes.
        bool resumed = (motor.HasMoveInput && motor.Speed > 0.1f) || turning ||
                       !motor.IsGrounded || motor.PreparingJump;
        if (resumed || motor.JumpAnticipatedThisFrame) stopTransition.Release();
        else moving = false;
      }
    }
    float strideScale = (traversal != null && traversal.isActiveAndEnabled && motor.IsGrounded) ?
      traversal.StrideScale : 1f;

    float s = Mathf.Clamp01(motor.Speed / 1.4f);
    float damping = motor.Speed < animator.GetFloat(Speed) ? speedDamping * 0.45f : speedDamping;
    animator.SetFloat(Speed, motor.Speed, damping, dt);
    // For example, a speed of 0.7 and strideScale 1 give 0.5, and strideScale 2 halves it. The
    // 0.04 floor and 0.5 divisor floor cap the rate at 2.
    animator.SetFloat(StrideRate, Mathf.Clamp(s, 0.04f, 1f) / Mathf.Max(0.5f, strideScale));
  }

  /// <summary>
  /// Hybrid path: keeps a continuous rendered gait phase, chooses Pivot, Idle or Locomotion from
  /// the motor's motion, and forces that state with Play.
  /// </summary>
  private void UpdateHybridLocomotion() {
    int motion = motor.Motion;
    float phase = motor.GaitPhase;
    if (!hasGaitSample) {
      renderedGait = phase;
      gaitOffset = 0f;
      hasGaitSample = true;
    } else {
      // A wrap-aware phase step in cycles: a move from 0.95 to 0.05 gives +0.1, not -0.9.
      float delta = Mathf.DeltaAngle(previousGaitSample * 360f, phase * 360f) / 360f;
      bool enteredLocomotion = motion == Quantum.HeistLocomotion.Start && motion != previousMotion;
      // A backward step, a step over twice the expected gait advance (at least 0.2), or entering
      // Start rebases the offset. If rendered is 0.4 and the phase jumps to 0.9, the offset
      // becomes 0.5 and rendered stays 0.4.
      if (enteredLocomotion || delta < -0.01f || delta > Mathf.Max(0.2f, motor.GaitRate * Time.deltaTime * 2f))
        gaitOffset = Mathf.Repeat(renderedGait - phase, 1f);
      renderedGait = Mathf.Repeat(phase + gaitOffset, 1f);
    }
    previousGaitSample = phase;
    previousMotion = motion;

    bool pivoting = motion == Quantum.HeistLocomotion.Pivot;
    bool stoppedNow = motion == Quantum.HeistLocomotion.Stop;
    bool stopAvailable = stopTransition != null && stopTransition.isActiveAndEnabled;
    bool stopping = stopAvailable && stopTransition.IsStopping;
    bool pivotResumed = pivoting ||
      (!stoppedNow && motor.HasMoveInput && motor.Speed > 0.055f);
    // A pivot or renewed movement outside Stop cancels an active stop before any new stop is
    // considered.
    bool canceledStop = stopping && pivotResumed;
    if (canceledStop) {
      stopTransition.Release();
      stopping = false;
    }
    bool finishing = stoppedNow &&
                     motor.MotionPhase >= 0.5f && motor.MotionRemainingTravel <= 0.1f;
    bool settled = motor.Speed < 0.025f && motion != Quantum.HeistLocomotion.Start;
    // A stop can begin only from Locomotion, once the Stop motion is half done with at most 0.1
    // travel left, or once speed has settled outside Start.
    bool enteredStop = !stopping && !pivoting && (finishing || settled) &&
                       hybridState == LocomotionState;
    if (enteredStop && stopAvailable && stopTransition.HasHistory) {
      // Uses the remaining time of the Stop motion: a duration of 0.4 at phase 0.75 gives 0.1. The
      // result is clamped to 0.1 to 0.22 s.
      float stopDuration = stoppedNow ? motor.MotionDuration * (1f - motor.MotionPhase) : 0.14f;
      stopTransition.BeginAuthoredStop(
        Mathf.Clamp(stopDuration, 0.1f, 0.22f),
        motor.MotionRemainingTravel);
      stopping = true;
    }
    int targetState = pivoting ? HybridPivot :
      (stopping || settled) ? IdleState : LocomotionState;
    // Moving is true only in Locomotion, which keeps idle variations out of pivots and stops.
    moving = targetState != IdleState && targetState != HybridPivot;

    float speedDampingNow = motor.Speed < animator.GetFloat(Speed) ? speedDamping * 0.45f : speedDamping;
    animator.SetFloat(Speed, motor.Speed, speedDampingNow, Time.deltaTime);
    animator.SetFloat(StrideRate, 0f);
    animator.SetFloat(MotionVariant, motor.MotionVariant);

    if (targetState != hybridState) {
      if (stopTransition != null && stopTransition.isActiveAndEnabled &&
          !stopping)
        stopTransition.BlendPose(targetState == LocomotionState ? 0.12f : 0.14f);
      animator.Play(targetState, 0,
        targetState == LocomotionState ? renderedGait :
        targetState == HybridPivot ? motor.MotionPhase : 0f);
      hybridState = targetState;
    }
    // Non-idle states are replayed every frame at the tracked phase, so the Animator's own clock
    // never advances them. Idle plays freely.
    if (targetState != IdleState)
      animator.Play(targetState, 0,
        targetState == LocomotionState ? renderedGait : Mathf.Clamp01(motor.MotionPhase));
  }

  private void UpdateIdleVariation(float dt, bool turning) {
    // Reset every frame so a chosen variation is a one-frame request.
    animator.SetInteger(IdleVariation, -1);
    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
    // Weapon bracing suspends variations and crossfades to the base Idle from any idle-tagged or
    // stationary weapon state. This is skipped if Idle is already current or being entered.
    if (weaponRig != null && weaponRig.WeaponBracing) {
      waitingForIdleVariation = false;
      bool weaponStance = weaponRig.StationaryWeaponStance && !IsJumpState(state.shortNameHash);
      bool transitioning = animator.IsInTransition(0);
      AnimatorStateInfo nextState = animator.GetNextAnimatorStateInfo(0);
      bool finishingWeaponIdle = transitioning && nextState.shortNameHash == IdleState;
      bool replacingMovementBases = transitioning && nextState.tagHash == IdleTag &&
                                    nextState.shortNameHash != IdleState;
      bool needsWeaponIdle = (weaponStance || state.tagHash == IdleTag) &&
                             !finishingWeaponIdle &&
                             (state.shortNameHash != IdleState || replacingMovementBases);
      if (needsWeaponIdle) {
        animator.CrossFadeInFixedTime(IdleState, 0.12f);
      }
      if (weaponStance && stopTransition != null && stopTransition.IsStopping)
        stopTransition.Release();
      return;
    }
    bool playingEarScratch = state.shortNameHash == EarScratchState;
    // The ear scratch stays eligible even with variations off, so it can finish and hand back to a
    // new idle.
    bool restingIdle = idleVariations || playingEarScratch;
    // Never disturb blends, turns, jumps, or stopping locomotion.
    bool eligible = restingIdle && motor.IsGrounded && (!motor.HasMoveInput || playingEarScratch) &&
                    !moving && !turning && !motor.PreparingJump &&
                    !motor.JumpAnticipatedThisFrame &&
                    !animator.IsInTransition(0) && state.tagHash == IdleTag;
    if (!eligible) {
      waitingForIdleVariation = false;
      return;
    }

    if (playingEarScratch) {
      // Resume the base Idle immediately after the authored variation exits.
      waitingForIdleVariation = false;
      // Waits for one full play of the ear scratch before choosing the next idle.
      if (state.normalizedTime < 1f) return;
    } else {
      if (!waitingForIdleVariation) {
        float minDelay = Mathf.Max(1f, idleVariationDelay.x);
        // The wait is at least 1 s; the default (4, 8) draws between 4 and 8 s.
        idleVariationTimer = Random.Range(minDelay, Mathf.Max(minDelay, idleVariationDelay.y));
        waitingForIdleVariation = true;
      }
      idleVariationTimer -= dt;
      if (idleVariationTimer > 0f) return;
    }

    int restingVariation = state.shortNameHash == IdleState ? 0 : playingEarScratch ? 1 : 2;
    // Adding 1 or 2 modulo 3 always picks a different idle: from 0 it picks 1 or 2, and from 2 it
    // picks 0 or 1.
    int selected = (restingVariation + Random.Range(1, 3)) % 3;
    animator.SetInteger(IdleVariation, selected);
    waitingForIdleVariation = false;
  }
}
}
