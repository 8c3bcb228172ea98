/*
 * Renders a whole run of stacked fill steps in one pass per tile. The node that starts the render
 * collects itself and the fill inputs beneath it, then fetches the tile from the first non-fill
 * input. From the bottom step up, it rasterizes each step's path and optional clip into pooled
 * scratch and paints the coverage through that step's plan. Describe and Parameters build the
 * printable step description lazily, and DescribePath shortens long paths to a hash.
 */
using System.Numerics;
using OneImage.Kernels;

namespace OneImage.Drawing;

/// <summary>
/// A fill step. Consecutive fill steps are rendered together per tile: the chain is walked down to
/// its first input that is not a fill, and each step whose path (and clip) reaches the tile paints
/// into one writable copy of that tile, made only once a step actually paints.
/// </summary>
internal sealed class FillNode : Node
{
    private readonly RasterSource _source;
    private readonly RasterSource? _clip;
    private readonly FillPlan _plan;

    public FillNode(Node input, RasterSource source, FillPlan plan, OpDescriptor descriptor, RasterSource? clip)
        : base(input.Width, input.Height, input.Format, descriptor, [input])
    {
        _source = source;
        _plan = plan;
        _clip = clip;
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // Gather the step chain bottom-up into the renter's scratch list (no allocation).
        var scratch = RasterScratch.Rent();
        var layers = scratch.Layers;
        layers.Clear();
        Node node = this;
        while (node is FillNode fill)
        {
            layers.Add(fill);
            node = fill.Inputs[0];
        }
        // The walk collects the steps top-down; reversing them makes the lowest fill paint first,
        // so later steps paint over earlier ones.
        layers.Reverse();
        Tile tile;
        try { tile = node.GetTile(tx, ty, context); }
        catch { layers.Clear(); RasterScratch.Return(scratch); throw; }
        Tile? result = null;
        try
        {
        var rect = TileRect(tx, ty);
        foreach (var layer in layers)
        {
            // A cheap bounds test skips layers that cannot reach this tile before any rasterizing.
            if (!layer._source.Raster.MayTouch(tx, ty))
            {
                continue;
            }
            if (layer._clip?.Raster.MayTouch(tx, ty) == false)
            {
                continue;   // clip mask is all zero over this tile
            }
            var settings = layer._plan.Settings;
            // Each layer rasterizes into the same scratch, overwriting the previous layer's
            // coverage.
            if (!TileRasterizer.Rasterize(layer._source.Raster, tx, ty, rect.Width, rect.Height,
                scratch, settings.Antialias, settings.Rule))
            {
                continue;
            }
            // A false result from applying the clip skips the layer, just like an empty
            // rasterization.
            if (layer._clip != null
                && !TileRasterizer.ApplyClip(layer._clip.Raster, tx, ty, rect.Width, rect.Height,
                    scratch, settings.Antialias, settings.ClipRule))
            {
                continue;
            }
            // Writable copy on demand: tiles a layer does not reach are shared as-is and
            // any number of layers or consumers may read them.
            if (result is null)
            {
                result = Tile.Rent(tile.Length);
                tile.Span.CopyTo(result.Span);
            }
            layer._plan.Paint(result.Span, rect.Width, rect.Height, rect.X, rect.Y, scratch);
        }
        if (result is null)
        {
            // No layer painted, so the upstream tile is handed on without a copy.
            return tile;
        }
        // The result is cleared before the base tile is released, so a throw from that release
        // cannot make the catch release the tile being returned.
        var owned = result;
        result = null;
        tile.Release();
        return owned;
        }
        catch
        {
            result?.Release();
            tile.Release();
            throw;
        }
        finally { layers.Clear(); RasterScratch.Return(scratch); }
    }

    public static OpDescriptor Describe(string name, Brush brush, Path path,
        FillSettings s, FillLabel? label = null)
    {
        // The parameters are built only when the descriptor is printed.
        if (label != null)
        {
            // The label's name replaces the first four characters of the caller's name, and the
            // label supplies the described path and extra parameters.
            name = label.Name + name.AsSpan(4).ToString();
            return new OpDescriptor(name, () => Parameters(brush, label.Path, s, label.Extra));
        }
        return new OpDescriptor(name, () => Parameters(brush, path, s, null));
    }

    private static OpParameter[] Parameters(Brush brush, Path path, FillSettings s,
        OpParameter[]? extra)
    {
        // Brush parameters come first, followed by the rule, flags, blend names, transform entries
        // and path.
        var list = new List<OpParameter>(brush.Describe())
        {
            new("rule", s.Rule == IntersectionRule.NonZero ? "nonzero" : "evenodd"),
            new("antialias", s.Antialias), new("opacity", (double)s.Opacity),
            new("mode", BlendNames.Name(s.Blend) ?? "normal"),
            new("alpha", BlendNames.Name(s.Composition)),
            new("linear", s.Linear), new("m11", (double)s.Transform.M11),
            new("m12", (double)s.Transform.M12), new("m21", (double)s.Transform.M21),
            new("m22", (double)s.Transform.M22), new("m31", (double)s.Transform.M31),
            new("m32", (double)s.Transform.M32), new("path", DescribePath(path)),
        };
        // Arithmetic is listed only when it differs from the one value tested here.
        if (s.Arithmetic != SrcOverArithmetic.Skia)
        {
            list.Add(new OpParameter("arithmetic", SrcOverArithmeticNames.Name(s.Arithmetic)));
        }
        if (s.Clip != null)
        {
            list.Add(new OpParameter("clip", DescribePath(s.Clip)));
            list.Add(new OpParameter("clip-rule",
                s.ClipRule == IntersectionRule.NonZero ? "nonzero" : "evenodd"));
        }
        if (extra != null)
        {
            list.AddRange(extra);
        }
        return list.ToArray();
    }

    // Long paths are described by their verb count and an FNV-1a hash of verbs and coordinates.
    internal static string DescribePath(Path path)
    {
        // Paths of up to 1024 verbs are printed in full as the text ToSvg returns.
        if (path.Verbs.Length <= 1024)
        {
            return path.ToSvg();
        }
        // The standard 64-bit FNV offset basis and prime are used. Coordinates enter as their raw
        // float bits, so 0 and −0 hash differently.
        ulong hash = 14695981039346656037UL;
        foreach (var v in path.Verbs) hash = (hash ^ v) * 1099511628211UL;
        foreach (var f in path.Coords) hash = (hash ^ System.BitConverter.SingleToUInt32Bits(f)) * 1099511628211UL;
        // Formatted with the invariant culture as "hash:", the verb count and 16 hex digits.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"hash:{path.Verbs.Length}:{hash:x16}");
    }
}
