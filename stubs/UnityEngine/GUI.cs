// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility, Event): OnGUI runs Layout and
// Repaint passes each frame; what it draws (labels, buttons, fields, sliders) becomes text lines for the terminal, and
// buttons can be clicked by label (Engine.Click), which makes them return true in a MouseUp pass.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine {
  public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
  public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
  public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
  public enum FocusType { Native, Keyboard, Passive }
  public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }

  public sealed class Event {
    public static Event current { get; set; }
    public EventType type { get; set; }
    public Vector2 mousePosition { get; set; } = new Vector2(-1000, -1000);
    public Vector2 delta { get; set; }
    public int button { get; set; }
    public char character { get; set; }
    public bool shift { get; set; }
    public bool control { get; set; }
    public void Use() { type = EventType.Used; }
  }

  public class GUIContent {
    public static readonly GUIContent none = new GUIContent("");
    public string text { get; set; } = "";
    public Texture image { get; set; }
    public string tooltip { get; set; } = "";
    public GUIContent() { }
    public GUIContent(string text) { this.text = text ?? ""; }
    public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
    public GUIContent(Texture image) { this.image = image; }
    public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
  }

  public sealed class GUIStyleState {
    public Color textColor = Color.black;
    public Texture2D background;
    internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
  }

  public sealed class GUIStyle {
    public static GUIStyle none => new GUIStyle();
    public string name { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
    public RectOffset padding { get; set; } = new RectOffset();
    public RectOffset margin { get; set; } = new RectOffset();
    public RectOffset border { get; set; } = new RectOffset();
    public RectOffset overflow { get; set; } = new RectOffset();
    public GUIStyleState normal { get; set; } = new GUIStyleState();
    public GUIStyleState hover { get; set; } = new GUIStyleState();
    public GUIStyleState active { get; set; } = new GUIStyleState();
    public GUIStyleState focused { get; set; } = new GUIStyleState();
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) {
      if (other == null) return;
      name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
      wordWrap = other.wordWrap; richText = other.richText;
      padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
      margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
      border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
      overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
      normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
    }
    float Size => fontSize > 0 ? fontSize : 13f;
    public float lineHeight => MathF.Ceiling(Size * 1.2f);
    /// <summary>
    /// Width is estimated as the longest line's character count times 0.55 of the font size, plus
    /// padding, rather than measured with the font. For example, "Start" at the 13-pixel default
    /// gives ceil(5 × 13 × 0.55) = 36, plus horizontal padding.
    /// </summary>
    public Vector2 CalcSize(GUIContent content) {
      string t = content?.text ?? "";
      int longest = 0; foreach (var l in t.Split('\n')) longest = Math.Max(longest, l.Length);
      int lines = Math.Max(1, t.Split('\n').Length);
      return new Vector2(MathF.Ceiling(longest * Size * 0.55f) + padding.horizontal, lines * lineHeight + padding.vertical);
    }
    public override string ToString() => "GUIStyle '" + name + "'";
  }

  public sealed class GUISkin : ScriptableObject {
    public Font font { get; set; }
    public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
    public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
    public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
    public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 1, 2) };
    public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
    public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
  }

  public sealed class GUILayoutOption {
    internal readonly string kind; internal readonly float value;
    internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
  }

  public static class GUIUtility {
    public static string systemCopyBuffer { get; set; } = "";
    public static int hotControl { get; set; }
    /// <summary>
    /// Hint, focus type and rect are ignored here. The ID is a counter that restarts at 1 in each
    /// pass, so it depends only on call order; Unity derives IDs from the hint as well.
    /// </summary>
    public static int GetControlID(FocusType focus) => ++GUIHost.s_ControlId;
    public static int GetControlID(int hint, FocusType focus) => ++GUIHost.s_ControlId;
    public static int GetControlID(FocusType focus, Rect position) => ++GUIHost.s_ControlId;
    public static int GetControlID(int hint, FocusType focus, Rect position) => ++GUIHost.s_ControlId;
    /// <summary>
    /// This stub only folds the rotation into GUI.matrix. That matrix is read back only to place
    /// Rect labels, so nothing is drawn rotated.
    /// </summary>
    public static void RotateAroundPivot(float angle, Vector2 pivot) {
      GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
    }
  }

  public static class GUI {
    static GUISkin s_Skin;
    public static GUISkin skin { get => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_Skin = value; }
    public static Color color { get; set; } = Color.white;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static int depth { get; set; }
    public static bool enabled { get; set; } = true;
    internal static void ResetState() { color = Color.white; matrix = Matrix4x4.identity; enabled = true; }

    public static void Label(Rect position, string text) => GUIHost.Text(text, skin.label, position);
    public static void Label(Rect position, string text, GUIStyle style) => GUIHost.Text(text, style, position);
    public static void Label(Rect position, GUIContent content) => GUIHost.Text(content?.text, skin.label, position);
    public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIHost.Text(content?.text, style, position);
    public static void Box(Rect position, string text) => GUIHost.Text(text, skin.box, position);
    public static void Box(Rect position, string text, GUIStyle style) => GUIHost.Text(text, style, position);
    public static void Box(Rect position, GUIContent content) => GUIHost.Text(content?.text, skin.box, position);
    public static void Box(Rect position, GUIContent content, GUIStyle style) => GUIHost.Text(content?.text, style, position);
    /// <summary>
    /// Position and style are ignored: the button returns true only when Engine.Click has queued
    /// its label. In Unity, a mouse release inside the rect makes it return true.
    /// </summary>
    public static bool Button(Rect position, string text) => GUIHost.Button(text);
    public static bool Button(Rect position, string text, GUIStyle style) => GUIHost.Button(text);
    public static bool Button(Rect position, GUIContent content) => GUIHost.Button(content?.text);
    public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIHost.Button(content?.text);
    /// <summary>
    /// Position and style are ignored. The value flips only when Engine.Click names this label,
    /// unlike Unity, where clicking inside the rect toggles it.
    /// </summary>
    public static bool Toggle(Rect position, bool value, string text) => GUIHost.Toggle(value, text);
    public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => GUIHost.Toggle(value, text);
    /// <summary>
    /// Position and style are ignored. The text changes only when Engine.TypeText targets this
    /// field; Unity edits it from keyboard events while the field has focus.
    /// </summary>
    public static string TextField(Rect position, string text) => GUIHost.Field(text, -1);
    public static string TextField(Rect position, string text, int maxLength) => GUIHost.Field(text, maxLength);
    public static string TextField(Rect position, string text, GUIStyle style) => GUIHost.Field(text, -1);
    public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => GUIHost.Field(text, maxLength);
    /// <summary>
    /// The value is returned unchanged, so this slider never moves. In Unity, dragging the thumb
    /// changes it.
    /// </summary>
    public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => GUIHost.Slider(value, leftValue, rightValue);
    public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => GUIHost.Slider(value, leftValue, rightValue);
    /// <summary>
    /// Every DrawTexture overload has an empty body in this stub and draws nothing, unlike Unity,
    /// which renders the texture into the rect.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    /// <summary>
    /// FocusControl does nothing in this stub. Unity moves keyboard focus to the named control.
    /// </summary>
    public static void FocusControl(string name) { }
  }

  public static class GUILayout {
    public static GUILayoutOption Width(float width) => new GUILayoutOption("w", width);
    public static GUILayoutOption Height(float height) => new GUILayoutOption("h", height);
    public static GUILayoutOption MinHeight(float v) => new GUILayoutOption("minh", v);
    public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ew", expand ? 1 : 0);

    /// <summary>
    /// The screen rect and style are ignored, and the area acts only as a vertical text group.
    /// Unity confines the layout to that rect.
    /// </summary>
    public static void BeginArea(Rect screenRect) => GUIHost.BeginGroup(false);
    public static void BeginArea(Rect screenRect, GUIStyle style) => GUIHost.BeginGroup(false);
    public static void EndArea() => GUIHost.EndGroup();
    public static void BeginHorizontal(params GUILayoutOption[] options) => GUIHost.BeginGroup(true);
    public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUIHost.BeginGroup(true);
    public static void EndHorizontal() => GUIHost.EndGroup();
    public static void BeginVertical(params GUILayoutOption[] options) => GUIHost.BeginGroup(false);
    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUIHost.BeginGroup(false);
    public static void EndVertical() => GUIHost.EndGroup();
    /// <summary>
    /// The scroll position is returned as given, so the view never scrolls. Unity returns a
    /// position updated by input.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUIHost.BeginGroup(false); return scrollPosition; }
    public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { GUIHost.BeginGroup(false); return scrollPosition; }
    public static void EndScrollView() => GUIHost.EndGroup();
    /// <summary>
    /// No space is added in this stub.
    /// </summary>
    public static void Space(float pixels) { }

    public static void Label(string text, params GUILayoutOption[] options) => GUIHost.Text(text, GUI.skin.label);
    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Text(text, style);
    public static void Label(GUIContent content, params GUILayoutOption[] options) => GUIHost.Text(content?.text, GUI.skin.label);
    public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Text(content?.text, style);
    public static void Box(string text, params GUILayoutOption[] options) => GUIHost.Text(text, GUI.skin.box);
    public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Text(text, style);
    public static bool Button(string text, params GUILayoutOption[] options) => GUIHost.Button(text);
    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Button(text);
    public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUIHost.Button(content?.text);
    public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Button(content?.text);
    public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUIHost.Toggle(value, text);
    public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Toggle(value, text);
    public static string TextField(string text, params GUILayoutOption[] options) => GUIHost.Field(text, -1);
    public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUIHost.Field(text, maxLength);
    public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Field(text, -1);
    public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Field(text, maxLength);
    public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUIHost.Slider(value, leftValue, rightValue);
    public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) => GUIHost.Slider(value, leftValue, rightValue);
  }

  public static class GUILayoutUtility {
    /// <summary>
    /// Options other than width, height and minimum height are ignored. The rect always starts at x
    /// 0 below the previous one, whatever group is open, whereas Unity places it by the current
    /// layout group.
    /// </summary>
    public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUIHost.Rect(width, height, options);
    public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Rect(width, height, options);
    /// <summary>
    /// The size comes from CalcSize's character-count estimate, not from font metrics as in Unity.
    /// </summary>
    public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { var s = style.CalcSize(content); return GUIHost.Rect(s.x, s.y, options); }
  }

  // The IMGUI driver: runs the OnGUI passes and turns what is drawn into text lines.
  static class GUIHost {
    internal static int s_ControlId;
    internal static List<string> s_Lines = new List<string>();
    internal static List<string> s_Buttons = new List<string>();
    static List<string> s_NewLines, s_NewButtons;
    static readonly Stack<List<string>> s_Rows = new Stack<List<string>>();
    static List<string> s_Row;
    static string s_ClickLabel; static int s_ClickOccurrence, s_ClickSeen;
    static string s_PendingText; static int s_TextField, s_FieldSeen;
    static string s_Printed = "";
    static float s_PrintedAt = -10f;
    static bool s_Input;
    static float s_RectY;

    internal static void Reset() {
      s_Lines = new List<string>(); s_Buttons = new List<string>(); s_ClickLabel = null; s_PendingText = null; s_Printed = ""; s_PrintedAt = -10f;
      Event.current = null; GUI.ResetState(); GUIUtility.hotControl = 0;
    }
    static string Normalize(string label) => (label ?? "").Trim().TrimStart('>').Trim();

    internal static bool QueueClick(string label) {
      string want = Normalize(label);
      string hit = null;
      foreach (var b in s_Buttons) if (string.Equals(b, want, StringComparison.OrdinalIgnoreCase)) { hit = b; break; }
      if (hit == null && want.Length > 0) foreach (var b in s_Buttons) if (b.StartsWith(want, StringComparison.OrdinalIgnoreCase)) { hit = b; break; }
      if (hit == null) return false;
      s_ClickLabel = hit; s_ClickOccurrence = 0;
      return true;
    }
    internal static void QueueText(string text, int field = 0) { s_PendingText = text ?? ""; s_TextField = field; }

    internal static void RunFrame() {
      var targets = new List<MonoBehaviour>(PlayerLoop.GuiTargets());
      s_Input = s_ClickLabel != null || s_PendingText != null;
      Pass(targets, EventType.Layout, false);
      if (s_Input) { Pass(targets, EventType.MouseUp, false); s_ClickLabel = null; s_PendingText = null; s_Input = false; }
      Pass(targets, EventType.Repaint, true);
      Event.current = null;
      Print();
    }
    static void Pass(List<MonoBehaviour> targets, EventType type, bool record) {
      s_ClickSeen = 0; s_FieldSeen = 0; s_ControlId = 0;
      s_NewLines = record ? new List<string>() : null;
      s_NewButtons = record ? new List<string>() : null;
      s_Rows.Clear(); s_Row = null;
      foreach (var mb in targets) {
        if (!Object.Alive(mb) || !mb.isActiveAndEnabled) continue;
        Event.current = new Event { type = type, mousePosition = InputSystem.InputState.s_MousePos };
        GUI.ResetState();
        s_RectY = 0;
        s_Placed.Clear();
        PlayerLoop.CallOnGUI(mb);
        if (s_NewLines != null) FlushPlaced(); else s_Placed.Clear();
        while (s_Rows.Count > 0) EndGroup();
        FlushRow();
      }
      if (record) { s_Lines = s_NewLines; s_Buttons = s_NewButtons; }
      GUI.ResetState();
    }
    static void Emit(string item) {
      if (s_NewLines == null || string.IsNullOrEmpty(item)) return;
      FlushPlaced();
      if (s_Row != null) s_Row.Add(item); else s_NewLines.Add(item);
    }
    // Labels placed with a Rect on one screen row are joined left to right; a copy drawn a few pixels off (a shadow) is dropped.
    static readonly List<(float x, float y, string text)> s_Placed = new List<(float, float, string)>();
    static void Place(Rect r, string text) {
      Vector2 p = GUI.matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0));
      if (s_Placed.Count > 0 && Math.Abs(s_Placed[0].y - p.y) > 6f) FlushPlaced();
      foreach (var e in s_Placed) if (e.text == text && Math.Abs(e.x - p.x) <= 4f && Math.Abs(e.y - p.y) <= 4f) return;
      s_Placed.Add((p.x, p.y, text));
    }
    static void FlushPlaced() {
      if (s_Placed.Count == 0) return;
      s_Placed.Sort((a, b) => a.x.CompareTo(b.x));
      var line = new StringBuilder();
      foreach (var e in s_Placed) { if (line.Length > 0) line.Append("  "); line.Append(e.text); }
      s_Placed.Clear();
      if (s_Row != null) s_Row.Add(line.ToString()); else s_NewLines.Add(line.ToString());
    }
    static void FlushRow() { if (s_NewLines != null) FlushPlaced(); if (s_Row != null && s_Row.Count > 0 && s_NewLines != null) s_NewLines.Add(string.Join("  ", s_Row)); s_Row = null; }
    internal static void BeginGroup(bool horizontal) {
      s_Rows.Push(s_Row);
      if (horizontal && s_Row == null) s_Row = new List<string>();
    }
    internal static void EndGroup() {
      if (s_Rows.Count == 0) return;
      var outer = s_Rows.Pop();
      if (outer == null && s_Row != null) FlushRow();
      s_Row = outer;
    }
    static readonly Regex s_Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
    internal static void Text(string text, GUIStyle style, Rect? position = null) {
      if (s_NewLines == null || string.IsNullOrEmpty(text)) return;
      if (style == null || style.richText) text = s_Tags.Replace(text, "");
      var parts = text.Split('\n');
      if (position.HasValue) { var one = string.Join(" / ", Array.FindAll(parts, p => p.Trim().Length > 0)).Trim(); if (one.Length > 0) Place(position.Value, one); }
      else if (s_Row != null) Emit(string.Join(" / ", parts).Trim());
      else foreach (var p in parts) if (p.Trim().Length > 0) Emit(p.TrimEnd());
    }
    internal static bool Button(string text) {
      string label = Normalize(text);
      if (s_NewLines != null) {
        Emit((GUI.enabled ? "[ " : "( ") + (text ?? "").Trim() + (GUI.enabled ? " ]" : " )"));
        if (GUI.enabled) s_NewButtons.Add(label);
      }
      var e = Event.current;
      if (e == null || e.type != EventType.MouseUp || s_ClickLabel == null || label != s_ClickLabel) return false;
      if (s_ClickSeen++ != s_ClickOccurrence || !GUI.enabled) return false;
      s_ClickLabel = null;
      e.Use();
      return true;
    }
    internal static bool Toggle(bool value, string text) {
      if (s_NewLines != null) { Emit((value ? "[x] " : "[ ] ") + text); if (GUI.enabled) s_NewButtons.Add(Normalize(text)); }
      var e = Event.current;
      if (e != null && e.type == EventType.MouseUp && s_ClickLabel != null && Normalize(text) == s_ClickLabel && GUI.enabled) { s_ClickLabel = null; e.Use(); return !value; }
      return value;
    }
    internal static string Field(string text, int maxLength) {
      int index = s_FieldSeen++;
      var e = Event.current;
      if (e != null && e.type == EventType.MouseUp && s_PendingText != null && index == s_TextField && GUI.enabled) {
        text = s_PendingText; s_PendingText = null;
        if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
        }
      Emit("{field " + (index + 1) + ": " + text + "}" + (GUI.enabled ? "" : " (off)"));
      return text;
    }
    internal static float Slider(float value, float left, float right) {
      Emit("<" + value.ToString("0.##", CultureInfo.InvariantCulture) + ">");
      return value;
    }
    internal static Rect Rect(float w, float h, GUILayoutOption[] options) {
      foreach (var o in options ?? Array.Empty<GUILayoutOption>()) { if (o.kind == "w") w = o.value; else if (o.kind == "h") h = o.value; else if (o.kind == "minh") h = Math.Max(h, o.value); }
      var r = new Rect(0, s_RectY, w, h);
      s_RectY += h;
      return r;
    }
    static void Print() {
      if (!Engine.PrintScreen) return;
      string text = string.Join("\n", s_Lines);
      if (text == s_Printed || Time.realtimeSinceStartup - s_PrintedAt < 0.5f) return;
      s_Printed = text; s_PrintedAt = Time.realtimeSinceStartup;
      var sb = new StringBuilder();
      sb.Append("------------------------------------------------------------\n");
      foreach (var l in s_Lines) sb.Append("  ").Append(l).Append('\n');
      lock (Console.Out) { Console.Out.Write(sb.ToString()); Console.Out.Flush(); }
    }
  }
}
