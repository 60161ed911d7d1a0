// Stand-in for Unity's Application, Debug, PlayerPrefs (saved to a file), QualitySettings, Screen, Cursor,
// JsonUtility and Resources (what the program registers).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine {
  public enum LogType { Error, Assert, Warning, Log, Exception }
  public enum StackTraceLogType { None, ScriptOnly, Full }

  public static class Application {
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    public static event Action quitting;
    public static bool isPlaying => true;
    public static bool isFocused { get; internal set; } = true;
    public static bool runInBackground { get; set; }
    public static int targetFrameRate { get; set; } = -1;
    public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManager.CanLoad(levelName);
    public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManager.sceneCountInBuildSettings;
    public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }
    public static void Quit() => Quit(0);
    public static void Quit(int exitCode) { if (Engine.QuitRequested) return; Engine.QuitRequested = true; Engine.ExitCode = exitCode; }
    internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
    internal static void SetFocused(bool focused) { isFocused = focused; }
    internal static void RaiseLog(string msg, string stack, LogType type) {
      if (Environment.CurrentManagedThreadId == PlayerLoop.s_Context.m_ThreadId) logMessageReceived?.Invoke(msg, stack, type);
    }
    internal static void ResetEvents() { logMessageReceived = null; quitting = null; isFocused = true; targetFrameRate = -1; runInBackground = false; }
  }

  public static class Debug {
    static readonly object s_Lock = new object();
    [ThreadStatic] static bool t_InLog;
    // Where log lines go (the console by default); the program or tests may replace it.
    static TextWriter s_Output;
    public static TextWriter Output { get => s_Output ?? Console.Out; set => s_Output = value; }
    public static void Log(object message) => Write(LogType.Log, message, null);
    public static void Log(object message, Object context) => Write(LogType.Log, message, null);
    public static void LogWarning(object message) => Write(LogType.Warning, message, null);
    public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
    public static void LogError(object message) => Write(LogType.Error, message, null);
    public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
    public static void LogException(Exception exception) => LogException(exception, null);
    public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
    public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
    public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
    /// <summary>
    /// DrawLine overloads draw nothing here, where Unity draws the line in the Scene view.
    /// </summary>
    public static void DrawLine(Vector3 start, Vector3 end) { }
    public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0, bool depthTest = true) { }
    static void Write(LogType type, object message, string stack) {
      string text = message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : message?.ToString() ?? "Null";
      lock (s_Lock) {
        var o = Output;
        if (o != null) {
          string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
          o.WriteLine(prefix + text);
          if (type == LogType.Exception && stack != null) o.WriteLine(stack);
          o.Flush();
        }
      }
      if (t_InLog) return;
      t_InLog = true;
      try { Application.RaiseLog(text, stack ?? "", type); } catch (Exception) { } finally { t_InLog = false; }
    }
  }

  public static class PlayerPrefs {
    static Dictionary<string, object> s_Values;
    static string s_Folder;
    // The folder holding prefs.txt: a folder named after the entry assembly in the user's data folder; tests may set it.
    public static string Folder {
      get {
        if (s_Folder != null) return s_Folder;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), Assembly.GetEntryAssembly()?.GetName().Name ?? "Player");
      }
      set { s_Folder = value; s_Values = null; }
    }
    static string FilePath => Path.Combine(Folder, "prefs.txt");
    static Dictionary<string, object> Values {
      get {
        if (s_Values != null) return s_Values;
        s_Values = new Dictionary<string, object>();
        try {
          if (File.Exists(FilePath))
            foreach (var line in File.ReadAllLines(FilePath)) {
              var p = line.Split('\t');
              if (p.Length != 3) continue;
              string key = Uri.UnescapeDataString(p[1]), val = Uri.UnescapeDataString(p[2]);
              switch (p[0]) {
                case "i": if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) s_Values[key] = i; break;
                case "f": if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var fl)) s_Values[key] = fl; break;
                case "s": s_Values[key] = val; break;
              }
            }
        } catch (IOException) { }
        return s_Values;
      }
    }
    public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public static void SetInt(string key, int value) => Values[key] = value;
    public static void SetFloat(string key, float value) => Values[key] = value;
    public static void SetString(string key, string value) => Values[key] = value ?? "";
    public static void Save() {
      var sb = new StringBuilder();
      foreach (var kv in Values) {
        string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
        string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
        sb.Append(t).Append('\t').Append(Uri.EscapeDataString(kv.Key)).Append('\t').Append(Uri.EscapeDataString(v)).Append('\n');
      }
      try { Directory.CreateDirectory(Folder); File.WriteAllText(FilePath, sb.ToString()); }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Debug.LogWarning("PlayerPrefs could not be saved: " + e.Message); }
    }
    internal static void Reload() { s_Values = null; }
  }

  public static class QualitySettings {
    public static int vSyncCount { get; set; } = 1;
  }

  public static class Screen {
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
    // The player keeps the window mode between runs in its preferences (written with them).
    public static bool fullScreen { get => PlayerPrefs.GetInt("Screen.FullScreen", 1) == 1; set => PlayerPrefs.SetInt("Screen.FullScreen", value ? 1 : 0); }
  }

  public enum CursorLockMode { None, Locked, Confined }
  public static class Cursor {
    /// <summary>
    /// Changing lockState or visible only stores the value here; Unity locks or hides the system
    /// cursor.
    /// </summary>
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
  }

  public static class JsonUtility {
    public static string ToJson(object obj) => ToJson(obj, false);
    /// <summary>
    /// prettyPrint is ignored, so output is always on one line, unlike Unity, which indents it when
    /// true.
    /// </summary>
    public static string ToJson(object obj, bool prettyPrint) {
      if (obj == null) return "";
      var sb = new StringBuilder();
      WriteObject(sb, obj, 0);
      return sb.ToString();
    }
    static void WriteObject(StringBuilder sb, object obj, int depth) {
      sb.Append('{');
      bool first = true;
      for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          if (f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
          if (!first) sb.Append(','); first = false;
          sb.Append('"').Append(f.Name).Append("\":");
          WriteValue(sb, f.GetValue(obj), depth + 1);
        }
      sb.Append('}');
    }
    static void WriteValue(StringBuilder sb, object v, int depth) {
      switch (v) {
        // A null field of any type is written as {} (or null past depth 8), while Unity writes a
        // null string field as "".
        case null: sb.Append(depth > 8 ? "null" : "{}"); return;
        // Only backslash and quote are escaped here, so a newline or other control character goes
        // out raw; Unity escapes those.
        case string s: sb.Append('"').Append(s.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"'); return;
        case bool b: sb.Append(b ? "true" : "false"); return;
        case Enum e: sb.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture)); return;
        case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
        case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
        case IFormattable n when v.GetType().IsPrimitive: sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); return;
        case System.Collections.IEnumerable list:
          sb.Append('['); bool first = true;
          foreach (var x in list) { if (!first) sb.Append(','); first = false; WriteValue(sb, x, depth + 1); }
          sb.Append(']'); return;
        case Object o: sb.Append("{\"instanceID\":").Append(o.GetInstanceID()).Append('}'); return;
        default: if (depth > 8) sb.Append("{}"); else WriteObject(sb, v, depth); return;
      }
    }
  }

  public static class Resources {
    static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();
    internal static void Register(string path, Object asset) => s_Assets[path] = asset;
    public static T Load<T>(string path) where T : Object => s_Assets.TryGetValue(path, out var o) ? o as T : null;
    public static Object Load(string path) => s_Assets.TryGetValue(path, out var o) ? o : null;
    /// <summary>
    /// Frees nothing and completes at once here, where Unity unloads unused assets and completes
    /// the operation later.
    /// </summary>
    public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
  }
}
