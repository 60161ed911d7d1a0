/*
 * Holds per-vehicle tuning for the chassis, wheels, engine, steering, hull damage, turret and
 * boarding, and derives boarding geometry from it. The boarding helpers share one ranking: a
 * walkable interior uses DriverAccessPoint, an authored step path of at least six points comes
 * next, and a scaled side offset is the fallback. Steps picks the point list for a side, and
 * StepPoint and CabClimbPoint turn a progress value clamped to 0..1 into a position along it.
 * CabClimbPoint also reads the entering transfer duration from HeistVehicles, so its timing
 * follows that duration and TransferTimeScale.
 */
using Photon.Deterministic;
using UnityEngine;
using static Quantum.HeistMath;

namespace Quantum {
public class HeistVehicleConfig : AssetObject {
  [Tooltip("Apply the authored center after body creation. Disabled uses Quantum's collider centroid.")]
  public bool OverrideCenterOfMass;
  [Tooltip("The seated driver toggles headlights with F. Their state stays with this vehicle; disabled retains automatic occupied lighting.")]
  public bool SwitchableHeadlights;
  [System.Serializable]
  public struct CabinBox { public FPVector3 Center, Extents, Euler; }
  [HeaderAttribute("Hull damage")]
  public HeistVehicleDamageTuning Damage = new HeistVehicleDamageTuning();
  [HeaderAttribute("Roof turret")]
  [Tooltip("Vehicle-local mount geometry and both projectile modes. Enable only on a vehicle with a bound roof turret view. Save and rebake after changing gameplay values.")]
  public HeistVehicleArmament Armament = new HeistVehicleArmament();
  [HeaderAttribute("Chassis")]
  [Tooltip("Mass in kilograms. Edit outside Play Mode, then use Bake Active Co-op Level. Each vehicle has its own config asset.")]
  public FP Mass = 1250;
  [Tooltip("Collision half-size in metres, relative to the vehicle root. Geometry must match the vehicle art.")]
  public FPVector3 BodyExtents = new FPVector3(F(1020),F(560),F(2750));
  public FPVector3 BodyCenter = new FPVector3(0,F(800),F(130));
  public FPVector3 CenterOfMass = new FPVector3(0,F(460),F(150));
  [Tooltip("Rotational inertia multiplier. Keep positive; the buses use 0.15 to retain fixed-point rotation response.")]
  public FP InertiaScale = 1;
  [HeaderAttribute("Wheels and suspension")]
  [Tooltip("Wheel mount positions in local metres: front axle first, then rear axle pairs, left then right.")]
  public FPVector3[] Wheels = { new FPVector3(-F(893),F(630),F(1922)),new FPVector3(F(893),F(630),F(1922)),new FPVector3(-F(893),F(680),-F(1355)),new FPVector3(F(893),F(680),-F(1355)) };
  public FP FrontWheelRadius = F(355), RearWheelRadius = F(406), SuspensionLength = F(430), Spring = 30000, Damper = 3500, AntiRoll = 4500;
  [HeaderAttribute("Engine and brakes")]
  [Tooltip("Drive force in newtons. Increase for stronger acceleration; mass and tire grip also affect acceleration.")]
  public FP EngineForce = 10500;
  [Tooltip("Braking force in newtons.")]
  public FP BrakeForce = 19000, RollingResistance = 260;
  [Tooltip("Forward engine cutoff in metres / second; drive force tapers near this speed. Multiply by 3.6 for km/h (34 m/s = 122.4 km/h).")]
  public FP TopSpeed = 34;
  [Tooltip("Reverse engine cutoff in metres / second; drive force tapers near this speed.")]
  public FP ReverseSpeed = 9, AeroDrag = F(450), Downforce = 8;
  [HeaderAttribute("Steering and grip")]
  [Tooltip("Steering angle in degrees at low speed.")]
  public FP LowSpeedSteer = 42;
  [Tooltip("Steering angle in degrees at 24 m/s and above (86.4 km/h).")]
  public FP HighSpeedSteer = 13;
  [Tooltip("Steering response in degrees / second.")]
  public FP SteerRate = 200, TireGrip = F(1800), CornerStiffness = 12, RearGrip = F(1060), HandbrakeGrip = F(300);
  [HeaderAttribute("Boarding and cabin")]
  [Tooltip("Maximum entry distance in metres.")]
  public FP EntryRange = F(1900);
  [Tooltip("Maximum speed in metres / second at which entry/exit is allowed.")]
  public FP ExitMaxSpeed = F(1800);
  public FPVector3 Seat = new FPVector3(-F(420),F(750),F(100));
  public bool HasWindows = true, WalkableInterior;
  /// <summary>
  /// Bit mask read by CanEnter: 1 allows boarding from negative sides and 2 from non-negative
  /// sides, so 3 allows both and 0 allows neither.
  /// </summary>
  public int EntrySides = 3;
  public FPVector3 BoardingOffset, Entrance, DriverAccessPoint;
  public FP TransferTimeScale = 1;
  public FPVector3 BoardingScale = FPVector3.One;
  public CabinBox[] CabinCollision = new CabinBox[0];
  public CabinBox EntranceBlocker, EntranceRampStowed;
  /// <summary>
  /// RampBox indexes CabinCollision with this value, so it must be a valid index before RampBox is
  /// called.
  /// </summary>
  public int EntranceRampIndex = -1;
  public FPVector3[] BoardingSteps = new FPVector3[0], LeftBoardingSteps = new FPVector3[0];
  public FP WheelRadius(int wheel) => wheel < 2 ? FrontWheelRadius : RearWheelRadius;
  /// <summary>
  /// Blends each part of the box from EntranceRampStowed toward the ramp's CabinCollision entry:
  /// extension 0 gives the stowed box and 1 gives the deployed one.
  /// </summary>
  public CabinBox RampBox(FP extension) {
    CabinBox e = CabinCollision[EntranceRampIndex];
    return new CabinBox { Center = FPVector3.Lerp(EntranceRampStowed.Center, e.Center, extension), Extents = FPVector3.Lerp(EntranceRampStowed.Extents, e.Extents, extension), Euler = FPVector3.Lerp(EntranceRampStowed.Euler, e.Euler, extension) };
  }
  /// <summary>
  /// Six points are the minimum because CabHopEnd reads index 4 and CabClimbPoint reads indices 0
  /// to 3.
  /// </summary>
  public bool UsesSteps => BoardingSteps != null && BoardingSteps.Length >= 6;
  /// <summary>
  /// Negative sides use the left path only when it has at least six points. Otherwise both sides
  /// share BoardingSteps.
  /// </summary>
  public FPVector3[] Steps(int side) => side < 0 && LeftBoardingSteps != null && LeftBoardingSteps.Length >= 6 ? LeftBoardingSteps : BoardingSteps;
  /// <summary>
  /// Example: with EntrySides 2, side -1 tests bit 1 and is refused, while side 1 tests bit 2 and
  /// is allowed.
  /// </summary>
  public bool CanEnter(int side) => (EntrySides & (side < 0 ? 1 : 2)) != 0;
  public FPVector3 BoardingPoint(FPVector3 p) => new FPVector3(p.X * BoardingScale.X, p.Y * BoardingScale.Y, p.Z * BoardingScale.Z) + BoardingOffset;
  /// <summary>
  /// The side value scales the fallback X offset, so its sign puts the point on the left or right
  /// of the hull.
  /// </summary>
  public FPVector3 EntryPoint(int side) => WalkableInterior ? DriverAccessPoint : UsesSteps ? Steps(side)[0] + FPVector3.Up * F(350) : BoardingPoint(new FPVector3(side * F(1350),F(350),F(100)));
  public FPVector3 ExitPoint(int side) => WalkableInterior ? DriverAccessPoint : UsesSteps ? Steps(side)[0] + FPVector3.Right * (side * F(450)) : BoardingPoint(new FPVector3(side * F(1750),F(900),0));
  /// <summary>
  /// Maps progress over the segments between points. With six points and progress 1, scaled is 5
  /// and i is capped at 4, so the lerp of s[4] to s[5] by 1 returns the last point instead of
  /// reading past the array.
  /// </summary>
  public FPVector3 StepPoint(FP progress, int side) { FPVector3[] s = Steps(side); FP scaled = FPMath.Clamp01(progress) * (s.Length - 1); int i = System.Math.Min(scaled.AsInt, s.Length - 2); return FPVector3.Lerp(s[i],s[i + 1],scaled - i); }
  /// <summary>
  /// Progress at which the cab hop ends. The added term is divided by the transfer duration times
  /// TransferTimeScale, so a longer transfer ends the hop earlier in normalized progress, and a
  /// higher s[4] pushes it later.
  /// </summary>
  public FP CabHopEnd(int side) => F(260) + (F(300) + Steps(side)[4].Y * F(100)) / (HeistVehicles.TransferDurationFor(side,HeistVehicles.Entering) * TransferTimeScale);
  /// <summary>
  /// Runs through phases in order: walk from outside to s[0], pause there, arc up to s[2], settle
  /// to a grip point just below s[2], move to s[3] by progress F(700), then slide into the seat.
  /// </summary>
  public FPVector3 CabClimbPoint(FP progress, int side, FPVector3 outside, FPVector3 seat) {
    FPVector3[] s = Steps(side); FP p = FPMath.Clamp01(progress);
    if (p < F(160)) return FPVector3.Lerp(outside,s[0],HeistVehicles.WalkTravel(p / F(160)));
    if (p < F(260)) return s[0];
    FP end = CabHopEnd(side);
    // Height is 4q(1-q) times lift. At q 0.5 the factor is exactly 1, so the arc peaks at the full
    // lift and returns to zero at both ends.
    if (p < end) { FP q = (p - F(260)) / (end - F(260)); FP lift = FPMath.Max(F(120),(s[2].Y-s[0].Y)*F(340)); return FPVector3.Lerp(s[0],s[2],q) + FPVector3.Up*(4*q*(1-q)*lift); }
    FP final = end + F(45); FPVector3 grip = s[2] - FPVector3.Up*F(35);
    if (p < final) return FPVector3.Lerp(s[2],grip,HeistMath.Smooth((p-end)/F(45)));
    if (p < F(700)) return FPVector3.Lerp(grip,s[3],HeistMath.Smooth((p-final)/(F(700)-final)));
    return FPVector3.Lerp(s[3],seat,HeistMath.Smooth((p-F(700))/F(300)));
  }
}
[System.Serializable]
public class HeistVehicleDamageTuning {
  /// <summary>
  /// The health fractions are multiplied by MaximumHealth where used, so a fraction keeps its
  /// meaning when MaximumHealth is retuned.
  /// </summary>
  public FP MaximumHealth = 900, CrashMinimumSpeed = 5, CrashDamageScale = 3, CrashCooldown = F(450), SmokeHealthFraction = F(550), FireHealthFraction = F(200), BurnFractionPerSecond = F(10), WreckBurnSeconds = 20;
  public FP ExplosionRadius = 7, ExplosionDamage = 350, ExplosionImpulse = 2400;
}
}
