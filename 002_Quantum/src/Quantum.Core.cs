/*
 * Value-type game components with fixed binary layouts. Every field sits at an explicit byte
 * offset, SIZE gives the total bytes and ALIGNMENT is 8. The offsets largely group fields by width
 * rather than by declaration order: 4-byte Int32 and QBoolean fields first, then 8-byte refs and
 * FP values, then 24-byte FPVector3 values. Each GetHashCode starts from its own seed and folds
 * every field as hash*31 + field hash, in declaration order, wrapping on overflow. As a result,
 * reordering the declarations changes hash values even when the offsets stay the same. HeistHorde
 * is a singleton component, and the others are ordinary components.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using FramePrinter;
  /// <summary>
  /// One FP in 8 bytes. The hash is 15271*31 + the hash of Remaining, that is 473401 plus that
  /// hash, wrapping if it overflows.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistAmmoDrop : Quantum.IComponent {
    public const Int32 SIZE = 8;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public FP Remaining;
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 15271;
        hash = hash * 31 + Remaining.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// 104 bytes in total. The three Int32 fields occupy 0..11 and bytes 12..15 are unused. The asset
  /// reference, two entity refs and two FP values take 8-byte slots from 16 to 55. Position and
  /// Velocity take 24 bytes each, from 56 to 103.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistBullet : Quantum.IComponent {
    public const Int32 SIZE = 104;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(24)]
    public EntityRef Owner;
    [FieldOffset(32)]
    public EntityRef Vehicle;
    [FieldOffset(16)]
    public AssetRef<HeistVehicleConfig> VehicleConfig;
    [FieldOffset(0)]
    public Int32 Mode;
    [FieldOffset(8)]
    public Int32 Weapon;
    [FieldOffset(40)]
    public FP DamageScale;
    [FieldOffset(56)]
    public FPVector3 Position;
    [FieldOffset(80)]
    public FPVector3 Velocity;
    [FieldOffset(48)]
    public FP Remaining;
    [FieldOffset(4)]
    public Int32 ShotSequence;
    /// <summary>
    /// Ten fields are folded in declaration order, starting with Owner. Mode sits at offset 0 but
    /// enters the hash fourth.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        // 1279*31 = 39649 before Owner's hash is added.
        var hash = 1279;
        hash = hash * 31 + Owner.GetHashCode();
        hash = hash * 31 + Vehicle.GetHashCode();
        hash = hash * 31 + VehicleConfig.GetHashCode();
        hash = hash * 31 + Mode.GetHashCode();
        hash = hash * 31 + Weapon.GetHashCode();
        hash = hash * 31 + DamageScale.GetHashCode();
        hash = hash * 31 + Position.GetHashCode();
        hash = hash * 31 + Velocity.GetHashCode();
        hash = hash * 31 + Remaining.GetHashCode();
        hash = hash * 31 + ShotSequence.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Index sits at 0, four FP values fill the 32-byte buffer at 8..39, and Yaw takes 40..47, giving
  /// SIZE 48.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct HeistCamera : Quantum.IComponent {
    public const Int32 SIZE = 48;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Index;
    [FieldOffset(40)]
    public FP Yaw;
    /// <summary>
    /// The buffer is declared as raw bytes, and the FixedArray attribute records that it holds 4 FP
    /// values of 8 bytes each (4*8 = 32).
    /// </summary>
    [FixedArray(typeof(FP), 4)]
    [FieldOffset(8)]
    private fixed Byte _Exposure_[32];
    public unsafe FixedArray<FP> Exposure {
      get {
        // The buffer pointer is wrapped with the arguments 8 and 4, which match the FP width and
        // slot count above. Elements are read and written through Exposure rather than as raw
        // bytes.
        fixed (byte* p = _Exposure_) { return new FixedArray<FP>(p, 8, 4); }
      }
    }
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 8219;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Yaw.GetHashCode();
        // The four Exposure elements are folded in as a single array hash, after Index and Yaw.
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(Exposure);
        return hash;
      }
    }
  }
  /// <summary>
  /// DefinitionId sits at 0 and bytes 4..7 are unused, so Health starts at 8, on an 8-byte
  /// boundary.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistContent : Quantum.IComponent {
    public const Int32 SIZE = 16;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 DefinitionId;
    [FieldOffset(8)]
    public FP Health;
    /// <summary>
    /// Only the two declared fields are hashed; the unused bytes 4..7 do not take part.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 5303;
        hash = hash * 31 + DefinitionId.GetHashCode();
        hash = hash * 31 + Health.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Index, Blocked and Locked take 4 bytes each, at 0, 4 and 8. Bytes 12..15 are unused, so the
  /// four FP values start at 16 and end at SIZE 48.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistDoor : Quantum.IComponent {
    public const Int32 SIZE = 48;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Index;
    [FieldOffset(16)]
    public FP Angle;
    [FieldOffset(40)]
    public FP Target;
    [FieldOffset(24)]
    public FP AngularVelocity;
    [FieldOffset(32)]
    public FP Hold;
    [FieldOffset(8)]
    public QBoolean Locked;
    [FieldOffset(4)]
    public QBoolean Blocked;
    /// <summary>
    /// Seven fields in declaration order, starting with Index. Blocked enters last even though it
    /// sits at offset 4.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 3797;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Angle.GetHashCode();
        hash = hash * 31 + Target.GetHashCode();
        hash = hash * 31 + AngularVelocity.GetHashCode();
        hash = hash * 31 + Hold.GetHashCode();
        hash = hash * 31 + Locked.GetHashCode();
        hash = hash * 31 + Blocked.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Singleton component. Twelve Int32 fields fill 0..47, and the two FP clocks take 48..63.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistHorde : Quantum.IComponentSingleton {
    public const Int32 SIZE = 64;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(40)]
    public Int32 Wave;
    [FieldOffset(20)]
    public Int32 Phase;
    [FieldOffset(28)]
    public Int32 ToSpawn;
    [FieldOffset(0)]
    public Int32 Alive;
    [FieldOffset(8)]
    public Int32 Kills;
    [FieldOffset(24)]
    public Int32 Serial;
    [FieldOffset(44)]
    public Int32 WaveStartFrame;
    [FieldOffset(48)]
    public FP Clock;
    [FieldOffset(56)]
    public FP SpawnClock;
    [FieldOffset(16)]
    public Int32 OpenRegions;
    [FieldOffset(36)]
    public Int32 UnlockedRoutes;
    [FieldOffset(32)]
    public Int32 UnlockSequence;
    [FieldOffset(12)]
    public Int32 LastUnlock;
    [FieldOffset(4)]
    public Int32 CompletedGateRequirements;
    /// <summary>
    /// Fourteen fields in declaration order. Alive is stored at offset 0 but enters the hash
    /// fourth.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 10163;
        hash = hash * 31 + Wave.GetHashCode();
        hash = hash * 31 + Phase.GetHashCode();
        hash = hash * 31 + ToSpawn.GetHashCode();
        hash = hash * 31 + Alive.GetHashCode();
        hash = hash * 31 + Kills.GetHashCode();
        hash = hash * 31 + Serial.GetHashCode();
        hash = hash * 31 + WaveStartFrame.GetHashCode();
        hash = hash * 31 + Clock.GetHashCode();
        hash = hash * 31 + SpawnClock.GetHashCode();
        hash = hash * 31 + OpenRegions.GetHashCode();
        hash = hash * 31 + UnlockedRoutes.GetHashCode();
        hash = hash * 31 + UnlockSequence.GetHashCode();
        hash = hash * 31 + LastUnlock.GetHashCode();
        hash = hash * 31 + CompletedGateRequirements.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Index sits at 0 and Carrier at 8, with 4 unused bytes between them.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistLoot : Quantum.IComponent {
    public const Int32 SIZE = 16;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Index;
    [FieldOffset(8)]
    public EntityRef Carrier;
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 11197;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Carrier.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// Three Int32 and two QBoolean fields fill 0..19, and bytes 20..23 are unused. Hit, ComboGrace
  /// and Elapsed then take 8-byte slots from 24 to 47, and Facing spans 48..71, ending at SIZE 72.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistMeleeState : Quantum.IComponent {
    public const Int32 SIZE = 72;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(12)]
    public QBoolean Active;
    [FieldOffset(16)]
    public QBoolean Buffered;
    [FieldOffset(0)]
    public Int32 Sequence;
    [FieldOffset(8)]
    public Int32 Variant;
    [FieldOffset(4)]
    public Int32 StartFrame;
    [FieldOffset(40)]
    public FP Elapsed;
    [FieldOffset(32)]
    public FP ComboGrace;
    [FieldOffset(48)]
    public FPVector3 Facing;
    [FieldOffset(24)]
    public EntityRef Hit;
    /// <summary>
    /// Nine fields in declaration order. Active enters first, although Sequence sits at offset 0.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        var hash = 1637;
        hash = hash * 31 + Active.GetHashCode();
        hash = hash * 31 + Buffered.GetHashCode();
        hash = hash * 31 + Sequence.GetHashCode();
        hash = hash * 31 + Variant.GetHashCode();
        hash = hash * 31 + StartFrame.GetHashCode();
        hash = hash * 31 + Elapsed.GetHashCode();
        hash = hash * 31 + ComboGrace.GetHashCode();
        hash = hash * 31 + Facing.GetHashCode();
        hash = hash * 31 + Hit.GetHashCode();
        return hash;
      }
    }
  }
  /// <summary>
  /// 560 bytes in total. Five Int32 fields, a PlayerRef and seven QBooleans fill 0..51, and bytes
  /// 52..55 are unused. Five EntityRefs take 56..95 and 33 FP values take 96..359. Seven FPVector3
  /// values take 360..527, and the FPQuaternion fills 528..559. Within each width group the offsets
  /// follow alphabetical field names, for example AirSpeed at 96 and WallBias at 352. A new field
  /// needs an offset that overlaps none of these ranges and lies within SIZE.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistRaccoon : Quantum.IComponent {
    public const Int32 SIZE = 560;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(20)]
    public PlayerRef Player;
    [FieldOffset(72)]
    public EntityRef Ride;
    [FieldOffset(56)]
    public EntityRef CarriedItem;
    [FieldOffset(64)]
    public EntityRef Focus;
    [FieldOffset(88)]
    public EntityRef Vehicle;
    [FieldOffset(80)]
    public EntityRef SupportVehicle;
    [FieldOffset(456)]
    public FPVector3 SupportPosition;
    [FieldOffset(528)]
    public FPQuaternion SupportRotation;
    [FieldOffset(504)]
    public FPVector3 Velocity;
    [FieldOffset(408)]
    public FPVector3 Direction;
    [FieldOffset(480)]
    public FPVector3 SurfaceVelocity;
    [FieldOffset(344)]
    public FP VerticalSpeed;
    [FieldOffset(104)]
    public FP AngularVelocity;
    [FieldOffset(336)]
    public FP TurnRate;
    [FieldOffset(328)]
    public FP TurnIntent;
    [FieldOffset(152)]
    public FP Braking;
    [FieldOffset(12)]
    public Int32 Motion;
    [FieldOffset(16)]
    public Int32 MotionVariant;
    [FieldOffset(272)]
    public FP MotionTime;
    [FieldOffset(248)]
    public FP MotionDuration;
    [FieldOffset(256)]
    public FP MotionSpeed;
    [FieldOffset(280)]
    public FP MotionYaw;
    [FieldOffset(264)]
    public FP MotionStartYaw;
    [FieldOffset(168)]
    public FP GaitPhase;
    [FieldOffset(232)]
    public FP LastGrounded;
    [FieldOffset(200)]
    public FP JumpRequested;
    [FieldOffset(240)]
    public FP LastJump;
    [FieldOffset(296)]
    public FP Preparation;
    [FieldOffset(304)]
    public FP PreparationDuration;
    [FieldOffset(192)]
    public FP JumpHeight;
    [FieldOffset(184)]
    public FP JumpBoost;
    [FieldOffset(312)]
    public FP Recovery;
    [FieldOffset(96)]
    public FP AirSpeed;
    [FieldOffset(224)]
    public FP LandingSpeed;
    [FieldOffset(216)]
    public FP LandingApproach;
    [FieldOffset(208)]
    public FP JumpTravel;
    [FieldOffset(160)]
    public FP Crouch;
    [FieldOffset(288)]
    public FP Narrowness;
    [FieldOffset(352)]
    public FP WallBias;
    [FieldOffset(320)]
    public FP StepHeight;
    [FieldOffset(144)]
    public FP BodyOffset;
    [FieldOffset(432)]
    public FPVector3 SupportNormal;
    [FieldOffset(176)]
    public FP Height;
    [FieldOffset(48)]
    public QBoolean Sneaking;
    [FieldOffset(36)]
    public QBoolean Moving;
    [FieldOffset(40)]
    public QBoolean Pivoting;
    [FieldOffset(44)]
    public QBoolean Preparing;
    [FieldOffset(28)]
    public QBoolean Caught;
    [FieldOffset(4)]
    public Int32 JumpSequence;
    [FieldOffset(0)]
    public Int32 AnticipationSequence;
    [FieldOffset(8)]
    public Int32 LandingSequence;
    [FieldOffset(32)]
    public QBoolean HasPlan;
    [FieldOffset(24)]
    public QBoolean Assisting;
    [FieldOffset(384)]
    public FPVector3 AssistStart;
    [FieldOffset(360)]
    public FPVector3 AssistEnd;
    [FieldOffset(128)]
    public FP AssistLift;
    [FieldOffset(120)]
    public FP AssistDuration;
    [FieldOffset(136)]
    public FP AssistTime;
    [FieldOffset(112)]
    public FP AssistBlocked;
    /// <summary>
    /// All 59 declared fields are folded once each, in declaration order. A new field affects the
    /// hash only if it is added to this chain.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked { 
        // 16573*31 = 513763 before Player's hash is added.
        var hash = 16573;
        hash = hash * 31 + Player.GetHashCode();
        hash = hash * 31 + Ride.GetHashCode();
        hash = hash * 31 + CarriedItem.GetHashCode();
        hash = hash * 31 + Focus.GetHashCode();
        hash = hash * 31 + Vehicle.GetHashCode();
        hash = hash * 31 + SupportVehicle.GetHashCode();
        hash = hash * 31 + SupportPosition.GetHashCode();
        hash = hash * 31 + SupportRotation.GetHashCode();
        hash = hash * 31 + Velocity.GetHashCode();
        hash = hash * 31 + Direction.GetHashCode();
        hash = hash * 31 + SurfaceVelocity.GetHashCode();
        hash = hash * 31 + VerticalSpeed.GetHashCode();
        hash = hash * 31 + AngularVelocity.GetHashCode();
        hash = hash * 31 + TurnRate.GetHashCode();
        hash = hash * 31 + TurnIntent.GetHashCode();
        hash = hash * 31 + Braking.GetHashCode();
        hash = hash * 31 + Motion.GetHashCode();
        hash = hash * 31 + MotionVariant.GetHashCode();
        hash = hash * 31 + MotionTime.GetHashCode();
        hash = hash * 31 + MotionDuration.GetHashCode();
        hash = hash * 31 + MotionSpeed.GetHashCode();
        hash = hash * 31 + MotionYaw.GetHashCode();
        hash = hash * 31 + MotionStartYaw.GetHashCode();
        hash = hash * 31 + GaitPhase.GetHashCode();
        hash = hash * 31 + LastGrounded.GetHashCode();
        hash = hash * 31 + JumpRequested.GetHashCode();
        hash = hash * 31 + LastJump.GetHashCode();
        hash = hash * 31 + Preparation.GetHashCode();
        hash = hash * 31 + PreparationDuration.GetHashCode();
        hash = hash * 31 + JumpHeight.GetHashCode();
        hash = hash * 31 + JumpBoost.GetHashCode();
        hash = hash * 31 + Recovery.GetHashCode();
        hash = hash * 31 + AirSpeed.GetHashCode();
        hash = hash * 31 + LandingSpeed.GetHashCode();
        hash = hash * 31 + LandingApproach.GetHashCode();
        hash = hash * 31 + JumpTravel.GetHashCode();
        hash = hash * 31 + Crouch.GetHashCode();
        hash = hash * 31 + Narrowness.GetHashCode();
        hash = hash * 31 + WallBias.GetHashCode();
        hash = hash * 31 + StepHeight.GetHashCode();
        hash = hash * 31 + BodyOffset.GetHashCode();
        hash = hash * 31 + SupportNormal.GetHashCode();
        hash = hash * 31 + Height.GetHashCode();
        hash = hash * 31 + Sneaking.GetHashCode();
        hash = hash * 31 + Moving.GetHashCode();
        hash = hash * 31 + Pivoting.GetHashCode();
        hash = hash * 31 + Preparing.GetHashCode();
        hash = hash * 31 + Caught.GetHashCode();
        hash = hash * 31 + JumpSequence.GetHashCode();
        hash = hash * 31 + AnticipationSequence.GetHashCode();
        hash = hash * 31 + LandingSequence.GetHashCode();
        hash = hash * 31 + HasPlan.GetHashCode();
        hash = hash * 31 + Assisting.GetHashCode();
        hash = hash * 31 + AssistStart.GetHashCode();
        hash = hash * 31 + AssistEnd.GetHashCode();
        hash = hash * 31 + AssistLift.GetHashCode();
        hash = hash * 31 + AssistDuration.GetHashCode();
        hash = hash * 31 + AssistTime.GetHashCode();
        hash = hash * 31 + AssistBlocked.GetHashCode();
        return hash;
      }
    }
  }
}
