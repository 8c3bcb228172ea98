/*
 * Turns the coefficient rows of a JPEG frame into interleaved pixel rows of a requested rectangle,
 * at an output size reduced by scale. The constructor works out, per component, an IDCT size, the
 * factors back to output resolution and the block columns the rectangle touches. Callers feed MCU
 * rows in order through AddMcuRow, or TransformRow then EmitRow. Each row is inverse-transformed
 * into a four-slot ring per component, and its store rows are released. Emission lags one MCU row
 * so vertical fancy upsampling can read the row below. Each band is then upsampled,
 * colour-converted, scaled and handed to the sink at the running row count.
 */
using System.Buffers;
using OneImage.Kernels;

namespace OneImage.Codecs.Jpeg;

/// <summary>
/// Streaming output half of the JPEG decoder: inverse DCT, upsampling and colour
/// conversion of MCU rows into rows of the requested region.
/// </summary>
internal sealed class JpegPipeline<T> : IDisposable
    where T : unmanaged, System.Numerics.IBinaryInteger<T>
{
    /// <summary>
    /// Emitting band r-1 after MCU row r reads plane rows from MCU rows r-2 to r, so four slots
    /// keep those three rows in distinct slots.
    /// </summary>
    internal const int RingSlots = 4;

    private readonly JpegFrame _f;
    private readonly JpegColorPlan _plan;
    private readonly IRowSink _sink;

    private readonly Plane[] _planes;
    private readonly int _precision, _maxValue;
    private readonly bool _fancy;
    private readonly int _outW, _outH;
    private readonly int _mr;              // output rows produced per merged pass
    private readonly int _x0, _y0, _w, _h; // requested region (output coordinates)
    private readonly int _channels;
    private readonly int _firstEmit, _lastEmit;  // merged indices of first/last band, padding excluded
    private readonly T[] _outBuf;          // scratch for one merged-pass output tile
    private int _written;

    public JpegPipeline(JpegFrame frame, JpegColorPlan plan, int scale, ImageRect region,
        IRowSink sink)
    {
        _f = frame;
        _plan = plan;
        _sink = sink;
        _precision = frame.Precision;
        _maxValue = (1 << _precision) - 1;

        // s is output samples per block edge: scale 1 gives 8, scale 2 gives 4 and scale 8 gives
        // 1. Fancy upsampling is off only at s = 1.
        int s = 8 / scale;
        _fancy = s > 1;
        // Output size rounds up, e.g. width 100 at scale 8 gives 13.
        _outW = (frame.Width + scale - 1) / scale;
        _outH = (frame.Height + scale - 1) / scale;
        _x0 = region.X; _y0 = region.Y; _w = region.Width; _h = region.Height;
        if (_x0 < 0 || _y0 < 0 || _w <= 0 || _h <= 0
            || (long)_x0 + _w > _outW || (long)_y0 + _h > _outH)
            throw new ArgumentException("Requested region lies outside the scaled image.");

        // An MCU row spans Vmax blocks vertically, so it yields Vmax*s output rows; Vmax 2 and s 8
        // give 16-row bands.
        _mr = frame.Vmax * s;
        _channels = plan.Kind switch
        {
            JpegColorKind.Gray => 1,
            JpegColorKind.YCbCr or JpegColorKind.Rgb => 3,
            _ => 4
        };
        // Band indices of the region's first and last rows: _mr 16, y0 20 and h 30 give bands 1
        // through 3.
        _firstEmit = _y0 / _mr;
        _lastEmit = (_y0 + _h - 1) / _mr;

        _planes = new Plane[frame.Components.Length];
        for (int ci = 0; ci < _planes.Length; ci++)
        {
            var c = frame.Components[ci];
            // Reduced IDCT first: swap the full 8-point pass for a Ss-point kernel.
            int ss = s;
            // Doubles the kernel while the component still has twice the room in both axes, so
            // subsampled components are decoded larger instead of upsampled. With Hmax=Vmax=2 and
            // s=4, a 1x1 chroma component goes from 4 to 8 and gets HExp 1, while a 2x2 luma
            // component stays at 4.
            while (ss < 8 && frame.Hmax * s % (c.H * ss * 2) == 0 && frame.Vmax * s % (c.V * ss * 2) == 0)
                ss *= 2;

            var p = new Plane
            {
                Src = c,
                Ss = ss,
                HExp = frame.Hmax * s / (c.H * ss),
                VExp = frame.Vmax * s / (c.V * ss),
                PlaneW = c.BlocksPerLine * ss,
                RowsPerMcu = c.V * ss,
            };
            // Valid plane extent rounds up: width 100, H 1, ss 8 and Hmax 2 give 50 samples; the
            // rest of PlaneW is block padding.
            p.Dw = (int)(((long)frame.Width * c.H * ss + frame.Hmax * 8 - 1) / (frame.Hmax * 8));
            p.Dh = (int)(((long)frame.Height * c.V * ss + frame.Vmax * 8 - 1) / (frame.Vmax * 8));
            // Plane-coordinate columns the unscaled region maps to, widened by one for
            // the fancy-upsample neighbour.
            int pxLo = System.Math.Max(0, _x0 / p.HExp - 1);
            int pxHi = System.Math.Min(p.Dw - 1, (_x0 + _w - 1) / p.HExp + 1);
            // Block columns whose IDCT the region needs. Width is kept so within-MCU
            // strides stay correct.
            p.BxLo = pxLo / ss;
            // Example: x0 40, w 20, HExp 2, ss 8 and Dw 50 give pxLo 19 and pxHi 30, so only block
            // columns 2 and 3 are transformed.
            p.BxHi = System.Math.Min(c.BlocksPerLine, pxHi / ss + 1);
            p.Ring = Rent(RingSlots * p.RowsPerMcu * p.PlaneW);
            // Tmp receives one row expanded to PlaneW*HExp samples, with 16 spare elements.
            p.Tmp = Rent(p.PlaneW * p.HExp + 16);
            _planes[ci] = p;
        }
        // Holds one band of at most _mr rows, region width only, channels interleaved.
        _outBuf = Rent(_mr * _w * _channels);
    }

    private static T[] Rent(int length)
    {
        // Fresh buffers zero anyway; ArrayPool hands back dirty ones, and the
        // edge-row fill relies on zeros past the component width.
        var a = Pools<T>.Pool.Rent(length);
        a.AsSpan(0, length).Clear();
        return a;
    }

    /// <summary>True when every component runs the DC-only IDCT.</summary>
    public bool DcOnly
    {
        get
        {
            foreach (var p in _planes)
                if (p.Ss != 1)
                    return false;
            return true;
        }
    }

    /// <summary>Per-component DC-only flags.</summary>
    public bool[] DcOnlyComponents()
    {
        var r = new bool[_planes.Length];
        // The result is indexed by the component's Index, not by plane order.
        foreach (var p in _planes)
            r[p.Src.Index] = p.Ss == 1;
        return r;
    }

    public int RowsWritten => _written;

    public void Dispose()
    {
        foreach (var p in _planes)
        {
            Pools<T>.Pool.Return(p.Ring);
            Pools<T>.Pool.Return(p.Tmp);
        }
        Pools<T>.Pool.Return(_outBuf);
    }

    /// <summary>
    /// MCU rows must arrive in order from 0, because band r-1 is built from rows r-2 to r already
    /// sitting in the ring.
    /// </summary>
    public bool AddMcuRow(int r, JpegCoefficientStore store)
    {
        TransformRow(r, store);
        return EmitRow(r);
    }

    public void TransformRow(int r, JpegCoefficientStore store)
    {
        // Blocks no emitted band -- or its upsampling neighbour -- needs are never
        // IDCT'd: the codestream is still decoded in full, but region tiles stop
        // paying for offscreen blocks.
        if (r >= _firstEmit - 1 && r <= _lastEmit + 1)
        {
            IdctRow(r, store);
            return;
        }
        // Releases still run for the skipped rows.
        foreach (var p in _planes)
            for (int row = 0; row < p.Src.V; row++)
                store.Release(p.Src, r * p.Src.V + row);
    }

    /// <summary>
    /// Emits the merged band(s) this MCU row completes, excluding the padding below
    /// the image. Returns false once the region is complete, so the caller may stop
    /// feeding.
    /// </summary>
    public bool EmitRow(int r)
    {
        // Band r-1 goes out only now, because fancy upsampling of its bottom row reads the first
        // plane row of MCU row r.
        if (r >= 1 && (r - 1) >= _firstEmit && (r - 1) <= _lastEmit)
            Emit(r - 1);
        // The last MCU row also carries its own band.
        if (r == _f.McusY - 1 && r >= _firstEmit && r <= _lastEmit)
            Emit(r);
        // _written counts rows handed to the sink, so reaching the region height _h ends the feed.
        return _written < _h;
    }

    private void IdctRow(int r, JpegCoefficientStore store)
    {
        // The slot matches PlaneRow's q % RingSlots lookup.
        int buf = r % RingSlots;
        foreach (var p in _planes)
        {
            var quant = p.Src.Quant ?? throw new ImageFormatException("JPEG component has no quantization table.");
            for (int row = 0; row < p.Src.V; row++)
            {
                var block = store.Row(p.Src, r * p.Src.V + row);
                // Offset of this block row's Ss sample rows within the slot.
                int blkRow = (buf * p.RowsPerMcu + row * p.Ss) * p.PlaneW;
                if (p.Ss == 8)
                    JpegDiagnostics.FullBlocks += p.BxHi - p.BxLo;
                else
                    JpegDiagnostics.ReducedBlocks += p.BxHi - p.BxLo;
                if (p.Ss == 1)
                {
                    // DC-only: each block contributes one sample, written contiguously from column
                    // BxLo.
                    JpegIdct.DcRow<T>(block.Slice(p.BxLo * 64), p.BxHi - p.BxLo, quant[0],
                        p.Ring.AsSpan(blkRow + p.BxLo), _precision);
                    store.Release(p.Src, r * p.Src.V + row);
                    continue;
                }
                // Each block writes an Ss-by-Ss tile at column bx*Ss with stride PlaneW. Columns
                // outside BxLo..BxHi keep earlier or zeroed samples.
                for (int bx = p.BxLo; bx < p.BxHi; bx++)
                    JpegIdct.Block<T>(block.Slice(bx * 64, 64), quant,
                        p.Ring.AsSpan(blkRow + bx * p.Ss), p.PlaneW, p.Ss, _precision);
                store.Release(p.Src, r * p.Src.V + row);
            }
        }
    }

    /// <summary>Row <paramref name="g"/> (clamped) of plane <paramref name="p"/>, full width.</summary>
    private static ReadOnlySpan<T> PlaneRow(Plane p, int g)
    {
        g = System.Math.Clamp(g, 0, p.Dh - 1);
        // Example: RowsPerMcu 8 and g 19 give MCU row 2, row 3 within it, slot 2. The clamp
        // repeats edge rows for neighbours above the top or below Dh.
        int q = g / p.RowsPerMcu, rowInMcu = g - q * p.RowsPerMcu;
        int off = ((q % RingSlots) * p.RowsPerMcu + rowInMcu) * p.PlaneW;
        return p.Ring.AsSpan(off, p.PlaneW);
    }

    /// <summary>One full-output row of a component, replicated or fancy-filtered.</summary>
    private ReadOnlySpan<T> RowFor(Plane p, int y)
    {
        if (p.HExp == 1 && p.VExp == 1)
            return PlaneRow(p, y);

        // Vertical 2x fancy path: each output row uses its own plane row plus a neighbour, the one
        // above for even y and the one below for odd y.
        if (p.VExp == 2 && _fancy && (p.HExp == 1 || (p.HExp == 2 && p.Dw > 2)))
        {
            int low = y >> 1;
            int nbr = (y & 1) == 0 ? low - 1 : low + 1; // clamped inside PlaneRow
            var cur = PlaneRow(p, low);
            var other = PlaneRow(p, nbr);
            if (p.HExp == 2)
                JpegSampling.UpsampleH2V2(cur, other, p.Dw, p.Tmp);
            else
                JpegSampling.UpsampleH1V2(cur, other, p.Dw, (y & 1) == 0 ? 1 : 2, p.Tmp);
            return p.Tmp;
        }

        if (p.VExp == 1 && p.HExp == 2 && _fancy && p.Dw > 2)
        {
            // Horizontal-only fancy: purely per-row, no ring neighbour needed.
            JpegSampling.UpsampleH2V1(PlaneRow(p, y), p.Dw, p.Tmp);
            return p.Tmp;
        }

        // The fallback copies each sample HExp times from plane row y / VExp, covering unfiltered
        // scales and ratios the fancy paths don't take.
        JpegSampling.Replicate(PlaneRow(p, y / p.VExp), p.Dw, p.HExp, p.Tmp);
        return p.Tmp;
    }

    /// <summary>Emits the intersection of merged band <paramref name="q"/> with the region.</summary>
    private void Emit(int q)
    {
        // Example: _mr 16, y0 20 and h 30 give rows 20 to 31 for band 1 and rows 48 and 49 for
        // band 3.
        int bandTop = System.Math.Max(q * _mr, _y0);
        int bandEnd = System.Math.Min(System.Math.Min((q + 1) * _mr, _y0 + _h), _outH);
        int rows = bandEnd - bandTop;
        if (rows <= 0)
            return;

        int rowBytes = _w * _channels;
        for (int y = bandTop; y < bandEnd; y++)
        {
            var dst = _outBuf.AsSpan((y - bandTop) * rowBytes, rowBytes);
            // Slicing at _x0 works in output coordinates because every RowFor result is at output
            // resolution.
            var y0 = RowFor(_planes[0], y).Slice(_x0, _w);
            switch (_plan.Kind)
            {
                case JpegColorKind.Gray:
                    y0.CopyTo(dst);
                    break;
                case JpegColorKind.YCbCr:
                    JpegSampling.YccToRgb(y0, RowFor(_planes[1], y).Slice(_x0, _w), RowFor(_planes[2], y).Slice(_x0, _w), dst, _w, _maxValue);
                    break;
                case JpegColorKind.Rgb:
                    JpegSampling.InterleaveRgb(y0, RowFor(_planes[1], y).Slice(_x0, _w), RowFor(_planes[2], y).Slice(_x0, _w), dst, _w);
                    break;
                case JpegColorKind.Cmyk:
                    JpegSampling.InterleaveCmyk(y0, RowFor(_planes[1], y).Slice(_x0, _w), RowFor(_planes[2], y).Slice(_x0, _w), RowFor(_planes[3], y).Slice(_x0, _w),
                        dst, _w, _maxValue, _plan.Invert);
                    break;
                default:
                    JpegSampling.YcckToCmyk(y0, RowFor(_planes[1], y).Slice(_x0, _w), RowFor(_planes[2], y).Slice(_x0, _w), RowFor(_planes[3], y).Slice(_x0, _w),
                        dst, _w, _maxValue, _plan.Invert);
                    break;
            }
        }

        // Normalise the whole tile once before it goes out.
        var tile = _outBuf.AsSpan(0, rows * rowBytes);
        JpegSampling.ScaleTo16(tile, _precision);
        // _written is the tile's first row within the region, so the sink receives bands top to
        // bottom.
        _sink.WriteRows(_written, SpanCast.AsBytes<T>(tile), rows);
        _written += rows;
    }

    /// <summary>
    /// Per-component state: Ss is samples per block edge, HExp and VExp the factors back to output
    /// resolution, Dw and Dh the valid sample extent, and Ring the four MCU-row slots.
    /// </summary>
    private sealed class Plane
    {
        public JpegComponent Src = null!;
        public int Ss, HExp, VExp;
        public int PlaneW, RowsPerMcu, Dw, Dh;
        public int BxLo, BxHi;          // block columns the region needs
        public T[] Ring = System.Array.Empty<T>();
        public T[] Tmp = System.Array.Empty<T>();
    }
}
