// Stand-in for Quantum's core value types: EntityRef, PlayerRef, QBoolean, QEnum8, Button, FixedArray, HashCodeUtils, attributes.
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace FramePrinter {
  [AttributeUsage(AttributeTargets.Field)]
  public class FixedArrayAttribute : Attribute { public FixedArrayAttribute(Type elementType, int length) { } }
}

namespace Quantum {
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct EntityRef : IEquatable<EntityRef> {
    public const int SIZE = 8;
    [FieldOffset(0)] public int Index;
    [FieldOffset(4)] public int Version;
    public static EntityRef None => default;
    public readonly bool IsValid => Version > 0;
    public static bool operator ==(EntityRef a, EntityRef b) => a.Index == b.Index && a.Version == b.Version;
    public static bool operator !=(EntityRef a, EntityRef b) => !(a == b);
    public readonly bool Equals(EntityRef o) => this == o;
    public override readonly bool Equals(object o) => o is EntityRef e && this == e;
    public override readonly int GetHashCode() { unchecked { return Index * 397 ^ Version; } }
    public override readonly string ToString() => IsValid ? $"Entity {Index}:{Version}" : "None";
  }

  /// Stores the 0-based player index plus one, so default is None.
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct PlayerRef : IEquatable<PlayerRef> {
    public const int SIZE = 4;
    [FieldOffset(0)] public int _index;
    public static PlayerRef None => default;
    public readonly bool IsValid => _index > 0;
    public static implicit operator PlayerRef(int index) => new PlayerRef { _index = index + 1 };
    public static implicit operator int(PlayerRef p) => p._index - 1;
    public static bool operator ==(PlayerRef a, PlayerRef b) => a._index == b._index;
    public static bool operator !=(PlayerRef a, PlayerRef b) => a._index != b._index;
    public readonly bool Equals(PlayerRef o) => this == o;
    public override readonly bool Equals(object o) => o is PlayerRef p && this == p;
    public override readonly int GetHashCode() => _index;
    public override readonly string ToString() => IsValid ? $"Player {_index - 1}" : "None";
  }

  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct QBoolean : IEquatable<QBoolean> {
    public const int SIZE = 4;
    [FieldOffset(0)] public int Value;
    public static implicit operator QBoolean(bool b) => new QBoolean { Value = b ? 1 : 0 };
    public static implicit operator bool(QBoolean b) => b.Value != 0;
    public readonly bool Equals(QBoolean o) => (Value != 0) == (o.Value != 0);
    public override readonly bool Equals(object o) => o is QBoolean b && Equals(b);
    public override readonly int GetHashCode() => Value != 0 ? 1 : 0;
    public override readonly string ToString() => (Value != 0).ToString();
  }

  [Serializable, StructLayout(LayoutKind.Sequential)]
  public struct QEnum8<T> : IEquatable<QEnum8<T>> where T : unmanaged, Enum {
    public byte Value;
    public static unsafe implicit operator QEnum8<T>(T v) => new QEnum8<T> { Value = sizeof(T) == 1 ? *(byte*)&v : (byte)*(int*)&v };
    public static unsafe implicit operator T(QEnum8<T> v) { int i = v.Value; return sizeof(T) == 1 ? *(T*)&v.Value : *(T*)&i; }
    public readonly bool Equals(QEnum8<T> o) => Value == o.Value;
    public override readonly bool Equals(object o) => o is QEnum8<T> e && e.Value == Value;
    public override readonly int GetHashCode() => Value;
  }

  /// A button sample: IsDown now, WasPressed against the previous tick (the session updates them).
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct Button : IEquatable<Button> {
    public const int SIZE = 12;
    [FieldOffset(0)] int _down;
    [FieldOffset(4)] int _pressed;
    [FieldOffset(8)] int _released;
    public readonly bool IsDown => _down != 0;
    /// <summary>
    /// This stub has no WasReleased, so _released is stored but never read; Quantum's Button
    /// exposes WasReleased.
    /// </summary>
    public readonly bool WasPressed => _pressed != 0;
    public static implicit operator Button(bool down) => new Button { _down = down ? 1 : 0, _pressed = down ? 1 : 0 };
    /// Recomputes the edges from the previous tick's state.
    public void Update(Button previous) {
      _pressed = _down != 0 && previous._down == 0 ? 1 : 0;
      _released = _down == 0 && previous._down != 0 ? 1 : 0;
    }
    public readonly bool Equals(Button o) => _down == o._down && _pressed == o._pressed && _released == o._released;
    public override readonly bool Equals(object o) => o is Button b && Equals(b);
    public override readonly int GetHashCode() { unchecked { return (_down * 31 + _pressed) * 31 + _released; } }
  }

  /// A view over a fixed buffer inside an unmanaged struct; the struct must stay in place (frame memory).
  public readonly unsafe struct FixedArray<T> where T : unmanaged {
    readonly byte* _p;
    readonly int _stride;
    public readonly int Length;
    public FixedArray(byte* p, int stride, int length) { _p = p; _stride = stride; Length = length; }
    public ref T this[int index] {
      get {
        if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
        return ref *(T*)(_p + index * _stride);
      }
    }
    public T* GetPointer(int index) {
      if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
      return (T*)(_p + index * _stride);
    }
  }

  public static unsafe class HashCodeUtils {
    public static int GetArrayHashCode<T>(FixedArray<T> array) where T : unmanaged {
      unchecked {
        int hash = 17;
        for (int i = 0; i < array.Length; i++) hash = hash * 31 + array[i].GetHashCode();
        return hash;
      }
    }
    public static int GetArrayHashCode<T>(ref FixedArray<T> array, int seed) where T : unmanaged {
      unchecked { return seed * 31 + GetArrayHashCode(array); }
    }
    public static int GetArrayHashCode(ulong* p, int count) {
      unchecked {
        int hash = 17;
        for (int i = 0; i < count; i++) hash = hash * 31 + p[i].GetHashCode();
        return hash;
      }
    }
  }

  public enum Units { None, Degrees, Radians, Seconds, Meters, MetersPerSecond, Percentage }
  [AttributeUsage(AttributeTargets.Field)]
  public class UnitAttribute : Attribute { public UnitAttribute(Units unit) { } }
  [AttributeUsage(AttributeTargets.Field)]
  public class ArrayLengthAttribute : Attribute { public ArrayLengthAttribute(int length) { } public ArrayLengthAttribute(int min, int max) { } }
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
  public class PrototypeAttribute : Attribute { public readonly Type PrototypedType; public PrototypeAttribute(Type type) { PrototypedType = type; } }
}
