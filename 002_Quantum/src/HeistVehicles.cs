/*
 * Runs the deterministic vehicle simulation: OnInit spawns every vehicle and station listed in the
 * world asset, and each Update advances boarding transfers, reads the seated driver's input and
 * applies raycast suspension, tire, brake and drag forces to each vehicle's dynamic body. Boarding
 * is a timed state machine stored on HeistVehicle: Interact picks a vehicle and sets phase
 * Entering, and AdvanceTransfer counts elapsed time until the seat is taken or, for Exiting,
 * checks ClearExit and teleports the player out. The gunner seat has its own set of fields;
 * GunnerState copies them into the driver slots so the same transfer and exit code can run, and
 * StoreGunner must then write the copy back. HeldDoorMask keeps doors open after exits until
 * UpdateHeldDoors finds the doorway empty, and for walkable interiors its second bit marks the
 * entrance as open.
 */
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum {
  public partial class HeistVehicles : SystemMainThread {
    /// <summary>
    /// Query mask shared by every raycast and overlap here, covering static, kinematic and dynamic
    /// colliders; detailed info is requested because the slope checks read hit normals.
    /// </summary>
    private const QueryOptions Solids = QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics |
                                        QueryOptions.ComputeDetailedInfo;
    /// <summary>
    /// UserTag values that mark the entrance blocker and the ramp box inside a walkable vehicle's
    /// compound collider.
    /// </summary>
    private const ushort EntranceTag = 1;
    private const ushort RampTag     = 2;

    /// <summary>
    /// Transfer phase values, with 0 meaning no transfer (seated or empty); Entering is also
    /// compared against DoorSide, where it stands for side +1.
    /// </summary>
    public const int Entering = 1;
    public const int Exiting  = 2;
    public static FP TransferDuration { get => HeistMath.F(3600); }

    /// <summary>
    /// Side +1 uses a different base duration from side -1; the Entering phase scales that base by
    /// F(900) and adds one time unit, while the default Exiting phase returns the base unchanged.
    /// </summary>
    public static FP TransferDurationFor(int side, int phase = Exiting) {
      var duration = side == Entering ? HeistMath.F(4800) : TransferDuration;
      return phase == Entering ? duration * HeistMath.F(900) + FP._1 : duration;
    }
    /// <summary>
    /// Exiting is a linear ramp over the base duration; Entering adds a hold around the latch
    /// point, so at elapsed = latch both the first and second branches give F(270), and at latch +
    /// 1 the second gives F(270) + F(100) while the third gives (duration·F(270) + duration·F(100))
    /// / duration, the same value, so the curve is continuous.
    /// </summary>
    public static FP TransferProgress(FP elapsed, int side, int phase) {
      var duration = TransferDurationFor(side);
      if (phase != Entering) return FPMath.Clamp01(elapsed / duration);
      var latch = duration * HeistMath.F(270);
      if (elapsed <= latch) return FPMath.Clamp01(elapsed / duration);
      if (elapsed <= latch + FP._1) return HeistMath.F(270) + (elapsed - latch) * HeistMath.F(100);
      return FPMath.Clamp01((elapsed - (FP._1 - duration * HeistMath.F(100))) / duration);
    }
    /// <summary>
    /// Step and walkable-interior vehicles use plain linear progress over the scaled phase
    /// duration; other vehicles divide elapsed by TransferTimeScale first so the staged curve
    /// stretches uniformly in time.
    /// </summary>
    public static FP TransferProgress(FP elapsed, int side, int phase, HeistVehicleConfig config) => config.UsesSteps || config.WalkableInterior
        ? FPMath.Clamp01(elapsed / (TransferDurationFor(side, phase) * config.TransferTimeScale))
        : TransferProgress(elapsed / config.TransferTimeScale, side, phase);
    /// <summary>
    /// Eases travel with a smoothing band at each end and a linear middle; values past 1 −
    /// smoothing are mirrored so both ends share one formula. At y = smoothing (x = 1) the ramp
    /// gives smoothing·½/(1 − smoothing) and the linear branch gives (smoothing − smoothing/2)/(1 −
    /// smoothing), so the pieces meet, and y = 0.5 maps to 0.5.
    /// </summary>
    public static FP WalkTravel(FP progress) {
      var y = FPMath.Clamp01(progress);
      var smoothing = HeistMath.F(150);
      var reverse = y > FP._1 - smoothing;
      if (reverse) y = FP._1 - y;
      FP value;
      if (y < smoothing) {
        var x = y / smoothing;
        value = smoothing * (x * x * x - x * x * x * x / FP._2) / (FP._1 - smoothing);
      } else value = (y - smoothing / FP._2) / (FP._1 - smoothing);
      return reverse ? FP._1 - value : value;
    }
    /// <summary>
    /// Smoothstep over a progress window that starts at F(370) and spans F(530): below the window
    /// it returns 0, above it 1, and at the window's midpoint x = 0.5 gives 0.25·(3 − 1) = 0.5.
    /// </summary>
    public static FP TransferTravel(FP progress) {
      var x = FPMath.Clamp01((progress - HeistMath.F(370)) / HeistMath.F(530));
      return x * x * (FP._3 - FP._2 * x);
    }

    /// <summary>
    /// Each vehicle gets its array index as SpawnIndex, and each station gets a separate state
    /// entity whose Index points back into the stations array.
    /// </summary>
    public override void OnInit(Frame frame) {
      var vehicles = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Vehicles;
      for (var i = 0; i < vehicles.Length; i++) Spawn(frame, vehicles[i], i);
      var stations = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).VehicleStations;
      for (var i = 0; i < stations.Length; i++)
        frame.Add(frame.Create(), new HeistVehicleStationState { Index = i });
    }

    /// <summary>
    /// Builds the vehicle from its prototype, places it, and starts it at full health; the
    /// collider, body and callbacks are all added before returning so the entity is drivable on the
    /// next Update.
    /// </summary>
    public static unsafe EntityRef Spawn(Frame frame, HeistVehicleDefinition spawn, int spawnIndex = -1) {
      var config = frame.FindAsset<HeistVehicleConfig>(spawn.Config);
      var entity = frame.Create(spawn.Prototype);
      frame.Set(entity, new Transform3D { Position = spawn.Position, Rotation = spawn.Rotation });
      frame.Set(entity,
                new HeistVehicle { Config = spawn.Config, SpawnIndex = spawnIndex, Health = config.Damage.MaximumHealth });
      // The avoidance obstacle is added only when a horde config exists; its radius is the length
      // of the horizontal body extents, and Update keeps its Velocity in step with the body.
      if (HeistHordeSystem.Config(frame) != null)
        frame.Add(entity, new NavMeshAvoidanceObstacle {
          IsActive = true, AvoidanceLayer = 0, Radius = config.BodyExtents.XZ.Magnitude
        });
      // Walkable vehicles get a compound of cabin boxes in which the slot at EntranceRampIndex is
      // replaced by RampBox(0) and tagged, plus the tagged entrance blocker as the final shape.
      if (config.WalkableInterior) {
        var compound = Shape3D.CreatePersistentCompound();
        for (var i = 0; i < config.CabinCollision.Length; i++) {
          var item = i == config.EntranceRampIndex ? config.RampBox(0) : config.CabinCollision[i];
          var shape = Shape3D.CreateBox(item.Extents, item.Center, FPQuaternion.Euler(item.Euler));
          if (i == config.EntranceRampIndex) shape.UserTag = RampTag;
          compound.Compound.AddShape(frame, ref shape);
        }
        var entrance = EntranceShape(config);
        compound.Compound.AddShape(frame, ref entrance);
        frame.Add(entity, PhysicsCollider3D.Create(frame, compound));
        compound.Compound.FreePersistent(frame);
      } else frame.Add(entity,
                       PhysicsCollider3D.Create(frame, Shape3D.CreateBox(config.BodyExtents, config.BodyCenter)));
      var body = PhysicsBody3D.CreateDynamic(config.Mass, HeistMath.F(35), HeistMath.F(900), centerOfMass: config.CenterOfMass);
      body.UseContinuousCollisionDetection = true;
      frame.Add(entity, body);
      frame.Physics3D.SetCallbacks(entity, CallbackFlags.OnDynamicCollision | CallbackFlags.OnDynamicTrigger);
      // Runs only when the config differs from the defaults; ResetInertia is called after both
      // writes so the body's inertia reflects the new center of mass and scale.
      if (config.OverrideCenterOfMass || config.InertiaScale != FP._1) {
        var pointer = frame.Unsafe.GetPointer<PhysicsBody3D>(entity);
        if (config.OverrideCenterOfMass) pointer->CenterOfMass = config.CenterOfMass;
        pointer->InertiaScale = config.InertiaScale;
        pointer->ResetInertia(frame, entity);
      }
      return entity;
    }

    /// <summary>
    /// After Drive, the body's horizontal velocity is copied to the avoidance obstacle so
    /// navigating agents see the vehicle's current motion.
    /// </summary>
    public override unsafe void Update(Frame frame) {
      var candidates =
          frame.Filter<HeistVehicle, Transform3D, PhysicsBody3D>();
      while (candidates.NextUnsafe(out var entity, out var car, out var transform, out var body)) {
        Drive(frame, entity, car, transform, body, frame.FindAsset<HeistVehicleConfig>(car->Config));
        if (frame.Unsafe.TryGetPointer<NavMeshAvoidanceObstacle>(entity, out var obstacle))
          obstacle->Velocity = body->Velocity.XZ;
      }
    }

    /// <summary>
    /// Station cooldowns tick down first and are floored at zero.
    /// </summary>
    public static unsafe void InteractPlayers(Frame frame) {
      var cooldowns = frame.Filter<HeistVehicleStationState>();
      while (cooldowns.NextUnsafe(out _, out var state))
        state->Cooldown = FPMath.Max(FP._0, state->Cooldown - frame.DeltaTime);
      // Players are handled in index order 0 to 3, so when two press in the same frame the lower
      // index acts first; a raccoon is processed only when it belongs to the current index, can
      // act, is not busy in an interaction, and pressed one of the three buttons.
      for (var playerIndex = 0; playerIndex < 4; playerIndex++) {
        var actors = frame.Filter<HeistRaccoon, Transform3D>();
        while (actors.NextUnsafe(out var entity, out var raccoon, out var transform)) {
          if ((int) raccoon->Player != playerIndex || !HeistSurvival.CanAct(frame, entity) ||
              HeistSurvival.UsesInteraction(frame, entity))
            continue;
          var input = frame.GetPlayerInput(raccoon->Player);
          if (!input->Interact.WasPressed && !input->PreviousVehicle.WasPressed && !input->NextVehicle.WasPressed)
            continue;
          // A raccoon that is riding, or presses Interact while focusing a ride, is handed to
          // HeistRides; the vehicle-cycling buttons are swallowed in that case.
          if (raccoon->Ride.IsValid || input->Interact.WasPressed && frame.Has<HeistRide>(raccoon->Focus)) {
            if (input->Interact.WasPressed) HeistRides.Interact(frame, entity, raccoon);
            continue;
          }
          // Precedence after rides: generic interactions, then a carried item blocks everything
          // else, then stations (only with no focus), and finally vehicle entry or exit.
          if (input->Interact.WasPressed && HeistInteractions.Interact(frame, entity, raccoon, transform)) continue;
          if (raccoon->CarriedItem.IsValid) continue;
          if (!raccoon->Focus.IsValid && HeistVehicleStations.Interact(frame, raccoon, transform->Position, input)) continue;
          if (input->Interact.WasPressed) Interact(frame, entity, raccoon, transform);
        }
      }
    }

    /// <summary>
    /// Order matters: transfers advance before input is read, so a driver who finishes entering
    /// this frame drives at once, and the door and entrance state is settled before brake and
    /// throttle are derived from it.
    /// </summary>
    private static unsafe void Drive(Frame frame, EntityRef entity, HeistVehicle* car, Transform3D* transform,
                                     PhysicsBody3D* body, HeistVehicleConfig c) {
      var dt = frame.DeltaTime;
      var up = transform->Rotation * FPVector3.Up;
      var localVelocity = FPQuaternion.Inverse(transform->Rotation) * body->Velocity;
      // Speed is the body's velocity along the vehicle's own forward axis, so it is negative while
      // rolling backwards.
      car->Speed = localVelocity.Z;
      FP drive = 0, steer = 0;
      var braking = false;

      AdvanceTransfer(frame, entity, car, transform, c);

      var inside     = car->Driver.IsValid && frame.Has<HeistRaccoon>(car->Driver);
      // Input is read only when neither the driver nor the gunner is mid-transfer.
      var driverSeat = car->TransferPhase == 0 && car->GunnerTransferPhase == 0;
      if (car->Gunner.IsValid) {
        if (!frame.Has<HeistRaccoon>(car->Gunner)) {
          car->Gunner              = EntityRef.None;
          car->GunnerTransferPhase = 0;
        } else {
          // The gunner's transfer runs on a copy that presents gunner fields as driver fields,
          // then is written back.
          var passenger = GunnerState(*car);
          AdvanceTransfer(frame, entity, &passenger, transform, c);
          StoreGunner(car, passenger);
        }
      }
      if (inside && driverSeat) {
        var input = frame.GetPlayerInput(frame.Get<HeistRaccoon>(car->Driver).Player);
        drive = FPMath.Clamp(input->Drive.Y, -FP._1, FP._1);
        steer = FPMath.Clamp(input->Drive.X, -FP._1, FP._1);
        braking = input->Handbrake.IsDown;
        if (c.HasWindows && input->ToggleWindows.WasPressed) car->WindowsOpen = !car->WindowsOpen;
        if (c.SwitchableHeadlights && input->ToggleFlashlight.WasPressed) car->HeadlightsOn = !car->HeadlightsOn;
      } else if (!inside) {
        car->Driver          = EntityRef.None;
        car->TransferPhase   = 0;
      }
      UpdateHeldDoors(frame, car, *transform, c);
      // UpdateEntrance is told whether the driver is pressing drive; while the entrance reports
      // open, the vehicle gets no drive and full brake.
      var entranceOpen = c.WalkableInterior && UpdateEntrance(frame, entity, car, *transform, c, drive != 0);
      if (entranceOpen) {
        drive = 0;
        car->Throttle = 0;
      }
      car->WindowOpenAmount =
          HeistMath.Move(car->WindowOpenAmount, car->WindowsOpen ? FP._1 : FP._0, dt * HeistMath.F(1250));

      // Reversing means the input opposes the current motion beyond the F(250) threshold; for
      // example, rolling forward with drive −1 gives a negative product, so the vehicle brakes
      // with strength |drive| and throttle heads to zero instead of engaging reverse.
      var reversing = drive * car->Speed < -HeistMath.F(250);
      // Full brake applies when no driver is seated, the gunner is transferring, or the entrance
      // is open.
      car->Brake    = !(inside && car->TransferPhase == 0) || car->GunnerTransferPhase != 0 || entranceOpen ? FP._1
                                               : reversing        ? FPMath.Abs(drive)
                                               : FP._0;
      car->Handbraking = braking;
      car->Throttle    = HeistMath.Move(car->Throttle, reversing ? FP._0 : drive, dt * FP._4);

      // At zero or negative health the throttle is cut, the brake is full and the headlights go
      // off, but steering still updates.
      if (car->Health <= 0) {
        car->Throttle      = 0;
        car->Brake         = FP._1;
        car->HeadlightsOn  = false;
      }
      // Steering range blends from LowSpeedSteer to HighSpeedSteer as |Speed| goes from 0 to 24;
      // at a speed of 12 the clamp gives 0.5, halfway between them.
      var steerAngle = FPMath.Lerp(c.LowSpeedSteer, c.HighSpeedSteer, FPMath.Clamp01(FPMath.Abs(car->Speed) / 24));
      car->Steering   = HeistMath.Move(car->Steering, steer * steerAngle, dt * c.SteerRate);
      car->GroundedWheels = 0;
      car->Slip           = 0;
      // An exploded vehicle gets no wheel, drag or settling forces, and reports zero grounded
      // wheels and zero slip.
      if (car->ExplosionFrame > 0) return;

      var wheels = c.Wheels.Length;
      // Each wheel casts a ray from its anchor along the vehicle's down axis; Suspension is reset
      // to full length first, so a wheel with no usable hit reads as fully extended and is
      // excluded from anti-roll.
      for (var i = 0; i < wheels; i++) {
        var anchor         = transform->Position + transform->Rotation * c.Wheels[i];
        var wheelRadius    = c.WheelRadius(i);
        car->WheelRotation[i] = (car->WheelRotation[i] + car->Speed * dt / wheelRadius) % (2 * FP.Pi);
        var distance = c.SuspensionLength + wheelRadius;
        car->Suspension[i] = c.SuspensionLength;
        // Hits whose normal is too far from the vehicle's up axis (dot below F(250)) count as no
        // ground.
        if (!ClosestHit(frame, entity, anchor, -up, distance, out var floor, default) ||
            FPVector3.Dot(floor.Normal, up) < HeistMath.F(250)) continue;
        car->GroundedWheels++;
        var ride = FPMath.Clamp((floor.Point - anchor).Magnitude - wheelRadius, FP._0, c.SuspensionLength);
        car->Suspension[i] = ride;
        var pointVelocity = body->GetPointVelocity(floor.Point, transform);
        var compression   = c.SuspensionLength - ride;
        // Spring force from compression minus damping along up, clamped between zero and Mass·16
        // so the suspension can push but never pull the body down.
        var normalForce   = FPMath.Clamp(compression * c.Spring - FPVector3.Dot(pointVelocity, up) * c.Damper, FP._0,
                                       c.Mass * 16);
        body->AddForceAtPosition(up * normalForce, anchor, transform);
        // Wheels 0 and 1 steer and carry no drive force; the drive and handbrake shares divide by
        // wheels − 2, so configs need more than two wheels.
        var steeredWheel = i < 2;
        var steerRotation =
            steeredWheel ? transform->Rotation * FPQuaternion.Euler(0, car->Steering, 0) : transform->Rotation;
        var tireForward = steerRotation * FPVector3.Forward;
        // The tire's forward axis is projected onto the ground plane, so grip forces stay tangent
        // to the surface on slopes.
        tireForward  = (tireForward - floor.Normal * FPVector3.Dot(tireForward, floor.Normal)).Normalized;
        var right   = FPVector3.Cross(floor.Normal, tireForward).Normalized;
        var lateral = FPVector3.Dot(pointVelocity, right);
        var forward = FPVector3.Dot(pointVelocity, tireForward);
        // Friction budget is normal force times grip: front wheels use TireGrip, rear wheels scale
        // it by RearGrip, or HandbrakeGrip while the handbrake is held.
        var grip    = c.TireGrip * (steeredWheel ? FP._1 : braking ? c.HandbrakeGrip : c.RearGrip);
        var maximum = normalForce * grip;
        // Cornering force opposes sideways sliding with this wheel's share of mass, clamped to the
        // friction budget.
        var cornerForce =
            FPMath.Clamp(-lateral * c.Mass * c.CornerStiffness / wheels, -maximum, maximum);
        var targetSpeed = car->Throttle >= 0 ? c.TopSpeed : c.ReverseSpeed;
        // Drive force fades linearly over the last 7 units below the target speed; with target 20
        // and speed 16 the factor is 4/7, and at or above 20 it is zero.
        var driveForce  = steeredWheel
                              ? FP._0
                              : car->Throttle * c.EngineForce / (wheels - 2) *
                                    FPMath.Clamp01((targetSpeed - FPMath.Abs(car->Speed)) / 7);
        var brakeForce = car->Brake * c.BrakeForce / wheels +
                         (!steeredWheel && braking ? c.BrakeForce / (wheels - 2) : FP._0);
        // An extra holding drag is added when the driver is giving almost no drive input.
        var rollingDrag =
            c.RollingResistance / wheels + (FPMath.Abs(drive) < HeistMath.F(50) ? c.Mass * HeistMath.F(400) / wheels : FP._0);
        // Brake and drag are capped at the force that would cancel this wheel's share of forward
        // velocity in one step, and applied against Sign(forward), so braking stops the wheel
        // without pushing it backwards.
        var opposition = FPMath.Min(brakeForce + rollingDrag, FPMath.Abs(forward) * c.Mass / (wheels * dt));
        driveForce -= FPMath.Sign(forward) * opposition;
        var forceVector   = right * cornerForce + tireForward * driveForce;
        // Dividing by mass before taking the magnitude keeps the squared fixed-point components
        // smaller for large forces; multiplying back gives the same magnitude.
        var forceMagnitude = (forceVector / c.Mass).Magnitude * c.Mass;
        // Combined cornering and drive force is scaled down onto the friction limit, and tiny
        // forces are left alone.
        if (forceMagnitude > maximum && forceMagnitude > HeistMath.F(1)) forceVector *= maximum / forceMagnitude;
        var contact = floor.Point + up * HeistMath.F(240);
        body->AddForceAtPosition(forceVector, contact, transform);
        // Slip reports the largest sideways speed among the grounded wheels this step.
        car->Slip = FPMath.Max(car->Slip, FPMath.Abs(lateral));
      }

      // Wheels pair into axles as (0,1), (2,3) and so on; the force is proportional to the
      // difference in suspension travel, pushing the less compressed side down and the more
      // compressed side up, applied only to wheels that touched ground.
      for (var axle = 0; axle < wheels / 2; axle++) {
        var left          = axle * 2;
        var right         = left + 1;
        var antiRollForce = (car->Suspension[left] - car->Suspension[right]) * c.AntiRoll;
        if (car->Suspension[left] <
            c.SuspensionLength) body->AddForceAtPosition(-up * antiRollForce, transform->Position + transform->Rotation * c.Wheels[left], transform);
        if (car->Suspension[right] <
            c.SuspensionLength) body->AddForceAtPosition(up * antiRollForce, transform->Position + transform->Rotation * c.Wheels[right], transform);
      }

      var speed = body->Velocity.Magnitude;
      // Aerodynamic drag grows with the square of speed and acts against the velocity.
      body->AddForce(-body->Velocity * speed * c.AeroDrag);
      // Downforce grows with the square of forward speed and is capped at 7000, and it needs at
      // least two grounded wheels.
      if (car->GroundedWheels >= 2)
        body->AddForce(-up * FPMath.Min((FP)7000, car->Speed * car->Speed * c.Downforce));
      // Settling: with no input, all wheels grounded, the vehicle upright and nearly still,
      // horizontal velocity and yaw rate are zeroed and the horizontal force and yaw torque
      // already accumulated this step are cancelled, so a parked vehicle does not creep.
      if (drive == 0 && car->Throttle == 0 && car->GroundedWheels == wheels && up.Y >= HeistMath.F(900) &&
          FPMath.Abs(body->Velocity.X) < HeistMath.F(20) &&
          FPMath.Abs(body->Velocity.Z) < HeistMath.F(20) &&
          FPMath.Abs(body->Velocity.Y) < HeistMath.F(150) && body->AngularVelocity.Magnitude < HeistMath.F(20)) {
        body->Velocity.X = body->Velocity.Z = 0;
        body->AngularVelocity.Y = 0;
        body->AddForce(-body->Force.XZ.XOY);
        body->AddTorque(-FPVector3.Up * body->Torque.Y);
        car->Speed = 0;
      }
    }

    /// <summary>
    /// Operates on driver fields only; the gunner goes through GunnerState and StoreGunner. On that
    /// copy the Throttle write is discarded, because StoreGunner does not copy Throttle.
    /// </summary>
    private static unsafe void AdvanceTransfer(Frame frame, EntityRef entity, HeistVehicle* car,
                                              Transform3D* transform, HeistVehicleConfig c) {
      if (car->Driver.IsValid && !frame.Has<HeistRaccoon>(car->Driver)) {
        car->Driver = EntityRef.None;
        car->TransferPhase = 0;
      }
      if (!car->Driver.IsValid || car->TransferPhase == 0) return;
      var dt = frame.DeltaTime;
      car->Throttle = 0;
      var duration = TransferDurationFor(car->DoorSide, car->TransferPhase) * c.TransferTimeScale;
      // Elapsed is capped at the duration, so the completion check below fires on the step the
      // duration is reached.
      car->TransferElapsed = FPMath.Min(duration, car->TransferElapsed + dt);
      if (car->TransferElapsed < duration) return;
      // A finished exit is checked again at its target, because the spot may have become blocked
      // during the transfer.
      var blocked = car->TransferPhase == Exiting && !ClearExit(frame, entity, car->Driver, *transform, car->TransferPoint);
      // A successful exit clears every movement and intent field on the raccoon, reactivates and
      // teleports its KCC, and faces it along TransferRotation.
      if (car->TransferPhase == Exiting && !blocked) {
        var passenger = car->Driver;
        var raccoon = frame.Unsafe.GetPointer<HeistRaccoon>(passenger);
        raccoon->Vehicle  = EntityRef.None;
        raccoon->SupportVehicle = EntityRef.None;
        raccoon->SurfaceVelocity = FPVector3.Zero;
        raccoon->Velocity = FPVector3.Zero;
        raccoon->VerticalSpeed = 0;
        raccoon->TurnIntent = raccoon->TurnRate = raccoon->AngularVelocity = 0;
        raccoon->Pivoting = raccoon->Moving = raccoon->Preparing = raccoon->Assisting = raccoon->HasPlan = false;
        raccoon->Direction = car->TransferRotation * FPVector3.Forward;
        var kcc = frame.Unsafe.GetPointer<KCC>(passenger);
        kcc->SetActive(true);
        kcc->Teleport(frame, car->TransferPoint);
        kcc->SetLookRotation(car->TransferRotation);
        kcc->SetKinematicVelocity(FPVector3.Zero);
        kcc->SetDynamicVelocity(FPVector3.Zero);
        frame.Unsafe.GetPointer<Transform3D>(passenger)->Rotation = car->TransferRotation;
        // For non-walkable vehicles the door used stays held: side +1 sets bit 2, side −1 sets bit
        // 1, and UpdateHeldDoors releases it once the doorway is empty.
        if (!c.WalkableInterior) car->HeldDoorMask |= car->DoorSide == Entering ? 2 : 1;
        car->Driver = EntityRef.None;
      }
      // A blocked exit turns into re-entry from the start, and the sequence is incremented as it
      // is whenever a new transfer begins; a completed entry simply becomes seated (phase 0).
      car->TransferPhase    = blocked ? Entering : 0;
      if (blocked) {
        car->TransferElapsed  = 0;
        car->TransferSequence++;
      }
    }


    /// <summary>
    /// The gunner, when present, controls and seats the weapon; otherwise the driver does.
    /// </summary>
    public static EntityRef WeaponController(HeistVehicle car) => car.Gunner.IsValid ? car.Gunner : car.Driver;
    public static bool WeaponSeated(HeistVehicle car) => car.Gunner.IsValid ? car.GunnerTransferPhase == 0 : car.TransferPhase == 0;

    /// <summary>
    /// Returns a copy with the gunner's fields moved into the driver slots, so Driver equals Gunner
    /// on the copy; the caller must pass any changes back through StoreGunner.
    /// </summary>
    public static HeistVehicle GunnerState(HeistVehicle car) {
      car.Driver = car.Gunner;
      car.TransferPhase = car.GunnerTransferPhase;
      car.TransferSequence = car.GunnerTransferSequence;
      car.TransferElapsed = car.GunnerTransferElapsed;
      car.TransferPoint = car.GunnerTransferPoint;
      car.TransferRotation = car.GunnerTransferRotation;
      car.DoorSide = car.GunnerDoorSide;
      return car;
    }

    /// <summary>
    /// HeldDoorMask is OR-merged rather than copied, so a door held by a gunner exit is kept
    /// alongside the driver's.
    /// </summary>
    private static unsafe void StoreGunner(HeistVehicle* car, HeistVehicle passenger) {
      car->Gunner              = passenger.Driver;
      car->GunnerTransferPhase = passenger.TransferPhase;
      car->GunnerTransferSequence = passenger.TransferSequence;
      car->GunnerTransferElapsed  = passenger.TransferElapsed;
      car->GunnerTransferPoint    = passenger.TransferPoint;
      car->GunnerTransferRotation = passenger.TransferRotation;
      car->GunnerDoorSide         = passenger.DoorSide;
      car->HeldDoorMask |= passenger.HeldDoorMask;
    }

    private static unsafe void Interact(Frame frame, EntityRef player, HeistRaccoon* raccoon, Transform3D* transform) {
      // A raccoon whose vehicle reference points at an entity without HeistVehicle is detached and
      // its KCC reactivated.
      if (raccoon->Vehicle.IsValid) {
        if (!frame.Unsafe.TryGetPointer<HeistVehicle>(raccoon->Vehicle, out var car)) {
          raccoon->Vehicle = EntityRef.None;
          frame.Unsafe.GetPointer<KCC>(player)->SetActive(true);
        }
        else if (car->Gunner == player) {
          var passenger = GunnerState(*car);
          BeginExit(frame, player, raccoon, &passenger);
          StoreGunner(car, passenger);
        }
        else if (car->Driver == player) BeginExit(frame, player, raccoon, car);
      } else {
        // Only the vehicle the raccoon is focusing can be chosen, and only while it moves slowly.
        var candidates =
            frame.Filter<HeistVehicle, Transform3D, PhysicsBody3D>();
        var bestEntity = EntityRef.None;
        var bestDistance = FP.MaxValue;
        var bestSide = -1;
        var entrance = false;
        while (candidates.NextUnsafe(out var entity, out var car, out var carTransform, out var body)) {
          if (entity != raccoon->Focus) continue;
          if (body->Velocity.Magnitude > 2) continue;
          var config         = frame.FindAsset<HeistVehicleConfig>(car->Config);
          var carLocalPosition = FPQuaternion.Inverse(carTransform->Rotation) * (transform->Position - carTransform->Position);
          if (config.WalkableInterior) {
            if (body->Velocity.Magnitude > HeistMath.F(200)) continue;
            // The entrance competes by its squared distance in vehicle space; a door below is
            // chosen instead only if it is strictly closer, since rotation keeps both distances on
            // the same scale.
            var entrancePenalty = (carLocalPosition - config.Entrance).SqrMagnitude;
            if (entrancePenalty < HeistMath.F(1450)*HeistMath.F(1450) && entrancePenalty < bestDistance) {
              bestEntity = entity;
              bestDistance = entrancePenalty;
              entrance = true;
            }
          }
          var driverOccupied = car->Driver.IsValid;
          // With a driver present, a second player becomes gunner only if armament is enabled, no
          // gunner exists yet, and the driver is not transferring through side +1.
          if (driverOccupied && (!config.Armament.Enabled || car->Gunner.IsValid || car->TransferPhase != 0 && car->DoorSide == Entering)) continue;
          // The gunner takes side +1 and the driver then takes −1; with both seats empty, walkable
          // vehicles use +1 and others pick the side of the vehicle the player stands on.
          var side = driverOccupied ? 1
                     : car->Gunner.IsValid ? -1
                     : config.WalkableInterior ? 1
                     : carLocalPosition.X < 0 ? -1
                     : 1;
          if (!config.CanEnter(side)) continue;
          if (config.WalkableInterior && FPMath.Abs(carLocalPosition.Y - config.DriverAccessPoint.Y) > HeistMath.F(220))
            continue;
          var entry = carTransform->Position + carTransform->Rotation * config.EntryPoint(side);
          var distance = (entry - transform->Position).SqrMagnitude;
          if (distance > config.EntryRange * config.EntryRange || distance >= bestDistance) continue;
          // Line of sight is cast from above the feet toward the entry point, ignoring the player;
          // segments shorter than F(10) skip the cast because their direction would be unreliable.
          var origin = transform->Position + FPVector3.Up * HeistMath.F(350);
          var entrySegment = entry - origin;
          if (entrySegment.Magnitude > HeistMath.F(10) && ClosestHit(frame, player, origin, entrySegment.Normalized,
                                                       entrySegment.Magnitude, out var entryBlock)
                                         && entryBlock.Entity != entity)
            continue;
          bestEntity = entity;
          bestDistance = distance;
          bestSide = side;
          entrance = false;
        }
        if (!bestEntity.IsValid) return;
        var selected = frame.Unsafe.GetPointer<HeistVehicle>(bestEntity);
        // Choosing the entrance only opens or closes it; the player is not seated.
        if (entrance) ToggleEntrance(frame, bestEntity, selected);
        else {
          // TransferPoint and TransferRotation keep the player's starting pose, and the KCC is
          // disabled so only the transfer moves the player.
          if (selected->Driver.IsValid) {
            selected->Gunner             = player;
            selected->GunnerTransferPhase = Entering;
            selected->GunnerTransferElapsed = 0;
            selected->GunnerTransferSequence++;
            selected->GunnerTransferPoint   = transform->Position;
            selected->GunnerTransferRotation = transform->Rotation;
            selected->GunnerDoorSide    = bestSide;
          } else {
            selected->Driver        = player;
            selected->TransferPhase = Entering;
            selected->TransferElapsed = 0;
            selected->TransferSequence++;
            selected->TransferPoint     = transform->Position;
            selected->TransferRotation  = transform->Rotation;
            selected->DoorSide          = bestSide;
          }
          raccoon->Vehicle = bestEntity;
          raccoon->SupportVehicle = EntityRef.None;
          raccoon->SurfaceVelocity = FPVector3.Zero;
          raccoon->Moving = raccoon->Preparing = raccoon->Assisting = raccoon->HasPlan = false;
          frame.Unsafe.GetPointer<KCC>(player)->SetActive(false);
        }
      }
    }

    /// <summary>
    /// Works for either seat, since the gunner arrives as a GunnerState copy; the vehicle body and
    /// pose are read through raccoon-&gt;Vehicle.
    /// </summary>
    private static unsafe void BeginExit(Frame frame, EntityRef player, HeistRaccoon* raccoon, HeistVehicle* car) {
      var config = frame.FindAsset<HeistVehicleConfig>(car->Config);
      if (car->TransferPhase != 0) return;
      var body = frame.Get<PhysicsBody3D>(raccoon->Vehicle);
      if (body.Velocity.Magnitude > config.ExitMaxSpeed) return;
      var transform = frame.Get<Transform3D>(raccoon->Vehicle);
      // The first pass tries the side the seat was entered from (+1 if DoorSide is 1, otherwise
      // −1), and the second pass tries the opposite side.
      for (var pass = 0; pass < 2; pass++) {
        var side = pass == 0 ? (car->DoorSide == 1 ? 1 : -1)
                            : (car->DoorSide == 1 ? -1 : 1);
        // Driver equals Gunner only on a gunner copy; the gunner may leave only by side +1, and a
        // driver with a gunner aboard only by side −1.
        var gunnerSeat = car->Driver == car->Gunner;
        if (gunnerSeat && side != 1 || !gunnerSeat && car->Gunner.IsValid && side != -1) continue;
        if (!config.CanEnter(side)) continue;
        var exitPoint = config.ExitPoint(side);
        var point     = transform.Position + transform.Rotation * exitPoint;
        FPVector3 target;
        // Walkable interiors exit a little above the exit point; other vehicles need ground within
        // 3 units below it with normal Y of at least F(700), and the target is placed just above
        // that ground.
        if (config.WalkableInterior) target = point + transform.Rotation * FPVector3.Up * HeistMath.F(25);
        else if (!ClosestHit(frame, raccoon->Vehicle, point + FPVector3.Up, FPVector3.Down, 3, out var land) ||
            land.Normal.Y < HeistMath.F(700)) continue;
        else target = land.Point + FPVector3.Up * HeistMath.F(50);
        if (!ClearExit(frame, raccoon->Vehicle, player, transform, target)) continue;
        car->TransferPhase    = Exiting;
        car->TransferElapsed  = 0;
        car->TransferSequence++;
        car->TransferPoint    = target;
        // Walkable exits face opposite the vehicle's forward; others turn 90 degrees toward the
        // side used.
        car->TransferRotation = transform.Rotation * FPQuaternion.Euler(0, config.WalkableInterior ? 180 : side * 90, 0);
        car->DoorSide         = side;
        return;
      }
    }

    /// <summary>
    /// Repeats Interact's candidate rules without changing state, reporting where and on which side
    /// the player would enter; here an entrance in range is reported and no door is considered.
    /// </summary>
    public static bool TryInteraction(Frame frame, EntityRef player, EntityRef entity, FPVector3 feet, out FPVector3 point,
                                      out int side, out bool entrance) {
      point = default;
      side = 0;
      entrance = false;
      if (!frame.TryGet<HeistVehicle>(entity, out var car) || !frame.TryGet<Transform3D>(entity, out var transform) ||
          !frame.TryGet<PhysicsBody3D>(entity, out var body) || body.Velocity.Magnitude > 2) return false;
      var config = frame.FindAsset<HeistVehicleConfig>(car.Config);
      var localPosition = FPQuaternion.Inverse(transform.Rotation) * (feet - transform.Position);
      if (config.WalkableInterior && body.Velocity.Magnitude <= HeistMath.F(200) && (localPosition - config.Entrance).SqrMagnitude < HeistMath.F(1450)*HeistMath.F(1450)) {
        point = transform.Position + transform.Rotation * config.Entrance;
        entrance = true;
      } else {
        var driverOccupied = car.Driver.IsValid;
        if (driverOccupied && (!config.Armament.Enabled || car.Gunner.IsValid || car.TransferPhase != 0 && car.DoorSide == Entering)) return false;
        side = driverOccupied ? 1
                : car.Gunner.IsValid ? -1
                : config.WalkableInterior ? 1
                : localPosition.X < 0 ? -1
                : 1;
        if (!config.CanEnter(side) || config.WalkableInterior && FPMath.Abs(localPosition.Y - config.DriverAccessPoint.Y) > HeistMath.F(220)) return false;
        point = transform.Position + transform.Rotation * config.EntryPoint(side);
        if ((point - feet).SqrMagnitude > config.EntryRange * config.EntryRange) return false;
      }
      return HeistInteractions.Visible(frame, player, entity, feet + FPVector3.Up * HeistMath.F(350), point);
    }

    /// <summary>
    /// Held bits are only ever cleared here, never set: each bit survives only if an early-stage
    /// entry through that door or a free-standing raccoon in the door's sweep renews it this frame.
    /// </summary>
    private static unsafe void UpdateHeldDoors(Frame frame, HeistVehicle* car, Transform3D pose, HeistVehicleConfig c) {
      if (c.WalkableInterior) return;
      if (car->HeldDoorMask == 0) return;
      var renew = (car->TransferPhase == Entering &&
                   TransferProgress(car->TransferElapsed, car->DoorSide, Entering, c) < HeistMath.F(930))
                      ? car->HeldDoorMask & (car->DoorSide == Entering ? 2 : 1)
                      : 0;
      // The gunner's progress is evaluated with side Entering because a gunner always boards
      // through side +1 (bit 2).
      if (car->GunnerTransferPhase == Entering &&
          TransferProgress(car->GunnerTransferElapsed, Entering, Entering, c) < HeistMath.F(930)) renew |= car->HeldDoorMask & 2;
      var rotation = FPQuaternion.Inverse(pose.Rotation);
      var actors   = frame.Filter<HeistRaccoon, Transform3D>();
      while (actors.NextUnsafe(out _, out var raccoon, out var transform)) {
        if (raccoon->Vehicle.IsValid) continue;
        var local = rotation * (transform->Position - pose.Position);
        // Loop index 0 maps to side −1 and bit 1, and index 1 maps to side +1 and bit 2.
        for (var side = 0; side < 2; side++)
          if ((car->HeldDoorMask & (1 << side)) != 0 && InDoorSweep(local, side == 0 ? -1 : 1, c))
            renew |= 1 << side;
      }
      car->HeldDoorMask &= renew;
    }

    /// <summary>
    /// Step vehicles test distance to the first step; others map the point into a normalized door
    /// space, reject it outside the height band, and measure its distance to the quarter-disc the
    /// opening door sweeps.
    /// </summary>
    private static bool InDoorSweep(FPVector3 local, int side, HeistVehicleConfig c) {
      if (c.UsesSteps) return (local - c.Steps(side)[0]).SqrMagnitude < HeistMath.F(2250);
      local -= c.BoardingOffset;
      local = new(local.X / c.BoardingScale.X, local.Y / c.BoardingScale.Y, local.Z / c.BoardingScale.Z);
      if (local.Y < -FP._1 || local.Y > HeistMath.F(1600)) return false;
      var door = new FPVector2(side * local.X - HeistMath.F(960), HeistMath.F(800) - local.Z);
      // Clamping to the positive quadrant and then to radius F(1400) gives the nearest point of
      // the swept region; a point already inside keeps swept equal to door and so tests at
      // distance zero.
      var swept = new FPVector2(FPMath.Max(FP._0, door.X), FPMath.Max(FP._0, door.Y));
      var distance = swept.Magnitude;
      if (distance > HeistMath.F(1400)) swept *= HeistMath.F(1400) / distance;
      return (door - swept).SqrMagnitude < HeistMath.F(650)*HeistMath.F(650);
    }

    private static Shape3D EntranceShape(HeistVehicleConfig c) {
      var blocker = c.EntranceBlocker;
      var shape = Shape3D.CreateBox(blocker.Extents, blocker.Center, FPQuaternion.Euler(blocker.Euler));
      shape.UserTag = EntranceTag;
      return shape;
    }

    /// <summary>
    /// For walkable vehicles bit 2 is the open flag; opening always succeeds, closing requires
    /// EntranceClear, and either way the other bits are cleared.
    /// </summary>
    private static unsafe void ToggleEntrance(Frame frame, EntityRef entity, HeistVehicle* car) {
      var config = frame.FindAsset<HeistVehicleConfig>(car->Config);
      var open = (car->HeldDoorMask & 2) != 0;
      if (open && !EntranceClear(frame, frame.Get<Transform3D>(entity), config)) return;
      car->HeldDoorMask = open ? 0 : 2;
    }

    private static unsafe bool EntranceClear(Frame frame, Transform3D pose, HeistVehicleConfig c) {
      var rotation = FPQuaternion.Inverse(pose.Rotation);
      // The inner edge of the checked box is the stowed ramp's near face when a ramp exists,
      // otherwise a fixed offset in from the entrance.
      var edge = c.EntranceRampIndex >= 0 ? c.EntranceRampStowed.Center.X - c.EntranceRampStowed.Extents.X
                                         : c.Entrance.X - HeistMath.F(900);
      var actors = frame.Filter<HeistRaccoon, Transform3D>();
      while (actors.NextUnsafe(out _, out var raccoon, out var transform)) {
        if (raccoon->Vehicle.IsValid) continue;
        var local = rotation * (transform->Position - pose.Position);
        // Any raccoon outside a vehicle inside this vehicle-space box, with margins on every side
        // and height up to above the driver access point, keeps the entrance from closing.
        if (local.X > edge - HeistMath.F(280) && local.X < c.Entrance.X + HeistMath.F(500) &&
            FPMath.Abs(local.Z - c.Entrance.Z) <
                c.EntranceBlocker.Extents.Z + HeistMath.F(300) && local.Y > -HeistMath.F(400) &&
            local.Y < c.DriverAccessPoint.Y + HeistMath.F(600))
          return false;
      }
      return true;
    }

    private static unsafe bool ClearExit(Frame frame, EntityRef vehicle, EntityRef player, Transform3D pose,
                                         FPVector3 position) {
      var config = frame.FindAsset<HeistVehicleConfig>(frame.Get<HeistVehicle>(vehicle).Config);
      // Walkable vehicles need to be upright enough; other vehicles need walkable ground below the
      // target.
      if (config.WalkableInterior) {
        var upright = pose.Rotation * FPVector3.Up;
        if (upright.Y < HeistMath.F(700)) return false;
      } else {
        if (!ClosestHit(frame, vehicle, position + FPVector3.Up * HeistMath.F(350), FPVector3.Down, HeistMath.F(500),
                    out var landing) ||
            landing.Normal.Y < HeistMath.F(700)) return false;
      }
      var seat   = pose.Position + pose.Rotation * config.Seat;
      var exitVector = position + FPVector3.Up * HeistMath.F(320) - seat;
      // The ray from the seat to a point above the target ignores both the vehicle and the player;
      // any other hit blocks the exit.
      if (ClosestHit(frame, vehicle, seat, exitVector.Normalized, exitVector.Magnitude, out _, player)) return false;
      // A capsule overlap at the target must touch nothing but the player, and for walkable
      // interiors the vehicle itself; no other raccoon may stand within the F(490) squared
      // distance.
      var blockers = frame.Physics3D.OverlapShape(position + FPVector3.Up * HeistMath.F(360), FPQuaternion.Identity,
                                                  Shape3D.CreateCapsule(HeistMath.F(260), HeistMath.F(110)), -1, Solids);
      for (var i = 0; i < blockers.Count; i++)
        if (blockers[i].Entity != player && (!config.WalkableInterior || blockers[i].Entity != vehicle))
          return false;
      var actors = frame.Filter<HeistRaccoon, Transform3D>();
      while (actors.NextUnsafe(out var entity, out _, out var transform))
        if (entity != player && (transform->Position - position).SqrMagnitude < HeistMath.F(490))
          return false;
      return true;
    }

    /// <summary>
    /// Picks the nearest hit by squared distance to the origin, skipping the ignored entities; it
    /// returns false and a default hit when nothing remains, and a default ignoreAlso is never
    /// matched.
    /// </summary>
    private static bool ClosestHit(Frame frame, EntityRef ignore, FPVector3 origin, FPVector3 direction, FP distance,
                               out Hit3D closest, EntityRef ignoreAlso = default) {
      var hits    = frame.Physics3D.RaycastAll(origin, direction, distance, -1, Solids);
      var closestDistance = FP.MaxValue;
      closest = default;
      var found = false;
      for (var i = 0; i < hits.Count; i++) {
        var hit = hits[i];
        if (hit.Entity == ignore || ignoreAlso.IsValid && hit.Entity == ignoreAlso) continue;
        var distanceSquared = (hit.Point - origin).SqrMagnitude;
        if (distanceSquared >= closestDistance) continue;
        closest         = hit;
        closestDistance = distanceSquared;
        found        = true;
      }
      return found;
    }
  }
}
