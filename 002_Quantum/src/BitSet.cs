/*
 * Fixed-size bit sets stored inline as arrays of 64-bit words, so each struct is a plain value
 * with no separate array to allocate. BitSet4096, BitSet512 and BitSet6 map a bit index to word
 * bit/64 and position bit%64, then set, clear or test that bit through a pointer taken inside a
 * fixed statement. BitSet1024 carries only the words and a hash. SIZE is a byte count, so
 * SIZE/sizeof(ulong) is the number of words each loop visits. GetHashCode folds a per-type seed
 * with a hash of all the words.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using static Photon.Deterministic.Native.Utils;
using static Photon.Deterministic.Maths;

namespace Quantum {

  /// <summary>
  /// 4096 bits in 512 bytes, which is 64 ulong words at offset 0; SIZE counts bytes, not bits.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe public struct BitSet4096 {
    public const Int32 SIZE      = 512;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)] public fixed UInt64 Bits[512 / sizeof(ulong)];

    /// <summary>
    /// Bit count: 2048*2 = 4096 = SIZE*8. The asserts bound indices with this value.
    /// </summary>
    public const int BitsSize  = 2048 * 2;

    public readonly int Length {
      get { return BitsSize; }
    }

    /// <summary>
    /// Sets bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(int bit) {
      // The assert bounds bit to 0..4095 before the pointer arithmetic below, which does no bounds
      // check of its own.
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < 4096");
      // A pointer to the fixed buffer can only be taken inside fixed, since the struct may live in
      // memory that moves.
      fixed (ulong* _Bits = Bits) {
        // bit/8/8 equals bit/64 for a non-negative bit. For example, bit 130 gives word 2, and
        // 130%64 = 2 selects mask 1<<2 = 4.
        ulong* p = _Bits + (bit / sizeof(ulong) / 8);
        *p |= 1UL << (bit % (sizeof(ulong) * 8));
      }
    }

    /// <summary>
    /// Clears bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear(int bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < 4096");
      fixed (ulong* _Bits = Bits) {
        // This picks the same word as Set. ANDing with the inverted mask zeroes only the chosen
        // bit and leaves the other 63 bits of the word unchanged.
        ulong* p = _Bits + (bit / sizeof(ulong) / 8);
        *p &= ~(1UL << (bit % (sizeof(ulong) * 8)));
      }
    }

    /// <summary>
    /// Clears complete set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (ulong* _Bits = Bits) {
        // SIZE is passed as the length in bytes, 512 here, which covers all 64 words.
        Photon.Deterministic.Native.Utils.Clear(_Bits, SIZE);
      }
    }

    /// <summary>
    /// Returns true if bit is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(int bit) {
      fixed (ulong* _Bits = Bits) {
        // Shift binds tighter than &, so this computes word & (1 << position). No range check runs
        // here, so bit is expected in 0..4095.
        return (_Bits[bit / sizeof(ulong) / 8] & (ulong)1 << (bit % (sizeof(ulong) * 8))) != 0;
      }
    }

    /// <summary>
    /// Returns number of set bits.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly int GetSetCount() {
      int count = 0;
      fixed (ulong* _Bits = Bits) {
        // SIZE/sizeof(ulong) = 64 words. The result is the sum of the per-word popcounts, so it
        // lies in 0..4096.
        for (Int32 i = 0; i < SIZE / sizeof(ulong); i++) {
          count += Photon.Deterministic.Maths.CountSetBits(_Bits[i]);
        }

        return count;
      }
    }

    /// <summary>
    /// Is any bit set;
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsAnySet() {
      fixed (ulong* _Bits = Bits) {
        for (Int32 i = 0; i < SIZE / sizeof(ulong); i++) {
          // Returns at the first non-zero word, so an empty set scans all 64 words before
          // returning false.
          if (_Bits[i] != 0) return true;
        }
      }
      return false;
    }

    public override readonly int GetHashCode() {
      unchecked {
        // The hash is the seed times 31 plus the hash of the word array, and unchecked lets
        // overflow wrap instead of throwing. For example, 1433*31 = 44423, and the array hash is
        // then added.
        int hash = 1433;
        fixed(ulong* p = Bits) {
          hash = hash * 31 + HashCodeUtils.GetArrayHashCode(p, SIZE / sizeof(ulong));
        }
        return hash;
      }
    }
  }


  /// <summary>
  /// 512 bits in 64 bytes, which is 8 words. The operations match BitSet4096, but the word index is
  /// written directly as bit/64.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe public struct BitSet512 {
    public const Int32 SIZE      = 64;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)] public fixed UInt64 Bits[64 / sizeof(ulong)];

    public const int BitsSize  = 512;

    public readonly int Length {
      get { return BitsSize; }
    }

    /// <summary>
    /// Sets bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(int bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < 512");
      fixed (ulong* _Bits = Bits) {
        // For example, bit 300 lands in word 4 (300/64) at position 44 (300%64).
        ulong* p = _Bits + (bit / (sizeof(ulong) * 8));
        *p |= 1UL << (bit % (sizeof(ulong) * 8));
      }
    }

    /// <summary>
    /// Clears bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear(int bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < 512");
      fixed (ulong* _Bits = Bits) {
        ulong* p = _Bits + (bit / (sizeof(ulong) * 8));
        *p &= ~(1UL << (bit % (sizeof(ulong) * 8)));
      }
    }

    /// <summary>
    /// Clears complete set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (ulong* _Bits = Bits) {
        Photon.Deterministic.Native.Utils.Clear(_Bits, SIZE);
      }
    }

    /// <summary>
    /// Returns true if bit is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(int bit) {
      fixed (ulong* _Bits = Bits) {
        return (_Bits[bit / (sizeof(ulong) * 8)] & (ulong)1 << (bit % (sizeof(ulong) * 8))) != 0;
      }
    }

    /// <summary>
    /// Returns number of set bits.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly int GetSetCount() {
      int count = 0;
      fixed (ulong* _Bits = Bits) {
        // Eight words for 512 bits, so the count lies in 0..512.
        for (Int32 i = 0; i < SIZE / sizeof(ulong); i++) {
          count += Photon.Deterministic.Maths.CountSetBits(_Bits[i]);
        }

        return count;
      }
    }

    /// <summary>
    /// Is any bit set;
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsAnySet() {
      fixed (ulong* _Bits = Bits) {
        for (Int32 i = 0; i < SIZE / sizeof(ulong); i++) {
          if (_Bits[i] != 0) return true;
        }
      }
      return false;
    }

    public override readonly int GetHashCode() {
      unchecked {
        int hash = 17491;
        fixed(ulong* p = Bits) {
          hash = hash * 31 + HashCodeUtils.GetArrayHashCode(p, SIZE / sizeof(ulong));
        }
        return hash;
      }
    }
  }


  /// <summary>
  /// 1024 bits in 128 bytes (16 words). It exposes only the raw words and a hash with its own seed.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe public struct BitSet1024 {
    public const Int32 SIZE      = 128;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)] public fixed UInt64 Bits[128 / sizeof(ulong)];

    public override readonly int GetHashCode() {
      unchecked {
        int hash = 11551;
        fixed(ulong* p = Bits) {
          hash = hash * 31 + HashCodeUtils.GetArrayHashCode(p, SIZE / sizeof(ulong));
        }
        return hash;
      }
    }
  }


  /// <summary>
  /// A single 64-bit word of which only the low 6 bits are used. The bound 6 is written out
  /// literally in each check.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe public struct BitSet6 {
    public const Int32 SIZE      = 8;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)] public fixed UInt64 Bits[8 / sizeof(ulong)];

    public const int BitsSize  = 6;

    public readonly int Length {
      get { return 6; }
    }

    /// <summary>
    /// Sets bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(int bit) {
      Assert.Check(bit >= 0 && bit < 6, "bit >= 0 && bit < 6");
      fixed (ulong* _Bits = Bits) {
        // For bits 0..5 the word index is always 0. For example, bit 5 yields mask 1<<5 = 32.
        ulong* p = _Bits + (bit / (sizeof(ulong) * 8));
        *p |= 1UL << (bit % (sizeof(ulong) * 8));
      }
    }

    /// <summary>
    /// Clears bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear(int bit) {
      Assert.Check(bit >= 0 && bit < 6, "bit >= 0 && bit < 6");
      fixed (ulong* _Bits = Bits) {
        ulong* p = _Bits + (bit / (sizeof(ulong) * 8));
        *p &= ~(1UL << (bit % (sizeof(ulong) * 8)));
      }
    }

    /// <summary>
    /// Clears complete set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (ulong* _Bits = Bits) {
        Photon.Deterministic.Native.Utils.Clear(_Bits, SIZE);
      }
    }

    /// <summary>
    /// Returns true if bit is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(int bit) {
      fixed (ulong* _Bits = Bits) {
        return (_Bits[bit / (sizeof(ulong) * 8)] & (ulong)1 << (bit % (sizeof(ulong) * 8))) != 0;
      }
    }

    /// <summary>
    /// Returns number of set bits.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly int GetSetCount() {
      int count = 0;
      fixed (ulong* _Bits = Bits) {
        // (1<<6)-1 = 63 masks the word to bits 0..5, so any higher bits in the word are not
        // counted.
        count += Photon.Deterministic.Maths.CountSetBits(*_Bits & (((ulong)1 << 6)-1));

        return count;
      }
    }

    /// <summary>
    /// Is any bit set;
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsAnySet() {
      fixed (ulong* _Bits = Bits) {
        // Uses the same mask of 63, so a word with only bits above bit 5 set reports no bit set.
        if ((*_Bits & (((ulong)1 << 6) - 1)) != 0) return true;
      }
      return false;
    }

    public override readonly int GetHashCode() {
      unchecked {
        int hash = 13669;
        fixed(ulong* p = Bits) {
          // The hash covers the whole word, including bits above bit 5, whereas the count and
          // any-set tests look only at the low 6 bits.
          hash = hash * 31 + HashCodeUtils.GetArrayHashCode(p, SIZE / sizeof(ulong));
        }
        return hash;
      }
    }
  }
}
