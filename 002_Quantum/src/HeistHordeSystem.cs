/*
 * Runs a wave-based zombie horde inside the deterministic simulation, using the round singleton
 * HeistHorde as the shared state for phase, clocks, spawn budget and live count. Every entry point
 * first resolves the horde config through Config and does nothing when it is absent or disabled.
 * Update counts survivors, moves the round through preparing, fighting and intermission (or game
 * over once no survivor has health), spawns zombies through TrySpawn, then ticks each zombie in
 * UpdateZombie. Zombies move through MoveGrounded, either from the nav-mesh move signal while
 * chasing or from sampled attack curves, and Damage is the outside entry that wounds and kills
 * them.
 */
using System;
using Photon.Deterministic;
using UnityEngine;

namespace Quantum
{
    /// <summary>
    /// Implements the nav-mesh move-agent signal, so OnNavMeshMoveAgent turns steering output into
    /// grounded movement for chasing zombies.
    /// </summary>
    public unsafe class HeistHordeSystem : SystemMainThread, ISignalOnNavMeshMoveAgent
    {
        /// <summary>
        /// Values stored in HeistHorde.Phase; a default-initialised singleton starts in Preparing.
        /// </summary>
        public const int Preparing = 0, Fighting = 1, Intermission = 2, GameOver = 3;
        /// <summary>
        /// Values stored in HeistZombie.State; KnockedDown and GettingUp are advanced by
        /// HeistZombieVehicleImpacts rather than here.
        /// </summary>
        public const int Emerging = 0, Chasing = 1, Attacking = 2, Recovering = 3, Dead = 4, KnockedDown = 5, GettingUp = 6;
        /// <summary>
        /// Resolved again on every call; null means the world has no horde reference or the config
        /// has Enabled off, and callers treat that as the horde being switched off.
        /// </summary>
        public static HeistHordeConfig Config(Frame frame)
        {
            var reference = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Horde;
            if (!reference.IsValid) return null;
            var config = frame.FindAsset<HeistHordeConfig>(reference);
            return config.Enabled ? config : null;
        }
        public override void OnInit(Frame frame)
        {
            var config = Config(frame);
            if (config == null) return;
            // Wave and Phase keep their defaults, so the round begins in Preparing at wave 0 and
            // the first wave starts once the preparation clock runs out.
            frame.SetSingleton(new HeistHorde { Clock = config.Preparation, OpenRegions = 1, LastUnlock = -1 });
        }
        public override void Update(Frame frame)
        {
            var config = Config(frame);
            if (config == null) return;
            var round = frame.Unsafe.GetPointerSingleton<HeistHorde>();
            // Ammo drops are updated before the survivor check, so they keep ticking even in
            // frames where the round logic returns early.
            HeistAmmoDrops.Update(frame, config, round->Phase == GameOver);
            int players = 0, alive = 0;
            var survivors = frame.Filter<HeistSurvivor>();
            while (survivors.Next(out _, out var s))
            {
                players++;
                if (s.Health > 0) alive++;
            }
            // With no survivor entities nothing below runs, so no phase change, spawning, game
            // over or zombie update happens.
            if (players == 0) return;
            // Game over is declared once, when every survivor has health at or below zero; the
            // clock is zeroed and later frames skip this block.
            if (alive == 0 && round->Phase != GameOver)
            {
                round->Phase = GameOver;
                round->Clock = 0;
            }
            // Both waiting phases share the countdown; when it expires the next wave starts this
            // same frame. For example, after the 12-unit default preparation, wave becomes 1 with
            // a budget of WaveBudget(1, players) = 3.
            if (round->Phase == Preparing || round->Phase == Intermission)
            {
                round->Clock -= frame.DeltaTime;
                if (round->Clock <= 0)
                {
                    round->Wave++;
                    round->Phase = Fighting;
                    round->WaveStartFrame = frame.Number;
                    round->ToSpawn = config.WaveBudget(round->Wave, players);
                    // Zeroing the spawn clock lets the fighting block below spawn the first zombie
                    // in the same frame.
                    round->SpawnClock = 0;
                }
            }
            if (round->Phase == Fighting)
            {
                round->SpawnClock -= frame.DeltaTime;
                // The live cap grows with wave and player count: at wave 3 with 2 players it is
                // min(MaximumAlive, 8 + 6 + 4) = 18 under the default cap of 28.
                if (round->ToSpawn > 0 && round->Alive < Math.Min(config.MaximumAlive, 8 + round->Wave * 2 + players * 2) && round->SpawnClock <= 0)
                {
                    if (TrySpawn(frame, config, round)) round->ToSpawn--;
                    // The interval shrinks by F(65) per wave down to a floor of F(300), and it is
                    // reset even when TrySpawn fails, so a failed attempt waits a full interval
                    // before retrying.
                    round->SpawnClock = FPMath.Max(HeistMath.F(300), HeistMath.F(1300) - round->Wave * HeistMath.F(65));
                }
                // The wave only ends once the budget is spent and no zombie is alive; despawned
                // stuck zombies return to the budget, so the wave waits for their replacements.
                if (round->ToSpawn == 0 && round->Alive == 0)
                {
                    round->Phase = Intermission; round->Clock = config.Intermission;
                    HeistSurvival.CompleteWave(frame, config, round->Wave);
                }
            }
            // Dead zombies are ticked too, because UpdateZombie is what destroys corpses when
            // their timer runs out.
            var zombies = frame.Filter<HeistZombie, Transform3D>();
            while (zombies.NextUnsafe(out var entity, out var zombie, out var pose))
                UpdateZombie(frame, entity, zombie, pose, config, round);
        }
        /// <summary>
        /// Chooses a spawn point among the slots of opened regions, starting at a random slot and
        /// trying each slot once in order, and builds a complete zombie at the first point that
        /// passes the checks; returns false, leaving the budget untouched, when none does.
        /// </summary>
        static bool TrySpawn(Frame frame, HeistHordeConfig config, HeistHorde* round)
        {
            if (config.SpawnPoints.Length == 0 || config.ZombieViews.Length == 0) return false;
            // SpawnZones must map one-to-one onto SpawnPoints, and the zone count must fit the
            // stack buffer filled by ReachableZones.
            if (config.NavigationZones.Length == 0 || config.NavigationZones.Length > HeistProgression.MaximumNavigationZones || config.SpawnZones.Length != config.SpawnPoints.Length) return false;
            var reachable = stackalloc bool[HeistProgression.MaximumNavigationZones];
            HeistProgression.ReachableZones(frame, config, reachable);
            // Flat count of candidate slots over every region whose mask HasRegions accepts for
            // the current round.
            int total = 0; foreach (var region in config.SpawnRegions) if (HeistProgression.HasRegions(*round, region.Mask)) total += region.Count;
            if (total == 0) return false;
            // The random start comes from the frame RNG, so every peer picks the same slot; the
            // sweep after it still visits every slot once.
            int first = frame.RNG->Next(0, total);
            for (int a = 0; a < total; a++)
            {
                // Maps the flat index back to a region: with open regions of 3 and 4 slots, value
                // 5 skips the first region (5 - 3 = 2) and picks slot First + 2 of the second,
                // using that region's MinimumDistance.
                int value = (first + a) % total;
                int choice = -1; var minimum = config.SpawnDistance;
                foreach (var region in config.SpawnRegions)
                {
                    if (!HeistProgression.HasRegions(*round, region.Mask)) continue;
                    if (value < region.Count) { choice = region.First + value; minimum = region.MinimumDistance; break; }
                    value -= region.Count;
                }
                if (choice < 0) continue;
                // Points whose zone is negative or not currently reachable are skipped.
                if (config.SpawnZones[choice] < 0 || !reachable[config.SpawnZones[choice]]) continue;
                var point = config.SpawnPoints[choice];
                // Nearest squared distance to a living survivor; with none alive it stays at
                // MaxValue and the point fails the maximum-distance test.
                var nearest = FP.MaxValue;
                var players = frame.Filter<HeistSurvivor, Transform3D>();
                while (players.Next(out _, out var s, out var pose)) if (s.Health > 0) nearest = FPMath.Min(nearest, (point - pose.Position).SqrMagnitude);
                // Squared distances are compared against squared limits, so the point must lie
                // between the region minimum and SpawnMaximumDistance from the closest living
                // survivor.
                if (nearest < minimum * minimum || nearest > config.SpawnMaximumDistance * config.SpawnMaximumDistance) continue;
                var live = frame.Filter<HeistZombie, Transform3D>(); var crowded = false;
                // Rejects the point if any non-dead zombie stands within squared distance 2 of it.
                while (live.Next(out _, out var z, out var p)) if (z.State != Dead && (point - p.Position).SqrMagnitude < 2) { crowded = true; break; }
                if (crowded) continue;
                // Serial is incremented before use, so the first zombie of a round gets serial 1.
                int serial = ++round->Serial;
                // A special zombie is only the last one of the budget on waves divisible by 5, and
                // only if views exist past the regular variants.
                var special = round->Wave % 5 == 0 && round->ToSpawn == 1 && config.ZombieViews.Length > config.RegularVariants;
                // From wave 3 on, every third serial becomes kind 1.
                var kind = special ? 2 : round->Wave >= 3 && serial % 3 == 0 ? 1 : 0;
                // Special waves cycle through the extra views: with 14 views and 12 regular ones,
                // wave 5 uses view 12, wave 10 view 13 and wave 15 view 12 again.
                var variant = special ? config.RegularVariants + ((round->Wave / 5) - 1) % (config.ZombieViews.Length - config.RegularVariants) : frame.RNG->Next(0, config.RegularVariants);
                var entity = frame.Create();
                frame.Add(entity, new Transform3D { Position = point, Rotation = FPQuaternion.Identity });
                // With the defaults, wave 3 starts at 65 + 2 × 16 = 97 before the growth factor 1
                // + min(20, 2) × HealthGrowth; the growth term stops rising after wave 21, and
                // specials get seven times the result.
                var baseHealth = config.BaseHealth + (round->Wave - 1) * config.HealthPerWave;
                baseHealth *= 1 + FPMath.Min(20, (FP)(round->Wave - 1)) * config.HealthGrowth;
                if (special) baseHealth *= 7;
                // Regular walkers speed up by F(65) per wave but never beyond RunSpeed; kind 1
                // runs from the start and specials use BruteSpeed.
                frame.Add(entity, new HeistZombie {
                    Kind = kind, Variant = variant, Serial = serial,
                    Health = baseHealth,
                    MaximumHealth = baseHealth, Speed = special ? config.BruteSpeed : kind == 1 ? config.RunSpeed : FPMath.Min(config.RunSpeed, config.WalkSpeed + (round->Wave - 1) * HeistMath.F(65)),
                    State = Emerging, StateFrame = frame.Number, Clock = config.SpawnDuration, LastPosition = point });
                frame.Add(entity, new View { Current = config.ZombieViews[variant] });
                var collisionRadius = special ? HeistMath.F(420) : HeistMath.F(280);
                var collisionHeight = special ? HeistMath.F(2300) : HeistMath.F(1750);
                // The capsule is lifted by half its height so its bottom sits at the entity
                // position; specials get a wider and taller body.
                frame.Add(entity, PhysicsCollider3D.Create(frame, Shape3D.CreateCapsule(collisionRadius,
                    collisionHeight / 2 - collisionRadius, FPVector3.Up * (collisionHeight / 2)), null, false));
                // Pathfinder, steering and avoidance are added together; Damage removes all three
                // on a kill.
                var navigation = NavMeshPathfinder.Create(frame, entity, frame.FindAsset<NavMeshAgentConfig>(config.Agent));
                frame.Add(entity, navigation); frame.Add(entity, new NavMeshSteeringAgent()); frame.Add(entity, new NavMeshAvoidanceAgent());
                // Alive is decremented again by Damage on a kill and by UpdateZombie when a stuck
                // zombie is despawned.
                round->Alive++; return true;
            }
            return false;
        }
        /// <summary>
        /// Per-zombie state machine, checked in order: clocks, corpse cleanup, game-over freeze,
        /// stagger, vehicle knockdown, emerging, attack motion, retargeting, attack timing, attack
        /// start, then the stuck and distance despawn.
        /// </summary>
        static void UpdateZombie(Frame frame, EntityRef entity, HeistZombie* zombie, Transform3D* pose, HeistHordeConfig config, HeistHorde* round)
        {
            // Progress is sampled before the clock ticks, so the attack-motion step below covers
            // exactly this frame's advance along the curve.
            var previousProgress = config.AttackProgress(*zombie);
            zombie->Clock -= frame.DeltaTime;
            zombie->VehicleImpactCooldown = FPMath.Max(0, zombie->VehicleImpactCooldown - frame.DeltaTime);
            // Corpses only count down the timer Damage set and are then destroyed; Alive was
            // already lowered at the kill.
            if (zombie->State == Dead) { if (zombie->Clock <= 0) frame.Destroy(entity); return; }
            // Game over freezes living zombies in place, while corpses still clear.
            if (round->Phase == GameOver) return;
            // Stagger also skips the repath countdown, but Clock has already ticked, so an attack
            // windup keeps running while staggered.
            if (zombie->Stagger > 0)
            {
                zombie->Stagger = FPMath.Max(0, zombie->Stagger - frame.DeltaTime);
                return;
            }
            if (zombie->State == KnockedDown || zombie->State == GettingUp)
            {
                HeistZombieVehicleImpacts.UpdateKnockdown(frame, entity, zombie, pose, config);
                return;
            }
            // Once the emerge timer expires the zombie falls through and can chase in the same
            // frame.
            if (zombie->State == Emerging)
            {
                if (zombie->Clock > 0) return;
                zombie->State = Chasing; zombie->StateFrame = frame.Number;
            }
            // Movement during an attack is the difference between the motion curve at the current
            // and previous progress, scaled per variant and turned into the zombie's facing;
            // AttackMotionScales therefore needs an entry for every variant index.
            if (zombie->State == Attacking || zombie->State == Recovering)
            {
                var motion = config.AttackMotions[config.AttackIndex(*zombie)];
                var travel = (motion.Sample(config.AttackProgress(*zombie)) - motion.Sample(previousProgress))
                    * config.AttackMotionScales[zombie->Variant];
                MoveGrounded(frame, entity, zombie, pose, pose->Rotation * travel, true);
            }
            zombie->Repath -= frame.DeltaTime;
            // The repath interval is offset by 0 to 4 steps of F(50) from the serial, so zombies
            // do not all retarget in the same frame.
            if (zombie->Repath <= 0 && zombie->State == Chasing)
            {
                zombie->Repath = HeistMath.F(450) + (zombie->Serial % 5) * HeistMath.F(50);
                var best = default(EntityRef); var bestDistance = FP.MaxValue;
                // Only raccoon players in slots 0 to 3 are considered; the strict comparison keeps
                // the lower slot on equal distances.
                for (int slot = 0; slot < 4; ++slot)
                {
                    var players = frame.Filter<HeistRaccoon, HeistSurvivor, Transform3D>();
                    while (players.Next(out var player, out var raccoon, out var survivor, out var playerTransform))
                    {
                        if ((int)raccoon.Player != slot || survivor.Health <= 0) continue;
                        var distance = (playerTransform.Position - pose->Position).SqrMagnitude;
                        if (distance < bestDistance) { bestDistance = distance; best = player; }
                    }
                }
                // With no living survivor the target becomes the default, invalid reference and no
                // new path is set.
                zombie->Target = best;
                if (best.IsValid && zombie->State == Chasing)
                {
                    var navigation = frame.Unsafe.GetPointer<NavMeshPathfinder>(entity);
                    navigation->SetTarget(frame, frame.Get<Transform3D>(best).Position, frame.FindAsset<NavMesh>(config.Navigation));
                    frame.Unsafe.GetPointer<NavMeshSteeringAgent>(entity)->MaxSpeed = zombie->Speed;
                }
            }
            var targetPose = default(Transform3D);
            // When OccupiedHull reports a valid vehicle for the target, the zombie aims at
            // HullPoint on that vehicle relative to its own position instead of the player's
            // position.
            var hasTarget = zombie->Target.IsValid && frame.TryGet<Transform3D>(zombie->Target, out targetPose);
            var targetVehicle = hasTarget ? HeistVehicleDamage.OccupiedHull(frame, zombie->Target) : default;
            var targetPosition = targetVehicle.IsValid
                ? HeistVehicleDamage.HullPoint(frame, targetVehicle, pose->Position) : targetPose.Position;
            var delta = targetPosition - pose->Position;
            // The attack band is horizontal distance within range, with F(350) extra for kind 2,
            // and a height difference below F(1700).
            var attackRange = config.AttackRange + (zombie->Kind == 2 ? HeistMath.F(350) : FP._0);
            var inAttackBand = hasTarget && delta.XZ.SqrMagnitude <= attackRange * attackRange
                && FPMath.Abs(delta.Y) < HeistMath.F(1700);
            // The blow lands only when the windup expires, and only if the target is still in the
            // band with a clear line; kind 2 deals double damage.
            if (zombie->State == Attacking)
            {
                if (zombie->Clock > 0) return;
                if (inAttackBand && ClearAttack(frame, entity, zombie->Target, pose->Position, targetPosition))
                    HeistSurvival.Hurt(frame, zombie->Target, config.AttackDamage * (zombie->Kind == 2 ? 2 : 1),
                        pose->Position - targetPose.Position, config);
                // Adding the recovery time keeps any overshoot from the windup, so attack timing
                // does not drift with frame length.
                zombie->State = Recovering; zombie->Clock += config.AttackRecovery; zombie->StateFrame = frame.Number;
                return;
            }
            // After recovery, Repath is zeroed so the zombie retargets next frame, and it falls
            // through so it can start another attack right away.
            if (zombie->State == Recovering)
            {
                if (zombie->Clock > 0) return;
                zombie->State = Chasing; zombie->Repath = 0; zombie->StateFrame = frame.Number;
            }
            if (!hasTarget) return;
            // Starting an attack bumps AttackSequence, which changes the motion chosen by
            // AttackIndex; facing is only snapped when the target is not almost on top of the
            // zombie.
            if (inAttackBand && ClearAttack(frame, entity, zombie->Target, pose->Position, targetPosition))
            {
                zombie->State = Attacking; zombie->Clock = config.AttackWindup; zombie->StateFrame = frame.Number;
                zombie->AttackSequence++;
                if (delta.XZ.SqrMagnitude > HeistMath.F(1)) pose->Rotation = FPQuaternion.LookRotation(delta.XZ.XOY.Normalized);
                zombie->Stuck = 0; return;
            }
            // Stuck time resets whenever the zombie has moved more than squared distance F(250)
            // from its last anchor.
            zombie->Stuck += frame.DeltaTime;
            if ((pose->Position - zombie->LastPosition).SqrMagnitude > HeistMath.F(250)) { zombie->Stuck = 0; zombie->LastPosition = pose->Position; }
            // After 14 stuck units of time, or beyond squared distance 14400 (120 units) from its
            // target, the zombie is removed without a reward and its spawn is returned to the wave
            // budget.
            if (zombie->Stuck > 14 || delta.SqrMagnitude > 14400) { round->Alive--; round->ToSpawn++; frame.Destroy(entity); }
        }
        /// <summary>
        /// Ignores entities that are not chasing zombies, staggered zombies, game over and
        /// near-zero steering directions.
        /// </summary>
        public void OnNavMeshMoveAgent(Frame frame, EntityRef entity, FPVector2 desiredDirection)
        {
            if (!frame.Unsafe.TryGetPointer<HeistZombie>(entity, out var zombie) || zombie->State != Chasing
                || zombie->Stagger > 0 || frame.GetSingleton<HeistHorde>().Phase == GameOver
                || desiredDirection.SqrMagnitude < HeistMath.F(1)) return;
            var pose = frame.Unsafe.GetPointer<Transform3D>(entity);
            var requestedDirection = desiredDirection.XOY;
            // Only vectors longer than one are shortened, so a slower requested speed from
            // steering is kept.
            if (requestedDirection.SqrMagnitude > 1) requestedDirection = requestedDirection.Normalized;
            var requestedRotation = FPQuaternion.LookRotation(requestedDirection.Normalized);
            // The turn is limited to 300 × DeltaTime per frame, so sharp path bends are taken over
            // several frames.
            pose->Rotation = FPQuaternion.RotateTowards(pose->Rotation, requestedRotation, 300 * frame.DeltaTime);
            // Movement waits until the facing is within about 60 degrees of the request; above
            // that, speed scales by alignment squared, so an alignment of 0.8 moves at 0.64 of
            // full speed.
            var alignment = FPMath.Max(0, FPVector3.Dot(pose->Rotation * FPVector3.Forward, requestedDirection.Normalized));
            if (alignment < FP._0_50) return;
            requestedDirection *= alignment * alignment;
            var travel = requestedDirection * zombie->Speed * frame.DeltaTime;
            MoveGrounded(frame, entity, zombie, pose, travel, false);
        }
        /// <summary>
        /// Sweeps the body capsule along the travel, shortens the step at the first blocking hit,
        /// then snaps the result onto the ground; if no ground is found under the new point the
        /// zombie does not move.
        /// </summary>
        static void MoveGrounded(Frame frame, EntityRef entity, HeistZombie* zombie, Transform3D* pose, FPVector3 travel, bool attacking)
        {
            if (travel == FPVector3.Zero) return;
            // Scaling before normalising leaves the direction unchanged while giving short
            // per-frame vectors more fixed-point precision.
            var direction = (travel * 1024).Normalized;
            var walked = FPVector3.Dot(travel, direction); if (walked <= 0) return;
            // An attacking zombie casts F(30) further so it stops that much short of whatever it
            // swings toward.
            var reach = attacking ? HeistMath.F(30) : FP._0;
            var castDirection = attacking ? direction * (walked + reach) : travel;
            var radius = zombie->Kind == 2 ? HeistMath.F(400) : HeistMath.F(260);
            var bodyHeight = zombie->Kind == 2 ? HeistMath.F(2300) : HeistMath.F(1750);
            var groundClearance = HeistMath.F(300);
            // The capsule starts above the ground clearance, so low steps and floor bumps do not
            // block the sweep.
            var hits = frame.Physics3D.ShapeCastAll((*pose).Position + FPVector3.Up * ((bodyHeight + groundClearance) / 2),
                FPQuaternion.Identity, Shape3D.CreateCapsule(radius, (bodyHeight - groundClearance) / 2 - radius),
                castDirection, -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            var movement = FP._1;
            for (int index = 0; index < hits.Count; ++index)
            {
                var obstacle = hits[index];
                // Hits with a normal Y above F(650) are treated as floor, and outside attacks
                // other zombies and raccoons never block movement.
                if (obstacle.Entity == entity || !attacking && (frame.Has<HeistZombie>(obstacle.Entity) || frame.Has<HeistRaccoon>(obstacle.Entity))
                    || obstacle.Normal.Y > HeistMath.F(650)) continue;
                // During an attack, surfaces facing away from the motion are ignored.
                if (attacking && FPVector3.Dot(obstacle.Normal, direction) >= 0) continue;
                // During an attack the collider maintains its combat distance from walls and
                // player bodies instead of being allowed to swing through fixtures.
                var allowed = attacking
                    ? (obstacle.CastDistanceNormalized * (walked + reach) - reach) / walked
                    : obstacle.CastDistanceNormalized - HeistMath.F(30);
                // The smallest allowed fraction over all hits wins, and it never goes below zero.
                movement = FPMath.Min(movement, FPMath.Max(0, allowed));
            }
            var next = (*pose).Position + travel * movement;
            if (Ground(frame, entity, next, out var height))
            {
                next.Y = height; (*pose).Position = next;
            }
        }
        /// <summary>
        /// Casts downward from F(500) above the point over F(1400) and takes the closest walkable
        /// hit that is not a zombie or raccoon; the height is lifted F(2) above the surface, and
        /// false is returned when nothing qualifies.
        /// </summary>
        static bool Ground(Frame frame, EntityRef entity, FPVector3 position, out FP height)
        {
            height = position.Y; var best = FP.MaxValue;
            var ground = frame.Physics3D.RaycastAll(position + FPVector3.Up * HeistMath.F(500), -FPVector3.Up,
                HeistMath.F(1400), -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            for (int index = 0; index < ground.Count; ++index)
            {
                var hit = ground[index];
                if (hit.Entity == entity || frame.Has<HeistZombie>(hit.Entity) || frame.Has<HeistRaccoon>(hit.Entity) || hit.Normal.Y < HeistMath.F(650)) continue;
                if (hit.CastDistanceNormalized >= best) continue;
                best = hit.CastDistanceNormalized; height = hit.Point.Y + HeistMath.F(2);
            }
            return best < FP.MaxValue;
        }
        /// <summary>
        /// Casts from F(600) above the attacker to F(350) above the target point; any hit other
        /// than the zombie, the player, the player's occupied hull or some zombie blocks the
        /// attack, and a near-zero ray counts as clear.
        /// </summary>
        internal static bool ClearAttack(Frame frame, EntityRef zombie, EntityRef player, FPVector3 from, FPVector3 to)
        {
            from += FPVector3.Up * HeistMath.F(600); to += FPVector3.Up * HeistMath.F(350);
            var ray = to - from; if (ray.SqrMagnitude < HeistMath.F(1)) return true;
            var hits = frame.Physics3D.RaycastAll(from, ray.Normalized, ray.Magnitude, -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            var vehicle = HeistVehicleDamage.OccupiedHull(frame, player);
            for (int i = 0; i < hits.Count; ++i)
                if (!(zombie.IsValid && hits[i].Entity == zombie) && !(player.IsValid && hits[i].Entity == player) && !(vehicle.IsValid && hits[i].Entity == vehicle) && !frame.Has<HeistZombie>(hits[i].Entity)) return false;
            return true;
        }
        /// <summary>
        /// Returns false, changing nothing, for a missing or dead zombie, a disabled horde or game
        /// over; otherwise it applies the hit and raises an event whether or not it kills.
        /// </summary>
        public static bool Damage(Frame frame, EntityRef target, EntityRef shooter, FPVector3 point, FP damage, bool allowCritical, bool weaponUpgrade = true)
        {
            if (!frame.Unsafe.TryGetPointer<HeistZombie>(target, out var zombie) || zombie->State == Dead) return false;
            var config = Config(frame);
            if (config == null || frame.GetSingleton<HeistHorde>().Phase == GameOver) return false;
            // A zombie's body spans most of its height, so a hit only counts as a
            // critical when it lands above the shoulders — not merely above the feet.
            var critical = allowCritical && point.Y - frame.Get<Transform3D>(target).Position.Y > (zombie->Kind == 2 ? HeistMath.F(1800) : HeistMath.F(1300));
            if (weaponUpgrade && frame.TryGet<HeistSurvivor>(shooter, out var upgraded))
                damage *= 1 + upgraded.Upgrade * HeistMath.F(850);
            zombie->Health = FPMath.Max(0, zombie->Health - damage * (critical ? 2 : 1));
            // HitSequence grows on every accepted hit, including the killing one.
            zombie->HitSequence++;
            var kill = zombie->Health <= 0;
            if (kill)
            {
                // The corpse timer of 4 is counted down by UpdateZombie, and stripping navigation
                // and the collider stops the corpse from moving or blocking.
                zombie->State = Dead; zombie->StateFrame = frame.Number; zombie->Clock = 4;
                frame.Remove<NavMeshAvoidanceAgent>(target);
                frame.Remove<NavMeshSteeringAgent>(target);
                frame.Remove<NavMeshPathfinder>(target);
                frame.Remove<PhysicsCollider3D>(target);
                var round = frame.Unsafe.GetPointerSingleton<HeistHorde>(); round->Alive--; round->Kills++;
                // The brute reward takes priority over the critical reward, which takes priority
                // over the normal kill reward.
                HeistSurvival.Reward(frame, shooter, zombie->Kind == 2 ? config.BruteReward : critical ? config.CriticalReward : config.KillReward, true);
                // Rolled here, inside the simulation, so the drop stays in lockstep.
                HeistAmmoDrops.TryDrop(frame, config, frame.Get<Transform3D>(target).Position);
            }
            frame.Events.HeistZombieHit(target, shooter, point, kill, critical);
            return true;
        }
    }
    /// <summary>
    /// Asset holding every horde tunable, along with the wave-budget and attack-timing formulas
    /// shared by the system.
    /// </summary>
    public unsafe class HeistHordeConfig : AssetObject
    {
        public bool Enabled = true;
        public AssetRef<EntityView>[] ZombieViews = Array.Empty<AssetRef<EntityView>>();
        public int RegularVariants = 12;
        public FPVector3[] SpawnPoints = Array.Empty<FPVector3>();
        public HeistSpawnRegion[] SpawnRegions = Array.Empty<HeistSpawnRegion>();
        public HeistUnlockRoute[] Routes = Array.Empty<HeistUnlockRoute>();
        public HeistRouteBarrierDefinition[] Barriers = Array.Empty<HeistRouteBarrierDefinition>();
        public HeistNavigationZone[] NavigationZones = Array.Empty<HeistNavigationZone>();
        public int[] TriangleZones = Array.Empty<int>();
        public int[] SpawnZones = Array.Empty<int>();
        public AssetRef<NavMesh> Navigation;
        public AssetRef<NavMeshAgentConfig> Agent;
        public AssetRef<EntityPrototype> AmmoDropPrototype;
        public HeistSupplyDefinition[] Supplies = Array.Empty<HeistSupplyDefinition>();
        public HeistWeaponDefinition[] Weapons = HeistWeaponDefinition.Defaults();
        /// <summary>
        /// Out-of-range ids are clamped to the first or last weapon rather than failing.
        /// </summary>
        public HeistWeaponDefinition Weapon(int id) => Weapons[Math.Clamp(id, 0, Weapons.Length - 1)];
        public FP Preparation = 12, Intermission = 12, SpawnDuration = HeistMath.F(5500);
        public int MaximumAlive = 28, MaximumWaveBudget = 240;
        public FP AmmoDropChance = HeistMath.F(150), AmmoDropLifetime = 30, AmmoPickupRadius = HeistMath.F(1250);
        public int AmmoDropMagazines = 2;
        public FP BaseHealth = 65, HealthPerWave = 16, HealthGrowth = HeistMath.F(55);
        public FP WalkSpeed = HeistMath.F(1100), RunSpeed = HeistMath.F(2550), BruteSpeed = HeistMath.F(1400);
        public FP AttackWindup = HeistMath.F(650), AttackRecovery = HeistMath.F(850), AttackDamage = 28;
        public HeistZombieAttackMotion[] AttackMotions = Array.Empty<HeistZombieAttackMotion>();
        public FP[] AttackMotionScales = Array.Empty<FP>();
        public FP AttackRange = HeistMath.F(1450), SpawnDistance = 18, SpawnMaximumDistance = 65;
        public FP PlayerHealth = 100, RegenDelay = 6, RegenPerSecond = 18, Bleedout = 30, ReviveTime = 3;
        public int MagazineSize = 36, ReserveAmmo = 252;
        public FP ReloadTime = HeistMath.F(1850), PurchaseHoldTime = HeistMath.F(800), WeaponPurchaseTime = HeistMath.F(900);
        public int KillReward = 100, CriticalReward = 150, BruteReward = 500;
        public HeistMeleeStrike[] MeleeStrikes = HeistMeleeStrike.Defaults();
        public FP MeleeBuffer = HeistMath.F(180), MeleeComboGrace = HeistMath.F(450), MeleeStagger = HeistMath.F(450);
        public FP VehicleMinimumSpeed = HeistMath.F(3500), VehicleBaseDamage = 30, VehicleDamagePerSpeed = 20, VehicleMaximumDamage = 500;
        public FP VehicleKnockdownTime = HeistMath.F(2200), VehicleGetUpTime = HeistMath.F(700);
        /// <summary>
        /// Waves 1 and 2 are fixed at 3 and 5; the multiplayer factor is 1 for a single player,
        /// then 2, 4 and 6 for 2, 3 and 4 or more players. Solo wave 3 gives (120 + 15) × 5 / 50 =
        /// 13; wave 9 with four players gives 282 × 10 / 50 = 56.
        /// </summary>
        public int WaveBudget(int wave, int players)
        {
            if (wave <= 1) return Math.Min(MaximumWaveBudget, 3);
            if (wave == 2) return Math.Min(MaximumWaveBudget, 5);
            var multiplayer = players <= 1 ? 1 : 2 * (Math.Clamp(players, 1, 4) - 1);
            long budget;
            if (wave < 10)
                budget = (120 + 3 * multiplayer * Math.Max(5, wave))
                         * (wave == 3 ? 5 : wave == 4 ? 7 : wave == 5 ? 9 : 10) / 50;
            else
            {
                // Capping the wave keeps the squared term inside long range; solo wave 10 gives 24
                // + 9 × 100 / 100 = 33, and four players at wave 20 reach 240, which
                // MaximumWaveBudget then caps.
                long capped = Math.Min(wave, 1_000_000);
                budget = 24 + 9L * multiplayer * capped * capped / 100;
            }
            return (int)Math.Min(MaximumWaveBudget, budget);
        }
        /// <summary>
        /// The sum is cast to uint before the modulo, so the index cannot come out negative.
        /// </summary>
        public int AttackIndex(HeistZombie zombie) => (int)((uint)(zombie.Serial + zombie.AttackSequence) % (uint)AttackMotions.Length);
        /// <summary>
        /// Runs from 0 at windup start, through windup / (windup + recovery) when the blow lands,
        /// to 1 when recovery ends, because the clock restarts from the recovery time after the
        /// blow.
        /// </summary>
        public FP AttackProgress(HeistZombie zombie) => FPMath.Clamp01((zombie.State == HeistHordeSystem.Attacking ? AttackWindup - zombie.Clock : AttackWindup + AttackRecovery - zombie.Clock) / (AttackWindup + AttackRecovery));
    }
}
