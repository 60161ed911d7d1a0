/*
 * Runs survivor state for the horde mode: cheat commands, revives, bleed-out, reload completion
 * and health regeneration each frame, plus static helpers that other systems call for spawning,
 * damage, shooting, purchases, rewards and end-of-wave refills. Update walks the survivors twice:
 * the first pass marks which downed player slots are being revived and adds revive time to them,
 * and the second pass reads those marks to choose between bleeding out and finishing the revive,
 * so the passes must stay in that order. Health ≤ 0 means downed; Eliminated means bled out.
 */
#pragma warning disable 0109
using System;
using System.Linq;
using Photon.Deterministic;
namespace Quantum {
  public class HeistSurvival : SystemMainThread {
    /// <summary>
    /// Entities without HeistSurvivor may always act; &amp;&amp; binds tighter than ||, so
    /// survivors need Health &gt; 0 and a horde not in GameOver.
    /// </summary>
    public static bool CanAct(Frame frame, EntityRef entity) => !frame.TryGet(entity, out HeistSurvivor survivor) || survivor.Health > 0 && frame.GetSingleton<HeistHorde>().Phase != HeistHordeSystem.GameOver;
    public static bool UsesInteraction(Frame frame, EntityRef entity) => frame.TryGet(entity, out HeistSurvivor survivor) && survivor.Interacting;
    public override unsafe void Update(Frame frame) {
      HeistHordeConfig config = HeistHordeSystem.Config(frame);
      if (config == null) return;
      var commands = frame.Filter<HeistRaccoon, HeistSurvivor>();
      while (commands.NextUnsafe(out EntityRef entity, out HeistRaccoon* player, out HeistSurvivor* survivor))
        if (frame.GetPlayerCommand(player->Player) is HeistCheatCommand cheat) cheat.Execute(frame, entity, survivor, config);
      // Nothing heals, bleeds, revives or reloads once the run is over.
      if (frame.GetSingleton<HeistHorde>().Phase == HeistHordeSystem.GameOver) return;
      FP delta = frame.DeltaTime;
      // One bit per player slot marks the downed survivors someone is reviving this frame.
      int revived = 0;
      var revivers = frame.Filter<HeistRaccoon, HeistSurvivor, Transform3D>();
      while (revivers.NextUnsafe(out EntityRef entity, out HeistRaccoon* player, out HeistSurvivor* survivor, out Transform3D* pose)) {
        // A reviver must be free to act, not Caught and holding Interact; otherwise Reviving is
        // cleared, which also clears Interacting and lets SpendShot fire again.
        survivor->Reviving = CanAct(frame, entity) && !player->Caught && frame.GetPlayerInput(player->Player)->Interact.IsDown ? ReviveTarget(frame, entity, pose->Position) : default;
        survivor->Interacting = survivor->Reviving.IsValid;
        if (!survivor->Reviving.IsValid) continue;
        // The bit belongs to the target's player slot, which the second loop tests against each
        // survivor's own Player.
        int slot = 1 << (int)frame.Get<HeistRaccoon>(survivor->Reviving).Player;
        // A second helper on the same survivor does not speed the revive up.
        if ((revived & slot) != 0) continue;
        revived |= slot;
        frame.Unsafe.GetPointer<HeistSurvivor>(survivor->Reviving)->Revive += delta;
      }
      var survivors = frame.Filter<HeistRaccoon, HeistSurvivor>();
      while (survivors.NextUnsafe(out EntityRef entity, out HeistRaccoon* player, out HeistSurvivor* survivor)) {
        survivor->HurtGrace = FPMath.Max(FP._0, survivor->HurtGrace - delta);
        if (survivor->Health <= 0) {
          if (survivor->Eliminated) continue;
          if ((revived & (1 << (int)player->Player)) == 0) {
            // Letting go restarts the revive. Bleeding out only runs while nobody helps.
            survivor->Revive = 0;
            survivor->Bleedout = FPMath.Max(FP._0, survivor->Bleedout - delta);
            if (survivor->Bleedout <= 0) survivor->Eliminated = true;
          } else if (survivor->Revive >= config.ReviveTime) {
            survivor->Health = MaxHealth(config, *survivor);
            survivor->Revive = survivor->Bleedout = 0;
            player->Caught = false;
          }
          continue;
        }
        survivor->Equip = FPMath.Max(FP._0, survivor->Equip - delta);
        // A finished reload moves what the magazine lacks from the reserve.
        if (survivor->Reload > 0) {
          survivor->Reload = FPMath.Max(FP._0, survivor->Reload - delta);
          if (survivor->Reload == 0) {
            // Example: capacity 30, Magazine 12, Reserve 10 gives taken = min(18, 10) = 10,
            // leaving 22 and 0; the outer Max keeps taken from going negative when the magazine
            // already holds more than capacity.
            int taken = Math.Max(0, Math.Min(config.Weapon(survivor->Weapon).Magazine - survivor->Magazine, survivor->Reserve));
            survivor->Magazine += taken; survivor->Reserve -= taken;
          }
        }
        if (survivor->VehicleReload > 0) {
          survivor->VehicleReload = FPMath.Max(FP._0, survivor->VehicleReload - delta);
          if (survivor->VehicleReload == 0) {
            // Vehicle ammo follows the same rule, with config.MagazineSize as its capacity.
            int taken = Math.Max(0, Math.Min(config.MagazineSize - survivor->VehicleMagazine, survivor->VehicleReserve));
            survivor->VehicleMagazine += taken; survivor->VehicleReserve -= taken;
          }
        }
        // Health comes back at RegenPerSecond once RegenDelay has passed without damage.
        survivor->RegenDelay = FPMath.Max(FP._0, survivor->RegenDelay - delta);
        FP maximum = MaxHealth(config, *survivor);
        if (survivor->RegenDelay <= 0 && survivor->Health < maximum) survivor->Health = FPMath.Min(maximum, survivor->Health + config.RegenPerSecond * delta);
      }
    }
    /// <summary>
    /// The nearest downed, not eliminated teammate closer than 3, seen from 0.6 above the feet to
    /// 0.35 above theirs; zombies never block the line. The same test shows the revive prompt.
    /// </summary>
    static EntityRef ReviveTarget(Frame frame, EntityRef reviver, FPVector3 origin) {
      EntityRef best = default;
      // nearest holds a squared distance, so 9 means a radius of 3; each accepted target lowers
      // it, leaving the closest unblocked one.
      FP nearest = 9;
      var query = frame.Filter<HeistRaccoon, HeistSurvivor, Transform3D>();
      while (query.Next(out EntityRef target, out _, out HeistSurvivor other, out Transform3D pose)) {
        FP distance = (pose.Position - origin).SqrMagnitude;
        if (target == reviver || other.Health > 0 || other.Eliminated || distance >= nearest) continue;
        FPVector3 eye = origin + FPVector3.Up * HeistMath.F(600), ray = pose.Position + FPVector3.Up * HeistMath.F(350) - eye;
        var hits = frame.Physics3D.RaycastAll(eye, ray.Normalized, ray.Magnitude, -1, HeistQueries.Solids);
        bool blocked = false;
        // Hits on the reviver, the target or any zombie entity are ignored; anything else on the
        // line rejects this target.
        for (int i = 0; !blocked && i < hits.Count; i++) blocked = hits[i].Entity != reviver && hits[i].Entity != target && !frame.Has<HeistZombie>(hits[i].Entity);
        if (blocked) continue;
        best = target; nearest = distance;
      }
      return best;
    }
    public static void AddPlayer(Frame frame, EntityRef entity) {
      HeistHordeConfig config = HeistHordeSystem.Config(frame);
      if (config == null) return;
      HeistHorde horde = frame.GetSingleton<HeistHorde>();
      frame.Add(entity, new HeistMeleeState());
      bool defeated = horde.Phase == HeistHordeSystem.GameOver;
      // A player who joins during GameOver starts downed and eliminated. Bonus points rise 150 per
      // wave up to 3000, so wave 10 gives 2000 in all and wave 20 onward 3500. HolsteredWeapon -1
      // marks an empty second slot, which Switch and CompleteWave check.
      frame.Add(entity, new HeistSurvivor { Health = defeated ? FP._0 : config.PlayerHealth, Eliminated = defeated, Points = 500 + Math.Min(3000, horde.Wave * 150), Magazine = config.Weapon(0).Magazine, Reserve = config.Weapon(0).Reserve, Weapon = 0, HolsteredWeapon = -1, VehicleMagazine = config.MagazineSize, VehicleReserve = config.ReserveAmmo, HurtGrace = 4, Station = -1 });
    }
    /// <summary>
    /// Each armor level adds 50; CanPurchase stops armor at 2, so purchases can add at most 100.
    /// </summary>
    public static FP MaxHealth(HeistHordeConfig config, HeistSurvivor survivor) => config.PlayerHealth + survivor.Armor * 50;
    /// <summary>
    /// Swaps every paired slot field so the holstered weapon keeps its own ammo and upgrade; any
    /// reload is cancelled and Equip blocks firing until Update runs it down.
    /// </summary>
    public static void Switch(ref HeistSurvivor survivor) {
      if (survivor.HolsteredWeapon < 0) return;
      (survivor.Weapon, survivor.HolsteredWeapon) = (survivor.HolsteredWeapon, survivor.Weapon);
      (survivor.Magazine, survivor.HolsteredMagazine) = (survivor.HolsteredMagazine, survivor.Magazine);
      (survivor.Reserve, survivor.HolsteredReserve) = (survivor.HolsteredReserve, survivor.Reserve);
      (survivor.Upgrade, survivor.HolsteredUpgrade) = (survivor.HolsteredUpgrade, survivor.Upgrade);
      survivor.Reload = 0; survivor.Equip = HeistMath.F(350);
    }
    /// <summary>
    /// Owning the weapon in either slot turns a weapon supply into an ammo refill at AmmoPrice
    /// times that slot's Upgrade + 1. Upgrades cost 1500, 3000 and 4500 for levels 0 to 2; any kind
    /// not matched earlier is priced as armor, 1000 times level + 1.
    /// </summary>
    public static int Price(HeistSupplyDefinition supply, HeistSurvivor survivor, HeistHordeConfig config) {
      if (supply.Kind == HeistSupplyKind.Route) return config.Routes[supply.Route].Price;
      if (supply.Kind == HeistSupplyKind.Weapon) {
        int upgrade = survivor.Weapon == supply.Weapon ? survivor.Upgrade : survivor.HolsteredUpgrade;
        return survivor.Weapon == supply.Weapon || survivor.HolsteredWeapon == supply.Weapon ? config.Weapon(supply.Weapon).AmmoPrice * (upgrade + 1) : config.Weapon(supply.Weapon).Price;
      }
      return supply.Kind == HeistSupplyKind.Ammo ? config.Weapon(survivor.Weapon).AmmoPrice * (survivor.Upgrade + 1) : supply.Kind == HeistSupplyKind.Upgrade ? 1500 * (survivor.Upgrade + 1) : 1000 * (survivor.Armor + 1);
    }
    public static bool FullAmmo(HeistSurvivor s, HeistWeaponDefinition weapon, bool holstered = false) => (holstered ? s.HolsteredMagazine : s.Magazine) >= weapon.Magazine && (holstered ? s.HolsteredReserve : s.Reserve) >= weapon.Reserve;
    public static bool CanPurchase(HeistSupplyDefinition supply, HeistSurvivor s, HeistHordeConfig config) {
      if (s.Points < Price(supply, s, config)) return false;
      switch (supply.Kind) {
        case HeistSupplyKind.Route: return true;
        case HeistSupplyKind.Upgrade: return s.Upgrade < 3;
        case HeistSupplyKind.Armor: return s.Armor < 2;
        // Ammo refills are offered while either the hand weapon or the vehicle supply is short.
        case HeistSupplyKind.Ammo: return !FullAmmo(s, config.Weapon(s.Weapon)) || s.VehicleReserve < config.ReserveAmmo || s.VehicleMagazine < config.MagazineSize;
        // For the weapon in hand the purchase is only a refill and needs it not full; otherwise it
        // is allowed unless the same weapon sits holstered with full ammo.
        case HeistSupplyKind.Weapon: return s.Weapon == supply.Weapon ? !FullAmmo(s, config.Weapon(supply.Weapon)) : s.HolsteredWeapon != supply.Weapon || !FullAmmo(s, config.Weapon(supply.Weapon), true);
      }
      return false;
    }
    /// <summary>
    /// Entities without HeistSurvivor always fire without spending ammo. For survivors a shot is
    /// refused while downed, interacting, reloading or equipping; an empty magazine starts a reload
    /// only if reserve remains, and the shot that found it empty is still refused.
    /// </summary>
    public static unsafe bool SpendShot(Frame frame, EntityRef entity, int cost = 1, bool vehicle = false) {
      if (!frame.Unsafe.TryGetPointer<HeistSurvivor>(entity, out HeistSurvivor* survivor)) return true;
      if (!CanAct(frame, entity) || survivor->Interacting) return false;
      if (vehicle) {
        if (survivor->VehicleReload > 0) return false;
        if (survivor->VehicleMagazine < cost) {
          if (survivor->VehicleReserve > 0) survivor->VehicleReload = HeistHordeSystem.Config(frame).ReloadTime;
          return false;
        }
        survivor->VehicleMagazine -= cost;
        return true;
      }
      if (survivor->Reload > 0 || survivor->Equip > 0) return false;
      if (survivor->Magazine < cost) {
        if (survivor->Reserve > 0) survivor->Reload = HeistHordeSystem.Config(frame).Weapon(survivor->Weapon).ReloadTime;
        return false;
      }
      survivor->Magazine -= cost;
      return true;
    }
    public static unsafe void Reward(Frame frame, EntityRef entity, int points, bool kill) {
      if (!frame.Unsafe.TryGetPointer<HeistSurvivor>(entity, out HeistSurvivor* survivor)) return;
      // Points cap at 999999. RewardSequence changes on every call, so two equal rewards in a row
      // stay distinguishable.
      survivor->Points = Math.Min(999999, survivor->Points + points);
      survivor->LastReward = points;
      survivor->RewardSequence++;
      if (kill) survivor->Kills++;
    }
    public static unsafe void Hurt(Frame frame, EntityRef entity, FP damage, FPVector3 direction, HeistHordeConfig config) {
      // Zero or negative damage, non-survivors and already downed survivors are ignored.
      if (damage <= 0 || !frame.Unsafe.TryGetPointer<HeistSurvivor>(entity, out HeistSurvivor* survivor) || survivor->Health <= 0) return;
      EntityRef vehicle = HeistVehicleDamage.OccupiedHull(frame, entity);
      // While the survivor is seated in a hull that still has Health, the hit lands on the vehicle
      // at a hull point near the survivor, and neither HurtGrace nor the survivor's health is
      // touched.
      if (vehicle.IsValid && frame.Get<HeistVehicle>(vehicle).Health > 0) {
        FPVector3 target = HeistVehicleDamage.HullPoint(frame, vehicle, frame.Get<Transform3D>(entity).Position + direction);
        HeistVehicleDamage.Apply(frame, vehicle, damage, target, default);
        return;
      }
      if (survivor->HurtGrace > 0) return;
      // Invincible survivors still get the grace period, regen delay and hurt event; only the
      // health loss is skipped.
      if (!survivor->Invincible) survivor->Health = FPMath.Max(FP._0, survivor->Health - damage);
      survivor->HurtGrace = HeistMath.F(650);
      survivor->RegenDelay = config.RegenDelay;
      survivor->DamageSequence++;
      bool eliminated = survivor->Health <= 0;
      // Going down drops any ride and carried item, empties the vehicle seat the survivor held and
      // teleports them to their spawn, so a downed survivor is never left inside a vehicle.
      if (eliminated) {
        survivor->Bleedout = config.Bleedout;
        survivor->Revive = survivor->Reload = 0;
        HeistRaccoon* player = frame.Unsafe.GetPointer<HeistRaccoon>(entity);
        if (player->Ride.IsValid) HeistRides.Release(frame, entity, player, true);
        if (player->CarriedItem.IsValid) HeistInteractions.PutDown(frame, entity, player, frame.Get<Transform3D>(entity), true);
        if (player->Vehicle.IsValid) {
          if (frame.Unsafe.TryGetPointer<HeistVehicle>(player->Vehicle, out HeistVehicle* occupied)) {
            if (occupied->Driver == entity) { occupied->Driver = default; occupied->TransferPhase = 0; }
            if (occupied->Gunner == entity) { occupied->Gunner = default; occupied->GunnerTransferPhase = 0; }
          }
          player->Vehicle = default;
          KCC* kcc = frame.Unsafe.GetPointer<KCC>(entity);
          kcc->SetActive(true);
          kcc->Teleport(frame, frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Spawns[player->Player]);
        }
        player->Caught = true;
        player->Preparing = player->Assisting = player->HasPlan = false;
      }
      frame.Events.HeistSurvivorHurt(entity, direction, eliminated);
    }
    public static unsafe void CompleteWave(Frame frame, HeistHordeConfig config, int wave) {
      var iterator = frame.Filter<HeistRaccoon, HeistSurvivor>();
      while (iterator.NextUnsafe(out EntityRef entity, out HeistRaccoon* player, out HeistSurvivor* survivor)) {
        // The wave bonus is 200 plus 25 per wave, with the extra capped at 500: wave 8 pays 400,
        // wave 20 onward 700.
        Reward(frame, entity, 200 + Math.Min(500, wave * 25), false);
        HeistWeaponDefinition weapon = config.Weapon(survivor->Weapon);
        // Each completed wave returns one magazine's worth to each reserve, capped at that
        // weapon's Reserve.
        survivor->Reserve = Math.Min(weapon.Reserve, survivor->Reserve + weapon.Magazine);
        if (survivor->HolsteredWeapon >= 0) {
          HeistWeaponDefinition holstered = config.Weapon(survivor->HolsteredWeapon);
          survivor->HolsteredReserve = Math.Min(holstered.Reserve, survivor->HolsteredReserve + holstered.Magazine);
        }
        survivor->VehicleReserve = Math.Min(config.ReserveAmmo, survivor->VehicleReserve + config.MagazineSize);
        // Downed and eliminated survivors both come back at full health, with a fresh magazine and
        // spawn protection, at their spawn.
        if (survivor->Health <= 0) {
          survivor->Health = MaxHealth(config, *survivor);
          survivor->Eliminated = false;
          survivor->Revive = survivor->Bleedout = 0;
          survivor->HurtGrace = 4;
          survivor->Magazine = weapon.Magazine;
          survivor->Equip = survivor->Reload = 0;
          player->Caught = false;
          frame.Unsafe.GetPointer<KCC>(entity)->Teleport(frame, frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Spawns[player->Player]);
        }
      }
    }
  }
}
