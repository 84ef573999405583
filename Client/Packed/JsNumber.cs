using System;
using System.Numerics;

namespace Perimeter.Client.Packed {
  // ECMAScript numeric conversion on the string itself, no substring:
  // Number(s) over the trimmed slice, and JSON.parse's own numeric grammar.
  // The fast path is one exact double operation on exactly representable
  // operands; the medium path settles the last bit by an exact midpoint
  // test; the slow path converts the decimal exactly.
  public static class JsNumber {
    /// <summary>
    /// 10^22 is the largest power of ten exact in a double, since 5^22 &lt; 2^53.
    /// </summary>
    private static readonly double[] Pow10 = { // exact: 10^k for k <= 22
      1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11,
      1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22,
    };
    /// <summary>
    /// A significand up to 2^53 is exact as a double. One operation with an exact power of ten is
    /// then rounded correctly.
    /// </summary>
    private const ulong TwoPow53 = 1UL << 53;

    // 5^0..5^27, for the medium path's midpoint test.
    private static readonly ulong[] Pow5 = BuildPow5();
    /// <summary>
    /// 5^27 fits in a ulong and 5^28 does not.
    /// </summary>
    private const int MaxPow5 = 27;

    private static ulong[] BuildPow5() {
      ulong[] table = new ulong[MaxPow5 + 1];
      table[0] = 1;
      for (int i = 1; i <= MaxPow5; i++) table[i] = table[i - 1] * 5UL;
      return table;
    }

    // Number(s): the whole string trimmed, empty -> 0.
    public static double Parse(string s) { return s == null ? 0 : Parse(s, 0, s.Length); }

    public static double Parse(string s, int start, int end) {
      while (start < end && IsJsWhiteSpace(s[start])) start++;
      while (end > start && IsJsWhiteSpace(s[end - 1])) end--;
      // An empty or all-white-space slice gives 0.
      if (start == end) return 0;
      char lead = s[start];
      // The prefix needs at least one digit after it. "0x" alone falls through to the decimal path
      // and gives NaN, and so does a signed "-0x10".
      if (lead == '0' && end - start > 2) {
        char kind = s[start + 1];
        int radix = kind == 'x' || kind == 'X' ? 16 : kind == 'o' || kind == 'O' ? 8 : kind == 'b' || kind == 'B' ? 2 : 0;
        if (radix != 0) return ParseRadix(s, start + 2, end, radix);
      }
      int i = start;
      bool negative = false;
      if (lead == '+' || lead == '-') { negative = lead == '-'; i++; }
      // Only the exact spelling, with an optional sign, is accepted. "inf" reaches the decimal
      // path and gives NaN.
      if (end - i == 8 && string.CompareOrdinal(s, i, "Infinity", 0, 8) == 0) return negative ? double.NegativeInfinity : double.PositiveInfinity;
      return ParseDecimal(s, i, end, negative, false);
    }

    public static bool IsInteger(double v) { return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Floor(v) == v; }
    public static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    public static bool IsInt32(double v) { return IsInteger(v) && v >= int.MinValue && v <= int.MaxValue; }

    // String.prototype.trim: WhiteSpace plus LineTerminator, ES2017's set.
    public static bool IsJsWhiteSpace(char c) {
      if (c == ' ' || c == '\t' || c == '\n' || c == '\r') return true;
      // Below 0x0B only tab and line feed count. 0x0B and 0x0C go on to char.IsWhiteSpace.
      if (c < 0x000B) return false;
      // U+0085 is white space to .NET but not to ECMAScript trim.
      if (c == 0x0085) return false;
      // U+FEFF is ECMAScript white space but not .NET's.
      return c == 0xFEFF || char.IsWhiteSpace(c);
    }

    // The digits after a 0x / 0o / 0b prefix, no sign; any other character is NaN.
    private static double ParseRadix(string s, int i, int end, int radix) {
      double result = 0;
      while (i < end) {
        int d = DigitValue(s[i]);
        if (d < 0 || d >= radix) return double.NaN;
        result = result * radix + d;
        i++;
      }
      return result;
    }

    private static int DigitValue(char c) {
      if (c >= '0' && c <= '9') return c - '0';
      // Letters map to 10..35. The radix test rejects any value at or above the radix, such as 'g'
      // (16) in hex.
      if (c >= 'a' && c <= 'z') return c - 'a' + 10;
      if (c >= 'A' && c <= 'Z') return c - 'A' + 10;
      return -1;
    }

    private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

    // A decimal literal with optional fraction and exponent. The first 19
    // significant digits go into one integer; digits past them are counted,
    // and a non-zero one among them sends the value to the exact slow path.
    internal static double ParseDecimal(string s, int i, int end, bool negative, bool jsonGrammar) {
      int intStart = i;
      while (i < end && IsDigit(s[i])) i++;
      int intEnd = i;
      int fracStart = i, fracEnd = i;
      if (i < end && s[i] == '.') {
        i++;
        fracStart = i;
        while (i < end && IsDigit(s[i])) i++;
        fracEnd = i;
      }
      // With no digits at all, as in "." or "e5", the result is NaN.
      if ((intEnd - intStart) + (fracEnd - fracStart) == 0) return double.NaN;
      if (jsonGrammar) {
        if (intEnd == intStart) return double.NaN;                 // JSON needs an integer part
        // JSON forbids a leading zero, as in "01".
        if (intEnd - intStart > 1 && s[intStart] == '0') return double.NaN;
        if (fracStart != intEnd && fracEnd == fracStart) return double.NaN;  // "1." is Number's but not JSON's
      }
      long exp10 = 0;
      if (i < end && (s[i] == 'e' || s[i] == 'E')) {
        i++;
        bool negativeExp = false;
        if (i < end && (s[i] == '+' || s[i] == '-')) { negativeExp = s[i] == '-'; i++; }
        int groupStart = i;
        // Accumulation stops growing at 10^8, far beyond any finite or non-zero double, so a huge
        // exponent cannot overflow the long.
        while (i < end && IsDigit(s[i])) { if (exp10 < 100000000) exp10 = exp10 * 10 + (s[i] - '0'); i++; }
        if (i == groupStart) return double.NaN;
        if (negativeExp) exp10 = -exp10;
      }
      if (i != end) return double.NaN;
      // The significand's first 19 significant digits as one integer, the
      // count of digits past them in `extra`, and a sticky bit for any
      // non-zero one among those.
      ulong mantissa = 0;
      int digits = 0;
      int extra = 0;
      bool sticky = false;
      for (int k = intStart; k < fracEnd; k++) {
        // This jumps over the '.' from the integer digits to the fraction digits.
        if (k == intEnd) k = fracStart;
        if (k >= fracEnd) break;
        int d = s[k] - '0';
        // For example, "0.00123" gives mantissa 123 with 5 fraction digits.
        if (digits == 0 && d == 0) continue;                       // skip leading zeros, any point position
        if (digits < 19) { mantissa = mantissa * 10 + (uint)d; digits++; }
        else { extra++; if (d != 0) sticky = true; }
      }
      // An all-zero significand keeps its sign: "-0" gives -0.0.
      if (digits == 0) return negative ? -0.0 : 0.0;
      // For example, "12.345e2" gives mantissa 12345 and e = 2 - 3 + 0 = -1, which is 1234.5.
      long e = exp10 - (fracEnd - fracStart) + extra;
      // Trailing zeros move into the exponent ("1500" becomes 15, e = 2), so more inputs fit the
      // fast path. The mantissa is non-zero here, so the loop ends.
      if (!sticky) while (mantissa % 10 == 0) { mantissa /= 10; e++; }
      if (!sticky && mantissa <= TwoPow53 && e >= -22 && e <= 22) {
        double m = mantissa;
        double r = e >= 0 ? m * Pow10[e] : m / Pow10[-e];
        return negative ? -r : r;
      }
      // With sticky set the mantissa is truncated, so an exact midpoint test would compare the
      // wrong value.
      if (!sticky && e >= -MaxPow5 && e <= MaxPow5 && TryMedium(mantissa, (int)e, out double mediumR)) {
        return negative ? -mediumR : mediumR;
      }
      // This path uses every digit and the raw exponent, not the truncated mantissa.
      double slow = SlowDecimal(s, intStart, intEnd, fracStart, fracEnd, exp10);
      return negative ? -slow : slow;
    }

    // d * 10^e for -27 <= e <= 27: a double estimate, then corrected one ulp
    // at a time by exact integer comparisons against the neighbouring
    // midpoints, ties to even. Reports not found for a zero or infinite
    // candidate or when the steps run out, and the general path decides.
    private static bool TryMedium(ulong d, int e, out double result) {
      result = 0;
      double r0 = d;
      // When |e| > 22 the estimate takes two roundings and can be off by more than one ulp. The
      // loop walks it back.
      if (e >= 0) r0 = e <= 22 ? r0 * Pow10[e] : r0 * Pow10[22] * Pow10[e - 22];
      else r0 = -e <= 22 ? r0 / Pow10[-e] : r0 / Pow10[22] / Pow10[-e - 22];
      for (int step = 0; step < 8; step++) {
        long bits = BitConverter.DoubleToInt64Bits(r0);
        int expField = (int)((bits >> 52) & 0x7FF);
        if (expField == 0 || expField == 0x7FF) return false; // zero or infinite candidate
        // 53 bits including the implicit one.
        ulong frac = (ulong)(bits & 0xFFFFFFFFFFFFFL) | 0x10000000000000UL;
        int emq = expField - 1075; // candidate is frac * 2^emq
        // The upper midpoint is (2*frac + 1) * 2^(emq - 1).
        int c = CompareToMidpoint(d, e, 2UL * frac + 1, emq - 1);
        // Above the upper midpoint, or on it with an odd frac, the result steps up. A tie settled
        // this way is final.
        if (c > 0 || (c == 0 && (frac & 1) == 1)) {
          r0 = BitConverter.Int64BitsToDouble(bits + 1);
          if (c == 0) { result = r0; return true; }
          continue;
        }
        // At frac = 2^52 the lower neighbour has half the spacing, so its midpoint is (4*frac - 1)
        // * 2^(emq - 2).
        int cm = frac == (1UL << 52) ? CompareToMidpoint(d, e, 4UL * frac - 1, emq - 2) // a binade boundary
                                     : CompareToMidpoint(d, e, 2UL * frac - 1, emq - 1);
        if (cm < 0 || (cm == 0 && (frac & 1) == 1)) {
          r0 = BitConverter.Int64BitsToDouble(bits - 1);
          if (cm == 0) { result = r0; return true; }
          continue;
        }
        // Strictly between both midpoints, r0 is correctly rounded.
        result = r0;
        return true;
      }
      return false;
    }

    // -1 / 0 / 1: d * 10^e against the midpoint frac * 2^emq, exactly.
    private static int CompareToMidpoint(ulong d, int e, ulong frac, int emq) {
      ulong vHi, vLo, mHi, mLo;
      // 10^e = 5^e * 2^e. The power of five goes on the side it multiplies, and the twos become
      // the shift. All products fit in 128 bits.
      if (e >= 0) { Mul64(d, Pow5[e], out vHi, out vLo); mHi = 0; mLo = frac; }
      else { vHi = 0; vLo = d; Mul64(frac, Pow5[-e], out mHi, out mLo); }
      int shift = e - emq;
      // A negative shift is applied to the midpoint side instead, and the sign is flipped.
      return shift < 0 ? -CompareShifted(mHi, mLo, -shift, vHi, vLo)
                       : CompareShifted(vHi, vLo, shift, mHi, mLo);
    }

    // x << s versus y over a 128-bit pair, exact. A shifted length past
    // 128 bits is larger outright, so no such shift is attempted.
    private static int CompareShifted(ulong xHi, ulong xLo, int s, ulong yHi, ulong yLo) {
      if (xHi == 0 && xLo == 0) return (yHi == 0 && yLo == 0) ? 0 : -1;
      int top = xHi != 0 ? 64 + BitLength64(xHi) : BitLength64(xLo);
      if (top + s > 128) return 1;
      if (s >= 64) { xHi = xLo << (s - 64); xLo = 0; }
      else if (s > 0) { xHi = (xHi << s) | (xLo >> (64 - s)); xLo <<= s; }
      if (xHi != yHi) return xHi < yHi ? -1 : 1;
      if (xLo != yLo) return xLo < yLo ? -1 : 1;
      return 0;
    }

    private static int BitLength64(ulong x) { int n = 0; while (x != 0) { n++; x >>= 1; } return n; }

    // 64x64 to 128 bits, exact.
    private static void Mul64(ulong x, ulong y, out ulong hi, out ulong lo) {
      ulong xLo = (uint)x, xHi = x >> 32, yLo = (uint)y, yHi = y >> 32;
      ulong mLL = xLo * yLo, mLH = xLo * yHi, mHL = xHi * yLo, mHH = xHi * yHi;
      // The middle column is at most three 32-bit values, so it cannot overflow a ulong.
      ulong carry = (mLL >> 32) + (uint)mLH + (uint)mHL;
      lo = (carry << 32) | (uint)mLL;
      hi = mHH + (mLH >> 32) + (mHL >> 32) + (carry >> 32);
    }

    // Exact conversion over all the literal's digits: a big-integer division
    // to a 53-bit quotient (fewer for subnormals), then round half to even
    // on the remainder.
    private static double SlowDecimal(string s, int intStart, int intEnd, int fracStart, int fracEnd, long exponent) {
      BigInteger mantissa = 0;
      int digits = 0;
      // Only significant digits are counted. They feed the underflow cut below.
      bool leading = false;
      for (int k = intStart; k < intEnd; k++) {
        mantissa = mantissa * 10 + (s[k] - '0');
        if (leading || s[k] != '0') { leading = true; digits++; }
      }
      for (int k = fracStart; k < fracEnd; k++) {
        mantissa = mantissa * 10 + (s[k] - '0');
        if (leading || s[k] != '0') { leading = true; digits++; }
      }
      long ex10 = exponent - (fracEnd - fracStart);
      if (mantissa.IsZero) return 0;
      // With a mantissa of at least 1, 10^401 is already past the largest double.
      if (ex10 > 400) return double.PositiveInfinity;
      // The value is below 10^-400, which is under half the smallest subnormal, so it is 0. The
      // caller applies the sign.
      if (digits + ex10 < -400) return 0;

      BigInteger num = mantissa, den = 1;
      if (ex10 >= 0) num *= BigInteger.Pow(10, (int)ex10);
      else den = BigInteger.Pow(10, (int)-ex10);

      // The bit lengths give a first guess for a 53-bit quotient. The loop corrects it one step at
      // a time.
      long k2 = BitLength(num) - BitLength(den) - 53;
      BigInteger q;
      BigInteger r;
      BigInteger d;
      for (;;) {
        // Below 2^-1074 there are no smaller quanta, so subnormals get quotients shorter than 53
        // bits.
        if (k2 < -1074) k2 = -1074;       // subnormal quanta
        Divide(num, den, k2, out q, out r, out d);
        if (q >= BigInteger.One << 53) k2++;
        else if (q < BigInteger.One << 52 && k2 > -1074) k2--;
        else break;
      }
      // Round half to even on the exact remainder.
      int cmp = (r * 2).CompareTo(d);
      if (cmp > 0 || (cmp == 0 && !q.IsEven)) q += 1;
      // Rounding up to 2^53 renormalizes to 2^52 with the next exponent.
      if (q == BigInteger.One << 53) { q >>= 1; k2++; }
      // The largest finite value is (2^53 - 1) * 2^971.
      if (k2 > 971) return double.PositiveInfinity;
      ulong frac = (ulong)q;
      long bits;
      // The biased exponent is k2 + 52 + 1023, with the hidden bit removed. For example, q = 2^52
      // and k2 = -52 give 1.0.
      if (frac >= (1UL << 52)) bits = k2 + 52 + 1023 << 52 | ((long)frac - (1L << 52));
      else bits = (long)frac;             // subnormal: the quotient is the bit pattern
      return BitConverter.Int64BitsToDouble(bits);
    }

    // num / (den * 2^k) exactly, with the remainder and the exact divisor.
    private static void Divide(BigInteger num, BigInteger den, long k, out BigInteger q, out BigInteger r, out BigInteger d) {
      // A non-negative k shifts the divisor. A negative k shifts the numerator.
      if (k >= 0) { d = den << (int)k; q = BigInteger.DivRem(num, d, out r); return; }
      d = den;
      q = BigInteger.DivRem(num << (int)-k, den, out r);
    }

    // The bit length of a positive integer: BigInteger.ToByteArray is
    // little-endian, two's complement for non-negative values.
    private static long BitLength(BigInteger x) {
      byte[] b = x.ToByteArray();
      int i = b.Length - 1;
      while (i > 0 && b[i] == 0) i--;
      int hi = b[i];
      int bits = 0;
      while (hi != 0) { bits++; hi >>= 1; }
      return i * 8L + bits;
    }
  }
}
