// Stand-in for Unity's colours, curves and gradients (Color, Color32, ColorUtility, AnimationCurve, Keyframe, Gradient).
using System;
using System.Globalization;

namespace UnityEngine {
  public struct Color : IEquatable<Color> {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new Color(1, 1, 1, 1);
    public static Color black => new Color(0, 0, 0, 1);
    public static Color red => new Color(1, 0, 0, 1);
    public static Color green => new Color(0, 1, 0, 1);
    public static Color blue => new Color(0, 0, 1, 1);
    public static Color yellow => new Color(1, 0.92156863f, 0.015686275f, 1);
    public static Color cyan => new Color(0, 1, 1, 1);
    public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1);
    public static Color grey => gray;
    public static Color clear => new Color(0, 0, 0, 0);
    public float this[int i] {
      get => i switch { 0 => r, 1 => g, 2 => b, 3 => a, _ => throw new IndexOutOfRangeException() };
      set { switch (i) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException(); } }
    }
    public float maxColorComponent => MathF.Max(r, MathF.Max(g, b));
    static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    static float ToGamma(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
    public Color linear => new Color(ToLinear(r), ToLinear(g), ToLinear(b), a);
    public Color gamma => new Color(ToGamma(r), ToGamma(g), ToGamma(b), a);
    public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
    public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    public static Color HSVToRGB(float h, float s, float v) => HSVToRGB(h, s, v, true);
    public static Color HSVToRGB(float h, float s, float v, bool hdr) {
      h = Mathf.Repeat(h, 1f) * 6f;
      int i = (int)MathF.Floor(h) % 6; float f = h - MathF.Floor(h);
      float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
      Color c = i switch { 0 => new Color(v, t, p), 1 => new Color(q, v, p), 2 => new Color(p, v, t), 3 => new Color(p, q, v), 4 => new Color(t, p, v), _ => new Color(v, p, q) };
      if (!hdr) { c.r = Mathf.Clamp01(c.r); c.g = Mathf.Clamp01(c.g); c.b = Mathf.Clamp01(c.b); }
      return c;
    }
    public static void RGBToHSV(Color c, out float h, out float s, out float v) {
      float max = c.maxColorComponent, min = MathF.Min(c.r, MathF.Min(c.g, c.b)), d = max - min;
      v = max; s = max > 0 ? d / max : 0;
      if (d <= 0) { h = 0; return; }
      if (max == c.r) h = (c.g - c.b) / d; else if (max == c.g) h = 2 + (c.b - c.r) / d; else h = 4 + (c.r - c.g) / d;
      h /= 6f; if (h < 0) h += 1f;
    }
    public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
    public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
    public static Color operator *(float f, Color x) => x * f;
    public static Color operator /(Color x, float f) => new Color(x.r / f, x.g / f, x.b / f, x.a / f);
    public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
    public static bool operator !=(Color x, Color y) => !(x == y);
    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override bool Equals(object o) => o is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
  }

  public struct Color32 : IEquatable<Color32> {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte ToByte(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override bool Equals(object o) => o is Color32 c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
  }

  public static class ColorUtility {
    public static string ToHtmlStringRGB(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}"; }
    public static bool TryParseHtmlString(string s, out Color color) {
      color = new Color(0, 0, 0, 1);
      if (string.IsNullOrEmpty(s)) return false;
      if (s[0] != '#') {
        // Only these names are recognised, and each one maps to Unity's matching Color constant;
        // Unity's TryParseHtmlString accepts a longer list of HTML names and gives green as
        // #008000 and yellow as #FFFF00.
        switch (s.ToLowerInvariant()) {
          case "red": color = Color.red; return true; case "green": color = Color.green; return true; case "blue": color = Color.blue; return true;
          case "white": color = Color.white; return true; case "black": color = Color.black; return true; case "yellow": color = Color.yellow; return true;
          case "cyan": color = Color.cyan; return true; case "grey": case "gray": color = Color.gray; return true;
          default: return false;
        }
      }
      string h = s.Substring(1);
      if (h.Length == 3 || h.Length == 4) { var x = new char[h.Length * 2]; for (int i = 0; i < h.Length; i++) x[2 * i] = x[2 * i + 1] = h[i]; h = new string(x); }
      if (h.Length != 6 && h.Length != 8) return false;
      if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
      if (h.Length == 6) v = (v << 8) | 0xFF;
      color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
      return true;
    }
  }

  public struct Keyframe {
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
  }

  [Serializable]
  public class AnimationCurve {
    /// <summary>
    /// The array is the curve's own storage, so writing keys[i] changes the curve without a
    /// re-sort; Unity's keys property hands out and takes copies.
    /// </summary>
    public Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; Array.Sort(this.keys, (p, q) => p.time.CompareTo(q.time)); }
    public int length => keys.Length;
    public Keyframe this[int i] => keys[i];
    public static AnimationCurve Linear(float t0, float v0, float t1, float v1) {
      float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0;
      return new AnimationCurve(new Keyframe(t0, v0, 0, s), new Keyframe(t1, v1, s, 0));
    }
    public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
    public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));
    /// <summary>
    /// Before the first key and after the last, the end values hold, as under Unity's default wrap
    /// modes; this stub has no other wrap mode.
    /// </summary>
    public float Evaluate(float t) {
      if (keys.Length == 0) return 0;
      if (t <= keys[0].time) return keys[0].value;
      if (t >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
      int i = 1; while (keys[i].time < t) i++;
      Keyframe k0 = keys[i - 1], k1 = keys[i];
      float dt = k1.time - k0.time, u = (t - k0.time) / dt, u2 = u * u, u3 = u2 * u;
      return (2 * u3 - 3 * u2 + 1) * k0.value + (u3 - 2 * u2 + u) * dt * k0.outTangent + (-2 * u3 + 3 * u2) * k1.value + (u3 - u2) * dt * k1.inTangent;
    }
  }

  public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
  public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

  [Serializable]
  public class Gradient {
    public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
    public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
    /// <summary>
    /// The arrays are kept by reference and are not sorted, while Evaluate expects ascending times;
    /// Unity copies the keys it is given.
    /// </summary>
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    public Color Evaluate(float t) {
      Color c = Color.white; float a = 1;
      if (colorKeys.Length > 0) {
        int n = colorKeys.Length; c = colorKeys[n - 1].color;
        if (t <= colorKeys[0].time) c = colorKeys[0].color;
        else for (int i = 1; i < n; i++) if (t <= colorKeys[i].time) { var p = colorKeys[i - 1]; var q = colorKeys[i]; c = Color.Lerp(p.color, q.color, Mathf.InverseLerp(p.time, q.time, t)); break; }
      }
      if (alphaKeys.Length > 0) {
        int n = alphaKeys.Length; a = alphaKeys[n - 1].alpha;
        if (t <= alphaKeys[0].time) a = alphaKeys[0].alpha;
        else for (int i = 1; i < n; i++) if (t <= alphaKeys[i].time) { var p = alphaKeys[i - 1]; var q = alphaKeys[i]; a = Mathf.Lerp(p.alpha, q.alpha, Mathf.InverseLerp(p.time, q.time, t)); break; }
      }
      c.a = a; return c;
    }
  }
}
