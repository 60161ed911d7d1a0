// Stand-in for Quantum's Unity-side assets and helpers: QuantumUnityDB, map data, session config asset, Photon server settings, FP/Unity conversions.
using Photon.Deterministic;
using Photon.Realtime;
using UnityEngine;

namespace Quantum {
  /// <summary>Looks assets up in the same process-wide database the frames read.</summary>
  public static class QuantumUnityDB {
    public static T GetGlobalAsset<T>(AssetRef<T> assetRef) where T : AssetObject => assetRef.IsValid ? AssetDB.Find<T>(assetRef.Id) : null;
  }

  /// <summary>The scene's link to its map asset.</summary>
  public class QuantumMapData : MonoBehaviour {
    public AssetRef<Map> Asset;
  }

  public class QuantumDeterministicSessionConfigAsset : ScriptableObject {
    public DeterministicSessionConfig Config = new DeterministicSessionConfig();
  }

  public class PhotonServerSettings : ScriptableObject {
    public AppSettings AppSettings = new AppSettings();
  }

  public static class FPMathUtils {
    public static Vector3 ToUnityVector3(this FPVector3 value) => new Vector3(value.X.AsFloat, value.Y.AsFloat, value.Z.AsFloat);
    public static Quaternion ToUnityQuaternion(this FPQuaternion value) => new Quaternion(value.X.AsFloat, value.Y.AsFloat, value.Z.AsFloat, value.W.AsFloat);
    public static FPVector3 ToFPVector3(this Vector3 value) => new FPVector3(FP.FromFloat_UNSAFE(value.x), FP.FromFloat_UNSAFE(value.y), FP.FromFloat_UNSAFE(value.z));
  }
}
