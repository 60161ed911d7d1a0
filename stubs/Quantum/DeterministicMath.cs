// Stand-in for Photon.Deterministic fixed-point math (FP: 64-bit raw, 16 fractional bits; integer-only, deterministic).
using System;
using System.Runtime.CompilerServices;

namespace Photon.Deterministic {
  [Serializable]
  public struct FP : IEquatable<FP>, IComparable<FP> {
    public const int SIZE = 8;
    public const int Precision = 16;
    public const long RAW_ONE = 1L << Precision;
    public long RawValue;

    public static FP FromRaw(long raw) { FP f; f.RawValue = raw; return f; }
    public static FP _0 => default;
    public static FP _1 => FromRaw(RAW_ONE);
    public static FP _2 => FromRaw(RAW_ONE * 2);
    public static FP _3 => FromRaw(RAW_ONE * 3);
    public static FP _4 => FromRaw(RAW_ONE * 4);
    public static FP _0_50 => FromRaw(RAW_ONE / 2);
    public static FP MaxValue => FromRaw(long.MaxValue);
    public static FP MinValue => FromRaw(long.MinValue);
    public static FP Pi => FromRaw(205887);
    public static FP PiTimes2 => FromRaw(411775);
    public static FP PiOver2 => FromRaw(102944);
    public static FP Rad2Deg => FromRaw(3754936);
    public static FP Deg2Rad => FromRaw(1144);

    public readonly int AsInt => (int)(RawValue >> Precision);
    public readonly float AsFloat => RawValue / (float)RAW_ONE;
    public readonly double AsDouble => RawValue / (double)RAW_ONE;
    public static FP FromFloat_UNSAFE(float f) => FromRaw((long)Math.Round(f * (double)RAW_ONE));

    public static implicit operator FP(int v) => FromRaw((long)v << Precision);
    public static explicit operator int(FP v) => v.AsInt;
    public static explicit operator float(FP v) => v.AsFloat;
    public static explicit operator FP(float v) => FromFloat_UNSAFE(v);

    public static FP operator +(FP a, FP b) => FromRaw(a.RawValue + b.RawValue);
    public static FP operator -(FP a, FP b) => FromRaw(a.RawValue - b.RawValue);
    public static FP operator -(FP a) => FromRaw(-a.RawValue);
    public static FP operator +(FP a) => a;
    public static FP operator *(FP a, FP b) => FromRaw((long)(((Int128)a.RawValue * b.RawValue) >> Precision));
    public static FP operator /(FP a, FP b) => FromRaw((long)(((Int128)a.RawValue << Precision) / b.RawValue));
    public static FP operator %(FP a, FP b) => FromRaw(a.RawValue % b.RawValue);
    public static FP operator *(FP a, int b) => FromRaw(a.RawValue * b);
    public static FP operator *(int a, FP b) => FromRaw(a * b.RawValue);
    public static FP operator /(FP a, int b) => FromRaw(a.RawValue / b);
    public static bool operator ==(FP a, FP b) => a.RawValue == b.RawValue;
    public static bool operator !=(FP a, FP b) => a.RawValue != b.RawValue;
    public static bool operator <(FP a, FP b) => a.RawValue < b.RawValue;
    public static bool operator >(FP a, FP b) => a.RawValue > b.RawValue;
    public static bool operator <=(FP a, FP b) => a.RawValue <= b.RawValue;
    public static bool operator >=(FP a, FP b) => a.RawValue >= b.RawValue;

    public readonly bool Equals(FP other) => RawValue == other.RawValue;
    public override readonly bool Equals(object obj) => obj is FP f && f.RawValue == RawValue;
    public override readonly int GetHashCode() => RawValue.GetHashCode();
    public readonly int CompareTo(FP other) => RawValue.CompareTo(other.RawValue);
    public override readonly string ToString() => AsDouble.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
  }

  [Serializable]
  public struct FPVector2 : IEquatable<FPVector2> {
    public const int SIZE = 16;
    public FP X, Y;
    public FPVector2(FP x, FP y) { X = x; Y = y; }
    public readonly FPVector3 XOY => new FPVector3(X, 0, Y);
    public readonly FP SqrMagnitude => X * X + Y * Y;
    public readonly FP Magnitude => FPMath.Sqrt(SqrMagnitude);
    public readonly FPVector2 Normalized { get { var m = Magnitude; return m == 0 ? default : new FPVector2(X / m, Y / m); } }
    public static FPVector2 operator +(FPVector2 a, FPVector2 b) => new FPVector2(a.X + b.X, a.Y + b.Y);
    public static FPVector2 operator -(FPVector2 a, FPVector2 b) => new FPVector2(a.X - b.X, a.Y - b.Y);
    public static FPVector2 operator -(FPVector2 a) => new FPVector2(-a.X, -a.Y);
    public static FPVector2 operator *(FPVector2 a, FP s) => new FPVector2(a.X * s, a.Y * s);
    public static FPVector2 operator *(FP s, FPVector2 a) => new FPVector2(a.X * s, a.Y * s);
    public static FPVector2 operator /(FPVector2 a, FP s) => new FPVector2(a.X / s, a.Y / s);
    public static bool operator ==(FPVector2 a, FPVector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(FPVector2 a, FPVector2 b) => !(a == b);
    public readonly bool Equals(FPVector2 o) => this == o;
    public override readonly bool Equals(object o) => o is FPVector2 v && this == v;
    public override readonly int GetHashCode() { unchecked { return X.GetHashCode() * 31 + Y.GetHashCode(); } }
    public override readonly string ToString() => $"({X}, {Y})";
  }

  [Serializable]
  public struct FPVector3 : IEquatable<FPVector3> {
    public const int SIZE = 24;
    public FP X, Y, Z;
    public FPVector3(FP x, FP y, FP z) { X = x; Y = y; Z = z; }
    public FPVector3(FP x, FP y) { X = x; Y = y; Z = 0; }
    public static FPVector3 Zero => default;
    public static FPVector3 One => new FPVector3(1, 1, 1);
    public static FPVector3 Up => new FPVector3(0, 1, 0);
    public static FPVector3 Down => new FPVector3(0, -1, 0);
    public static FPVector3 Right => new FPVector3(1, 0, 0);
    public static FPVector3 Forward => new FPVector3(0, 0, 1);
    public readonly FPVector2 XZ => new FPVector2(X, Z);
    public readonly FP SqrMagnitude => X * X + Y * Y + Z * Z;
    public readonly FP Magnitude => FPMath.Sqrt(SqrMagnitude);
    public readonly FPVector3 Normalized { get { var m = Magnitude; return m == 0 ? default : new FPVector3(X / m, Y / m, Z / m); } }
    public static FP Dot(FPVector3 a, FPVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static FPVector3 Cross(FPVector3 a, FPVector3 b) => new FPVector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static FPVector3 Lerp(FPVector3 a, FPVector3 b, FP t) { t = FPMath.Clamp01(t); return a + (b - a) * t; }
    public static FPVector3 Min(FPVector3 a, FPVector3 b) => new FPVector3(FPMath.Min(a.X, b.X), FPMath.Min(a.Y, b.Y), FPMath.Min(a.Z, b.Z));
    public static FPVector3 Max(FPVector3 a, FPVector3 b) => new FPVector3(FPMath.Max(a.X, b.X), FPMath.Max(a.Y, b.Y), FPMath.Max(a.Z, b.Z));
    public static FPVector3 operator +(FPVector3 a, FPVector3 b) => new FPVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static FPVector3 operator -(FPVector3 a, FPVector3 b) => new FPVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static FPVector3 operator -(FPVector3 a) => new FPVector3(-a.X, -a.Y, -a.Z);
    public static FPVector3 operator *(FPVector3 a, FP s) => new FPVector3(a.X * s, a.Y * s, a.Z * s);
    public static FPVector3 operator *(FP s, FPVector3 a) => new FPVector3(a.X * s, a.Y * s, a.Z * s);
    public static FPVector3 operator /(FPVector3 a, FP s) => new FPVector3(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(FPVector3 a, FPVector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(FPVector3 a, FPVector3 b) => !(a == b);
    public readonly bool Equals(FPVector3 o) => this == o;
    public override readonly bool Equals(object o) => o is FPVector3 v && this == v;
    public override readonly int GetHashCode() { unchecked { return (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode(); } }
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
  }

  /// Left-handed, Y up; Euler angles in degrees, applied Z, then X, then Y.
  [Serializable]
  public struct FPQuaternion : IEquatable<FPQuaternion> {
    public const int SIZE = 32;
    public FP X, Y, Z, W;
    public FPQuaternion(FP x, FP y, FP z, FP w) { X = x; Y = y; Z = z; W = w; }
    public static FPQuaternion Identity => new FPQuaternion(0, 0, 0, 1);
    public readonly FP SqrMagnitude => X * X + Y * Y + Z * Z + W * W;
    public readonly FPQuaternion Normalized {
      get { var m = FPMath.Sqrt(SqrMagnitude); return m == 0 ? Identity : new FPQuaternion(X / m, Y / m, Z / m, W / m); }
    }
    public static FPQuaternion AngleAxis(FP degrees, FPVector3 axis) {
      var half = FP.FromRaw((long)((Int128)degrees.RawValue * FP.Pi.RawValue / (360L << FP.Precision)));
      var s = FPMath.Sin(half);
      var n = axis.Normalized;
      return new FPQuaternion(n.X * s, n.Y * s, n.Z * s, FPMath.Cos(half));
    }
    public static FPQuaternion Euler(FP x, FP y, FP z) =>
      AngleAxis(y, FPVector3.Up) * AngleAxis(x, FPVector3.Right) * AngleAxis(z, FPVector3.Forward);
    public static FPQuaternion Euler(FPVector3 e) => Euler(e.X, e.Y, e.Z);
    public static FPQuaternion Inverse(FPQuaternion q) {
      var d = q.SqrMagnitude;
      if (d == 0) return Identity;
      return new FPQuaternion(-q.X / d, -q.Y / d, -q.Z / d, q.W / d);
    }
    public static FPQuaternion Conjugate(FPQuaternion q) => new FPQuaternion(-q.X, -q.Y, -q.Z, q.W);
    public static FP Dot(FPQuaternion a, FPQuaternion b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
    public static FP Angle(FPQuaternion a, FPQuaternion b) {
      var r = Conjugate(a.Normalized) * b.Normalized;
      return FPMath.Atan2(FPMath.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z), FPMath.Abs(r.W)) * 2 * FP.Rad2Deg;
    }
    public static FPQuaternion LookRotation(FPVector3 forward) => LookRotation(forward, FPVector3.Up);
    public static FPQuaternion LookRotation(FPVector3 forward, FPVector3 up) {
      var f = forward.Normalized;
      if (f == FPVector3.Zero) return Identity;
      var r = FPVector3.Cross(up, f).Normalized;
      if (r == FPVector3.Zero) return FromToRotation(FPVector3.Forward, f);
      var u = FPVector3.Cross(f, r);
      // Rotation matrix columns r, u, f to quaternion.
      FP m00 = r.X, m01 = u.X, m02 = f.X, m10 = r.Y, m11 = u.Y, m12 = f.Y, m20 = r.Z, m21 = u.Z, m22 = f.Z;
      var trace = m00 + m11 + m22;
      FPQuaternion q;
      if (trace > 0) {
        var s = FPMath.Sqrt(trace + 1) * 2;
        q = new FPQuaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4);
      } else if (m00 > m11 && m00 > m22) {
        var s = FPMath.Sqrt(1 + m00 - m11 - m22) * 2;
        q = new FPQuaternion(s / 4, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
      } else if (m11 > m22) {
        var s = FPMath.Sqrt(1 + m11 - m00 - m22) * 2;
        q = new FPQuaternion((m01 + m10) / s, s / 4, (m12 + m21) / s, (m02 - m20) / s);
      } else {
        var s = FPMath.Sqrt(1 + m22 - m00 - m11) * 2;
        q = new FPQuaternion((m02 + m20) / s, (m12 + m21) / s, s / 4, (m10 - m01) / s);
      }
      return q.Normalized;
    }
    public static FPQuaternion FromToRotation(FPVector3 from, FPVector3 to) {
      var a = from.Normalized; var b = to.Normalized;
      var d = FPVector3.Dot(a, b);
      if (d >= 1) return Identity;
      if (d <= -1 + FP.FromRaw(8)) {
        var axis = FPVector3.Cross(FPVector3.Right, a);
        if (axis.SqrMagnitude == 0) axis = FPVector3.Cross(FPVector3.Up, a);
        return AngleAxis(180, axis);
      }
      var c = FPVector3.Cross(a, b);
      return new FPQuaternion(c.X, c.Y, c.Z, 1 + d).Normalized;
    }
    public static FPQuaternion Slerp(FPQuaternion a, FPQuaternion b, FP t) {
      t = FPMath.Clamp01(t);
      var d = Dot(a, b);
      if (d < 0) { b = new FPQuaternion(-b.X, -b.Y, -b.Z, -b.W); d = -d; }
      FP wa, wb;
      if (d > FP._1 - FP.FromRaw(64)) { wa = 1 - t; wb = t; }
      else {
        var theta = FPMath.Acos(d);
        var s = FPMath.Sin(theta);
        wa = FPMath.Sin((1 - t) * theta) / s;
        wb = FPMath.Sin(t * theta) / s;
      }
      return new FPQuaternion(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb).Normalized;
    }
    public static FPQuaternion RotateTowards(FPQuaternion from, FPQuaternion to, FP maxDegrees) {
      var angle = Angle(from, to);
      if (angle == 0) return to;
      return Slerp(from, to, FPMath.Min(1, maxDegrees / angle));
    }
    public static FPQuaternion operator *(FPQuaternion a, FPQuaternion b) => new FPQuaternion(
      a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
      a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
      a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
      a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    public static FPVector3 operator *(FPQuaternion q, FPVector3 v) {
      var u = new FPVector3(q.X, q.Y, q.Z);
      var t = FPVector3.Cross(u, v) * 2;
      return v + t * q.W + FPVector3.Cross(u, t);
    }
    public static bool operator ==(FPQuaternion a, FPQuaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(FPQuaternion a, FPQuaternion b) => !(a == b);
    public readonly bool Equals(FPQuaternion o) => this == o;
    public override readonly bool Equals(object o) => o is FPQuaternion q && this == q;
    public override readonly int GetHashCode() { unchecked { return ((X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode()) * 31 + W.GetHashCode(); } }
    public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
  }

  /// <summary>
  /// Sin, Cos, Tan, Atan2 and Acos are computed in this stub by series at 30-bit internal
  /// precision, so no lookup tables need loading. Quantum's FPMath reads these results from lookup
  /// tables that have to be loaded before use, so results here may differ from Quantum's in the
  /// lowest bits.
  /// </summary>
  public static class FPMath {
    // Internal precision for the series: 30 fractional bits.
    const int Q = 30;
    const long ONE_Q = 1L << Q;
    const long PI_Q = 3373259426L, HALF_PI_Q = 1686629713L;

    public static FP Abs(FP v) => v.RawValue < 0 ? FP.FromRaw(-v.RawValue) : v;
    public static FP Min(FP a, FP b) => a.RawValue < b.RawValue ? a : b;
    public static FP Max(FP a, FP b) => a.RawValue > b.RawValue ? a : b;
    public static FP Clamp(FP v, FP min, FP max) => v < min ? min : v > max ? max : v;
    public static FP Clamp01(FP v) => Clamp(v, 0, 1);
    public static FP Lerp(FP a, FP b, FP t) => a + (b - a) * Clamp01(t);
    public static FP Sign(FP v) => v.RawValue < 0 ? -1 : 1;
    public static int FloorToInt(FP v) => (int)(v.RawValue >> FP.Precision);
    public static int CeilToInt(FP v) => (int)((v.RawValue + FP.RAW_ONE - 1) >> FP.Precision);

    static ulong ISqrt(UInt128 n) {
      if (n == 0) return 0;
      UInt128 x, y;
      // Start from a power of two above the root so Newton converges from above.
      int bits = 0; for (var t = n; t > 0; t >>= 1) bits++;
      x = (UInt128)1 << ((bits + 1) / 2);
      while (true) { y = (x + n / x) >> 1; if (y >= x) return (ulong)x; x = y; }
    }
    public static FP Sqrt(FP v) {
      if (v.RawValue <= 0) return 0;
      return FP.FromRaw((long)ISqrt((UInt128)(ulong)v.RawValue << FP.Precision));
    }

    static long MulQ(long a, long b) => (long)(((Int128)a * b) >> Q);
    static FP FromQ(long q) => FP.FromRaw(q >= 0 ? (q + (1L << (Q - FP.Precision - 1))) >> (Q - FP.Precision) : -((-q + (1L << (Q - FP.Precision - 1))) >> (Q - FP.Precision)));

    // sin on [-pi/2, pi/2] in Q30 by its Taylor series.
    static long SinQ(long x) {
      long x2 = MulQ(x, x), term = x, sum = x;
      for (int n = 1; n <= 7; n++) { term = -MulQ(term, x2) / ((2 * n) * (2 * n + 1)); sum += term; }
      return sum;
    }
    static long ReduceQ(FP radians) {
      // Reduce to [-pi, pi] in FP first (exact modulo on raw), then refine in Q30.
      long twoPiRaw = FP.PiTimes2.RawValue;
      long r = radians.RawValue % twoPiRaw;
      long q = r << (Q - FP.Precision);
      if (q > PI_Q) q -= 2 * PI_Q; else if (q < -PI_Q) q += 2 * PI_Q;
      return q;
    }
    public static FP Sin(FP radians) {
      long x = ReduceQ(radians);
      if (x > HALF_PI_Q) x = PI_Q - x; else if (x < -HALF_PI_Q) x = -PI_Q - x;
      return FromQ(SinQ(x));
    }
    public static FP Cos(FP radians) => Sin(radians + FP.PiOver2);
    public static FP Tan(FP radians) { var c = Cos(radians); return c == 0 ? FP.MaxValue : Sin(radians) / c; }

    // atan on z >= 0 in Q30: two half-angle reductions, then the series.
    static long AtanQ(long z) {
      bool inv = z > ONE_Q;
      if (inv) z = (long)(((Int128)ONE_Q << Q) / z);
      for (int i = 0; i < 2; i++) {
        long s = (long)ISqrt((UInt128)(ulong)(ONE_Q + MulQ(z, z)) << Q);
        z = (long)(((Int128)z << Q) / (ONE_Q + s));
      }
      long z2 = MulQ(z, z), p = z, sum = z;
      for (int n = 1; n <= 9; n++) { p = -MulQ(p, z2); sum += p / (2 * n + 1); }
      sum *= 4;
      return inv ? HALF_PI_Q - sum : sum;
    }
    public static FP Atan2(FP y, FP x) {
      if (x.RawValue == 0) return y.RawValue > 0 ? FP.PiOver2 : y.RawValue < 0 ? -FP.PiOver2 : 0;
      long ay = Math.Abs(y.RawValue), ax = Math.Abs(x.RawValue);
      long a = AtanQ((long)(((Int128)ay << Q) / ax));
      if (x.RawValue < 0) a = PI_Q - a;
      return FromQ(y.RawValue < 0 ? -a : a);
    }
    public static FP Acos(FP v) { v = Clamp(v, -1, 1); return Atan2(Sqrt(1 - v * v), v); }
  }

  public static class Maths {
    public static int CountSetBits(ulong v) => System.Numerics.BitOperations.PopCount(v);
  }

  public static class Assert {
    public static void Check(bool condition, string message = null) { if (!condition) throw new InvalidOperationException(message ?? "Assertion failed"); }
    public static void Check(bool condition, string format, object arg) { if (!condition) throw new InvalidOperationException(string.Format(format, arg)); }
  }

  namespace Native {
    public static unsafe class Utils {
      public static void Clear(void* dest, int size) => Unsafe.InitBlockUnaligned(dest, 0, (uint)size);
    }
  }
}
