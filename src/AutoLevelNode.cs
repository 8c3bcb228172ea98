/*
 * Stretches image levels using a luminance histogram of the whole input. The first tile requests
 * run Prepare, which reduces per-tile 256-bin histograms through TileReducer, builds the
 * cumulative map and an 8-bit table from it, then publishes both. Every tile afterwards applies
 * them either as a luminance ratio on all three colour channels or as the table on each channel.
 */
namespace OneImage;

/// <summary>
/// Automatic levels: the luminance histogram, its cumulative, and a 256-entry
/// map normalised by the pixel count. With syncChannels every channel of a pixel
/// is scaled by the ratio between mapped and original luminance; otherwise the
/// same map goes through each channel. The map needs a full pass over the input.
/// </summary>
internal sealed class AutoLevelNode : Node
{
    private readonly bool _sync;

    /// <summary>Built under the lock, published last.</summary>
    private float[]? _map;

    /// <summary>The per-channel LUT used when channels are not synchronised.</summary>
    private byte[]? _lut;

    private readonly object _gate = new();

    public AutoLevelNode(Node input, bool syncChannels)
        : base(input.Width, input.Height, input.Format,
            new OpDescriptor("auto_level", new OpParameter("sync_channels", syncChannels)), [input])
    {
        _sync = syncChannels;
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // The unlocked check is only a shortcut, and Prepare repeats it under the lock. _map is
        // written last with Volatile.Write, so a thread that sees it non-null also sees _lut.
        if (_map is null) Prepare(context);
        var map  = _map!;
        var lut  = _lut!;

        var rect = TileRect(tx, ty);
        var bpp  = Format.BytesPerPixel;

        var source = Inputs[0].GetTile(tx, ty, context);
        try
        {
            var       output = Tile.Rent(Tile.ByteSize(Format), false);
            ReadOnlySpan<byte> src = source.Span;
            var       dst    = output.Span;

            for (var y = 0; y < rect.Height; y++)
                for (var x = 0; x < rect.Width; x++)
                {
                    // Tile rows are 128 pixels apart whatever the rectangle width, so narrow edge
                    // tiles still use this stride.
                    var i = (y * 128 + x) * bpp;
                    if (_sync)
                    {
                        // Luminance in the 8-bit scale the map was built on.
                        var lum = Luminance.Value(src[i], src[i + 1], src[i + 2]) * 255f;
                        var ml  = map[Luminance.Level(src[i], src[i + 1], src[i + 2], 256)] * 255f;
                        // Example: grey (100,100,100) has luminance 100. If map[100] is 0.6, ml is
                        // 153, s is 1.53 and each channel becomes 153. Black gives s = 0 and stays
                        // black.
                        var s   = lum > 0f ? ml / lum : 0f;
                        dst[i]     = Luminance.ToByte(src[i]     * s / 255f);
                        dst[i + 1] = Luminance.ToByte(src[i + 1] * s / 255f);
                        dst[i + 2] = Luminance.ToByte(src[i + 2] * s / 255f);
                    }
                    else
                    {
                        dst[i]     = lut[src[i]];
                        dst[i + 1] = lut[src[i + 1]];
                        dst[i + 2] = lut[src[i + 2]];
                    }

                    // The first three bytes are treated as colour, and a fourth byte is passed
                    // through unchanged.
                    if (bpp == 4) dst[i + 3] = src[i + 3];
                }

            return output;
        }
        finally
        {
            source.Release();
        }
    }

    private void Prepare(RenderContext context)
    {
        lock (_gate)
        {
            if (_map is not null) return;
            var bpp = Format.BytesPerPixel;
            var hist = new int[256];
            long pixels = 0;
            TileReducer.Run(Inputs[0], context, (ImageRect rect, ReadOnlySpan<byte> tile) =>
            {
                var h = new int[256];
                for (var y = 0; y < rect.Height; y++)
                    for (var x = 0; x < rect.Width; x++)
                    {
                        var i = (y * 128 + x) * bpp;
                        h[Luminance.Level(tile[i], tile[i + 1], tile[i + 2], 256)]++;
                    }

                return h;
            }, part =>
            {
                // The pixel count comes from the histogram itself, one increment per visited
                // pixel, and partials arrive in raster order.
                for (var i = 0; i < 256; i++) { hist[i] += part[i]; pixels += part[i]; }
            });

            // One shared map for both modes.
            var map = new float[256];
            Luminance.BuildMap(hist, pixels, add: 0, map);
            var lut = new byte[256];
            // A map value of 1.0 becomes 255 and 0 stays 0.
            for (var i = 0; i < 256; i++) lut[i] = Luminance.ToByte(map[i]);
            _lut = lut;
            Volatile.Write(ref _map, map);
        }
    }
}
