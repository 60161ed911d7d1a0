// Stand-in for Unity's Input System: Keyboard, Mouse, Gamepad (and DualShockGamepad) with controls read per frame,
// onDeviceChange, and InputActionAsset/Map/Action with bindings by path. Terminal keys and test presses feed the devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls {
  public abstract class InputControl {
    public string name { get; internal set; }
    /// <summary>
    /// displayName repeats the control name here, such as leftButton; Unity gives a readable label
    /// instead.
    /// </summary>
    public string displayName => name;
    public InputDevice device { get; internal set; }
    /// <summary>
    /// Children of a stick keep only their own name, so the x of leftStick gets the path
    /// /Gamepad/x, where Unity gives /Gamepad/leftStick/x.
    /// </summary>
    public string path => "/" + device?.name + "/" + name;
    internal abstract float Magnitude(bool previous);
    public override string ToString() => path;
  }
  public abstract class InputControl<TValue> : InputControl where TValue : struct {
    public abstract TValue ReadValue();
    public TValue ReadUnprocessedValue() => ReadValue();
    public abstract TValue ReadValueFromPreviousFrame();
  }
  public class AxisControl : InputControl<float> {
    internal float m_Value, m_Prev;
    internal Func<bool, float> m_Source;
    public override float ReadValue() => m_Source != null ? m_Source(false) : m_Value;
    public override float ReadValueFromPreviousFrame() => m_Source != null ? m_Source(true) : m_Prev;
    internal override float Magnitude(bool previous) => Math.Abs(previous ? ReadValueFromPreviousFrame() : ReadValue());
  }
  public class ButtonControl : AxisControl {
    const float pressPoint = 0.5f;
    public bool isPressed => ReadValue() >= pressPoint;
    public bool wasPressedThisFrame => isPressed && !(ReadValueFromPreviousFrame() >= pressPoint);
    public bool wasReleasedThisFrame => !isPressed && ReadValueFromPreviousFrame() >= pressPoint;
  }
  public class KeyControl : ButtonControl { public Key keyCode { get; internal set; } }
  public class AnyKeyControl : ButtonControl { }
  public class Vector2Control : InputControl<Vector2> {
    internal Vector2 m_Value, m_Prev;
    public AxisControl x { get; }
    public AxisControl y { get; }
    public Vector2Control() {
      x = new AxisControl { name = "x", m_Source = p => (p ? m_Prev : m_Value).x };
      y = new AxisControl { name = "y", m_Source = p => (p ? m_Prev : m_Value).y };
    }
    public override Vector2 ReadValue() => m_Value;
    public override Vector2 ReadValueFromPreviousFrame() => m_Prev;
    internal override float Magnitude(bool previous) => (previous ? m_Prev : m_Value).magnitude;
    internal virtual IEnumerable<InputControl> Children() { yield return x; yield return y; }
  }
  public class StickControl : Vector2Control {
    public ButtonControl up { get; }
    public ButtonControl down { get; }
    public ButtonControl left { get; }
    public ButtonControl right { get; }
    public StickControl() {
      up = new ButtonControl { name = "up", m_Source = p => Math.Max(0, (p ? m_Prev : m_Value).y) };
      down = new ButtonControl { name = "down", m_Source = p => Math.Max(0, -(p ? m_Prev : m_Value).y) };
      left = new ButtonControl { name = "left", m_Source = p => Math.Max(0, -(p ? m_Prev : m_Value).x) };
      right = new ButtonControl { name = "right", m_Source = p => Math.Max(0, (p ? m_Prev : m_Value).x) };
    }
    internal override IEnumerable<InputControl> Children() => new InputControl[] { x, y, up, down, left, right };
  }
  public class DpadControl : StickControl { }
}

namespace UnityEngine.InputSystem {
  public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }
  public enum GamepadButton { DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West, LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select, LeftTrigger, RightTrigger }
  public enum Key {
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
    Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
    CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
    F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
  }

  public abstract class InputDevice {
    public string name { get; internal set; }
    public string displayName => name;
    public bool added { get; internal set; } = true;
    public bool enabled => added;
    internal readonly List<InputControl> m_Controls = new List<InputControl>();
    public IReadOnlyList<InputControl> allControls => m_Controls;
    internal T Add<T>(T c, string name) where T : InputControl {
      c.name = name; c.device = this; m_Controls.Add(c);
      if (c is Vector2Control v) foreach (var ch in v.Children()) { ch.device = this; m_Controls.Add(ch); }
      return c;
    }
    public InputControl TryGetChildControl(string path) {
      path = path.Trim('/');
      foreach (var c in m_Controls) if (string.Equals(c.name, path, StringComparison.OrdinalIgnoreCase)) return c;
      int slash = path.IndexOf('/');
      if (slash > 0) {
        string head = path.Substring(0, slash), tail = path.Substring(slash + 1);
        foreach (var c in m_Controls)
          if (c is Vector2Control v && string.Equals(c.name, head, StringComparison.OrdinalIgnoreCase))
            foreach (var ch in v.Children()) if (string.Equals(ch.name, tail, StringComparison.OrdinalIgnoreCase)) return ch;
      }
      return null;
    }
    public override string ToString() => name;
  }
  public class Pointer : InputDevice {
    public Vector2Control position { get; }
    public Vector2Control delta { get; }
    public Pointer() { position = Add(new Vector2Control(), "position"); delta = Add(new Vector2Control(), "delta"); }
  }
  public class Mouse : Pointer {
    public static Mouse current { get; internal set; }
    public ButtonControl leftButton { get; }
    public ButtonControl rightButton { get; }
    public ButtonControl middleButton { get; }
    public Mouse() {
      name = "Mouse";
      leftButton = Add(new ButtonControl(), "leftButton"); rightButton = Add(new ButtonControl(), "rightButton");
      middleButton = Add(new ButtonControl(), "middleButton");
    }
  }
  public class Keyboard : InputDevice {
    public static Keyboard current { get; internal set; }
    readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
    public AnyKeyControl anyKey { get; }
    public Keyboard() {
      name = "Keyboard";
      anyKey = Add(new AnyKeyControl(), "anyKey");
      foreach (Key k in Enum.GetValues(typeof(Key))) {
        if (k == Key.None) continue;
        string n = k.ToString(); n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
        var kc = Add(new KeyControl { keyCode = k }, n);
        m_Keys[k] = kc;
      }
      anyKey.m_Source = p => m_Keys.Values.Any(kc => (p ? kc.m_Prev : kc.m_Value) >= 0.5f) ? 1f : 0f;
    }
    public KeyControl escapeKey => m_Keys[Key.Escape];
    public KeyControl leftBracketKey => m_Keys[Key.LeftBracket];
    public KeyControl rightBracketKey => m_Keys[Key.RightBracket];
    public KeyControl eKey => m_Keys[Key.E];
    public KeyControl fKey => m_Keys[Key.F];
    public KeyControl oKey => m_Keys[Key.O];
    public KeyControl qKey => m_Keys[Key.Q];
    public KeyControl rKey => m_Keys[Key.R];
    public KeyControl tKey => m_Keys[Key.T];
    public KeyControl vKey => m_Keys[Key.V];
  }
  public class Gamepad : InputDevice {
    public static Gamepad current { get; internal set; }
    public ButtonControl buttonSouth { get; }
    public ButtonControl buttonEast { get; }
    public ButtonControl buttonWest { get; }
    public ButtonControl buttonNorth { get; }
    public ButtonControl leftShoulder { get; }
    public ButtonControl rightShoulder { get; }
    public ButtonControl leftTrigger { get; }
    public ButtonControl rightTrigger { get; }
    public ButtonControl startButton { get; }
    public ButtonControl selectButton { get; }
    public ButtonControl leftStickButton { get; }
    public ButtonControl rightStickButton { get; }
    public DpadControl dpad { get; }
    public StickControl leftStick { get; }
    public StickControl rightStick { get; }
    public Gamepad() {
      name = "Gamepad";
      buttonSouth = Add(new ButtonControl(), "buttonSouth"); buttonEast = Add(new ButtonControl(), "buttonEast");
      buttonWest = Add(new ButtonControl(), "buttonWest"); buttonNorth = Add(new ButtonControl(), "buttonNorth");
      leftShoulder = Add(new ButtonControl(), "leftShoulder"); rightShoulder = Add(new ButtonControl(), "rightShoulder");
      leftTrigger = Add(new ButtonControl(), "leftTrigger"); rightTrigger = Add(new ButtonControl(), "rightTrigger");
      startButton = Add(new ButtonControl(), "start"); selectButton = Add(new ButtonControl(), "select");
      leftStickButton = Add(new ButtonControl(), "leftStickPress"); rightStickButton = Add(new ButtonControl(), "rightStickPress");
      dpad = Add(new DpadControl(), "dpad"); leftStick = Add(new StickControl(), "leftStick"); rightStick = Add(new StickControl(), "rightStick");
    }
    public ButtonControl this[GamepadButton b] => b switch {
      GamepadButton.DpadUp => dpad.up, GamepadButton.DpadDown => dpad.down, GamepadButton.DpadLeft => dpad.left, GamepadButton.DpadRight => dpad.right,
      GamepadButton.North => buttonNorth, GamepadButton.East => buttonEast, GamepadButton.South => buttonSouth, GamepadButton.West => buttonWest,
      GamepadButton.LeftStick => leftStickButton, GamepadButton.RightStick => rightStickButton, GamepadButton.LeftShoulder => leftShoulder,
      GamepadButton.RightShoulder => rightShoulder, GamepadButton.Start => startButton, GamepadButton.Select => selectButton,
      GamepadButton.LeftTrigger => leftTrigger, _ => rightTrigger };
    /// <summary>
    /// Does nothing in this stub; Unity drives the pad's rumble motors where the device supports
    /// them.
    /// </summary>
    public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
  }

  public static class InputSystem {
    /// <summary>
    /// No code here raises this event, so its handlers never run; Unity raises it when devices are
    /// added, removed or changed.
    /// </summary>
    public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
    internal static void ResetEvents() => onDeviceChange = null;
  }

  // Device state for the current frame: test presses, held keys and terminal keys applied at the start of each frame.
  static class InputState {
    internal static Keyboard s_Keyboard; internal static Mouse s_Mouse; internal static Gamepad s_Gamepad;
    static readonly HashSet<object> s_Held = new HashSet<object>();
    static readonly HashSet<object> s_Tapped = new HashSet<object>();
    static readonly Dictionary<object, double> s_Timed = new Dictionary<object, double>();
    internal static Vector2 s_LeftStick, s_RightStick, s_MousePos, s_MouseDelta;
    internal static float s_LeftTrigger, s_RightTrigger;
    const double kTerminalHold = 0.12;
    // The mouse as held names: its buttons, and the look moving its delta by kLookSpeed pixels a second while held.
    // Terminal letters the game does not read stand for them, in this order: Z, X, M, J, L, I, K.
    static readonly string[] s_MouseControls = { "MouseLeft", "MouseRight", "MouseMiddle", "LookLeft", "LookRight", "LookUp", "LookDown" };
    const string kMouseLetters = "ZXMJLIK";
    const float kLookSpeed = 900f;
    internal static string MouseControl(string name) => Array.Find(s_MouseControls, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    static InputState() { Reset(); }
    internal static void Reset() {
      s_Keyboard = new Keyboard(); s_Mouse = new Mouse(); s_Gamepad = new Gamepad();
      Keyboard.current = s_Keyboard; Mouse.current = s_Mouse; Gamepad.current = s_Gamepad;
      s_Held.Clear(); s_Tapped.Clear(); s_Timed.Clear();
      s_LeftStick = s_RightStick = s_MouseDelta = Vector2.zero; s_MousePos = new Vector2(-1000, -1000); s_LeftTrigger = s_RightTrigger = 0;
      InputSystem.ResetEvents();
    }
    internal static void Tap(object key) { lock (s_Tapped) s_Tapped.Add(key); }
    internal static void Set(object key, bool down) { lock (s_Tapped) { if (down) s_Held.Add(key); else s_Held.Remove(key); } }
    static void HoldFor(object key) { s_Timed[key] = Time.realtimeSinceStartupAsDouble + kTerminalHold; }

    /// <summary>
    /// Terminal arrows, Enter, Backspace and Escape press a keyboard key and a gamepad button at
    /// once, and the arrows also steer the left stick while it is at zero, which a keyboard never
    /// does in Unity.
    /// </summary>
    internal static void FromConsole(ConsoleKeyInfo k) {
      switch (k.Key) {
        case ConsoleKey.UpArrow: HoldFor(Key.UpArrow); HoldFor(GamepadButton.DpadUp); return;
        case ConsoleKey.DownArrow: HoldFor(Key.DownArrow); HoldFor(GamepadButton.DpadDown); return;
        case ConsoleKey.LeftArrow: HoldFor(Key.LeftArrow); HoldFor(GamepadButton.DpadLeft); return;
        case ConsoleKey.RightArrow: HoldFor(Key.RightArrow); HoldFor(GamepadButton.DpadRight); return;
        case ConsoleKey.Enter: HoldFor(Key.Enter); HoldFor(GamepadButton.South); return;
        case ConsoleKey.Backspace: HoldFor(Key.Backspace); HoldFor(GamepadButton.East); return;
        case ConsoleKey.Escape: HoldFor(Key.Escape); HoldFor(GamepadButton.Start); return;
        case ConsoleKey.Tab: HoldFor(Key.Tab); return;
        case ConsoleKey.Spacebar: HoldFor(Key.Space); return;
      }
      char c = char.ToUpperInvariant(k.KeyChar);
      if (c >= 'A' && c <= 'Z') {
        HoldFor(Key.A + (c - 'A')); if (char.IsUpper(k.KeyChar)) HoldFor(Key.LeftShift);
        int mouse = kMouseLetters.IndexOf(c); if (mouse >= 0) HoldFor(s_MouseControls[mouse]);
      }
      else if (c >= '1' && c <= '9') HoldFor(Key.Digit1 + (c - '1'));
      else if (c == '0') HoldFor(Key.Digit0);
      else if (c == '[') HoldFor(Key.LeftBracket);
      else if (c == ']') HoldFor(Key.RightBracket);
      else if (c == '-') HoldFor(Key.Minus);
      else if (c == '=') HoldFor(Key.Equals);
    }

    internal static void BeginFrame() {
      double now = Time.realtimeSinceStartupAsDouble;
      lock (s_Tapped) {
        bool IsDown(object key) => s_Held.Contains(key) || s_Tapped.Contains(key) || (s_Timed.TryGetValue(key, out var until) && until >= now);
        foreach (var c in s_Keyboard.m_Controls) if (c is KeyControl kc) { kc.m_Prev = kc.m_Value; kc.m_Value = IsDown(kc.keyCode) ? 1 : 0; }
        var pad = s_Gamepad;
        foreach (GamepadButton b in Enum.GetValues(typeof(GamepadButton))) {
          if (b <= GamepadButton.DpadRight) continue;
          var bc = pad[b]; bc.m_Prev = bc.m_Value; bc.m_Value = IsDown(b) ? 1 : 0;
        }
        pad.leftTrigger.m_Value = Math.Max(pad.leftTrigger.m_Value, s_LeftTrigger);
        pad.rightTrigger.m_Value = Math.Max(pad.rightTrigger.m_Value, s_RightTrigger);
        var dpad = new Vector2((IsDown(GamepadButton.DpadRight) ? 1 : 0) - (IsDown(GamepadButton.DpadLeft) ? 1 : 0), (IsDown(GamepadButton.DpadUp) ? 1 : 0) - (IsDown(GamepadButton.DpadDown) ? 1 : 0));
        pad.dpad.m_Prev = pad.dpad.m_Value; pad.dpad.m_Value = dpad;
        var ls = s_LeftStick;
        bool arrows = false; foreach (var k in s_Timed.Keys) if (k is GamepadButton gb && gb <= GamepadButton.DpadRight && s_Timed[k] >= now) arrows = true;
        if (arrows && ls == Vector2.zero) ls = dpad.sqrMagnitude > 1 ? dpad.normalized : dpad;
        pad.leftStick.m_Prev = pad.leftStick.m_Value; pad.leftStick.m_Value = ls;
        pad.rightStick.m_Prev = pad.rightStick.m_Value; pad.rightStick.m_Value = s_RightStick;
        var m = s_Mouse;
        m.position.m_Prev = m.position.m_Value; m.position.m_Value = s_MousePos;
        s_MouseDelta += new Vector2((IsDown("LookRight") ? 1 : 0) - (IsDown("LookLeft") ? 1 : 0), (IsDown("LookUp") ? 1 : 0) - (IsDown("LookDown") ? 1 : 0)) * (kLookSpeed * Time.unscaledDeltaTime);
        m.delta.m_Prev = m.delta.m_Value; m.delta.m_Value = s_MouseDelta; s_MouseDelta = Vector2.zero;
        m.leftButton.m_Prev = m.leftButton.m_Value; m.leftButton.m_Value = IsDown("MouseLeft") ? 1 : 0;
        m.rightButton.m_Prev = m.rightButton.m_Value; m.rightButton.m_Value = IsDown("MouseRight") ? 1 : 0;
        m.middleButton.m_Prev = m.middleButton.m_Value; m.middleButton.m_Value = IsDown("MouseMiddle") ? 1 : 0;
        s_Tapped.Clear();
        var expired = new List<object>(); foreach (var kv in s_Timed) if (kv.Value < now) expired.Add(kv.Key);
        foreach (var k in expired) s_Timed.Remove(k);
      }
    }
  }

  // ---- actions ----
  public enum InputActionType { Value, Button, PassThrough }

  public struct InputBinding {
    public string name { get; set; }
    public string path { get; set; }
    public string overridePath { get; set; }
    public string action { get; set; }
    public string groups { get; set; }
    public bool isComposite { get; set; }
    public bool isPartOfComposite { get; set; }
    public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
  }

  public sealed class InputAction {
    internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
    public string name { get; }
    public InputActionType type { get; }
    public InputActionMap actionMap { get; internal set; }
    public bool enabled => actionMap != null && actionMap.enabled;
    public IReadOnlyList<InputBinding> bindings => m_Bindings;
    /// <summary>
    /// Set only by ReadValue, and to null while disabled; in Unity it follows whichever control
    /// last drove the action.
    /// </summary>
    public InputControl activeControl { get; private set; }
    public InputAction(string name = null, InputActionType type = InputActionType.Value) { this.name = name; this.type = type; }

    public BindingSyntax AddBinding(string path) { m_Bindings.Add(new InputBinding { path = path, action = name }); return new BindingSyntax(); }
    public CompositeSyntax AddCompositeBinding(string composite) { m_Bindings.Add(new InputBinding { path = composite, action = name, isComposite = true }); return new CompositeSyntax(this); }
    public readonly struct BindingSyntax { }
    public readonly struct CompositeSyntax {
      readonly InputAction a; internal CompositeSyntax(InputAction a) { this.a = a; }
      public CompositeSyntax With(string part, string path, string groups = null) { a.m_Bindings.Add(new InputBinding { name = part, path = path, action = a.name, groups = groups, isPartOfComposite = true }); return this; }
    }
    /// <summary>
    /// The enabled flag lives on the map, so Enable or Disable on one action switches every action
    /// of its map; Unity switches actions one by one.
    /// </summary>
    public void Enable() { if (actionMap == null) actionMap = new InputActionMap(null) { }; actionMap.Enable(); }
    public void Disable() => actionMap?.Disable();

    static InputControl Resolve(string path) {
      // Only paths of the form <layout>control resolve, for the Keyboard, Mouse, Pointer, Gamepad
      // and DualShockGamepad layouts; absolute paths, wildcards and usages, which Unity accepts,
      // give null. DualShockGamepad bindings resolve only while Gamepad.current is a
      // DualShockGamepad.
      if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return null;
      int close = path.IndexOf('>');
      string layout = path.Substring(1, close - 1), rest = path.Substring(close + 1);
      InputDevice dev = layout switch { "Keyboard" => Keyboard.current, "Mouse" => Mouse.current, "Pointer" => Mouse.current, "Gamepad" => Gamepad.current, "DualShockGamepad" => Gamepad.current as DualShock.DualShockGamepad, _ => null };
      return dev?.TryGetChildControl(rest);
    }
    // Evaluates the bindings: the most actuated one wins (as the input system resolves conflicts).
    Vector2 Evaluate(bool previous, out InputControl control) {
      control = null;
      Vector2 best = Vector2.zero; float bestMag = 0f;
      for (int i = 0; i < m_Bindings.Count; i++) {
        var b = m_Bindings[i];
        if (b.isComposite) {
          Vector2 v = Vector2.zero; InputControl part = null; float mag = 0;
          int j = i + 1;
          for (; j < m_Bindings.Count && m_Bindings[j].isPartOfComposite; j++) {
            var c = Resolve(m_Bindings[j].effectivePath);
            if (c == null) continue;
            float a = c.Magnitude(previous);
            if (a <= 0) continue;
            // Parts are read by name alone, whatever the composite kind: up, down, left, right,
            // positive and negative add or subtract their actuation, and any other part name, such
            // as a modifier, feeds x on its own, so unlike Unity no part gates another.
            switch (m_Bindings[j].name?.ToLowerInvariant()) {
              case "up": v.y += a; break; case "down": v.y -= a; break; case "left": v.x -= a; break; case "right": v.x += a; break;
              case "positive": v.x += a; break; case "negative": v.x -= a; break; default: v.x = Math.Max(v.x, a); break;
            }
            if (a > mag) { mag = a; part = c; }
          }
          i = j - 1;
          if (v.sqrMagnitude > 1) v = v.normalized;
          if (v.magnitude > bestMag) { bestMag = v.magnitude; best = v; control = part; }
          continue;
        }
        if (b.isPartOfComposite) continue;
        var ctl = Resolve(b.effectivePath);
        if (ctl == null) continue;
        float m = ctl.Magnitude(previous);
        if (m > bestMag) {
          bestMag = m; control = ctl;
          best = ctl is Vector2Control v2 ? (previous ? v2.ReadValueFromPreviousFrame() : v2.ReadValue()) : ctl is AxisControl ax ? new Vector2(previous ? ax.ReadValueFromPreviousFrame() : ax.ReadValue(), 0) : Vector2.zero;
        }
      }
      return best;
    }
    public TValue ReadValue<TValue>() where TValue : struct {
      if (!enabled) { activeControl = null; return default; }
      var v = Evaluate(false, out var c);
      activeControl = c;
      // Only Vector2 and float are read; any other TValue gives its default, where Unity reads the
      // control's own type or throws on a mismatch.
      object r = typeof(TValue) == typeof(Vector2) ? v : typeof(TValue) == typeof(float) ? (c is Vector2Control ? v.magnitude : v.x) : (object)default(TValue);
      return (TValue)r;
    }
    bool Pressed(bool previous) { var v = Evaluate(previous, out _); return v.magnitude >= 0.5f; }
    public bool IsPressed() => enabled && Pressed(false);
    public bool WasPressedThisFrame() => enabled && Pressed(false) && !Pressed(true);
  }

  public sealed class InputActionMap {
    internal readonly List<InputAction> m_Actions = new List<InputAction>();
    public string name { get; }
    public bool enabled { get; private set; }
    public InputActionAsset asset { get; internal set; }
    public IReadOnlyList<InputAction> actions => m_Actions;
    public InputActionMap(string name) { this.name = name; }
    public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null) {
      var a = new InputAction(name, type) { actionMap = this };
      if (binding != null) a.AddBinding(binding);
      m_Actions.Add(a);
      return a;
    }
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) {
      // Matches names only, ignoring case; Unity also accepts an action ID.
      foreach (var a in m_Actions) if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
      if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'", nameof(actionNameOrId));
      return null;
    }
    public void Enable() => enabled = true;
    public void Disable() => enabled = false;
  }

  public sealed class InputActionAsset : ScriptableObject {
    internal readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
    public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name) { asset = this }; m_Maps.Add(m); return m; }
    public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) {
      foreach (var m in m_Maps) if (string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return m;
      if (throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "' in asset '" + name + "'", nameof(nameOrId));
      return null;
    }
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) {
      int slash = actionNameOrId.IndexOf('/');
      if (slash > 0) return FindActionMap(actionNameOrId.Substring(0, slash), throwIfNotFound)?.FindAction(actionNameOrId.Substring(slash + 1), throwIfNotFound);
      foreach (var m in m_Maps) { var a = m.FindAction(actionNameOrId); if (a != null) return a; }
      if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'", nameof(actionNameOrId));
      return null;
    }
    public void Enable() { foreach (var m in m_Maps) m.Enable(); }
    public void Disable() { foreach (var m in m_Maps) m.Disable(); }

    sealed class BindingDto { public string name { get; set; } public string path { get; set; } public string overridePath { get; set; } public string groups { get; set; } public bool isComposite { get; set; } public bool isPartOfComposite { get; set; } }
    sealed class ActionDto { public string name { get; set; } public InputActionType type { get; set; } public List<BindingDto> bindings { get; set; } = new List<BindingDto>(); }
    sealed class MapDto { public string name { get; set; } public List<ActionDto> actions { get; set; } = new List<ActionDto>(); }
    sealed class AssetDto { public string name { get; set; } public List<MapDto> maps { get; set; } = new List<MapDto>(); }
    sealed class OverrideDto { public string map { get; set; } public string action { get; set; } public int index { get; set; } public string path { get; set; } }
    sealed class OverridesDto { public List<OverrideDto> bindings { get; set; } = new List<OverrideDto>(); }

    /// <summary>
    /// Bindings are nested under each action in a JSON layout of its own, unlike Unity's asset
    /// JSON, which lists bindings per map, so JSON written by Unity does not round-trip through
    /// FromJson.
    /// </summary>
    public string ToJson() {
      var dto = new AssetDto { name = name };
      foreach (var m in m_Maps) {
        var md = new MapDto { name = m.name };
        foreach (var a in m.m_Actions) {
          var ad = new ActionDto { name = a.name, type = a.type };
          foreach (var b in a.m_Bindings) ad.bindings.Add(new BindingDto { name = b.name, path = b.path, overridePath = b.overridePath, groups = b.groups, isComposite = b.isComposite, isPartOfComposite = b.isPartOfComposite });
          md.actions.Add(ad);
        }
        dto.maps.Add(md);
      }
      return JsonSerializer.Serialize(dto);
    }
    public static InputActionAsset FromJson(string json) {
      var dto = JsonSerializer.Deserialize<AssetDto>(json);
      var asset = CreateInstance<InputActionAsset>();
      asset.name = dto.name ?? "";
      foreach (var md in dto.maps) {
        var m = asset.AddActionMap(md.name);
        foreach (var ad in md.actions) {
          var a = m.AddAction(ad.name, ad.type);
          foreach (var b in ad.bindings) a.m_Bindings.Add(new InputBinding { name = b.name, path = b.path, overridePath = b.overridePath, groups = b.groups, action = ad.name, isComposite = b.isComposite, isPartOfComposite = b.isPartOfComposite });
        }
      }
      return asset;
    }
    /// <summary>
    /// Overrides are stored by map name, action name and binding index rather than in Unity's
    /// format keyed by binding ID, and LoadBindingOverridesFromJson reads only this form, skipping
    /// entries whose map, action or index no longer matches.
    /// </summary>
    public string SaveBindingOverridesAsJson() {
      var dto = new OverridesDto();
      foreach (var m in m_Maps) foreach (var a in m.m_Actions)
        for (int i = 0; i < a.m_Bindings.Count; i++)
          if (!string.IsNullOrEmpty(a.m_Bindings[i].overridePath)) dto.bindings.Add(new OverrideDto { map = m.name, action = a.name, index = i, path = a.m_Bindings[i].overridePath });
      return JsonSerializer.Serialize(dto);
    }
    public void LoadBindingOverridesFromJson(string json, bool removeExisting = true) {
      if (removeExisting) foreach (var m in m_Maps) foreach (var a in m.m_Actions) for (int i = 0; i < a.m_Bindings.Count; i++) { var b = a.m_Bindings[i]; b.overridePath = null; a.m_Bindings[i] = b; }
      if (string.IsNullOrEmpty(json)) return;
      var dto = JsonSerializer.Deserialize<OverridesDto>(json);
      foreach (var o in dto.bindings) {
        var a = FindActionMap(o.map)?.FindAction(o.action);
        if (a == null || o.index < 0 || o.index >= a.m_Bindings.Count) continue;
        var b = a.m_Bindings[o.index]; b.overridePath = o.path; a.m_Bindings[o.index] = b;
      }
    }
  }
}

namespace UnityEngine.InputSystem.DualShock {
  public class DualShockGamepad : Gamepad { public DualShockGamepad() { name = "DualShockGamepad"; } }
}
