/*
 * Holds fire tuning for a vehicle's two weapons: mode 1 selects Heavy and any other mode the
 * machine gun. MuzzleOffset alternates barrels by shot sequence, and Interval floors the fire
 * rate.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;

  [Serializable] public class HeistProjectileTuning {
    public FP ShotInterval = HeistMath.F(125);
    public FP Speed = 32, Gravity = HeistMath.F(100);
    public FP Radius = HeistMath.F(18), Lifetime = HeistMath.F(2500), Impulse = HeistMath.F(1600), Damage = 10;
    public FP AimRange = 80;
    /// <summary>
    /// Splash values default to zero, which the machine gun keeps.
    /// </summary>
    public FP SplashRadius, SplashDamage, SplashImpulse;
  }

  [Serializable] public sealed class HeistVehicleArmament {
    public bool Enabled;

    public FPVector3 Pivot = new FPVector3(0, HeistMath.F(1830), -HeistMath.F(300));
    public FP BarrelLength = HeistMath.F(1160), BarrelHalfSpacing = HeistMath.F(480);
    public FP MinimumElevation = -10, MaximumElevation = 65;
    public HeistProjectileTuning MachineGun = new HeistProjectileTuning { ShotInterval = HeistMath.F(90), Speed = 70, Lifetime = HeistMath.F(2200), Radius = HeistMath.F(25), Damage = 15, Impulse = 3, AimRange = 150 };
    public HeistProjectileTuning Heavy = new HeistProjectileTuning { ShotInterval = FP._0_50, Speed = 52, Lifetime = 4, Radius = HeistMath.F(110), Damage = 100, Impulse = 12, AimRange = 180, SplashRadius = 3, SplashDamage = 70, SplashImpulse = 18 };

    public FPVector3 MuzzleOffset(int sequence, int mode) {
      // Odd sequences fire from the -X barrel and even sequences from the +X barrel.
      int side = ((sequence - 1) & 1) == 0 ? -1 : 1;
      // Machine-gun X also shifts ±0.06 every two shots, so sequences 1 to 4 give -0.54, 0.42,
      // -0.42 and 0.54. Heavy shots sit 0.065 up and 0.06 further forward.
      return new FPVector3(side * BarrelHalfSpacing + (mode == 0 ? (((sequence - 1) & 2) == 0 ? -HeistMath.F(60) : HeistMath.F(60)) : 0),
        mode == 1 ? HeistMath.F(65) : -HeistMath.F(100), BarrelLength + (mode == 1 ? HeistMath.F(60) : 0));
    }

    public HeistProjectileTuning Projectile(int mode) => mode == 1 ? Heavy : MachineGun;
    /// <summary>
    /// Intervals never drop below 0.5 s for Heavy or 0.06 s for the machine gun.
    /// </summary>
    public FP Interval(int mode) => mode == 1 ? FPMath.Max(FP._0_50, Heavy.ShotInterval) : FPMath.Max(HeistMath.F(60), MachineGun.ShotInterval);
  }
}
