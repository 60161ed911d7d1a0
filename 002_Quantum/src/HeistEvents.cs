/*
 * Defines four simulation events, each with a fixed ID, a payload of public fields, and the flags
 * Synced, Server and Client. Each class overrides `GetHashCode` by folding its fields into a hash,
 * starting from a seed unique to that class.
 */
using Photon.Deterministic;
namespace Quantum {
  /// <summary>
  /// Carries the shooter and vehicle, whether the shot was heavy, the target hit, the contact
  /// position and normal, and a dynamic flag.
  /// </summary>
  public class EventHeistBulletImpact : EventBase { public const int ID = 3; public EntityRef Owner, Vehicle; public QBoolean Heavy; public EntityRef Target; public FPVector3 Position, Normal; public QBoolean Dynamic;
    /// <summary>
    /// The protected constructor lets a subclass supply its own ID and flags. The public one always
    /// uses this class's `ID` with all three flags.
    /// </summary>
    protected EventHeistBulletImpact(int id, EventFlags flags) : base(id, flags) { } public EventHeistBulletImpact() : base(ID, EventFlags.Synced|EventFlags.Server|EventFlags.Client) { }
    public QuantumGame Game { get => (QuantumGame)base.Game; set => base.Game = value; }
    /// <summary>
    /// Starts at the seed 47 and folds every field, in declaration order, as h·31 + field.
    /// `unchecked` lets overflow wrap. A field left out of this chain does not affect the hash.
    /// </summary>
    public override int GetHashCode() { unchecked { int h=47; h=h*31+Owner.GetHashCode(); h=h*31+Vehicle.GetHashCode(); h=h*31+Heavy.GetHashCode(); h=h*31+Target.GetHashCode(); h=h*31+Position.GetHashCode(); h=h*31+Normal.GetHashCode(); h=h*31+Dynamic.GetHashCode(); return h; } }
  }
  /// <summary>
  /// Carries the attacker, target, contact point, a sequence number and whether the hit killed.
  /// </summary>
  public class EventHeistMeleeContact : EventBase { public const int ID = 4; public EntityRef Player, Target; public FPVector3 Position; public int Sequence; public QBoolean Killed;
    protected EventHeistMeleeContact(int id, EventFlags flags) : base(id, flags) { } public EventHeistMeleeContact() : base(ID, EventFlags.Synced|EventFlags.Server|EventFlags.Client) { }
    public QuantumGame Game { get => (QuantumGame)base.Game; set => base.Game = value; }
    /// <summary>
    /// Folds the same way from seed 53, so two events of different types with equal-hashing fields
    /// still hash differently.
    /// </summary>
    public override int GetHashCode() { unchecked { int h=53; h=h*31+Player.GetHashCode(); h=h*31+Target.GetHashCode(); h=h*31+Position.GetHashCode(); h=h*31+Sequence.GetHashCode(); h=h*31+Killed.GetHashCode(); return h; } }
  }
  /// <summary>
  /// Carries the zombie, the shooter, the hit position, and kill and critical flags.
  /// </summary>
  public class EventHeistZombieHit : EventBase { public const int ID = 5; public EntityRef Zombie, Shooter; public FPVector3 Position; public QBoolean Killed, Critical;
    protected EventHeistZombieHit(int id, EventFlags flags) : base(id, flags) { } public EventHeistZombieHit() : base(ID, EventFlags.Synced|EventFlags.Server|EventFlags.Client) { }
    public QuantumGame Game { get => (QuantumGame)base.Game; set => base.Game = value; }
    public override int GetHashCode() { unchecked { int h=59; h=h*31+Zombie.GetHashCode(); h=h*31+Shooter.GetHashCode(); h=h*31+Position.GetHashCode(); h=h*31+Killed.GetHashCode(); h=h*31+Critical.GetHashCode(); return h; } }
  }
  /// <summary>
  /// Carries the hurt player, the hit direction and whether they were downed.
  /// </summary>
  public class EventHeistSurvivorHurt : EventBase { public const int ID = 6; public EntityRef Player; public FPVector3 Direction; public QBoolean Downed;
    protected EventHeistSurvivorHurt(int id, EventFlags flags) : base(id, flags) { } public EventHeistSurvivorHurt() : base(ID, EventFlags.Synced|EventFlags.Server|EventFlags.Client) { }
    public QuantumGame Game { get => (QuantumGame)base.Game; set => base.Game = value; }
    public override int GetHashCode() { unchecked { int h=61; h=h*31+Player.GetHashCode(); h=h*31+Direction.GetHashCode(); h=h*31+Downed.GetHashCode(); return h; } }
  }
}
