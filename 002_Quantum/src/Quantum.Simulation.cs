/*
 * Declares the component structs and event classes that a Photon Quantum deterministic simulation
 * stores and raises. Their fields use FP fixed-point values, QBoolean and EntityRef. Every
 * component struct pins each field to an explicit byte offset, publishes its total SIZE and
 * ALIGNMENT, and overrides GetHashCode to fold every field into one Int32, from its own seed and
 * in declaration order. Memory order differs from declaration order: 4-byte Int32 and QBoolean
 * fields come first, then 8-byte FP, EntityRef and AssetRef values, then vectors and quaternions.
 * Offsets, SIZE and the hash lines therefore have to be edited together. The two event classes
 * carry payload fields, a fixed ID that their public constructor repeats to EventBase, and a Game
 * accessor typed as QuantumGame.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// LayoutKind.Explicit makes the runtime place fields only by their FieldOffset values, ignoring
  /// declaration order, so two fields given overlapping offsets would share the same bytes.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe struct HeistRide : Quantum.IComponent {
    /// <summary>
    /// SIZE must equal where the last field in memory ends: GroundTangent starts at 192 and an
    /// FPVector3 holds three 8-byte FP values, so 192 + 24 = 216.
    /// </summary>
    public const Int32 SIZE = 216;
    /// <summary>
    /// Matches the widest scalar here, an 8-byte FP or EntityRef, each of which sits at a multiple
    /// of 8 between 64 and 192.
    /// </summary>
    public const Int32 ALIGNMENT = 8;
    /// <summary>
    /// The Int32 fields fill offsets 0 to 31 and the QBooleans 32 to 59, all in steps of 4, leaving
    /// bytes 60 to 63 as padding so Rider at 64 stays 8-byte aligned.
    /// </summary>
    [FieldOffset(4)]
    public Int32 Index;
    [FieldOffset(40)]
    public QBoolean Grinding;
    [FieldOffset(52)]
    public QBoolean Obstructed;
    [FieldOffset(16)]
    public Int32 RailIndex;
    [FieldOffset(136)]
    public FP RailDistance;
    [FieldOffset(128)]
    public FP RailDirection;
    [FieldOffset(120)]
    public FP RailCooldown;
    [FieldOffset(96)]
    public FP GrindTime;
    [FieldOffset(192)]
    public FPVector3 GroundTangent;
    /// <summary>
    /// Rider opens the 8-byte region, and the fifteen FP fields follow at 72 through 184 in steps
    /// of 8, before the single vector at 192.
    /// </summary>
    [FieldOffset(64)]
    public EntityRef Rider;
    [FieldOffset(152)]
    public FP Speed;
    [FieldOffset(168)]
    public FP Steering;
    [FieldOffset(112)]
    public FP PushPhase;
    [FieldOffset(80)]
    public FP Charge;
    [FieldOffset(72)]
    public FP AirTime;
    [FieldOffset(184)]
    public FP TrickTime;
    [FieldOffset(176)]
    public FP TrickDuration;
    [FieldOffset(160)]
    public FP Spin;
    [FieldOffset(144)]
    public FP Recovery;
    [FieldOffset(104)]
    public FP MountTime;
    [FieldOffset(88)]
    public FP ComboTimer;
    [FieldOffset(24)]
    public Int32 Trick;
    [FieldOffset(28)]
    public Int32 TrickSequence;
    [FieldOffset(12)]
    public Int32 LandingSequence;
    [FieldOffset(8)]
    public Int32 LandingQuality;
    [FieldOffset(20)]
    public Int32 Score;
    [FieldOffset(0)]
    public Int32 Combo;
    [FieldOffset(44)]
    public QBoolean Grounded;
    [FieldOffset(56)]
    public QBoolean Pushing;
    [FieldOffset(32)]
    public QBoolean Braking;
    [FieldOffset(48)]
    public QBoolean NextShuvit;
    [FieldOffset(36)]
    public QBoolean DeckReversed;
    /// <summary>
    /// Each step computes hash * 31 + field hash in declaration order rather than offset order, so
    /// reordering these lines changes the result for identical data. unchecked makes the
    /// multiplications wrap on overflow instead of throwing in a checked build.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        // The seed differs from the seeds of every other struct and event in this file.
        var hash = 10193;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Grinding.GetHashCode();
        hash = hash * 31 + Obstructed.GetHashCode();
        hash = hash * 31 + RailIndex.GetHashCode();
        hash = hash * 31 + RailDistance.GetHashCode();
        hash = hash * 31 + RailDirection.GetHashCode();
        hash = hash * 31 + RailCooldown.GetHashCode();
        hash = hash * 31 + GrindTime.GetHashCode();
        hash = hash * 31 + GroundTangent.GetHashCode();
        hash = hash * 31 + Rider.GetHashCode();
        hash = hash * 31 + Speed.GetHashCode();
        hash = hash * 31 + Steering.GetHashCode();
        hash = hash * 31 + PushPhase.GetHashCode();
        hash = hash * 31 + Charge.GetHashCode();
        hash = hash * 31 + AirTime.GetHashCode();
        hash = hash * 31 + TrickTime.GetHashCode();
        hash = hash * 31 + TrickDuration.GetHashCode();
        hash = hash * 31 + Spin.GetHashCode();
        hash = hash * 31 + Recovery.GetHashCode();
        hash = hash * 31 + MountTime.GetHashCode();
        hash = hash * 31 + ComboTimer.GetHashCode();
        hash = hash * 31 + Trick.GetHashCode();
        hash = hash * 31 + TrickSequence.GetHashCode();
        hash = hash * 31 + LandingSequence.GetHashCode();
        hash = hash * 31 + LandingQuality.GetHashCode();
        hash = hash * 31 + Score.GetHashCode();
        hash = hash * 31 + Combo.GetHashCode();
        hash = hash * 31 + Grounded.GetHashCode();
        hash = hash * 31 + Pushing.GetHashCode();
        hash = hash * 31 + Braking.GetHashCode();
        hash = hash * 31 + NextShuvit.GetHashCode();
        hash = hash * 31 + DeckReversed.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Index takes bytes 0 to 3 and bytes 4 to 7 are padding, so the 8-byte Progress lands on offset
  /// 8 and the struct ends at 16.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe struct HeistRouteBarrier : Quantum.IComponent {
    public const Int32 SIZE = 16;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Index;
    [FieldOffset(8)]
    public FP Progress;
    public override Int32 GetHashCode() {
      unchecked { 
        // Worked example, with Index = 3, since an Int32 hashes to its own value: 2251 * 31 + 3 =
        // 69784, then 69784 * 31 + Progress's hash = 2163304 + Progress's hash.
        var hash = 2251;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Progress.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Twenty-one Int32 fields fill offsets 0 to 83 and four QBooleans fill 84 to 99. Bytes 100 to
  /// 103 are padding, Reviving sits at 104, and ten FP fields run from 112 to 191, which matches
  /// SIZE 192.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe struct HeistSurvivor : Quantum.IComponent {
    public const Int32 SIZE = 192;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(128)]
    public FP Health;
    [FieldOffset(136)]
    public FP HurtGrace;
    [FieldOffset(160)]
    public FP RegenDelay;
    [FieldOffset(112)]
    public FP Bleedout;
    [FieldOffset(176)]
    public FP Revive;
    [FieldOffset(168)]
    public FP Reload;
    [FieldOffset(144)]
    public FP PurchaseCooldown;
    [FieldOffset(152)]
    public FP PurchaseHold;
    [FieldOffset(120)]
    public FP Equip;
    [FieldOffset(184)]
    public FP VehicleReload;
    [FieldOffset(72)]
    public Int32 Weapon;
    [FieldOffset(20)]
    public Int32 HolsteredWeapon;
    [FieldOffset(8)]
    public Int32 HolsteredMagazine;
    [FieldOffset(12)]
    public Int32 HolsteredReserve;
    [FieldOffset(16)]
    public Int32 HolsteredUpgrade;
    [FieldOffset(64)]
    public Int32 VehicleMagazine;
    [FieldOffset(68)]
    public Int32 VehicleReserve;
    [FieldOffset(40)]
    public Int32 Points;
    [FieldOffset(24)]
    public Int32 Kills;
    [FieldOffset(36)]
    public Int32 Magazine;
    [FieldOffset(48)]
    public Int32 Reserve;
    [FieldOffset(60)]
    public Int32 Upgrade;
    [FieldOffset(0)]
    public Int32 Armor;
    [FieldOffset(4)]
    public Int32 DamageSequence;
    [FieldOffset(52)]
    public Int32 RewardSequence;
    [FieldOffset(32)]
    public Int32 LastReward;
    [FieldOffset(56)]
    public Int32 Station;
    [FieldOffset(80)]
    public Int32 WeaponPurchaseSequence;
    [FieldOffset(76)]
    public Int32 WeaponPurchaseFrame;
    [FieldOffset(44)]
    public Int32 PreviousWeapon;
    [FieldOffset(28)]
    public Int32 LastCheatRequest;
    /// <summary>
    /// Reviving is the only EntityRef here; the four padding bytes before it keep its offset a
    /// multiple of 8.
    /// </summary>
    [FieldOffset(104)]
    public EntityRef Reviving;
    [FieldOffset(92)]
    public QBoolean Invincible;
    [FieldOffset(84)]
    public QBoolean Eliminated;
    [FieldOffset(88)]
    public QBoolean Interacting;
    [FieldOffset(96)]
    public QBoolean PurchaseLatched;
    /// <summary>
    /// Every field takes part in the fold, so a field added to the struct without a matching line
    /// here would not affect the hash.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 4423;
        hash = hash * 31 + Health.GetHashCode();
        hash = hash * 31 + HurtGrace.GetHashCode();
        hash = hash * 31 + RegenDelay.GetHashCode();
        hash = hash * 31 + Bleedout.GetHashCode();
        hash = hash * 31 + Revive.GetHashCode();
        hash = hash * 31 + Reload.GetHashCode();
        hash = hash * 31 + PurchaseCooldown.GetHashCode();
        hash = hash * 31 + PurchaseHold.GetHashCode();
        hash = hash * 31 + Equip.GetHashCode();
        hash = hash * 31 + VehicleReload.GetHashCode();
        hash = hash * 31 + Weapon.GetHashCode();
        hash = hash * 31 + HolsteredWeapon.GetHashCode();
        hash = hash * 31 + HolsteredMagazine.GetHashCode();
        hash = hash * 31 + HolsteredReserve.GetHashCode();
        hash = hash * 31 + HolsteredUpgrade.GetHashCode();
        hash = hash * 31 + VehicleMagazine.GetHashCode();
        hash = hash * 31 + VehicleReserve.GetHashCode();
        hash = hash * 31 + Points.GetHashCode();
        hash = hash * 31 + Kills.GetHashCode();
        hash = hash * 31 + Magazine.GetHashCode();
        hash = hash * 31 + Reserve.GetHashCode();
        hash = hash * 31 + Upgrade.GetHashCode();
        hash = hash * 31 + Armor.GetHashCode();
        hash = hash * 31 + DamageSequence.GetHashCode();
        hash = hash * 31 + RewardSequence.GetHashCode();
        hash = hash * 31 + LastReward.GetHashCode();
        hash = hash * 31 + Station.GetHashCode();
        hash = hash * 31 + WeaponPurchaseSequence.GetHashCode();
        hash = hash * 31 + WeaponPurchaseFrame.GetHashCode();
        hash = hash * 31 + PreviousWeapon.GetHashCode();
        hash = hash * 31 + LastCheatRequest.GetHashCode();
        hash = hash * 31 + Reviving.GetHashCode();
        hash = hash * 31 + Invincible.GetHashCode();
        hash = hash * 31 + Eliminated.GetHashCode();
        hash = hash * 31 + Interacting.GetHashCode();
        hash = hash * 31 + PurchaseLatched.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// ShotSequence and the two QBooleans take bytes 0 to 11 and bytes 12 to 15 are padding. The FP
  /// pair sits at 16 and 24, and the two 24-byte FPVector3 fields at 32 and 56 end at 80, which is
  /// SIZE.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe struct HeistTurret : Quantum.IComponent {
    public const Int32 SIZE = 80;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(32)]
    public FPVector3 AimDirection;
    [FieldOffset(56)]
    public FPVector3 AimPoint;
    [FieldOffset(24)]
    public FP Cooldown;
    [FieldOffset(16)]
    public FP CombatHold;
    [FieldOffset(0)]
    public Int32 ShotSequence;
    [FieldOffset(8)]
    public QBoolean FlashlightRequested;
    [FieldOffset(4)]
    public QBoolean FlashlightActive;
    /// <summary>
    /// Folds in declaration order, so AimDirection enters first even though ShotSequence is first
    /// in memory.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 2137;
        hash = hash * 31 + AimDirection.GetHashCode();
        hash = hash * 31 + AimPoint.GetHashCode();
        hash = hash * 31 + Cooldown.GetHashCode();
        hash = hash * 31 + CombatHold.GetHashCode();
        hash = hash * 31 + ShotSequence.GetHashCode();
        hash = hash * 31 + FlashlightRequested.GetHashCode();
        hash = hash * 31 + FlashlightActive.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Int32 and QBoolean fields occupy 0 to 71, Config and the three EntityRefs 72 to 103, and the
  /// FP fields plus the Suspension block 104 to 287. Next come WheelRotation at 288 to 335,
  /// WindowOpenAmount at 336, eight FPVector3 fields from 344 to 535, and three FPQuaternion fields
  /// from 536 to 631, giving SIZE 632.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe struct HeistVehicle : Quantum.IComponent {
    public const Int32 SIZE = 632;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(72)]
    public AssetRef<HeistVehicleConfig> Config;
    [FieldOffset(184)]
    public FP Health;
    [FieldOffset(120)]
    public FP DentFront;
    [FieldOffset(136)]
    public FP DentRear;
    [FieldOffset(128)]
    public FP DentLeft;
    [FieldOffset(144)]
    public FP DentRight;
    [FieldOffset(152)]
    public FP DentRoof;
    [FieldOffset(4)]
    public Int32 DamageSequence;
    [FieldOffset(0)]
    public Int32 DamageFrame;
    [FieldOffset(56)]
    public Int32 WreckFrame;
    [FieldOffset(12)]
    public Int32 ExplosionFrame;
    [FieldOffset(392)]
    public FPVector3 ExplosionPosition;
    /// <summary>
    /// An FPQuaternion holds four FP values, 32 bytes, so the three quaternions sit 32 apart at
    /// 536, 568 and 600.
    /// </summary>
    [FieldOffset(536)]
    public FPQuaternion ExplosionRotation;
    [FieldOffset(416)]
    public FPVector3 ExplosionVelocity;
    [FieldOffset(80)]
    public EntityRef DamageOwner;
    [FieldOffset(112)]
    public FP CrashCooldown;
    [FieldOffset(368)]
    public FPVector3 CrashVelocity;
    [FieldOffset(344)]
    public FPVector3 CrashAngularVelocity;
    [FieldOffset(48)]
    public Int32 WeaponMode;
    [FieldOffset(280)]
    public FP WeaponCooldown;
    [FieldOffset(52)]
    public Int32 WeaponSequence;
    [FieldOffset(488)]
    public FPVector3 WeaponAim;
    [FieldOffset(512)]
    public FPVector3 WeaponAimPoint;
    [FieldOffset(88)]
    public EntityRef Driver;
    [FieldOffset(96)]
    public EntityRef Gunner;
    [FieldOffset(24)]
    public Int32 GunnerTransferPhase;
    [FieldOffset(28)]
    public Int32 GunnerTransferSequence;
    [FieldOffset(176)]
    public FP GunnerTransferElapsed;
    [FieldOffset(440)]
    public FPVector3 GunnerTransferPoint;
    [FieldOffset(568)]
    public FPQuaternion GunnerTransferRotation;
    [FieldOffset(20)]
    public Int32 GunnerDoorSide;
    [FieldOffset(36)]
    public Int32 SpawnIndex;
    [FieldOffset(208)]
    public FP Steering;
    [FieldOffset(264)]
    public FP Throttle;
    [FieldOffset(104)]
    public FP Brake;
    [FieldOffset(200)]
    public FP Speed;
    [FieldOffset(192)]
    public FP Slip;
    /// <summary>
    /// Six FP values are stored inline as 48 raw bytes (6 × 8). The attribute records their element
    /// type and count, FP and 6, and the private buffer is reached through the WheelRotation
    /// property.
    /// </summary>
    [FieldOffset(288)]
    [FramePrinter.FixedArrayAttribute(typeof(FP), 6)]
    fixed Byte _WheelRotation_[48];
    [FieldOffset(60)]
    public QBoolean Handbraking;
    [FieldOffset(64)]
    public QBoolean HeadlightsOn;
    [FieldOffset(68)]
    public QBoolean WindowsOpen;
    [FieldOffset(336)]
    public FP WindowOpenAmount;
    [FieldOffset(40)]
    public Int32 TransferPhase;
    [FieldOffset(44)]
    public Int32 TransferSequence;
    [FieldOffset(272)]
    public FP TransferElapsed;
    [FieldOffset(464)]
    public FPVector3 TransferPoint;
    [FieldOffset(600)]
    public FPQuaternion TransferRotation;
    [FieldOffset(8)]
    public Int32 DoorSide;
    [FieldOffset(32)]
    public Int32 HeldDoorMask;
    [FieldOffset(160)]
    public FP EntranceDoorAmount;
    [FieldOffset(168)]
    public FP EntranceRampAmount;
    [FieldOffset(16)]
    public Int32 GroundedWheels;
    /// <summary>
    /// Same inline layout as WheelRotation, but placed inside the FP region between Steering at 208
    /// and Throttle at 264, since 216 + 48 = 264.
    /// </summary>
    [FieldOffset(216)]
    [FramePrinter.FixedArrayAttribute(typeof(FP), 6)]
    fixed Byte _Suspension_[48];
    /// <summary>
    /// Pins the inline buffer and wraps its address in a FixedArray&lt;FP&gt; with 8 and 6, which
    /// match the FP size and the element count of the 48-byte buffer.
    /// </summary>
    public FixedArray<FP> WheelRotation {
      get {
        fixed (byte* p = _WheelRotation_) { return new FixedArray<FP>(p, 8, 6); }
      }
    }
    /// <summary>
    /// Same view over the Suspension bytes; the 8 and 6 must stay in step with the buffer length
    /// and its FixedArrayAttribute.
    /// </summary>
    public FixedArray<FP> Suspension {
      get {
        fixed (byte* p = _Suspension_) { return new FixedArray<FP>(p, 8, 6); }
      }
    }
    /// <summary>
    /// Starts from 1759 and folds the scalar fields one by one. The two fixed arrays each enter as
    /// a single term from HashCodeUtils.GetArrayHashCode, at their declaration positions.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 1759;
        hash = hash * 31 + Config.GetHashCode();
        hash = hash * 31 + Health.GetHashCode();
        hash = hash * 31 + DentFront.GetHashCode();
        hash = hash * 31 + DentRear.GetHashCode();
        hash = hash * 31 + DentLeft.GetHashCode();
        hash = hash * 31 + DentRight.GetHashCode();
        hash = hash * 31 + DentRoof.GetHashCode();
        hash = hash * 31 + DamageSequence.GetHashCode();
        hash = hash * 31 + DamageFrame.GetHashCode();
        hash = hash * 31 + WreckFrame.GetHashCode();
        hash = hash * 31 + ExplosionFrame.GetHashCode();
        hash = hash * 31 + ExplosionPosition.GetHashCode();
        hash = hash * 31 + ExplosionRotation.GetHashCode();
        hash = hash * 31 + ExplosionVelocity.GetHashCode();
        hash = hash * 31 + DamageOwner.GetHashCode();
        hash = hash * 31 + CrashCooldown.GetHashCode();
        hash = hash * 31 + CrashVelocity.GetHashCode();
        hash = hash * 31 + CrashAngularVelocity.GetHashCode();
        hash = hash * 31 + WeaponMode.GetHashCode();
        hash = hash * 31 + WeaponCooldown.GetHashCode();
        hash = hash * 31 + WeaponSequence.GetHashCode();
        hash = hash * 31 + WeaponAim.GetHashCode();
        hash = hash * 31 + WeaponAimPoint.GetHashCode();
        hash = hash * 31 + Driver.GetHashCode();
        hash = hash * 31 + Gunner.GetHashCode();
        hash = hash * 31 + GunnerTransferPhase.GetHashCode();
        hash = hash * 31 + GunnerTransferSequence.GetHashCode();
        hash = hash * 31 + GunnerTransferElapsed.GetHashCode();
        hash = hash * 31 + GunnerTransferPoint.GetHashCode();
        hash = hash * 31 + GunnerTransferRotation.GetHashCode();
        hash = hash * 31 + GunnerDoorSide.GetHashCode();
        hash = hash * 31 + SpawnIndex.GetHashCode();
        hash = hash * 31 + Steering.GetHashCode();
        hash = hash * 31 + Throttle.GetHashCode();
        hash = hash * 31 + Brake.GetHashCode();
        hash = hash * 31 + Speed.GetHashCode();
        hash = hash * 31 + Slip.GetHashCode();
        // The property's result goes into a local first because C# cannot pass a property value by
        // ref.
        var wheelRotation = WheelRotation;
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(ref wheelRotation, 0);
        hash = hash * 31 + Handbraking.GetHashCode();
        hash = hash * 31 + HeadlightsOn.GetHashCode();
        hash = hash * 31 + WindowsOpen.GetHashCode();
        hash = hash * 31 + WindowOpenAmount.GetHashCode();
        hash = hash * 31 + TransferPhase.GetHashCode();
        hash = hash * 31 + TransferSequence.GetHashCode();
        hash = hash * 31 + TransferElapsed.GetHashCode();
        hash = hash * 31 + TransferPoint.GetHashCode();
        hash = hash * 31 + TransferRotation.GetHashCode();
        hash = hash * 31 + DoorSide.GetHashCode();
        hash = hash * 31 + HeldDoorMask.GetHashCode();
        hash = hash * 31 + EntranceDoorAmount.GetHashCode();
        hash = hash * 31 + EntranceRampAmount.GetHashCode();
        hash = hash * 31 + GroundedWheels.GetHashCode();
        var suspension = Suspension;
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(ref suspension, 0);
        return hash;
      }
    }
  }
  /// <summary>
  /// Feedback and Index fill bytes 0 to 7 and Selection 8 to 11. Bytes 12 to 15 pad Spawned to
  /// offset 16, and Cooldown at 24 ends the struct at 32.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe struct HeistVehicleStationState : Quantum.IComponent {
    public const Int32 SIZE = 32;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(4)]
    public Int32 Index;
    [FieldOffset(8)]
    public Int32 Selection;
    [FieldOffset(16)]
    public EntityRef Spawned;
    [FieldOffset(0)]
    public Int32 Feedback;
    [FieldOffset(24)]
    public FP Cooldown;
    /// <summary>
    /// Folds Index before Feedback, following declaration order, although Feedback comes first in
    /// memory.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 21481;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Selection.GetHashCode();
        hash = hash * 31 + Spawned.GetHashCode();
        hash = hash * 31 + Feedback.GetHashCode();
        hash = hash * 31 + Cooldown.GetHashCode();
        return hash;
      }
    }
  }
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe partial struct HeistZombie : Quantum.IComponent {
    /// <summary>
    /// Nine Int32 fields and the QBoolean fill bytes 0 to 39 and Target sits at 40. Nine FP fields
    /// run from 48 to 119, and the four FPVector3 fields at 120, 144, 168 and 192 end at 216, which
    /// is SIZE.
    /// </summary>
    public const Int32 SIZE = 216;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(24)]
    public Int32 Variant;
    [FieldOffset(8)]
    public Int32 Kind;
    [FieldOffset(12)]
    public Int32 Serial;
    [FieldOffset(16)]
    public Int32 State;
    [FieldOffset(0)]
    public Int32 AttackSequence;
    [FieldOffset(4)]
    public Int32 HitSequence;
    [FieldOffset(20)]
    public Int32 StateFrame;
    [FieldOffset(40)]
    public EntityRef Target;
    [FieldOffset(56)]
    public FP Health;
    [FieldOffset(72)]
    public FP MaximumHealth;
    [FieldOffset(88)]
    public FP Speed;
    [FieldOffset(48)]
    public FP Clock;
    [FieldOffset(80)]
    public FP Repath;
    [FieldOffset(104)]
    public FP Stuck;
    [FieldOffset(96)]
    public FP Stagger;
    [FieldOffset(192)]
    public FPVector3 LastPosition;
    [FieldOffset(32)]
    public Int32 VehicleImpactSequence;
    [FieldOffset(28)]
    public Int32 VehicleImpactFrame;
    [FieldOffset(112)]
    public FP VehicleImpactCooldown;
    [FieldOffset(36)]
    public QBoolean ImpactOverHood;
    [FieldOffset(64)]
    public FP ImpactSpeed;
    [FieldOffset(120)]
    public FPVector3 ImpactOffset;
    [FieldOffset(144)]
    public FPVector3 ImpactVelocity;
    [FieldOffset(168)]
    public FPVector3 KnockbackVelocity;
    /// <summary>
    /// Starts from 12583 and follows declaration order, so LastPosition enters after Stagger and
    /// before the impact fields even though it is last in memory.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 12583;
        hash = hash * 31 + Variant.GetHashCode();
        hash = hash * 31 + Kind.GetHashCode();
        hash = hash * 31 + Serial.GetHashCode();
        hash = hash * 31 + State.GetHashCode();
        hash = hash * 31 + AttackSequence.GetHashCode();
        hash = hash * 31 + HitSequence.GetHashCode();
        hash = hash * 31 + StateFrame.GetHashCode();
        hash = hash * 31 + Target.GetHashCode();
        hash = hash * 31 + Health.GetHashCode();
        hash = hash * 31 + MaximumHealth.GetHashCode();
        hash = hash * 31 + Speed.GetHashCode();
        hash = hash * 31 + Clock.GetHashCode();
        hash = hash * 31 + Repath.GetHashCode();
        hash = hash * 31 + Stuck.GetHashCode();
        hash = hash * 31 + Stagger.GetHashCode();
        hash = hash * 31 + LastPosition.GetHashCode();
        hash = hash * 31 + VehicleImpactSequence.GetHashCode();
        hash = hash * 31 + VehicleImpactFrame.GetHashCode();
        hash = hash * 31 + VehicleImpactCooldown.GetHashCode();
        hash = hash * 31 + ImpactOverHood.GetHashCode();
        hash = hash * 31 + ImpactSpeed.GetHashCode();
        hash = hash * 31 + ImpactOffset.GetHashCode();
        hash = hash * 31 + ImpactVelocity.GetHashCode();
        hash = hash * 31 + KnockbackVelocity.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// The single 8-byte AssetRef at offset 0 is the whole struct, so SIZE and ALIGNMENT are both 8.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  public unsafe struct KCCProcessorLink : Quantum.IComponent {
    public const Int32 SIZE = 8;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public AssetRef<KCCProcessor> Processor;
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 13411;
        // Worked form: the result is 13411 * 31 + Processor's hash, that is 415741 plus that hash,
        // wrapping if it overflows.
        hash = hash * 31 + Processor.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// ID 1 equals the literal id that the public constructor passes to EventBase, so the constant
  /// and the constructor must change together.
  /// </summary>
  public class EventHeistFlashlightEnabled : Quantum.EventBase {
    public const Int32 ID = 1;
    public EntityRef Owner;
    /// <summary>
    /// Lets a derived class supply its own id and flags instead of the fixed 1 and
    /// Server|Client|Synced.
    /// </summary>
    protected EventHeistFlashlightEnabled(int id, EventFlags flags) : 
        base(id, flags)
    {
    }
    /// <summary>
    /// The three EventFlags values are combined with bitwise OR into one flags argument.
    /// </summary>
    public EventHeistFlashlightEnabled() : 
        base(1, EventFlags.Server|EventFlags.Client|EventFlags.Synced)
    {
    }
    /// <summary>
    /// Hides EventBase.Game with a QuantumGame-typed property. The getter is a plain cast, so it
    /// throws InvalidCastException when the base holds another game type, and it yields null when
    /// the base value is null.
    /// </summary>
    public new QuantumGame Game {
      get {
        return (QuantumGame)base.Game;
      }
      set {
        base.Game = value;
      }
    }
    /// <summary>
    /// Owner is the only payload field, so the result is 41 * 31 + Owner's hash, which is 1271 plus
    /// that hash.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 41;
        hash = hash * 31 + Owner.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// ID 2 must stay equal to the literal 2 in the public constructor below, in the same way ID 1
  /// does for EventHeistFlashlightEnabled.
  /// </summary>
  public class EventHeistGunFired : Quantum.EventBase {
    public const Int32 ID = 2;
    public EntityRef Owner;
    public EntityRef Vehicle;
    public QBoolean Heavy;
    public FPVector3 Position;
    public FPVector3 Direction;
    public Int32 Sequence;
    public Int32 Weapon;
    /// <summary>
    /// Lets a derived class choose a different id and flags while reusing this payload.
    /// </summary>
    protected EventHeistGunFired(int id, EventFlags flags) : 
        base(id, flags)
    {
    }
    public EventHeistGunFired() : 
        base(2, EventFlags.Server|EventFlags.Client|EventFlags.Synced)
    {
    }
    /// <summary>
    /// Same typed cast over EventBase.Game as in EventHeistFlashlightEnabled, with the same
    /// exception on a mismatched type.
    /// </summary>
    public new QuantumGame Game {
      get {
        return (QuantumGame)base.Game;
      }
      set {
        base.Game = value;
      }
    }
    /// <summary>
    /// Seeded with 43 and folding all seven payload fields in declaration order, so the first step
    /// gives 43 * 31 + Owner's hash = 1333 + Owner's hash, which then takes six more
    /// multiply-and-add steps.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 43;
        hash = hash * 31 + Owner.GetHashCode();
        hash = hash * 31 + Vehicle.GetHashCode();
        hash = hash * 31 + Heavy.GetHashCode();
        hash = hash * 31 + Position.GetHashCode();
        hash = hash * 31 + Direction.GetHashCode();
        hash = hash * 31 + Sequence.GetHashCode();
        hash = hash * 31 + Weapon.GetHashCode();
        return hash;
      }
    }
  }
}
