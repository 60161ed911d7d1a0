/*
 * Runs hold-to-buy at supply stations. Each frame Update finds the station a raccoon aims at with
 * Select, checks whether buying is allowed, and passes both to Advance. Advance fills a hold timer
 * and fires once per press, and a completed hold calls Buy. The per-raccoon HeistSurvivor keeps
 * Station, PurchaseHold, PurchaseLatched and PurchaseCooldown between frames.
 */
namespace Quantum;

using Photon.Deterministic;

/// <summary>Hold timers and target selection for station purchases.</summary>
public unsafe class HeistPurchases : SystemMainThread
{
    /// <summary>
    /// Leaves PurchaseLatched untouched, so a purchase finished before the raccoon became busy
    /// still needs Interact released before another one can start.
    /// </summary>
    public static void Clear(ref HeistSurvivor state) => (state.Station, state.PurchaseHold) = (-1, FP._0);

    /// <summary>
    /// Returns true only on the frame the hold reaches duration, then latches. With duration 1 and
    /// delta 0.25 the hold reads 0.25, 0.5, 0.75, then 1, and the fourth frame buys; later frames
    /// return false until held is false.
    /// </summary>
    public static bool Advance(ref HeistSurvivor state, int station, bool held, bool allowed, FP duration, FP delta)
    {
        // Compared with the previous Station before it is overwritten, so re-aiming, letting go or
        // losing permission restarts the hold from zero.
        if (state.Station != station || !held || !allowed)
            state.PurchaseHold = FP._0;
        state.Station = station;
        if (!held)
            state.PurchaseLatched = false;
        if (station < 0 || !held || !allowed || state.PurchaseLatched)
            return false;
        state.PurchaseHold = FPMath.Min(duration, state.PurchaseHold + delta);
        if (state.PurchaseHold < duration)
            return false;
        state.PurchaseLatched = true;
        return true;
    }

    public override void Update(Frame frame)
    {
        var config = HeistHordeSystem.Config(frame);
        if (config == null)
            return;
        var round = frame.Unsafe.GetPointerSingleton<HeistHorde>();
        var players = frame.Filter<HeistRaccoon, HeistSurvivor, Transform3D>();
        while (players.NextUnsafe(out var entity, out var player, out var survivor, out var transform))
        {
            // Ticked before the busy check, so the cooldown also runs out while the raccoon is
            // seated, carrying or reviving.
            survivor->PurchaseCooldown = FPMath.Max(FP._0, survivor->PurchaseCooldown - frame.DeltaTime);
            // Busy, seated, riding or carrying raccoons have no station; a revive keeps Interact.
            if (!HeistSurvival.CanAct(frame, entity) || player->Caught || player->Vehicle.IsValid || player->Ride.IsValid
                || player->CarriedItem.IsValid || survivor->Reviving.IsValid)
            {
                Clear(ref *survivor);
                continue;
            }
            var input = *frame.GetPlayerInput(player->Player);
            var station = Select(frame, entity, transform->Position, input, config);
            var held = input.Interact.IsDown;
            var allowed = station >= 0 && survivor->PurchaseCooldown <= 0
                && HeistSurvival.CanPurchase(config.Supplies[station], *survivor, config)
                && (config.Supplies[station].Kind != HeistSupplyKind.Route
                    || HeistProgression.RequirementsMet(*round, config.Routes[config.Supplies[station].Route]));
            // Holding Interact at a station is a purchase, so loot focus and vehicles ignore it.
            survivor->Interacting = station >= 0 && held;
            // Advance runs even when buying is not allowed, so the hold resets and a released
            // button clears the latch.
            if (Advance(ref *survivor, station, held, allowed, config.PurchaseHoldTime, frame.DeltaTime))
                Buy(frame, survivor, round, config, config.Supplies[station]);
        }
    }

    /// <summary>
    /// Route purchases return early, so the charge, cooldown and reward report at the end apply
    /// only to the other kinds.
    /// </summary>
    static void Buy(Frame frame, HeistSurvivor* survivor, HeistHorde* round, HeistHordeConfig config, HeistSupplyDefinition supply)
    {
        // Routes spend through HeistProgression, which also opens the route.
        if (supply.Kind == HeistSupplyKind.Route)
        {
            HeistProgression.Purchase(ref *round, ref *survivor, config, supply.Route);
            return;
        }
        // Read before the switch changes the survivor, so any price that depends on survivor state
        // uses the state at the moment of buying.
        var price = HeistSurvival.Price(supply, *survivor, config);
        switch (supply.Kind)
        {
            case HeistSupplyKind.Weapon:
                var weapon = config.Weapon(supply.Weapon);
                // Buying the holstered gun only refills that slot. Buying the gun already in the
                // paws skips the swap below and only refills it.
                if (survivor->HolsteredWeapon == supply.Weapon)
                    (survivor->HolsteredMagazine, survivor->HolsteredReserve) = (weapon.Magazine, weapon.Reserve);
                else
                {
                    // A new gun goes into the paws. An empty second slot takes the old one;
                    // otherwise the gun in the paws is traded in.
                    if (survivor->Weapon != supply.Weapon)
                    {
                        if (survivor->HolsteredWeapon < 0)
                        {
                            survivor->HolsteredWeapon = survivor->Weapon;
                            survivor->HolsteredMagazine = survivor->Magazine;
                            survivor->HolsteredReserve = survivor->Reserve;
                            survivor->HolsteredUpgrade = survivor->Upgrade;
                        }
                        // When the second slot is taken, the old gun survives only as
                        // PreviousWeapon and loses its ammo and upgrade. The new gun starts at
                        // upgrade 0 with an equip delay and a new WeaponPurchaseSequence value.
                        survivor->PreviousWeapon = survivor->Weapon;
                        survivor->Weapon = supply.Weapon;
                        survivor->Upgrade = 0;
                        survivor->Reload = 0;
                        survivor->Equip = config.WeaponPurchaseTime;
                        ++survivor->WeaponPurchaseSequence;
                        survivor->WeaponPurchaseFrame = frame.Number;
                    }
                    (survivor->Magazine, survivor->Reserve) = (weapon.Magazine, weapon.Reserve);
                }
                break;
            case HeistSupplyKind.Ammo:
                var current = config.Weapon(survivor->Weapon);
                (survivor->Magazine, survivor->Reserve) = (current.Magazine, current.Reserve);
                (survivor->VehicleMagazine, survivor->VehicleReserve) = (config.MagazineSize, config.ReserveAmmo);
                break;
            case HeistSupplyKind.Upgrade:
                ++survivor->Upgrade;
                break;
            default:
                // Each armor level raises the maximum by 50 and adds that much health.
                ++survivor->Armor;
                // MaxHealth is read after Armor rises, and Min stops health from passing it: 180
                // health under a new maximum of 200 ends at 200, not 230.
                survivor->Health = FPMath.Min(HeistSurvival.MaxHealth(config, *survivor), survivor->Health + 50);
                break;
        }
        // Spends are reported like route unlocks: a negative LastReward and a new RewardSequence.
        survivor->Points -= price; survivor->PurchaseCooldown = HeistMath.F(500);
        ++survivor->RewardSequence; survivor->LastReward = -price;
    }

    /// <summary>
    /// Returns the index of the aimed-at supply, or -1. Among boxes hit by the aim ray the earliest
    /// hit wins, and ties go to the box nearest origin; both lines of sight must be clear.
    /// </summary>
    public static int Select(Frame frame, EntityRef player, FPVector3 feet, Input input, HeistHordeConfig config)
    {
        if (input.AimDirection.SqrMagnitude < HeistMath.F(900))
            return -1;
        var aim = input.AimDirection.Normalized;
        var origin = feet + FPVector3.Up * HeistMath.F(450);
        // The ray test starts from origin's projection on the aim line, backed off by
        // HeistMath.F(250) and never behind AimOrigin. If that point lies more than 30 units from
        // the feet, nothing is selected.
        var target = input.AimOrigin + aim * FPMath.Max(FP._0, FPVector3.Dot(origin - input.AimOrigin, aim) - HeistMath.F(250));
        if ((target - feet).SqrMagnitude > 900) return -1;
        var horde = frame.GetSingleton<HeistHorde>();
        var selected = -1; var enter = FP.MaxValue; var distance = FP.MaxValue;
        for (var i = 0; i < config.Supplies.Length; ++i)
        {
            var source = config.Supplies[i];
            if (!HeistProgression.HasRegions(horde, source.RequiredRegions)) continue;
            if (source.Kind == HeistSupplyKind.Route && (HeistProgression.RouteOpen(horde, source.Route) || !HeistProgression.HasRegions(horde, config.Routes[source.Route].RequiredRegions))) continue;
            // Working in the box's local frame makes the box axis-aligned. Rotation keeps aim at
            // unit length, so rayEnter stays comparable between supplies.
            var inverse = FPQuaternion.Inverse(source.FocusRotation);
            var local = inverse * (origin - source.FocusCenter);
            var extents = source.FocusExtents;
            var nearest = new FPVector3(FPMath.Clamp(local.X,-extents.X,extents.X), FPMath.Clamp(local.Y,-extents.Y,extents.Y), FPMath.Clamp(local.Z,-extents.Z,extents.Z));
            var offset = (local - nearest).SqrMagnitude;
            if (offset > source.Range * source.Range || !RayBox(inverse * (target - source.FocusCenter), inverse * aim, extents + FPVector3.One * HeistMath.F(40), out var rayEnter)) continue;
            if (rayEnter > enter || rayEnter == enter && offset >= distance) continue;
            var source_focus = source.FocusCenter + source.FocusRotation * nearest;
            if (!Clear(frame, player, target, target + aim * rayEnter) || !Clear(frame, player, origin, source_focus)) continue;
            (enter, distance, selected) = (rayEnter, offset, i);
        }
        return selected;
    }

    /// <summary>
    /// Slab test against a box centred on the local origin. enter starts at 0, so only hits ahead
    /// count and an origin inside the box reports 0; exit starts at 40, which caps the ray length.
    /// </summary>
    public static bool RayBox(FPVector3 origin, FPVector3 direction, FPVector3 extents, out FP enter)
    {
        enter = FP._0; FP exit = 40;
        return Slab(origin.X, direction.X, extents.X, ref enter, ref exit) && Slab(origin.Y, direction.Y, extents.Y, ref enter, ref exit) && Slab(origin.Z, direction.Z, extents.Z, ref enter, ref exit);
    }

    static bool Slab(FP origin, FP direction, FP extent, ref FP enter, ref FP exit)
    {
        // A near-zero component counts as parallel, and the test passes only if the origin lies
        // between the planes. Otherwise, origin -5, direction 1 and extent 1 give crossings at 4
        // and 6.
        if (FPMath.Abs(direction) < HeistMath.F(1)) return origin >= -extent && origin <= extent;
        var first = (-extent - origin) / direction; var second = (extent - origin) / direction;
        enter = FPMath.Max(enter, FPMath.Min(first, second));
        exit = FPMath.Min(exit, FPMath.Max(first, second));
        return enter <= exit;
    }

    /// <summary>
    /// Segments up to HeistMath.F(100) pass without a query. The ray stops HeistMath.F(80) short of
    /// the end, and any collider other than the raccoon blocks.
    /// </summary>
    static bool Clear(Frame frame, EntityRef player, FPVector3 from, FPVector3 to)
    {
        var delta = to - from; var distance = delta.Magnitude;
        if (distance <= HeistMath.F(100)) return true;
        var hits = frame.Physics3D.RaycastAll(from, delta / distance, distance - HeistMath.F(80), -1, HeistQueries.Solids);
        for (var i = 0; i < hits.Count; ++i) if (hits[i].Entity != player) return false;
        return true;
    }
}
