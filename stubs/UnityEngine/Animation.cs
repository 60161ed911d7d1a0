// Stand-in for Unity's animation (Animator, controllers, clips, avatars) and the Playables/Animations graph API:
// states, parameters and layer weights are kept; nothing is animated.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine {
  public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

  public enum HumanBodyBones {
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
    LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
  }

  /// <summary>A controller as authored: its layer names (layer 0 first) and clips.</summary>
  public class RuntimeAnimatorController : Object {
    public string[] layers = { "Base Layer" };
  }

  public class AnimationClip : Object {
    readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();
    public float length {
      get { float end = 0f; foreach (var c in curves) if (c.curve.length > 0) end = Mathf.Max(end, c.curve[c.curve.length - 1].time); return end; }
    }
    /// <summary>Curves on Transform properties (localPosition.x, localRotation.w, localScale.z, localEulerAngles.y ...).</summary>
    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) {
      curves.RemoveAll(c => c.path == relativePath && c.property == propertyName);
      if (curve != null) curves.Add((relativePath, propertyName, curve));
    }
    public void SampleAnimation(GameObject go, float time) {
      foreach (var (path, property, curve) in curves) {
        Transform t = go.transform;
        if (!string.IsNullOrEmpty(path)) foreach (string part in path.Split('/')) { t = Child(t, part); if (t == null) break; }
        if (t == null) continue;
        float value = curve.Evaluate(time);
        int dot = property.LastIndexOf('.'); if (dot < 0) continue;
        string head = property.Substring(0, dot).Replace("m_L", "l"); int axis = "xyzw".IndexOf(property[dot + 1]);
        if (axis < 0) continue;
        switch (head) {
          case "localPosition": { var v = t.localPosition; v[axis] = value; t.localPosition = v; break; }
          case "localScale": { var v = t.localScale; v[axis] = value; t.localScale = v; break; }
          case "localEulerAngles": case "localEulerAnglesRaw": { var v = t.localEulerAngles; v[axis] = value; t.localEulerAngles = v; break; }
          case "localRotation": {
            var q = t.localRotation;
            if (axis == 0) q.x = value; else if (axis == 1) q.y = value; else if (axis == 2) q.z = value; else q.w = value;
            t.localRotation = q; break;
          }
        }
      }
    }
    static Transform Child(Transform t, string name) {
      for (int i = 0; i < t.childCount; i++) if (t.GetChild(i).name == name) return t.GetChild(i);
      return null;
    }
  }

  public class Avatar : Object {
    internal readonly Dictionary<HumanBodyBones, string> human = new Dictionary<HumanBodyBones, string>();
    public bool isValid { get; internal set; }
    public bool isHuman { get; internal set; }
  }

  public struct HumanBone { public string humanName, boneName; }
  public struct HumanDescription { public HumanBone[] human; }

  public static class AvatarBuilder {
    /// <summary>A humanoid avatar mapping human bone names (HumanBodyBones names) to transform names under root.</summary>
    public static Avatar BuildHumanAvatar(GameObject root, HumanDescription humanDescription) {
      var avatar = new Avatar { isHuman = true };
      foreach (var bone in humanDescription.human ?? Array.Empty<HumanBone>())
        if (Enum.TryParse(bone.humanName.Replace(" ", ""), out HumanBodyBones id)) avatar.human[id] = bone.boneName;
      avatar.isValid = avatar.human.ContainsKey(HumanBodyBones.Hips);
      return avatar;
    }
  }

  public struct AnimatorStateInfo {
    internal int hash;
    internal float time;
    public int shortNameHash => hash;
    /// <summary>
    /// Always 0 here, whereas Unity gives the hash of the tag set on the state.
    /// </summary>
    public int tagHash => 0;
    public float normalizedTime => time;
  }

  public class Animator : Behaviour {
    RuntimeAnimatorController controller;
    readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
    readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
    readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();
    public Avatar avatar;
    public bool applyRootMotion;
    public AnimatorCullingMode cullingMode;
    public float speed = 1f, humanScale = 1f, leftFeetBottomHeight, rightFeetBottomHeight;

    public static int StringToHash(string name) {
      uint crc = 0xFFFFFFFF;
      foreach (char ch in name) {
        crc ^= (byte)ch;
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
      }
      return (int)~crc;
    }
    public RuntimeAnimatorController runtimeAnimatorController {
      get => controller;
      set { if (controller == value) return; controller = value; floats.Clear(); ints.Clear(); bools.Clear(); layerWeights.Clear(); states.Clear(); }
    }
    public bool isInitialized => controller != null && isActiveAndEnabled;
    public bool isHuman => avatar != null && avatar.isHuman;
    int layerCount => controller != null ? controller.layers.Length : 0;
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) {
      if (!isHuman || !avatar.human.TryGetValue(humanBoneId, out string name)) return null;
      foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
      return null;
    }
    public int GetLayerIndex(string layerName) => controller != null ? Array.IndexOf(controller.layers, layerName) : -1;
    public void SetLayerWeight(int layerIndex, float weight) { if (layerIndex >= 0 && layerIndex < layerCount) layerWeights[layerIndex] = weight; }

    /// <summary>
    /// Any id is stored here, even one that names no parameter of the controller, where Unity logs
    /// that the parameter does not exist and ignores it.
    /// </summary>
    public void SetFloat(int id, float value) { if (controller != null) floats[id] = value; }
    public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
    /// <summary>Damped: moves toward the value with the given time constant.</summary>
    public void SetFloat(int id, float value, float dampTime, float deltaTime) {
      float current = GetFloat(id);
      SetFloat(id, dampTime > 0f ? Mathf.Lerp(current, value, deltaTime / (dampTime + deltaTime)) : value);
    }
    public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public void SetBool(int id, bool value) { if (controller != null) bools[id] = value; }
    public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
    public void SetInteger(int id, int value) { if (controller != null) ints[id] = value; }
    public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
    /// <summary>
    /// A trigger is kept as a bool that stays true until ResetTrigger, unlike Unity, where a
    /// transition that uses the trigger clears it.
    /// </summary>
    public void SetTrigger(int id) => SetBool(id, true);
    public void SetTrigger(string name) => SetTrigger(StringToHash(name));
    public void ResetTrigger(int id) => SetBool(id, false);
    public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));

    public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) {
      if (controller == null) return;
      int l = Math.Max(0, layer);
      var s = states.TryGetValue(l, out var old) ? old : default;
      if (s.hash != stateNameHash || !float.IsNegativeInfinity(normalizedTime)) s.time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
      s.hash = stateNameHash; states[l] = s;
    }
    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
    /// <summary>Nothing blends, so a cross-fade enters the state at once.</summary>
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateHashName, layer, 0f);
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => states.TryGetValue(layerIndex, out var s) ? s : default;
    /// <summary>
    /// Always the default state info, and IsInTransition always false, where Unity reports the
    /// target state and true while a transition runs.
    /// </summary>
    public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
    public bool IsInTransition(int layerIndex) => false;
    /// <summary>
    /// Does nothing here: states keep their time, whereas Unity's Animator.Update evaluates the
    /// animator and advances its states.
    /// </summary>
    public void Update(float deltaTime) { }
  }
}

namespace UnityEngine.Playables {
  public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

  public interface IPlayable { PlayableHandle GetHandle(); }

  public sealed class PlayableHandle {
    internal bool valid = true;
    internal double time, speed = 1;
    internal float[] weights = Array.Empty<float>();
    internal PlayableHandle[] inputs = Array.Empty<PlayableHandle>();
  }

  public struct PlayableGraph {
    sealed class Data { public bool valid = true, playing; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; public string name; public readonly List<PlayableHandle> owned = new List<PlayableHandle>(); }
    Data data;
    public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data { name = name } };
    public bool IsValid() => data != null && data.valid;
    public void SetTimeUpdateMode(DirectorUpdateMode value) => data.mode = value;
    /// <summary>
    /// Only sets a flag; time advances solely through Evaluate, unlike Unity, where a playing graph
    /// in GameTime mode advances each frame.
    /// </summary>
    public void Play() => data.playing = true;
    /// <summary>Advances the time of every playable; nothing is sampled onto the animator.</summary>
    public void Evaluate(float deltaTime = 0f) { foreach (var p in data.owned) p.time += deltaTime * p.speed; }
    public void Destroy() { data.valid = false; foreach (var p in data.owned) p.valid = false; data.owned.Clear(); }
    internal PlayableHandle Add(int inputs) {
      var h = new PlayableHandle { weights = new float[inputs], inputs = new PlayableHandle[inputs] }; data.owned.Add(h); return h;
    }
    public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable {
      var d = destination.GetHandle();
      if (d == null || destinationInputPort < 0 || destinationInputPort >= d.inputs.Length) return false;
      d.inputs[destinationInputPort] = source.GetHandle(); return true;
    }
  }

  public static class PlayableExtensions {
    public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().speed = value;
    public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().time = value;
    public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => playable.GetHandle().weights[inputIndex] = weight;
  }
}

namespace UnityEngine.Animations {
  using UnityEngine.Playables;

  public struct AnimationClipPlayable : IPlayable {
    PlayableHandle handle;
    public PlayableHandle GetHandle() => handle;
    /// <summary>
    /// The clip is not kept, and the foot IK and playable IK setters below have empty bodies,
    /// unlike Unity, where the playable plays the clip and keeps those settings.
    /// </summary>
    public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { handle = graph.Add(0) };
    public void SetApplyFootIK(bool value) { }
    public void SetApplyPlayableIK(bool value) { }
  }

  public struct AnimationMixerPlayable : IPlayable {
    PlayableHandle handle;
    public PlayableHandle GetHandle() => handle;
    public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { handle = graph.Add(inputCount) };
  }

  public struct AnimationPlayableOutput {
    PlayableHandle source;
    /// <summary>
    /// The graph, name and target are ignored, so no animator is driven, unlike Unity, which binds
    /// the output to the target animator.
    /// </summary>
    public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();
    public void SetSourcePlayable<U>(U value) where U : struct, IPlayable => source = value.GetHandle();
  }
}
