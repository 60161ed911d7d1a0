namespace Quantum {
    using Photon.Deterministic;
    using UnityEngine;

  public unsafe partial class HeistMotor : KCCProcessor, IBeforeMove, IAfterMoveStep, IAfterMove {
    /// <summary>
    /// Step-up and ground-snap processors are looked up from these assets on every move step.
    /// AfterMoveStep runs both unless an assisted jump or a recent jump is in progress.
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
    public FP LateralAcceleration = (FP)14;
    public FP PivotAngle = (FP)115;
    public FP PivotBraking = (FP)28;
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
    /// Combat steering turns toward the aim direction, not the movement direction, so the character
    /// can strafe and back-pedal. It always clears Pivoting and Motion.
    /// </summary>
    public void SteerCombat(ref HeistRaccoon motor, ref KCCData data, FPVector3 direction, FPVector3 aim, FP targetSpeed, bool firing, FP yawLimit, FP dt) {
      var yaw = data.LookYaw;
      var target = HeistMath.Yaw(aim.XZ.XOY);
      var delta = HeistMath.DeltaAngle(yaw, target);
      data.LookYaw = HeistMath.Damp(yaw, yaw + delta, ref motor.AngularVelocity, CombatTurnSmooth, CombatTurnSpeed, dt);
      // While firing, if the damped yaw still trails the aim by more than half of yawLimit, the
      // yaw snaps straight to the aim and the spin is dropped. Shots then never leave more than
      // half the allowed arc off target.
      if (firing && FPMath.Abs(HeistMath.DeltaAngle(data.LookYaw, target)) > yawLimit / 2) {
        data.LookYaw = target;
        motor.AngularVelocity = 0;
      }
      motor.TurnIntent = delta;
      motor.TurnRate = HeistMath.DeltaAngle(yaw, data.LookYaw) / dt;
      motor.Pivoting = false;
      motor.Motion = 0;
      var velocity = motor.Velocity.XZ.XOY;
      // orbit runs from -1 (moving against the aim) to 1 (moving along it). The speed factor
      // blends from the reduced back-pedal scale up to full speed as orbit rises.
      var orbit = FPVector3.Dot(HeistMath.Forward(target), direction);
      targetSpeed *= FPMath.Lerp(HeistMath.F(800), 1, (orbit + 1) / 2);
      var rate = data.IsGrounded ? (targetSpeed < velocity.Magnitude ? Braking : Acceleration) : AirAcceleration;
      // In the air, velocity changes only while the motor is Moving. Without input, momentum is
      // kept.
      if (data.IsGrounded || motor.Moving) motor.Velocity = HeistMath.Move(velocity, direction * targetSpeed, rate * dt);
      // Braking is reported in 0..1 as the speed lost relative to full braking over this step. The
      // Max keeps the divisor away from zero for tiny dt.
      motor.Braking = data.IsGrounded ? FPMath.Clamp01((velocity.Magnitude - motor.Velocity.Magnitude) / FPMath.Max(HeistMath.F(10), dt * Braking)) : 0;
    }

    void Steer(HeistRaccoon* motor, ref KCCData data, FPVector3 direction, FP magnitude, FP targetSpeed, FP dt) {
      var yaw = data.LookYaw;
      // Below the input threshold the current yaw is kept as the target, so near-zero stick noise
      // never turns the character.
      var target = magnitude > HeistMath.F(50) ? HeistMath.Yaw(direction) : yaw; var delta = HeistMath.DeltaAngle(yaw, target);
      motor->TurnIntent = delta;
      var turn = FPMath.Abs(delta); var speed = motor->Velocity.XZ.Magnitude;
      // Hysteresis: a pivot starts past PivotAngle (or 50 degrees on a vehicle) but only ends
      // below 25 degrees. This stops it flickering on and off near the threshold.
      motor->Pivoting = data.IsGrounded && motor->Moving && turn > (motor->Pivoting ? (FP)25 : motor->SupportVehicle.IsValid ? (FP)50 : PivotAngle);

      if (data.IsGrounded) {
        var lowSpeed = HeistMath.Inverse(WalkSpeed, SprintSpeed, FPMath.Max(speed, targetSpeed));
        // Turn rate is capped by LateralAcceleration / speed, converted to degrees (a = v·ω).
        // Faster running gives wider turns. The speed floor keeps the divisor from reaching zero
        // at a standstill.
        var turnSpeed = FPMath.Min(FPMath.Lerp(WalkTurnSpeed, TurnSpeed, lowSpeed), LateralAcceleration / FPMath.Max(speed, HeistMath.F(250)) * FP.Rad2Deg);
        if (motor->Pivoting && speed > HeistMath.F(350)) turnSpeed = FPMath.Min(turnSpeed, 90);
        data.LookYaw = HeistMath.Damp(yaw, yaw + delta, ref motor->AngularVelocity, FPMath.Lerp(WalkTurnSmooth, TurnSmooth, lowSpeed), turnSpeed, dt);
        var facing = FPMath.Clamp01(FPMath.Cos(HeistMath.DeltaAngle(data.LookYaw, target) * FP.Deg2Rad));
        // Speed scales with how far the character faces the target. At walk speed the factor is
        // cos; toward sprint speed it becomes cos², so off-angle sprinting slows harder. Example:
        // 60 degrees off gives 0.5 at walk and 0.25 at sprint.
        targetSpeed *= FPMath.Lerp(facing, facing * facing, lowSpeed);
        // A pivot brakes to a stop first; the character accelerates again once facing the new
        // direction.
        if (motor->Pivoting) targetSpeed = 0;
        var brake = motor->Pivoting ? FPMath.Lerp(WalkCornerBraking * 2, PivotBraking, lowSpeed) : motor->Moving && turn > 35 ? FPMath.Lerp(WalkCornerBraking, Braking, lowSpeed) : Braking;
        var rate = targetSpeed < speed ? brake : Acceleration * FPMath.Lerp(HeistMath.F(400), 1, FPMath.Clamp01(targetSpeed / SprintSpeed));
        var next = HeistMath.Move(speed, targetSpeed, rate * dt);
        motor->Braking = FPMath.Clamp01((speed - next) / FPMath.Max(HeistMath.F(10), dt * Braking));
        // Grounded velocity always points along the new facing, so turning bends the path rather
        // than sliding sideways.
        motor->Velocity = HeistMath.Forward(data.LookYaw) * next;
      } else {
        // Air control steers toward at least WalkSpeed, or the launch AirSpeed if higher, so a
        // sprint jump keeps its speed.
        if (magnitude > HeistMath.F(50)) motor->Velocity = HeistMath.Move(motor->Velocity.XZ.XOY, direction * FPMath.Max(WalkSpeed, motor->AirSpeed) * magnitude, AirAcceleration * dt);
        if (motor->Velocity.SqrMagnitude > HeistMath.F(40)) target = HeistMath.Yaw(motor->Velocity);
        data.LookYaw = HeistMath.Damp(yaw, yaw + HeistMath.DeltaAngle(yaw, target), ref motor->AngularVelocity, TurnSmooth, TurnSpeed, dt);
        motor->Braking = 0;
      }
      motor->TurnRate = HeistMath.DeltaAngle(yaw, data.LookYaw) / dt;
    }

    public void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlap) {
      var motor = context.Frame.Unsafe.GetPointer<HeistRaccoon>(context.Entity);
      if (motor->Ride.IsValid) {
        var ride = context.Frame.Unsafe.GetPointer<HeistRide>(motor->Ride);
        for (int i = 0; i < overlap.ColliderHits.Count; ++i)
          if ((overlap.ColliderHits[i].CollisionType & (EKCCCollisionType.Slope | EKCCCollisionType.Wall | EKCCCollisionType.Hang | EKCCCollisionType.Top)) != 0) ride->Obstructed = true;
      }
      // Elapsed simulation time is derived from the frame number, so it stays deterministic across
      // peers.
      var now = context.Frame.Number * context.Frame.DeltaTime;
      // Step-up and snapping are skipped during an assisted jump and briefly after a jump.
      // Otherwise they would pull the character back onto the ground it just left.
      if (!motor->Assisting && now - motor->LastJump > HeistMath.F(160)) {
        if (!motor->Ride.IsValid && !motor->SupportVehicle.IsValid && motor->Crouch < HeistMath.F(50) && context.KCC->Data.WasGrounded)
          context.Frame.FindAsset<StepUpProcessor>(Steps).AfterMoveStep(context, info, overlap);
        var before = context.KCC->Data.TargetPosition;
        var grinding = motor->Ride.IsValid && context.Frame.Get<HeistRide>(motor->Ride).Grinding;
        // Rides with a steep explicit tangent, or grinding, handle their own height, so ground
        // snap would fight them.
        var explicitRamp = motor->Ride.IsValid && context.Frame.Get<HeistRide>(motor->Ride).GroundTangent.Y > HeistMath.F(500);
        if (!grinding && !explicitRamp) context.Frame.FindAsset<GroundSnapProcessor>(Snap).AfterMoveStep(context, info, overlap);
        ref var data = ref context.KCC->Data;
        // Snapping may shift the character horizontally. The horizontal shift is undone, and the
        // height is moved along the ground plane so the point stays on the slope. The normal's Y
        // must be clear of zero because it is the divisor.
        if (data.IsSnappingToGround && data.GroundNormal.Y > HeistMath.F(100)) {
          var delta = (data.TargetPosition - before).XZ.XOY;
          var adjust = -delta; adjust.Y = FPVector3.Dot(delta, data.GroundNormal) / data.GroundNormal.Y;
          data.TargetPosition += adjust;
          data.GroundPosition += adjust;
        }
      }

      EnvironmentProcessor.ProcessAfterMoveStep(context, info, overlap);
      HeistInteractions.ConstrainMouthCarry(context, motor);
    }

    /// <summary>
    /// Cancelling an assist hands the actual achieved velocity back to normal air control. AirSpeed
    /// is floored so air steering never drops below the floor speed.
    /// </summary>
    static void CancelAssist(HeistRaccoon* motor, ref KCCData data) {
      motor->Assisting = false;
      motor->Velocity = data.RealVelocity.XZ.XOY;
      motor->VerticalSpeed = data.RealVelocity.Y;
      motor->AirSpeed = FPMath.Max(HeistMath.F(1400), motor->Velocity.Magnitude);
    }

    static bool JumpClear(KCCContext context, HeistRaccoon* motor) {
      // A jump is allowed only when nearly standing and a slightly narrowed sphere finds no
      // ceiling just above the head.
      return motor->Crouch <= HeistMath.F(150) && !HeistQueries.Cast(context, context.KCC->Data.BasePosition + FPVector3.Up * (context.KCC->Data.Height - context.KCC->Data.Radius), context.KCC->Data.Radius * HeistMath.F(900), FPVector3.Up, HeistMath.F(150), out _, out _);
    }

    static void UpdateSurface(KCCContext context, HeistRaccoon* motor) {
      var previous = motor->SupportVehicle;
      motor->SurfaceVelocity = FPVector3.Zero; motor->SupportVehicle = EntityRef.None;
      if (!context.KCC->Data.IsGrounded || !HeistQueries.Cast(context, context.KCC->Data.BasePosition + FPVector3.Up * HeistMath.F(200), 0, FPVector3.Down, HeistMath.F(500), out var hit, out _)) return;
      if (!hit.IsStatic && context.Frame.Unsafe.TryGetPointer<HeistVehicle>(hit.Entity, out var vehicle) && context.Frame.FindAsset<HeistVehicleConfig>(vehicle->Config).WalkableInterior && context.Frame.Unsafe.TryGetPointer<Transform3D>(hit.Entity, out var vehicleTransform)) {
        motor->SupportVehicle = hit.Entity;
        // Ride motion is measured only when the same vehicle supported the previous frame. On the
        // first frame, SurfaceVelocity stays zero because no anchor exists yet.
        if (previous == hit.Entity) {
          var character = context.KCC->Data.BasePosition;
          var anchored = FPQuaternion.Inverse(motor->SupportRotation) * (character - motor->SupportPosition);
          // The stored local offset is carried by the vehicle's translation and by its change in
          // rotation. Turning platforms therefore swing the character around their centre.
          var rideDelta = vehicleTransform->Position - motor->SupportPosition + vehicleTransform->Rotation * anchored - motor->SupportRotation * anchored;
          motor->SurfaceVelocity = rideDelta / context.Frame.DeltaTime;
        }
        motor->SupportPosition = vehicleTransform->Position; motor->SupportRotation = vehicleTransform->Rotation;
      } else if (hit.IsStatic) foreach (var conveyor in context.Frame.FindAsset<HeistWorld>(context.Frame.RuntimeConfig.HeistWorld).Conveyors)
        if (conveyor.StaticCollider == hit.StaticColliderIndex) {
          var velocity = conveyor.Velocity.XZ.XOY;
          // Y is chosen so the conveyor velocity lies in the surface plane (dot with the normal is
          // zero). Example: flat ground gives Y of 0. The divisor is floored for near-vertical
          // faces.
          velocity.Y = -FPVector3.Dot(velocity, hit.Normal) / FPMath.Max(HeistMath.F(100), hit.Normal.Y);
          motor->SurfaceVelocity = velocity; break;
        }
    }
  }
}
