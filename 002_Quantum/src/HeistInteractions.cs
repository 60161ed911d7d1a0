/*
 * Spawns loot entities from the world asset. Each tick it picks the loot, vehicle or ride a
 * raccoon is focused on, trying the entity under a direct aim ray first and then scoring
 * candidates inside a cone. Interact and PutDown move the focused loot between a physics-driven
 * state and a carried state. They set HeistLoot.Carrier and HeistRaccoon.CarriedItem together and
 * toggle the collider and kinematic flag with them. While an item is held in the mouth,
 * ConstrainMouthCarry shortens each character-controller step so the held box stops short of
 * walls. HeistLooseItems switches continuous collision on for fast free items and lets walking
 * raccoons shove items they touch.
 */
using Photon.Deterministic;

namespace Quantum {
  public unsafe class HeistInteractions : SystemMainThread {
    /// <summary>
    /// Used by every overlap and cast here: hits static, kinematic and dynamic colliders and
    /// requests detailed hit info; the code reads Point, Normal and CastDistanceNormalized from the
    /// results.
    /// </summary>
    internal const QueryOptions SolidQuery = QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo;

    public override void OnInit(Frame frame) {
      // Each loot definition yields one entity whose HeistLoot.Index points back into world.Loot;
      // every later lookup of extents, range, weight or carry mode goes through that index.
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      for (int i = 0; i < world.Loot.Length; i++) {
        var definition = world.Loot[i];
        var item = frame.Create(world.LootPrototype);
        frame.Set(item, new HeistLoot { Index = i });
        frame.Set(item, new Transform3D { Position = definition.Position, Rotation = definition.Rotation });
        frame.Add(item, new View { Current = definition.View });
        frame.Add(item, PhysicsCollider3D.Create(frame, Shape3D.CreateBox(definition.Extents), null, false, definition.Layer));
        // Mass is never below F(50). The body starts kinematic, so items stay put until pushed or
        // put down. CCD starts off because HeistLooseItems sets it each tick by speed.
        var body = PhysicsBody3D.CreateDynamic(FPMath.Max(HeistMath.F(50), definition.Weight), HeistMath.F(80), HeistMath.F(350));
        body.IsKinematic = true;
        body.UseContinuousCollisionDetection = false;
        frame.Add(item, body);
      }
    }

    public override void Update(Frame frame) {
      var players = frame.Filter<HeistRaccoon, Transform3D>();
      while (players.NextUnsafe(out var entity, out var raccoon, out var transform)) {
        var input = frame.GetPlayerInput(raccoon->Player);
        // A busy raccoon (fighting, in a survival interaction, riding, driving, carrying or
        // caught) has no focus, so its focus clears at once.
        if (HeistMelee.Active(frame, entity) || HeistSurvival.UsesInteraction(frame, entity) || raccoon->Ride.IsValid || raccoon->Vehicle.IsValid || raccoon->CarriedItem.IsValid || raccoon->Caught == true) {
          raccoon->Focus = EntityRef.None;
        } else if (frame.Number % 3 == (int)raccoon->Player % 3 || input->Interact.WasPressed || raccoon->Focus.IsValid && !frame.Exists(raccoon->Focus)) {
          raccoon->Focus = Select(frame, entity, *raccoon, transform->Position, *input);
        }
      }
      // Vehicle interactions run after every raccoon's focus for this tick is settled.
      HeistVehicles.InteractPlayers(frame);
    }

    /// <summary>
    /// Returns EntityRef.None when the raccoon is busy or the aim vector is too short to give a
    /// direction. The entity hit by the aim ray wins outright if eligible. Otherwise the lowest
    /// cone score among loot, eligible vehicles and rides wins.
    /// </summary>
    public static EntityRef Select(Frame frame, EntityRef player, HeistRaccoon state, FPVector3 feet, Input input) {
      if (state.Ride.IsValid || state.Vehicle.IsValid || state.CarriedItem.IsValid || state.Caught == true || input.AimDirection.SqrMagnitude < HeistMath.F(900)) return EntityRef.None;
      var direction = input.AimDirection.Normalized;
      var origin = SightOrigin(feet, input.AimOrigin, direction);
      // The squared length is compared with a plain 900, so a sight origin more than 30 units from
      // the feet selects nothing.
      if ((origin - feet).SqrMagnitude > 900) return EntityRef.None;
      // The entity first hit by a ray of length 40 along the aim is tried before any scoring.
      var pointer = HeistQueries.ClosestRay(frame, origin, direction, 40, player, out var ray, false) ? ray.Entity : EntityRef.None;
      if (Eligible(frame, player, pointer, feet, out _)) return pointer;
      var best = EntityRef.None;
      // Scores are normalised so 1 is the cone's edge; starting at 1 means only candidates
      // strictly inside the cone can win.
      FP bestScore = 1;
      var lootItems = frame.Filter<HeistLoot, Transform3D>();
      while (lootItems.Next(out var entity, out _, out var transform)) {
        Consider(frame, player, entity, state.Focus, feet, input.AimOrigin, direction, transform.Position, ref best, ref bestScore);
      }
      var vehicles = frame.Filter<HeistVehicle, Transform3D>();
      while (vehicles.Next(out var entity, out _, out _)) if (Eligible(frame, player, entity, feet, out var vehiclePoint)) Consider(frame, player, entity, state.Focus, feet, input.AimOrigin, direction, vehiclePoint, ref best, ref bestScore);
      var rides = frame.Filter<HeistRide, Transform3D>();
      while (rides.Next(out var entity, out var ride, out var transform)) Consider(frame, player, entity, state.Focus, feet, input.AimOrigin, direction, transform.Position + FPVector3.Up * (HeistRides.Config(frame, ride).Kind == HeistRideKind.Scooter ? HeistMath.F(450) : HeistMath.F(150)), ref best, ref bestScore);
      return best;
    }

    /// <summary>
    /// Scores one candidate point against the aim ray and replaces best when it beats score and
    /// passes the eligibility and line-of-sight checks.
    /// </summary>
    static void Consider(Frame frame, EntityRef player, EntityRef entity, EntityRef previous, FPVector3 feet, FPVector3 origin, FPVector3 direction, FPVector3 point, ref EntityRef best, ref FP score) {
      var toPoint = point - origin;
      var along = FPVector3.Dot(toPoint, direction);
      // Points level with or behind the aim origin are never candidates.
      if (along <= 0) return;
      // Allowed sideways offset widens with distance along the ray but stops widening after 4
      // units: a point 10 units out gets the same width as one 4 units out.
      var maxOffset = HeistMath.F(160) + FPMath.Min(along, (FP)4) * HeistMath.F(140);
      // Squared perpendicular distance from the ray over the squared allowed offset: 0 on the ray,
      // 1 at the cone's edge.
      var rayScore = (toPoint - direction * along).SqrMagnitude / (maxOffset * maxOffset);
      if (rayScore >= 1) return;
      // The current focus has its score multiplied by a constant, which changes how readily it
      // keeps the focus against other candidates.
      if (entity == previous) rayScore *= HeistMath.F(800);
      var sightOrigin = SightOrigin(feet, origin, toPoint.Normalized);
      // The cheap score comparison runs first, so the eligibility and visibility raycasts run only
      // for candidates that could win. Visibility is tested from the origin slid toward this
      // candidate.
      if (rayScore >= score || !Eligible(frame, player, entity, feet, out _) || !Visible(frame, player, entity, sightOrigin, point)) return;
      best = entity; score = rayScore;
    }

    /// <summary>
    /// Moves origin forward along direction, never backward, to a constant distance short of the
    /// ray point nearest a spot above the feet. When the aim origin lies behind the raccoon, sight
    /// tests therefore start near it.
    /// </summary>
    static FPVector3 SightOrigin(FPVector3 feet, FPVector3 origin, FPVector3 direction) => origin + direction * FPMath.Max(0, FPVector3.Dot(feet + FPVector3.Up * HeistMath.F(400) - origin, direction) - HeistMath.F(250));

    /// <summary>
    /// point gets the position to aim at or sight to. Rides and loot set it here; any other target
    /// is decided entirely by HeistVehicles.TryInteraction.
    /// </summary>
    public static bool Eligible(Frame frame, EntityRef player, EntityRef target, FPVector3 feet, out FPVector3 point) {
      point = default;
      if (!target.IsValid || !frame.TryGet(target, out Transform3D pose)) return false;
      if (frame.TryGet(target, out HeistRide ride)) {
        var rideConfig = HeistRides.Config(frame, ride);
        point = pose.Position + FPVector3.Up * (rideConfig.Kind == HeistRideKind.Scooter ? HeistMath.F(450) : HeistMath.F(150));
        // A ride qualifies only when unridden, within InteractionRange of the feet (compared
        // squared) and visible from a point raised above the feet.
        return !ride.Rider.IsValid && (pose.Position - feet).SqrMagnitude <= rideConfig.InteractionRange * rideConfig.InteractionRange && Visible(frame, player, target, feet + FPVector3.Up * HeistMath.F(450), point);
      }
      if (frame.TryGet(target, out HeistLoot loot)) {
        if (loot.Carrier.IsValid) return false;
        var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot.Index];
        var playerPoint = feet + FPVector3.Up * HeistMath.F(400);
        // Loot range is measured to the nearest point of the rotated box. The player point is
        // moved into box space and clamped to the extents, and the leftover vector is the gap, so
        // large items are reachable from anywhere near their surface.
        var localPlayer = FPQuaternion.Inverse(pose.Rotation) * (playerPoint - pose.Position);
        var localPoint = new FPVector3(FPMath.Clamp(localPlayer.X, -definition.Extents.X, definition.Extents.X), FPMath.Clamp(localPlayer.Y, -definition.Extents.Y, definition.Extents.Y), FPMath.Clamp(localPlayer.Z, -definition.Extents.Z, definition.Extents.Z));
        // The sight target is the box centre, although range is measured to the surface.
        point = pose.Position;
        return (localPlayer - localPoint).SqrMagnitude <= definition.Range * definition.Range && Visible(frame, player, target, playerPoint, point);
      }
      return HeistVehicles.TryInteraction(frame, player, target, feet, out point, out _, out _);
    }

    public static bool Visible(Frame frame, EntityRef player, EntityRef target, FPVector3 from, FPVector3 to) {
      var direction = to - from;
      var distance = direction.Magnitude;
      // Endpoints closer than F(10) count as visible without a ray, which also keeps the division
      // by distance away from zero. Otherwise the target is visible if the ray hits nothing or
      // hits the target first.
      return distance < HeistMath.F(10) || !HeistQueries.ClosestRay(frame, from, direction / distance, distance, player, out var hit, false) || hit.Entity == target;
    }

    /// <summary>
    /// Returns false only when the raccoon is in a vehicle or its focus is not loot. It returns
    /// true otherwise, including when a pick-up is refused or a put-down attempt fails.
    /// </summary>
    public static bool Interact(Frame frame, EntityRef player, HeistRaccoon* state, Transform3D* pose) {
      if (state->Vehicle.IsValid) return false;
      if (state->CarriedItem.IsValid) { PutDown(frame, player, state, *pose, false); return true; }
      var target = state->Focus;
      if (!frame.Unsafe.TryGetPointer<HeistLoot>(target, out var loot)) return false;
      // A caught raccoon, or an item that is no longer eligible, still consumes the press without
      // a pick-up.
      if (state->Caught == true || !Eligible(frame, player, target, pose->Position, out _)) return true;
      var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot->Index];
      // With no room to hold the item here or at a stepped-aside spot, the press is consumed and
      // nothing changes.
      if (!TryCarryPosition(frame, player, target, pose->Position, definition, out var carryPosition)) return true;
      // A stepped-aside spot teleports the character controller there and zeroes the raccoon's
      // velocity.
      if (carryPosition != pose->Position) {
        frame.Unsafe.GetPointer<KCC>(player)->Teleport(frame, carryPosition);
        state->Velocity = FPVector3.Zero;
      }
      // Carrier and CarriedItem are set together; Eligible, PutDown and HeistLooseItems each read
      // one side or the other.
      loot->Carrier = player;
      state->CarriedItem = target;
      state->Focus = EntityRef.None;
      state->HasPlan = state->Assisting = state->Preparing = false;
      state->JumpRequested = -1000;
      // While carried, the item's collider is off and its body is kinematic with zero velocity, so
      // physics neither moves it nor lets it collide.
      frame.Unsafe.GetPointer<PhysicsCollider3D>(target)->Enabled = false;
      var body = frame.Unsafe.GetPointer<PhysicsBody3D>(target);
      body->IsKinematic = true;
      body->Velocity = body->AngularVelocity = FPVector3.Zero;
      return true;
    }

    /// <summary>
    /// null when nothing is carried or the carried entity has no HeistLoot.
    /// </summary>
    public static HeistLootDefinition CarriedDefinition(Frame frame, HeistRaccoon state) => state.CarriedItem.IsValid && frame.TryGet(state.CarriedItem, out HeistLoot loot) ? frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot.Index] : null;

    /// <summary>
    /// Radius of the carry clearance capsule: fixed for mouth carry; other modes grow with the
    /// item's X and Z extents.
    /// </summary>
    public static FP CarryRadius(HeistLootDefinition d) => d.CarryMode == HeistCarryMode.Mouth ? HeistMath.F(230) : FPMath.Max(HeistMath.F(320), FPMath.Max(d.Extents.X + HeistMath.F(70), d.Extents.Z + HeistMath.F(260)));
    /// <summary>
    /// Capsule height per carry mode; non-mouth modes are at least twice the radius, and overhead
    /// carry adds the item's full height on top of a large base.
    /// </summary>
    public static FP CarryHeight(HeistLootDefinition d) => d.CarryMode == HeistCarryMode.Mouth ? HeistMath.F(620) : FPMath.Max(CarryRadius(d) * 2, d.CarryMode == HeistCarryMode.Overhead ? HeistMath.F(1100) + d.Extents.Y * 2 : d.CarryMode == HeistCarryMode.TwoPaws ? FPMath.Max(HeistMath.F(1000), HeistMath.F(600) + d.Extents.Y) : FPMath.Max(HeistMath.F(620), HeistMath.F(420) + d.Extents.Y));
    static bool CarryClear(Frame frame, EntityRef player, EntityRef item, FPVector3 feet, HeistLootDefinition d) {
      var radius = CarryRadius(d);
      var height = CarryHeight(d);
      // The capsule's centre sits at half height plus a small lift above the feet, keeping its
      // bottom clear of the floor under the raccoon.
      var blockers = frame.Physics3D.OverlapShape(feet + FPVector3.Up * (height / 2 + HeistMath.F(20)), FPQuaternion.Identity, Shape3D.CreateCapsule(radius, FPMath.Max(0, height / 2 - radius)), options: SolidQuery);
      for (int i = 0; i < blockers.Count; i++) if (blockers[i].Entity != player && blockers[i].Entity != item) return false;
      // Mouth carry also needs room for the item box at its held pose, rotated with the raccoon.
      if (d.CarryMode != HeistCarryMode.Mouth) return true;
      var playerRotation = frame.Get<Transform3D>(player).Rotation;
      blockers = frame.Physics3D.OverlapShape(feet + playerRotation * d.MouthCarryCenter, playerRotation * d.MouthCarryRotation, Shape3D.CreateBox(d.Extents), options: SolidQuery);
      for (int i = 0; i < blockers.Count; i++) if (blockers[i].Entity != player && blockers[i].Entity != item) return false;
      return true;
    }

    /// <summary>
    /// Runs against a character-controller step. If a mouth-carried box would hit a wall while
    /// following the mouth to the step's target, both the step's position and its turn are cut to
    /// the same fraction.
    /// </summary>
    public static void ConstrainMouthCarry(KCCContext context, HeistRaccoon* player) {
      var definition = CarriedDefinition(context.Frame, *player);
      if (definition == null || definition.CarryMode != HeistCarryMode.Mouth) return;
      ref var motion = ref context.KCC->Data;
      var pose = context.Frame.Get<Transform3D>(context.Entity);
      var currentMouth = pose.Position + pose.Rotation * definition.MouthCarryCenter;
      var currentRotation = motion.TransformRotation * definition.MouthCarryRotation;
      var targetMouth = motion.TargetPosition + motion.TransformRotation * definition.MouthCarryCenter;
      var delta = targetMouth - currentMouth;
      if (delta == FPVector3.Zero) return;
      // Length is taken on the vector scaled by 100 and divided back; a zero result ends the
      // check, which also guards the division below.
      var distance = (delta * 100).Magnitude / 100;
      if (distance <= 0) return;
      // The cast covers at least F(25) even for tiny moves and starts margin behind the current
      // pose, so a wall already touching is still found.
      var travel = FPMath.Max(distance, HeistMath.F(25));
      var direction = delta / distance;
      var margin = HeistMath.F(25);
      var shape = Shape3D.CreateBox(definition.Extents);
      var hits = context.Frame.Physics3D.ShapeCastAll(currentMouth - direction * margin, currentRotation, shape, direction * (travel + margin), options: SolidQuery);
      FP scale = 1;
      for (int i = 0; i < hits.Count; i++) {
        var wall = hits[i];
        // Skips the raccoon, the item and any surface the motion moves away from or along.
        if (wall.Entity == context.Entity || wall.Entity == player->CarriedItem || FPVector3.Dot(delta, wall.Normal) >= 0) continue;
        // Allowed fraction of the move: hit distance along the full cast, minus the back-off
        // margin and a small skin, over the intended distance, floored at 0.
        scale = FPMath.Min(scale, FPMath.Max(0, (wall.CastDistanceNormalized * (travel + margin) - margin - HeistMath.F(3)) / distance));
      }
      if (scale >= 1) return;
      // Position and yaw use the same scale, so a move cut to 40% also turns only 40% of the way
      // toward LookYaw.
      motion.TargetPosition = FPVector3.Lerp(pose.Position, motion.TargetPosition, scale);
      FP original = HeistMath.Yaw(pose.Rotation * FPVector3.Forward), yaw = original + HeistMath.DeltaAngle(original, motion.LookYaw) * scale;
      motion.LookYaw = yaw;
    }

    /// <summary>
    /// Tries the current feet first. If blocked and grounded, it steps up to five times straight
    /// away from the item horizontally, looking for floor with room to carry.
    /// </summary>
    static bool TryCarryPosition(Frame frame, EntityRef player, EntityRef item, FPVector3 feet, HeistLootDefinition definition, out FPVector3 position) {
      position = feet;
      if (CarryClear(frame, player, item, feet, definition)) return true;
      if (!frame.TryGet(player, out KCC kcc) || kcc.Data.IsGrounded != true) return false;
      var side = (feet - frame.Get<Transform3D>(item).Position).XZ.XOY;
      // Standing almost on the item gives no usable direction, so the search gives up.
      if (side.SqrMagnitude < HeistMath.F(1)) return false;
      side = side.Normalized;
      var queryContext = KCCContext.Get(frame, player);
      try {
        for (int step = 1; step <= 5; step++) {
          var candidate = feet + side * (step * HeistMath.F(100));
          var floorHits = frame.Physics3D.RaycastAll(candidate + FPVector3.Up * HeistMath.F(160), FPVector3.Down, HeistMath.F(320), options: SolidQuery);
          FP fraction = FP.MaxValue;
          FP floor = feet.Y;
          for (int i = 0; i < floorHits.Count; i++) {
            var hit = floorHits[i];
            // Only hits without an entity and with a steep enough upward normal count as floor;
            // the nearest such hit wins.
            if (hit.Entity.IsValid || hit.Normal.Y < HeistMath.F(669) || hit.CastDistanceNormalized >= fraction) continue;
            fraction = hit.CastDistanceNormalized;
            floor = hit.Point.Y;
          }
          // Stops at the first step with no floor or a height change beyond F(120), so nothing
          // past a ledge or gap is tried.
          if (fraction == FP.MaxValue || FPMath.Abs(floor - feet.Y) > HeistMath.F(120)) break;
          candidate.Y = floor + HeistMath.F(2);
          // The candidate must also be reachable by a clear segment from the feet.
          if (CarryClear(frame, player, item, candidate, definition) && HeistQueries.ClearSegment(queryContext, feet, candidate)) { position = candidate; return true; }
        }
      } finally { KCCContext.Return(queryContext); }
      return false;
    }

    /// <summary>
    /// Returns false and keeps the item carried when no drop spot is found, unless disconnect is
    /// set. In that case the item returns to its spawn pose from the world asset. A carried entity
    /// without HeistLoot just clears CarriedItem.
    /// </summary>
    public static bool PutDown(Frame frame, EntityRef player, HeistRaccoon* state, Transform3D pose, bool disconnect) {
      if (!frame.Unsafe.TryGetPointer<HeistLoot>(state->CarriedItem, out var loot)) { state->CarriedItem = EntityRef.None; return true; }
      var item = state->CarriedItem;
      var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot->Index];
      // Only the raccoon's yaw is kept, so the item lands upright.
      var rotation = FPQuaternion.Euler(0, HeistMath.Yaw(pose.Rotation * FPVector3.Forward), 0);
      FPVector3 position = default;
      bool placed = false;
      for (int i = 0; i < 3 && !placed; i++) {
        var forward = rotation * FPVector3.Forward;
        // Three probes ahead at F(180) spacing, starting past the item's depth and raised so a
        // downward ray can find the ground.
        var probe = pose.Position + forward * (HeistMath.F(400) + definition.Extents.Z + i * HeistMath.F(180)) + FPVector3.Up * HeistMath.F(800);
        // Probes not visible from above the feet are skipped.
        if (!Visible(frame, player, item, pose.Position + FPVector3.Up * HeistMath.F(400), probe)) continue;
        var hits = frame.Physics3D.RaycastAll(probe, FPVector3.Down, HeistMath.F(1800), options: SolidQuery);
        FP fraction = FP.MaxValue;
        // Nearest upward-facing hit that is neither player nor item; hits with an entity are
        // skipped, so items land only on entity-less geometry.
        for (int hit = 0; hit < hits.Count; hit++) if (!(hits[hit].Entity == player || hits[hit].Entity == item || hits[hit].Normal.Y < HeistMath.F(800)) && hits[hit].CastDistanceNormalized < fraction) {
            if (hits[hit].Entity.IsValid) continue;
            fraction = hits[hit].CastDistanceNormalized;
            position = hits[hit].Point + FPVector3.Up * (definition.Extents.Y + HeistMath.F(15));
          }
        if (fraction == FP.MaxValue) continue;
        // A slightly shrunk box keeps the surface it rests on from counting as a blocker.
        var blockers = frame.Physics3D.OverlapShape(position, rotation, Shape3D.CreateBox(definition.Extents - FPVector3.One * HeistMath.F(3)), options: SolidQuery);
        placed = true;
        for (int j = 0; j < blockers.Count; j++) if (blockers[j].Entity != item && blockers[j].Entity != player) { placed = false; break; }
      }
      if (!placed && !disconnect) return false;
      var transform = frame.Unsafe.GetPointer<Transform3D>(item);
      transform->Position = placed ? position : definition.Position;
      transform->Rotation = placed ? rotation : definition.Rotation;
      frame.Unsafe.GetPointer<PhysicsCollider3D>(item)->Enabled = true;
      var body = frame.Unsafe.GetPointer<PhysicsBody3D>(item);
      body->IsKinematic = false;
      body->WakeUp();
      // The dropped item inherits a scaled copy of the raccoon's velocity.
      body->Velocity = state->Velocity * HeistMath.F(250);
      body->AngularVelocity = FPVector3.Zero;
      loot->Carrier = EntityRef.None;
      state->Focus = state->CarriedItem = EntityRef.None;
      return true;
    }
  }

  public unsafe class HeistLooseItems : SystemMainThread {
    public override void Update(Frame frame) {
      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      var items = frame.Filter<HeistLoot, PhysicsBody3D>();
      while (items.NextUnsafe(out _, out var item, out var itemBody)) {
        if (item->Carrier.IsValid || itemBody->IsKinematic) continue;
        var extents = world.Loot[item->Index].Extents;
        var smallest = FPMath.Min(extents.X, FPMath.Min(extents.Y, extents.Z));
        // CCD is on only above this speed, the speed at which an item moves a fixed share of its
        // smallest extent in one tick.
        var limit = smallest * HeistMath.F(750) / frame.DeltaTime;
        itemBody->UseContinuousCollisionDetection = itemBody->Velocity.SqrMagnitude > limit * limit;
      }
      var players = frame.Filter<HeistRaccoon, Transform3D, KCC>();
      while (players.NextUnsafe(out _, out var raccoon, out var transform, out var kcc)) {
        if (raccoon->Vehicle.IsValid || raccoon->Caught == true) continue;
        var input = frame.GetPlayerInput(raccoon->Player);
        if (input->Move.SqrMagnitude < HeistMath.F(100)) continue;
        var direction = input->Move.XOY.Normalized;
        var height = kcc->Data.Height;
        var radius = kcc->Data.Radius;
        // A capsule slightly wider than the controller finds items the raccoon is touching.
        var hits = frame.Physics3D.OverlapShape(transform->Position + FPVector3.Up * (height / 2), FPQuaternion.Identity, Shape3D.CreateCapsule(radius + HeistMath.F(10), FPMath.Max(0, height / 2 - radius)), options: HeistInteractions.SolidQuery);
        // At most 8 items per raccoon per tick are handled.
        var remaining = 8;
        for (int hit = 0; hit < hits.Count && remaining > 0; hit++) {
          var entity = hits[hit].Entity;
          if (!frame.TryGet(entity, out HeistLoot loot) || loot.Carrier.IsValid || !frame.Unsafe.TryGetPointer<PhysicsBody3D>(entity, out var body)) continue;
          var pose = frame.Get<Transform3D>(entity);
          // Items behind the movement direction, by centre and then by contact point, are not
          // pushed.
          if (FPVector3.Dot(pose.Position - transform->Position, direction) < 0) continue;
          var targetSpeed = input->Sprint.IsDown ? (FP)3 : HeistMath.F(1300);
          // The push is proportional to how far the item's speed along the move falls short of the
          // walk or sprint target. It is capped at 2 and zero once the item reaches the target.
          var speedShortfall = FPMath.Clamp(targetSpeed - FPVector3.Dot(body->Velocity, direction), 0, 2);
          var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot.Index];
          var mass = definition.Weight;
          var point = hits[hit].Point;
          if (FPVector3.Dot(point - transform->Position, direction) <= 0) continue;
          var local = FPQuaternion.Inverse(pose.Rotation) * (point - pose.Position);
          var extents = definition.Extents;
          // The contact point is clamped onto the item's box, so the impulse lands on its surface
          // and off-centre pushes add spin.
          point = pose.Position + pose.Rotation * new FPVector3(FPMath.Clamp(local.X, -extents.X, extents.X), FPMath.Clamp(local.Y, -extents.Y, extents.Y), FPMath.Clamp(local.Z, -extents.Z, extents.Z));
          body->IsKinematic = false;
          body->WakeUp();
          // Heavier items get larger impulses up to a mass cap, scaled by the tick length.
          body->AddLinearImpulseAtPosition(direction * speedShortfall * FPMath.Clamp(mass, HeistMath.F(50), 2) * frame.DeltaTime * 24, point, pose);
          remaining--;
        }
      }
    }
  }
}
