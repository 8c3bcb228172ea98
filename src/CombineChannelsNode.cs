/*
 * Builds a multi-channel image tile by tile from several single-channel inputs. Size, sample type
 * and sample width come from the first input. For each tile it fetches the matching tile from
 * every input and copies each sample into its slot of the interleaved result. The input tiles are
 * released afterwards, while the result tile goes to the caller.
 */
namespace OneImage;

/// <summary>Interleaves single channel inputs pixel by pixel: two become gray+alpha, three RGB and any other count RGBA.</summary>
internal sealed class CombineChannelsNode : Node
{
    private readonly int _sampleBytes;

    public CombineChannelsNode(Node[] channels) : base(
        channels[0].Width,
        channels[0].Height,
        OutputFormat(channels),
        new("combine_channels", new OpParameter("count", (long)channels.Length)),
        channels)
    {
        _sampleBytes = channels[0].Format.BytesPerSample;
    }

    private static PixelFormat OutputFormat(Node[] channels)
    {
        var sample = channels[0].Format.Sample;
        return channels.Length switch
        {
            2 => new(ColorModel.Gray, sample, AlphaMode.Straight),
            3 => new(ColorModel.Rgb, sample, AlphaMode.None),
            _ => new(ColorModel.Rgb, sample, AlphaMode.Straight)
        };
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var count = Inputs.Length;
        var tiles = new Tile[count];
        try
        {
            for (var i = 0; i < count; i++)
            {
                // If a fetch throws, the later slots stay null, which is why the release loop uses
                // ?.
                tiles[i] = Inputs[i].GetTile(tx, ty, context);
            }

            var result = Tile.Rent(Tile.ByteSize(Format), false);
            var rect = TileRect(tx, ty);
            var sampleBytes = _sampleBytes;
            for (var y = 0; y < rect.Height; y++)
            {
                // Tiles use a fixed stride of 128 pixels per row, so even a narrower edge tile
                // starts each row at y * 128.
                var row = y * 128;
                for (var i = 0; i < count; i++)
                {
                    var source = tiles[i].Span;
                    var target = result.Span;
                    for (var x = 0; x < rect.Width; x++)
                    {
                        var sourcePixel = source.Slice((row + x) * sampleBytes, sampleBytes);
                        // Channel i goes to slot i of each pixel. With three 1-byte inputs, pixel
                        // 5 of the first row reads byte 5 of each source and writes target bytes
                        // 15, 16 and 17.
                        var targetPixel = target.Slice(((row + x) * count + i) * sampleBytes, sampleBytes);
                        sourcePixel.CopyTo(targetPixel);
                    }
                }
            }

            return result;
        }
        finally
        {
            foreach (var tile in tiles)
            {
                tile?.Release();
            }
        }
    }
}
