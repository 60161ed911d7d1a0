/*
 * Serializable editor-side adapters for six simulation prototypes: raccoon, ride, survivor,
 * vehicle, vehicle station state and zombie. Each class mirrors its simulation prototype with
 * public fields that Unity serializes and shows in the inspector. Its Convert override constructs
 * a new simulation prototype and passes every field, in declaration order, through the supplied
 * QuantumEntityPrototypeConverter into the result field of the same name. Entity links are
 * authored as QuantumEntityPrototype references and asset links as AssetRef values; these go
 * through converter overloads for their own types. The classes share no state, and Convert is the
 * only call they expose beyond their fields.
 */
using System;
using Quantum.Core;
using Photon.Deterministic;

namespace Quantum.Prototypes.Unity {
  /// <summary>
  /// Authoring mirror of the simulation HeistRaccoonPrototype, with 59 public fields mapped
  /// one-to-one by name. Adding a field here reaches the simulation only through a matching field
  /// there and a matching converter line in Convert; a field without that line keeps the value the
  /// new prototype starts with.
  /// </summary>
  [Serializable()]
  public unsafe class HeistRaccoonPrototype : Quantum.QuantumUnityPrototypeAdapter<Quantum.Prototypes.HeistRaccoonPrototype> {
    /// <summary>
    /// The PlayerRef is not resolved here; it goes through its own converter overload like every
    /// other field.
    /// </summary>
    public PlayerRef Player;
    /// <summary>
    /// Ride, CarriedItem, Focus, Vehicle and SupportVehicle reference other entity prototypes in
    /// the scene rather than holding entity handles; the result fields receive whatever the
    /// converter produces for each reference.
    /// </summary>
    public QuantumEntityPrototype Ride;
    public QuantumEntityPrototype CarriedItem;
    public QuantumEntityPrototype Focus;
    public QuantumEntityPrototype Vehicle;
    public QuantumEntityPrototype SupportVehicle;
    /// <summary>
    /// FP and FPVector3 are the fixed-point types from Photon.Deterministic, the representation the
    /// deterministic simulation computes with, so these values are authored in the same numeric
    /// form.
    /// </summary>
    public FPVector3 SupportPosition;
    /// <summary>
    /// The unit attribute marks this vector as an Euler rotation in degrees for the inspector; no
    /// other vector in this class carries it.
    /// </summary>
    [Quantum.UnitAttribute(Quantum.Units.Degrees)]
    public FPVector3 SupportRotation;
    /// <summary>
    /// Velocity through Braking are copied exactly as authored; this class applies no clamping or
    /// normalization, so a non-unit Direction or a negative Braking reaches the simulation
    /// prototype unchanged.
    /// </summary>
    public FPVector3 Velocity;
    public FPVector3 Direction;
    public FPVector3 SurfaceVelocity;
    public FP VerticalSpeed;
    public FP AngularVelocity;
    public FP TurnRate;
    public FP TurnIntent;
    public FP Braking;
    /// <summary>
    /// Motion and MotionVariant are plain Int32 values with no enum behind them here, so any
    /// integer, including a negative one, is accepted and copied unchecked.
    /// </summary>
    public Int32 Motion;
    public Int32 MotionVariant;
    public FP MotionTime;
    public FP MotionDuration;
    public FP MotionSpeed;
    public FP MotionYaw;
    public FP MotionStartYaw;
    /// <summary>
    /// GaitPhase through JumpTravel are independent FP values; Convert computes nothing from them
    /// and does not relate one to another, so each keeps its own authored number.
    /// </summary>
    public FP GaitPhase;
    public FP LastGrounded;
    public FP JumpRequested;
    public FP LastJump;
    public FP Preparation;
    public FP PreparationDuration;
    public FP JumpHeight;
    public FP JumpBoost;
    public FP Recovery;
    public FP AirSpeed;
    public FP LandingSpeed;
    public FP LandingApproach;
    public FP JumpTravel;
    /// <summary>
    /// Crouch through Height are likewise plain FP values with no range applied here; a zero or
    /// negative StepHeight or Height is passed on as authored.
    /// </summary>
    public FP Crouch;
    public FP Narrowness;
    public FP WallBias;
    public FP StepHeight;
    public FP BodyOffset;
    /// <summary>
    /// Nothing in this class keeps SupportNormal at unit length, so a zero vector authored here
    /// also reaches the simulation prototype.
    /// </summary>
    public FPVector3 SupportNormal;
    public FP Height;
    /// <summary>
    /// Flags use Quantum.QBoolean rather than bool, and each is converted through the QBoolean
    /// overload.
    /// </summary>
    public Quantum.QBoolean Sneaking;
    public Quantum.QBoolean Moving;
    public Quantum.QBoolean Pivoting;
    public Quantum.QBoolean Preparing;
    public Quantum.QBoolean Caught;
    /// <summary>
    /// The three sequence counters are Int32 fields with no initializer, so a newly added component
    /// starts them at zero unless a value is authored.
    /// </summary>
    public Int32 JumpSequence;
    public Int32 AnticipationSequence;
    public Int32 LandingSequence;
    /// <summary>
    /// The assist fields are copied one by one like the rest; Convert does not tie AssistStart,
    /// AssistEnd, AssistDuration and AssistTime together, so an AssistTime of 2 with an
    /// AssistDuration of 1 is passed on as 2 and 1.
    /// </summary>
    public Quantum.QBoolean HasPlan;
    public Quantum.QBoolean Assisting;
    public FPVector3 AssistStart;
    public FPVector3 AssistEnd;
    public FP AssistLift;
    public FP AssistDuration;
    public FP AssistTime;
    public FP AssistBlocked;
    /// <summary>
    /// Constructs a new simulation prototype on each call and fills it with 59 converter calls, one
    /// per field in declaration order. Each call reads one field of this adapter and writes the
    /// same-named field of result through an out parameter, so each call returns its own newly
    /// constructed result.
    /// </summary>
    public override Quantum.Prototypes.HeistRaccoonPrototype Convert(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.HeistRaccoonPrototype result = new Quantum.Prototypes.HeistRaccoonPrototype();
      converter.Convert(this.Player, out result.Player);
      converter.Convert(this.Ride, out result.Ride);
      converter.Convert(this.CarriedItem, out result.CarriedItem);
      converter.Convert(this.Focus, out result.Focus);
      converter.Convert(this.Vehicle, out result.Vehicle);
      converter.Convert(this.SupportVehicle, out result.SupportVehicle);
      converter.Convert(this.SupportPosition, out result.SupportPosition);
      converter.Convert(this.SupportRotation, out result.SupportRotation);
      converter.Convert(this.Velocity, out result.Velocity);
      converter.Convert(this.Direction, out result.Direction);
      converter.Convert(this.SurfaceVelocity, out result.SurfaceVelocity);
      converter.Convert(this.VerticalSpeed, out result.VerticalSpeed);
      converter.Convert(this.AngularVelocity, out result.AngularVelocity);
      converter.Convert(this.TurnRate, out result.TurnRate);
      converter.Convert(this.TurnIntent, out result.TurnIntent);
      converter.Convert(this.Braking, out result.Braking);
      converter.Convert(this.Motion, out result.Motion);
      converter.Convert(this.MotionVariant, out result.MotionVariant);
      converter.Convert(this.MotionTime, out result.MotionTime);
      converter.Convert(this.MotionDuration, out result.MotionDuration);
      converter.Convert(this.MotionSpeed, out result.MotionSpeed);
      converter.Convert(this.MotionYaw, out result.MotionYaw);
      converter.Convert(this.MotionStartYaw, out result.MotionStartYaw);
      converter.Convert(this.GaitPhase, out result.GaitPhase);
      converter.Convert(this.LastGrounded, out result.LastGrounded);
      converter.Convert(this.JumpRequested, out result.JumpRequested);
      converter.Convert(this.LastJump, out result.LastJump);
      converter.Convert(this.Preparation, out result.Preparation);
      converter.Convert(this.PreparationDuration, out result.PreparationDuration);
      converter.Convert(this.JumpHeight, out result.JumpHeight);
      converter.Convert(this.JumpBoost, out result.JumpBoost);
      converter.Convert(this.Recovery, out result.Recovery);
      converter.Convert(this.AirSpeed, out result.AirSpeed);
      converter.Convert(this.LandingSpeed, out result.LandingSpeed);
      converter.Convert(this.LandingApproach, out result.LandingApproach);
      converter.Convert(this.JumpTravel, out result.JumpTravel);
      converter.Convert(this.Crouch, out result.Crouch);
      converter.Convert(this.Narrowness, out result.Narrowness);
      converter.Convert(this.WallBias, out result.WallBias);
      converter.Convert(this.StepHeight, out result.StepHeight);
      converter.Convert(this.BodyOffset, out result.BodyOffset);
      converter.Convert(this.SupportNormal, out result.SupportNormal);
      converter.Convert(this.Height, out result.Height);
      converter.Convert(this.Sneaking, out result.Sneaking);
      converter.Convert(this.Moving, out result.Moving);
      converter.Convert(this.Pivoting, out result.Pivoting);
      converter.Convert(this.Preparing, out result.Preparing);
      converter.Convert(this.Caught, out result.Caught);
      converter.Convert(this.JumpSequence, out result.JumpSequence);
      converter.Convert(this.AnticipationSequence, out result.AnticipationSequence);
      converter.Convert(this.LandingSequence, out result.LandingSequence);
      converter.Convert(this.HasPlan, out result.HasPlan);
      converter.Convert(this.Assisting, out result.Assisting);
      converter.Convert(this.AssistStart, out result.AssistStart);
      converter.Convert(this.AssistEnd, out result.AssistEnd);
      converter.Convert(this.AssistLift, out result.AssistLift);
      converter.Convert(this.AssistDuration, out result.AssistDuration);
      converter.Convert(this.AssistTime, out result.AssistTime);
      converter.Convert(this.AssistBlocked, out result.AssistBlocked);
      return result;
    }
  }
}
namespace Quantum.Prototypes.Unity {
  using System;
  using Quantum.Core;
  using Photon.Deterministic;

  /// <summary>
  /// Authoring mirror of the simulation HeistRidePrototype, with 32 fields mapped by name; Rider is
  /// its only entity reference, and all other fields are Int32, FP, FPVector3 or QBoolean values.
  /// </summary>
  [Serializable()]
  public unsafe class HeistRidePrototype : Quantum.QuantumUnityPrototypeAdapter<Quantum.Prototypes.HeistRidePrototype> {
    public Int32 Index;
    public Quantum.QBoolean Grinding;
    public Quantum.QBoolean Obstructed;
    /// <summary>
    /// RailIndex is a plain integer and RailDistance, RailDirection and RailCooldown plain FP
    /// values; Convert checks none of them against other data, so any authored index, including a
    /// negative one, is passed on.
    /// </summary>
    public Int32 RailIndex;
    public FP RailDistance;
    public FP RailDirection;
    public FP RailCooldown;
    public FP GrindTime;
    public FPVector3 GroundTangent;
    /// <summary>
    /// The only entity link in this class is authored as an entity prototype reference and handed
    /// to the converter's entity overload.
    /// </summary>
    public QuantumEntityPrototype Rider;
    public FP Speed;
    public FP Steering;
    public FP PushPhase;
    public FP Charge;
    public FP AirTime;
    public FP TrickTime;
    public FP TrickDuration;
    public FP Spin;
    public FP Recovery;
    public FP MountTime;
    public FP ComboTimer;
    /// <summary>
    /// Trick through Combo are Int32 values copied without arithmetic, so Convert itself cannot
    /// overflow them; authored totals are limited only by the Int32 range.
    /// </summary>
    public Int32 Trick;
    public Int32 TrickSequence;
    public Int32 LandingSequence;
    public Int32 LandingQuality;
    public Int32 Score;
    public Int32 Combo;
    public Quantum.QBoolean Grounded;
    public Quantum.QBoolean Pushing;
    public Quantum.QBoolean Braking;
    public Quantum.QBoolean NextShuvit;
    public Quantum.QBoolean DeckReversed;
    /// <summary>
    /// Same pattern as the raccoon adapter: a fresh HeistRidePrototype and 32 converter calls in
    /// declaration order, one per field, with no derived values computed.
    /// </summary>
    public override Quantum.Prototypes.HeistRidePrototype Convert(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.HeistRidePrototype result = new Quantum.Prototypes.HeistRidePrototype();
      converter.Convert(this.Index, out result.Index);
      converter.Convert(this.Grinding, out result.Grinding);
      converter.Convert(this.Obstructed, out result.Obstructed);
      converter.Convert(this.RailIndex, out result.RailIndex);
      converter.Convert(this.RailDistance, out result.RailDistance);
      converter.Convert(this.RailDirection, out result.RailDirection);
      converter.Convert(this.RailCooldown, out result.RailCooldown);
      converter.Convert(this.GrindTime, out result.GrindTime);
      converter.Convert(this.GroundTangent, out result.GroundTangent);
      converter.Convert(this.Rider, out result.Rider);
      converter.Convert(this.Speed, out result.Speed);
      converter.Convert(this.Steering, out result.Steering);
      converter.Convert(this.PushPhase, out result.PushPhase);
      converter.Convert(this.Charge, out result.Charge);
      converter.Convert(this.AirTime, out result.AirTime);
      converter.Convert(this.TrickTime, out result.TrickTime);
      converter.Convert(this.TrickDuration, out result.TrickDuration);
      converter.Convert(this.Spin, out result.Spin);
      converter.Convert(this.Recovery, out result.Recovery);
      converter.Convert(this.MountTime, out result.MountTime);
      converter.Convert(this.ComboTimer, out result.ComboTimer);
      converter.Convert(this.Trick, out result.Trick);
      converter.Convert(this.TrickSequence, out result.TrickSequence);
      converter.Convert(this.LandingSequence, out result.LandingSequence);
      converter.Convert(this.LandingQuality, out result.LandingQuality);
      converter.Convert(this.Score, out result.Score);
      converter.Convert(this.Combo, out result.Combo);
      converter.Convert(this.Grounded, out result.Grounded);
      converter.Convert(this.Pushing, out result.Pushing);
      converter.Convert(this.Braking, out result.Braking);
      converter.Convert(this.NextShuvit, out result.NextShuvit);
      converter.Convert(this.DeckReversed, out result.DeckReversed);
      return result;
    }
  }
}
namespace Quantum.Prototypes.Unity {
  using System;
  using Quantum.Core;
  using Photon.Deterministic;

  /// <summary>
  /// Authoring mirror of HeistSurvivorPrototype with 36 fields: the first ten as FP, the next 21 as
  /// Int32, Reviving as the only entity reference and four QBoolean flags.
  /// </summary>
  [Serializable()]
  public unsafe class HeistSurvivorPrototype : Quantum.QuantumUnityPrototypeAdapter<Quantum.Prototypes.HeistSurvivorPrototype> {
    public FP Health;
    public FP HurtGrace;
    public FP RegenDelay;
    public FP Bleedout;
    public FP Revive;
    public FP Reload;
    public FP PurchaseCooldown;
    public FP PurchaseHold;
    public FP Equip;
    public FP VehicleReload;
    /// <summary>
    /// Weapon, HolsteredWeapon and PreviousWeapon are plain integers with no enum or range here, so
    /// any value is accepted and copied unchecked.
    /// </summary>
    public Int32 Weapon;
    public Int32 HolsteredWeapon;
    public Int32 HolsteredMagazine;
    public Int32 HolsteredReserve;
    public Int32 HolsteredUpgrade;
    public Int32 VehicleMagazine;
    public Int32 VehicleReserve;
    /// <summary>
    /// Points, Kills, Magazine, Reserve, Upgrade and Armor are independent integers; this class
    /// keeps none of them non-negative and does not limit Magazine by Reserve.
    /// </summary>
    public Int32 Points;
    public Int32 Kills;
    public Int32 Magazine;
    public Int32 Reserve;
    public Int32 Upgrade;
    public Int32 Armor;
    public Int32 DamageSequence;
    public Int32 RewardSequence;
    public Int32 LastReward;
    public Int32 Station;
    public Int32 WeaponPurchaseSequence;
    /// <summary>
    /// WeaponPurchaseFrame is a plain Int32 copied as authored; no frame number is read or compared
    /// in this class.
    /// </summary>
    public Int32 WeaponPurchaseFrame;
    public Int32 PreviousWeapon;
    public Int32 LastCheatRequest;
    public QuantumEntityPrototype Reviving;
    public Quantum.QBoolean Invincible;
    public Quantum.QBoolean Eliminated;
    public Quantum.QBoolean Interacting;
    public Quantum.QBoolean PurchaseLatched;
    /// <summary>
    /// Builds a new HeistSurvivorPrototype and fills it with 36 converter calls in declaration
    /// order; Reviving goes through the entity overload, all other fields through their numeric or
    /// QBoolean overloads.
    /// </summary>
    public override Quantum.Prototypes.HeistSurvivorPrototype Convert(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.HeistSurvivorPrototype result = new Quantum.Prototypes.HeistSurvivorPrototype();
      converter.Convert(this.Health, out result.Health);
      converter.Convert(this.HurtGrace, out result.HurtGrace);
      converter.Convert(this.RegenDelay, out result.RegenDelay);
      converter.Convert(this.Bleedout, out result.Bleedout);
      converter.Convert(this.Revive, out result.Revive);
      converter.Convert(this.Reload, out result.Reload);
      converter.Convert(this.PurchaseCooldown, out result.PurchaseCooldown);
      converter.Convert(this.PurchaseHold, out result.PurchaseHold);
      converter.Convert(this.Equip, out result.Equip);
      converter.Convert(this.VehicleReload, out result.VehicleReload);
      converter.Convert(this.Weapon, out result.Weapon);
      converter.Convert(this.HolsteredWeapon, out result.HolsteredWeapon);
      converter.Convert(this.HolsteredMagazine, out result.HolsteredMagazine);
      converter.Convert(this.HolsteredReserve, out result.HolsteredReserve);
      converter.Convert(this.HolsteredUpgrade, out result.HolsteredUpgrade);
      converter.Convert(this.VehicleMagazine, out result.VehicleMagazine);
      converter.Convert(this.VehicleReserve, out result.VehicleReserve);
      converter.Convert(this.Points, out result.Points);
      converter.Convert(this.Kills, out result.Kills);
      converter.Convert(this.Magazine, out result.Magazine);
      converter.Convert(this.Reserve, out result.Reserve);
      converter.Convert(this.Upgrade, out result.Upgrade);
      converter.Convert(this.Armor, out result.Armor);
      converter.Convert(this.DamageSequence, out result.DamageSequence);
      converter.Convert(this.RewardSequence, out result.RewardSequence);
      converter.Convert(this.LastReward, out result.LastReward);
      converter.Convert(this.Station, out result.Station);
      converter.Convert(this.WeaponPurchaseSequence, out result.WeaponPurchaseSequence);
      converter.Convert(this.WeaponPurchaseFrame, out result.WeaponPurchaseFrame);
      converter.Convert(this.PreviousWeapon, out result.PreviousWeapon);
      converter.Convert(this.LastCheatRequest, out result.LastCheatRequest);
      converter.Convert(this.Reviving, out result.Reviving);
      converter.Convert(this.Invincible, out result.Invincible);
      converter.Convert(this.Eliminated, out result.Eliminated);
      converter.Convert(this.Interacting, out result.Interacting);
      converter.Convert(this.PurchaseLatched, out result.PurchaseLatched);
      return result;
    }
  }
}
namespace Quantum.Prototypes.Unity {
  using System;
  using Quantum.Core;
  using Photon.Deterministic;

  /// <summary>
  /// Authoring mirror of HeistVehiclePrototype with 53 fields. These include an AssetRef to a
  /// HeistVehicleConfig asset, three entity references (DamageOwner, Driver, Gunner), three
  /// rotations marked as degrees and two six-element FP arrays.
  /// </summary>
  [Serializable()]
  public unsafe class HeistVehiclePrototype : Quantum.QuantumUnityPrototypeAdapter<Quantum.Prototypes.HeistVehiclePrototype> {
    /// <summary>
    /// The config is held as an AssetRef, a reference to the asset rather than the asset's data;
    /// the converter writes that reference into result.Config.
    /// </summary>
    public AssetRef<HeistVehicleConfig> Config;
    public FP Health;
    public FP DentFront;
    public FP DentRear;
    public FP DentLeft;
    public FP DentRight;
    public FP DentRoof;
    public Int32 DamageSequence;
    public Int32 DamageFrame;
    public Int32 WreckFrame;
    public Int32 ExplosionFrame;
    public FPVector3 ExplosionPosition;
    /// <summary>
    /// Marked as degrees like the other two rotation vectors in this class; the unit attribute only
    /// affects how the value is authored.
    /// </summary>
    [Quantum.UnitAttribute(Quantum.Units.Degrees)]
    public FPVector3 ExplosionRotation;
    public FPVector3 ExplosionVelocity;
    public QuantumEntityPrototype DamageOwner;
    public FP CrashCooldown;
    public FPVector3 CrashVelocity;
    public FPVector3 CrashAngularVelocity;
    public Int32 WeaponMode;
    public FP WeaponCooldown;
    public Int32 WeaponSequence;
    public FPVector3 WeaponAim;
    public FPVector3 WeaponAimPoint;
    public QuantumEntityPrototype Driver;
    public QuantumEntityPrototype Gunner;
    /// <summary>
    /// The GunnerTransfer fields repeat the shape of the Transfer fields further down (phase,
    /// sequence, elapsed time, point, rotation in degrees, door side) as a separate set, and
    /// Convert copies the two sets independently.
    /// </summary>
    public Int32 GunnerTransferPhase;
    public Int32 GunnerTransferSequence;
    public FP GunnerTransferElapsed;
    public FPVector3 GunnerTransferPoint;
    [Quantum.UnitAttribute(Quantum.Units.Degrees)]
    public FPVector3 GunnerTransferRotation;
    public Int32 GunnerDoorSide;
    public Int32 SpawnIndex;
    public FP Steering;
    public FP Throttle;
    public FP Brake;
    public FP Speed;
    public FP Slip;
    /// <summary>
    /// ArrayLength(6) declares a length of six for this array, and the initializer allocates
    /// exactly six zero FP entries to match; changing one without the other leaves the declared and
    /// allocated lengths out of step.
    /// </summary>
    [Quantum.ArrayLength(6)]
    public FP[] WheelRotation = new FP[6];
    public Quantum.QBoolean Handbraking;
    public Quantum.QBoolean HeadlightsOn;
    public Quantum.QBoolean WindowsOpen;
    public FP WindowOpenAmount;
    public Int32 TransferPhase;
    public Int32 TransferSequence;
    public FP TransferElapsed;
    public FPVector3 TransferPoint;
    [Quantum.UnitAttribute(Quantum.Units.Degrees)]
    public FPVector3 TransferRotation;
    public Int32 DoorSide;
    /// <summary>
    /// HeldDoorMask is copied as a whole Int32; this class reads none of its bits.
    /// </summary>
    public Int32 HeldDoorMask;
    public FP EntranceDoorAmount;
    public FP EntranceRampAmount;
    /// <summary>
    /// GroundedWheels is copied as authored; this class does not compare it with the six-entry
    /// Suspension array below.
    /// </summary>
    public Int32 GroundedWheels;
    /// <summary>
    /// Same fixed length of six as WheelRotation, with an initializer allocating six zero entries
    /// to match the attribute.
    /// </summary>
    [Quantum.ArrayLength(6)]
    public FP[] Suspension = new FP[6];
    /// <summary>
    /// Constructs a new HeistVehiclePrototype and fills it with 53 converter calls in declaration
    /// order. WheelRotation and Suspension are passed to the converter as whole arrays, and Config
    /// and the three entity references go through their own overloads.
    /// </summary>
    public override Quantum.Prototypes.HeistVehiclePrototype Convert(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.HeistVehiclePrototype result = new Quantum.Prototypes.HeistVehiclePrototype();
      converter.Convert(this.Config, out result.Config);
      converter.Convert(this.Health, out result.Health);
      converter.Convert(this.DentFront, out result.DentFront);
      converter.Convert(this.DentRear, out result.DentRear);
      converter.Convert(this.DentLeft, out result.DentLeft);
      converter.Convert(this.DentRight, out result.DentRight);
      converter.Convert(this.DentRoof, out result.DentRoof);
      converter.Convert(this.DamageSequence, out result.DamageSequence);
      converter.Convert(this.DamageFrame, out result.DamageFrame);
      converter.Convert(this.WreckFrame, out result.WreckFrame);
      converter.Convert(this.ExplosionFrame, out result.ExplosionFrame);
      converter.Convert(this.ExplosionPosition, out result.ExplosionPosition);
      converter.Convert(this.ExplosionRotation, out result.ExplosionRotation);
      converter.Convert(this.ExplosionVelocity, out result.ExplosionVelocity);
      converter.Convert(this.DamageOwner, out result.DamageOwner);
      converter.Convert(this.CrashCooldown, out result.CrashCooldown);
      converter.Convert(this.CrashVelocity, out result.CrashVelocity);
      converter.Convert(this.CrashAngularVelocity, out result.CrashAngularVelocity);
      converter.Convert(this.WeaponMode, out result.WeaponMode);
      converter.Convert(this.WeaponCooldown, out result.WeaponCooldown);
      converter.Convert(this.WeaponSequence, out result.WeaponSequence);
      converter.Convert(this.WeaponAim, out result.WeaponAim);
      converter.Convert(this.WeaponAimPoint, out result.WeaponAimPoint);
      converter.Convert(this.Driver, out result.Driver);
      converter.Convert(this.Gunner, out result.Gunner);
      converter.Convert(this.GunnerTransferPhase, out result.GunnerTransferPhase);
      converter.Convert(this.GunnerTransferSequence, out result.GunnerTransferSequence);
      converter.Convert(this.GunnerTransferElapsed, out result.GunnerTransferElapsed);
      converter.Convert(this.GunnerTransferPoint, out result.GunnerTransferPoint);
      converter.Convert(this.GunnerTransferRotation, out result.GunnerTransferRotation);
      converter.Convert(this.GunnerDoorSide, out result.GunnerDoorSide);
      converter.Convert(this.SpawnIndex, out result.SpawnIndex);
      converter.Convert(this.Steering, out result.Steering);
      converter.Convert(this.Throttle, out result.Throttle);
      converter.Convert(this.Brake, out result.Brake);
      converter.Convert(this.Speed, out result.Speed);
      converter.Convert(this.Slip, out result.Slip);
      converter.Convert(this.WheelRotation, out result.WheelRotation);
      converter.Convert(this.Handbraking, out result.Handbraking);
      converter.Convert(this.HeadlightsOn, out result.HeadlightsOn);
      converter.Convert(this.WindowsOpen, out result.WindowsOpen);
      converter.Convert(this.WindowOpenAmount, out result.WindowOpenAmount);
      converter.Convert(this.TransferPhase, out result.TransferPhase);
      converter.Convert(this.TransferSequence, out result.TransferSequence);
      converter.Convert(this.TransferElapsed, out result.TransferElapsed);
      converter.Convert(this.TransferPoint, out result.TransferPoint);
      converter.Convert(this.TransferRotation, out result.TransferRotation);
      converter.Convert(this.DoorSide, out result.DoorSide);
      converter.Convert(this.HeldDoorMask, out result.HeldDoorMask);
      converter.Convert(this.EntranceDoorAmount, out result.EntranceDoorAmount);
      converter.Convert(this.EntranceRampAmount, out result.EntranceRampAmount);
      converter.Convert(this.GroundedWheels, out result.GroundedWheels);
      converter.Convert(this.Suspension, out result.Suspension);
      return result;
    }
  }
}
namespace Quantum.Prototypes.Unity {
  using System;
  using Quantum.Core;
  using Photon.Deterministic;

  /// <summary>
  /// Smallest adapter: five fields, with Spawned as its only entity reference; Convert copies them
  /// in declaration order into a new HeistVehicleStationStatePrototype.
  /// </summary>
  [Serializable()]
  public unsafe class HeistVehicleStationStatePrototype : Quantum.QuantumUnityPrototypeAdapter<Quantum.Prototypes.HeistVehicleStationStatePrototype> {
    public Int32 Index;
    public Int32 Selection;
    public QuantumEntityPrototype Spawned;
    /// <summary>
    /// Selection and Feedback are plain integers and Cooldown a plain FP; no range is applied to
    /// any of them here.
    /// </summary>
    public Int32 Feedback;
    public FP Cooldown;
    public override Quantum.Prototypes.HeistVehicleStationStatePrototype Convert(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.HeistVehicleStationStatePrototype result = new Quantum.Prototypes.HeistVehicleStationStatePrototype();
      converter.Convert(this.Index, out result.Index);
      converter.Convert(this.Selection, out result.Selection);
      converter.Convert(this.Spawned, out result.Spawned);
      converter.Convert(this.Feedback, out result.Feedback);
      converter.Convert(this.Cooldown, out result.Cooldown);
      return result;
    }
  }
}
namespace Quantum.Prototypes.Unity {
  using System;
  using Quantum.Core;
  using Photon.Deterministic;

  /// <summary>
  /// Authoring mirror of HeistZombiePrototype with 24 fields: Int32 counters and codes, FP values
  /// such as Health, Speed, Clock, Repath, Stuck and Stagger, four FPVector3 values, one QBoolean
  /// and Target as the only entity reference.
  /// </summary>
  [Serializable()]
  public unsafe class HeistZombiePrototype : Quantum.QuantumUnityPrototypeAdapter<Quantum.Prototypes.HeistZombiePrototype> {
    public Int32 Variant;
    public Int32 Kind;
    public Int32 Serial;
    public Int32 State;
    public Int32 AttackSequence;
    public Int32 HitSequence;
    public Int32 StateFrame;
    public QuantumEntityPrototype Target;
    /// <summary>
    /// Health and MaximumHealth are independent FP fields; this class does not clamp one to the
    /// other, so a Health of 150 with a MaximumHealth of 100 reaches the simulation prototype as
    /// 150 and 100.
    /// </summary>
    public FP Health;
    public FP MaximumHealth;
    public FP Speed;
    public FP Clock;
    public FP Repath;
    public FP Stuck;
    public FP Stagger;
    public FPVector3 LastPosition;
    public Int32 VehicleImpactSequence;
    public Int32 VehicleImpactFrame;
    public FP VehicleImpactCooldown;
    /// <summary>
    /// The impact fields are copied one by one; this class computes no relation between ImpactSpeed
    /// and the length of ImpactVelocity.
    /// </summary>
    public Quantum.QBoolean ImpactOverHood;
    public FP ImpactSpeed;
    public FPVector3 ImpactOffset;
    public FPVector3 ImpactVelocity;
    public FPVector3 KnockbackVelocity;
    /// <summary>
    /// Builds a new HeistZombiePrototype with 24 converter calls in declaration order; Target goes
    /// through the entity overload and the rest through their numeric, vector or QBoolean
    /// overloads.
    /// </summary>
    public override Quantum.Prototypes.HeistZombiePrototype Convert(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.HeistZombiePrototype result = new Quantum.Prototypes.HeistZombiePrototype();
      converter.Convert(this.Variant, out result.Variant);
      converter.Convert(this.Kind, out result.Kind);
      converter.Convert(this.Serial, out result.Serial);
      converter.Convert(this.State, out result.State);
      converter.Convert(this.AttackSequence, out result.AttackSequence);
      converter.Convert(this.HitSequence, out result.HitSequence);
      converter.Convert(this.StateFrame, out result.StateFrame);
      converter.Convert(this.Target, out result.Target);
      converter.Convert(this.Health, out result.Health);
      converter.Convert(this.MaximumHealth, out result.MaximumHealth);
      converter.Convert(this.Speed, out result.Speed);
      converter.Convert(this.Clock, out result.Clock);
      converter.Convert(this.Repath, out result.Repath);
      converter.Convert(this.Stuck, out result.Stuck);
      converter.Convert(this.Stagger, out result.Stagger);
      converter.Convert(this.LastPosition, out result.LastPosition);
      converter.Convert(this.VehicleImpactSequence, out result.VehicleImpactSequence);
      converter.Convert(this.VehicleImpactFrame, out result.VehicleImpactFrame);
      converter.Convert(this.VehicleImpactCooldown, out result.VehicleImpactCooldown);
      converter.Convert(this.ImpactOverHood, out result.ImpactOverHood);
      converter.Convert(this.ImpactSpeed, out result.ImpactSpeed);
      converter.Convert(this.ImpactOffset, out result.ImpactOffset);
      converter.Convert(this.ImpactVelocity, out result.ImpactVelocity);
      converter.Convert(this.KnockbackVelocity, out result.KnockbackVelocity);
      return result;
    }
  }
}
