namespace Quantum {
  using System;
  using System.Collections.Generic;
  using Photon.Deterministic;

  public partial class RuntimeConfig {
    /// <summary>The level: spawns, doors, cameras, vehicles, rides, loot and the horde.</summary>
    public AssetRef<HeistWorld> HeistWorld;
    /// <summary>True: the raccoon steers with the authored start, stop and pivot clips (HeistLocomotion); false: classic steering.</summary>
    public bool AnimationDrivenMovement;
  }

  public partial class RuntimePlayer {
    public int PrimaryColor;
    public int SecondaryColor;
    public int RaccoonColor;
    public bool CleanRaccoonSkin;
  }

  public static partial class DeterministicSystemSetup {
    /// <summary>
    /// Run order: the horde singleton exists before players join; timers, purchases and
    /// interactions gate what the player does this frame; combat sets the facing the motor reads;
    /// vehicle forces and the pre-step velocity cache come before the KCC and physics; rides,
    /// carried loot and doors follow the moved raccoons; seats follow the stepped car bodies;
    /// barriers open before navigation; cameras look at final positions.
    /// </summary>
    static partial void AddSystemsUser(ICollection<SystemBase> systems, RuntimeConfig gameConfig) {
      systems.Add(new HeistLifecycle());
      systems.Add(new HeistHordeSystem());
      systems.Add(new HeistSurvival());
      systems.Add(new HeistPurchases());
      systems.Add(new HeistInteractions());
      systems.Add(new HeistMelee());
      systems.Add(new HeistWeapons());
      systems.Add(new HeistVehicles());
      systems.Add(new HeistVehicleDamage());
      systems.Add(new HeistZombieVehicleImpacts());
      systems.Add(new KCCSystem());
      systems.Add(new HeistRides());
      systems.Add(new HeistCarriedItems());
      systems.Add(new HeistLooseItems());
      systems.Add(new HeistDoors());
      systems.Add(new PhysicsSystem3D());
      systems.Add(new HeistVehicleSeats());
      systems.Add(new HeistProgression());
      systems.Add(new NavigationSystem());
      systems.Add(new HeistSecurity());
    }
  }

  public static partial class DeterministicCommandSetup {
    static partial void AddCommandFactoriesUser(ICollection<Func<DeterministicCommand>> factories) {
      factories.Add(() => new HeistCheatCommand());
    }
  }

  public unsafe partial struct FrameEvents {
    public EventHeistFlashlightEnabled HeistFlashlightEnabled(EntityRef Owner) {
      var ev = new EventHeistFlashlightEnabled { Owner = Owner };
      _f.AddEvent(ev);
      return ev;
    }
    public EventHeistGunFired HeistGunFired(EntityRef Owner, EntityRef Vehicle, QBoolean Heavy, FPVector3 Position, FPVector3 Direction, Int32 Sequence, Int32 Weapon) {
      var ev = new EventHeistGunFired { Owner = Owner, Vehicle = Vehicle, Heavy = Heavy, Position = Position, Direction = Direction, Sequence = Sequence, Weapon = Weapon };
      _f.AddEvent(ev);
      return ev;
    }
    public EventHeistBulletImpact HeistBulletImpact(EntityRef Owner, EntityRef Vehicle, QBoolean Heavy, EntityRef Target, FPVector3 Position, FPVector3 Normal, QBoolean Dynamic) {
      var ev = new EventHeistBulletImpact { Owner = Owner, Vehicle = Vehicle, Heavy = Heavy, Target = Target, Position = Position, Normal = Normal, Dynamic = Dynamic };
      _f.AddEvent(ev);
      return ev;
    }
    public EventHeistMeleeContact HeistMeleeContact(EntityRef Player, EntityRef Target, FPVector3 Position, Int32 Sequence, QBoolean Killed) {
      var ev = new EventHeistMeleeContact { Player = Player, Target = Target, Position = Position, Sequence = Sequence, Killed = Killed };
      _f.AddEvent(ev);
      return ev;
    }
    public EventHeistZombieHit HeistZombieHit(EntityRef Zombie, EntityRef Shooter, FPVector3 Position, QBoolean Killed, QBoolean Critical) {
      var ev = new EventHeistZombieHit { Zombie = Zombie, Shooter = Shooter, Position = Position, Killed = Killed, Critical = Critical };
      _f.AddEvent(ev);
      return ev;
    }
    public EventHeistSurvivorHurt HeistSurvivorHurt(EntityRef Player, FPVector3 Direction, QBoolean Downed) {
      var ev = new EventHeistSurvivorHurt { Player = Player, Direction = Direction, Downed = Downed };
      _f.AddEvent(ev);
      return ev;
    }
  }
}
