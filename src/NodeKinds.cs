/*
 * Computes filtered image tiles one at a time. Each node asks its input for a margin around the
 * output tile, decodes that region into a float or byte buffer padded according to the edge mode,
 * runs a row kernel for each output row, and packs the result into a rented tile whose rows sit
 * 128 pixels apart. Under the black edge mode, rows outside the image point at an extra all-zero
 * row placed after the decoded rows, so the kernels never branch on them. The sharpening
 * arithmetic lives in one static kernel that both the fused convolution path and the two-input
 * combine node call. The caching node pulls every input tile once under a lock and hands out
 * retained references. Rented buffers go back to their pools in finally blocks, and a node that
 * rents an output tile releases it if the computation throws.
 */
using System;
using System.Buffers.Binary;
using OneImage.Kernels;

namespace OneImage;

/// <summary>Any convolution filter when output ≡ input. Separable kernels run a horizontal pass over the edge-padded
/// input rows into a temporary buffer (optionally clamped to [0, 1]), then a vertical pass per output row; full
/// kernels sum their nonzero taps straight off the padded input. The offset and the Unsharp combine follow before
/// each row is packed into the output tile.</summary>
internal sealed class ConvolveNode : Node
{
    readonly ConvolveSpec _spec;
    /// <summary>
    /// Layout built from the input format and the linear flag; its Stride (float elements per
    /// pixel) scales every tap offset below.
    /// </summary>
    readonly ResampleLayout _layout;
    readonly EdgeMode _edge;
    // The per-tap element offsets (tap × stride; ±c·stride around the centre for symmetric taps) are built from the spec alone,
    // so they are built once here instead of per tile; symmetric taps pair as w[r+c]·(s[j−c]+s[j+c]).
    readonly bool _hSymmetric, _vSymmetric;
    /// <summary>
    /// For a symmetric horizontal kernel, entry c−1 of _hOffsets holds the left tap of pair c and
    /// entry c−1 of _hOffsetsB holds the right tap. For any other kernel, _hOffsets holds one
    /// offset per tap and _hOffsetsB is empty.
    /// </summary>
    readonly int[] _hOffsets, _hOffsetsB;
    readonly float[] _hHalf;
    // Full kernel as three arrays so taps with zero weight are compacted away once, not checked per pixel per tap.
    readonly int[] _fullDy, _fullDx;
    readonly float[] _fullW;

    /// <summary>
    /// Everything derived from the spec and layout is computed here, once per node, so ComputeTile
    /// only reads it.
    /// </summary>
    public ConvolveNode(Node input, ConvolveSpec spec, bool linear, EdgeMode edge, OpDescriptor descriptor)
        : base(input.Width, input.Height, input.Format, descriptor, [input])
    {
        FilterEdge.Validate(edge);
        _spec = spec;
        _edge = edge;
        _layout = new ResampleLayout(input.Format, linear);
        int stride = _layout.Stride;
        // Symmetry is tested only when a separable horizontal kernel exists; for a full kernel
        // both flags stay false.
        if (spec.Horizontal is not null)
        {
            _hSymmetric = IsSymmetric(spec.Horizontal!);
            _vSymmetric = IsSymmetric(spec.Vertical!);
        }
        int r = spec.RadiusX;
        // Offsets are measured from the start of a pixel's padded window, which puts the centre
        // tap at r·stride. With r = 2 and stride 4, _hOffsets = [4, 0], _hOffsetsB = [12, 16] and
        // _hHalf = [w[3], w[4]].
        if (_hSymmetric)
        {
            _hOffsets = new int[r];
            _hOffsetsB = new int[r];
            _hHalf = new float[r];
            for (int c = 1; c <= r; c++)
            {
                _hOffsets[c - 1] = (r - c) * stride;
                _hOffsetsB[c - 1] = (r + c) * stride;
                _hHalf[c - 1] = spec.Horizontal![r + c];
            }
        }
        else
        {
            // The non-symmetric layout has one offset per tap, 0, stride, 2·stride, …, across the
            // 2r+1 window.
            _hOffsets = new int[2 * r + 1];
            _hOffsetsB = [];
            _hHalf = [];
            for (int dx = 0; dx < _hOffsets.Length; dx++)
                _hOffsets[dx] = dx * stride;
        }
        // The full kernel is a row-major side×side grid. With side 5, index 7 becomes dy = 1 and
        // dx = 2. Zero weights are skipped, so the arrays may be shorter than side².
        if (spec.Full is not null)
        {
            int side = 2 * r + 1;
            var dy = new System.Collections.Generic.List<int>();
            var dx = new System.Collections.Generic.List<int>();
            var w = new System.Collections.Generic.List<float>();
            for (int i = 0; i < spec.Full.Length; i++)
            {
                if (spec.Full[i] != 0f) { dy.Add(i / side); dx.Add(i % side); w.Add(spec.Full[i]); }
            }
            _fullDy = dy.ToArray(); _fullDx = dx.ToArray(); _fullW = w.ToArray();
        }
        else
        {
            _fullDy = []; _fullDx = []; _fullW = [];
        }
    }

    /// <summary>
    /// Compares mirrored pairs from the two ends inward. The middle element of an odd length is
    /// never checked, and lengths 0 and 1 count as symmetric.
    /// </summary>
    static bool IsSymmetric(float[] w)
    {
        for (int i = 0; i < w.Length / 2; i++)
            if (w[i] != w[w.Length - 1 - i]) return false;
        return true;
    }

    /// <summary>
    /// The margin is radiusX columns and radiusY rows on each side. ComputeTile pads, itself, any
    /// part of that margin the returned rectangle does not cover.
    /// </summary>
    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
        => FilterEdge.Need(output, _spec.RadiusX, _spec.RadiusY, Inputs[0].Width, Inputs[0].Height);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        ImageRect rect = TileRect(tx, ty);
        Node input = Inputs[0];
        PixelFormat fmt = Format;
        ImageRect src = RequiredInput(0, rect);
        int stride = _layout.Stride, inBpp = input.Format.BytesPerPixel;
        int radiusX = _spec.RadiusX, radiusY = _spec.RadiusY;
        // Counts the padded columns the region does not supply. For a tile at X = 0 with radius 2,
        // a region starting at column 0 gives leftFringe = 0 − (0 − 2) = 2, and those two columns
        // are filled by edge padding.
        int leftFringe = src.X - (rect.X - radiusX), rightFringe = rect.Right + radiusX - src.Right;
        // One padded row holds the tile width plus radiusX on each side, in float elements.
        int hRowElems = (rect.Width + 2 * radiusX) * stride;
        int outRowElems = rect.Width * stride;

        bool separable = _spec.Horizontal is not null;
        float[] srcF = Pools<float>.Pool.Rent((src.Height + 1) * hRowElems); // +1 zero row at the end: rows outside the image under the black edge read it
        // horizontally filtered rows, one per source row, plus the same trailing zero row
        float[]? horiz = separable
            ? Pools<float>.Pool.Rent((src.Height + 1) * outRowElems)
            : null;
        float[] outRow = Pools<float>.Pool.Rent(outRowElems);
        byte[] srcBytes = Pools<byte>.Pool.Rent(src.Width * src.Height * inBpp);
        // vTaps is 2·radiusY+1 for a separable kernel and the count of nonzero full taps
        // otherwise. The Math.Max(1, …) calls keep the rented sizes positive when that count or
        // radiusY is zero.
        int vTaps = separable ? 2 * radiusY + 1 : _fullW.Length;
        int[] rowOffs = Pools<int>.Pool.Rent(Math.Max(1, vTaps));
        int[] slotOffs = Pools<int>.Pool.Rent(Math.Max(1, radiusY)); // row offsets below the centre (symmetric vertical pairs)
        float[] wBuf = Pools<float>.Pool.Rent(Math.Max(1, vTaps));
        // The tile is rented before the try so the catch can release it when any later step
        // throws.
        Tile t = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            // The region is read in the input's own format with a tight row pitch of
            // src.Width·inBpp.
            Render.ReadRegion(input, src, srcBytes, src.Width * inBpp, input.Format, context);
            for (int ty2 = 0; ty2 < src.Height; ty2++)
            {
                int pSrc = ty2 * hRowElems;
                Span<float> dst = srcF.AsSpan(pSrc, hRowElems);
                ReadOnlySpan<byte> srcRow = srcBytes.AsSpan(ty2 * src.Width * inBpp, src.Width * inBpp);
                // decode directly into place, then edge-pad
                ResampleKernel.UnpackRow(srcRow, dst.Slice(leftFringe * stride), src.Width, in _layout, default);
                // rect.X − radiusX is the image column of the padded row's first element;
                // FillRowPadding uses it to fill the fringes according to the edge mode.
                FilterEdge.FillRowPadding(dst, stride, rect.X - radiusX, leftFringe, rightFringe, src.X, src.Width, input.Width, _edge);
            }
            srcF.AsSpan(src.Height * hRowElems, hRowElems).Clear(); // the +1 zero row

            var w = _spec.Horizontal;
            if (separable)
            {
                // Horizontal pass: output pixel j of a row reads the padded window that starts at
                // element j·stride, so every offset stays relative and the same arrays serve every
                // pixel.
                for (int ty2 = 0; ty2 < src.Height; ty2++)
                {
                    ReadOnlySpan<float> padded = srcF.AsSpan(ty2 * hRowElems, hRowElems);
                    Span<float> res = horiz!.AsSpan(ty2 * outRowElems, outRowElems);
                    // The symmetric path passes the centre tap's offset (radiusX·stride) and
                    // weight separately, then adds each mirrored pair with one multiply.
                    if (_hSymmetric)
                        FilterKernel.SumPairs(padded, radiusX * stride, w![radiusX], _hOffsets, _hOffsetsB, _hHalf, res);
                    else
                        FilterKernel.SumTaps(padded, _hOffsets, w!, res);
                }
                // The horizontal buffer also ends with a zero row, so vertical taps under the
                // black edge can point at index src.Height just as the full-kernel path does in
                // srcF.
                horiz!.AsSpan(src.Height * outRowElems, outRowElems).Clear();
                // Clamping covers only the filtered real rows; the trailing zero row is already in
                // range.
                if (_spec.ClampBetweenPasses) FilterKernel.Clamp01(horiz.AsSpan(0, src.Height * outRowElems));
            }

            int outBpp = Format.BytesPerPixel;
            var wy = _spec.Vertical;
            Span<float> o = outRow.AsSpan(0, outRowElems);
            // Each output row either runs the vertical pass over the horizontal results or sums
            // the full kernel directly over the padded input.
            for (int rowIdx = 0; rowIdx < rect.Height; rowIdx++)
            {
                if (separable)
                {
                    // LocalRow turns an image row into an index within the decoded region
                    // according to the edge mode; a negative result means the row reads zeros.
                    int center = FilterEdge.LocalRow(rect.Y + rowIdx, input.Height, src.Y, src.Height, _edge);
                    if (_vSymmetric)
                    {
                        // With radiusY = 1, output row y pairs row y−1 with row y+1 under weight
                        // wy[2], and the centre row takes wy[1].
                        for (int k = 1; k <= radiusY; k++)
                        {
                            int lo = FilterEdge.LocalRow(rect.Y + rowIdx - k, input.Height, src.Y, src.Height, _edge);
                            int hi = FilterEdge.LocalRow(rect.Y + rowIdx + k, input.Height, src.Y, src.Height, _edge);
                            // A negative row index is redirected to index src.Height, which is the
                            // zero row.
                            rowOffs[k - 1] = (lo < 0 ? src.Height : lo) * outRowElems;
                            slotOffs[k - 1] = (hi < 0 ? src.Height : hi) * outRowElems;
                            wBuf[k - 1] = wy![radiusY + k];
                        }
                        FilterKernel.SumPairs(horiz!, center * outRowElems, wy![radiusY], rowOffs.AsSpan(0, radiusY), slotOffs.AsSpan(0, radiusY), wBuf.AsSpan(0, radiusY), o);
                    }
                    else
                    {
                        // The first tap is row rect.Y + rowIdx − radiusY, and taps advance one row
                        // at a time down to +radiusY.
                        for (int tap = 0; tap < vTaps; tap++)
                        {
                            int rr = FilterEdge.LocalRow(rect.Y + rowIdx + tap - radiusY, input.Height, src.Y, src.Height, _edge);
                            rowOffs[tap] = (rr < 0 ? src.Height : rr) * outRowElems;
                            wBuf[tap] = wy![tap];
                        }
                        FilterKernel.SumTaps(horiz!, rowOffs.AsSpan(0, vTaps), wBuf.AsSpan(0, vTaps), o);
                    }
                }
                else
                {
                    // Each compacted tap becomes one absolute offset into srcF: row·hRowElems +
                    // dx·stride. SumTaps then treats the 2-D kernel as a flat list of weighted
                    // reads. For example, dy = 0 and dx = 1 at row 3 gives 3·hRowElems + stride.
                    for (int tap = 0; tap < vTaps; tap++)
                    {
                        int rr = FilterEdge.LocalRow(rect.Y + rowIdx + _fullDy[tap] - radiusY, input.Height, src.Y, src.Height, _edge);
                        rowOffs[tap] = (rr < 0 ? src.Height : rr) * hRowElems + _fullDx[tap] * stride;
                        wBuf[tap] = _fullW[tap];
                    }
                    FilterKernel.SumTaps(srcF, rowOffs.AsSpan(0, vTaps), wBuf.AsSpan(0, vTaps), o);
                }

                Span<float> f = o;
                // The offset is added after the convolution and before the unsharp step, so it
                // shifts the filtered value that Combine compares with the original.
                if (_spec.Offset != 0f) AddOffset(f, rect.Width);
                if (_spec.Unsharp)
                {
                    // the original row is read with clamped edges whatever the edge mode
                    int orow = FilterEdge.LocalRow(rect.Y + rowIdx, input.Height, src.Y, src.Height, EdgeMode.Clamp);
                    // The original row starts radiusX·stride elements in, past the left fringe, so
                    // its pixel 0 lines up with output pixel 0. Combine overwrites f with the
                    // sharpened values.
                    UnsharpKernel.Combine(srcF.AsSpan(orow * hRowElems + radiusX * stride, outRowElems), f, rect.Width, in _layout, _spec.Amount, _spec.Threshold);
                }
                // pack straight into the tile — no staging row
                ResampleKernel.PackRow(f, t.Span.Slice(rowIdx * 128 * outBpp, rect.Width * outBpp), rect.Width, in _layout);
            }
            return t;
        }
        catch { t.Release(); throw; }
        finally
        {
            // Every pooled buffer goes back on both the success and the failure path; the tile
            // itself is released only in the catch.
            Pools<float>.Pool.Return(srcF);
            if (horiz is not null) Pools<float>.Pool.Return(horiz);
            Pools<float>.Pool.Return(outRow);
            Pools<byte>.Pool.Return(srcBytes);
            Pools<int>.Pool.Return(rowOffs);
            Pools<int>.Pool.Return(slotOffs);
            Pools<float>.Pool.Return(wBuf);
        }
    }

    /// <summary>
    /// Adds the offset to the first Colors elements of each pixel and leaves any alpha or extra
    /// slot alone. With stride 4 and colors 3, it touches elements 0–2, 4–6 and so on.
    /// </summary>
    void AddOffset(Span<float> row, int width)
    {
        int s = _layout.Stride, c = _layout.Colors;
        for (int x = 0; x < width; x++)
            for (int k = 0; k < c; k++)
                row[x * s + k] += _spec.Offset;
    }
}

/// <summary>Per pixel: orig + amount·(orig − filtered) where |orig − filtered| ≥ threshold; with alpha the colours
/// are clamped into [0, α] and α keeps the original value. Shared with ConvolveNode's fused Unsharp path and
/// UnsharpCombineNode so the two can never drift apart.</summary>
internal static class UnsharpKernel
{
    /// <summary>
    /// The result replaces the contents of filtered; orig is only read.
    /// </summary>
    public static void Combine(System.ReadOnlySpan<float> orig, Span<float> filtered, int width, in ResampleLayout layout,
        float amount, float threshold)
    {
        int stride = layout.Stride, colors = layout.Colors;
        if (orig.Length < width * stride || filtered.Length < width * stride)
            throw new ArgumentException("Row buffers are too small.");
        bool hasAlpha = layout.HasAlpha;
        // The vector path handles one 4-element pixel per vector. Without alpha, all four lanes
        // get the sharpening expression.
        if (stride == 4 && System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated)
        {
            var va = System.Runtime.Intrinsics.Vector128.Create(amount);
            var vt = System.Runtime.Intrinsics.Vector128.Create(threshold);
            // Only lane 3 has all bits set, so the later select keeps the original alpha there and
            // the clamped colours elsewhere.
            var mask = System.Runtime.Intrinsics.Vector128.Create(0, 0, 0, -1);
            var alphaIdx = System.Runtime.Intrinsics.Vector128.Create(3, 3, 3, 3);
            for (int x = 0; x < width; x++)
            {
                var o = System.Runtime.Intrinsics.Vector128.Create<float>(orig.Slice(x * 4, 4));
                var diff = o - System.Runtime.Intrinsics.Vector128.Create<float>(filtered.Slice(x * 4, 4));
                // Example: orig 0.5, filtered 0.4, amount 1 and threshold 0.05 give diff 0.1 ≥
                // 0.05, so the result is 0.6. With an original alpha of 0.55, it is clamped down
                // to 0.55.
                var r = System.Runtime.Intrinsics.Vector128.ConditionalSelect(System.Runtime.Intrinsics.Vector128.GreaterThanOrEqual(System.Runtime.Intrinsics.Vector128.Abs(diff), vt),
                    o + va * diff, o);
                if (hasAlpha)
                {
                    // colours clamped into [0, original α]; α (channel 3) keeps the original value
                    var a = System.Runtime.Intrinsics.Vector128.Shuffle(o, alphaIdx);
                    r = System.Runtime.Intrinsics.Vector128.ConditionalSelect(System.Runtime.Intrinsics.Vector128.AsSingle(mask), o,
                        System.Runtime.Intrinsics.Vector128.Min(System.Runtime.Intrinsics.Vector128.Max(r, System.Runtime.Intrinsics.Vector128<float>.Zero), a));
                }
                System.Runtime.Intrinsics.Vector128.CopyTo(r, filtered.Slice(x * 4, 4));
            }
        }
        else
        {
            // The scalar path takes the pixel's original alpha as the upper bound. Without alpha
            // no clamp is applied at all, and the value 1 is unused.
            for (int x = 0; x < width; x++)
            {
                int b = x * stride;
                float ceil = hasAlpha ? orig[b + colors] : 1f;
                for (int c = 0; c < colors; c++)
                {
                    float o = orig[b + c], diff = o - filtered[b + c];
                    // A difference below the threshold keeps the original, which is the same test
                    // as the ≥ comparison in the vector path.
                    float v = MathF.Abs(diff) < threshold ? o : o + amount * diff;
                    if (hasAlpha) v = Math.Clamp(v, 0f, ceil);
                    filtered[b + c] = v;
                }
                // Alpha is written back unchanged from the original.
                if (hasAlpha) filtered[b + colors] = ceil;
            }
        }
    }
}

/// <summary>Pulls every input tile once, at first touch, and keeps them for the node's life so repeated reads
/// are cheap.</summary>
internal sealed class MaterializeNode : Node
{
    /// <summary>
    /// Stays null until the first fill succeeds. Because the assignment happens only after Fill
    /// returns, a fill that throws leaves it null and the next call tries again.
    /// </summary>
    Tile[]? _tiles; // row-major, holding one reference each
    readonly object _gate = new();

    public MaterializeNode(Node input)
        : base(input.Width, input.Height, input.Format, new OpDescriptor("materialize", []), [input]) { }

    public override bool Cacheable => false;
    public override bool Streaming => true; // owns its own tiles; the input's pulls are transient

    /// <summary>
    /// Every caller receives its own added reference, so releasing it never drops the reference the
    /// array holds.
    /// </summary>
    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        Tile[] tiles;
        lock (_gate)
            tiles = _tiles ?? (_tiles = Fill(context));
        // Tiles are stored row-major, so tile (tx, ty) sits at ty·TilesX + tx.
        return tiles[ty * TilesX + tx].Retain();
    }

    // fills all tiles at first touch under the gate, so concurrent callers never fill twice
    Tile[] Fill(RenderContext context)
    {
        // Pulls the input tiles in row-major order, one GetTile call each.
        var tiles = new Tile[TilesX * TilesY];
        try
        {
            for (int y = 0; y < TilesY; y++)
                for (int x = 0; x < TilesX; x++)
                    tiles[y * TilesX + x] = Inputs[0].GetTile(x, y, context);
            return tiles;
        }
        catch
        {
            // On failure, the tiles pulled so far are released (empty slots are skipped) before
            // the exception propagates.
            foreach (var tile in tiles)
                tile?.Release();
            throw;
        }
    }
}

/// <summary>Median of each (2·radius+1)² window per channel; U8 stays in bytes, the other sample types go through
/// Float32.</summary>
internal sealed class MedianNode : Node
{
    readonly int _radius;
    readonly EdgeMode _edge;

    /// <summary>
    /// The radius and the lower-cased edge name go into the descriptor; the edge mode is validated
    /// before the fields are set.
    /// </summary>
    public MedianNode(Node input, int radius, EdgeMode edge)
        : base(input.Width, input.Height, input.Format, new OpDescriptor("median",
            [new OpParameter("radius", (long)radius), new OpParameter("edge", edge.ToString().ToLowerInvariant())]), [input])
    { FilterEdge.Validate(edge); _radius = radius; _edge = edge; }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
        => FilterEdge.Need(output, _radius, _radius, Inputs[0].Width, Inputs[0].Height);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        ImageRect rect = TileRect(tx, ty);
        Node input = Inputs[0];
        PixelFormat fmt = Format;
        ImageRect src = RequiredInput(0, rect);
        int r = _radius;
        int ch = fmt.ChannelCount, bps = fmt.BytesPerSample, bpp = fmt.BytesPerPixel;
        // pw×ph is the padded window: the tile plus r on every side.
        int pw = rect.Width + 2 * r, ph = rect.Height + 2 * r;
        // padL and padR count the padded columns the read region does not cover, as in the
        // convolution node.
        int padL = src.X - (rect.X - r), padR = rect.Right + r - src.Right;
        byte[] srcBytes = Pools<byte>.Pool.Rent(src.Width * src.Height * bpp);
        Tile t = Tile.Rent(Tile.ByteSize(Format));
        int[] colMap = Pools<int>.Pool.Rent(pw); // per padded column: source column in the region, or −1 (zero fill)
        try
        {
            Render.ReadRegion(input, src, srcBytes, src.Width * bpp, fmt, context);
            // The column map is built once per tile and shared by every padded row, because the
            // column mapping does not depend on the row.
            for (int xx = 0; xx < pw; xx++)
            {
                int a = FilterEdge.Map(rect.X - r + xx, input.Width, _edge);
                colMap[xx] = a < 0 ? -1 : a - src.X;
                if (a >= 0 && (uint)colMap[xx] >= (uint)src.Width) throw new ImageOperationException("A filter margin pixel fell outside the region that was read."); // defensive
            }

            // For U8 one sample is one byte, so bpp equals ch and region rows copy straight into
            // the padded byte window.
            if (fmt.Sample == SampleType.U8)
            {
                // the padded window stays in bytes
                byte[] paddedU8 = Pools<byte>.Pool.Rent(pw * ph * ch);
                try
                {
                    // Each padded row is either cleared, when LocalRow returns negative, or copied
                    // from its region row at padL, with fringe pixels taken from the column map.
                    for (int y = 0; y < ph; y++)
                    {
                        int srcY = FilterEdge.LocalRow(rect.Y - r + y, input.Height, src.Y, src.Height, _edge);
                        var row = paddedU8.AsSpan(y * pw * ch, pw * ch);
                        if (srcY < 0) { row.Clear(); continue; }
                        var s = srcBytes.AsSpan(srcY * src.Width * ch, src.Width * ch);
                        s.CopyTo(row.Slice(padL * ch));
                        for (int x = 0; x < padL; x++) CopyOrClear<byte>(s, colMap[x], ch, row.Slice(x * ch, ch));
                        for (int x = pw - padR; x < pw; x++) CopyOrClear<byte>(s, colMap[x], ch, row.Slice(x * ch, ch));
                    }
                    // MedianU8 writes directly into the tile with a row pitch of 128·ch bytes.
                    Kernels.FilterRankKernel.MedianU8(paddedU8, pw * ch, ch, r, t.Span, 128 * ch, rect.Width, rect.Height);
                }
                finally { Pools<byte>.Pool.Return(paddedU8); }
                return t;
            }

            // Other sample types are widened to float, filtered, and narrowed back to the same
            // sample type.
            int srcRowElems = src.Width * ch;
            float[] src32 = Pools<float>.Pool.Rent(src.Height * srcRowElems);
            float[] padded = Pools<float>.Pool.Rent(pw * ph * ch);
            float[] result = Pools<float>.Pool.Rent(rect.Width * rect.Height * ch);
            float[] window = Pools<float>.Pool.Rent((2 * r + 1) * (2 * r + 1));
            try
            {
                // Each input sample is decoded at its byte offset; U16 values become their raw
                // integer values, not scaled values.
                for (int i = 0, n = src.Height * srcRowElems; i < n; i++) src32[i] = ReadSample(srcBytes, i * bps, fmt.Sample);
                for (int y = 0; y < ph; y++)
                {
                    int srcY = FilterEdge.LocalRow(rect.Y - r + y, input.Height, src.Y, src.Height, _edge);
                    var row = padded.AsSpan(y * pw * ch, pw * ch);
                    if (srcY < 0) { row.Clear(); continue; }
                    var s = src32.AsSpan(srcY * srcRowElems, srcRowElems);
                    s.CopyTo(row.Slice(padL * ch));
                    for (int x = 0; x < padL; x++) CopyOrClear<float>(s, colMap[x], ch, row.Slice(x * ch, ch));
                    for (int x = pw - padR; x < pw; x++) CopyOrClear<float>(s, colMap[x], ch, row.Slice(x * ch, ch));
                }
                // result is tightly packed at rect.Width·ch floats per row, and window is scratch
                // space for one (2r+1)² neighbourhood.
                Kernels.FilterRankKernel.MedianFloat(padded, pw * ch, ch, r, result, rect.Width * ch, rect.Width, rect.Height, window);
                // Each result row is encoded sample by sample into the tile row at y·128·bpp.
                for (int y = 0; y < rect.Height; y++)
                {
                    var written = t.Span.Slice(y * 128 * bpp, rect.Width * bpp);
                    for (int i = 0; i < rect.Width * ch; i++) WriteSample(written, i * bps, fmt.Sample, result[y * rect.Width * ch + i]);
                }
                return t;
            }
            finally { Pools<float>.Pool.Return(src32); Pools<float>.Pool.Return(padded); Pools<float>.Pool.Return(result); Pools<float>.Pool.Return(window); }
        }
        catch { t.Release(); throw; }
        finally { Pools<byte>.Pool.Return(srcBytes); Pools<int>.Pool.Return(colMap); }
    }

    // column −1 (outside the image under the black edge) clears the pixel; otherwise the mapped pixel is copied
    static void CopyOrClear<T>(System.ReadOnlySpan<T> row, int column, int channels, Span<T> dst)
    {
        if (column < 0) { dst.Clear(); return; }
        row.Slice(column * channels, channels).CopyTo(dst);
    }

    /// <summary>
    /// Any sample type other than U16 or F16 is read as a little-endian 32-bit float; U8 returns
    /// earlier and never comes here.
    /// </summary>
    static float ReadSample(byte[] b, int offset, SampleType t) => t switch
    {
        SampleType.U16 => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(offset)),
        SampleType.F16 => (float)BinaryPrimitives.ReadHalfLittleEndian(b.AsSpan(offset)),
        _ => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(offset)),
    };

    // truncation, not rounding, for U16
    static void WriteSample(Span<byte> b, int offset, SampleType t, float v)
    {
        switch (t)
        {
            case SampleType.U16: BinaryPrimitives.WriteUInt16LittleEndian(b[offset..], (ushort)v); break;
            case SampleType.F16: BinaryPrimitives.WriteHalfLittleEndian(b[offset..], (System.Half)v); break;
            default: BinaryPrimitives.WriteSingleLittleEndian(b[offset..], v); break;
        }
    }
}

/// <summary>Sobel gradient magnitude × factor, computed on the Float32 gray of the input with a one-pixel edge pad;
/// rows outside the image under the black edge mode read a zero row.</summary>
internal sealed class SobelNode : Node
{
    readonly EdgeMode _edge;
    readonly float _factor;

    /// <summary>The output is gray at the input's integer depth, or Float32 gray for float input.</summary>
    public SobelNode(Node input, double factor, EdgeMode edge)
        : base(input.Width, input.Height, input.Format.Sample switch
            {
                SampleType.U8 => PixelFormat.Gray8,
                SampleType.U16 => PixelFormat.Gray16,
                _ => PixelFormat.GrayF32,
            }, new OpDescriptor("sobel",
            [new OpParameter("factor", factor), new OpParameter("edge", edge.ToString().ToLowerInvariant())]), [input])
    { _factor = (float)factor; _edge = edge; }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
        => FilterEdge.Need(output, 1, 1, Inputs[0].Width, Inputs[0].Height);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        ImageRect rect = TileRect(tx, ty);
        Node input = Inputs[0];
        PixelFormat inFmt = input.Format, fmt = Format;
        ImageRect src = RequiredInput(0, rect);
        int inBpp = inFmt.BytesPerPixel, outBpp = fmt.BytesPerPixel;
        // The margin is one pixel, so padL and padR are each 0 or 1 depending on whether the
        // region already covers that side.
        int padL = src.X - (rect.X - 1), padR = rect.Right + 1 - src.Right;
        // A gray row holds one float per pixel, so the padded row length is the tile width plus
        // the two pad pixels.
        int gRowElems = rect.Width + 2;

        byte[] srcBytes = Pools<byte>.Pool.Rent(src.Width * src.Height * inBpp);      // input-format bytes
        float[] gPad = Pools<float>.Pool.Rent((src.Height + 1) * gRowElems);          // GrayF32 rows with a one-pixel pad, +1 zero row for black edges
        float[] gOut = Pools<float>.Pool.Rent(rect.Width);
        Tile t = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            Render.ReadRegion(input, src, srcBytes, src.Width * inBpp, inFmt, context);
            // Each region row is converted to GrayF32 at offset padL. FillRowPadding is then
            // called with a stride of 1, because a gray pixel is a single element.
            for (int y = 0; y < src.Height; y++)
            {
                int pSrc = y * gRowElems;
                Span<float> dst = gPad.AsSpan(pSrc, gRowElems);
                // convert each row to GrayF32 in place, then pad one pixel on each side
                ConvertKernel.ConvertRow(srcBytes.AsSpan(y * src.Width * inBpp, src.Width * inBpp), inFmt,
                    SpanCast.AsBytes<float>(dst.Slice(padL)), PixelFormat.GrayF32, src.Width);
                FilterEdge.FillRowPadding(dst, 1, rect.X - 1, padL, padR, src.X, src.Width, input.Width, _edge);
            }
            // Zero row at index src.Height, read by rows that fall outside the image under the
            // black edge.
            gPad.AsSpan(src.Height * gRowElems, gRowElems).Clear();
            for (int y = 0; y < rect.Height; y++)
            {
                // The three neighbouring rows are resolved per output row; a negative index is
                // redirected to the zero row.
                int top = FilterEdge.LocalRow(rect.Y + y - 1, input.Height, src.Y, src.Height, _edge);
                int center = FilterEdge.LocalRow(rect.Y + y, input.Height, src.Y, src.Height, _edge);
                int bottom = FilterEdge.LocalRow(rect.Y + y + 1, input.Height, src.Y, src.Height, _edge);
                // SobelRow receives three padded rows and writes rect.Width magnitudes already
                // multiplied by _factor.
                FilterRankKernel.SobelRow(gPad.AsSpan((top < 0 ? src.Height : top) * gRowElems, gRowElems),
                    gPad.AsSpan(center * gRowElems, gRowElems), gPad.AsSpan((bottom < 0 ? src.Height : bottom) * gRowElems, gRowElems),
                    _factor, gOut.AsSpan(0, rect.Width));
                // convert the magnitudes to the output format
                ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(gOut.AsSpan(0, rect.Width)), PixelFormat.GrayF32,
                    t.Span.Slice(y * 128 * outBpp, rect.Width * outBpp), fmt, rect.Width);
            }
            return t;
        }
        catch { t.Release(); throw; }
        finally { Pools<byte>.Pool.Return(srcBytes); Pools<float>.Pool.Return(gPad); Pools<float>.Pool.Return(gOut); }
    }
}

/// <summary>Fuses Unsharp's final expression with its blur input: one row of each, no extra pass.</summary>
internal sealed class UnsharpCombineNode : Node
{
    readonly ResampleLayout _layout;
    readonly ResampleLayout _blurLayout;
    readonly float _amount, _threshold;

    /// <summary>
    /// The output takes the original's size and format; each input gets its own unpack layout.
    /// </summary>
    public UnsharpCombineNode(Node original, Node blurred, double amount, double threshold, bool linear, OpDescriptor descriptor)
        : base(original.Width, original.Height, original.Format, descriptor, [original, blurred])
    {
        _layout = new ResampleLayout(original.Format, linear);
        _blurLayout = new ResampleLayout(blurred.Format, linear);
        _amount = (float)amount; _threshold = (float)threshold;
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        ImageRect rect = TileRect(tx, ty);
        // The original tile is fetched before the try. If fetching the blurred tile then throws,
        // the finally releases the original while blur is still null.
        Tile orig = Inputs[0].GetTile(tx, ty, context);
        // Starts as null so the finally can call blur?.Release when the blurred fetch failed.
        Tile blur = null!;
        int stride = _layout.Stride;
        float[] origRow = Pools<float>.Pool.Rent(rect.Width * stride);
        float[] blurRow = Pools<float>.Pool.Rent(rect.Width * stride);
        Tile t = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            blur = Inputs[1].GetTile(tx, ty, context);
            int inBpp = Inputs[0].Format.BytesPerPixel, blurBpp = Inputs[1].Format.BytesPerPixel, outBpp = Format.BytesPerPixel;
            for (int y = 0; y < rect.Height; y++)
            {
                var s = orig.Span;
                // Both rows are unpacked to floats with their own layouts before they are
                // combined.
                ResampleKernel.UnpackRow(s.Slice(y * 128 * inBpp, rect.Width * inBpp), origRow, rect.Width, in _layout);
                ResampleKernel.UnpackRow(blur.Span.Slice(y * 128 * blurBpp, rect.Width * blurBpp), blurRow, rect.Width, in _blurLayout);
                // Combine leaves the sharpened row in blurRow, which is then packed with the
                // original's layout so the output matches the original format.
                UnsharpKernel.Combine(origRow, blurRow.AsSpan(0, rect.Width * stride), rect.Width, in _layout, _amount, _threshold);
                ResampleKernel.PackRow(blurRow, t.Span.Slice(y * 128 * outBpp, rect.Width * outBpp), rect.Width, in _layout);
            }
            return t;
        }
        catch
        {
            t.Release();
            throw;
        }
        finally
        {
            // Both input tiles and both row buffers are released on every path; the output tile is
            // released only in the catch.
            orig.Release();
            blur?.Release();
            Pools<float>.Pool.Return(origRow);
            Pools<float>.Pool.Return(blurRow);
        }
    }
}
