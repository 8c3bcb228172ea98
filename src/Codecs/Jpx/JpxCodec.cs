/*
 * Parses the file wrapper and the codestream, then either reports the image's geometry and
 * metadata or decodes it. DecodeCore works out the reduced output grid and checks the requested
 * region against it. It sizes one plane per component, clipped to that region, and checks the size
 * limits. It then decodes only the tiles that overlap the region, in parallel or serially, into
 * those shared planes, with one expansion budget shared by reference. Assemble resamples each
 * component onto the finest grid, applies palette mapping and reorders channels with alpha last,
 * and can convert sYCC to RGB. DecodeComponents returns straight after DecodeCore.
 */
using System.Runtime.ExceptionServices;

namespace OneImage.Codecs.Jpx;

/// <summary>The pure JPEG 2000 decoder.</summary>
internal static class JpxCodec
{
    /// <summary>Whether the bytes hold a JPEG 2000 image, file format or bare codestream.</summary>
    public static bool Matches(ReadOnlySpan<byte> data) => JpxFile.LooksLikeJpx(data);

    /// <summary>Describes the image without sample data.</summary>
    public static JpxInfo Identify(ReadOnlyMemory<byte> data, JpxDecodeOptions? options = null)
    {
        options ??= JpxDecodeOptions.Default;
        JpxFileInfo file = JpxFile.Parse(data, options);
        JpxCodestream cs = JpxCodestream.Parse(file.Codestream, options, headerOnly: true);
        JpxSiz siz = cs.Siz;
        // The smallest sampling stride among the components defines the output grid, so the width
        // is ceil(Xsiz/r) minus ceil(XOsiz/r); for example Xsiz 1000, XOsiz 1 and r 2 give 500 - 1
        // = 499.
        int minXr = siz.XR.Min();
        int minYr = siz.YR.Min();
        return new JpxInfo
        {
            Width = (int)(JpxTileBuilder.CeilDiv(siz.Xsiz, minXr) - JpxTileBuilder.CeilDiv(siz.XOsiz, minXr)),
            Height = (int)(JpxTileBuilder.CeilDiv(siz.Ysiz, minYr) - JpxTileBuilder.CeilDiv(siz.YOsiz, minYr)),
            Components = siz.Csiz,
            BitDepths = siz.Precision,
            Signed = siz.Signed,
            Tiles = siz.TileCount,
            MaxReduction = MaxReduction(cs),
            Layers = cs.Main.Layers,
            ColorSpace = file.ColorSpace,
            HasPalette = file.HasPalette,
            IsFileFormat = file.IsFile,
        };
    }

    /// <summary>Decodes the image.</summary>
    public static JpxImage Decode(
        ReadOnlyMemory<byte> data, JpxDecodeOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= JpxDecodeOptions.Default;
        Core core = DecodeCore(data, options, cancellationToken);
        JpxImage image = Assemble(
            core.File, core.Siz, core.Planes, options, core.Reduction,
            core.X0, core.Y0, core.Width, core.Height);
        image.Reduction = core.Reduction;
        image.Damaged = core.Damaged;
        return image;
    }

    /// <summary>Decodes the kept region into one plane per image component, each at its own sampling. Nothing is resampled, mapped through a palette or colour transformed. The planes are the decoder's own buffers.</summary>
    public static (JpxPlane[] planes, bool damaged) DecodeComponents(
        ReadOnlyMemory<byte> data, JpxDecodeOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var core = DecodeCore(data, options ?? JpxDecodeOptions.Default, cancellationToken);
        return (core.Planes, core.Damaged);
    }

    private static Core DecodeCore(
        ReadOnlyMemory<byte> data, JpxDecodeOptions options,
        CancellationToken cancellationToken)
    {
        // A negative level is rejected before any parsing.
        if (options.ReductionLevels < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                "ReductionLevels cannot be negative.");
        }

        JpxFileInfo file = JpxFile.Parse(data, options);
        JpxCodestream cs = JpxCodestream.Parse(file.Codestream, options, headerOnly: false);
        JpxSiz siz = cs.Siz;
        // a deeper level than the stream has is not an error; there is only the bottom resolution to give
        int d = Math.Min(options.ReductionLevels, MaxReduction(cs));

        // output grid
        int r = siz.XR.Min();
        int vr = siz.YR.Min();
        long cx0 = JpxTileBuilder.CeilDiv(siz.XOsiz, r);
        long cy0 = JpxTileBuilder.CeilDiv(siz.YOsiz, vr);
        long cx1 = JpxTileBuilder.CeilDiv(siz.Xsiz, r);
        long cy1 = JpxTileBuilder.CeilDiv(siz.Ysiz, vr);
        // The reference-grid bounds are scaled down by the d reduction levels, so x0..x1 and
        // y0..y1 are half-open bounds on the reduced grid, and wd and hd are the full reduced
        // size.
        int x0 = (int)JpxTileBuilder.CeilShift(cx0, d);
        int y0 = (int)JpxTileBuilder.CeilShift(cy0, d);
        int x1 = (int)JpxTileBuilder.CeilShift(cx1, d);
        int y1 = (int)JpxTileBuilder.CeilShift(cy1, d);
        int wd = x1 - x0;
        int hd = y1 - y0;

        // With no region the whole reduced image is kept; a region is relative to (x0, y0), not to
        // the canvas origin.
        ImageRect roi = options.Region ?? new ImageRect(0, 0, wd, hd);
        // An empty or negative size is rejected here, as is a region that IsInside does not accept
        // for wd by hd.
        if (roi.Width <= 0 || roi.Height <= 0 || !roi.IsInside(wd, hd))
        {
            throw new ArgumentException("The region lies outside the decoded image.", nameof(options));
        }

        int w = roi.Width;
        int h = roi.Height;
        // The region is converted to absolute reduced-grid coordinates; for example x0 1 and roi.X
        // 10 give rx0 11 and rx1 11 + w.
        long rx0 = x0 + roi.X;
        long ry0 = y0 + roi.Y;
        long rx1 = rx0 + w;
        long ry1 = ry0 + h;

        // This must match the palette condition in Assemble, because with a palette the output
        // channel count is the length of the component map rather than Csiz.
        bool map = file.HasPalette && options.ApplyPalette && file.ComponentMap.Length > 0;
        int channels = map ? file.ComponentMap.Length : siz.Csiz;
        // Runs before any plane or tile buffer exists, so an oversized request fails cheaply.
        CheckSize(options, w, h, channels, siz.Csiz, file.Codestream.Length);

        JpxPlane[] planes = new JpxPlane[siz.Csiz];
        for (int c = 0; c < planes.Length; c++)
        {
            // The component's own extent, at its own sampling stride and then reduced by d.
            long ppx0 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(siz.XOsiz, siz.XR[c]), d);
            long ppx1 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(siz.Xsiz, siz.XR[c]), d);
            long ppy0 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(siz.YOsiz, siz.YR[c]), d);
            long ppy1 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(siz.Ysiz, siz.YR[c]), d);
            // A component with no samples at this reduction gets an empty plane and no region
            // mapping.
            if (ppx1 <= ppx0 || ppy1 <= ppy0) { planes[c] = new JpxPlane(0, 0, 0, 0); continue; }
            // the kept region mapped onto this plane, clamped onto it
            long a = Math.Clamp(rx0 * r / siz.XR[c], ppx0, ppx1 - 1);
            // The inclusive last sample; for example rx0 10, rx1 20, r 1 and XR[c] 2 give a 5, b 9
            // and a width of 5.
            long b = Math.Clamp((rx1 - 1L) * r / siz.XR[c], ppx0, ppx1 - 1);
            long e = Math.Clamp(ry0 * vr / siz.YR[c], ppy0, ppy1 - 1);
            long f = Math.Clamp((ry1 - 1L) * vr / siz.YR[c], ppy0, ppy1 - 1);
            planes[c] = new JpxPlane((int)a, (int)e, (int)(b - a + 1), (int)(f - e + 1));
        }

        // a corrupt stream can ask for an unbounded expansion; the codestream length bounds a legitimate one
        double limit = options.Limits.MaxExpansionRatio;
        // An infinite ratio removes the budget; otherwise it is a fixed 128 Mi plus 2048 per
        // codestream byte, and it is handed by ref to each tile decode.
        long budget = double.IsInfinity(limit) ? long.MaxValue : 134217728L + (2048L * file.Codestream.Length);

        // A truncated codestream still decodes what it has; the result is only flagged as damaged.
        bool damaged = cs.Truncated;
        // the tiles that cover the kept region
        var wanted = new List<int>();
        for (int t = 0; t < siz.TileCount; t++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Tiles are numbered in raster order; with TilesX 4, tile 6 is column 2 of row 1.
            int px = t % siz.TilesX;
            int py = t / siz.TilesX;
            // The tile's bounds are clipped to the image area, because edge tiles can extend past
            // it.
            long tx0 = Math.Max(siz.XTOsiz + ((long)px * siz.XTsiz), siz.XOsiz);
            long ty0 = Math.Max(siz.YTOsiz + ((long)py * siz.YTsiz), siz.YOsiz);
            long tx1 = Math.Min(siz.XTOsiz + ((px + 1L) * siz.XTsiz), siz.Xsiz);
            long ty1 = Math.Min(siz.YTOsiz + ((py + 1L) * siz.YTsiz), siz.Ysiz);
            // These are mapped onto the reduced grid the same way as x0..x1, so the test below
            // compares like with like.
            long u0 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(tx0, r), d);
            long v0 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(ty0, vr), d);
            long u1 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(tx1, r), d);
            long v1 = JpxTileBuilder.CeilShift(JpxTileBuilder.CeilDiv(ty1, vr), d);
            // Half-open overlap test, so a tile that only touches the region's edge is skipped.
            if (u1 > rx0 && u0 < rx1 && v1 > ry0 && v0 < ry1) { wanted.Add(t); }
        }

        // decoding a tile is independent of every other; parallel when several tiles are wanted and the buffers of the ones that run at once still fit; below that the serial path spends the whole degree inside the tile
        int degree = Math.Max(1, options.MaxDegreeOfParallelism);
        // bytes a running tile holds beyond the result planes it writes
        long perTile = 4L * siz.XTsiz * siz.YTsiz * siz.Csiz;
        // For example, 512 by 512 tiles with 3 components give perTile 3,145,728; four tiles at
        // once need 12,582,912, which must not exceed half of MaxWorkingBytes.
        if (degree > 1 && wanted.Count >= 2
            && perTile * Math.Min(degree, wanted.Count) <= options.MaxWorkingBytes / 2)
        {
            // Each tile runs with degree 1 so that the tile-level parallelism is not multiplied by
            // parallelism inside the tile.
            JpxDecodeOptions serialOptions = options.WithDegree(1);
            int[] work = wanted.ToArray();
            ImageException?[] errors = new ImageException?[work.Length];
            // The lowest tile index that has failed so far; int.MaxValue means none has.
            int firstFailure = int.MaxValue;
            int anyDamaged = 0;
            // The whole budget sits in one array element that every parallel tile decode receives
            // by ref.
            long[] spent = [budget];
            Parallel.For(0, work.Length,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Min(degree, work.Length), CancellationToken = cancellationToken },
                i =>
                {
                    // a failure at a lower index will be the one reported; later tiles only cost time
                    if (i > Volatile.Read(ref firstFailure)) { return; }
                    try
                    {
                        // A true result means this tile decoded with damage.
                        if (JpxTileDecoder.Decode(cs, work[i], serialOptions, d, planes, ref spent[0], cancellationToken))
                        {
                            Volatile.Write(ref anyDamaged, 1);
                        }
                    }
                    catch (ImageException ex)
                    {
                        // Each failure is stored at its own index, so the order of the exceptions
                        // does not depend on thread timing.
                        errors[i] = ex;
                        int cur;
                        // Compare-and-swap loop that only ever lowers firstFailure, so racing
                        // failures leave the smallest index.
                        do { cur = Volatile.Read(ref firstFailure); }
                        while (i < cur && Interlocked.CompareExchange(ref firstFailure, i, cur) != cur);
                    }
                });
            // the failure a serial pass over the tiles in order would have reported first
            foreach (ImageException? ex in errors)
            {
                // The lowest-index error is rethrown with its original stack trace kept.
                if (ex is not null) { ExceptionDispatchInfo.Capture(ex).Throw(); }
            }

            damaged |= anyDamaged != 0;
        }
        else
        {
            // Tiles are decoded in ascending order with the caller's full options, and the budget
            // is passed by ref directly.
            foreach (int tileIndex in wanted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                damaged |= JpxTileDecoder.Decode(cs, tileIndex, options, d, planes, ref budget, cancellationToken);
            }
        }

        // The region origin is returned in absolute reduced-grid coordinates, which is what
        // Resample expects.
        return new Core(file, siz, planes, d, (int)rx0, (int)ry0, w, h, damaged);
    }

    /// <summary>
    /// The deepest usable reduction is the fewest decomposition levels of any component; each
    /// component uses its COC entry when present and the default COD otherwise.
    /// </summary>
    private static int MaxReduction(JpxCodestream cs)
    {
        int min = cs.Main.Cod.Levels;
        for (int c = 0; c < cs.Siz.Csiz; c++)
        {
            min = Math.Min(min, (cs.Main.Coc[c] ?? cs.Main.Cod).Levels);
        }

        return min;
    }

    private static void CheckSize(JpxDecodeOptions options, int w, int h, int channels, int components, int inputBytes)
    {
        // Counts output channels, which after palette mapping can differ from the codestream's
        // component count.
        long samples = (long)w * h * channels;
        // up to 64 Mi samples pass whatever the stream holds, so a small stream of a big frame is not a bomb; beyond that the ratio is what the limit names
        if (!double.IsInfinity(options.Limits.MaxExpansionRatio))
        {
            // For example, a ratio of 100 and 100,000 input bytes allow 10 million samples, so the
            // 64 Mi floor applies instead.
            double allowed = Math.Max(64d * 1024 * 1024, options.Limits.MaxExpansionRatio * inputBytes);
            if (samples > allowed)
            {
                throw new ImageLimitException(
                    $"JPEG 2000 image of {samples} samples is too large for {inputBytes} bytes of data.");
            }
        }

        // sample buffers plus the interleaved output
        long need = (samples * 2) + ((long)w * h * components * 2);
        if (need > options.MaxWorkingBytes)
        {
            throw new ImageLimitException(
                $"JPEG 2000 image needs {need} bytes of sample memory, over the limit of {options.MaxWorkingBytes}.");
        }
    }

    // maps components onto planes: palettes, channel roles, alpha
    private static JpxImage Assemble(
        JpxFileInfo file, JpxSiz siz, JpxPlane[] planes, JpxDecodeOptions options,
        int d, int rx0, int ry0, int w, int h)
    {
        var comps = new List<ushort[]>();
        var precision = new List<int>();
        var signed = new List<bool>();
        // A component named by several map entries is resampled once, and those entries then share
        // one array.
        var cache = new ushort[planes.Length][];
        // Each component is brought onto the finest grid, which has the smallest strides, over the
        // kept region.
        ushort[] Component(int index) => cache[index] ??= Resample(
            planes[index], siz.XR[index], siz.YR[index],
            siz.XR.Min(), siz.YR.Min(), rx0, ry0, w, h);

        // components feeding a palette become columns of it; they are not images on their own
        if (file.HasPalette && options.ApplyPalette && file.ComponentMap.Length > 0)
        {
            // Each map entry yields one output component, in map order.
            foreach ((int comp, int mtyp, int pcol) in file.ComponentMap)
            {
                if (comp >= siz.Csiz) { throw new ImageFormatException("Component mapping names a component that does not exist."); }
                if (mtyp == 1)
                {
                    // the component indexes a palette column
                    // a column shorter than the component's range repeats its last entry
                    if (pcol >= file.PaletteColumns.Length)
                    {
                        throw new ImageFormatException("Component mapping names a palette column that does not exist.");
                    }

                    // Checked against PaletteColumns above but indexed into PaletteValues; the two
                    // are taken as parallel arrays.
                    ushort[] column = file.PaletteValues[pcol];
                    ushort[] source = Component(comp);
                    ushort[] mapped = new ushort[source.Length];
                    int last = column.Length - 1;
                    for (int i = 0; i < source.Length; i++)
                    {
                        mapped[i] = column[Math.Min(source[i], last)];
                    }

                    comps.Add(mapped);
                    precision.Add(file.PaletteColumns[pcol].Bits);
                    signed.Add(file.PaletteColumns[pcol].Signed);
                }
                else
                {
                    // This is the cached array itself, not a copy, so two entries can share it.
                    comps.Add(Component(comp));
                    precision.Add(siz.Precision[comp]);
                    signed.Add(siz.Signed[comp]);
                }
            }
        }
        else
        {
            for (int c = 0; c < siz.Csiz; c++)
            {
                comps.Add(Component(c));
                precision.Add(siz.Precision[c]);
                signed.Add(siz.Signed[c]);
            }
        }

        int n = comps.Count;
        // color channels first, alpha last
        var order = new List<int>();
        int alpha = -1;
        bool premultiplied = false;
        int numColor;
        if (file.ChannelDefinitions.Length > 0)
        {
            // Sorted by association number, so colour channels come out in association order
            // whatever order they are defined in.
            var byAssoc = new SortedDictionary<int, int>();
            var others = new List<int>();
            var taken = new bool[n];
            foreach ((int channel, int type, int assoc) in file.ChannelDefinitions)
            {
                // Channels out of range, or defined a second time, are ignored.
                if (channel >= n || taken[channel]) { continue; }
                taken[channel] = true;
                // Colour channel: association 1 or above, excluding 65535, and the first claim on
                // an association wins.
                if (type == 0 && assoc is >= 1 and not 65535 && !byAssoc.ContainsKey(assoc))
                {
                    byAssoc[assoc] = channel;
                }
                else if (type is 1 or 2 && assoc == 0 && alpha < 0)
                {
                    alpha = channel;
                    premultiplied = type == 2;
                }
                else
                {
                    others.Add(channel);
                }
            }

            // Example: definitions (0,0,3), (1,0,1), (2,1,0), (3,0,2) give the order 1, 3, 0 with
            // numColor 3, and then alpha 2 at position 3.
            order.AddRange(byAssoc.Values);
            numColor = order.Count;
            order.AddRange(others);
            for (int c = 0; c < n; c++)
            {
                // Channels with no definition follow the unmatched ones, before alpha.
                if (!taken[c]) { order.Add(c); }
            }

            if (alpha >= 0) { order.Add(alpha); }
        }
        else
        {
            // Without channel definitions the order is kept as it is, there is no alpha, and the
            // colour count comes from the colour space.
            for (int c = 0; c < n; c++)
            {
                order.Add(c);
            }

            numColor = ColorChannels(file, n);
        }

        var outComps = new ushort[order.Count][];
        var outPrec = new int[order.Count];
        var outSigned = new bool[order.Count];
        for (int i = 0; i < order.Count; i++)
        {
            outComps[i] = comps[order[i]];
            outPrec[i] = precision[order[i]];
            outSigned[i] = signed[order[i]];
        }

        // Alpha is always appended last, so its index is the final position.
        var image = new JpxImage(w, h, outComps, outPrec, outSigned)
        {
            ColorSpace = file.ColorSpace,
            IccProfile = file.Icc,
            ColorChannelCount = numColor,
            AlphaChannel = alpha >= 0 ? order.Count - 1 : -1,
            AlphaPremultiplied = premultiplied,
        };
        // Needs at least three colour channels and no palette; ConvertSycc adds its own checks.
        if (options.ConvertSycc && file.ColorSpace == JpxColorSpace.Sycc && numColor >= 3 && !file.HasPalette)
        {
            ConvertSycc(image);
        }

        return image;
    }

    /// <summary>
    /// The colour channel count for the colour space, never more than the number of channels
    /// present.
    /// </summary>
    private static int ColorChannels(JpxFileInfo file, int channelCount) => file.ColorSpace switch
    {
        JpxColorSpace.Gray => Math.Min(1, channelCount),
        JpxColorSpace.CieLab or JpxColorSpace.Srgb or JpxColorSpace.Sycc
            or JpxColorSpace.ESrgb or JpxColorSpace.RommRgb => Math.Min(3, channelCount),
        JpxColorSpace.Cmyk => Math.Min(4, channelCount),
        JpxColorSpace.Icc when file.Icc.Length >= 20 => file.Icc.Span[16..20] switch
        {
            var s when s.SequenceEqual("GRAY"u8) => Math.Min(1, channelCount),
            var s when s.SequenceEqual("RGB "u8) || s.SequenceEqual("Lab "u8) => Math.Min(3, channelCount),
            var s when s.SequenceEqual("CMYK"u8) => Math.Min(4, channelCount),
            _ => channelCount,
        },
        _ => channelCount,
    };

    // the XR/YR sampling stride is 1 for luma and wider for chroma; neighbours are dropped
    private static ushort[] Resample(
        JpxPlane p, int xr, int yr, int sx, int sy, int rx0, int ry0, int w, int h)
    {
        // Guards the allocation below against exceeding the largest possible array.
        long count = (long)w * h;
        if (count > Array.MaxLength)
        {
            throw new ImageLimitException("Output too large.");
        }

        // When the plane already covers exactly this grid and region, its buffer is returned
        // uncopied, so later in-place edits change the decoder's plane.
        if (p.Width == w && p.Height == h && xr == sx && yr == sy && p.X0 == rx0 && p.Y0 == ry0)
        {
            return p.Data;
        }

        var data = new ushort[count];
        // A component with no samples yields zeros.
        if (p.Width == 0 || p.Height == 0)
        {
            return data;
        }

        // Column lookups are computed once and reused for every row.
        var col = new int[w];
        for (int x = 0; x < w; x++)
        {
            // Reference column rx0 + x maps to component column (rx0 + x) * sx / xr, rounded down
            // and then clamped; for example sx 1, xr 2 and rx0 11 give columns 5, 6, 6 for x = 0,
            // 1, 2.
            long cx = ((long)rx0 + x) * sx / xr;
            col[x] = (int)Math.Clamp(cx, p.X0, p.X0 + (long)p.Width - 1) - p.X0;
        }

        for (int y = 0; y < h; y++)
        {
            long cy = ((long)ry0 + y) * sy / yr;
            int srcY = (int)Math.Clamp(cy, p.Y0, p.Y0 + (long)p.Height - 1) - p.Y0;
            ReadOnlySpan<ushort> src = p.Data.AsSpan(srcY * p.Width, p.Width);
            Span<ushort> dst = data.AsSpan(y * w, w);
            for (int x = 0; x < w; x++)
            {
                dst[x] = src[col[x]];
            }
        }

        return data;
    }

    // sYCC to sRGB, only when the three bit depths agree and none is signed
    private static void ConvertSycc(JpxImage image)
    {
        // Planes 0 to 2 are taken as Y, Cb and Cr.
        int depth = image.BitDepths[0];
        if (image.BitDepths[1] != depth || image.BitDepths[2] != depth
            || image.Signed[0] || image.Signed[1] || image.Signed[2])
        {
            return;
        }

        // For 8 bits, mid is 128 and max is 255.
        int mid = 1 << (depth - 1);
        int max = (1 << depth) - 1;
        var y = image.Planes[0];
        var cb = image.Planes[1];
        var cr = image.Planes[2];
        // The conversion writes in place, so two channels sharing one array (through the palette
        // map or the cache) would corrupt each other.
        if (y == cb || y == cr || cb == cr)
        {
            return;
        }

        for (int i = 0; i < y.Length; i++)
        {
            // Fixed point with 16 fractional bits: 91881, 22554, 46802 and 116130 over 65536 are
            // 1.402, 0.344, 0.714 and 1.772, and 32768 rounds to the nearest value.
            long Yw = (long)y[i] << 16;
            int b = cb[i] - mid;
            int r = cr[i] - mid;
            // Example at 8 bits: Y 100, Cb 128 and Cr 228 give red 240, green 29 and blue 100.
            long red = (Yw + (91881L * r) + 32768) >> 16;
            long green = (Yw - (22554L * b) - (46802L * r) + 32768) >> 16;
            long blue = (Yw + (116130L * b) + 32768) >> 16;
            // All three inputs were read into locals before these writes, so overwriting Y, Cb and
            // Cr in place is sound.
            y[i] = (ushort)Math.Clamp(red, 0, max);
            cb[i] = (ushort)Math.Clamp(green, 0, max);
            cr[i] = (ushort)Math.Clamp(blue, 0, max);
        }

        image.ColorSpace = JpxColorSpace.Srgb;
        image.ConvertedFromSycc = true;
    }

    /// <summary>
    /// Carries the shared decode result to Decode and DecodeComponents.
    /// </summary>
    private sealed record Core(
        JpxFileInfo File, JpxSiz Siz, JpxPlane[] Planes, int Reduction,
        int X0, int Y0, int Width, int Height, bool Damaged);
}
