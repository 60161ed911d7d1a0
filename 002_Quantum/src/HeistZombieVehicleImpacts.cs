/*
 * Detects moving vehicles striking horde zombies, then damages and launches each zombie, damages
 * the car, and carries the zombie through its fall, landing and return to walking. Update sweeps
 * every fast-enough car against every zombie through Contact, which uses Slab, and passes each
 * valid contact to Hit, which calls Launch. Launch records the impact on the HeistZombie, sets the
 * knockdown state, a cooldown and KnockbackVelocity, and swaps in a trigger sphere collider.
 * UpdateKnockdown then reads those fields to move the body and later restores the solid capsule,
 * so it relies on Launch having run first.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum.Physics3D;

  public unsafe class HeistZombieVehicleImpacts : SystemMainThread {
    /// <summary>
    /// State and Kind codes that this system reads and writes on HeistZombie; the flow it drives is
    /// knockdown, then get-up, then blend.
    /// </summary>
    private const Int32 BlendState = 1;
    private const Int32 DeadState = 4;
    private const Int32 KnockdownState = 5;
    private const Int32 GetUpState = 6;
    private const Int32 BossKind = 2;

    public override void Update(Frame frame) {
      HeistHordeConfig config = HeistHordeSystem.Config(frame);
      if (config == null || frame.GetSingleton<HeistHorde>().Phase == HeistHordeSystem.GameOver) {
        return;
      }

      var vehicles = frame.Filter<HeistVehicle, Transform3D, PhysicsBody3D>();
      while (vehicles.NextUnsafe(out EntityRef entity, out HeistVehicle* vehicle, out Transform3D* transform, out PhysicsBody3D* body)) {
        // Only horizontal velocity counts, so a car that is falling or bouncing in place triggers
        // nothing; comparing squared speeds avoids a square root.
        FPVector3 velocity = body->Velocity.XZ.XOY;
        if (velocity.SqrMagnitude < config.VehicleMinimumSpeed * config.VehicleMinimumSpeed) {
          continue;
        }
        HeistVehicleConfig carConfig = frame.FindAsset<HeistVehicleConfig>(vehicle->Config);
        // Sweeps one frame of motion plus 0.06 ahead; for example, speed 20 at a 1/60 step gives
        // about 0.333 + 0.06 along the heading.
        FPVector3 travel = velocity * frame.DeltaTime + velocity.Normalized * HeistMath.F(60);
        HitCollection3D carCast = frame.Physics3D.ShapeCastAll(transform->Position, transform->Rotation, Shape3D.CreateBox(carConfig.BodyExtents, carConfig.BodyCenter), travel, options: QueryOptions.HitStatics | QueryOptions.ComputeDetailedInfo);
        // Holds the earliest fraction at which the car would meet a wall; zombies met later than
        // this are shielded by that wall and are not hit.
        FP environmentFraction = FP._1;
        for (Int32 earlier = 0; earlier < carCast.Count; earlier++) {
          Hit3D hit = carCast[earlier];
          // Skips the car itself, zombies, raccoons, walkable faces (normal Y above 0.65) and
          // faces that do not oppose the travel direction.
          if (hit.Entity == entity || frame.Has<HeistZombie>(hit.Entity) || frame.Has<HeistRaccoon>(hit.Entity) || hit.Normal.Y > HeistMath.F(650) || FPVector3.Dot(hit.Normal, travel) >= 0) {
            continue;
          }
          environmentFraction = FPMath.Min(environmentFraction, hit.CastDistanceNormalized);
        }

        var zombies = frame.Filter<HeistZombie, Transform3D>();
        while (zombies.NextUnsafe(out EntityRef zombieEntity, out HeistZombie* zombie, out Transform3D* zombiePose)) {
          // The cooldown keeps one zombie from being hit again and again during a single
          // knockdown.
          if (zombie->State == DeadState ||
              zombie->VehicleImpactCooldown > (FP)0 ||
              !Contact(*transform, carConfig, zombiePose->Position, zombie->Kind == BossKind, travel, out FP fraction, out FPVector3 point, out FPVector3 contactNormal) ||
              fraction > environmentFraction) {
            continue;
          }
          // Uses the velocity of the car's body at the contact point, so a spinning car's sides
          // count too, and keeps only the part along the car's outward face; grazing contacts
          // below the minimum speed are ignored.
          FP closing = FPMath.Max((FP)0, FPVector3.Dot(body->GetPointVelocity(point, transform), contactNormal));
          if (closing < config.VehicleMinimumSpeed) {
            continue;
          }
          FPVector3 localPoint = FPQuaternion.Inverse(transform->Rotation) * (point - transform->Position) - carConfig.BodyCenter;
          // Runs from -1 at the left edge of the body to +1 at the right edge, measured from
          // BodyCenter.
          FP sideScale = FPMath.Clamp(localPoint.X / carConfig.BodyExtents.X, -FP._1, FP._1);
          FPVector3 carForward = transform->Rotation * FPVector3.Forward;
          // True when the contact face points within about 53 degrees of the car's forward axis
          // (dot above 0.6).
          Boolean overHood = FPVector3.Dot(contactNormal, carForward) > HeistMath.F(600);
          FP targetAlignment = FPMath.Abs(FPVector3.Dot(zombiePose->Rotation * FPVector3.Forward,
                                                        velocity.Normalized));
          // A windscreen smash needs a front hit inside the middle 68% of the width, a closed
          // cabin and a closing speed from 6 up to but not including 23, and then applies to two
          // Serial values in three or to zombies facing mostly across the car's path.
          Boolean windscreenSmash = overHood &&
                                    !carConfig.WalkableInterior &&
                                    FPMath.Abs(sideScale) < HeistMath.F(680) &&
                                    closing >= 6 &&
                                    closing < 23 &&
                                    (zombie->Serial % 3 != 0 ||
                                     targetAlignment < HeistMath.F(500));
          FPVector3 knockback = velocity.Normalized;
          // Front and rear hits push zombies toward the side they were struck on; at sideScale 1
          // the push becomes forward plus 0.55 right, about 29 degrees off the heading.
          if (FPMath.Abs(FPVector3.Dot(contactNormal, carForward)) > HeistMath.F(600)) {
            knockback = (knockback + transform->Rotation * FPVector3.Right * sideScale * HeistMath.F(550)).Normalized;
          }
          Hit(frame, zombieEntity, vehicle->Driver, point, knockback, closing, config, windscreenSmash);
          // The car takes 4 + 0.5*closing damage, tripled for bosses. For example, a closing
          // speed of 10 gives 9, or 27 against a boss.
          HeistVehicleDamage.Apply(frame, entity, ((FP)4 + closing * HeistMath.F(500)) * (zombie->Kind == BossKind ? 3 : 1), point);
        }
      }
    }

    /// <summary>
    /// Holds the car still and moves the zombie by -travel in the car's local frame. The zombie is
    /// an upright capsule, and the body box is grown by that capsule's bounds, so testing only the
    /// capsule's center path is enough. Returns the entry fraction, a point on the car's surface
    /// and the face's outward normal.
    /// </summary>
    private static Boolean Contact(Transform3D car, HeistVehicleConfig config, FPVector3 feet, Boolean heavy, FPVector3 travel, out FP fraction, out FPVector3 point, out FPVector3 normal) {
      FP radius = heavy ? HeistMath.F(420) : HeistMath.F(280);
      FP height = heavy ? HeistMath.F(2300) : HeistMath.F(1750);
      FPQuaternion inverse = FPQuaternion.Inverse(car.Rotation);
      FPVector3 origin = inverse * (feet + FPVector3.Up * (height / 2) - car.Position) - config.BodyCenter;
      FPVector3 motion = inverse * -travel;
      FPVector3 segment = inverse * FPVector3.Up * (height / 2 - radius);
      // For a regular zombie on a level car, the segment is (0, 0.595, 0), so the box grows by
      // 0.28 on X and Z and by 0.875 on Y.
      FPVector3 expanded = config.BodyExtents + new FPVector3(FPMath.Abs(segment.X) + radius, FPMath.Abs(segment.Y) + radius, FPMath.Abs(segment.Z) + radius);
      FP enter = 0;
      FP exit = 1;
      FPVector3 contactNormal = FPVector3.Zero;
      fraction = 0;
      point = normal = FPVector3.Zero;
      if (!Slab(origin.X, motion.X, expanded.X, FPVector3.Right, ref enter, ref exit, ref contactNormal) ||
          !Slab(origin.Y, motion.Y, expanded.Y, FPVector3.Up, ref enter, ref exit, ref contactNormal) ||
          !Slab(origin.Z, motion.Z, expanded.Z, FPVector3.Forward, ref enter, ref exit, ref contactNormal)) {
        return false;
      }
      // A zero normal means no face was entered during the sweep, so the zombie already overlaps
      // at the start; the shallower X or Z side is chosen, never Y.
      if (contactNormal == FPVector3.Zero) {
        FP xDistance = expanded.X - FPMath.Abs(origin.X);
        FP zDistance = expanded.Z - FPMath.Abs(origin.Z);
        contactNormal = xDistance < zDistance ? FPVector3.Right * (FP)(origin.X >= 0 ? 1 : -1) : FPVector3.Forward * (FP)(origin.Z >= 0 ? 1 : -1);
      }
      FPVector3 travelling = origin + motion * enter;
      // Clamping the center to the box before it was grown gives the nearest point on the real car
      // body.
      FPVector3 nearest = new FPVector3(FPMath.Clamp(travelling.X, -config.BodyExtents.X, config.BodyExtents.X), FPMath.Clamp(travelling.Y, -config.BodyExtents.Y, config.BodyExtents.Y), FPMath.Clamp(travelling.Z, -config.BodyExtents.Z, config.BodyExtents.Z));
      fraction = enter;
      // The car position is advanced by travel times enter, so the point is where the car is at
      // the moment of contact.
      point = car.Position + travel * enter + car.Rotation * (config.BodyCenter + nearest);
      normal = car.Rotation * contactNormal;
      return true;
    }

    /// <summary>
    /// Narrows the shared [enter, exit] interval to the times the moving point lies between -extent
    /// and +extent on one axis, and records the face crossed at the latest entry.
    /// </summary>
    private static Boolean Slab(FP origin, FP travel, FP extent, FPVector3 axis, ref FP enter, ref FP exit, ref FPVector3 normal) {
      // Motion below 0.001 counts as parallel: only a containment test, and enter, exit and normal
      // stay unchanged.
      if (FPMath.Abs(travel) < HeistMath.F(1)) {
        return FPMath.Abs(origin) <= extent;
      }
      FP first = (-extent - origin) / travel;
      FP second = (extent - origin) / travel;
      FPVector3 firstNormal = -axis;
      if (first > second) {
        FP swap = first;
        first = second;
        second = swap;
        firstNormal = axis;
      }
      // Because of >=, a tie in entry time goes to the later axis checked.
      if (first >= enter) {
        enter = first;
        normal = firstNormal;
      }
      exit = FPMath.Min(exit, second);
      // Fails when the interval is empty or lies wholly outside the sweep's 0 to 1 range.
      return enter <= exit && exit >= 0 && enter <= 1;
    }

    internal static void Hit(Frame frame, EntityRef target, EntityRef driver, FPVector3 point, FPVector3 direction, FP speed, HeistHordeConfig config, Boolean overHood = false) {
      // Damage grows linearly above the minimum speed up to the cap; for example, base 10, 2 per
      // unit and minimum 4 at speed 10 give 22.
      FP damage = FPMath.Min(config.VehicleMaximumDamage, config.VehicleBaseDamage + (speed - config.VehicleMinimumSpeed) * config.VehicleDamagePerSpeed);
      // The launch happens only when HeistHordeSystem.Damage returns true.
      if (!HeistHordeSystem.Damage(frame, target, driver, point, damage, false, false)) {
        return;
      }
      Launch(frame, target, point, direction, speed, config, overHood);
    }

    internal static void Launch(Frame frame, EntityRef target, FPVector3 point, FPVector3 direction, FP speed, HeistHordeConfig config, Boolean overHood = false) {
      HeistZombie* zombie = frame.Unsafe.GetPointer<HeistZombie>(target);
      zombie->VehicleImpactSequence++;
      zombie->VehicleImpactFrame = frame.Number;
      zombie->ImpactOffset = point - frame.Get<Transform3D>(target).Position;
      zombie->ImpactOverHood = overHood;
      zombie->ImpactSpeed = speed;
      FP launchScale = zombie->Kind == BossKind ? HeistMath.F(850) : FP._1;
      // The horizontal speed is 0.4x (hood) or 1.15x the closing speed, clamped to 3..32. The
      // upward speed is clamped to 2.5..8. Both are scaled by 0.85 for bosses. For example, a
      // non-hood hit at speed 10 gives 11.5 across and 4.2 up.
      zombie->ImpactVelocity = direction * FPMath.Clamp(speed * (overHood ? HeistMath.F(400) : HeistMath.F(1150)), (FP)3, (FP)32) * launchScale +
                               FPVector3.Up * FPMath.Clamp(overHood ? HeistMath.F(1500) + speed * HeistMath.F(400) : 1 + speed * HeistMath.F(320), HeistMath.F(2500), (FP)8) * launchScale;
      // KnockbackVelocity is the copy that UpdateKnockdown changes; ImpactVelocity keeps the
      // launch value.
      zombie->KnockbackVelocity = zombie->ImpactVelocity;
      // Update skips the zombie while this is positive; it spans knockdown plus get-up plus one
      // more.
      zombie->VehicleImpactCooldown = config.VehicleKnockdownTime + config.VehicleGetUpTime + FP._1;
      // A zombie that is already dead gets the impact data and velocity but keeps its state, path
      // and collider.
      if (zombie->State == DeadState) {
        return;
      }
      zombie->State = KnockdownState;
      zombie->StateFrame = frame.Number;
      zombie->Clock = config.VehicleKnockdownTime;
      zombie->Stuck = 0;
      NavMeshPathfinder* path = frame.Unsafe.GetPointer<NavMeshPathfinder>(target);
      path->Stop(frame, target, true);
      PhysicsCollider3D* collider = frame.Unsafe.GetPointer<PhysicsCollider3D>(target);
      // A small trigger sphere replaces the body so a fallen zombie no longer blocks other bodies.
      collider->Shape = Shape3D.CreateSphere(zombie->Kind == BossKind ? HeistMath.F(500) : HeistMath.F(350), FPVector3.Up * HeistMath.F(350));
      collider->IsTrigger = true;
    }

    internal static unsafe void UpdateKnockdown(Frame frame, EntityRef entity, HeistZombie* zombie, Transform3D* pose, HeistHordeConfig config) {
      if (zombie->State == KnockdownState) {
        // A knockdown whose Clock has dropped below -5 removes the zombie and moves it from the
        // Alive count to ToSpawn.
        if (zombie->Clock < -5) {
          HeistHorde* horde = frame.Unsafe.GetPointerSingleton<HeistHorde>();
          horde->Alive--;
          horde->ToSpawn++;
          frame.Destroy(entity);
          return;
        }
        FPVector3 travel = zombie->KnockbackVelocity * frame.DeltaTime;
        // Sweeps a 0.28 sphere from 0.35 above the feet along this frame's knockback; walkable
        // faces, zombies, raccoons and vehicles do not block it.
        HitCollection3D hits = frame.Physics3D.ShapeCastAll(pose->Position + FPVector3.Up * HeistMath.F(350), FPQuaternion.Identity, Shape3D.CreateSphere(HeistMath.F(280)), travel, options: QueryOptions.HitStatics | QueryOptions.HitDynamics | QueryOptions.HitKinematics | QueryOptions.ComputeDetailedInfo);
        FP travelled = FP._1;
        for (Int32 earlier = 0; earlier < hits.Count; earlier++) {
          Hit3D hit = hits[earlier];
          if (hit.Entity == entity || frame.Has<HeistZombie>(hit.Entity) || frame.Has<HeistRaccoon>(hit.Entity) || frame.Has<HeistVehicle>(hit.Entity) || hit.Normal.Y > HeistMath.F(650)) {
            continue;
          }
          // Stops 0.03 of the sweep short of a wall; a blocked sweep then zeroes horizontal speed,
          // so the body drops straight down.
          travelled = FPMath.Min(travelled, FPMath.Max((FP)0, hit.CastDistanceNormalized - HeistMath.F(30)));
        }
        pose->Position += travel * travelled;
        if (travelled < FP._1) {
          zombie->KnockbackVelocity.X = zombie->KnockbackVelocity.Z = 0;
        }
        zombie->KnockbackVelocity.Y -= HeistMath.F(9810) * frame.DeltaTime;
        // The ray starts 0.35 above the feet and reaches 0.25 below them, keeping the highest
        // walkable surface it hits.
        HitCollection3D supports = frame.Physics3D.RaycastAll(pose->Position + FPVector3.Up * HeistMath.F(350), FPVector3.Down, HeistMath.F(600), options: QueryOptions.HitStatics | QueryOptions.HitDynamics | QueryOptions.HitKinematics | QueryOptions.ComputeDetailedInfo);
        FP supported = FP.MinValue;
        for (Int32 earlier = 0; earlier < supports.Count; earlier++) {
          if (!frame.Has<HeistZombie>(supports[earlier].Entity) && !frame.Has<HeistRaccoon>(supports[earlier].Entity) && !frame.Has<HeistVehicle>(supports[earlier].Entity) && supports[earlier].Normal.Y > HeistMath.F(650)) {
            supported = FPMath.Max(supported, supports[earlier].Point.Y);
          }
        }
        // Lands only while falling or at rest, within 0.03 above the support, then snaps to 0.002
        // above it.
        if (supported > FP.MinValue && pose->Position.Y <= supported + HeistMath.F(30) && zombie->KnockbackVelocity.Y <= 0) {
          pose->Position.Y = supported + HeistMath.F(2);
          zombie->KnockbackVelocity.Y = 0;
          // Ground friction; for example, a 1/60 step keeps 0.9 of horizontal speed each frame,
          // and steps of 1/6 or longer stop it at once.
          FP friction = FPMath.Max((FP)0, 1 - frame.DeltaTime * 6);
          zombie->KnockbackVelocity.X *= friction;
          zombie->KnockbackVelocity.Z *= friction;
        }
        // The body stays down while the timer runs or while it is still airborne.
        if (zombie->Clock > 0 || zombie->KnockbackVelocity.Y != 0) {
          return;
        }
      }
      if (zombie->Clock > 0) {
        return;
      }
      var vehicles = frame.Filter<HeistVehicle, Transform3D>();
      while (vehicles.Next(out EntityRef _, out HeistVehicle vehicle, out Transform3D carTransform)) {
        // A car overlapping the standing shape delays getting up or finishing by 0.2.
        if (Contact(carTransform, frame.FindAsset<HeistVehicleConfig>(vehicle.Config), pose->Position, zombie->Kind == BossKind, FPVector3.Zero, out _, out _, out _)) {
          zombie->Clock = HeistMath.F(200);
          return;
        }
      }
      FP radius = zombie->Kind == BossKind ? HeistMath.F(420) : HeistMath.F(280);
      FP height = zombie->Kind == BossKind ? HeistMath.F(2300) : HeistMath.F(1750);
      // The standing capsule is raised 0.03 so the floor under the feet does not count as an
      // overlap; any other static overlap also delays by 0.2.
      Shape3D shape = Shape3D.CreateCapsule(radius, height / 2 - radius, FPVector3.Up * (height / 2 + HeistMath.F(30)));
      HitCollection3D overlaps = frame.Physics3D.OverlapShape(pose->Position, FPQuaternion.Identity, shape, options: QueryOptions.HitStatics | QueryOptions.ComputeDetailedInfo);
      for (Int32 i = 0; i < overlaps.Count; i++) {
        if (overlaps[i].Entity != entity && !frame.Has<HeistZombie>(overlaps[i].Entity)) {
          zombie->Clock = HeistMath.F(200);
          return;
        }
      }
      if (zombie->State == KnockdownState) {
        zombie->State = GetUpState;
        zombie->StateFrame = frame.Number;
        zombie->Clock = config.VehicleGetUpTime;
        return;
      }
      // Reached from any state other than knockdown once the clock has run out: restores the solid
      // capsule and hands the zombie back to normal movement with fresh path and stuck tracking.
      PhysicsCollider3D* collider = frame.Unsafe.GetPointer<PhysicsCollider3D>(entity);
      collider->Shape = Shape3D.CreateCapsule(radius, height / 2 - radius, FPVector3.Up * (height / 2));
      collider->IsTrigger = false;
      zombie->State = BlendState;
      zombie->StateFrame = frame.Number;
      zombie->Repath = FP._0;
      zombie->Stuck = FP._0;
      zombie->LastPosition = pose->Position;
    }
  }
}
