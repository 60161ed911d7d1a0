// Stand-in for Cinemachine 3 (Unity.Cinemachine): settings are public fields mutated in place. The brain's update
// places each camera on its follow target (third-person rig or follow offset, without damping, blending or obstacle
// avoidance), then gives the output camera the pose and lens of the highest-priority live camera.
using UnityEngine;

namespace Unity.Cinemachine {
  public struct LensSettings {
    public enum OverrideModes { None, Orthographic, Perspective, Physical }
    public float FieldOfView, OrthographicSize, NearClipPlane, FarClipPlane;
    public OverrideModes ModeOverride;
    public static LensSettings Default => new LensSettings { FieldOfView = 40f, OrthographicSize = 10f, NearClipPlane = .1f, FarClipPlane = 5000f };
  }

  public struct CinemachineBlendDefinition {
    public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }
    public Styles Style;
    public float Time;
    public CinemachineBlendDefinition(Styles style, float time) { Style = style; Time = time; }
  }

  public abstract class CinemachineVirtualCameraBase : MonoBehaviour {
    public enum StandbyUpdateMode { Never, Always, RoundRobin }
    public int Priority;
    public StandbyUpdateMode StandbyUpdate = StandbyUpdateMode.RoundRobin;
    public bool PreviousStateIsValid { get; set; }
    public virtual Transform Follow { get; set; }
    public virtual Transform LookAt { get; set; }
    internal abstract void UpdateCameraState();
  }

  public class CinemachineCamera : CinemachineVirtualCameraBase {
    public LensSettings Lens = LensSettings.Default;
    internal override void UpdateCameraState() {
      var body = GetComponent<CinemachineComponentBase>();
      if (body != null && body.enabled && Follow != null) body.PlaceCamera(this, Follow);
      PreviousStateIsValid = true;
    }
  }

  public abstract class CinemachineComponentBase : MonoBehaviour {
    internal abstract void PlaceCamera(CinemachineCamera camera, Transform follow);
  }

  public class CinemachineThirdPersonFollow : CinemachineComponentBase {
    public struct ObstacleSettings {
      public bool Enabled;
      public LayerMask CollisionFilter;
      public string IgnoreTag;
      public float CameraRadius, DampingIntoCollision, DampingFromCollision;
    }
    public Vector3 Damping = new Vector3(.1f, .5f, .3f), ShoulderOffset = new Vector3(.5f, -.4f, 0f);
    public float VerticalArmLength = .4f, CameraSide = 1f, CameraDistance = 2f;
    public ObstacleSettings AvoidObstacles;
    /// <summary>Shoulder beside the target's heading, arm up along its rotation, camera behind it looking along it.</summary>
    internal override void PlaceCamera(CinemachineCamera camera, Transform follow) {
      Quaternion rotation = follow.rotation, heading = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
      Vector3 shoulder = ShoulderOffset; shoulder.x = Mathf.Lerp(-shoulder.x, shoulder.x, CameraSide);
      Vector3 hand = follow.position + heading * shoulder + rotation * (Vector3.up * VerticalArmLength);
      camera.transform.SetPositionAndRotation(hand - rotation * (Vector3.forward * CameraDistance), rotation);
    }
  }

  public class CinemachineFollow : CinemachineComponentBase {
    public TargetTracking.TrackerSettings TrackerSettings = TargetTracking.TrackerSettings.Default;
    public Vector3 FollowOffset = Vector3.back * 10f;
    internal override void PlaceCamera(CinemachineCamera camera, Transform follow) {
      // Every binding mode except WorldSpace applies the target's full rotation here, unlike
      // Cinemachine, where modes such as LockToTargetNoRoll, LockToTargetWithWorldUp and
      // LazyFollow drop parts of it.
      Vector3 offset = TrackerSettings.BindingMode == TargetTracking.BindingMode.WorldSpace ? FollowOffset : follow.rotation * FollowOffset;
      camera.transform.position = follow.position + offset;
    }
  }

  public abstract class CinemachineExtension : MonoBehaviour { }
  public class CinemachineDeoccluder : CinemachineExtension { }
  public class CinemachineDecollider : CinemachineExtension { }

  public class CinemachineBrain : MonoBehaviour {
    public enum UpdateMethods { FixedUpdate, LateUpdate, SmartUpdate, ManualUpdate }
    public enum BrainUpdateMethods { FixedUpdate, LateUpdate }
    public struct LensModeOverrideSettings {
      public bool Enabled;
      public LensSettings.OverrideModes DefaultMode;
    }
    public UpdateMethods UpdateMethod = UpdateMethods.SmartUpdate;
    public BrainUpdateMethods BlendUpdateMethod = BrainUpdateMethods.LateUpdate;
    public LensModeOverrideSettings LensModeOverride;
    public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
    public Camera OutputCamera => GetComponent<Camera>();
    /// <summary>Cuts are immediate here, so no blend is ever in progress.</summary>
    public bool IsBlending => false;
    /// <summary>
    /// The body is empty in this stub; Cinemachine's ResetState clears the brain's blend and
    /// live-camera state.
    /// </summary>
    public void ResetState() { }

    public void ManualUpdate() {
      CinemachineCamera live = null;
      foreach (var camera in Object.FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.InstanceID)) {
        if (!camera.isActiveAndEnabled) continue;
        // Among equal priorities this keeps the first camera by instance ID; Cinemachine prefers
        // the most recently activated one.
        if (live == null || camera.Priority > live.Priority) live = camera;
      }
      if (live == null) return;
      // Standby cameras set to RoundRobin are never updated here; Cinemachine updates them in
      // turn, one per frame.
      foreach (var camera in Object.FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.InstanceID))
        if (camera == live || camera.isActiveAndEnabled && camera.StandbyUpdate == CinemachineVirtualCameraBase.StandbyUpdateMode.Always) camera.UpdateCameraState();
      transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
      Camera output = OutputCamera;
      if (output == null) return;
      LensSettings lens = live.Lens;
      var mode = lens.ModeOverride != LensSettings.OverrideModes.None ? lens.ModeOverride : LensModeOverride.Enabled ? LensModeOverride.DefaultMode : LensSettings.OverrideModes.None;
      if (LensModeOverride.Enabled && mode != LensSettings.OverrideModes.None) output.orthographic = mode == LensSettings.OverrideModes.Orthographic;
      output.fieldOfView = lens.FieldOfView;
      output.orthographicSize = lens.OrthographicSize;
      output.nearClipPlane = lens.NearClipPlane;
      output.farClipPlane = lens.FarClipPlane;
    }
  }
}

namespace Unity.Cinemachine.TargetTracking {
  public enum BindingMode { LockToTargetOnAssign, LockToTargetWithWorldUp, LockToTargetNoRoll, LockToTarget, WorldSpace, LazyFollow }

  public struct TrackerSettings {
    public BindingMode BindingMode;
    public Vector3 PositionDamping;
    public static TrackerSettings Default => new TrackerSettings { BindingMode = BindingMode.WorldSpace, PositionDamping = Vector3.one };
  }
}
