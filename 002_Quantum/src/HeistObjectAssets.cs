/*
 * Serializable records for the heist world asset: attack motion paths, spawn regions, unlock
 * routes, navigation zones, route barriers and supply points, with field initializers as defaults.
 */
using Photon.Deterministic;

namespace Quantum {
  [System.Serializable]
  public class HeistZombieAttackMotion {
    /// <summary>
    /// Ordered path points read by Sample; starts empty.
    /// </summary>
    public FPVector3[] Travel = System.Array.Empty<FPVector3>();

    /// <summary>
    /// Spreads progress, clamped to 0..1, evenly across Travel. With 5 points, 0.6 gives position
    /// 2.4, so it lerps from Travel[2] toward Travel[3] by 0.4. Progress 1 returns the last point.
    /// </summary>
    public FPVector3 Sample(FP progress) {
      FP position = FPMath.Clamp01(progress) * (Travel.Length - 1);
      int index = FPMath.FloorToInt(position);
      return index >= Travel.Length - 1 ? Travel[Travel.Length - 1] : FPVector3.Lerp(Travel[index], Travel[index + 1], position - index);
    }
  }

  [System.Serializable]
  public class HeistSpawnRegion {
    public string Name;
    public int Mask;
    public int First;
    public int Count;
    public FP MinimumDistance = 8;
  }

  [System.Serializable]
  public class HeistUnlockRoute {
    public string Name;
    public int RequiredFlags;
    public bool PlacedGate;
    public int Price = 1000;
    public int RequiredRegions = 1;
    public int OpensRegions = 2;
    public string LockedHint = "Special requirement needed";
    public int NavigationRegion = -1;
  }

  [System.Serializable]
  public class HeistNavigationZone {
    public int Routes;
    public int[] Neighbors = System.Array.Empty<int>();
  }

  [System.Serializable]
  public class HeistRouteBarrierDefinition {
    public int Route;
    public int Layer;
    public FPVector3 Position;
    public FPVector3 Center;
    public FPVector3 Extents;
    public FPVector3 OpenOffset;
    public FPQuaternion Rotation;
    public bool Retract;
    public HeistGateOpening OpeningDirection;
    public FP OpenSeconds = 2;
  }

  [System.Serializable]
  public class HeistSupplyDefinition {
    public FPVector3 Position;
    public FPVector3 FocusCenter;
    public FPVector3 FocusExtents;
    public FPQuaternion FocusRotation = FPQuaternion.Identity;
    public HeistSupplyKind Kind;
    public int Weapon;
    public int Route;
    public int RequiredRegions = 1;
    public FP Range = HeistMath.F(2500);
  }
}
