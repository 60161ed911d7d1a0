// Stand-in for Unity's SceneManagement: scenes the program registers by path with a builder, loaded Single or Additive
// at the start of the next frame, AsyncOperation (awaitable, yieldable), unloading, DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine {
  /// <summary>
  /// Simulates scene loading: each load or unload call queues an AsyncOperation in s_Pending, and
  /// ProcessPending later runs the queued actions in order, completing each operation so its
  /// completed handlers and awaiting continuations fire. A load runs the registered builder with
  /// s_Building set, so root objects it creates land in that scene, then activates the roots and
  /// raises sceneLoaded. A root created while no live scene exists goes into a new scene named
  /// Untitled.
  /// </summary>
  public class AsyncOperation : YieldInstruction {
    internal bool m_Done;
    internal float m_Progress;
    Action<AsyncOperation> m_Completed;
    public bool isDone => m_Done;
    public float progress => m_Done ? 1f : m_Progress;
    public int priority { get; set; }
    public event Action<AsyncOperation> completed {
      add { if (m_Done) value(this); else m_Completed += value; }
      remove { m_Completed -= value; }
    }
    internal void Complete() {
      if (m_Done) return;
      m_Done = true; m_Progress = 1f;
      var c = m_Completed; m_Completed = null;
      try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
    }
    public Awaiter GetAwaiter() => new Awaiter(this);
    public readonly struct Awaiter : INotifyCompletion {
      readonly AsyncOperation m_Op;
      public Awaiter(AsyncOperation op) { m_Op = op; }
      public bool IsCompleted => m_Op.m_Done;
      public void OnCompleted(Action continuation) {
        var ctx = System.Threading.SynchronizationContext.Current;
        m_Op.completed += _ => { if (ctx != null) ctx.Post(s => continuation(), null); else continuation(); };
      }
      public void GetResult() { }
    }
  }
}

namespace UnityEngine.SceneManagement {
  public enum LoadSceneMode { Single, Additive }

  sealed class SceneData {
    static int s_Handle;
    public readonly int handle = ++s_Handle;
    public string name, path;
    public bool isLoaded, unloaded;
    public readonly List<GameObject> roots = new List<GameObject>();
  }

  public struct Scene : IEquatable<Scene> {
    internal readonly SceneData m_Data;
    internal Scene(SceneData d) { m_Data = d; }
    public int handle => m_Data?.handle ?? 0;
    public string name => m_Data?.name;
    public string path => m_Data?.path;
    public bool isLoaded => m_Data != null && m_Data.isLoaded && !m_Data.unloaded;
    public bool IsValid() => m_Data != null && !m_Data.unloaded;
    /// <summary>
    /// A default Scene gives an empty array here, unlike Unity, which throws an ArgumentException
    /// for a scene that is not loaded.
    /// </summary>
    public GameObject[] GetRootGameObjects() => m_Data != null ? m_Data.roots.ToArray() : new GameObject[0];
    public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); if (m_Data != null) rootGameObjects.AddRange(m_Data.roots); }
    public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
    public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    public bool Equals(Scene o) => handle == o.handle;
    public override bool Equals(object o) => o is Scene s && handle == s.handle;
    public override int GetHashCode() => handle;
  }

  public static class SceneManager {
    internal static readonly List<(string path, Action build)> s_Registered = new List<(string, Action)>();
    static readonly List<SceneData> s_Loaded = new List<SceneData>();
    static SceneData s_Active, s_Building, s_DontDestroy;
    static readonly List<(AsyncOperation op, Action run)> s_Pending = new List<(AsyncOperation, Action)>();

    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
    public static event UnityAction<Scene> sceneUnloaded;

    internal static void Reset() {
      s_Loaded.Clear(); s_Pending.Clear(); s_Active = null; s_Building = null; s_DontDestroy = null;
      sceneLoaded = null; sceneUnloaded = null;
    }
    internal static void Register(string path, Action build) {
      s_Registered.RemoveAll(r => r.path == path);
      s_Registered.Add((path, build));
    }
    static string NameOf(string path) => Path.GetFileNameWithoutExtension(path);
    static int Lookup(string nameOrPath) {
      for (int i = 0; i < s_Registered.Count; i++) {
        var p = s_Registered[i].path;
        if (p == nameOrPath || NameOf(p) == nameOrPath || p == "Assets/" + nameOrPath + ".unity") return i;
      }
      return -1;
    }
    internal static bool CanLoad(string nameOrPath) => Lookup(nameOrPath) >= 0;

    public static int sceneCount => s_Loaded.Count;
    public static int sceneCountInBuildSettings => s_Registered.Count;
    public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index]);
    public static bool SetActiveScene(Scene scene) {
      if (!scene.isLoaded) return false;
      s_Active = scene.m_Data;
      return true;
    }
    public static Scene GetSceneByPath(string scenePath) { foreach (var s in s_Loaded) if (s.path == scenePath) return new Scene(s); return default; }

    public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
    public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
    public static void LoadScene(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
    public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(sceneBuildIndex, mode);
    public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
    public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) {
      int i = Lookup(sceneName);
      if (i < 0) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded."); return null; }
      return LoadSceneAsync(i, mode);
    }
    public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
    public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) {
      if (sceneBuildIndex < 0 || sceneBuildIndex >= s_Registered.Count) { Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded."); return null; }
      // Progress reads 0.9 from the moment the load is queued until ProcessPending completes it,
      // and no allowSceneActivation can hold it there, unlike Unity, where progress rises while
      // the scene loads.
      var op = new AsyncOperation { m_Progress = 0.9f };
      s_Pending.Add((op, () => Load(sceneBuildIndex, mode)));
      return op;
    }
    /// <summary>
    /// Any valid scene can be queued for unloading here, including the last loaded one, which Unity
    /// refuses to unload.
    /// </summary>
    public static AsyncOperation UnloadSceneAsync(Scene scene) {
      if (!scene.IsValid()) return null;
      var op = new AsyncOperation { m_Progress = 0.9f };
      s_Pending.Add((op, () => Unload(scene.m_Data)));
      return op;
    }

    internal static void ProcessPending() {
      if (s_Pending.Count == 0) return;
      var list = s_Pending.ToArray();
      s_Pending.Clear();
      foreach (var (op, run) in list) {
        run();
        op.Complete();
      }
    }
    static void Load(int index, LoadSceneMode mode) {
      if (mode == LoadSceneMode.Single) foreach (var s in s_Loaded.ToArray()) Unload(s);
      var (path, build) = s_Registered[index];
      var sd = new SceneData { path = path, name = NameOf(path) };
      s_Loaded.Add(sd);
      if (mode == LoadSceneMode.Single || s_Active == null || s_Active.unloaded) s_Active = sd;
      var prevBuild = s_Building;
      s_Building = sd;
      PlayerLoop.s_Defer++;
      try { build?.Invoke(); }
      catch (Exception e) { Debug.LogException(e); }
      finally { PlayerLoop.s_Defer--; s_Building = prevBuild; }
      sd.isLoaded = true;
      if (mode == LoadSceneMode.Single) PlayerLoop.s_LevelLoadTime = Time.time;
      PlayerLoop.ActivateTrees(sd.roots.ToArray());
      sceneLoaded?.Invoke(new Scene(sd), mode);
      if (Engine.s_AfterSceneLoadPending) { Engine.s_AfterSceneLoadPending = false; Engine.RunInitMethods(true); }
    }
    static void Unload(SceneData sd) {
      if (sd.unloaded) return;
      foreach (var go in sd.roots.ToArray()) go.DestroyNow();
      sd.unloaded = true; sd.isLoaded = false;
      s_Loaded.Remove(sd);
      if (s_Active == sd) s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : null;
      sceneUnloaded?.Invoke(new Scene(sd));
    }

    internal static void AddRoot(GameObject go, SceneData scene) {
      scene ??= s_Building ?? s_Active;
      if (scene == null || scene.unloaded) {
        scene = new SceneData { name = "Untitled", path = "", isLoaded = true };
        s_Loaded.Add(scene); s_Active = scene;
      }
      go.m_Scene = scene;
      scene.roots.Add(go);
    }
    internal static void RemoveRoot(GameObject go) { go.m_Scene?.roots.Remove(go); go.m_Scene = null; }
    internal static void MoveToDontDestroy(GameObject go) {
      s_DontDestroy ??= new SceneData { name = "DontDestroyOnLoad", path = "", isLoaded = true };
      if (go.m_Scene == s_DontDestroy) return;
      RemoveRoot(go); AddRoot(go, s_DontDestroy);
    }
    internal static IEnumerable<GameObject> AllSceneObjects() {
      var scenes = new List<SceneData>(s_Loaded);
      if (s_DontDestroy != null) scenes.Add(s_DontDestroy);
      var stack = new Stack<Transform>();
      foreach (var s in scenes)
        foreach (var r in s.roots.ToArray()) {
          stack.Push(r.transform);
          while (stack.Count > 0) {
            var t = stack.Pop();
            if (t.m_Destroyed) continue;
            yield return t.m_GameObject;
            for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
          }
        }
    }
    internal static IEnumerable<GameObject> AllRoots() {
      foreach (var s in s_Loaded.ToArray()) foreach (var r in s.roots.ToArray()) yield return r;
      if (s_DontDestroy != null) foreach (var r in s_DontDestroy.roots.ToArray()) yield return r;
    }
  }
}
