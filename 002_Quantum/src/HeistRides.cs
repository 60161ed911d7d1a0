/*
 * Spawns a ride for each entry in the world's Rides list and simulates skateboards and scooters
 * under a raccoon. Interact mounts or dismounts, swapping the KCC to rider size and disabling the
 * ride's collider, and Release reverses both. While a raccoon is mounted, BeforeMove turns input
 * into KCC velocities and AfterMove reconciles the result into crashes, ramp launches and scored
 * landings; both hand off to HeistGrind first. Update makes each ridden ride copy its rider's
 * transform.
 */
using Photon.Deterministic;
using Quantum.Physics3D;
using System;

namespace Quantum
{
    public class HeistRides : SystemMainThread
    {
        /// <summary>
        /// Trick ids stored in HeistRide.Trick; 0 means no trick.
        /// </summary>
        public const int BoardFlip = 1;
        public const int Tailwhip = 2;
        public const int PopShuvit = 3;

        public static FP TrickDuration(int trick) { return trick == PopShuvit ? HeistMath.F(500) : HeistMath.F(580); }

        /// <summary>
        /// Scooters always tailwhip, and skateboards alternate between flip and pop shuvit. On a
        /// skateboard the trick must fit the estimated flight time: AirTime plus
        /// 2·verticalSpeed/Gravity minus a margin. For example, speed 9 with Gravity 18 gives one
        /// second before the margin. With too little time the ride is left unchanged, NextShuvit
        /// included.
        /// </summary>
        internal static unsafe void StartTrick(HeistRide* ride, HeistRideConfig config, FP verticalSpeed)
        {
            int trick = config.Kind == HeistRideKind.Scooter ? Tailwhip : ride->NextShuvit ? PopShuvit : BoardFlip;
            FP duration = TrickDuration(trick);
            if (config.Kind == HeistRideKind.Skateboard)
            {
                FP remaining = ride->AirTime + 2 * verticalSpeed / config.Gravity - HeistMath.F(80);
                if (remaining < HeistMath.F(300)) return;
                duration = FPMath.Min(duration, remaining);
            }
            ride->Trick = trick;
            ride->TrickDuration = duration;
            if (config.Kind == HeistRideKind.Skateboard) ride->NextShuvit = !ride->NextShuvit;
            ride->TrickTime = 0;
            ride->TrickSequence++;
        }

        public static HeistRideConfig Config(Frame f, HeistRide ride)
        {
            return f.FindAsset<HeistRideConfig>(f.FindAsset<HeistWorld>(f.RuntimeConfig.HeistWorld).Rides[ride.Index].Config);
        }

        public override void OnInit(Frame f)
        {
            var rides = f.FindAsset<HeistWorld>(f.RuntimeConfig.HeistWorld).Rides;
            for (int i = 0; i < rides.Length; i++)
            {
                var setup = rides[i];
                var config = f.FindAsset<HeistRideConfig>(setup.Config);
                var entity = f.Create(setup.Prototype);
                f.Set(entity, new HeistRide { Index = i, Grounded = true });
                f.Set(entity, new Transform3D { Position = setup.Position, Rotation = setup.Rotation });
                f.Add(entity, new View { Current = config.View });
                f.Add(entity, PhysicsCollider3D.Create(f, Shape3D.CreateBox(config.ParkedExtents, FPVector3.Up * config.ParkedExtents.Y)));
            }
        }

        public override unsafe void Update(Frame f)
        {
            var rides = f.Filter<HeistRide, Transform3D>();
            while (rides.NextUnsafe(out var entity, out var ride, out var transform))
            {
                if (!ride->Rider.IsValid) continue;
                // A ride whose rider no longer has a HeistRaccoon is freed and its collider
                // re-enabled, and a caught rider is released by force. Otherwise the ride copies
                // the rider's transform.
                if (!f.Unsafe.TryGetPointer<HeistRaccoon>(ride->Rider, out var raccoon))
                {
                    ride->Rider = default;
                    f.Unsafe.GetPointer<PhysicsCollider3D>(entity)->Enabled = true;
                    continue;
                }
                if (raccoon->Caught) { Release(f, ride->Rider, raccoon, true); continue; }
                var source = f.Get<Transform3D>(ride->Rider);
                transform->Position = source.Position;
                transform->Rotation = source.Rotation;
            }
        }

        /// <summary>
        /// Toggles riding. A mounted raccoon tries a voluntary Release, which can fail. Mounting
        /// needs a free ride in focus, a grounded and eligible raccoon, room for the rider capsule
        /// at the ride, and a clear sweep from the feet to the ride.
        /// </summary>
        public static unsafe void Interact(Frame f, EntityRef player, HeistRaccoon* motor)
        {
            if (motor->Ride.IsValid) { Release(f, player, motor, false); return; }
            if (motor->Caught || motor->CarriedItem.IsValid || motor->Vehicle.IsValid || !f.Unsafe.TryGetPointer<HeistRide>(motor->Focus, out var ride) || ride->Rider.IsValid) return;
            var entity = motor->Focus;
            var kcc = f.Unsafe.GetPointer<KCC>(player);
            var transform = f.Get<Transform3D>(entity);
            var config = Config(f, *ride);
            if (!kcc->Data.IsGrounded || !HeistInteractions.Eligible(f, player, entity, kcc->Data.TargetPosition, out _) || !Clear(f, player, entity, transform.Position, config.RiderRadius, config.RiderHeight)) return;
            var delta = transform.Position - kcc->Data.TargetPosition;
            // The sweep ignores only the raccoon and the ride, so anything else between them
            // blocks mounting.
            var space = f.Physics3D.ShapeCastAll(kcc->Data.TargetPosition + FPVector3.Up * (config.RiderHeight / 2 + HeistMath.F(30)), FPQuaternion.Identity, Shape3D.CreateCapsule(config.RiderRadius, config.RiderHeight / 2 - config.RiderRadius), delta, options: QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            for (int i = 0; i < space.Count; i++) if (space[i].Entity != player && space[i].Entity != entity) return;
            // Mounting clears the raccoon's walking state and the ride's motion, trick and grind
            // state. MountTime then keeps drive and jump charge off in BeforeMove until it runs
            // out.
            motor->Ride = entity; motor->Focus = default; motor->Sneaking = motor->Assisting = motor->HasPlan = motor->Preparing = default; motor->SurfaceVelocity = motor->Velocity = FPVector3.Zero; motor->Recovery = motor->Narrowness = motor->Crouch = motor->VerticalSpeed = 0; motor->JumpRequested = -1000;
            ride->Rider = player; ride->Speed = ride->PushPhase = ride->Charge = ride->AirTime = ride->Spin = ride->Recovery = 0; ride->MountTime = HeistMath.F(300); ride->Trick = 0; ride->TrickDuration = 0; ride->TrickTime = 0; ride->Grounded = true; ride->Grinding = false; ride->GrindTime = 0; ride->RailCooldown = 0;
            ride->GroundTangent = FPVector3.Zero;
            kcc->Teleport(f, transform.Position);
            kcc->Data.LookYaw = HeistMath.Yaw(transform.Rotation * FPVector3.Forward);
            kcc->Data.Height = config.RiderHeight; kcc->Data.Radius = config.RiderRadius;
            // The rider now stands inside the ride, so its collider stays off until Release turns
            // it back on.
            f.Unsafe.GetPointer<PhysicsCollider3D>(entity)->Enabled = false;
        }

        /// <summary>
        /// Returns false when a voluntary dismount is refused: the rider is airborne, faster than
        /// HeistMath.F(3500), or has no landing spot. A forced release always succeeds, and a
        /// missing ride entity only clears the reference.
        /// </summary>
        public static unsafe bool Release(Frame f, EntityRef player, HeistRaccoon* motor, bool forced)
        {
            if (!f.Unsafe.TryGetPointer<HeistRide>(motor->Ride, out var ride)) { motor->Ride = EntityRef.None; return true; }
            var kcc = f.Unsafe.GetPointer<KCC>(player);
            if (!forced && (!kcc->Data.IsGrounded || ride->Speed > HeistMath.F(3500))) return false;
            var transform = f.Unsafe.GetPointer<Transform3D>(motor->Ride);
            FPVector3 feet = kcc->Data.TargetPosition, spawn = feet, right = FPVector3.Cross(FPVector3.Up, transform->Rotation * FPVector3.Forward);
            bool found = false;
            // Tries the ride's right, left, front and back in that order. A spot needs walkable
            // ground below, room for the walking capsule restored further down, and line of sight
            // from the rider.
            for (int i = 0; i < 4; i++)
            {
                var offset = i < 2 ? right * (i == 0 ? HeistMath.F(750) : -HeistMath.F(750)) : transform->Rotation * FPVector3.Forward * (i == 2 ? HeistMath.F(950) : -HeistMath.F(950));
                if (!(Ground(f, player, motor->Ride, feet + offset + FPVector3.Up * HeistMath.F(350), HeistMath.F(700), out var point) && Clear(f, player, motor->Ride, point, HeistMath.F(230), HeistMath.F(620))) || !HeistInteractions.Visible(f, player, motor->Ride, feet + FPVector3.Up * HeistMath.F(350), point + FPVector3.Up * HeistMath.F(350))) continue;
                spawn = point; found = true; break;
            }
            if (!found && !forced) return false;
            // A forced release in the air drops the ride onto ground found by a length-5 ray from
            // just above the feet, or else back to its spawn pose. Without a found spot the rider
            // is not teleported.
            if (forced && !kcc->Data.IsGrounded)
            {
                if (Ground(f, player, motor->Ride, feet + FPVector3.Up * HeistMath.F(200), 5, out var point)) transform->Position = point;
                else { var definition = f.FindAsset<HeistWorld>(f.RuntimeConfig.HeistWorld).Rides[ride->Index]; transform->Position = definition.Position; transform->Rotation = definition.Rotation; }
            }
            ride->Rider = default; ride->Speed = ride->PushPhase = ride->Charge = ride->AirTime = ride->Spin = 0;
            ride->Grinding = false; ride->RailCooldown = ride->GrindTime = 0;
            ride->GroundTangent = FPVector3.Zero;
            ride->Pushing = ride->Braking = false;
            ride->Trick = 0; ride->TrickDuration = ride->TrickTime = 0; ride->Combo = 0;
            f.Unsafe.GetPointer<PhysicsCollider3D>(motor->Ride)->Enabled = true;
            motor->Ride = EntityRef.None; motor->Velocity = motor->SurfaceVelocity = FPVector3.Zero; motor->VerticalSpeed = 0; motor->JumpRequested = motor->LastJump = -1000; motor->Recovery = HeistMath.F(250);
            kcc->Data.Height = HeistMath.F(620); kcc->Data.Radius = HeistMath.F(230);
            if (found) kcc->Teleport(f, spawn);
            return true;
        }

        /// <summary>
        /// Capsule overlap that ignores the raccoon and the ride. Max keeps the half-length
        /// non-negative when height is less than twice the radius.
        /// </summary>
        private static bool Clear(Frame f, EntityRef player, EntityRef ride, FPVector3 feet, FP radius, FP height)
        {
            var hits = f.Physics3D.OverlapShape(feet + FPVector3.Up * (height / 2 + HeistMath.F(30)), FPQuaternion.Identity, Shape3D.CreateCapsule(radius, FPMath.Max(0, height / 2 - radius)), options: QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            for (int i = 0; i < hits.Count; i++) if (hits[i].Entity != player && hits[i].Entity != ride) return false;
            return true;
        }

        /// <summary>
        /// Picks the nearest downward hit whose normal Y is at least HeistMath.F(670), ignoring the
        /// raccoon and the ride. point is lifted by HeistMath.F(5) and stays at origin when nothing
        /// qualifies.
        /// </summary>
        private static bool Ground(Frame f, EntityRef player, EntityRef ride, FPVector3 origin, FP distance, out FPVector3 point)
        {
            point = origin;
            var hits = f.Physics3D.RaycastAll(origin, FPVector3.Down, distance, options: QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            FP best = FP.MaxValue; for (int i = 0; i < hits.Count; i++) { var hit = hits[i]; if (hit.Entity == player || hit.Entity == ride || hit.Normal.Y < HeistMath.F(670) || hit.CastDistanceNormalized >= best) continue; best = hit.CastDistanceNormalized; point = hit.Point + FPVector3.Up * HeistMath.F(5); }
            return best != FP.MaxValue;
        }

        /// <summary>
        /// Runs before the KCC moves a mounted raccoon. HeistGrind gets the first call and ends
        /// this method when it handles the frame; otherwise timers decay, the combo drops at zero
        /// ComboTimer, and the KCC's shape and limits are reset.
        /// </summary>
        public static unsafe void BeforeMove(KCCContext ctx, HeistRaccoon* motor)
        {
            Frame f = ctx.Frame; HeistRide* ride = f.Unsafe.GetPointer<HeistRide>(motor->Ride);
            HeistRideConfig config = Config(f, *ride); Input* input = f.GetPlayerInput(motor->Player);
            ref KCCData d = ref ctx.KCC->Data; var dt = f.DeltaTime; var now = f.Number * dt;
            ride->Obstructed = false;
            if (HeistGrind.BeforeMove(ctx, motor, ride, config)) return;
            ride->MountTime = FPMath.Max(0, ride->MountTime - dt); ride->Recovery = FPMath.Max(0, ride->Recovery - dt); ride->ComboTimer = FPMath.Max(0, ride->ComboTimer - dt); if (ride->ComboTimer == 0) ride->Combo = 0;
            d.Height = config.RiderHeight; d.Radius = config.RiderRadius; d.Gravity = FPVector3.Down * config.Gravity; d.MaxGroundAngle = 65; d.MaxWallAngle = 5; d.MaxHangAngle = 20; motor->Height = config.RiderHeight; if (d.IsGrounded) motor->LastGrounded = now;
            // Drive is ignored during MountTime and Recovery, and steering during Recovery.
            // Steering eases toward the stick at SteeringResponse per second.
            FP drive = ride->MountTime > 0 || ride->Recovery > 0 ? 0 : input->Drive.Y, steer = ride->Recovery > 0 ? 0 : input->Drive.X;
            ride->Steering = HeistMath.Move(ride->Steering, steer, config.SteeringResponse * dt);
            ride->Braking = d.IsGrounded && (drive < -HeistMath.F(100) || input->Sneak.IsDown);
            // Pushing needs flat-enough ground (normal Y above HeistMath.F(930)), forward drive,
            // no brake and no held jump.
            ride->Pushing = d.IsGrounded && d.GroundNormal.Normalized.Y > HeistMath.F(930) && drive > HeistMath.F(100) && !ride->Braking && !input->Jump.IsDown;
            FP previousYaw = d.LookYaw, speed = d.IsGrounded ? motor->Velocity.Magnitude : motor->Velocity.XZ.Magnitude;
            if (d.IsGrounded)
            {
                d.GroundNormal = d.GroundNormal.Normalized;
                // Rolling backwards flips forwardSign, so pushes and the heading act along the
                // direction the board actually travels.
                var forwardSign = FPVector3.Dot(motor->Velocity, HeistMath.Forward(d.LookYaw)) < 0 ? -FP._1 : FP._1;
                // Turn rate falls as speed rises, is scaled down near standstill by the lerp, and
                // is multiplied while braking.
                var turn = config.SteeringRate / (1 + speed * HeistMath.F(70)); if (ride->Braking) turn *= HeistMath.F(1450); d.LookYaw += ride->Steering * turn * dt * FPMath.Lerp(HeistMath.F(300), 1, FPMath.Clamp01(speed / HeistMath.F(700)));
                if (ride->Pushing)
                {
                    FP previousPhase = ride->PushPhase;
                    ride->PushPhase = (ride->PushPhase + dt / config.PushPeriod) % FP._1;
                    // Each stroke has a base strength plus the positive half of a sine over
                    // PushPhase, which wraps every PushPeriod. The Clamp01 factor fades thrust to
                    // zero at TopSpeed, so at half TopSpeed the thrust is halved.
                    var stroke = HeistMath.F(500) + FPMath.Max(0, FPMath.Sin(ride->PushPhase * FP.Pi * 2)) * HeistMath.F(1200);
                    speed = FPMath.Max(0, speed + forwardSign * config.PushAcceleration * drive * stroke * dt * FPMath.Clamp01(1 - speed / config.TopSpeed));
                    // Skateboards add one extra kick when the phase crosses HeistMath.F(180).
                    if (config.Kind == HeistRideKind.Skateboard && previousPhase < HeistMath.F(180) && ride->PushPhase >= HeistMath.F(180)) speed = FPMath.Max(0, speed + forwardSign * config.PushAcceleration * config.PushPeriod * drive * HeistMath.F(35) * FPMath.Clamp01(1 - speed / config.TopSpeed));
                }
                else if (config.Kind == HeistRideKind.Skateboard && d.GroundNormal.Y > HeistMath.F(930) && ride->PushPhase > 0 && !ride->Braking && !input->Jump.IsDown) { var phase = ride->PushPhase + dt / config.PushPeriod; ride->PushPhase = phase < 1 ? phase : 0; }
                else ride->PushPhase = 0;
                // Drive on a slope while descending adds thrust in proportion to how steeply the
                // ride drops relative to its speed.
                if (drive > HeistMath.F(100) && !ride->Braking && !input->Jump.IsDown && d.GroundNormal.Y <= HeistMath.F(930) && motor->Velocity.Y < 0) speed += config.PushAcceleration * drive * HeistMath.F(600) * dt * FPMath.Clamp01(-motor->Velocity.Y / FPMath.Max(1, speed));
                // Braking uses BrakeDeceleration; coasting loses RollingResistance plus drag that
                // grows with speed squared. Max stops either from reversing the ride.
                speed = FPMath.Max(0, speed - (ride->Braking ? config.BrakeDeceleration : config.RollingResistance + speed * speed * config.AirDrag) * dt);
                FPVector3 direction = HeistMath.Forward(d.LookYaw) * forwardSign, downhill = FPVector3.Down - d.GroundNormal * FPVector3.Dot(FPVector3.Down, d.GroundNormal), current = motor->Velocity.XZ.XOY;
                // The new velocity keeps the current heading while moving, then blends toward the
                // facing by Grip per second, or by SlideGrip when braking.
                current = (speed > HeistMath.F(10) && current.SqrMagnitude > HeistMath.F(1)) ? current.Normalized * speed : direction * speed;
                current = FPVector3.Lerp(current, direction * speed, FPMath.Clamp01((ride->Braking ? config.SlideGrip : config.Grip) * dt));
                // Setting Y to minus the XZ dot with the normal, divided by the normal's Y, puts
                // the velocity in the ground plane. The floor of HeistMath.F(100) avoids dividing
                // by a near-zero Y on steep faces.
                current.Y = -FPVector3.Dot(current, d.GroundNormal) / FPMath.Max(HeistMath.F(100), d.GroundNormal.Y); if (current.SqrMagnitude > HeistMath.F(1)) current = current.Normalized * speed;
                current += downhill * config.Gravity * dt;
                // Gravity along the downhill tangent can push past TopSpeed, so the result is
                // capped at TopSpeed times HeistMath.F(1400).
                motor->Velocity = current.Magnitude > config.TopSpeed * HeistMath.F(1400) ? current.Normalized * config.TopSpeed * HeistMath.F(1400) : current;
                motor->VerticalSpeed = 0; if (ride->Recovery == 0 && ride->MountTime == 0 && input->Jump.IsDown) ride->Charge = FPMath.Min(config.ChargeTime, ride->Charge + dt);
            }
            // A jump fires when a charge exists, jump has been released, and the ride left the
            // ground less than HeistMath.F(120) ago.
            bool releasedJump = ride->Charge > 0 && !input->Jump.IsDown && now - motor->LastGrounded < HeistMath.F(120);
            // Launch speed is sqrt(2·Gravity·height) plus any upward ground motion, so height 1
            // with Gravity 18 gives 6. Holding Sprint at takeoff starts a trick.
            if (releasedJump) { FP height = FPMath.Lerp(config.MinimumJumpHeight, config.MaximumJumpHeight, ride->Charge / config.ChargeTime); motor->VerticalSpeed = FPMath.Sqrt(2 * config.Gravity * height) + FPMath.Max(0, motor->Velocity.Y); motor->LastJump = now; motor->LastGrounded = -1000; motor->JumpSequence++; motor->Velocity += motor->SurfaceVelocity; motor->SurfaceVelocity = FPVector3.Zero; d.HasJumped = true; d.IsGrounded = false; ride->Spin = ride->AirTime = 0; ride->Trick = 0; ride->TrickDuration = ride->TrickTime = 0; if (input->Sprint.IsDown) StartTrick(ride, config, motor->VerticalSpeed); ride->Charge = 0; }
            // In the air, vertical speed falls by Gravity down to -28 after the takeoff frame.
            // Steering turns at AirTurnRate and adds to Spin, and a Sprint press within
            // HeistMath.F(220) of takeoff can still start a trick.
            if (!d.IsGrounded) { ride->Pushing = ride->Braking = false; ride->AirTime += dt; if (!releasedJump) motor->VerticalSpeed = FPMath.Max(-28, motor->VerticalSpeed - config.Gravity * dt); var turn = steer * config.AirTurnRate * dt; d.LookYaw += turn; ride->Spin += turn; if (input->Sprint.WasPressed && ride->AirTime < HeistMath.F(220) && ride->Trick == 0) StartTrick(ride, config, motor->VerticalSpeed); if (ride->Trick != 0) ride->TrickTime += dt; if (now - motor->LastGrounded >= HeistMath.F(120)) ride->Charge = 0; }
            // GroundTangent keeps the last grounded velocity for AfterMove's ramp launch and ledge
            // roll-off.
            var velocity = motor->Velocity.XZ.XOY; if (d.IsGrounded) velocity.Y = -FPVector3.Dot(velocity, d.GroundNormal) / FPMath.Max(HeistMath.F(100), d.GroundNormal.Y); if (d.IsGrounded) ride->GroundTangent = velocity; d.KinematicVelocity = velocity + motor->SurfaceVelocity; d.DynamicVelocity = FPVector3.Up * motor->VerticalSpeed;
            motor->Direction = HeistMath.Forward(d.LookYaw); motor->TurnRate = HeistMath.DeltaAngle(previousYaw, d.LookYaw) / dt; motor->TurnIntent = ride->Steering * 45; motor->Moving = speed > HeistMath.F(100); motor->Braking = ride->Braking ? 1 : 0;
        }

        /// <summary>
        /// Runs after the KCC moves. The intended speed is cut to what the KCC achieved along the
        /// intended direction, and losing more than CrashSpeed of it counts as an impact. Ramp
        /// lips, ledges and landings are handled afterwards.
        /// </summary>
        public static unsafe void AfterMove(KCCContext ctx, HeistRaccoon* motor)
        {
            Frame f = ctx.Frame; HeistRide* ride = f.Unsafe.GetPointer<HeistRide>(motor->Ride);
            HeistRideConfig config = Config(f, *ride); ref KCCData d = ref ctx.KCC->Data;
            if (HeistGrind.AfterMove(ctx, motor, ride)) return;
            var movement = motor->Velocity.XZ.XOY; var speed = movement.Magnitude;
            var achieved = d.RealVelocity.XZ.XOY - motor->SurfaceVelocity.XZ.XOY;
            FP forwardSpeed = speed > HeistMath.F(10) ? FPMath.Clamp(FPVector3.Dot(achieved, movement / speed), 0, speed) : 0;
            var impactSpeed = motor->Velocity.Magnitude; var groundSpeed = impactSpeed;
            if (d.IsGrounded && d.WasGrounded && impactSpeed > HeistMath.F(10))
            {
                var normal = d.GroundNormal.Normalized; var tangent = movement; tangent.Y = -FPVector3.Dot(tangent, normal) / FPMath.Max(HeistMath.F(100), normal.Y);
                groundSpeed = FPMath.Clamp(FPVector3.Dot(d.RealVelocity - motor->SurfaceVelocity, tangent.Normalized), 0, impactSpeed);
                // Only an obstruction lets the measured ground speed lower the intended speed.
                if (!ride->Obstructed) groundSpeed = impactSpeed;
                forwardSpeed = groundSpeed * (speed / impactSpeed);
            }
            bool impact = speed - forwardSpeed > config.CrashSpeed && !d.IsSnappingToGround;
            motor->Velocity = speed > HeistMath.F(10) ? movement / speed * forwardSpeed : FPVector3.Zero;
            if (d.IsGrounded)
            {
                d.GroundNormal = d.GroundNormal.Normalized;
                motor->Velocity.Y = -FPVector3.Dot(motor->Velocity, d.GroundNormal) / FPMath.Max(HeistMath.F(100), d.GroundNormal.Y); if (d.WasGrounded && motor->Velocity.SqrMagnitude > HeistMath.F(1)) motor->Velocity = motor->Velocity.Normalized * groundSpeed;
                // If the last tangent climbed steeply (Y above 2) and the new velocity climbs less
                // than HeistMath.F(550) of that, the ride leaves the ground carrying the old
                // tangent.
                if (!ride->Obstructed && d.WasGrounded && ride->GroundTangent.Y > 2 && motor->Velocity.Y < ride->GroundTangent.Y * HeistMath.F(550)) { motor->Velocity = ride->GroundTangent.XZ.XOY; motor->VerticalSpeed = ride->GroundTangent.Y; motor->LastJump = f.Number * f.DeltaTime; d.IsGrounded = false; d.HasJumped = true; ride->Spin = ride->AirTime = 0; }
            }
            else if (d.WasGrounded && !d.HasJumped) { motor->VerticalSpeed = ride->GroundTangent.Y; motor->LastJump = f.Number * f.DeltaTime; ride->Spin = ride->AirTime = 0; }
            if (ride->Obstructed && motor->VerticalSpeed > 0 && d.RealVelocity.Y < HeistMath.F(10)) motor->VerticalSpeed = 0;
            if (d.IsGrounded && !d.WasGrounded)
            {
                // deviation folds heading so that riding backwards counts as aligned: a heading of
                // 170 gives a deviation of 10.
                FP heading = speed > HeistMath.F(300) ? FPMath.Abs(HeistMath.DeltaAngle(d.LookYaw, HeistMath.Yaw(movement))) : 0, deviation = FPMath.Min(heading, FPMath.Abs(180 - heading));
                bool rotating = ride->Trick != 0 && ride->TrickTime < ride->TrickDuration;
                // A completed pop shuvit turns the deck round.
                if (ride->Trick == PopShuvit && !rotating) ride->DeckReversed = !ride->DeckReversed;
                // A clean landing needs no impact, no unfinished trick, vertical speed not below
                // -12, and deviation up to 65; quality is 2 when deviation is under 22.
                bool clean = !impact && !rotating && motor->VerticalSpeed >= -12 && deviation <= 65;
                ride->LandingQuality = clean ? (deviation < 22 ? 2 : 1) : 0; ride->LandingSequence++; motor->LandingSequence++; motor->LandingSpeed = -motor->VerticalSpeed;
                // A bail drops the combo, sets a long Recovery that blocks drive, steering and
                // charging, and scales velocity by HeistMath.F(200).
                if (!clean) { ride->Combo = 0; ride->Recovery = HeistMath.F(800); motor->Velocity *= HeistMath.F(200); }
                else { if (ride->AirTime > HeistMath.F(200)) { int rotations = (FPMath.Abs(ride->Spin) / 150).AsInt; ride->Combo = System.Math.Min(8, ride->Combo + 1); ride->Score += ((ride->Trick != 0 ? 150 : 40) + rotations * 100) * ride->Combo * (ride->LandingQuality == 2 ? 2 : 1); ride->ComboTimer = 3; } ride->Recovery = HeistMath.F(140); motor->Velocity *= ride->LandingQuality == 2 ? FP._1 : HeistMath.F(650); if (speed > HeistMath.F(300)) { FP sign = heading > 90 ? -FP._1 : FP._1; FPVector3 aligned = HeistMath.Forward(d.LookYaw) * sign; aligned.Y = -FPVector3.Dot(aligned, d.GroundNormal) / FPMath.Max(HeistMath.F(100), d.GroundNormal.Y); motor->Velocity = aligned.Normalized * motor->Velocity.Magnitude; } }
                ride->AirTime = ride->Spin = ride->TrickDuration = ride->TrickTime = 0; ride->Trick = 0; motor->VerticalSpeed = 0;
            }
            else if (impact) { ride->Recovery = HeistMath.F(800); ride->Combo = 0; ride->LandingQuality = 0; ride->LandingSequence++; }
            // Speed feeds the dismount speed check in Release.
            ride->Speed = motor->Velocity.XZ.Magnitude; ride->Grounded = d.IsGrounded;
        }
    }
}
