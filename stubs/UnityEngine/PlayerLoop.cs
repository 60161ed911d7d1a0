// Stand-in for Unity's player loop: life-cycle messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI,
// OnDisable, OnDestroy), DefaultExecutionOrder, coroutines, deferred Destroy, and the main-thread SynchronizationContext.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine {
  sealed class MainThreadContext : SynchronizationContext {
    readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
    internal int m_ThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Only Post is overridden, so Send from the base class runs the callback at once on the
    /// calling thread. Unity's context, when called from another thread, queues it for the main
    /// thread and waits.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));
    internal void Pump() {
      int n = m_Queue.Count;
      while (n-- > 0 && m_Queue.TryDequeue(out var item)) {
        try { item.Item1(item.Item2); } catch (Exception e) { Debug.LogException(e); }
      }
    }
    internal void Clear() { while (m_Queue.TryDequeue(out _)) { } }
  }

  public static class Time {
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float fixedTime { get; internal set; }
    public static float timeScale { get; set; } = 1f;
    public static float maximumDeltaTime { get; set; } = 1f / 3f;
    public static int frameCount { get; internal set; }
    public static float timeSinceLevelLoad => time - PlayerLoop.s_LevelLoadTime;
    /// <summary>
    /// Both real-time values count only the dt passed to Frame. In Unity they follow wall-clock
    /// time.
    /// </summary>
    public static float realtimeSinceStartup => (float)PlayerLoop.s_RealTime;
    public static double realtimeSinceStartupAsDouble => PlayerLoop.s_RealTime;
  }

  static class PlayerLoop {
    internal static readonly MainThreadContext s_Context = new MainThreadContext();
    internal static int s_BuildingPrefab, s_Defer;
    internal static double s_RealTime;
    internal static float s_LevelLoadTime;
    static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
    static List<MonoBehaviour> s_Sorted;
    static int s_Seq;
    static readonly List<(Object obj, float at)> s_Destroy = new List<(Object, float)>();
    static float s_FixedAccum;

    internal static void Reset() {
      s_Behaviours.Clear(); s_Sorted = null; s_Destroy.Clear(); s_Context.Clear(); Coroutines.Reset();
      s_Context.m_ThreadId = Environment.CurrentManagedThreadId;
      s_BuildingPrefab = 0; s_Defer = 0; s_RealTime = 0; s_LevelLoadTime = 0; s_FixedAccum = 0;
      Time.deltaTime = 0; Time.unscaledDeltaTime = 0; Time.time = 0; Time.unscaledTime = 0; Time.fixedTime = 0; Time.frameCount = 0; Time.timeScale = 1f;
    }

    // ---- messages ----
    sealed class Msgs { public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationFocus, OnApplicationPause, OnApplicationQuit; public int order; }
    static readonly Dictionary<Type, Msgs> s_Msgs = new Dictionary<Type, Msgs>();
    const BindingFlags kFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static MethodInfo Find(Type t, string name, Type arg) {
      for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) {
        var m = t.GetMethod(name, kFlags, null, arg == null ? Type.EmptyTypes : new[] { arg }, null);
        if (m != null) return m;
      }
      return null;
    }
    static Msgs Get(Type t) {
      if (s_Msgs.TryGetValue(t, out var m)) return m;
      m = new Msgs {
        Awake = Find(t, "Awake", null), OnEnable = Find(t, "OnEnable", null), Start = Find(t, "Start", null), Update = Find(t, "Update", null),
        LateUpdate = Find(t, "LateUpdate", null), FixedUpdate = Find(t, "FixedUpdate", null), OnGUI = Find(t, "OnGUI", null),
        OnDisable = Find(t, "OnDisable", null), OnDestroy = Find(t, "OnDestroy", null), OnApplicationFocus = Find(t, "OnApplicationFocus", typeof(bool)),
        OnApplicationPause = Find(t, "OnApplicationPause", typeof(bool)), OnApplicationQuit = Find(t, "OnApplicationQuit", null),
        order = (t.GetCustomAttribute<DefaultExecutionOrder>(true))?.order ?? 0,
      };
      s_Msgs[t] = m;
      return m;
    }
    internal static T WithContext<T>(Func<T> f) {
      var prev = SynchronizationContext.Current;
      if (prev == s_Context) return f();
      SynchronizationContext.SetSynchronizationContext(s_Context);
      try { return f(); } finally { SynchronizationContext.SetSynchronizationContext(prev); }
    }
    static object Call(Object target, MethodInfo m, object[] args = null) {
      if (m == null) return null;
      var prev = SynchronizationContext.Current;
      bool swap = prev != s_Context;
      if (swap) SynchronizationContext.SetSynchronizationContext(s_Context);
      try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
      catch (Exception e) { Debug.LogException(e, target); return null; }
      finally { if (swap) SynchronizationContext.SetSynchronizationContext(prev); }
    }
    internal static void SendSimple(Object target, string name) => Call(target, Find(target.GetType(), name, null));

    // ---- life cycle ----
    internal static void Register(MonoBehaviour mb, bool activateNow) {
      var m = Get(mb.GetType());
      mb.m_Order = m.order; mb.m_Seq = ++s_Seq; mb.m_Registered = true;
      s_Behaviours.Add(mb); s_Sorted = null;
      if (activateNow && s_Defer == 0 && mb.gameObject.activeInHierarchy) Activate(mb);
    }
    static void Activate(MonoBehaviour mb) {
      if (mb.m_Destroyed) return;
      var m = Get(mb.GetType());
      if (!mb.m_Awoken) {
        mb.m_Awoken = true;
        Call(mb, m.Awake);
        if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy) return;
      }
      if (mb.enabled && !mb.m_EnableCalled) {
        mb.m_EnableCalled = true;
        Call(mb, m.OnEnable);
      }
    }
    static void Deactivate(MonoBehaviour mb, bool stopCoroutines) {
      if (mb.m_EnableCalled) { mb.m_EnableCalled = false; Call(mb, Get(mb.GetType()).OnDisable); }
      if (stopCoroutines) Coroutines.StopAll(mb);
    }
    internal static void EnabledChanged(MonoBehaviour mb) {
      if (!mb.m_Awoken || mb.m_Destroyed) return;
      if (mb.enabled && mb.gameObject.activeInHierarchy) Activate(mb);
      else if (!mb.enabled) Deactivate(mb, false);
    }
    internal static List<(GameObject, bool)> CaptureActive(GameObject go) {
      var l = new List<(GameObject, bool)>();
      void Walk(GameObject g) { l.Add((g, g.activeInHierarchy)); foreach (var c in g.transform.m_Children) Walk(c.m_GameObject); }
      Walk(go);
      return l;
    }
    internal static void ApplyActivation(GameObject go, List<(GameObject, bool)> before) {
      if (s_Defer > 0) return;
      foreach (var (g, was) in before) {
        if (g.m_Destroyed) continue;
        bool now = g.activeInHierarchy;
        if (now == was) continue;
        foreach (var c in g.m_Components.ToArray()) {
          if (c is not MonoBehaviour mb || !mb.m_Registered) continue;
          if (now) { if (g.activeInHierarchy) Activate(mb); }
          else Deactivate(mb, true);
        }
      }
    }
    // Awake/OnEnable for everything under go that is active and not yet woken (after a scene build or a clone).
    // Scripts go in DefaultExecutionOrder, then hierarchy order, as when a scene loads.
    internal static void ActivateTree(GameObject go) => ActivateTrees(new[] { go });
    internal static void ActivateTrees(IEnumerable<GameObject> roots) {
      var list = new List<MonoBehaviour>();
      void Walk(GameObject g) {
        if (g.m_Destroyed || !g.activeInHierarchy) return;
        foreach (var c in g.m_Components) if (c is MonoBehaviour mb && mb.m_Registered) list.Add(mb);
        foreach (var ch in g.transform.m_Children) Walk(ch.m_GameObject);
      }
      foreach (var r in roots) Walk(r);
      foreach (var mb in System.Linq.Enumerable.OrderBy(list, m => m.m_Order)) if (!mb.m_Destroyed && mb.gameObject.activeInHierarchy) Activate(mb);
    }
    internal static void DestroyBehaviour(MonoBehaviour mb) {
      if (mb.m_Destroyed || !mb.m_Registered) return;
      Deactivate(mb, true);
      if (mb.m_Awoken) Call(mb, Get(mb.GetType()).OnDestroy);
      mb.m_Registered = false;
      s_Behaviours.Remove(mb); s_Sorted = null;
    }
    internal static void ScheduleDestroy(Object obj, float t) {
      foreach (var d in s_Destroy) if (ReferenceEquals(d.obj, obj)) return;
      s_Destroy.Add((obj, Time.time + t));
    }
    static void RunDestroys() {
      if (s_Destroy.Count == 0) return;
      var due = s_Destroy.FindAll(d => d.at <= Time.time);
      s_Destroy.RemoveAll(d => d.at <= Time.time);
      foreach (var d in due) Object.DestroyImmediate(d.obj);
    }

    static List<MonoBehaviour> Sorted() {
      if (s_Sorted == null) {
        s_Sorted = new List<MonoBehaviour>(s_Behaviours);
        s_Sorted.Sort((a, b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.m_Seq.CompareTo(b.m_Seq));
      }
      return s_Sorted;
    }
    static void Each(Func<Msgs, MethodInfo> pick, bool needStarted = true) {
      foreach (var mb in Sorted()) {
        if (mb.m_Destroyed || !mb.m_Registered || !mb.m_EnableCalled || (needStarted && !mb.m_Started)) continue;
        var m = pick(Get(mb.GetType()));
        if (m != null && mb.isActiveAndEnabled) Call(mb, m);
      }
    }
    static void RunStarts() {
      foreach (var mb in Sorted()) {
        if (mb.m_Started || mb.m_Destroyed || !mb.m_EnableCalled || !mb.isActiveAndEnabled) continue;
        mb.m_Started = true;
        var r = Call(mb, Get(mb.GetType()).Start);
        if (r is IEnumerator e && Object.Alive(mb) && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
      }
    }
    internal static void SendAll(string name, bool? arg) {
      foreach (var mb in Sorted().ToArray()) {
        if (mb.m_Destroyed || !mb.m_Awoken) continue;
        var m = Get(mb.GetType());
        var mi = name == "OnApplicationFocus" ? m.OnApplicationFocus : name == "OnApplicationPause" ? m.OnApplicationPause : m.OnApplicationQuit;
        if (mi != null && mb.isActiveAndEnabled) Call(mb, mi, arg.HasValue ? new object[] { arg.Value } : null);
      }
    }

    // One frame of the loop.
    internal static void Frame(float dt) {
      var prev = SynchronizationContext.Current;
      SynchronizationContext.SetSynchronizationContext(s_Context);
      s_Context.m_ThreadId = Environment.CurrentManagedThreadId;
      try {
        Time.frameCount++;
        Time.unscaledDeltaTime = dt;
        Time.deltaTime = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
        Time.unscaledTime += dt;
        Time.time += Time.deltaTime;
        s_RealTime += dt;
        InputSystem.InputState.BeginFrame();
        SceneManager.ProcessPending();
        RunStarts();
        s_FixedAccum += Time.deltaTime;
        int steps = 0;
        while (s_FixedAccum >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0 && steps++ < 8) {
          s_FixedAccum -= Time.fixedDeltaTime;
          Time.fixedTime += Time.fixedDeltaTime;
          float frameDelta = Time.deltaTime;
          // Only deltaTime is swapped for the fixed step, so Time.time keeps the frame's time.
          // Unity also makes Time.time report fixedTime inside FixedUpdate.
          Time.deltaTime = Time.fixedDeltaTime;
          Each(m => m.FixedUpdate);
          Time.deltaTime = frameDelta;
        }
        if (steps >= 8) s_FixedAccum = 0;
        Each(m => m.Update);
        Coroutines.Run();
        s_Context.Pump();
        Each(m => m.LateUpdate);
        GUIHost.RunFrame();
        RunDestroys();
      } finally {
        SynchronizationContext.SetSynchronizationContext(prev);
      }
    }
    internal static IEnumerable<MonoBehaviour> GuiTargets() {
      foreach (var mb in Sorted()) if (!mb.m_Destroyed && mb.m_Started && mb.isActiveAndEnabled && Get(mb.GetType()).OnGUI != null) yield return mb;
    }
    internal static void CallOnGUI(MonoBehaviour mb) => Call(mb, Get(mb.GetType()).OnGUI);
  }
}
