/*
 * Handles ammo pickups and a debug command for survivors. `TryDrop` spawns a drop on a random
 * roll, with at most `MaximumDrops` alive at once. `Update` ages the drops and gives each one to
 * the first living survivor in reach who is short on reserve ammo. The `NeedsAmmo` and `GiveAmmo`
 * pair checks and refills the reserves of both the active and the holstered weapon.
 * `HeistCheatCommand` is serialized as a command and applied at most once per request ID, to grant
 * scrap, swap weapons or toggle invincibility.
 */
using Photon.Deterministic;
using System;

namespace Quantum {
  public static class HeistAmmoDrops {
    public const int MaximumDrops = 8;
    public static unsafe void TryDrop(Frame frame, HeistHordeConfig config, FPVector3 position) {
      // No roll is made when the prototype is invalid. Otherwise the roll is taken before the cap
      // check, so the random stream advances even when no drop spawns. A roll below
      // `AmmoDropChance` spawns a drop.
      if (!config.AmmoDropPrototype.IsValid || frame.RNG->Next() >= config.AmmoDropChance) return;
      var existing = 0;
      // Counting stops at the cap, so with 8 drops alive nothing spawns.
      foreach (var (_, _) in frame.GetComponentIterator<HeistAmmoDrop>()) if (++existing >= MaximumDrops) return;
      var entity = frame.Create(config.AmmoDropPrototype);
      frame.Set(entity, new Transform3D { Position = position, Rotation = FPQuaternion.Identity });
      frame.Set(entity, new HeistAmmoDrop { Remaining = config.AmmoDropLifetime });
    }
    public static unsafe void Update(Frame frame, HeistHordeConfig config, bool gameOver) {
      var drops = frame.Filter<HeistAmmoDrop, Transform3D>();
      while (drops.NextUnsafe(out var entity, out var drop, out var transform)) {
        // Drops keep ageing and expiring after game over. Only pickup is suspended.
        drop->Remaining -= frame.DeltaTime;
        if (drop->Remaining <= 0) { frame.Destroy(entity); continue; }
        if (gameOver) continue;
        // The first living survivor in reach who is short of reserve ammo takes the whole drop.
        var survivors = frame.Filter<HeistSurvivor, Transform3D>();
        while (survivors.NextUnsafe(out _, out var survivor, out var pose)) {
          if (survivor->Health <= 0 || (pose->Position - transform->Position).SqrMagnitude > config.AmmoPickupRadius * config.AmmoPickupRadius || !NeedsAmmo(*survivor, config)) continue;
          GiveAmmo(ref *survivor, config);
          frame.Destroy(entity);
          break;
        }
      }
    }
    /// <summary>
    /// True when the active reserve is below its weapon's maximum, or when a holstered weapon
    /// exists (index ≥ 0) and its reserve is below its maximum.
    /// </summary>
    public static bool NeedsAmmo(HeistSurvivor survivor, HeistHordeConfig config) => survivor.Reserve < config.Weapon(survivor.Weapon).Reserve || survivor.HolsteredWeapon >= 0 && survivor.HolsteredReserve < config.Weapon(survivor.HolsteredWeapon).Reserve;
    public static void GiveAmmo(ref HeistSurvivor survivor, HeistHordeConfig config) {
      var definition = config.Weapon(survivor.Weapon);
      // Adds `AmmoDropMagazines` full magazines, capped at the weapon's reserve. Example: magazine
      // 30, 2 magazines, reserve 100 of 120 gives min(120, 160) = 120.
      survivor.Reserve = Math.Min(definition.Reserve, survivor.Reserve + definition.Magazine * config.AmmoDropMagazines);
      if (survivor.HolsteredWeapon < 0) return;
      var holstered = config.Weapon(survivor.HolsteredWeapon);
      survivor.HolsteredReserve = Math.Min(holstered.Reserve, survivor.HolsteredReserve + holstered.Magazine * config.AmmoDropMagazines);
    }
  }

  public sealed class HeistCheatCommand : DeterministicCommand {
    public int RequestId, ScrapGrants, Primary = -1, Secondary = -1, Invincibility = -1;
    public override void Serialize(BitStream stream) { stream.Serialize(ref RequestId); stream.Serialize(ref ScrapGrants); stream.Serialize(ref Primary); stream.Serialize(ref Secondary); stream.Serialize(ref Invincibility); }
    public unsafe void Execute(Frame frame, EntityRef entity, HeistSurvivor* survivor, HeistHordeConfig config) {
      // Replayed or older request IDs do nothing. The ID is recorded before the failed-phase
      // check, so a request sent after failure is still used up.
      if (RequestId <= survivor->LastCheatRequest) return;
      survivor->LastCheatRequest = RequestId;
      if (frame.GetSingleton<HeistHorde>().Phase == (int)HeistHordePhase.Failed) return;
      // Clamps grants to 1000 and multiplies by 1000 before rewarding.
      if (ScrapGrants > 0) HeistSurvival.Reward(frame, entity, Math.Min(ScrapGrants, 1000) * 1000, false);
      // Swaps only when both indexes are distinct and within the configured weapons.
      if (Primary >= 0 && Secondary >= 0 && Primary != Secondary && Primary < config.Weapons.Length && Secondary < config.Weapons.Length) {
        // Upgrades are read before the weapons are overwritten, so an upgrade follows its weapon
        // into the new slot. A weapon the survivor did not carry starts at 0.
        var primaryUpgrade = UpgradeFor(*survivor, Primary);
        var secondaryUpgrade = UpgradeFor(*survivor, Secondary);
        survivor->Weapon = Primary; survivor->HolsteredWeapon = Secondary;
        survivor->Upgrade = primaryUpgrade; survivor->HolsteredUpgrade = secondaryUpgrade;
        // Both weapons are refilled to a full magazine and full reserve.
        survivor->Magazine = config.Weapon(Primary).Magazine; survivor->Reserve = config.Weapon(Primary).Reserve;
        survivor->HolsteredMagazine = config.Weapon(Secondary).Magazine; survivor->HolsteredReserve = config.Weapon(Secondary).Reserve;
        survivor->Reload = 0; survivor->Equip = HeistMath.F(350);
        if (frame.Unsafe.TryGetPointer<HeistTurret>(entity, out var turret)) turret->Cooldown = 0;
      }
      // Only 0 and 1 act. The default -1 leaves invincibility unchanged.
      if (Invincibility == 0 || Invincibility == 1) {
        survivor->Invincible = Invincibility == 1;
        // Turning invincibility on also restores full health and clears elimination, bleed-out,
        // revive and the caught state. Turning it off changes only the flag.
        if (survivor->Invincible) { survivor->Health = HeistSurvival.MaxHealth(config, *survivor); survivor->Eliminated = false; survivor->Bleedout = survivor->Revive = 0; frame.Unsafe.GetPointer<HeistRaccoon>(entity)->Caught = false; }
      }
    }
    /// <summary>
    /// Returns the upgrade for the slot that holds `weapon`, checking the active weapon first, or 0
    /// when neither slot holds it.
    /// </summary>
    private static int UpgradeFor(HeistSurvivor survivor, int weapon) => survivor.Weapon == weapon ? survivor.Upgrade : survivor.HolsteredWeapon == weapon ? survivor.HolsteredUpgrade : 0;
  }
}
