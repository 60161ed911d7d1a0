/*
 * Defines the hand weapons' stats and a system that aims, fires and moves every bullet each frame.
 * Update first counts down the vehicle and player cooldowns. Then, for each raccoon with a turret,
 * it runs either the on-foot path (UpdateHandWeapon) or the seated vehicle gun
 * (UpdateVehicleWeapon), and last it moves all live bullets in AdvanceBullets. Both firing paths
 * turn a camera ray into an aim point, clamp the aim, sweep from the pivot to the muzzle with
 * Nearest, and then either hit at once through Impact or spawn HeistBullet entities. Each bullet
 * looks up its tuning again every frame through ProjectileTuning, from the weapon index, vehicle
 * config and mode it carries.
 */
using System;
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum
{
    [Serializable]
    public sealed class HeistWeaponDefinition : HeistProjectileTuning
    {
        public string Name;
        public int Price;
        public int AmmoPrice;
        public int Magazine;
        public int Reserve;
        public FP ReloadTime;
        /// <summary>
        /// Defaults to one, so a definition that leaves it unset fires a single pellet.
        /// UpdateHandWeapon also raises any lower value to one.
        /// </summary>
        public int Pellets = 1;
        public FP BarrelLength;
        public FP BarrelSeparation;
        public FP Spread;
        public bool Automatic;

        /// <summary>
        /// Returns a fresh array on each call, so entries can be edited without changing other
        /// copies. DOOR KNOCKER is the only weapon with several pellets and a spread. STREET
        /// SWEEPER and TWIN BARREL are automatic. TWIN BARREL is the only one with a barrel
        /// separation, so the others fire from the centerline. POCKET ACE has a zero ShotInterval,
        /// but since it is not automatic it still needs a new press for each shot.
        /// </summary>
        public static HeistWeaponDefinition[] Defaults() => new[]
        {
            new HeistWeaponDefinition { Name = "POCKET ACE", Price = 500, AmmoPrice = 100, Magazine = 8, Reserve = 96,
                ReloadTime = HeistMath.F(1500), ShotInterval = 0, Damage = 24, Speed = 48, Lifetime = 1,
                BarrelLength = HeistMath.F(195), Impulse = HeistMath.F(1400) },
            new HeistWeaponDefinition { Name = "DOOR KNOCKER", Price = 1000, AmmoPrice = 250, Magazine = 6, Reserve = 42,
                ReloadTime = HeistMath.F(2600), ShotInterval = HeistMath.F(950), Damage = 14, Speed = 42,
                Lifetime = HeistMath.F(550), BarrelLength = HeistMath.F(335), Pellets = 8,
                Spread = HeistMath.F(6500), Impulse = HeistMath.F(600) },
            new HeistWeaponDefinition { Name = "STREET SWEEPER", Price = 1500, AmmoPrice = 400, Magazine = 24, Reserve = 144,
                ReloadTime = HeistMath.F(2100), ShotInterval = HeistMath.F(160), Damage = 27, Speed = 65,
                Lifetime = HeistMath.F(1500), BarrelLength = HeistMath.F(355), Automatic = true, Impulse = 2 },
            new HeistWeaponDefinition { Name = "TWIN BARREL", Price = 2000, AmmoPrice = 500, Magazine = 36, Reserve = 252,
                ReloadTime = HeistMath.F(2900), ShotInterval = HeistMath.F(100), Damage = 22, Speed = 55,
                Lifetime = HeistMath.F(1800), BarrelLength = HeistMath.F(300),
                BarrelSeparation = HeistMath.F(225) / 4, Automatic = true, Impulse = HeistMath.F(1800) }
        };
    }

    public class HeistWeapons : SystemMainThread
    {
        /// <summary>
        /// ConstrainAim clamps the vertical part of the aim to the sine of this many degrees, up or
        /// down.
        /// </summary>
        public const int MaximumElevation = 85;

        /// <summary>
        /// Returns true only on the frame the light turns on. A toggle is ignored while the light
        /// is unavailable. The requested flag survives that time: the light goes dark, and when it
        /// becomes available again it comes back on and this returns true again.
        /// </summary>
        public static bool UpdateFlashlight(ref HeistTurret gun, bool toggle, bool available)
        {
            if (toggle && available)
                gun.FlashlightRequested = !gun.FlashlightRequested;
            var was = gun.FlashlightActive;
            gun.FlashlightActive = gun.FlashlightRequested && available;
            return gun.FlashlightActive && !was;
        }

        public override unsafe void Update(Frame frame)
        {
            var world = frame.FindAsset(frame.RuntimeConfig.HeistWorld);
            var config = HeistHordeSystem.Config(frame);
            var cars = frame.Filter<HeistVehicle>();
            while (cars.NextUnsafe(out _, out var car))
                car->WeaponCooldown = FPMath.Max(FP._0, car->WeaponCooldown - frame.DeltaTime);
            var players = frame.Filter<HeistRaccoon, HeistTurret, Transform3D>();
            while (players.NextUnsafe(out var entity, out var player, out var gun, out var pose))
            {
                gun->Cooldown = FPMath.Max(FP._0, gun->Cooldown - frame.DeltaTime);
                gun->CombatHold = FPMath.Max(FP._0, gun->CombatHold - frame.DeltaTime);
                // A raccoon on foot takes the hand weapon path and skips the vehicle reload and
                // the vehicle gun.
                if (!player->Vehicle.IsValid)
                {
                    UpdateHandWeapon(frame, entity, player, gun, *pose, world, config);
                    continue;
                }
                // In a car ToggleFlashlight drives the headlights, so the hand light goes dark.
                UpdateFlashlight(ref *gun, false, false);
                HeistSurvivor* survivor;
                var input = frame.GetPlayerInput(player->Player);
                // A vehicle reload starts only if a horde config exists, no vehicle reload is
                // running, the vehicle magazine is below MagazineSize, and vehicle reserve
                // remains. It uses the survivor's separate vehicle ammo counters.
                if (input->Reload.WasPressed && config != null && frame.Unsafe.TryGetPointer(entity, out survivor)
                    && survivor->VehicleReload <= 0 && survivor->VehicleMagazine < config.MagazineSize && survivor->VehicleReserve > 0)
                    survivor->VehicleReload = config.ReloadTime;
                UpdateVehicleWeapon(frame, entity, player, gun);
            }
            // Bullets advance only after every player has had a chance to fire this frame.
            AdvanceBullets(frame);
        }

        private static unsafe void UpdateHandWeapon(Frame frame, EntityRef entity, HeistRaccoon* player,
            HeistTurret* gun, Transform3D pose, HeistWorld world, HeistHordeConfig config)
        {
            var input = *frame.GetPlayerInput(player->Player);
            // When the raccoon cannot act or is caught, the flashlight is still updated (and
            // turned off) before the early return.
            var alive = HeistSurvival.CanAct(frame, entity) && !player->Caught;
            if (UpdateFlashlight(ref *gun, input.ToggleFlashlight.WasPressed, alive))
                frame.Events.HeistFlashlightEnabled(entity);
            if (!alive) return;
            var tuning = world.Turret;
            var skateboarding = IsSkateboarding(frame, *player);
            // Paws are busy while carrying, swinging, or riding something without a gun mount.
            var armed = !player->CarriedItem.IsValid && (!player->Ride.IsValid || skateboarding)
                && !HeistMelee.Active(frame, entity);
            // Raccoons without HeistSurvivor shoot the world turret tuning (weapon -1).
            HeistWeaponDefinition weapon = null;
            // Switching and reloading both need the paws free. The weapon is read after a possible
            // switch, so this frame already uses the new one. A reload needs no reload or equip
            // timer running, a partly empty magazine, and reserve left.
            if (frame.Unsafe.TryGetPointer(entity, out HeistSurvivor* survivor))
            {
                if (armed && input.SwitchWeapon.WasPressed) HeistSurvival.Switch(ref *survivor);
                weapon = config.Weapon(survivor->Weapon);
                if (armed && input.Reload.WasPressed && survivor->Reload <= 0 && survivor->Equip <= 0
                    && survivor->Magazine < weapon.Magazine && survivor->Reserve > 0)
                    survivor->Reload = weapon.ReloadTime;
            }
            // The range, interval, speed, radius and lifetime below all come from this one tuning
            // object.
            HeistProjectileTuning projectile = weapon != null ? weapon : tuning;
            var pivot = MountPosition(pose, *player, tuning, skateboarding, player->SupportNormal);
            var facing = AimFacing(input, pivot, projectile.AimRange);
            var target = pivot + facing * projectile.AimRange;
            // If the overhead lookup fails, target becomes pivot itself and facing is already
            // FPVector3.Zero from AimFacing.
            if (input.OverheadAim.IsDown)
                TryOverheadTarget(input, pivot, projectile.AimRange, out target);
            else if (ValidAim(facing))
            {
                // The camera ray picks the aimed point, starting level with the gun so geometry
                // behind the raccoon does not count; the gun then turns toward that point.
                var ray = facing.Normalized;
                // start is the point on the camera ray level with the pivot, pulled back by
                // HeistMath.F(250) and never behind AimOrigin. For example, if the pivot projects
                // 6 units along the ray, start lies at 6 minus that pullback.
                var start = input.AimOrigin + ray * FPMath.Max(FP._0,
                    FPVector3.Dot(pivot - input.AimOrigin, ray) - HeistMath.F(250));
                target = start + ray * projectile.AimRange;
                Quantum.Physics3D.Hit3D obstruction;
                if (Nearest(frame, entity, start, target - start, FP._0, out obstruction))
                    target = obstruction.Point;
                // A target almost on the pivot would give an unstable direction, so in that case
                // facing keeps the camera direction.
                if ((target - pivot).SqrMagnitude > HeistMath.F(1))
                    facing = (target - pivot).Normalized;
            }
            // A rejected aim leaves the previous AimDirection and AimPoint in place and fires
            // nothing.
            if (!ValidAim(facing)) return;
            if (armed && (input.Aim.IsDown || input.Fire.IsDown))
                gun->CombatHold = tuning.CombatHoldDuration;
            // Outside combat the gun drifts back to rest when the view swings far past the arc.
            var aim = ConstrainAim(pose.Rotation, facing,
                skateboarding ? tuning.SkateboardYawLimit : tuning.YawLimit, gun->CombatHold <= 0);
            gun->AimDirection = aim;
            // AimPoint lies on the constrained aim, at the target's distance capped by AimRange.
            // It can therefore differ from target when the yaw or elevation was clamped.
            gun->AimPoint = pivot + aim * FPMath.Min(projectile.AimRange, (target - pivot).Magnitude);

            // Automatic weapons fire while held; the others need a fresh press for each shot.
            var trigger = weapon == null || weapon.Automatic ? input.Fire.IsDown : input.Fire.WasPressed;
            if (!armed || !trigger || gun->Cooldown > 0) return;
            // Counts this owner's live bullets among all HeistBullet entities. The cap is checked
            // before SpendShot, so a blocked shot costs no ammo.
            var active = 0;
            var bullets = frame.Filter<HeistBullet>();
            while (bullets.Next(out _, out var live))
                if (live.Owner == entity) active++;
            if (active >= tuning.MaximumBulletsPerPlayer || !HeistSurvival.SpendShot(frame, entity)) return;

            gun->Cooldown = projectile.ShotInterval;
            // The sequence is incremented before it is used, so the first shot is 1. An index of
            // -1 tells ProjectileTuning to use the world turret tuning.
            var shot = ++gun->ShotSequence;
            var index = survivor != null ? survivor->Weapon : -1;
            // Odd shots leave the left barrel and even ones the right, as on the vehicle guns.
            var side = ((shot - 1) & 1) == 0 ? -1 : 1;
            // barrel is in aim space, with X as the side offset and Z as the length along the aim.
            // Rotating it gives origin, the muzzle tip in world space.
            var barrel = new FPVector3(side * (weapon != null ? weapon.BarrelSeparation : tuning.BarrelSeparation), 0,
                weapon != null ? weapon.BarrelLength : tuning.BarrelLength);
            var origin = pivot + FPQuaternion.LookRotation(aim, FPVector3.Up) * barrel;
            // Bullets carry the upgrade multiplier, because their hits reach HeistHordeSystem.Damage
            // without it.
            var scale = survivor != null ? FP._1 + survivor->Upgrade * HeistMath.F(850) : FP._1;
            // Each pellet takes the full damage scale, so DOOR KNOCKER's eight pellets can deal up
            // to eight times Damage.
            var pellets = weapon != null ? Math.Max(1, weapon.Pellets) : 1;
            var spread = weapon != null ? weapon.Spread : FP._0;
            Quantum.Physics3D.Hit3D hit;
            // If the sweep from the pivot to the muzzle tip hits something, every pellet strikes
            // that point at once and no bullet entity is created.
            if (Nearest(frame, entity, pivot, origin - pivot, projectile.Radius, out hit))
            {
                frame.Events.HeistGunFired(entity, EntityRef.None, false, hit.Point, aim, shot, index);
                for (var i = 0; i < pellets; i++)
                    Impact(frame, entity, EntityRef.None, false, PelletDirection(aim, i, pellets, spread, shot),
                        hit, projectile, scale);
                return;
            }
            frame.Events.HeistGunFired(entity, EntityRef.None, false, origin, aim, shot, index);
            // All pellets share one ShotSequence, so PelletDirection gives each of them a fixed
            // cone slot for this shot.
            for (var i = 0; i < pellets; i++)
            {
                var bullet = frame.Create(world.BulletPrototype);
                frame.Set(bullet, new HeistBullet
                {
                    Owner = entity,
                    Weapon = index,
                    DamageScale = scale,
                    Position = origin,
                    Velocity = PelletDirection(aim, i, pellets, spread, shot) * projectile.Speed,
                    Remaining = projectile.Lifetime,
                    ShotSequence = shot,
                });
            }
        }

        private static unsafe void UpdateVehicleWeapon(Frame frame, EntityRef entity,
            HeistRaccoon* player, HeistTurret* gun)
        {
            // Only the raccoon that HeistVehicles names as weapon controller, seated for the
            // weapon, in a car with health above zero and a pose, can aim. For others the turret
            // aim is left untouched.
            if (player->Caught || !frame.Unsafe.TryGetPointer(player->Vehicle, out HeistVehicle* car)
                || car->Health <= 0 || HeistVehicles.WeaponController(*car) != entity
                || !HeistVehicles.WeaponSeated(*car)
                || !frame.TryGet<Transform3D>(player->Vehicle, out var pose))
                return;
            var tuning = frame.FindAsset(car->Config).Armament;
            if (tuning == null || !tuning.Enabled) return;
            var input = *frame.GetPlayerInput(player->Player);
            // The mode flips between 0 and 1. Mode 1 is the heavy mode: it is flagged heavy in
            // events and costs 4 through SpendShot.
            if (input.SwitchWeapon.WasPressed) car->WeaponMode = car->WeaponMode == 0 ? 1 : 0;
            var projectile = tuning.Projectile(car->WeaponMode);
            var muzzle = pose.Position + pose.Rotation * tuning.Pivot;
            var forward = pose.Rotation * FPVector3.Forward;
            var target = muzzle + forward * projectile.AimRange;
            if (ValidAim(input.AimDirection))
            {
                var ray = input.AimDirection.Normalized;
                var cameraTarget = input.AimOrigin + ray * FPMath.Max(FP._0,
                    FPVector3.Dot(muzzle - input.AimOrigin, ray) - HeistMath.F(250));
                var correction = cameraTarget - muzzle;
                // The camera correction applies only when the camera-ray start is within 30 units
                // of the muzzle (squared length under 900). Otherwise the gun keeps the car's
                // forward direction.
                if (correction.SqrMagnitude < 900)
                {
                    target = cameraTarget + ray * projectile.AimRange;
                    Quantum.Physics3D.Hit3D obstruction;
                    // The vehicle is passed in so the ray does not stop on the car's own body.
                    if (Nearest(frame, entity, cameraTarget, target - cameraTarget, FP._0, out obstruction, player->Vehicle))
                        target = obstruction.Point;
                    correction = target - muzzle;
                    if (correction.SqrMagnitude > HeistMath.F(1))
                    {
                        forward = correction.Normalized;
                    }
                }
            }
            // The final aim, whether from the camera or from the car's forward, is always clamped
            // to the armament's elevation range.
            forward = VehicleAim(pose.Rotation, forward, tuning);
            car->WeaponAim = gun->AimDirection = forward;
            car->WeaponAimPoint = gun->AimPoint = muzzle + forward
                * FPMath.Min(projectile.AimRange, (target - muzzle).Magnitude);
            // A valid camera aim is still required to fire, even though forward has a fallback.
            if (!input.Fire.IsDown || !ValidAim(input.AimDirection) || car->WeaponCooldown > 0) return;

            var active = 0;
            var bullets = frame.Filter<HeistBullet>();
            while (bullets.Next(out _, out var bullet))
                if (bullet.Owner == entity || bullet.Vehicle == player->Vehicle) active++;
            if (active >= 24 || !HeistSurvival.SpendShot(frame, entity,
                car->WeaponMode == 1 ? 4 : 1, true)) return;

            car->WeaponCooldown = tuning.Interval(car->WeaponMode);
            var shot = ++car->WeaponSequence;
            var heavy = car->WeaponMode == 1;
            var rotation = FPQuaternion.LookRotation(forward, pose.Rotation * FPVector3.Up);
            // MuzzleOffset receives the shot number, so the muzzle position can change from shot
            // to shot.
            var origin = muzzle + rotation * tuning.MuzzleOffset(shot, car->WeaponMode);
            var toAimPoint = car->WeaponAimPoint - origin;
            // From the offset muzzle, the shot aims straight at WeaponAimPoint when that point is
            // more than HeistMath.F(10) ahead along forward, clamped again by VehicleAim.
            // Otherwise it keeps forward, which avoids turning sharply toward a point beside or
            // behind the muzzle.
            var shotDirection = FPVector3.Dot(toAimPoint, forward) > HeistMath.F(10) ? VehicleAim(pose.Rotation, toAimPoint.Normalized, tuning) : forward;
            Quantum.Physics3D.Hit3D hit;
            if (Nearest(frame, entity, muzzle, origin - muzzle, projectile.Radius, out hit, player->Vehicle))
            {
                frame.Events.HeistGunFired(entity, player->Vehicle, heavy, hit.Point, shotDirection, shot, -1);
                Impact(frame, entity, player->Vehicle, heavy, shotDirection, hit, projectile, FP._1);
            }
            else
            {
                frame.Events.HeistGunFired(entity, player->Vehicle, heavy, origin, shotDirection, shot, -1);
                var world = frame.FindAsset(frame.RuntimeConfig.HeistWorld);
                var bullet = frame.Create(world.BulletPrototype);
                frame.Set(bullet, new HeistBullet
                {
                    Owner = entity,
                    Vehicle = player->Vehicle,
                    VehicleConfig = car->Config,
                    Mode = car->WeaponMode,
                    Weapon = -1,
                    DamageScale = FP._1,
                    Position = origin,
                    Velocity = shotDirection * projectile.Speed,
                    Remaining = projectile.Lifetime,
                    ShotSequence = shot,
                });
            }
        }

        /// <summary>
        /// Works in the vehicle's local space. The horizontal direction is kept, and the vertical
        /// part is clamped between the sines of the elevation limits, then the vector is rebuilt at
        /// unit length. Example: with limits of -10 and 30 degrees, a local Y of 0.8 becomes 0.5,
        /// and the horizontal part is scaled to sqrt(0.75), about 0.866.
        /// </summary>
        public static FPVector3 VehicleAim(FPQuaternion rotation, FPVector3 aim,
            HeistVehicleArmament tuning)
        {
            var local = FPQuaternion.Inverse(rotation) * aim;
            var planar = new FPVector3(local.X, 0, local.Z);
            // An aim almost straight up or down has no usable heading, so it falls back to the
            // vehicle's forward.
            if (planar.SqrMagnitude < HeistMath.F(1))
                planar = FPVector3.Forward;
            var elevation = FPMath.Clamp(local.Y,
                FPMath.Sin(tuning.MinimumElevation * FP.Deg2Rad),
                FPMath.Sin(tuning.MaximumElevation * FP.Deg2Rad));
            var clamped = planar.Normalized * FPMath.Sqrt(FP._1 - elevation * elevation) + FPVector3.Up * elevation;
            return rotation * clamped;
        }

        /// <summary>
        /// Lookup order: a vehicle bullet uses its config's armament for its Mode. A hand bullet
        /// with an index of 0 or more uses the horde config's weapon. Anything else uses the world
        /// turret tuning.
        /// </summary>
        public static HeistProjectileTuning ProjectileTuning(Frame frame, HeistBullet bullet)
        {
            if (!bullet.VehicleConfig.IsValid)
                return bullet.Weapon >= 0 && HeistHordeSystem.Config(frame) != null
                    ? HeistHordeSystem.Config(frame).Weapon(bullet.Weapon)
                    : frame.FindAsset(frame.RuntimeConfig.HeistWorld).Turret;
            return frame.FindAsset(bullet.VehicleConfig).Armament.Projectile(bullet.Mode);
        }

        /// <summary>
        /// Pellet 0 flies straight. The others sit evenly on a cone ring with half-angle spread,
        /// and the ring turns by (sequence % 7) * 17 degrees per shot. Example: count 8 and
        /// sequence 9 place pellet 3 at 2 * 360 / 7 + 34, about 136.9 degrees.
        /// </summary>
        public static FPVector3 PelletDirection(FPVector3 forward, int index, int count, FP spread, int sequence)
        {
            if (count <= 1 || index == 0) return forward;
            var angle = (FP)(index - 1) * 360 / (count - 1) + (sequence % 7) * 17;
            var radius = FPMath.Tan(spread * FP.Deg2Rad);
            var local = new FPVector3(FPMath.Cos(angle * FP.Deg2Rad) * radius,
                FPMath.Sin(angle * FP.Deg2Rad) * radius, FP._1).Normalized;
            var rotation = FPQuaternion.LookRotation(forward, FPVector3.Up);
            return rotation * local;
        }

        /// <summary>
        /// Accepts squared lengths above HeistMath.F(500) and below 2, so a unit-length aim passes
        /// the upper bound.
        /// </summary>
        public static bool ValidAim(FPVector3 direction) =>
            direction.SqrMagnitude > HeistMath.F(500) && direction.SqrMagnitude < 2;

        /// <summary>
        /// Intersects the aim ray with the horizontal plane at pivot height, which only works when
        /// the ray points down more steeply than -HeistMath.F(100). Example: an origin at Y 20, a
        /// pivot at Y 2 and an aim Y of -0.6 give a distance of 30. The flattened offset is then
        /// clamped to range. On failure target stays at pivot.
        /// </summary>
        public static bool TryOverheadTarget(Input input, FPVector3 pivot, FP range, out FPVector3 target)
        {
            target = pivot;
            if (!ValidAim(input.AimDirection) || input.AimDirection.Y > -HeistMath.F(100))
                return false;
            var distance = (pivot.Y - input.AimOrigin.Y) / input.AimDirection.Y;
            // Hits behind the camera or more than 512 units along the ray are rejected.
            if (distance < 0 || distance > 512) return false;
            var ground = input.AimOrigin + input.AimDirection * distance - pivot;
            ground.Y = 0;
            var length = ground.Magnitude;
            if (length < HeistMath.F(50)) return false;
            target = pivot + ground * (FPMath.Min(length, range) / length);
            return true;
        }

        /// <summary>
        /// Without overhead aim this returns the raw input direction. With it, it returns a
        /// horizontal unit vector toward the ground point, or zero when the lookup fails.
        /// </summary>
        public static FPVector3 AimFacing(Input input, FPVector3 pivot, FP range)
        {
            if (!input.OverheadAim.IsDown) return input.AimDirection;
            FPVector3 target;
            return TryOverheadTarget(input, pivot, range, out target) ? (target - pivot).Normalized : FPVector3.Zero;
        }

        public static bool IsSkateboarding(Frame frame, HeistRaccoon player)
        {
            HeistRide ride;
            return player.Ride.IsValid && frame.TryGet(player.Ride, out ride)
                && HeistRides.Config(frame, ride).Kind == HeistRideKind.Skateboard;
        }

        /// <summary>
        /// Clamps the horizontal yaw to the body's heading plus or minus yawLimit, then clamps
        /// elevation to MaximumElevation. With restOutsideArc set, the clamped yaw shrinks back
        /// toward the body's heading as the deviation goes from yawLimit to yawLimit + 20. This
        /// uses HeistMath.Inverse and Smooth.
        /// </summary>
        public static FPVector3 ConstrainAim(FPQuaternion bodyRotation, FPVector3 aim, FP yawLimit,
            bool restOutsideArc = false)
        {
            var bodyForward = bodyRotation * FPVector3.Forward;
            var planarAim = new FPVector3(aim.X, 0, aim.Z);
            // An aim almost straight up or down takes the body's heading.
            if (planarAim.SqrMagnitude < HeistMath.F(1))
                planarAim = bodyForward;
            planarAim = planarAim.Normalized;

            var bodyYaw = HeistMath.Yaw(bodyForward);
            var deviation = HeistMath.DeltaAngle(bodyYaw, HeistMath.Yaw(planarAim));
            if (deviation < -yawLimit || deviation > yawLimit)
            {
                var limit = FPMath.Clamp(deviation, -yawLimit, yawLimit);
                if (restOutsideArc)
                    limit *= FP._1 - HeistMath.Smooth(
                        HeistMath.Inverse(yawLimit, yawLimit + 20, FPMath.Abs(deviation)));
                planarAim = HeistMath.Forward(bodyYaw + limit);
            }

            var maximumY = FPMath.Sin(MaximumElevation * FP.Deg2Rad);
            var elevation = FPMath.Clamp(aim.Y, -maximumY, maximumY);
            return planarAim * FPMath.Sqrt(FP._1 - elevation * elevation) + FPVector3.Up * elevation;
        }

        /// <summary>
        /// On a skateboard, the mount offset follows the body rotation and is then tilted onto the
        /// support normal. The tilt applies only when that normal is long enough and points up
        /// enough, so a missing or steep normal leaves the offset upright.
        /// </summary>
        public static FPVector3 MountPosition(Transform3D pose, HeistRaccoon player,
            HeistTurretTuning tuning, bool skateboarding = false,
            FPVector3 supportNormal = default(FPVector3))
        {
            if (skateboarding)
            {
                var tilt = supportNormal.SqrMagnitude > HeistMath.F(500) && supportNormal.Y > HeistMath.F(200)
                    ? FPQuaternion.FromToRotation(FPVector3.Up, supportNormal.Normalized)
                    : FPQuaternion.Identity;
                return pose.Position + tilt * (pose.Rotation * tuning.SkateboardMountOffset);
            }
            // body raises or lowers the mount by the player's height relative to HeistMath.F(620),
            // plus BodyOffset.
            var body = player.Height - HeistMath.F(620) + player.BodyOffset;
            return pose.Position + FPVector3.Up * (tuning.MountHeight + body)
                - pose.Rotation * FPVector3.Forward * tuning.MountBack;
        }

        /// <summary>
        /// A bullet whose owner no longer exists, or whose lifetime is used up, is destroyed before
        /// it moves.
        /// </summary>
        private static unsafe void AdvanceBullets(Frame frame)
        {
            var bullets = frame.Filter<HeistBullet>();
            while (bullets.NextUnsafe(out var entity, out var bullet))
            {
                if (!frame.Exists(bullet->Owner) || bullet->Remaining <= 0)
                {
                    frame.Destroy(entity);
                    continue;
                }

                var tuning = ProjectileTuning(frame, *bullet);
                // The step is limited to the remaining lifetime, so the last step ends exactly
                // when the lifetime does. Example: 0.01 remaining with a 0.016 frame moves for
                // 0.01, and the bullet is destroyed next frame.
                var delta = FPMath.Min(frame.DeltaTime, bullet->Remaining);
                var gravity = FPVector3.Down * tuning.Gravity;
                // This is the exact step under constant gravity (v*dt + g*dt²/2), with velocity
                // gaining g*dt after a miss.
                var travel = bullet->Velocity * delta + gravity * (delta * delta / 2);
                Quantum.Physics3D.Hit3D hit;
                if (Nearest(frame, bullet->Owner, bullet->Position, travel,
                    tuning.Radius, out hit, bullet->Vehicle))
                {
                    Impact(frame, bullet->Owner, bullet->Vehicle,
                        bullet->VehicleConfig.IsValid && bullet->Mode == 1,
                        bullet->Velocity.Normalized, hit, tuning, bullet->DamageScale);
                    frame.Destroy(entity);
                    continue;
                }
                bullet->Position += travel;
                bullet->Velocity += gravity * delta;
                bullet->Remaining -= delta;
            }
        }

        /// <summary>
        /// Returns the closest hit along travel, or false. A radius of zero or less uses a ray
        /// query through HeistQueries. Otherwise a sphere sweep skips triggers other than zombies,
        /// the owner, the given vehicle, every raccoon, and loot being carried.
        /// </summary>
        private static bool Nearest(Frame frame, EntityRef owner, FPVector3 origin,
            FPVector3 travel, FP radius, out Quantum.Physics3D.Hit3D nearest, EntityRef vehicle = default(EntityRef))
        {
            nearest = default(Quantum.Physics3D.Hit3D);
            // Travel shorter than HeistMath.F(1) counts as no movement, which also avoids
            // normalizing a zero vector.
            if (travel.SqrMagnitude < HeistMath.F(1) * HeistMath.F(1)) return false;
            if (radius <= FP._0)
                return HeistQueries.ClosestRay(frame, origin, travel.Normalized,
                    travel.Magnitude, owner, out nearest, true, vehicle);
            var hits = frame.Physics3D.ShapeCastAll(origin, FPQuaternion.Identity,
                Shape3D.CreateSphere(radius), travel, -1,
                QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo);
            var closest = FP.MaxValue;
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (hit.IsTrigger && !frame.Has<HeistZombie>(hit.Entity)) continue;
                if (hit.Entity == owner || (vehicle.IsValid && hit.Entity == vehicle)
                    || (hit.Entity.IsValid && frame.Has<HeistRaccoon>(hit.Entity))) continue;
                HeistLoot loot;
                if (frame.TryGet(hit.Entity, out loot) && loot.Carrier.IsValid) continue;
                // Hits are compared by normalized cast distance, and a tie keeps the earlier hit.
                if (hit.CastDistanceNormalized >= closest) continue;
                closest = hit.CastDistanceNormalized;
                nearest = hit;
            }
            return closest != FP.MaxValue;
        }

        /// <summary>
        /// Applies direct damage to the struck entity through both Damage and
        /// HeistHordeSystem.Damage. Then, if the tuning has splash, it damages nearby entities with
        /// falloff. The impact event reports whether any of them responded.
        /// </summary>
        private static void Impact(Frame frame, EntityRef owner, EntityRef vehicle,
            bool heavy, FPVector3 direction, Quantum.Physics3D.Hit3D hit,
            HeistProjectileTuning tuning, FP damageScale)
        {
            var any = Damage(frame, hit.Entity, hit.Point, direction * tuning.Impulse,
                tuning.Damage * damageScale, owner);
            any |= HeistHordeSystem.Damage(frame, hit.Entity, owner, hit.Point, tuning.Damage * damageScale, true, false);
            if (tuning.SplashRadius > 0)
            {
                // The splash center is lifted off the surface along its normal, so the overlap and
                // line-of-sight rays do not start inside the struck surface.
                var center = hit.Point + hit.Normal * HeistMath.F(60);
                var hits = frame.Physics3D.OverlapShape(center, FPQuaternion.Identity,
                    Shape3D.CreateSphere(tuning.SplashRadius), -1,
                    QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo);
                hits.Sort(center);
                // After sorting by distance from the center, only the nearest 64 overlaps are
                // considered.
                var total = System.Math.Min(64, hits.Count);
                for (var index = 0; index < total; index++)
                {
                    var entity = hits[index].Entity;
                    if (hits[index].IsTrigger && !frame.Has<HeistZombie>(entity)) continue;
                    if (!entity.IsValid || entity == owner || entity == vehicle || entity == hit.Entity
                        || frame.Has<HeistRaccoon>(entity)) continue;
                    Transform3D pose;
                    if (!frame.TryGet(entity, out pose)) continue;
                    HeistLoot loot;
                    if (frame.TryGet(entity, out loot) && loot.Carrier.IsValid) continue;
                    var seen = false;
                    // Skips an entity already reached through an earlier, non-trigger overlap, so
                    // an entity with several colliders takes splash only once.
                    for (var prior = 0; prior < index; prior++) if (hits[prior].Entity == entity && (!hits[prior].IsTrigger || frame.Has<HeistZombie>(entity))) { seen = true; break; }
                    if (seen) continue;
                    var offset = pose.Position - center;
                    var distance = offset.Magnitude;
                    if (distance > tuning.SplashRadius) continue;
                    Quantum.Physics3D.Hit3D blocker;
                    // Splash is blocked when a ray from the center reaches some other entity
                    // first.
                    if (Nearest(frame, owner, center, offset, FP._0, out blocker, vehicle) && blocker.Entity != entity) continue;
                    // Falloff is 1 at the center and drops linearly with distance, but never below
                    // HeistMath.F(200). Example: halfway out gives 0.5.
                    var falloff = FPMath.Max(HeistMath.F(200),
                        FP._1 - distance / tuning.SplashRadius);
                    // An entity at the center has no outward direction, so it is pushed straight
                    // up.
                    var outward = distance > HeistMath.F(1) ? offset / distance : FPVector3.Up;
                    any |= Damage(frame, entity, pose.Position,
                        (outward + FPVector3.Up * HeistMath.F(250)).Normalized
                        * tuning.SplashImpulse * falloff, tuning.SplashDamage * falloff, owner);
                    any |= HeistHordeSystem.Damage(frame, entity, owner, pose.Position,
                        tuning.SplashDamage * falloff, false, false);
                }
            }
            frame.Events.HeistBulletImpact(owner, vehicle, heavy, hit.Entity, hit.Point,
                hit.Normal, any);
        }

        /// <summary>
        /// Returns true if vehicle damage applied, a non-kinematic body took an impulse, or content
        /// with health took damage.
        /// </summary>
        private static unsafe bool Damage(Frame frame, EntityRef target, FPVector3 point,
            FPVector3 impulse, FP damage, EntityRef owner)
        {
            var any = HeistVehicleDamage.Apply(frame, target, damage, point, owner);
            PhysicsBody3D* body;
            Transform3D pose;
            if (frame.Unsafe.TryGetPointer(target, out body) && frame.TryGet(target, out pose))
            {
                HeistLoot loot;
                // Loot that nobody is carrying is made dynamic first, so a hit can knock it loose.
                if (frame.TryGet(target, out loot) && !loot.Carrier.IsValid)
                    body->IsKinematic = false;
                if (!body->IsKinematic)
                {
                    body->WakeUp();
                    body->AddLinearImpulseAtPosition(impulse, point, pose);
                    any = true;
                }
            }
            HeistContent* content;
            if (frame.Unsafe.TryGetPointer(target, out content) && content->Health > 0)
            {
                // Health stops at zero, and content already at zero is skipped and does not count
                // as a response.
                content->Health = FPMath.Max(FP._0, content->Health - damage);
                any = true;
            }
            return any;
        }
    }
}
