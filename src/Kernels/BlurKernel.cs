/*
 * Runs horizontal box blur, Gaussian convolution, copies and a non-zero test over float32 pixels
 * of four floats each. The start, the line step and the pixel step are all given in floats.
 * Because both steps are free, the same routines walk columns when the line step is passed as the
 * pixel step. Each public entry returns early on empty work, then checks the region with Require
 * before pinning the buffers and switching to raw pointers. The blur sums run in double through
 * Load and Store, and the Avx and Sse intrinsics are called directly, so they run only where those
 * instruction sets exist.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>Blur blocks for the packed float32 pipeline format, four floats per pixel. Each addressed pixel must have all four
/// floats inside the buffer.</summary>
internal static class BlurKernel
{
    /// <summary>Whether the AVX path applies.</summary>
    public static bool IsSupported => Avx.IsSupported;

    /// <summary>Horizontal box blur of <paramref name="size"/> with left margin <paramref name="left"/>, 1/size scaling and double
    /// accumulation: out[i] = Σ in[i+k]/size for k from -left to size-1-left, positions outside the line contributing nothing.</summary>
    public static void Box(ReadOnlySpan<float> src, int srcOffset, int srcLine, int srcPix,
        Span<float> dst, int dstOffset, int dstLine, int dstPix, int lines, int n, int size, int left)
    {
        // Empty work returns before size or the buffers are checked, so size 0 is accepted when
        // lines or n is 0.
        if (lines <= 0 || n <= 0) return;
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);
        Require(src.Length, srcOffset, srcLine, srcPix, lines, n);
        Require(dst.Length, dstOffset, dstLine, dstPix, lines, n);
        unsafe
        {
            fixed (float* s0 = &src.GetPinnableReference())
            fixed (float* d0 = &dst.GetPinnableReference())
            {
                var line = 0;
                for (; line + 4 <= lines; line += 4)
                    Box4(s0 + srcOffset + (nint)line * srcLine, srcLine, srcPix, d0 + dstOffset + (nint)line * dstLine, dstLine, dstPix, n, size, left);
                for (; line < lines; line++)
                    Box1(s0 + srcOffset + (nint)line * srcLine, srcPix, d0 + dstOffset + (nint)line * dstLine, dstPix, n, size, left);
            }
        }
    }

    /// <summary>Horizontal convolution of an odd-length kernel along each line; near the ends the window is cut to the
    /// positions inside the line.</summary>
    public static unsafe void Gauss(ReadOnlySpan<float> src, int srcOffset, int srcLine, int srcPix,
        Span<float> dst, int dstOffset, int dstLine, int dstPix, int lines, int n, ReadOnlySpan<double> kernel)
    {
        if (lines <= 0 || n <= 0) return;
        // An even length, including 0, throws, so the kernel always has a centre tap at index
        // radius.
        ArgumentOutOfRangeException.ThrowIfEqual(kernel.Length & 1, 0);
        Require(src.Length, srcOffset, srcLine, srcPix, lines, n);
        Require(dst.Length, dstOffset, dstLine, dstPix, lines, n);
        var radius = kernel.Length / 2;
        fixed (float* s0 = &src.GetPinnableReference())
        fixed (float* d0 = &dst.GetPinnableReference())
        fixed (double* k0 = &kernel.GetPinnableReference())
        {
            for (var line = 0; line < lines; line++)
            {
                var srcRow = s0 + srcOffset + (nint)line * srcLine;
                var dstRow = d0 + dstOffset + (nint)line * dstLine;
                for (var x = 0; x < n; x++)
                {
                    var acc = Vector256<double>.Zero;
                    // The window is cut at the line ends without renormalising: at x 0 with radius
                    // 2, only kernel entries 2 to 4 are used, so the edge sum carries less total
                    // weight.
                    var from = Math.Max(-radius, -x);
                    var to = Math.Min(radius, n - 1 - x);
                    for (var j = from; j <= to; j++)
                        acc += Vector256.Create(k0[j + radius]) * Load(srcRow + (nint)(x + j) * srcPix);
                    Store(dstRow + (nint)x * dstPix, acc);
                }
            }
        }
    }

    /// <summary>Per-line copy, pixel by pixel.</summary>
    public static unsafe void Copy(ReadOnlySpan<float> src, int srcOffset, int srcLine, int srcPix,
        Span<float> dst, int dstOffset, int dstLine, int dstPix, int lines, int n)
    {
        if (lines <= 0 || n <= 0) return;
        Require(src.Length, srcOffset, srcLine, srcPix, lines, n);
        Require(dst.Length, dstOffset, dstLine, dstPix, lines, n);
        fixed (float* s0 = &src.GetPinnableReference())
        fixed (float* d0 = &dst.GetPinnableReference())
        {
            for (var line = 0; line < lines; line++)
            {
                var srcRow = s0 + srcOffset + (nint)line * srcLine;
                var dstRow = d0 + dstOffset + (nint)line * dstLine;
                // One 128-bit load and store moves a whole pixel.
                for (var x = 0; x < n; x++) Sse.Store(dstRow + (nint)x * dstPix, Sse.LoadVector128(srcRow + (nint)x * srcPix));
            }
        }
    }

    /// <summary>True when any sample of the packed RGBA region is non-zero.</summary>
    public static unsafe bool AnyNonZero(ReadOnlySpan<float> src, int srcOffset, int srcLine, int srcPix, int lines, int n)
    {
        if (lines <= 0 || n <= 0) return false;
        Require(src.Length, srcOffset, srcLine, srcPix, lines, n);
        fixed (float* s0 = &src.GetPinnableReference())
        {
            var zero = Vector128<float>.Zero;
            for (var line = 0; line < lines; line++)
            {
                var srcRow = s0 + srcOffset + (nint)line * srcLine;
                var acc = zero;
                // CompareNotEqual sets a lane to all ones for any sample not equal to 0, so −0.0
                // counts as zero; the OR keeps any hit for the rest of the line.
                for (var x = 0; x < n; x++) acc = Sse.Or(acc, Sse.CompareNotEqual(Sse.LoadVector128(srcRow + (nint)x * srcPix), zero));
                // This is checked once per line, so the scan stops after the first line that holds
                // a non-zero sample.
                if (Sse.MoveMask(acc) != 0) return true;
            }
        }
        return false;
    }

    private static void Require(int length, int offset, int lineStep, int pixStep, int lines, int n)
    {
        // Offsets and steps must be non-negative so that the last pixel is the farthest one read.
        if (offset < 0 || lineStep < 0 || pixStep < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        // The last pixel starts at offset + (lines − 1)·lineStep + (n − 1)·pixStep and needs 4
        // floats; long arithmetic keeps large strides from wrapping. Example: 128 lines of 128
        // pixels with steps 512 and 4 end exactly at 65536 floats.
        if (offset + (lines - 1L) * lineStep + (n - 1L) * pixStep + 4 > length) throw new ArgumentException("The lines do not fit the buffer.");
    }

    // Four float32 are exactly the width of a double vector.
    private static unsafe Vector256<double> Load(float* p) => Avx.ConvertToVector256Double(Sse.LoadVector128(p));
    /// <summary>
    /// Narrows the four doubles back to four float32 values.
    /// </summary>
    private static unsafe void Store(float* p, Vector256<double> v) => Sse.Store(p, Avx.ConvertToVector128Single(v));

    // Positions outside the line are not read and add nothing; the sum is still scaled by 1/size.
    private static unsafe void Box1(float* s, int sp, float* d, int dp, int n, int size, int left)
    {
        // The window at x covers x − left to x + right; size 5 with left 2 gives right 2.
        var right = size - 1 - left;
        var scale = Vector256.Create(1d / size);
        var acc = Vector256<double>.Zero;
        // Primes the sum with the window for x 0, whose left part lies before the line.
        for (int i = 0, top = Math.Min(n - 1, right); i <= top; i++) acc += Load(s + (nint)i * sp);
        for (var x = 0; x < n; x++)
        {
            Store(d + (nint)x * dp, acc * scale);
            // After each output the window slides one place: the pixel entering at x + 1 + right
            // is added and the one leaving at x − left is subtracted. Trace with n 4, size 3, left
            // 1: the outputs are (p0+p1)/3, (p0+p1+p2)/3, (p1+p2+p3)/3 and (p2+p3)/3.
            var add = x + 1 + right;
            if (add < n) acc += Load(s + (nint)add * sp);
            var sub = x - left;
            if (sub >= 0) acc -= Load(s + (nint)sub * sp);
        }
    }

    // Four lines advance together so every pixel column fetches four floats at once.
    private static unsafe void Box4(float* s0, int sl, int sp, float* d0, int dl, int dp, int n, int size, int left)
    {
        var s1 = s0 + sl;
        var s2 = s1 + sl;
        var s3 = s2 + sl;
        var d1 = d0 + dl;
        var d2 = d1 + dl;
        var d3 = d2 + dl;
        // Uses the same window arithmetic as Box1, with one accumulator per line.
        var right = size - 1 - left;
        var scale = Vector256.Create(1d / size);
        var a0 = Vector256<double>.Zero;
        var a1 = Vector256<double>.Zero;
        var a2 = Vector256<double>.Zero;
        var a3 = Vector256<double>.Zero;
        for (int i = 0, top = Math.Min(n - 1, right); i <= top; i++)
        {
            var o = (nint)i * sp;
            a0 += Load(s0 + o); a1 += Load(s1 + o); a2 += Load(s2 + o); a3 += Load(s3 + o);
        }
        for (var x = 0; x < n; x++)
        {
            var o = (nint)x * dp;
            Store(d0 + o, a0 * scale); Store(d1 + o, a1 * scale); Store(d2 + o, a2 * scale); Store(d3 + o, a3 * scale);
            var add = x + 1 + right;
            if (add < n)
            {
                var q = (nint)add * sp;
                a0 += Load(s0 + q); a1 += Load(s1 + q); a2 += Load(s2 + q); a3 += Load(s3 + q);
            }
            var sub = x - left;
            if (sub >= 0)
            {
                var q = (nint)sub * sp;
                a0 -= Load(s0 + q); a1 -= Load(s1 + q); a2 -= Load(s2 + q); a3 -= Load(s3 + q);
            }
        }
    }
}
