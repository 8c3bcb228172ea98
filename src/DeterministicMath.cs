/*
 * Computes pow and cube root through bit-level range reduction and fixed polynomials in
 * double-double arithmetic, using only basic IEEE operations. Each public function settles special
 * inputs first, then calls a core (PowCore through Log2, or CbrtCore) that yields a high and a low
 * word, and either keeps the high word or rounds both to a float through ToSingle. PowF first
 * tries a plain-double approximation and accepts it only when its error bound cannot change the
 * float result. The helpers at the end give exact sums and products of doubles and compensated
 * add, multiply and divide on the DD pair.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace OneImage;

/// <summary>
/// Elementary functions computed in double-double precision, so that gamma decoding and
/// cube roots give the same pixel output on every machine, independent of the runtime's
/// math library.
/// </summary>
internal static class DeterministicMath
{
    /// <summary>
    /// Splits a double into two halves whose pairwise products are exact in double, which TwoProd
    /// relies on.
    /// </summary>
    private const double SplitFactor = 134217729.0; // 2^27+1

    public static double Pow(double x, double y)
    {
        // Past PowSpecial a negative x can only have an integer y, so the result is |x|^y with the
        // sign flipped for odd y: Pow(-2, 3) computes 8 and returns -8.
        if (PowSpecial(x, y, out var r)) return r;
        bool negate = x < 0 && Math.Abs(y % 2) == 1;
        PowCore(Math.Abs(x), y, out double hi, out double lo);
        return negate ? -hi : hi;
    }

    // Tries a fast double approximation first and falls back to the double-double path
    // when the approximation cannot decide the float rounding.
    public static float PowF(float x, float y)
    {
        if (PowSpecial(x, y, out var r)) return (float)r;
        // The fast path is tried only for positive x; negative bases go straight to the
        // double-double path.
        if (x > 0 && TryFastPowF(x, y, out var fastPath)) return fastPath;
        bool negate = x < 0 && Math.Abs(y % 2) == 1;
        PowCore(Math.Abs((double)x), y, out double hi, out double lo);
        // The low word lets ToSingle round correctly even when the high word sits on a float
        // midpoint.
        float single = ToSingle(hi, lo);
        return negate ? -single : single;
    }

    /// <summary>
    /// Like PowF but without the fast approximation and without the sign step for negative x,
    /// always rounding the double-double result.
    /// </summary>
    internal static float PowFReference(float x, float y)
    {
        if (PowSpecial(x, y, out var r)) return (float)r;
        PowCore(Math.Abs((double)x), y, out double hi, out double lo);
        return ToSingle(hi, lo);
    }

    public static double Cbrt(double x)
    {
        // Zero and NaN come back unchanged, +infinity stays +infinity, and negatives, -infinity
        // included, return the negated root of the magnitude; -0 is not below zero and returns as
        // -0.
        if (!(x > 0) || double.IsInfinity(x)) return x < 0 ? -Cbrt(-x) : x;
        CbrtCore(x, out double hi, out double lo);
        return hi;
    }

    public static float CbrtF(float x)
    {
        if (!(x > 0) || float.IsInfinity(x)) return x < 0 ? -CbrtF(-x) : x;
        CbrtCore(x, out double hi, out double lo);
        return ToSingle(hi, lo);
    }

    // ---- shared IEEE rules for the monotonic core ----

    private static bool PowSpecial(double x, double y, out double result)
    {
        // Order matters: y == 0 or x == 1 gives 1 before the NaN check, so Pow(NaN, 0) is 1.
        if (y == 0 || x == 1) { result = 1; return true; }
        if (double.IsNaN(x) || double.IsNaN(y)) { result = double.NaN; return true; }
        // Infinite y never counts as an integer, so it is never odd.
        bool integer = Math.Floor(y) == y && !double.IsInfinity(y);
        bool oddInteger = integer && Math.Abs(y % 2) == 1;
        if (x == 0)
        {
            // The sign survives only for -0 with an odd integer y: (-0)^3 = -0, (-0)^-3 =
            // -infinity, (-0)^2 = +0.
            bool negZero = double.IsNegative(x) && oddInteger;
            result = y > 0 ? (negZero ? -0.0 : 0.0) : (negZero ? double.NegativeInfinity : double.PositiveInfinity);
            return true;
        }
        if (double.IsInfinity(y))
        {
            var mag = Math.Abs(x);
            // |x| equal to 1, including -1, gives 1; otherwise the result is infinite when "|x| >
            // 1" and "y > 0" agree and 0 when they differ, so 0.5^+inf = 0 and 0.5^-inf =
            // +infinity.
            result = mag == 1 ? 1.0 : (mag > 1) == y > 0 ? double.PositiveInfinity : 0.0;
            return true;
        }
        if (x < 0 && !integer) { result = double.NaN; return true; }
        // Infinite base gives +infinity for positive y and 0 for negative y, negated for -infinity
        // with odd integer y, so (-inf)^-3 = -0.
        if (double.IsInfinity(x)) { var m = y > 0 ? double.PositiveInfinity : 0.0; result = x < 0 && oddInteger ? -m : m; return true; }
        result = 0;
        return false;
    }

    private static bool TryFastPowF(float xf, float yf, out float result)
    {
        result = 0;
        if (!TryPowApprox(xf, yf, out double approx)) return false;

        // Accept only when the approximation rounds to the same float across its error bound.
        float lo = (float)(approx * 0.99999999999988631); // 1 - 2^-43
        float hi = (float)(approx * 1.0000000000001137);  // 1 + 2^-43
        // Bounds rounding to different floats mean the true value could lie on either side of a
        // rounding boundary, so the exact path decides.
        if (lo != hi) return false;
        result = lo;
        return true;
    }

    /// <summary>
    /// Computes 2^(y*log2 x) in plain double; fails, leaving value 0, when log2 x or the product
    /// exceeds 32 in magnitude, which keeps 2^k well within Pow2's range.
    /// </summary>
    internal static bool TryPowApprox(double x, double y, out double value)
    {
        value = 0;
        if (!(x >= 1.1754943508222875e-38 && x <= float.MaxValue)) return false; // zero/subnormal/inf/NaN

        // x = f * 2^e, f in [sqrt(2)/2, sqrt(2)].
        long xr = BitConverter.DoubleToInt64Bits(x);
        int e = (int)(xr >> 52) - 1023;
        double f = BitConverter.Int64BitsToDouble((xr & 0xFFFFFFFFFFFFFL) | 0x3FF0000000000000L);
        // f starts in [1, 2); halving it above sqrt(2) keeps u small so the series converges fast.
        if (f > 1.4142135623730951) { f *= 0.5; e++; }

        // ln(f) from the atanh series in u = (f-1)/(f+1).
        double u = (f - 1.0) / (f + 1.0), w = u * u;
        // Horner form of the coefficients 2/3 through 2/21 in w, so the sum reaches u^21.
        double p = 2.0 / 21.0;
        p = p * w + 2.0 / 19.0;
        p = p * w + 2.0 / 17.0;
        p = p * w + 2.0 / 15.0;
        p = p * w + 2.0 / 13.0;
        p = p * w + 2.0 / 11.0;
        p = p * w + 2.0 / 9.0;
        p = p * w + 2.0 / 7.0;
        p = p * w + 2.0 / 5.0;
        p = p * w + 2.0 / 3.0;
        double atanh = 2.0 * u + u * w * p; // log2(f)/log2(e)

        // Example: x = 2, y = 0.5 gives e = 1, f = 1, u = 0, log2 = 1 and product = 0.5.
        double log2 = e + atanh * 1.4426950408889634;
        double product = log2 * y;
        if (!(Math.Abs(log2) <= 32) || !(Math.Abs(product) <= 32)) return false;

        // 2^product = 2^k * exp((product - k) * ln 2), exp by its Taylor series.
        double k = Math.Round(product);
        double z = (product - k) * 0.6931471805599453;
        // Horner form of 1 + z + z^2/2 + ... + z^14/14!; the example yields about 1.41421 times
        // 2^0.
        double q = 1.0 / 87178291200.0;
        q = q * z + 1.0 / 6227020800.0;
        q = q * z + 1.0 / 479001600.0;
        q = q * z + 1.0 / 39916800.0;
        q = q * z + 1.0 / 3628800.0;
        q = q * z + 1.0 / 362880.0;
        q = q * z + 1.0 / 40320.0;
        q = q * z + 1.0 / 5040.0;
        q = q * z + 1.0 / 720.0;
        q = q * z + 1.0 / 120.0;
        q = q * z + 1.0 / 24.0;
        q = q * z + 1.0 / 6.0;
        q = q * z + 0.5;
        q = q * z + 1.0;
        q = q * z + 1.0;

        value = q * Pow2((int)k);
        return true;
    }

    /// <summary>x^y in double-double for <c>x &gt; 0</c>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void PowCore(double x, double y, out double hi, out double lo)
    {
        var t = Mul(Log2(x), y);
        // Beyond ±1100 the result is infinity or zero for any remainder; this also keeps k within
        // int and Pow2 range below.
        if (t.Hi > 1100) { hi = double.PositiveInfinity; lo = 0; return; }
        if (t.Hi < -1100) { hi = 0; lo = 0; return; }

        double k = Math.Round(t.Hi);
        var z = Mul(TwoSum(t.Hi - k, t.Lo), Ln2);
        // Dividing by 8 shrinks |s| to about 0.043, so a short series is enough; three squarings
        // restore exp(z).
        var s = new DD(z.Hi * (1 / 8.0), z.Lo * (1 / 8.0));

        // exp(s) for small s, then three squarings.
        double sr = s.Hi;
        // q holds 1/3! + s/4! + ... + s^8/11!; only the s^3 term onward uses plain double, while 1
        // + s + s^2/2 are summed in double-double.
        double q = 1.0 / 39916800;
        q = q * sr + 1.0 / 3628800;
        q = q * sr + 1.0 / 362880;
        q = q * sr + 1.0 / 40320;
        q = q * sr + 1.0 / 5040;
        q = q * sr + 1.0 / 720;
        q = q * sr + 1.0 / 120;
        q = q * sr + 1.0 / 24;
        q = q * sr + 1.0 / 6;
        double cube = sr * sr * sr * q;
        var half = Mul(s, s);
        half = new DD(half.Hi * 0.5, half.Lo * 0.5);
        var r = Add(Add(new DD(1, 0), s), half);
        r = Add(r, new DD(cube, 0));
        // Example: x = 4, y = 0.5 gives t = 1, k = 1, s = 0, r = 1 and a result of 2.
        r = Mul(r, r); r = Mul(r, r); r = Mul(r, r);

        int ik = (int)k;
        if (ik > 1023) { hi = double.PositiveInfinity; lo = 0; return; }
        if (ik >= -1022) { double scale = Pow2(ik); hi = r.Hi * scale; lo = r.Lo * scale; return; }
        // Subnormal result: scale by a power of two in two steps.
        double tiny = Pow2(ik + 200) * Pow2(-200);
        hi = r.Hi * tiny;
        lo = 0;
    }

    /// <summary>log2(x) in double-double for <c>x &gt; 0</c>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static DD Log2(double x)
    {
        long bits = BitConverter.DoubleToInt64Bits(x);
        int e = 0;
        if (((bits >> 52) & 0x7FF) == 0) // subnormal input: scale by 2^54
        {
            x *= 18014398509481984d;
            bits = BitConverter.DoubleToInt64Bits(x);
            e = -54;
        }
        e += (int)((bits >> 52) & 0x7FF) - 1023;
        double f = BitConverter.Int64BitsToDouble((bits & 0xFFFFFFFFFFFFFL) | 0x3FF0000000000000L);
        // Example: x = 3 gives e = 1 and f = 1.5, above sqrt(2), so f becomes 0.75 and e becomes
        // 2.
        if (f > Math.Sqrt(2)) { f *= 0.5; e++; }

        // Reduced input: f in [sqrt(2)/2, sqrt(2)].
        var u = Div(new DD(f - 1, 0), TwoSum(f, 1));
        // The terms 2u and 2u^3/3 of 2u + 2u^3/3 + 2u^5/5 + ... stay in double-double; correction
        // adds 2u^5/5 through 2u^25/25 in plain double, where their small size makes that enough.
        var w = Mul(u, u);
        var cube = Mul(w, u);
        double wr = w.Hi;
        double p = 1.0 / 25;
        p = p * wr + 1.0 / 23;
        p = p * wr + 1.0 / 21;
        p = p * wr + 1.0 / 19;
        p = p * wr + 1.0 / 17;
        p = p * wr + 1.0 / 15;
        p = p * wr + 1.0 / 13;
        p = p * wr + 1.0 / 11;
        p = p * wr + 1.0 / 9;
        p = p * wr + 1.0 / 7;
        p = p * wr + 1.0 / 5;
        double correction = 2.0 * cube.Hi * wr * p;

        // Example: x = 8 gives e = 3, f = 1, u = 0 and exactly 3.
        return Add(Mul(Add(Add(new DD(2 * u.Hi, 2 * u.Lo), Mul(cube, TwoThirds)), new DD(correction, 0)), Log2E), new DD(e, 0));
    }

    /// <summary>cbrt(x) in double-double for <c>x &gt; 0</c> normal.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void CbrtCore(double x, out double hi, out double lo)
    {
        long bits = BitConverter.DoubleToInt64Bits(x);
        int e = 0;
        if (((bits >> 52) & 0x7FF) == 0) { x *= 18014398509481984d; bits = BitConverter.DoubleToInt64Bits(x); e = -54; }
        e += (int)((bits >> 52) & 0x7FF) - 1023;
        double f = BitConverter.Int64BitsToDouble((bits & 0xFFFFFFFFFFFFFL) | 0x3FF0000000000000L);

        // x = f * 2^e = f * 2^(3m + d), d in {0,1,2}: cbrt(x) = cbrt(f*2^d) * 2^m.
        int third = e >= 0 ? e / 3 : -((2 - e) / 3);
        int rem = e - 3 * third;
        double y = f * Pow2(rem);

        // Seed, then five Newton steps x_{n+1} = (2*x_n + a/x_n^2)/3 in plain double.
        double cx = 1 + (y - 1) / 7;
        for (int it = 0; it < 5; it++) cx = (2 * cx + y / (cx * cx)) / 3;

        // One Newton step for the remainder, then fold in the exact power of two.
        var cube = Mul(TwoProd(cx, cx), cx);
        double next = Add(new DD(y, 0), new DD(-cube.Hi, -cube.Lo)).Hi / (3 * cx * cx);
        var cy = QuickTwoSum(cx, next);
        double scale = Pow2(third);
        hi = cy.Hi * scale;
        lo = cy.Lo * scale;
    }

    /// <summary>
    /// Builds 2^n straight from exponent bits, valid only for n from -1022 to 1023.
    /// </summary>
    private static double Pow2(int n) => BitConverter.Int64BitsToDouble(((long)(n + 1023)) << 52);

    /// <summary>
    /// Rounds a double-double to single: when the high word's last bit is even, it is nudged
    /// one ulp toward the side the low word lies on, so the final rounding cannot mistake
    /// the value for a tie.
    /// </summary>
    private static float ToSingle(double hi, double lo)
    {
        // A double lies exactly halfway between two floats only when its bits below float
        // precision are a one then zeros, so every tie has an even last bit; changing that bit
        // moves hi one double ulp off the midpoint. Zero, infinity or a zero low word skip the
        // nudge.
        if (lo != 0 && !double.IsInfinity(hi) && hi != 0)
        {
            long br = BitConverter.DoubleToInt64Bits(hi);
            if ((br & 1) == 0) // nudge off a tie into the side the low word lands on
            {
                // Incrementing the bit pattern grows the magnitude, so it is used when lo shares
                // hi's sign; otherwise the pattern decrements.
                br += (lo > 0) == (hi > 0) ? 1 : -1;
                hi = BitConverter.Int64BitsToDouble(br);
            }
        }
        return (float)hi;
    }

    // ---- Dekker / Shewchuk error-free transforms and compensated arithmetic ----

    private static DD TwoSum(double a, double b)
    {
        double s = a + b, bb = s - a;
        return new DD(s, (a - (s - bb)) + (b - bb));
    }

    /// <summary>
    /// Requires |a| &gt;= |b| for the error term to be exact.
    /// </summary>
    private static DD QuickTwoSum(double a, double b)
    {
        double s = a + b;
        return new DD(s, b - (s - a));
    }

    /// <summary>
    /// Each factor is split into high and low halves, and their partial products rebuild the exact
    /// rounding error of p.
    /// </summary>
    private static DD TwoProd(double a, double b)
    {
        double p = a * b;
        double ah = SplitFactor * a - (SplitFactor * a - a), al = a - ah;
        double bh = SplitFactor * b - (SplitFactor * b - b), bl = b - bh;
        return new DD(p, ((ah * bh - p) + ah * bl + al * bh) + al * bl);
    }

    /// <summary>
    /// Adds high and low words separately with exact errors, then renormalizes twice so Lo is again
    /// small against Hi.
    /// </summary>
    private static DD Add(DD a, DD b)
    {
        var s = TwoSum(a.Hi, b.Hi);
        var t = TwoSum(a.Lo, b.Lo);
        var c = QuickTwoSum(s.Hi, s.Lo + t.Hi);
        return QuickTwoSum(c.Hi, c.Lo + t.Lo);
    }

    /// <summary>
    /// Cross terms are added in plain double; a.Lo*b.Lo falls below the result's precision and is
    /// left out.
    /// </summary>
    private static DD Mul(DD a, DD b)
    {
        var p = TwoProd(a.Hi, b.Hi);
        return QuickTwoSum(p.Hi, p.Lo + (a.Hi * b.Lo + a.Lo * b.Hi));
    }

    private static DD Mul(DD a, double b)
    {
        var p = TwoProd(a.Hi, b);
        return QuickTwoSum(p.Hi, p.Lo + a.Lo * b);
    }

    /// <summary>
    /// Long division: q1 from the high words, q2 from the exact remainder, and a third term from
    /// the last remainder.
    /// </summary>
    private static DD Div(DD a, DD b)
    {
        double q1 = a.Hi / b.Hi;
        var p1 = Mul(b, q1);
        var r = Add(a, new DD(-p1.Hi, -p1.Lo));
        double q2 = r.Hi / b.Hi;
        var p2 = Mul(b, q2);
        r = Add(r, new DD(-p2.Hi, -p2.Lo));
        return Add(QuickTwoSum(q1, q2), new DD(r.Hi / b.Hi, 0));
    }

    /// <summary>
    /// Stored as high and low words so products keep precision beyond one double.
    /// </summary>
    private static readonly DD Ln2 = new(0.6931471805599453, 2.3190468138462996e-17);
    private static readonly DD Log2E = new(1.4426950408889634, 2.0355273740931033e-17);
    private static readonly DD TwoThirds = new(0.6666666666666666, 3.700743415417188e-17);

    /// <summary>
    /// Value is the unevaluated sum Hi + Lo, with Lo small against Hi.
    /// </summary>
    private readonly struct DD
    {
        public readonly double Hi, Lo;
        public DD(double hi, double lo) { Hi = hi; Lo = lo; }
    }
}
