/*
 * Scores one of fourteen pixel predictors over a rectangular tile of a row-major image of packed
 * 32-bit pixels, passing a caller-supplied histogram along to ScoreRow. ScoreTile checks the
 * geometry and clamps the tile so every scored pixel has a left and a top neighbor. For each
 * sampled row it builds five equal-width spans: the current pixels and their left, top, top-left
 * and top-right neighbors. The mode picks a predictor struct, which is passed to ScoreRow as a
 * generic argument, so the predictor is bound once per row rather than chosen per pixel. SubPixels
 * subtracts two packed pixels byte by byte.
 */
using Mode = OneImage.Codecs.WebP.VP8LPredictorMode;
using D = OneImage.Codecs.WebP.VP8LDecoder;

namespace OneImage.Kernels;

internal static partial class WebPPredictKernels
{
    public static void ScoreTile(
        uint[] a,
        int w,
        int h,
        int x0,
        int y0,
        int x1,
        int y1,
        int mode,
        int[] hist,
        int rowStep = 1)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(hist);
        // The product is taken in long so a huge w*h cannot wrap past the length check, and the
        // uint cast makes negative modes fail the same upper-bound test. x0 ≤ x1 and y0 ≤ y1 are
        // not required: an empty or inverted tile simply does no work below.
        if (w <= 0 || h <= 0 || a.Length < (long)w * h || hist.Length < 1024 ||
            x0 < 0 || y0 < 0 || x1 > w || y1 > h || (uint)mode > (int)Mode.HalfGradient ||
            rowStep < 1)
            throw new ArgumentException("Invalid tile geometry.");
        // Column 0 is skipped because the left and top-left spans start one pixel before the
        // current one. For example, x0=0 and x1=16 give left=1 and width=15, while x0=4 keeps
        // left=4 and width=12.
        var left = Math.Max(x0, 1);
        var width = x1 - left;
        if (width <= 0) return;
        // Row 0 is skipped for the same reason on the vertical axis, since the top spans start w
        // elements back. With y0=0, y1=8 and rowStep=2, rows 1, 3, 5 and 7 are scored.
        var firstRow = Math.Max(y0, 1);
        for (var y = firstRow; y < y1; y += rowStep)
        {
            // All five spans share one width and differ only by start offset, so element i of each
            // refers to the same pixel position or its matching neighbor.
            var offset = (y * w) + left;
            var cur = a.AsSpan(offset, width);
            var leftRow = a.AsSpan(offset - 1, width);
            var top = a.AsSpan(offset - w, width);
            var topLeft = a.AsSpan(offset - w - 1, width);
            // The top-right span starts one past the top span, so its last element sits at (y-1)*w
            // + x1, which stays inside the array because y ≥ 1 and x1 ≤ w.
            var topRight = a.AsSpan(offset - w + 1, width);
            switch ((Mode)mode)
            {
                case Mode.Black: ScoreRow<PBlack>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.Left: ScoreRow<PLeft>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.Top: ScoreRow<PTop>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.TopRight: ScoreRow<PTopRight>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.TopLeft: ScoreRow<PTopLeft>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.Avg3: ScoreRow<PAvg3>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.AvgLTl: ScoreRow<PAvgLTl>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.AvgLT: ScoreRow<PAvgLT>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.AvgTlT: ScoreRow<PAvgTlT>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.AvgTTr: ScoreRow<PAvgTTr>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.Avg4: ScoreRow<PAvg4>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.Select: ScoreRow<PSelect>(cur, leftRow, top, topLeft, topRight, hist); break;
                case Mode.Gradient: ScoreRow<PGradient>(cur, leftRow, top, topLeft, topRight, hist); break;
                // Any mode that passed the range check but matched none of the cases above uses
                // PHalfGradient.
                default: ScoreRow<PHalfGradient>(cur, leftRow, top, topLeft, topRight, hist); break;
            }
        }
    }

    /// <summary>
    /// Subtracts b from a in each of the four bytes independently, modulo 256. For bytes 1 and 3,
    /// bytes 0 and 2 of a are forced to 0xFF and those of b are cleared, so a borrow out of byte 1
    /// is absorbed by byte 2 and never reaches byte 3. The next line does the same for bytes 0 and
    /// 2, and the masks keep only the intended bytes. Example: a=0x01020304 and b=0x01010105 give
    /// 0x000102FF.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static uint SubPixels(uint a, uint b)
    {
        var a02 = a | 0xFF00FFu;
        var b02 = b & 0xFF00FF00u;
        var ac02 = (a02 - b02) & 0xFF00FF00u;
        // Subtraction binds tighter than &, so the mask applies to the whole difference.
        var ac13 = (a | 0xFF00FF00u) - (b & 0xFF00FFu) & 0xFF00FFu;
        return ac02 | ac13;
    }

    /// <summary>
    /// Returns a constant whose top byte is 0xFF and whose other three bytes are zero, ignoring
    /// every neighbor.
    /// </summary>
    private struct PBlack : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => 0xFF000000u;
    }
    private struct PLeft : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => l;
    }
    private struct PTop : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => t;
    }
    private struct PTopRight : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => tr;
    }
    private struct PTopLeft : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => tl;
    }
    private struct PAvg3 : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.Average2(D.Average2(l, tr), t);
    }
    private struct PAvgLTl : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.Average2(l, tl);
    }
    private struct PAvgLT : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.Average2(l, t);
    }
    private struct PAvgTlT : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.Average2(tl, t);
    }
    private struct PAvgTTr : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.Average2(t, tr);
    }
    private struct PAvg4 : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.Average2(D.Average2(l, tl), D.Average2(t, tr));
    }
    private struct PSelect : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.Select(l, t, tl);
    }
    private struct PGradient : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.ClampAddSubtractFull(l, t, tl);
    }
    private struct PHalfGradient : IPredictor
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Predict(uint l, uint t, uint tl, uint tr) => D.ClampAddSubtractHalf(D.Average2(l, t), tl);
    }
    /// <summary>
    /// Predict is a static abstract member, so each predictor is used as a struct type argument. A
    /// generic method constrained to this interface can call T.Predict with no instance, and the
    /// runtime compiles a separate body for each struct argument.
    /// </summary>
    private interface IPredictor
    {
        /// <summary>
        /// Every predictor takes all four neighbors, even those it ignores, so all of them share
        /// this one signature.
        /// </summary>
        static abstract uint Predict(uint l, uint t, uint tl, uint tr);
    }
}
