/*
 * Places an overlay node onto a base node at an integer offset and blends the two tile by tile.
 * CompositeNode records the parameters, reports which overlay region each output tile needs, and
 * hands each base tile to TileCompositor.Over. Over intersects the tile with the overlay, walks
 * the 128-pixel overlay tiles that cover that intersection, and passes each piece to Piece. Piece
 * picks a dedicated 8-bit kernel for src-over cases and otherwise blends in premultiplied F32. The
 * compositor owns the base tile: it returns it, replaces it, or releases it on failure.
 */
namespace OneImage;

sealed class CompositeNode : Node
{
    private readonly int _x;
    private readonly int _y;
    private readonly float _opacity;
    private readonly BlendMode _blend;
    private readonly AlphaComposition _composition;
    private readonly SrcOverArithmetic _arithmetic;

    /// <summary>
    /// Tehnički čvor: računa se, ali se ne poslužuje iz keša.
    /// </summary>
    public bool Ephemeral { get; init; }

    public override bool Cacheable => !Ephemeral;

    /// <summary>
    /// Output size and format follow the base. The overlay may use a different pixel format, but it
    /// must share the base's color model or construction throws.
    /// </summary>
    public CompositeNode(Node baseNode, Node overlay, int x, int y, float opacity,
        BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver,
        SrcOverArithmetic arithmetic = SrcOverArithmetic.Rounded)
        : base(baseNode.Width, baseNode.Height, baseNode.Format, Describe(blend, composition, x, y, opacity, arithmetic), baseNode, overlay)
    {
        if (baseNode.Format.Model != overlay.Format.Model)
            throw new ImageOperationException("Composite needs the overlay in the base's color model.");
        _x = x;
        _y = y;
        _opacity = opacity;
        _blend = blend;
        _composition = composition;
        _arithmetic = arithmetic;
    }

    /// <summary>
    /// A blend mode with no name is recorded as "normal". The arithmetic entry is added only for
    /// values other than Rounded, so Rounded descriptors keep the shorter form.
    /// </summary>
    private static OpDescriptor Describe(BlendMode blend, AlphaComposition composition, int x, int y, float opacity,
        SrcOverArithmetic arithmetic)
    {
        var parameters = new List<OpParameter>
        {
            new("mode", BlendNames.Name(blend) ?? "normal"),
            new("alpha", BlendNames.Name(composition)!),
            new("x", (long)x), new("y", (long)y), new("opacity", (double)opacity)
        };
        if (arithmetic != SrcOverArithmetic.Rounded)
            parameters.Add(new OpParameter("arithmetic", SrcOverArithmeticNames.Name(arithmetic)));
        return new("composite", parameters.ToArray());
    }

    /// <summary>
    /// Intersects an output rectangle in base coordinates with the overlay placed at (_x, _y) and
    /// returns the overlap in overlay coordinates. The sums use long so that _x plus a width cannot
    /// overflow. Example: output (0,0,128,128), offset (100,-20) and a 50×50 overlay give x
    /// 100..128 and y 0..30, which is returned as (0,20,28,30).
    /// </summary>
    private ImageRect Hit(ImageRect output)
    {
        var over = Inputs[1];
        long x0 = Math.Max((long)output.X, _x);
        long y0 = Math.Max((long)output.Y, _y);
        long x1 = Math.Min((long)output.Right, (long)_x + over.Width);
        long y1 = Math.Min((long)output.Bottom, (long)_y + over.Height);
        return x0 < x1 && y0 < y1
            ? new ImageRect((int)(x0 - _x), (int)(y0 - _y), (int)(x1 - x0), (int)(y1 - y0))
            : new ImageRect(0, 0, 0, 0);
    }

    /// <summary>
    /// The base is needed over the whole output. The overlay is needed only where it overlaps, and
    /// not at all when zero opacity leaves the backdrop unchanged under the chosen operator.
    /// </summary>
    public override ImageRect RequiredInput(int inputIndex, ImageRect output) =>
        inputIndex == 0 ? output
            : _opacity <= 0f && BlendNames.EmptyOverlayKeepsBackdrop(_composition) ? new ImageRect(0, 0, 0, 0)
            : Hit(output);

    /// <summary>
    /// The overlay offset is rebased to the tile origin. Passing inPlace false means any blending
    /// happens on a fresh copy of the base tile taken from input 0.
    /// </summary>
    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var tile = TileRect(tx, ty);
        return TileCompositor.Over(Inputs[0].GetTile(tx, ty, context),
            tile.Width, tile.Height, Format, Inputs[1], _x - tile.X, _y - tile.Y,
            _opacity, _blend, _composition, inPlace: false, context, _arithmetic);
    }
}

internal static class TileCompositor
{
    /// <param name="back">Podloga (posedovana; vraća se ista ili zamenjena).</param>
    public static Tile Over(Tile back, int width, int height, PixelFormat baseFormat, Node overlay,
        int ox, int oy, float opacity, BlendMode blend, AlphaComposition composition, bool inPlace, RenderContext context,
        SrcOverArithmetic arithmetic = SrcOverArithmetic.Rounded)
    {
        // need is the part of the overlay, in overlay coordinates, that falls inside this tile
        // when the overlay origin sits at (ox, oy). When it is empty, back is returned untouched
        // and stays owned by the caller.
        var need = Need(width, height, overlay.Width, overlay.Height, ox, oy, opacity, composition);
        if (need.IsEmpty)
            return back;
        PixelFormat of = overlay.Format;
        bool copy = need.X != 0 || need.Y != 0 || need.Width != overlay.Width
            || need.Height != overlay.Height || overlay.Streaming;
        var result = back; float[]? scratch = null;
        try
        {
            // When working in place, result and back are the same buffer, so Piece reads and
            // writes one span. Otherwise back is copied first and stays unchanged. InPlaceSafe
            // forbids in-place work only for an Rgb8 base under an Rgba8 overlay with normal
            // src-over.
            if (!inPlace || !InPlaceSafe(baseFormat, of, blend, composition))
            {
                result = Tile.Rent(back.Length, clear: false);
                back.Span.CopyTo(result.Span);
            }
            // Overlay tiles are 128 pixels square, so shifting right by 7 gives tile indices.
            // Example: need.X 100 with width 60 gives Right 160, so columns 0 and 1; in column 0
            // the piece spans x 100..128.
            int tx0 = need.X >> 7, tx1 = (need.Right - 1) >> 7;
            int ty0 = need.Y >> 7, ty1 = (need.Bottom - 1) >> 7;
            for (int sy = ty0; sy <= ty1; sy++)
                for (int sx = tx0; sx <= tx1; sx++)
                {
                    // Each overlay tile is read under EnterRead and released in finally, so a
                    // piece that fails still gives its tile back.
                    var over = overlay.GetTile(sx, sy, context, copy);
                    try
                    {
                        using var overEpoch = over.EnterRead();
                        int cellX = sx << 7, cellY = sy << 7;
                        int x0 = Math.Max(need.X, cellX), y0 = Math.Max(need.Y, cellY);
                        int x1 = Math.Min(need.Right, cellX + 128);
                        int y1 = Math.Min(need.Bottom, cellY + 128);
                        Piece(result, back.Span, over.Span, baseFormat, of,
                            x0 - cellX, y0 - cellY, x1 - x0, y1 - y0, x0 + ox, y0 + oy,
                            opacity, blend, composition, ref scratch, arithmetic);
                    }
                    finally { over.Release(); }
                }
        }
        catch
        {
            // On failure, both the copy and back are released before rethrowing, so the caller
            // must not use back after an exception.
            if (!ReferenceEquals(result, back))
                result.Release();
            back.Release();
            throw;
        }
        finally
        { if (scratch is not null) Pools<float>.Pool.Return(scratch); }
        if (!ReferenceEquals(result, back))
            back.Release();
        return result;
    }

    /// <summary>
    /// Variant for an overlay that is already a tile aligned with the base tile; it blends the full
    /// width×height at offset zero. The overlay is only read here and its release stays with the
    /// caller, while back follows the same ownership rules as in Over.
    /// </summary>
    public static Tile OverTile(Tile back, int width, int height, PixelFormat baseFormat,
        Tile overlay, PixelFormat overlayFormat, float opacity, BlendMode blend,
        AlphaComposition composition, bool inPlace, SrcOverArithmetic arithmetic = SrcOverArithmetic.Rounded)
    {
        if (opacity <= 0f && BlendNames.EmptyOverlayKeepsBackdrop(composition))
            return back;
        var result = back; float[]? scratch = null;
        try
        {
            if (!inPlace || !InPlaceSafe(baseFormat, overlayFormat, blend, composition))
            {
                result = Tile.Rent(back.Length, clear: false);
                back.Span.CopyTo(result.Span);
            }
            using var overEpoch = overlay.EnterRead();
            Piece(result, back.Span, overlay.Span, baseFormat, overlayFormat,
                0, 0, width, height, 0, 0, opacity, blend, composition, ref scratch, arithmetic);
        }
        catch
        {
            if (!ReferenceEquals(result, back))
                result.Release();
            back.Release();
            throw;
        }
        finally
        { if (scratch is not null) Pools<float>.Pool.Return(scratch); }
        if (!ReferenceEquals(result, back))
            back.Release();
        return result;
    }

    /// <summary>
    /// Computes the same overlap as CompositeNode.Hit, but in tile-local coordinates. Example:
    /// width 128, ox -30 and overlay width 64 give x 0..34, returned with X 30 and width 34.
    /// </summary>
    private static ImageRect Need(int width, int height, int overlayWidth, int overlayHeight,
        int ox, int oy, float opacity, AlphaComposition composition)
    {
        if (opacity <= 0f && BlendNames.EmptyOverlayKeepsBackdrop(composition))
            return new ImageRect(0, 0, 0, 0);
        long x0 = Math.Max(0L, ox), y0 = Math.Max(0L, oy);
        long x1 = Math.Min((long)width, (long)ox + overlayWidth);
        long y1 = Math.Min((long)height, (long)oy + overlayHeight);
        return x0 < x1 && y0 < y1
            ? new ImageRect((int)(x0 - ox), (int)(y0 - oy), (int)(x1 - x0), (int)(y1 - y0))
            : new ImageRect(0, 0, 0, 0);
    }

    private static bool InPlaceSafe(PixelFormat baseFormat, PixelFormat overlayFormat,
        BlendMode blend, AlphaComposition composition) =>
        baseFormat != PixelFormat.Rgb8 || overlayFormat != PixelFormat.Rgba8
        || blend != BlendMode.Normal || composition != AlphaComposition.SrcOver;

    /// <summary>
    /// Covers only three format pairs with the shift kernels and returns false for the rest, so
    /// Piece falls through to its other paths. Both tiles use a 128-pixel row stride, and the
    /// backdrop and destination share one offset.
    /// </summary>
    private static bool PieceShift(Span<byte> dst, ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> source,
        PixelFormat bf, PixelFormat of, int sx, int sy, int w, int h, int dx, int dy, float opacity)
    {
        int variant = of == PixelFormat.Rgba8 && bf == PixelFormat.Rgba8 ? 0
            : of == PixelFormat.Rgba8 && bf == PixelFormat.Rgb8 ? 1
            : of == PixelFormat.Rgba8Premultiplied && bf == PixelFormat.Rgba8Premultiplied ? 2
            : -1;
        if (variant < 0)
            return false;
        int bppB = bf.BytesPerPixel, bppS = of.BytesPerPixel;
        int rowB = 128 * bppB, rowS = 128 * bppS;
        uint opacityFixed = Kernels.CompositeKernel.OpacityFixed(opacity);
        for (int r = 0; r < h; r++)
        {
            int backOffset = (dy + r) * rowB + dx * bppB;
            var bb = backdrop.Slice(backOffset, w * bppB);
            var ss = source.Slice((sy + r) * rowS + sx * bppS, w * bppS);
            var dd = dst.Slice(backOffset, w * bppB);
            switch (variant)
            {
                case 0: Kernels.ShiftOverKernel.Straight(bb, ss, dd, w, opacityFixed); break;
                case 1: Kernels.ShiftOverKernel.Opaque(bb, ss, dd, w, opacityFixed); break;
                default: Kernels.ShiftOverKernel.Premultiplied(bb, ss, dd, w, opacityFixed); break;
            }
        }
        return true;
    }

    private static void Piece(Tile result, ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> source,
        PixelFormat bf, PixelFormat of, int sx, int sy, int w, int h, int dx, int dy, float opacity,
        BlendMode blend, AlphaComposition composition, ref float[]? scratch, SrcOverArithmetic arithmetic)
    {
        int bppB = bf.BytesPerPixel, bppS = of.BytesPerPixel;
        int rowB = 128 * bppB, rowS = 128 * bppS;
        var dstBytes = result.Span;
        // The order of the checks matters. The shift path runs only when it is requested and only
        // for its format pairs. Rgba8 and Rgb8 backdrops under an Rgba8 overlay then get their own
        // kernels. Everything else goes through F32, including Rgba8Premultiplied with rounded
        // arithmetic and any blend mode other than normal.
        if (arithmetic == SrcOverArithmetic.Shift && blend == BlendMode.Normal
            && composition == AlphaComposition.SrcOver
            && PieceShift(dstBytes, backdrop, source, bf, of,
                sx, sy, w, h, dx, dy, opacity))
        {
            return;
        }
        if (bf == PixelFormat.Rgba8 && of == PixelFormat.Rgba8
            && blend == BlendMode.Normal && composition == AlphaComposition.SrcOver)
        {
            for (int r = 0; r < h; r++)
            {
                int backOffset = (dy + r) * rowB + dx * bppB;
                Kernels.CompositeKernel.OverRgba8(backdrop.Slice(backOffset, w * bppB),
                    source.Slice((sy + r) * rowS + sx * bppS, w * bppS), dstBytes.Slice(backOffset, w * bppB), w, opacity);
            }
            return;
        }
        // Rgb8 podloga + Rgba8 prekrivka, samo src-over + normal.
        if (bf == PixelFormat.Rgb8 && of == PixelFormat.Rgba8
            && blend == BlendMode.Normal && composition == AlphaComposition.SrcOver)
        {
            uint opacityFixed = Kernels.CompositeKernel.OpacityFixed(opacity);
            for (int r = 0; r < h; r++)
            {
                int backOffset = (dy + r) * rowB + dx * bppB;
                Kernels.CompositeKernel.OverRgb8(backdrop.Slice(backOffset, w * bppB),
                    source.Slice((sy + r) * rowS + sx * bppS, w * bppS), dstBytes.Slice(backOffset, w * bppB), w, opacityFixed);
            }
            return;
        }
        // Opšta putanja kroz F32 premultiplied: [backF | srcF | outF], svaki po 128 piksela.
        var work = new PixelFormat(bf.Model, SampleType.F32, AlphaMode.Premultiplied);
        int kc = work.ChannelCount, slot = 128 * kc, olen = w * kc;
        // Scratch is rented once per Over or OverTile call and reused for every piece and row, and
        // the caller returns it. Each third holds a full 128-pixel row; with 4 channels, slot is
        // 512 and 1536 floats are rented.
        if (scratch is null)
            scratch = Pools<float>.Pool.Rent(3 * slot);
        var backF = scratch.AsSpan(0, olen);
        var srcF = scratch.AsSpan(slot, olen);
        var outF = scratch.AsSpan(2 * slot, olen);
        for (int r = 0; r < h; r++)
        {
            int backOffset = (dy + r) * rowB + dx * bppB;
            Kernels.ConvertKernel.ConvertRow(dstBytes.Slice(backOffset, w * bppB), bf,
                Kernels.SpanCast.AsBytes<float>(backF), work, w);
            Kernels.ConvertKernel.ConvertRow(source.Slice((sy + r) * rowS + sx * bppS, w * bppS), of,
                Kernels.SpanCast.AsBytes<float>(srcF), work, w);
            Kernels.BlendKernel.Row(blend, backF, srcF, outF, work.ColorChannels, opacity, composition);
            Kernels.ConvertKernel.ConvertRow(Kernels.SpanCast.AsBytes<float>(outF), work, dstBytes.Slice(backOffset, w * bppB), bf, w);
        }
    }
}
