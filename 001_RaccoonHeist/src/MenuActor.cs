/*
 * Poses a menu figure by sampling one animation clip through a manually evaluated playable graph,
 * in both edit mode and play mode. Each frame, Update resamples when looping, after an inspector
 * edit, on a clip or pose change, or when a raccoon has moved. Otherwise it only reapplies the
 * appearance if the colour or skin changed. Sample restores the rest transform around each
 * evaluation, and for raccoons it also aims the firing pose and presents the gun. The graph is
 * destroyed on disable and destroy and rebuilt on demand.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace RaccoonHeist {
  // Shared lounge/lobby figures. A baked humanoid clip is sampled directly by a manually updated
  // Playable graph with IK disabled.
  [ExecuteAlways, DisallowMultipleComponent]
  public sealed class MenuActor : MonoBehaviour {
    public enum Role { Zombie, Raccoon }
    public Role Kind;
    public Animator Animator;
    public AnimationClip[] Clips = Array.Empty<AnimationClip>();
    public AnimationClip Clip;
    public bool LoopAnimation;
    [NonSerialized] public bool PreviewAnimation;
    /// <summary>
    /// Normalized clip time for the held pose, so 0.35 on a 2 s clip samples 0.7 s.
    /// </summary>
    [Range(0, 1)] public float Pose = 0.35f;
    [Range(0.1f, 2)] public float AnimationSpeed = 1f;
    public SkinnedMeshRenderer Skin;
    [Range(0, 7)] public int ColorIndex;
    public bool CleanSkin;
    [HideInInspector] public Quaternion PoseRotation = Quaternion.identity;
    public MenuFiringPose FiringPose = new();
    [HideInInspector] public bool WalkPose;
    public MenuGun Gun;
    [HideInInspector] public bool HasPoseOrigin;
    [HideInInspector] public Vector3 PoseOrigin;

    PlayableGraph graph;
    AnimationClipPlayable playable;
    AnimationClip boundClip;
    /// <summary>
    /// These start at -1, outside their valid ranges, so the first comparison always differs;
    /// Release resets sampledPose so Update resamples afterwards.
    /// </summary>
    float sampledPose = -1;
    int sampledColor = -1;
    bool sampledClean;
    [NonSerialized] int primaryColor;
    [NonSerialized] int secondaryColor;
    MaterialPropertyBlock properties;
    Vector3 restPosition;
    /// <summary>
    /// The Animator's rest transform is captured once per component lifetime; captured is never
    /// cleared, so later enables reuse it unless HasPoseOrigin overrides it.
    /// </summary>
    Quaternion restRotation;
    bool captured, resample;
    /// <summary>
    /// World matrix at the last sample; a raccoon resamples when its transform no longer matches,
    /// so moving it updates the aim.
    /// </summary>
    Matrix4x4 sampledTransform;
    float animationElapsed;
    double lastAnimationUpdate;

    void OnEnable() {
      animationElapsed = 0;
      // Resets the clock so that time spent disabled does not produce one large step.
      lastAnimationUpdate = Time.realtimeSinceStartupAsDouble;
      Capture();
      Sample(); 
    }
    void OnValidate() => resample = true;

    void Capture() {
      if (Animator == null || captured) return;
      restPosition = HasPoseOrigin ? PoseOrigin : Animator.transform.localPosition;
      restRotation = HasPoseOrigin ? PoseRotation : Animator.transform.localRotation;
      captured = true;
    }

    void Update() {
      double now = Time.realtimeSinceStartupAsDouble;
      // Real time also runs in edit mode; the 0.05 s cap means a 2 s hitch advances the loop by
      // only 0.05 s times AnimationSpeed.
      float deltaTime = Mathf.Clamp((float)(now - lastAnimationUpdate), 0, 0.05f);
      lastAnimationUpdate = now;
      // In edit mode the clip loops only while PreviewAnimation is set.
      bool loops = LoopAnimation && (Application.isPlaying || PreviewAnimation);
      if (loops) animationElapsed += deltaTime * AnimationSpeed;
      if (loops || resample || boundClip != Clip || !Mathf.Approximately(sampledPose, Pose)
          || (Kind == Role.Raccoon && sampledTransform != transform.localToWorldMatrix)) {
        resample = false;
        Sample();
      } else if (sampledColor != ColorIndex || sampledClean != CleanSkin) {
        // Cheaper path: colour or skin edits reapply the tint without evaluating the graph.
        ApplyAppearance(ColorIndex, CleanSkin, primaryColor, secondaryColor);
      }
    }

    public void Sample() {
      if (Animator == null || Clip == null) return;
      Capture();
      // A pose origin, when set, overrides the captured rest transform on every sample.
      if (HasPoseOrigin) { restPosition = PoseOrigin; restRotation = PoseRotation; }
      // Resetting before evaluation and again after it keeps the clip from moving the Animator's
      // transform.
      Animator.transform.localPosition = restPosition;
      Animator.transform.localRotation = restRotation;
      // The graph is rebuilt only when it is missing or the clip changed; otherwise the same graph
      // is re-evaluated.
      if (!graph.IsValid() || boundClip != Clip) {
        Release();
        Animator.enabled = true;
        Animator.applyRootMotion = false;
        Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        graph = PlayableGraph.Create("Menu held pose");
        // Manual update mode with speed 0 means the clip time changes only through SetTime below.
        graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        playable = AnimationClipPlayable.Create(graph, Clip);
        playable.SetApplyFootIK(false);
        playable.SetApplyPlayableIK(false);
        playable.SetSpeed(0);
        AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "Pose", Animator);
        output.SetSourcePlayable(playable);
        graph.Play();
        boundClip = Clip;
      }
      // The 0.001 floor keeps Repeat from working with a zero-length clip.
      float duration = Mathf.Max(0.001f, Clip.length);
      float normallySampledTime = Mathf.Clamp01(Pose) * duration;
      // Looping example: a 2 s clip, Pose 0.35 and 1.5 s elapsed give Repeat(2.2, 2) = 0.2 s.
      playable.SetTime(LoopAnimation
        ? Mathf.Repeat(normallySampledTime + animationElapsed, duration)
        : normallySampledTime);
      // Evaluate(0) applies the pose at the set time without advancing it.
      graph.Evaluate(0);
      Animator.transform.localPosition = restPosition;
      Animator.transform.localRotation = restRotation;
      if (Kind == Role.Raccoon) {
        // Pitch is negated because a positive Euler x rotation tips forward downward, and yaw is
        // added to the actor's heading; without a gun the actor aims straight ahead.
        Vector3 direction = Gun != null
          ? Quaternion.Euler(-Gun.AimPitch, transform.eulerAngles.y + Gun.AimYaw, 0) * Vector3.forward
          : transform.forward;
        FiringPose?.Apply(transform, direction);
      }
      sampledPose = Pose;
      sampledTransform = transform.localToWorldMatrix;
      ApplyAppearance(ColorIndex, CleanSkin, primaryColor, secondaryColor);
      if (Gun != null) Gun.Present();
    }

    public void ApplyAppearance(int color, bool clean, int primary = 0, int secondary = 0) {
      // Also writing the sampled copies stops Update from reapplying the same appearance on the
      // next frame.
      sampledColor = ColorIndex = color;
      sampledClean = CleanSkin = clean;
      primaryColor = primary;
      secondaryColor = secondary;
      // Zombies only store the values; the tint is applied to raccoons only, and the same property
      // block is reused across calls.
      if (Kind == Role.Raccoon)
        QuantumRaccoonView.ApplyPlayerAppearance(Skin, HeistAppearance.PrimaryTint(primary, color),
                                                 HeistAppearance.SecondaryTint(secondary), clean, ref properties);
    }

    void Release() {
      if (graph.IsValid()) graph.Destroy();
      // Clearing the bound clip and pose makes the next Sample rebuild the graph and makes Update
      // resample.
      boundClip = null;
      sampledPose = -1;
    }
    void OnDisable() => Release();
    void OnDestroy() => Release();
  }
}
