// Stand-in for Unity's player: the entry the program and tests use to register scenes and prefabs,
// step frames, run in real time with the terminal as screen and keyboard, and quit with Application.Quit's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine {
  public static class Engine {
    public static bool QuitRequested { get; internal set; }
    public static int ExitCode { get; internal set; }
    // Frame length used by Step when none is given.
    public static float StepDelta { get; set; } = 1f / 60f;
    // Prints the screen text (OnGUI lines) when it changes; on for Run, off for tests unless set.
    public static bool PrintScreen { get; set; }

    public static void RegisterScene(string path, Action build) => SceneManager.Register(path, build);
    // What Resources.Load finds under a path.
    public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);
    // Builds a prefab asset: its objects are in no scene and get no messages until instantiated.
    public static GameObject CreatePrefab(string name, Action<GameObject> build = null) {
      PlayerLoop.s_BuildingPrefab++;
      try { var go = new GameObject(name, true); build?.Invoke(go); return go; }
      finally { PlayerLoop.s_BuildingPrefab--; }
    }

    static List<(MethodInfo m, RuntimeInitializeLoadType when)> s_InitMethods;
    internal static bool s_AfterSceneLoadPending;
    // Static [RuntimeInitializeOnLoadMethod] methods of the assemblies built against this engine.
    static List<(MethodInfo, RuntimeInitializeLoadType)> InitMethods() {
      if (s_InitMethods != null) return s_InitMethods;
      var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
      var seen = new HashSet<string>();
      var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
      var entry = Assembly.GetEntryAssembly(); if (entry != null) queue.Enqueue(entry);
      while (queue.Count > 0) {
        var a = queue.Dequeue();
        if (a.IsDynamic || !seen.Add(a.FullName)) continue;
        var refs = a.GetReferencedAssemblies();
        if (!Array.Exists(refs, r => r.Name == "UnityEngine")) continue;
        foreach (var r in refs) { if (seen.Contains(r.FullName)) continue; try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { } }
        Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
        foreach (var t in types)
          foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
            var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
            if (at != null && m.GetParameters().Length == 0) found.Add((m, at.loadType));
          }
      }
      found.Sort((x, y) => Rank(x.Item2).CompareTo(Rank(y.Item2)));
      return s_InitMethods = found;
    }
    static int Rank(RuntimeInitializeLoadType t) => t switch {
      RuntimeInitializeLoadType.SubsystemRegistration => 0, RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
      RuntimeInitializeLoadType.BeforeSplashScreen => 2, RuntimeInitializeLoadType.BeforeSceneLoad => 3, _ => 4 };
    internal static void RunInitMethods(bool afterSceneLoad) {
      foreach (var (m, when) in InitMethods())
        if ((when == RuntimeInitializeLoadType.AfterSceneLoad) == afterSceneLoad)
          try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); } catch (Exception e) { Debug.LogException(e); }
    }

    // Clears all runtime state (scenes, objects, input, time, quit flag, unsaved PlayerPrefs) and runs the game's [RuntimeInitializeOnLoadMethod]
    // static resets as at startup; registrations are kept.
    public static void Reset() {
      foreach (var go in SceneManager.AllRoots()) if (!go.m_Destroyed) go.DestroyNow();
      SceneManager.Reset();
      PlayerLoop.Reset();
      InputState.Reset();
      GUIHost.Reset();
      QuitRequested = false; ExitCode = 0;
      Application.ResetEvents();
      Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
      PlayerPrefs.Reload();
      RunInitMethods(false);
      s_AfterSceneLoadPending = true;
    }
    public static void LoadScene(int index) => SceneManager.LoadScene(index);
    public static void LoadScene(string nameOrPath) => SceneManager.LoadScene(nameOrPath);

    public static void Step() => PlayerLoop.Frame(StepDelta);
    public static void Step(int frames) { for (int i = 0; i < frames && !QuitRequested; i++) PlayerLoop.Frame(StepDelta); }
    public static void Step(int frames, float dt) { for (int i = 0; i < frames && !QuitRequested; i++) PlayerLoop.Frame(dt); }
    // Steps until cond holds (checked after each frame) or maxFrames pass; true if it held.
    public static bool StepUntil(Func<bool> cond, int maxFrames = 600) {
      for (int i = 0; i < maxFrames; i++) { if (cond()) return true; if (QuitRequested) return cond(); PlayerLoop.Frame(StepDelta); }
      return cond();
    }

    static void SetFocus(bool focused) {
      Application.SetFocused(focused);
      PlayerLoop.WithContext(() => { PlayerLoop.SendAll("OnApplicationFocus", focused); return 0; });
    }
    // Sends OnApplicationQuit and Application.quitting, unloads everything (OnDisable/OnDestroy) and writes PlayerPrefs.
    public static void Shutdown() {
      PlayerLoop.WithContext(() => {
        PlayerLoop.SendAll("OnApplicationQuit", null);
        Application.RaiseQuitting();
        foreach (var go in SceneManager.AllRoots()) if (!go.m_Destroyed) go.DestroyNow();
        PlayerPrefs.Save();
        return 0;
      });
    }

    // Screen: the text lines the last OnGUI pass drew, and clicking a drawn button by its label.
    public static IReadOnlyList<string> ScreenLines => GUIHost.s_Lines;
    public static string ScreenText => string.Join("\n", GUIHost.s_Lines);
    // Clicks the button drawn last frame whose label equals (else starts with, ignoring case) label; it fires next frame.
    public static bool Click(string label) => GUIHost.QueueClick(label);
    // Sets the text of the next drawn text field whose label/contents match (or the focused field if null).
    public static void TypeText(string text, int field = 0) => GUIHost.QueueText(text, field);

    // Input for the next frame: keys and gamepad buttons pressed for one frame, or held until released.
    public static void Press(Key key) => InputState.Tap(key);
    public static void Hold(Key key) => InputState.Set(key, true);
    public static void Release(Key key) => InputState.Set(key, false);
    public static void Press(GamepadButton button) => InputState.Tap(button);
    public static void Hold(GamepadButton button) => InputState.Set(button, true);
    public static void Release(GamepadButton button) => InputState.Set(button, false);

    // Runs the loaded game in real time: terminal keys feed Keyboard/Gamepad, OnGUI text is printed when it changes.
    // Returns the exit code given to Application.Quit. Loads build scene 0 first when no scene is loaded.
    public static int Run() {
      PrintScreen = true;
      RunInitMethods(false);
      s_AfterSceneLoadPending = true;
      if (SceneManager.sceneCount == 0 && SceneManager.sceneCountInBuildSettings > 0) SceneManager.LoadScene(0);
      var terminal = new Terminal();
      terminal.Start();
      var clock = Stopwatch.StartNew();
      double last = 0;
      bool first = true;
      while (!QuitRequested) {
        terminal.Drain();
        double now = clock.Elapsed.TotalSeconds;
        float dt = first ? StepDelta : (float)Math.Min(now - last, 0.25);
        last = now;
        PlayerLoop.Frame(Math.Max(dt, 1e-4f));
        if (first) { first = false; SetFocus(true); }
        int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
        double wait = 1.0 / fps - (clock.Elapsed.TotalSeconds - now);
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
      }
      Shutdown();
      terminal.Stop();
      return ExitCode;
    }

    // Reads the terminal: keys in a terminal; lines of commands when input is piped.
    sealed class Terminal {
      readonly ConcurrentQueue<Action> m_Queue = new ConcurrentQueue<Action>();
      Thread m_Thread;
      volatile bool m_Stop;
      string m_Command;
      public void Start() {
        m_Thread = new Thread(Read) { IsBackground = true, Name = "terminal input" };
        m_Thread.Start();
      }
      public void Stop() { m_Stop = true; }
      public void Drain() { while (m_Queue.TryDequeue(out var a)) a(); }
      void Read() {
        try {
          if (Console.IsInputRedirected) {
            string line;
            while (!m_Stop && (line = Console.In.ReadLine()) != null) { var l = line; m_Queue.Enqueue(() => Command(l)); }
            return;
          }
          Console.WriteLine("[keys: arrows = d-pad/stick, Enter = confirm, Backspace = back, Esc = menu; J/L/I/K = look, Z/X/M = left/right/middle mouse button; ':' then a button label + Enter clicks it, ':' N=TEXT types into field N]");
          while (!m_Stop) { var k = Console.ReadKey(true); m_Queue.Enqueue(() => Key(k)); }
        } catch (InvalidOperationException) { } catch (System.IO.IOException) { }
      }
      void Key(ConsoleKeyInfo k) {
        if (m_Command != null) {
          if (k.Key == ConsoleKey.Enter) { var c = m_Command; m_Command = null; Console.WriteLine(); Command(c); }
          else if (k.Key == ConsoleKey.Escape) { m_Command = null; Console.WriteLine(" (cancelled)"); }
          else if (k.Key == ConsoleKey.Backspace) { if (m_Command.Length > 0) { m_Command = m_Command.Substring(0, m_Command.Length - 1); Console.Write("\b \b"); } }
          else if (k.KeyChar >= ' ') { m_Command += k.KeyChar; Console.Write(k.KeyChar); }
          return;
        }
        if (k.KeyChar == ':') { m_Command = ""; Console.Write("click: "); return; }
        InputState.FromConsole(k);
      }
      void Command(string line) {
        line = line.Trim();
        if (line.Length == 0) { InputState.FromConsole(new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false)); return; }
        int eq = line.IndexOf('=');
        if (eq >= 0 && int.TryParse("0" + line.Substring(0, eq), out int field)) { TypeText(line.Substring(eq + 1), Math.Max(0, field - 1)); return; }
        int sp = line.IndexOf(' ');
        string verb = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1);
        switch (verb) {
          case "click": if (!Click(arg)) Console.WriteLine("(no button '" + arg + "')"); break;
          case "type": TypeText(arg); break;
          case "key":
            // Terminal keys (Enter, Backspace, Escape, arrows, Tab) map as when typed; other names are a Key, a GamepadButton or a mouse name (MouseLeft/Right/Middle, LookLeft/Right/Up/Down).
            if (Enum.TryParse<ConsoleKey>(arg, true, out var ck) && (ck == ConsoleKey.Enter || ck == ConsoleKey.Backspace || ck == ConsoleKey.Escape || ck == ConsoleKey.Tab || (ck >= ConsoleKey.LeftArrow && ck <= ConsoleKey.DownArrow)))
              InputState.FromConsole(new ConsoleKeyInfo('\0', ck, false, false, false));
            else if (Enum.TryParse<Key>(arg, true, out var key)) Press(key); else if (Enum.TryParse<GamepadButton>(arg, true, out var b)) Press(b);
            else if (InputState.MouseControl(arg) is string mouse) InputState.Tap(mouse);
            break;
          case "hold": case "release":
            bool down = verb == "hold";
            if (Enum.TryParse<Key>(arg, true, out var hk)) { if (down) Hold(hk); else Release(hk); }
            else if (Enum.TryParse<GamepadButton>(arg, true, out var hb)) { if (down) Hold(hb); else Release(hb); }
            else if (InputState.MouseControl(arg) is string hm) InputState.Set(hm, down);
            break;
          case "quit": Application.Quit(0); break;
          default: if (!Click(line)) Console.WriteLine("(no button '" + line + "'; commands: LABEL, click LABEL, N=TEXT or type TEXT for field N, key|hold|release NAME, quit)"); break;
        }
      }
    }
  }
}
