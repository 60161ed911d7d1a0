// Stand-in for Unity's MonoBehaviour, coroutines and yield instructions (run by the player loop in PlayerLoop.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
  public class MonoBehaviour : Behaviour {
    [NonSerialized] internal bool m_Awoken, m_EnableCalled, m_Started, m_Registered;
    [NonSerialized] internal int m_Order, m_Seq;
    public Coroutine StartCoroutine(IEnumerator routine) {
      if (routine == null) throw new NullReferenceException("routine is null");
      if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!", this); return null; }
      return Coroutines.Start(this, routine);
    }
    /// <summary>
    /// If no parameterless method with that name exists, m is null and Invoke throws a
    /// NullReferenceException. Unity instead logs an error that the coroutine couldn't be started.
    /// </summary>
    public Coroutine StartCoroutine(string methodName) {
      var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
      return StartCoroutine((IEnumerator)m.Invoke(this, null));
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Stop(routine); }
    public void StopCoroutine(IEnumerator routine) { Coroutines.Stop(this, routine); }
  }

  public sealed class Coroutine : YieldInstruction {
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal IEnumerator root;
    internal bool done;
    internal Func<bool> waitUntil;
    internal int resumeFrame;
  }
  public class YieldInstruction { }
  public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
  public abstract class CustomYieldInstruction : IEnumerator {
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
  }
  public class WaitForSecondsRealtime : CustomYieldInstruction {
    float m_Until = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting {
      get {
        if (m_Until < 0) m_Until = Time.realtimeSinceStartup + waitTime;
        bool wait = Time.realtimeSinceStartup < m_Until;
        if (!wait) m_Until = -1;
        return wait;
      }
    }
    public override void Reset() { m_Until = -1; }
  }

  static class Coroutines {
    static readonly List<Coroutine> s_All = new List<Coroutine>();
    internal static void Reset() { s_All.Clear(); }
    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine) {
      var c = new Coroutine { owner = owner, root = routine };
      c.stack.Push(routine);
      s_All.Add(c);
      Advance(c);
      return c;
    }
    internal static void Stop(Coroutine c) { c.done = true; s_All.Remove(c); }
    internal static void Stop(MonoBehaviour owner, IEnumerator routine) {
      foreach (var c in s_All.ToArray()) if (c.owner == (object)owner && c.root == routine) Stop(c);
    }
    internal static void StopAll(MonoBehaviour owner) {
      foreach (var c in s_All.ToArray()) if (ReferenceEquals(c.owner, owner)) Stop(c);
    }
    static bool Ready(Coroutine c) {
      if (Time.frameCount < c.resumeFrame) return false;
      if (c.waitUntil != null && !c.waitUntil()) return false;
      return true;
    }
    internal static void Run() {
      foreach (var c in s_All.ToArray()) {
        if (c.done) continue;
        if (!Object.Alive(c.owner)) { Stop(c); continue; }
        if (Ready(c)) Advance(c);
      }
    }
    static void Advance(Coroutine c) {
      c.waitUntil = null; c.resumeFrame = 0;
      while (true) {
        if (c.done) return;
        var top = c.stack.Peek();
        bool more;
        try { more = PlayerLoop.WithContext(top.MoveNext); }
        catch (Exception e) { Debug.LogException(e, c.owner); Stop(c); return; }
        if (!more) {
          c.stack.Pop();
          if (c.stack.Count == 0) { Stop(c); return; }
          continue;
        }
        switch (top.Current) {
          case null: c.resumeFrame = Time.frameCount + 1; return;
          case WaitForSeconds w: { float until = Time.time + w.seconds; c.waitUntil = () => Time.time >= until; c.resumeFrame = Time.frameCount + 1; return; }
          case Coroutine other: c.waitUntil = () => other.done; return;
          case AsyncOperation op: c.waitUntil = () => op.isDone; return;
          case CustomYieldInstruction cy: c.waitUntil = () => !cy.keepWaiting; if (cy.keepWaiting) return; c.waitUntil = null; c.resumeFrame = Time.frameCount + 1; return;
          case IEnumerator nested: c.stack.Push(nested); continue;
          default: c.resumeFrame = Time.frameCount + 1; return;
        }
      }
    }
  }
}
