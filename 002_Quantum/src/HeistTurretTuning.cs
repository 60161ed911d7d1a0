/*
 * Serializable turret tuning that extends HeistProjectileTuning with defaults for yaw limits,
 * mounting, barrel layout and a per-player bullet limit.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Physics2D = Quantum.Physics2D;
  using Physics3D = Quantum.Physics3D;
#pragma warning disable 0109
  [System.Serializable]
public sealed class HeistTurretTuning : HeistProjectileTuning {
    public FP YawLimit = 45;
    public FP CombatHoldDuration = HeistMath.F(350);
    /// <summary>
    /// Skateboard mounts get their own yaw limit and offset, separate from YawLimit.
    /// </summary>
    public FP SkateboardYawLimit = 180;
    public FPVector3 SkateboardMountOffset = new FPVector3(0, HeistMath.F(660), HeistMath.F(30));
    public FP MountHeight = HeistMath.F(677);
    public FP MountBack = -HeistMath.F(95) / 4;
    public FP BarrelLength = HeistMath.F(300);
    public FP BarrelSeparation = HeistMath.F(225) / 4;
    public int MaximumBulletsPerPlayer = 24;
  }
}
