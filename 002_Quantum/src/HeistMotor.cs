/*
 * Drives a raccoon's kinematic character controller each frame through three KCC callbacks.
 * BeforeMove turns player input into a horizontal velocity, a vertical speed and a facing yaw.
 * AfterMoveStep runs step-up and ground snapping and flags ride obstructions. AfterMove records
 * landings, ceiling hits and how soon the body will touch down. All state lives on the entity's
 * HeistRaccoon component, so jump timing, pivots and assisted arcs carry across frames. A jump
 * goes from press to crouch to launch, and a planned ledge jump then follows a HeistJumpAssist arc
 * until the arc ends or stalls. Riders are handed to HeistRides in both move callbacks.
 */
namespace Quantum {
    using Photon.Deterministic;
    using UnityEngine;

  public unsafe partial class HeistMotor : KCCProcessor, IBeforeMove, IAfterMoveStep, IAfterMove {
    /// <summary>
    /// Steps and Snap are looked up and called directly from AfterMoveStep, so the motor decides
    /// when step-up and ground snapping run.
    /// </summary>
    public AssetRef<StepUpProcessor> Steps;
    public AssetRef<GroundSnapProcessor> Snap;

    [Header("Raccoon speed (metres / second)")]
    [Tooltip("Edit outside Play Mode, then use Bake Active Co-op Level. Applies to solo and online play.")]
    public FP WalkSpeed = HeistMath.F(1400);
    public FP SprintSpeed = HeistMath.F(4200);
    public FP SneakSpeed = HeistMath.F(450);

    [Header("Acceleration (metres / second squared)")]
    [Tooltip("Cruise acceleration. Authored animation transitions still shape starts and stops.")]
    public FP Acceleration = (FP)16;
    /// <summary>
    /// Besides slowing the body, Braking caps Steer's target speed at sqrt(2 × Braking ×
    /// clearance), so 1 m of clearance allows about 6.6 m/s. It also normalises the Braking output
    /// written for animation.
    /// </summary>
    public FP Braking = (FP)22;
    public FP AirAcceleration = HeistMath.F(2500);

    [Header("Turning")]
    [Tooltip("Maximum running turn speed in degrees / second.")]
    public FP TurnSpeed = (FP)300;
    [Tooltip("Maximum walking turn speed in degrees / second.")]
    public FP WalkTurnSpeed = (FP)220;
    [Tooltip("Turn smoothing time in seconds.")]
    public FP TurnSmooth = HeistMath.F(180);
    [Tooltip("Turn smoothing time in seconds.")]
    public FP WalkTurnSmooth = HeistMath.F(240);
    /// <summary>
    /// On the ground the turn rate is capped at LateralAcceleration / speed, converted to degrees,
    /// with speed floored at 0.25. At 4.2 m/s this gives about 191°/s, so sprint turns are limited
    /// by this cap rather than by TurnSpeed.
    /// </summary>
    public FP LateralAcceleration = (FP)14;
    /// <summary>
    /// A grounded, moving raccoon starts a pivot when its heading error exceeds this angle, or 50°
    /// on a vehicle. Once pivoting, it stays pivoting until the error drops to 25° or below.
    /// </summary>
    public FP PivotAngle = (FP)115;
    public FP PivotBraking = (FP)28;
    /// <summary>
    /// Turns sharper than 35° brake at a rate blended from this value at walk speed to Braking at
    /// sprint speed. A pivot instead blends from twice this value to PivotBraking.
    /// </summary>
    public FP WalkCornerBraking = (FP)4;

    [Header("Combat movement")]
    [Tooltip("Camera-relative strafe speed while aiming or firing. Sprint resumes after releasing combat input.")]
    public FP CombatSpeed = HeistMath.F(2100);
    public FP CombatTurnSpeed = (FP)900;
    public FP CombatTurnSmooth = HeistMath.F(60);

    [Header("Jump height (metres)")]
    [Tooltip("Target height with jump held at horizontal speeds up to 0.2 m/s. Keep heights nonnegative. Releasing jump early or hitting a ceiling shortens the jump.")]
    public FP StandingJumpHeight = HeistMath.F(900);
    [Tooltip("Unassisted jump height at horizontal speeds above 0.2 and up to 2.4 m/s.")]
    public FP WalkingJumpHeight = HeistMath.F(820);
    [Tooltip("Unassisted jump height above 2.4 m/s. Uses actual movement speed, including carry slowdowns.")]
    public FP SprintJumpHeight = HeistMath.F(650);

    [Header("Jump response")]
    [Tooltip("Positive downward acceleration in metres / second squared. Also affects assisted ledge jumps.")]
    public FP Gravity = (FP)16;
    [Tooltip("Seconds after leaving a ledge during which a jump press is still accepted.")]
    public FP CoyoteTime = HeistMath.F(120);
    [Tooltip("Seconds a jump press is remembered before landing.")]
    public FP JumpBuffer = HeistMath.F(140);
    [Tooltip("Extra forward speed in m/s when an unassisted walking or sprinting jump launches.")]
    public FP WalkingJumpBoost = HeistMath.F(300);
    [Tooltip("Extra forward speed in m/s when an unassisted walking or sprinting jump launches.")]
    public FP SprintJumpBoost = HeistMath.F(200);

    [Header("Traversal")]
    [Tooltip("Automatically plan jumps onto supported ledges using their own obstacle-clearing arc. Disable to use the jump heights above for every jump.")]
    public bool EnableJumpAssist = true;

    /// <summary>
    /// Combat steering faces the turret's aim while the body strafes along the stick direction. The
    /// result is written straight into the motor and the KCC look yaw.
    /// </summary>
    public void SteerCombat(ref HeistRaccoon motor, ref KCCData data, FPVector3 direction, FPVector3 aim, FP targetSpeed, bool firing, FP yawLimit, FP dt) {
      var yaw = data.LookYaw;
      var target = HeistMath.Yaw(aim.XZ.XOY);
      var delta = HeistMath.DeltaAngle(yaw, target);
      data.LookYaw = HeistMath.Damp(yaw, yaw + delta, ref motor.AngularVelocity, CombatTurnSmooth, CombatTurnSpeed, dt);
      // While firing, if damping still leaves the facing more than half the turret's yaw limit off
      // the aim, the facing snaps onto the aim and the angular velocity is cleared.
      if (firing && FPMath.Abs(HeistMath.DeltaAngle(data.LookYaw, target)) > yawLimit / 2) {
        data.LookYaw = target;
        motor.AngularVelocity = 0;
      }
      // TurnIntent keeps the full error before damping. TurnRate is the yaw actually turned this
      // frame, in degrees per second.
      motor.TurnIntent = delta;
      motor.TurnRate = HeistMath.DeltaAngle(yaw, data.LookYaw) / dt;
      motor.Pivoting = false;
      motor.Motion = HeistLocomotion.Cruise;
      var velocity = motor.Velocity.XZ.XOY;
      var orbit = FPVector3.Dot(HeistMath.Forward(target), direction);
      // The speed factor runs from 0.8 when moving away from the aim, to 0.9 when strafing
      // sideways (dot 0), to 1 when moving toward it.
      targetSpeed *= FPMath.Lerp(HeistMath.F(800), 1, (orbit + 1) / 2);
      var rate = data.IsGrounded ? (targetSpeed < velocity.Magnitude ? Braking : Acceleration) : AirAcceleration;
      // In the air with no stick input, the horizontal velocity is left as it was.
      if (data.IsGrounded || motor.Moving) motor.Velocity = HeistMath.Move(velocity, direction * targetSpeed, rate * dt);
      // Braking is this frame's speed loss as a fraction of full Braking, with a 0.01 floor. At 60
      // fps and Braking 22, full braking is about 0.37 m/s per frame.
      motor.Braking = data.IsGrounded ? FPMath.Clamp01((velocity.Magnitude - motor.Velocity.Magnitude) / FPMath.Max(HeistMath.F(10), dt * Braking)) : 0;
    }

    /// <summary>
    /// Ground steering keeps a scalar speed along LookYaw, so the raccoon always moves where it
    /// faces and sideways velocity is dropped each frame.
    /// </summary>
    void Steer(HeistRaccoon* motor, ref KCCData data, FPVector3 direction, FP magnitude, FP targetSpeed, FP dt) {
      var yaw = data.LookYaw;
      // Below 0.05 of stick, the target is the current yaw, so the facing holds.
      var target = magnitude > HeistMath.F(50) ? HeistMath.Yaw(direction) : yaw; var delta = HeistMath.DeltaAngle(yaw, target);
      motor->TurnIntent = delta;
      var turn = FPMath.Abs(delta); var speed = motor->Velocity.XZ.Magnitude;
      motor->Pivoting = data.IsGrounded && motor->Moving && turn > (motor->Pivoting ? (FP)25 : motor->SupportVehicle.IsValid ? (FP)50 : PivotAngle);

      if (data.IsGrounded) {
        // The blend uses the larger of the current and target speeds, so a raccoon slowing from a
        // sprint still turns and brakes like a sprinter.
        var sprintBlend = HeistMath.Inverse(WalkSpeed, SprintSpeed, FPMath.Max(speed, targetSpeed));
        var turnSpeed = FPMath.Min(FPMath.Lerp(WalkTurnSpeed, TurnSpeed, sprintBlend), LateralAcceleration / FPMath.Max(speed, HeistMath.F(250)) * FP.Rad2Deg);
        // A pivot above 0.35 m/s turns no faster than 90°/s.
        if (motor->Pivoting && speed > HeistMath.F(350)) turnSpeed = FPMath.Min(turnSpeed, 90);
        data.LookYaw = HeistMath.Damp(yaw, yaw + delta, ref motor->AngularVelocity, FPMath.Lerp(WalkTurnSmooth, TurnSmooth, sprintBlend), turnSpeed, dt);
        var facing = FPMath.Clamp01(FPMath.Cos(HeistMath.DeltaAngle(data.LookYaw, target) * FP.Deg2Rad));
        // The remaining heading error cuts the target speed by its cosine at walk and by the
        // squared cosine at sprint. At 60° off, a walk keeps 0.5 of its speed and a sprint keeps
        // 0.25.
        targetSpeed *= FPMath.Lerp(facing, facing * facing, sprintBlend);
        // A pivot has a zero target speed, so the raccoon brakes toward a stop while it turns
        // around.
        if (motor->Pivoting) targetSpeed = 0;
        var brake = motor->Pivoting ? FPMath.Lerp(WalkCornerBraking * 2, PivotBraking, sprintBlend) : motor->Moving && turn > 35 ? FPMath.Lerp(WalkCornerBraking, Braking, sprintBlend) : Braking;
        var rate = targetSpeed < speed ? brake : Acceleration * FPMath.Lerp(HeistMath.F(400), 1, FPMath.Clamp01(targetSpeed / SprintSpeed));
        var next = HeistMath.Move(speed, targetSpeed, rate * dt);
        motor->Braking = FPMath.Clamp01((speed - next) / FPMath.Max(HeistMath.F(10), dt * Braking));
        motor->Velocity = HeistMath.Forward(data.LookYaw) * next;
      } else {
        // The air target speed is at least WalkSpeed, or the AirSpeed recorded at launch. This
        // keeps a sprint jump steering toward sprint speed.
        if (magnitude > HeistMath.F(50)) motor->Velocity = HeistMath.Move(motor->Velocity.XZ.XOY, direction * FPMath.Max(WalkSpeed, motor->AirSpeed) * magnitude, AirAcceleration * dt);
        // Above 0.2 m/s of air speed, the facing follows the velocity instead of the stick.
        if (motor->Velocity.SqrMagnitude > HeistMath.F(40)) target = HeistMath.Yaw(motor->Velocity);
        data.LookYaw = HeistMath.Damp(yaw, yaw + HeistMath.DeltaAngle(yaw, target), ref motor->AngularVelocity, TurnSmooth, TurnSpeed, dt);
        motor->Braking = 0;
      }
      motor->TurnRate = HeistMath.DeltaAngle(yaw, data.LookYaw) / dt;
    }

    public void BeforeMove(KCCContext context, KCCProcessorInfo info) {
      var frame = context.Frame;
      var motor = frame.Unsafe.GetPointer<HeistRaccoon>(context.Entity);
      ref var data = ref context.KCC->Data;
      // now is in seconds since frame zero. JumpRequested, LastGrounded and LastJump are all
      // stamped on this clock.
      FP dt = frame.DeltaTime, now = frame.Number * dt;
      // UpdateSurface runs first so SurfaceVelocity is current before a ride, a launch or the
      // final velocity uses it.
      UpdateSurface(context, motor);
      // A rider is moved by the ride code for the whole frame.
      if (motor->Ride.IsValid) { HeistRides.BeforeMove(context, motor); return; }
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      // The input is copied, so clearing it below leaves the frame's input untouched.
      var input = *frame.GetPlayerInput(motor->Player);
      // Caught or downed raccoons get no input, so they brake to a stop but still fall.
      if (motor->Caught || !HeistSurvival.CanAct(frame, context.Entity)) input = default;
      // Move is a world-space XZ stick. Its length scales the speed; below 0.05 it counts as no input.
      var move = input.Move.XOY;
      var magnitude = FPMath.Min(FP._1, move.Magnitude);
      motor->Moving = magnitude > HeistMath.F(50);
      var direction = motor->Moving ? move.Normalized : FPVector3.Zero;
      motor->Sneaking = input.Sneak.IsDown;
      // Recovery counts down to zero, and a jump cannot start while it is positive.
      motor->Recovery = FPMath.Max(0, motor->Recovery - dt);
      if (input.Jump.WasPressed) motor->JumpRequested = now;
      // HeistTraversal.Sample may rewrite direction through the ref. The clearance it returns
      // later caps the Steer speed.
      var clearance = HeistTraversal.Sample(context, motor, ref direction);
      // Direction keeps the last heading that had stick input.
      if (motor->Moving) motor->Direction = direction;

      var speed = motor->Velocity.XZ.Magnitude;
      // A press is remembered for JumpBuffer and still accepted CoyoteTime after leaving the ground.
      // LastJump after LastGrounded means this ground was already jumped from.
      if (!motor->Preparing && !motor->Assisting && motor->Recovery <= 0 && now - motor->JumpRequested <= JumpBuffer &&
          (data.IsGrounded || now - motor->LastGrounded <= CoyoteTime) && motor->LastJump < motor->LastGrounded && JumpClear(context, motor)) {
        // The press is consumed here, so one press cannot start two jumps.
        motor->JumpRequested = -1000;
        motor->Preparing = true; motor->Preparation = 0; motor->AnticipationSequence++;
        motor->HasPlan = EnableJumpAssist && data.IsGrounded && HeistJumpAssist.TryPlan(context, motor, move, Gravity);
        // Height and boost are chosen from the speed at the press and applied at launch.
        motor->JumpHeight = speed <= HeistMath.F(200) ? StandingJumpHeight : speed <= HeistMath.F(2400) ? WalkingJumpHeight : SprintJumpHeight;
        motor->JumpBoost = motor->HasPlan || speed <= HeistMath.F(200) ? 0 : speed <= HeistMath.F(2400) ? WalkingJumpBoost : SprintJumpBoost;
        // The crouch before take-off lasts 0.16 s for a ledge jump, 0.1 s standing, 0.05 s moving
        // and 0 for a coyote jump.
        motor->PreparationDuration = !data.IsGrounded ? 0 : motor->HasPlan ? HeistMath.F(160) : speed <= HeistMath.F(200) ? HeistMath.F(100) : HeistMath.F(50);
      } else if (motor->Preparing) motor->Preparation += dt;
      // Walking off a ledge mid-crouch launches at once instead of finishing the crouch.
      var launched = motor->Preparing && (motor->Preparation >= motor->PreparationDuration || !data.IsGrounded);
      if (launched) Launch(context, motor, ref data, now);

      if (motor->Assisting) {
        // The assisted arc owns the position; the KCC velocity is whatever reaches the next point.
        motor->AssistTime += dt;
        // The velocity is the step to the arc's next point divided by dt, so the KCC move lands on
        // the arc.
        var step = (HeistJumpAssist.Position(*motor, motor->AssistTime, Gravity) - data.TargetPosition) / dt;
        motor->Velocity = step.XZ.XOY; motor->VerticalSpeed = step.Y;
        var yaw = data.LookYaw;
        // During the arc the facing turns toward the flat direction from the arc's start to its
        // end.
        data.LookYaw = HeistMath.Damp(yaw, yaw + HeistMath.DeltaAngle(yaw, HeistMath.Yaw(motor->AssistEnd - motor->AssistStart)), ref motor->AngularVelocity, TurnSmooth, TurnSpeed, dt);
        motor->TurnRate = HeistMath.DeltaAngle(yaw, data.LookYaw) / dt;
        motor->Braking = 0;
        data.KinematicVelocity = step; data.DynamicVelocity = FPVector3.Zero;
        // The early return skips steering, gravity and ground projection for the whole arc.
        return;
      }

      var combat = frame.Unsafe.TryGetPointer<HeistTurret>(context.Entity, out var turret) && turret->CombatHold > 0;
      var sprinting = input.Sprint.IsDown && !input.Sneak.IsDown && !combat;
      // Sneak overrides combat, combat overrides sprint, and walk is the default.
      var targetSpeed = (input.Sneak.IsDown ? SneakSpeed : combat ? CombatSpeed : sprinting ? SprintSpeed : WalkSpeed) * magnitude;
      var carried = HeistInteractions.CarriedDefinition(frame, *motor);
      if (carried != null) targetSpeed *= sprinting ? carried.SprintMultiplier : carried.WalkMultiplier;
      // Combat steering wins first. Otherwise animation-driven locomotion is tried when it is
      // configured. Steer is used when that is unavailable or returns false.
      if (combat) SteerCombat(ref *motor, ref data, direction, turret->AimDirection, targetSpeed, input.Fire.IsDown, world.Turret.YawLimit, dt);
      else if (!frame.RuntimeConfig.AnimationDrivenMovement || world.Locomotion == null || !world.Locomotion.IsValid ||
               !HeistLocomotion.Steer(world.Locomotion, this, motor, ref data, direction, targetSpeed, clearance, dt))
        // As with the clips, speed is capped so the raccoon can still brake before a wall found ahead.
        Steer(motor, ref data, direction, magnitude, FPMath.Min(targetSpeed, FPMath.Sqrt(2 * Braking * clearance)), dt);

      // Gravity is skipped on the launch frame so the take-off speed stays intact. Releasing jump
      // while rising doubles gravity, which shortens the jump.
      if (data.IsGrounded) motor->VerticalSpeed = 0;
      else if (!launched) motor->VerticalSpeed -= Gravity * (motor->VerticalSpeed > 0 && !input.Jump.IsDown ? 2 : 1) * dt;
      var velocity = motor->Velocity.XZ.XOY;
      // Grounded motion follows the ground plane. The normal's Y is floored because it is the divisor.
      if (data.IsGrounded) velocity.Y = -FPVector3.Dot(velocity, data.GroundNormal) / FPMath.Max(HeistMath.F(100), data.GroundNormal.Y);
      // Conveyor or vehicle motion from UpdateSurface is added on top of the raccoon's own
      // velocity.
      data.KinematicVelocity = velocity + motor->SurfaceVelocity;
      data.DynamicVelocity = FPVector3.Up * motor->VerticalSpeed;
    }

    /// <summary>
    /// A planned ledge jump rebuilds its arc from where the crouch ended and falls back to a plain
    /// jump if the arc no longer fits. A plain jump adds JumpBoost along the current heading.
    /// </summary>
    void Launch(KCCContext context, HeistRaccoon* motor, ref KCCData data, FP now) {
      motor->Preparing = false;
      // Surface motion is folded into the raccoon's own velocity and then cleared, so a jump off a
      // moving floor keeps that floor's speed in the air.
      motor->Velocity = motor->Velocity.XZ.XOY + motor->SurfaceVelocity.XZ.XOY; motor->SurfaceVelocity = FPVector3.Zero;
      if (motor->HasPlan && HeistJumpAssist.BuildArc(context, motor, data.TargetPosition, motor->AssistEnd, Gravity)) {
        motor->Assisting = true; motor->AssistTime = motor->AssistBlocked = 0;
        motor->VerticalSpeed = motor->AssistLift;
        motor->JumpTravel = (motor->AssistEnd - motor->AssistStart).XZ.Magnitude;
      } else {
        motor->VerticalSpeed = FPMath.Sqrt(2 * Gravity * motor->JumpHeight);
        var speed = motor->Velocity.Magnitude;
        if (speed > HeistMath.F(10)) motor->Velocity += motor->Velocity / speed * motor->JumpBoost;
        // Flat distance covered until the body falls back to take-off height.
        motor->JumpTravel = motor->Velocity.Magnitude * 2 * motor->VerticalSpeed / Gravity;
      }
      motor->HasPlan = false;
      // AirSpeed is the floor for air steering targets until the next landing or cancelled assist.
      motor->AirSpeed = FPMath.Max(WalkSpeed, motor->Velocity.Magnitude);
      // Setting LastGrounded to -1000 closes coyote time. LastJump now exceeding LastGrounded
      // blocks another jump until the raccoon lands again.
      motor->LastJump = now; motor->LastGrounded = -1000; motor->JumpSequence++;
      data.HasJumped = true; data.IsGrounded = false;
    }

    public void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlap) {
      var motor = context.Frame.Unsafe.GetPointer<HeistRaccoon>(context.Entity);
      if (motor->Ride.IsValid) {
        var ride = context.Frame.Unsafe.GetPointer<HeistRide>(motor->Ride);
        // Any slope, wall, hang or top contact while riding marks the ride as obstructed.
        for (int i = 0; i < overlap.ColliderHits.Count; ++i)
          if ((overlap.ColliderHits[i].CollisionType & (EKCCCollisionType.Slope | EKCCCollisionType.Wall | EKCCCollisionType.Hang | EKCCCollisionType.Top)) != 0) ride->Obstructed = true;
      }
      var now = context.Frame.Number * context.Frame.DeltaTime;
      // Step-up and ground snapping are skipped during an assisted arc and for 0.16 s after any
      // launch.
      if (!motor->Assisting && now - motor->LastJump > HeistMath.F(160)) {
        // Step-up runs only on foot, off vehicles, with crouch below 0.05, and when the raccoon
        // was grounded last frame.
        if (!motor->Ride.IsValid && !motor->SupportVehicle.IsValid && motor->Crouch < HeistMath.F(50) && context.KCC->Data.WasGrounded)
          context.Frame.FindAsset<StepUpProcessor>(Steps).AfterMoveStep(context, info, overlap);
        var before = context.KCC->Data.TargetPosition;
        var grinding = motor->Ride.IsValid && context.Frame.Get<HeistRide>(motor->Ride).Grinding;
        // A ride counts as an explicit ramp when its ground tangent rises more than 0.5 in Y.
        var explicitRamp = motor->Ride.IsValid && context.Frame.Get<HeistRide>(motor->Ride).GroundTangent.Y > HeistMath.F(500);
        if (!grinding && !explicitRamp) context.Frame.FindAsset<GroundSnapProcessor>(Snap).AfterMoveStep(context, info, overlap);
        ref var data = ref context.KCC->Data;
        if (data.IsSnappingToGround && data.GroundNormal.Y > HeistMath.F(100)) {
          var delta = (data.TargetPosition - before).XZ.XOY;
          // Whatever horizontal shift the snap added is undone and replaced by the height change
          // along the ground plane. The body therefore only rises or sinks onto the slope.
          var adjust = -delta; adjust.Y = FPVector3.Dot(delta, data.GroundNormal) / data.GroundNormal.Y;
          data.TargetPosition += adjust;
          data.GroundPosition += adjust;
        }
      }

      // Mouth-carry constraints run last, after every other change to the position in this step.
      EnvironmentProcessor.ProcessAfterMoveStep(context, info, overlap);
      HeistInteractions.ConstrainMouthCarry(context, motor);
    }

    public void AfterMove(KCCContext context, KCCProcessorInfo info) {
      var frame = context.Frame;
      var motor = frame.Unsafe.GetPointer<HeistRaccoon>(context.Entity);
      if (motor->Ride.IsValid) { HeistRides.AfterMove(context, motor); return; }
      ref var data = ref context.KCC->Data;
      FP dt = frame.DeltaTime, now = frame.Number * dt;
      if (motor->Assisting) {
        // A finished arc, or one the body has trailed by over 0.1 for 0.1 s, hands over to air control.
        var expected = HeistJumpAssist.Position(*motor, motor->AssistTime, Gravity);
        // A squared error above 0.01 means more than 0.1 m off the arc. The stall timer
        // accumulates only while that holds and resets to zero otherwise.
        motor->AssistBlocked = (data.TargetPosition - expected).SqrMagnitude > HeistMath.F(10) ? motor->AssistBlocked + dt : 0;
        if (motor->AssistTime >= motor->AssistDuration || motor->AssistBlocked > HeistMath.F(100)) CancelAssist(motor, ref data);
      }
      // remaining is seconds until touchdown. The default of 1 s yields a LandingApproach of 0.
      FP remaining = 1;
      if (motor->Assisting) remaining = motor->AssistDuration - motor->AssistTime;
      else if (data.IsGrounded) {
        // A landing ends a fall, or a jump whose arc may already have touched ground while assisted.
        if (!data.WasGrounded || motor->LastJump > motor->LastGrounded) { motor->LandingSequence++; motor->LandingSpeed = FPMath.Max(0, -motor->VerticalSpeed); }
        motor->VerticalSpeed = 0; motor->LastGrounded = now;
        motor->AirSpeed = FPMath.Max(WalkSpeed, motor->Velocity.XZ.Magnitude);
      } else {
        // A ceiling that stops the rise ends it.
        if (motor->VerticalSpeed > 0 && data.RealVelocity.Y < motor->VerticalSpeed / 2) motor->VerticalSpeed = FPMath.Max(0, data.RealVelocity.Y);
        if (motor->VerticalSpeed < 0 && HeistQueries.Cast(context, data.TargetPosition + FPVector3.Up * HeistMath.F(100), 0, FPVector3.Down, HeistMath.F(3000), out _, out var drop))
          remaining = FPMath.Max(0, drop - HeistMath.F(100)) / -motor->VerticalSpeed;
      }
      // LandingApproach rises from 0 to 1 over the last 0.3 s before touching down and is 0 on the
      // ground.
      motor->LandingApproach = data.IsGrounded && !motor->Assisting ? 0 : 1 - HeistMath.Inverse(0, HeistMath.F(300), remaining);
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      if (frame.RuntimeConfig.AnimationDrivenMovement && world.Locomotion != null && world.Locomotion.IsValid)
        HeistLocomotion.AfterMove(world.Locomotion, motor, in data, dt);
    }

    /// <summary>
    /// Control resumes from the velocity the KCC actually achieved, not from the arc's planned
    /// velocity. AirSpeed is floored at a fixed 1.4 m/s here rather than at WalkSpeed.
    /// </summary>
    static void CancelAssist(HeistRaccoon* motor, ref KCCData data) {
      motor->Assisting = false;
      motor->Velocity = data.RealVelocity.XZ.XOY;
      motor->VerticalSpeed = data.RealVelocity.Y;
      motor->AirSpeed = FPMath.Max(HeistMath.F(1400), motor->Velocity.Magnitude);
    }

    static bool JumpClear(KCCContext context, HeistRaccoon* motor) {
      // A jump needs crouch at 0.15 or less and no hit within 0.15 m straight up. The upward cast
      // uses a sphere of 0.9 × radius centred on the capsule's top sphere.
      return motor->Crouch <= HeistMath.F(150) && !HeistQueries.Cast(context, context.KCC->Data.BasePosition + FPVector3.Up * (context.KCC->Data.Height - context.KCC->Data.Radius), context.KCC->Data.Radius * HeistMath.F(900), FPVector3.Up, HeistMath.F(150), out _, out _);
    }

    static void UpdateSurface(KCCContext context, HeistRaccoon* motor) {
      var previous = motor->SupportVehicle;
      motor->SurfaceVelocity = FPVector3.Zero; motor->SupportVehicle = EntityRef.None;
      // The support probe runs only when grounded, from 0.2 m above the base down 0.5 m. With no
      // hit, the surface stays cleared.
      if (!context.KCC->Data.IsGrounded || !HeistQueries.Cast(context, context.KCC->Data.BasePosition + FPVector3.Up * HeistMath.F(200), 0, FPVector3.Down, HeistMath.F(500), out var hit, out _)) return;
      if (!hit.IsStatic && context.Frame.Unsafe.TryGetPointer<HeistVehicle>(hit.Entity, out var vehicle) && context.Frame.FindAsset<HeistVehicleConfig>(vehicle->Config).WalkableInterior && context.Frame.Unsafe.TryGetPointer<Transform3D>(hit.Entity, out var vehicleTransform)) {
        motor->SupportVehicle = hit.Entity;
        // Ride velocity needs the previous pose of the same vehicle, so the first grounded frame
        // on a vehicle adds none.
        if (previous == hit.Entity) {
          var character = context.KCC->Data.BasePosition;
          var anchored = FPQuaternion.Inverse(motor->SupportRotation) * (character - motor->SupportPosition);
          // The body's offset is taken into the vehicle's old local frame. The change is the
          // vehicle's translation plus how its new rotation moves that offset.
          var rideDelta = vehicleTransform->Position - motor->SupportPosition + vehicleTransform->Rotation * anchored - motor->SupportRotation * anchored;
          motor->SurfaceVelocity = rideDelta / context.Frame.DeltaTime;
        }
        // The pose is saved every grounded frame on the vehicle, to be compared next frame.
        motor->SupportPosition = vehicleTransform->Position; motor->SupportRotation = vehicleTransform->Rotation;
      } else if (hit.IsStatic) foreach (var conveyor in context.Frame.FindAsset<HeistWorld>(context.Frame.RuntimeConfig.HeistWorld).Conveyors)
        if (conveyor.StaticCollider == hit.StaticColliderIndex) {
          var velocity = conveyor.Velocity.XZ.XOY;
          // Conveyor velocity is projected onto the hit slope with the same formula as walking.
          // The first conveyor matching the collider wins.
          velocity.Y = -FPVector3.Dot(velocity, hit.Normal) / FPMath.Max(HeistMath.F(100), hit.Normal.Y);
          motor->SurfaceVelocity = velocity; break;
        }
    }
  }
}
