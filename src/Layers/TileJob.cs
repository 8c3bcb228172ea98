/*
 * Composites the layer stack of a document snapshot into one destination rectangle, whose tile
 * rows use a fixed stride of 128 pixels. Fold walks a layer list from bottom to top and sends each
 * visible layer down a path for its kind: content, adjustment, group, clip run, or styled content
 * with effects. Group paths call back into Fold for their children. Tiles are reference-counted,
 * and each path takes ownership of the incoming back tile and returns either that same reference
 * or a new tile. Mask coverage and float scratch rows are rented from shared pools and returned in
 * finally blocks, while per-pixel math runs in a premultiplied 32-bit float work format.
 */
using System;
using OneImage.Imaging;
using OneImage.Kernels;
namespace OneImage.Layers;

/// <summary>
/// Composites a <see cref="DocumentSnapshot"/> over one destination — a full
/// surface or a single tile — through the stack: pass-through groups flatten
/// into the descendants' group, clipped runs confine to their base, opacity
/// and masks apply, and a cancellation is checked between layers.
/// </summary>
internal sealed class TileJob
{
    private readonly DocumentSnapshot _doc;
    private readonly ImageRect _rect;
    private readonly RenderContext _context;
    private readonly PixelFormat _format;
    /// <summary>
    /// The document's color model in premultiplied 32-bit float. Mix, Shade, EffectTile and the
    /// effect alpha read convert rows into it, so its channel count sizes their scratch buffers.
    /// </summary>
    private readonly PixelFormat _work;
    /// <summary>
    /// A transparent tile in the document's format that isolated groups and masked content draw
    /// over. When every step leaves it untouched, the result is this same reference, so comparing
    /// by reference tells whether anything landed.
    /// </summary>
    private readonly Tile _zero;

    public TileJob(DocumentSnapshot doc, ImageRect rect, RenderContext context)
    {
        _doc = doc;
        _rect = rect;
        _context = context;
        _format = doc.Format;
        // Only the sample type and alpha mode change, so converting rows to and from the work
        // format keeps the document's channels in the same order.
        _work = new PixelFormat(_format.Model, SampleType.F32, AlphaMode.Premultiplied);
        _zero = Tile.Zero(_format);
    }

    /// <summary>Composites the layers, starting from the background.</summary>
    public Tile Run() => Fold(_doc.Layers, _doc.Background.Retain());

    /// <summary>Folds a layer list bottom-to-top over a surface owned on entry.</summary>
    private Tile Fold(LayerState[] layers, Tile back)
    {
        for (int k = 0, run; k < layers.Length; k = run)
        {
            try
            {
                // Cancellation is checked once per layer at this level. The catch releases the
                // back because the caller handed its ownership to Fold and would otherwise never
                // free it.
                _context.CancellationToken.ThrowIfCancellationRequested();
            }
            catch
            {
                back.Release();
                throw;
            }

            LayerState l = layers[k];

            // A non-adjustment layer is the base of the clip layers that follow it, and the loop
            // resumes at run, past the layers the clip run drew.
            run = k + 1;
            // run ends at the first following layer that is not clipped, and run == k + 1 means
            // nothing is clipped to this layer. For example, layers [pixel, clip, clip, pixel] at
            // k = 0 give run = 3. Adjustment layers never start a run, so their run stays k + 1.
            if (l.Kind != LayerKind.Adjustment)
            {
                while (run < layers.Length && layers[run].Clip)
                {
                    run++;
                }
            }

            if (!l.Visible)
            {
                continue;
            }

            // A layer at zero opacity still renders when its effect plan carries opacity, because
            // the effect lanes weight items by the plan's opacity rather than the layer's.
            if (l.Opacity <= 0f && (l.Fx is not { Opacity: > 0 }))
            {
                continue;
            }

            // Effects above an unclipped pixel or fill layer are shaded into its content.
            if (l.Fx is { Above.Length: > 0 } && run == k + 1 &&
                (l.Kind == LayerKind.Pixel || l.Kind == LayerKind.Fill))
            {
                // ApplyStyled consumes the back and draws both effect lanes itself, so the generic
                // below, content and above sequence is skipped for this layer.
                back = ApplyStyled(l, back);
                continue;
            }

            if (l.Fx != null)
            {
                // Effects below are drawn first, so the layer's own paint and the effects above
                // land over them.
                back = ApplyFx(l, l.Fx.Below, back);
            }

            if (l.Opacity > 0f)
            {
                // When clipped layers follow, ApplyClipRun renders the base and its clipped layers
                // as one surface and composites that at the base's opacity.
                back = run == k + 1 ? Apply(l, back) : ApplyClipRun(layers, k, run, back);
            }

            if (l.Fx != null)
            {
                back = ApplyFx(l, l.Fx.Above, back);
            }
        }

        return back;
    }

    /// <summary>Applies one composited layer over the accumulated back.</summary>
    private Tile Apply(LayerState l, Tile back) => l.Kind switch
    {
        LayerKind.Pixel or LayerKind.Fill => ApplyContent(l, back),
        LayerKind.Adjustment => ApplyAdjustment(l, back),
        _ => ApplyGroup(l, back),
    };

    /// <summary>
    /// Composites a content layer's masked pixels over the back, consuming the
    /// back. Its node is reused directly when nothing parameterizes it.
    /// </summary>
    private Tile ApplyContent(LayerState l, Tile back)
    {
        Tile? content = null;
        try
        {
            // A layer whose bounds miss the destination, or whose overlapping grid tiles are all
            // absent, adds nothing, so the back passes through untouched.
            if (!Touches(l))
            {
                return back;
            }

            if (l.Mask != null)
            {
                // MaskedContent bakes the mask into the content's alpha at full opacity. A null
                // result means the mask or the content leaves nothing to draw.
                content = MaskedContent(l);
                if (content == null)
                {
                    return back;
                }
            }
        }
        catch
        {
            // Failures before compositing release the back here, so the back is consumed whether
            // the call succeeds or throws.
            back.Release();
            throw;
        }

        // The masked tile is an owned temporary, blended under the layer's
        // blend mode at its opacity only; otherwise its tiles are reused.
        return content != null
            ? OverHeld(back, content, l.Opacity, l.Blend, AlphaComposition.SrcOver)
            : Over(back, l.Node, l.Bounds.X, l.Bounds.Y, l.Opacity, l.Blend, AlphaComposition.SrcOver);
    }

    /// <summary>
    /// Applies an adjustment layer: the adjustment runs on a detached copy of
    /// the back and the result mixes under the mask and opacity. A blend mode
    /// other than normal first composites the adjusted output over the back
    /// under that mode.
    /// </summary>
    private Tile ApplyAdjustment(LayerState l, Tile back)
    {
        byte[]? coverage = null;
        try
        {
            Tile adjusted;
            try
            {
                if (l.Mask != null)
                {
                    // Only the all-zero flag is used here. An all-full mask keeps its buffer and
                    // still goes through the per-pixel mix.
                    coverage = Coverage(l.Mask, out bool allZero, out _);
                    if (allZero)
                    {
                        return back;
                    }
                }

                // Adjusted reads the back through a held node without consuming it, so the back
                // stays owned here for the mix below.
                adjusted = Adjusted(l.Adjustment, back);
                if (l.Blend != BlendMode.Normal)
                {
                    Tile shaded;
                    try
                    {
                        // The back is retained for this call because Over consumes its back
                        // argument while Mix below still needs the original. The composite runs at
                        // opacity 1 because opacity and mask are applied once, in Mix.
                        shaded = Over(
                            back.Retain(), new HeldTileNode(adjusted, _rect, _format),
                            _rect.X, _rect.Y, 1f, l.Blend, AlphaComposition.SrcOver);
                    }
                    finally
                    {
                        // The adjusted tile is released whether or not the composite succeeds,
                        // since the held node only wrapped it for this call.
                        adjusted.Release();
                    }

                    adjusted = shaded;
                }
            }
            catch
            {
                back.Release();
                throw;
            }

            // Mix consumes both tiles and moves each pixel from the unadjusted back toward the
            // adjusted result by opacity times coverage.
            return Mix(back, adjusted, coverage, l.Opacity);
        }
        finally
        {
            // The coverage buffer is returned on every exit, including the all-zero early return.
            if (coverage != null)
            {
                Pools<byte>.Pool.Return(coverage);
            }
        }
    }

    /// <summary>Applies a group: a pass-through fold mixes under its mask and opacity, an isolated one composites over the back.</summary>
    private Tile ApplyGroup(LayerState l, Tile back)
    {
        if (l.Children.Length == 0)
        {
            return back;
        }

        byte[]? coverage = null;
        try
        {
            Tile? isolated = null;
            Tile? content = null;
            try
            {
                if (l.Mask != null)
                {
                    coverage = Coverage(l.Mask, out bool allZero, out bool allFull);
                    if (allZero)
                    {
                        return back;
                    }

                    // A fully revealing mask changes nothing in a mix or an alpha scale. Its
                    // buffer is returned now, and the null coverage lets IsolatedGroup skip Scale
                    // and lets Mix take its shortcut at opacity 1.
                    if (allFull)
                    {
                        Pools<byte>.Pool.Return(coverage);
                        coverage = null;
                    }
                }

                if (l.PassThrough)
                {
                    // Pass-through: the children fold over the surface and the
                    // mask/opacity mix against the parent's incoming back.
                    content = Fold(l.Children, back.Retain());
                    // Fold returns its input reference when every child was skipped. The extra
                    // reference taken for Fold is dropped, and the back returns as it came in.
                    if (ReferenceEquals(content, back))
                    {
                        content.Release();
                        return back;
                    }
                }
                else
                {
                    // The mask coverage is baked into the isolated group's alpha here, so the
                    // later composite needs only the group's opacity and blend mode.
                    isolated = IsolatedGroup(l, coverage);
                    if (isolated == null)
                    {
                        return back;
                    }
                }
            }
            catch
            {
                back.Release();
                throw;
            }

            // The pass-through result already contains the back, so it is mixed with the back
            // rather than composited over it, and the group's blend mode takes no part. The
            // isolated result is a separate source composited under the group's blend.
            return content != null
                ? Mix(back, content, coverage, l.Opacity)
                : OverHeld(back, isolated!, l.Opacity, l.Blend, AlphaComposition.SrcOver);
        }
        finally
        {
            if (coverage != null)
            {
                Pools<byte>.Pool.Return(coverage);
            }
        }
    }

    /// <summary>
    /// Applies a base and the layers keyed to it: each clipped layer confines
    /// its paint to the coverage accumulated so far, then the base's opacity
    /// and blend mode — applied once, here — composite the run over the back.
    /// The accumulated surface is an owned temporary.
    /// </summary>
    private Tile ApplyClipRun(LayerState[] layers, int first, int end, Tile back)
    {
        LayerState b = layers[first];
        Tile? surface = null;
        try
        {
            // The base is rendered at full opacity with its mask baked in, and its own opacity and
            // blend are applied once in the final composite.
            surface = BaseContent(b);
            if (surface == null)
            {
                return back;
            }

            for (int j = first + 1; j < end; j++)
            {
                // surface is cleared before each call, so the catch below never releases a tile
                // that has already been handed to DrawClipped.
                Tile drawn = surface;
                surface = null;
                surface = DrawClipped(layers[j], drawn);
            }
        }
        catch
        {
            surface?.Release();
            back.Release();
            throw;
        }

        // The sourced surface is an owned temporary, blended under the base's
        // blend mode at its opacity only, never soft-masked by the back.
        return OverHeld(back, surface, b.Opacity, b.Blend, AlphaComposition.SrcOver);
    }

    /// <summary>Composites one clipped layer's paint confined to the surface's coverage.</summary>
    private Tile DrawClipped(LayerState c, Tile surface)
    {
        // The reachable post-skip states: paintable content (with or without
        // ordinary opacity) or a group passing through to its children.
        if (!c.Visible || (c.Opacity <= 0f && !(c.Fx is { Opacity: > 0 })))
        {
            return surface;
        }

        switch (c.Kind)
        {
            case LayerKind.Pixel:
            case LayerKind.Fill:
                if (c.Fx != null)
                {
                    // Clipped layers composite with SrcAtop, which draws only where the surface
                    // already has alpha and leaves the surface's alpha as it was, so no paint
                    // spreads outside the base.
                    surface = ApplyFx(c, c.Fx.Below, surface, AlphaComposition.SrcAtop);
                }

                if (c.Opacity > 0f)
                {
                    surface = DrawClippedContent(c, surface);
                }

                return c.Fx == null ? surface : ApplyFx(c, c.Fx.Above, surface, AlphaComposition.SrcAtop);

            case LayerKind.Group:
                if (c.Children.Length == 0)
                {
                    return surface;
                }

                // An isolated group is clipped as one source (its alpha
                // confined by the surface); a pass-through group passes the
                // surface through to its children, each clipped in turn.
                return c.PassThrough
                    ? DrawClippedChildren(c, surface)
                    : DrawClippedIsolated(c, surface);

            default:
                // An adjustment applies to the surface through its own
                // coverage and opacity mix.
                return ApplyAdjustment(c, surface);
        }
    }

    /// <summary>Composites a clipped pixel layer's masked pixels over the surface, confined to it.</summary>
    private Tile DrawClippedContent(LayerState c, Tile surface)
    {
        Tile? content;
        try
        {
            if (!Touches(c))
            {
                return surface;
            }

            content = c.Mask == null ? null : MaskedContent(c);
            // A mask with a null MaskedContent means nothing survives the mask. Without a mask,
            // content stays null and Over composites the layer's node directly.
            if (c.Mask != null && content == null)
            {
                return surface;
            }
        }
        catch
        {
            surface.Release();
            throw;
        }

        return content != null
            ? OverHeld(surface, content, c.Opacity, c.Blend, AlphaComposition.SrcAtop)
            : Over(surface, c.Node, c.Bounds.X, c.Bounds.Y, c.Opacity, c.Blend, AlphaComposition.SrcAtop);
    }

    /// <summary>Clips an isolated group — or a clipped group, which behaves as one: the flattened group is a source confined by the surface's alpha.</summary>
    private Tile DrawClippedIsolated(LayerState c, Tile surface)
    {
        byte[]? coverage = null;
        Tile? group;
        try
        {
            // No uniform flag is checked here: an all-zero mask still goes through Scale, which
            // sets the flattened group's alpha to zero.
            coverage = c.Mask != null ? Coverage(c.Mask, out _, out _) : null;
            group = IsolatedGroup(c, coverage);
        }
        catch
        {
            surface.Release();
            throw;
        }
        finally
        {
            // The buffer is returned even when IsolatedGroup fails, since Scale has finished
            // reading it by then.
            if (coverage != null)
            {
                Pools<byte>.Pool.Return(coverage);
            }
        }

        return group != null
            ? OverHeld(surface, group, c.Opacity, c.Blend, AlphaComposition.SrcAtop)
            : surface;
    }

    /// <summary>
    /// Clips a pass-through group: each descendant is confined through the
    /// surface at every point, and the group's mask and opacity mix the folded
    /// surface against the incoming surface as the coverage window. Each
    /// clipped layer sees the group's surface — not the stack below — so
    /// normal groups never escape a clipping parent, at any opacity.
    /// </summary>
    private Tile DrawClippedChildren(LayerState g, Tile surface)
    {
        byte[]? coverage = null;
        Tile? back = null;
        try
        {
            if (g.Mask != null)
            {
                coverage = Coverage(g.Mask, out bool allZero, out bool allFull);
                // Both flags are already computed, and in either case the buffer is no longer
                // needed: an all-full mask changes nothing in the mix.
                if (allZero | allFull)
                {
                    // An all-off mask drops the group; an all-on mask is
                    // transparent and contributes nothing of its own.
                    Pools<byte>.Pool.Return(coverage!);
                    coverage = null;
                    if (allZero)
                    {
                        return surface;
                    }
                }
            }

            // The incoming surface is kept only when a mix will need it. At opacity 1 with no
            // partial mask, the folded surface replaces it outright, which matches Mix's own
            // shortcut.
            if (g.Opacity < 1f || coverage != null)
            {
                back = surface.Retain();
            }
        }
        catch
        {
            surface.Release();
            throw;
        }

        Tile folded = surface;
        try
        {
            foreach (LayerState child in g.Children)
            {
                // Each child goes through DrawClipped on the running surface, so every descendant
                // stays confined to the alpha this group received.
                Tile drawn = folded;
                folded = null!;
                folded = DrawClipped(child, drawn);
            }

            if (back == null)
            {
                return folded;
            }

            // Here back and folded are two references to one tile, and dropping one leaves the
            // single reference the caller expects.
            if (ReferenceEquals(folded, back))
            {
                // Everything skipped: the surface passes through unchanged.
                folded.Release();
                return back;
            }

            // Both tiles move into locals and their variables are cleared before Mix, so the catch
            // cannot release back a second time after Mix has released it on failure.
            Tile target = folded;
            folded = null!;
            Tile incoming = back;
            back = null;
            return Mix(incoming, target, coverage, g.Opacity);
        }
        catch
        {
            back?.Release();
            throw;
        }
        finally
        {
            if (coverage != null)
            {
                Pools<byte>.Pool.Return(coverage);
            }
        }
    }

    /// <summary>The content a clipped layer confines over its accumulated base; null when nothing is drawn.</summary>
    private Tile? BaseContent(LayerState b)
    {
        if (b.Kind == LayerKind.Group)
        {
            if (b.Children.Length == 0)
            {
                return null;
            }

            byte[]? coverage = null;
            try
            {
                if (b.Mask != null)
                {
                    coverage = Coverage(b.Mask, out bool allZero, out _);
                    if (allZero)
                    {
                        return null;
                    }
                }

                // The flattened group comes back at full opacity with its mask baked into alpha,
                // or null when none of its children drew anything.
                return IsolatedGroup(b, coverage);
            }
            finally
            {
                if (coverage != null)
                {
                    Pools<byte>.Pool.Return(coverage);
                }
            }
        }

        // An adjustment has no pixels of its own to serve as a base, so it yields nothing, as does
        // a layer that does not reach this destination.
        if (b.Kind == LayerKind.Adjustment || !Touches(b))
        {
            return null;
        }

        return MaskedContent(b);
    }

    /// <summary>A group flattened in its own compositing space, its alpha scaled by the mask.</summary>
    private Tile? IsolatedGroup(LayerState g, byte[]? coverage)
    {
        // The children fold over a transparent tile instead of the back, so their blend modes see
        // only each other and the group gets its own compositing space.
        Tile group = Fold(g.Children, _zero.Retain());
        if (ReferenceEquals(group, _zero))
        {
            group.Release();
            return null;
        }

        // Scale consumes the flattened tile and returns a new one.
        return coverage != null ? Scale(group, coverage) : group;
    }

    /// <summary>A content layer's pixels with its mask applied as an alpha factor; null when the mask hides everything.</summary>
    private Tile? MaskedContent(LayerState l)
    {
        byte[]? coverage = null;
        try
        {
            // Drawing the node at opacity 1 with normal blend over transparency places the layer's
            // pixels in destination coordinates. Opacity and blend mode are applied later, when
            // the caller composites the result.
            Tile scratch = Over(_zero.Retain(), l.Node, l.Bounds.X, l.Bounds.Y, 1f, BlendMode.Normal, AlphaComposition.SrcOver);
            try
            {
                if (ReferenceEquals(scratch, _zero))
                {
                    scratch.Release();
                    return null;
                }

                if (l.Mask == null)
                {
                    return scratch;
                }

                coverage = Coverage(l.Mask, out bool allZero, out bool allFull);
                if (allZero)
                {
                    scratch.Release();
                    return null;
                }

                // An all-full mask leaves alpha unchanged, so Scale is skipped. The finally still
                // returns the buffer.
                if (allFull)
                {
                    return scratch;
                }
            }
            catch
            {
                // Scale releases scratch itself, so only failures before it are caught here.
                scratch.Release();
                throw;
            }

            return Scale(scratch, coverage);
        }
        finally
        {
            if (coverage != null)
            {
                Pools<byte>.Pool.Return(coverage);
            }
        }
    }

    /// <summary>
    /// Whether a layer's bounds reach this destination with stored content.
    /// Net-new regions — e.g. a fresh tile of a not-yet-tiled resized layer —
    /// read transparent, so a group of nothing but such layers composites to
    /// the background alone instead of an opaque backing tile.
    /// </summary>
    private bool Touches(LayerState l)
    {
        ImageRect r = l.Bounds.Intersect(_rect);
        if (r.IsEmpty)
        {
            return false;
        }

        TileGrid? grid = l.Grid;
        // Without a tile grid, or with a backing, overlap alone decides.
        if (grid == null || grid.Backing != null)
        {
            return true;
        }

        // Tile indices come from offsets relative to the layer's origin, divided by 128 through a
        // right shift by 7. For example, Bounds.X = 100 and a destination spanning x 256 to 383
        // give tx0 = 156 >> 7 = 1 and tx1 = 283 >> 7 = 2.
        int tx0 = (r.X - l.Bounds.X) >> 7;
        int tx1 = (r.Right - 1 - l.Bounds.X) >> 7;
        int ty0 = (r.Y - l.Bounds.Y) >> 7;
        int ty1 = (r.Bottom - 1 - l.Bounds.Y) >> 7;
        for (int ty = ty0; ty <= ty1; ty++)
        {
            for (int tx = tx0; tx <= tx1; tx++)
            {
                // Grid tiles are stored row by row. Any non-null tile in the covered index range
                // counts as stored content.
                if (grid.Tiles[ty * grid.TilesX + tx] != null)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Composites an overlay node over a back tile, consuming the back tile.
    /// The back tile is claimed for in-place mutation when this worker owns it.
    /// </summary>
    private Tile Over(Tile back, Node overlay, int x, int y, float opacity, BlendMode blend, AlphaComposition composition)
    {
        if (_doc.Linear)
        {
            // Linear documents blend through the linearized image compositor.
            return OverLinear(back, overlay, x, y, opacity, blend, composition);
        }

        // The overlay position becomes relative to the destination's origin, and Exclusive tells
        // the compositor whether it may write into the back in place.
        Tile result = TileCompositor.Over(
            back, _rect.Width, _rect.Height, _format, overlay,
            x - _rect.X, y - _rect.Y, opacity, blend, composition,
            Exclusive(back), _context, _doc.Arithmetic);
        return Claim(result, back);
    }

    /// <summary>Composites a tile overlay, releasing the overlay after the call.</summary>
    private Tile OverHeld(Tile back, Tile overlay, float opacity, BlendMode blend, AlphaComposition composition)
    {
        try
        {
            if (_doc.Linear)
            {
                return OverLinear(back, new HeldTileNode(overlay, _rect, _format), _rect.X, _rect.Y, opacity, blend, composition);
            }

            // Both tiles already share the destination's layout, so no offset is passed for the
            // overlay.
            Tile result = TileCompositor.OverTile(
                back, _rect.Width, _rect.Height, _format, overlay, _format,
                opacity, blend, composition, Exclusive(back), _doc.Arithmetic);
            return Claim(result, back);
        }
        finally
        {
            // The overlay is released on every exit, so callers hand it over and must not release
            // it again.
            overlay.Release();
        }
    }

    /// <summary>
    /// In-place writing is offered only for a tile this job stamped through Claim that nothing else
    /// references. Tiles still held by the snapshot, or retained as a second reference, are not
    /// offered for writing.
    /// </summary>
    private bool Exclusive(Tile tile) => ReferenceEquals(tile.Owner, this) && tile.RefCount == 1;

    /// <summary>
    /// A result distinct from the input is a new tile, so it is stamped as owned by this job and a
    /// later step may write into it. An input passed through keeps its original owner.
    /// </summary>
    private Tile Claim(Tile result, Tile input)
    {
        if (!ReferenceEquals(result, input))
        {
            result.Owner = this;
        }

        return result;
    }

    /// <summary>The linearized path: the back tile rides as an image source, inheriting the document's metadata.</summary>
    private Tile OverLinear(Tile back, Node overlay, int x, int y, float opacity, BlendMode blend, AlphaComposition composition)
    {
        try
        {
            // Both sides carry the document's metadata, so the image compositor applies the same
            // settings to each.
            Image bottom = Image.FromNode(new HeldTileNode(back, _rect, _format)).WithMetadata(_doc.Metadata);
            Image top = Image.FromNode(overlay).WithMetadata(_doc.Metadata);
            Image result = bottom.Composite(top, x - _rect.X, y - _rect.Y, opacity, true, blend, composition);
            // The composite covers only the destination, so its single tile at (0, 0) is the
            // result.
            Tile tile = result.Root.GetTile(0, 0, _context);
            // The back is released only after the result tile exists, because the held node reads
            // from it.
            back.Release();
            return tile;
        }
        catch
        {
            back.Release();
            throw;
        }
    }

    /// <summary>Runs an adjustment over the back tile; the result is tile-aligned.</summary>
    private Tile Adjusted(Adjustment adjustment, Tile back)
    {
        // The back is wrapped, not consumed, so ApplyAdjustment keeps ownership of it.
        Image input = Image.FromNode(new HeldTileNode(back, _rect, _format)).WithMetadata(_doc.Metadata);
        Image output = adjustment.Apply(input);
        // The output is mixed pixel by pixel against the back in the same layout, so any change in
        // size or format is rejected.
        if (output.Width != _rect.Width || output.Height != _rect.Height || output.Format != _format)
        {
            throw new ImageOperationException(
                $"The adjustment '{adjustment.Name}' changed the size or format of its input; adjustments must be point operations.");
        }

        return output.Root.GetTile(0, 0, _context);
    }

    /// <summary>Evaluates a mask's effective coverage over this destination into a pooled buffer.</summary>
    private byte[] Coverage(MaskState mask, out bool allZero, out bool allFull)
        => Coverage(mask, _rect, out allZero, out allFull);

    /// <summary>
    /// Evaluates a mask's effective coverage over an arbitrary region — a tile
    /// destination or the document-wide region an effect source renders over:
    /// the mask area's pixels where both overlap, the outside value
    /// elsewhere. Uniform flags report wholesale hiding or revealing. Callers
    /// return the buffer to its pool.
    /// </summary>
    private byte[] Coverage(MaskState mask, ImageRect rect, out bool allZero, out bool allFull)
    {
        int n = rect.Width * rect.Height;
        // Only the first n bytes are filled and scanned, so a longer rented array does no harm.
        byte[] cov = Pools<byte>.Pool.Rent(n);
        try
        {
            System.Span<byte> s = cov.AsSpan(0, n);
            // Pixels outside the mask's area take the mask's outside value.
            s.Fill(mask.Outside);
            ImageRect r = mask.Area.Intersect(rect);
            if (!r.IsEmpty)
            {
                byte[] tmp = Pools<byte>.Pool.Rent(r.Width * r.Height);
                try
                {
                    Render.ReadRegion(mask.Node, new ImageRect(r.X - mask.Area.X, r.Y - mask.Area.Y, r.Width, r.Height),
                        tmp, r.Width, PixelFormat.Gray8, _context);
                    for (int y = 0; y < r.Height; y++)
                    {
                        // Each mask row lands at its destination offset. For example, with rect at
                        // (0, 0) and width 128, and the mask area starting at x = 64 and y = 0,
                        // row y is copied to index y × 128 + 64.
                        tmp.AsSpan(y * r.Width, r.Width).CopyTo(cov.AsSpan((r.Y - rect.Y + y) * rect.Width + (r.X - rect.X), r.Width));
                    }
                }
                finally
                {
                    Pools<byte>.Pool.Return(tmp);
                }
            }

            // The minimum and maximum over the buffer give the flags: all zero when the maximum is
            // 0, all full when the minimum is 255.
            byte lo = 255, hi = 0;
            s = cov.AsSpan(0, n);
            for (int i = 0; i < s.Length; i++)
            {
                byte v = s[i];
                lo = Math.Min(lo, v);
                hi = Math.Max(hi, v);
            }

            allZero = hi == 0;
            allFull = lo == 255;
            return cov;
        }
        catch
        {
            // On failure the buffer goes back to the pool, since the caller never receives it.
            Pools<byte>.Pool.Return(cov);
            throw;
        }
    }

    /// <summary>Scales an owned tile's alpha channel by an 8-bit coverage map, returning a new tile.</summary>
    private Tile Scale(Tile tile, byte[] coverage)
    {
        Tile? result = null;
        try
        {
            result = Tile.Rent(tile.Length, false);
            int width = _rect.Width;
            int bpp = _format.BytesPerPixel;
            int bps = _format.BytesPerSample;
            // The alpha sample is the last channel of each pixel.
            int alphaOffset = (_format.ChannelCount - 1) * bps;
            // Tile rows keep a fixed stride of 128 pixels regardless of the destination width, so
            // only the first width pixels of each row are copied and scaled.
            int stride = 128 * bpp;
            ReadOnlySpan<byte> src = tile.Span;
            Span<byte> dst = result.Span;
            for (int y = 0; y < _rect.Height; y++)
            {
                src.Slice(y * stride, width * bpp).CopyTo(dst.Slice(y * stride, width * bpp));
                Span<byte> row = dst.Slice(y * stride, width * bpp);
                ReadOnlySpan<byte> cov = coverage.AsSpan(y * width, width);
                for (int x = 0; x < width; x++)
                {
                    int at = x * bpp + alphaOffset;
                    int c = cov[x];
                    if (c == 255)
                    {
                        continue;
                    }

                    switch (_format.Sample)
                    {
                        case SampleType.U8:
                            // Integer scaling rounds to nearest. For example, alpha 200 with
                            // coverage 128 gives (25600 + 127) / 255 = 100.
                            row[at] = (byte)((row[at] * c + 127) / 255);
                            break;
                        case SampleType.U16:
                        {
                            int v = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(at, 2));
                            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(row.Slice(at, 2), (ushort)((v * c + 127) / 255));
                            break;
                        }
                        default:
                        {
                            float v = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(row.Slice(at, 4));
                            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(row.Slice(at, 4), v * (c / 255f));
                            break;
                        }
                    }
                }
            }

            // The input tile is consumed, and the caller receives the new tile in its place.
            tile.Release();
            return result;
        }
        catch
        {
            result?.Release();
            tile.Release();
            throw;
        }
    }

    /// <summary>
    /// Mixes a composited target over the back through an optional coverage map and a
    /// group opacity, consuming both. The result is an owned temporary, so downstream
    /// mutation never reaches back into the live document.
    /// </summary>
    private Tile Mix(Tile back, Tile target, byte[]? coverage, float opacity)
    {
        Tile? result = null;
        float[]? a = null;
        float[]? b = null;
        try
        {
            // Full opacity with no mask means the target replaces the back, so the back is dropped
            // and no pixel work is done.
            if (opacity >= 1f && coverage == null)
            {
                back.Release();
                return target;
            }

            int width = _rect.Width;
            int bpp = _format.BytesPerPixel;
            int channels = _work.ChannelCount;
            int stride = 128 * bpp;
            a = Pools<float>.Pool.Rent(width * channels);
            b = Pools<float>.Pool.Rent(width * channels);

            // Copying the whole back first fills the bytes beyond the width in each 128-pixel row,
            // which the loop below never writes.
            result = Tile.Rent(back.Length, false);
            back.Span.CopyTo(result.Span);
            ReadOnlySpan<byte> srcBack = back.Span;
            ReadOnlySpan<byte> srcTarget = target.Span;
            Span<byte> dst = result.Span;

            for (int y = 0; y < _rect.Height; y++)
            {
                // Both rows convert to premultiplied float, so color and alpha interpolate
                // together.
                ConvertKernel.ConvertRow(srcBack.Slice(y * stride, width * bpp), _format, SpanCast.AsBytes<float>(a.AsSpan(0, width * channels)), _work, width);
                ConvertKernel.ConvertRow(srcTarget.Slice(y * stride, width * bpp), _format, SpanCast.AsBytes<float>(b.AsSpan(0, width * channels)), _work, width);

                // mix factor per pixel: opacity x coverage
                for (int x = 0; x < width; x++)
                {
                    // For example, opacity 0.5 and coverage 128 give f = 0.5 × 128 / 255 ≈ 0.251,
                    // and a back sample of 0.2 against a target sample of 0.8 becomes 0.2 + 0.251
                    // × 0.6 ≈ 0.351.
                    float f = opacity * (coverage == null ? 1f : coverage[y * width + x] / 255f);
                    for (int c = 0; c < channels; c++)
                    {
                        int i = x * channels + c;
                        a[i] += f * (b[i] - a[i]);
                    }
                }

                ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(a.AsSpan(0, width * channels)), _work, dst.Slice(y * stride, width * bpp), _format, width);
            }

            // Both inputs are consumed, and the result is a new tile.
            back.Release();
            target.Release();
            return result;
        }
        catch
        {
            result?.Release();
            back.Release();
            target.Release();
            throw;
        }
        finally
        {
            if (a != null) { Pools<float>.Pool.Return(a); }
            if (b != null) { Pools<float>.Pool.Return(b); }
        }
    }

    /// <summary>
    /// A styled content layer: the effects below composite over the back, the
    /// masked content is shaded by the effects above, and the result composites
    /// over the back at the effects' opacity under the layer's blend mode.
    /// </summary>
    private Tile ApplyStyled(LayerState l, Tile back)
    {
        FxPlan plan = l.Fx!;
        // The lower effects are drawn over the back first, and their output becomes the back that
        // the styled content lands on.
        back = ApplyFx(l, plan.Below, back);
        Tile styled;
        try
        {
            if (!Touches(l))
            {
                return back;
            }

            Tile? content = MaskedContent(l);
            if (content == null)
            {
                return back;
            }

            // Shade consumes the content tile and returns a new styled tile, which OverHeld
            // releases after compositing.
            styled = Shade(l, plan, content);
        }
        catch
        {
            back.Release();
            throw;
        }

        return OverHeld(back, styled, plan.Opacity, l.Blend, AlphaComposition.SrcOver);
    }

    /// <summary>
    /// The styling lane: the content, scaled by the fill opacity, is shaded by
    /// each effect above it in the work format, producing a styled tile in the
    /// document's format. The content tile is consumed.
    /// </summary>
    private Tile Shade(LayerState l, FxPlan plan, Tile content)
    {
        int width = _rect.Width;
        int height = _rect.Height;
        int channels = _work.ChannelCount;
        int color = channels - 1;
        int bpp = _format.BytesPerPixel;
        int stride = 128 * bpp;
        float fill = plan.FillOpacity;
        // interior holds the whole destination in the work format, and every effect above blends
        // into it row by row.
        float[] interior = Pools<float>.Pool.Rent(width * height * channels);
        float[] cov = Pools<float>.Pool.Rent(width * height);
        float[] source = Pools<float>.Pool.Rent(width * height);
        float[] px = Pools<float>.Pool.Rent(width * channels);
        float[]? alphaTex = null;
        Tile? result = null;
        try
        {
            ReadOnlySpan<byte> src = content.Span;
            for (int y = 0; y < height; y++)
            {
                Span<float> row = interior.AsSpan(y * width * channels, width * channels);
                ConvertKernel.ConvertRow(src.Slice(y * stride, width * bpp), _format, SpanCast.AsBytes<float>(row), _work, width);
                // Fill opacity scales every premultiplied channel, fading the content's color and
                // alpha together before any effect is applied.
                if (fill != 1f)
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] *= fill;
                    }
                }
            }

            FxSource fxSource = new(this, l);
            // source receives the layer's own alpha per pixel, which is the q used in the ratio
            // factors below.
            fxSource.ReadAlpha(_rect, source);

            // A fully filled layer shaped by its own alpha confines each
            // effect to its source by ratio and composites it atop; otherwise
            // the effect's coverage applies directly.
            bool splatLane = fill >= 1f && l.Kind != LayerKind.Fill && !plan.ShapeFromMask;
            foreach (FxItem item in plan.Above)
            {
                // Cancellation is checked before each effect, since each one renders over the
                // whole destination.
                _context.CancellationToken.ThrowIfCancellationRequested();
                float op = item.Opacity;
                if (op <= 0)
                {
                    continue;
                }

                if (!EffectRenderer.Render(item, fxSource, _rect, cov))
                {
                    continue;
                }

                // The texture buffer holds four floats per pixel and is rented once, on the first
                // effect that renders.
                alphaTex ??= Pools<float>.Pool.Rent(width * height * 4);
                bool textured = EffectRenderer.Paint(item, fxSource, _rect, cov, alphaTex);
                Rgba32 col = item.Color;
                float cr = col.R / 255f;
                float cg = col.G / 255f;
                float cb = col.B / 255f;
                bool recolor = item.Interior == FxInterior.Recolor;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        float effectCov = cov[y * width + x];
                        float q = source[y * width + x];
                        float factor;
                        if (recolor)
                        {
                            // With effectCov 0.9, q 0.6 and op 0.5, recolor gives min(1, 1.5) ×
                            // 0.5 = 0.5, while the splat lane gives min(1, 0.45 / 0.6) = 0.75. A
                            // pixel with no source alpha gets no effect in either lane.
                            factor = q > 0 ? Math.Min(1f, effectCov / q) * op : 0f;
                        }
                        else if (splatLane)
                        {
                            factor = q > 0 ? Math.Min(1f, effectCov * op / q) : 0f;
                        }
                        else
                        {
                            // Outside both ratio lanes, coverage times opacity is used directly as
                            // the effect's alpha and is composited SrcOver.
                            factor = effectCov * op;
                        }
                        float factorR = cr;
                        float factorG = cg;
                        float factorB = cb;
                        // A textured effect supplies its own color per pixel, and its texture
                        // alpha multiplies the factor.
                        if (textured)
                        {
                            int o = (y * width + x) * 4;
                            factorR = alphaTex[o];
                            factorG = alphaTex[o + 1];
                            factorB = alphaTex[o + 2];
                            factor *= alphaTex[o + 3];
                        }

                        int t = x * channels;
                        // color == 3 means four channels with color first. Otherwise the single
                        // gray sample takes the Rec. 709 luminance of the color.
                        if (color == 3)
                        {
                            px[t] = factorR * factor;
                            px[t + 1] = factorG * factor;
                            px[t + 2] = factorB * factor;
                        }
                        else
                        {
                            px[t] = (0.2126f * factorR + 0.7152f * factorG + 0.0722f * factorB) * factor;
                        }

                        // Alpha goes in the last channel, and the color above is already
                        // multiplied by it, matching the premultiplied work format.
                        px[t + color] = factor;
                    }

                    Span<float> into = interior.AsSpan(y * width * channels, width * channels);
                    // The row blends in place, with interior as both destination and output. The
                    // effect's strength is already in px, so the call's opacity is 1.
                    BlendKernel.Row(item.Blend, into, px.AsSpan(0, width * channels), into, color, 1f, recolor || splatLane ? AlphaComposition.SrcAtop : AlphaComposition.SrcOver);
                }
            }

            result = Tile.Rent(Tile.ByteSize(_format), true);
            Span<byte> dst = result.Span;
            for (int y = 0; y < height; y++)
            {
                ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(interior.AsSpan(y * width * channels, width * channels)), _work, dst.Slice(y * stride, width * bpp), _format, width);
            }

            return result;
        }
        catch
        {
            result?.Release();
            throw;
        }
        finally
        {
            // The content tile is released on every exit, so the caller must not use it after this
            // call.
            content.Release();
            Pools<float>.Pool.Return(interior);
            Pools<float>.Pool.Return(cov);
            Pools<float>.Pool.Return(source);
            Pools<float>.Pool.Return(px);
            if (alphaTex != null)
            {
                Pools<float>.Pool.Return(alphaTex);
            }
        }
    }

    /// <summary>
    /// One styling lane: renders the items' shadows and glows, producing the
    /// styled surface over the back. The back tile is consumed.
    /// </summary>
    private Tile ApplyFx(LayerState l, FxItem[] items, Tile back, AlphaComposition composition = AlphaComposition.SrcOver)
    {
        if (items.Length == 0)
        {
            return back;
        }

        FxPlan plan = l.Fx!;
        // Effects can reach past the layer's bounds by the plan's reach, so the widened box, not
        // the bounds, decides whether anything can land here.
        if (l.Node == null || Layer.Widen(l.Bounds, plan.Reach) is { } box && box.Intersect(_rect) is { IsEmpty: true })
        {
            return back;
        }

        FxSource fxSource = new(this, l);
        int width = _rect.Width;
        int height = _rect.Height;
        float[]? factor = Pools<float>.Pool.Rent(width * height);
        float[]? alphaTex = null;
        try
        {
            foreach (FxItem item in items)
            {
                // For example, item opacity 0.8 and plan opacity 0.5 give op 0.4, and a recolor
                // item with fill opacity 0.5 drops further to 0.2.
                float op = item.Opacity * plan.Opacity * (item.Interior == FxInterior.Recolor ? plan.FillOpacity : 1f);
                if (op <= 0)
                {
                    continue;
                }

                Tile drawn;
                try
                {
                    _context.CancellationToken.ThrowIfCancellationRequested();
                    // Render writes the item's coverage over the destination into factor, and an
                    // item that reports nothing drawn is skipped.
                    if (!EffectRenderer.Render(item, fxSource, _rect, factor))
                    {
                        continue;
                    }

                    alphaTex ??= Pools<float>.Pool.Rent(width * height * 4);
                    bool textured = EffectRenderer.Paint(item, fxSource, _rect, factor, alphaTex);
                    drawn = EffectTile(item.Color, factor, textured ? alphaTex : null);
                }
                catch
                {
                    // Failures before compositing release the back here, keeping the rule that the
                    // back is consumed either way.
                    back.Release();
                    throw;
                }

                // Items composite in order, so later items land over earlier ones. OverHeld
                // releases each drawn tile.
                back = OverHeld(back, drawn, op, item.Blend, composition);
            }
        }
        finally
        {
            // The buffers are returned on every exit, including when cancellation throws.
            Pools<float>.Pool.Return(factor);
            if (alphaTex != null)
            {
                Pools<float>.Pool.Return(alphaTex);
            }
        }

        return back;
    }

    /// <summary>
    /// Expands an alpha coverage over this destination into an owned premultiplied tile
    /// tinted with a straight-alpha effect color — a pre-shade field for a later stage,
    /// or the effect drawn over the stack on its own.
    /// </summary>
    private Tile EffectTile(Rgba32 color, float[] cov, float[]? paint = null)
    {
        int width = _rect.Width;
        int bpp = _format.BytesPerPixel;
        int channels = _work.ChannelCount;
        int stride = 128 * bpp;
        float[] px = Pools<float>.Pool.Rent(width * channels);
        Tile? tile = null;
        try
        {
            tile = Tile.Rent(Tile.ByteSize(_format), true);
            float cr = color.R / 255f;
            float cg = color.G / 255f;
            float cb = color.B / 255f;
            // Rec. 709 luminance of the effect color, used when the format has a single color
            // channel.
            float lum = 0.2126f * cr + 0.7152f * cg + 0.0722f * cb;
            Span<byte> dst = tile.Span;
            for (int y = 0; y < _rect.Height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float a = cov[y * width + x];
                    float r = cr;
                    float g = cg;
                    float b = cb;
                    float tr = lum;
                    if (paint != null)
                    {
                        int o = (y * width + x) * 4;
                        r = paint[o];
                        g = paint[o + 1];
                        b = paint[o + 2];
                        tr = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                        a *= paint[o + 3];
                    }

                    int t = x * channels;
                    // For example, color (255, 128, 0) at coverage 0.5 gives premultiplied r 0.5,
                    // g ≈ 0.251, b 0 and alpha 0.5.
                    if (channels == 4)
                    {
                        px[t] = r * a;
                        px[t + 1] = g * a;
                        px[t + 2] = b * a;
                        px[t + 3] = a;
                    }
                    else
                    {
                        // Any other channel count is written as gray followed by alpha.
                        px[t] = tr * a;
                        px[t + 1] = a;
                    }
                }

                ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(px.AsSpan(0, width * channels)), _work, dst.Slice(y * stride, width * bpp), _format, width);
            }

            return tile;
        }
        catch
        {
            tile?.Release();
            throw;
        }
        finally
        {
            Pools<float>.Pool.Return(px);
        }
    }

    /// <summary>The effect source: one layer's composited coverage, window or document.</summary>
    private sealed class FxSource : IFxSource
    {
        private readonly TileJob _job;
        private readonly LayerState _layer;

        public FxSource(TileJob job, LayerState layer)
        {
            _job = job;
            _layer = layer;
        }

        /// <summary>
        /// The alignment box from the effect plan when present, otherwise the layer's bounds.
        /// </summary>
        public ImageRect Box => _layer.Fx?.AlignBox ?? _layer.Bounds;

        public ImageRect Document => new(0, 0, _job._doc.Width, _job._doc.Height);

        public void ReadAlpha(ImageRect region, float[] dest)
        {
            int n = region.Width * region.Height;
            // Clearing first leaves zero alpha wherever the layer does not reach or its mask hides
            // everything.
            Array.Clear(dest, 0, n);

            // For layers other than fill layers, the effect plan is dereferenced without a check.
            // Both callers build an FxSource only for a layer that has a plan.
            if (_layer.Kind == LayerKind.Fill || (_layer.Fx!.ShapeFromMask && _layer.Mask != null))
            {
                // The shape is the whole plane, or the mask's coverage when
                // there is a mask.
                if (_layer.Mask == null)
                {
                    // Only a fill layer arrives here without a mask, because the mask-shaped
                    // branch requires one. Its shape covers the whole region.
                    Array.Fill(dest, 1f, 0, n);
                    return;
                }

                // Coverage is read over the requested region rather than the job's destination, so
                // the source can serve document-wide reads.
                byte[] cov = _job.Coverage(_layer.Mask, region, out _, out _);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        dest[i] = cov[i] / 255f;
                    }
                }
                finally
                {
                    Pools<byte>.Pool.Return(cov);
                }

                return;
            }

            ImageRect r = region.Intersect(_layer.Bounds);
            if (r.IsEmpty || _layer.Node == null)
            {
                return;
            }

            int channels = _job._work.ChannelCount;
            int rw = r.Width * r.Height;
            // Each sample takes four bytes because the work format uses 32-bit floats.
            byte[] raw = Pools<byte>.Pool.Rent(rw * channels * 4);
            float[] rgba = Pools<float>.Pool.Rent(rw * channels);
            byte[]? cov2 = null;
            try
            {
                // The layer's node read at the job's work format, its alpha
                // scaled by the mask.
                Render.ReadRegion(
                    _layer.Node,
                    new ImageRect(r.X - _layer.Bounds.X, r.Y - _layer.Bounds.Y, r.Width, r.Height),
                    raw, 0, _job._work, _job._context);
                Buffer.BlockCopy(raw, 0, rgba, 0, rw * channels * 4);

                if (_layer.Mask != null)
                {
                    // Mask coverage spans the whole region, so it is indexed in region
                    // coordinates, while layer pixels are indexed in the intersection's
                    // coordinates.
                    cov2 = _job.Coverage(_layer.Mask, region, out bool zero, out _);
                    if (zero)
                    {
                        // An all-zero mask leaves the cleared buffer, and the finally still
                        // returns the rented arrays.
                        return;
                    }
                }

                for (int y = 0; y < r.Height; y++)
                {
                    // at is where this intersection row starts inside the region. For example, a
                    // region at (0, 0) with width 256 and an intersection starting at (64, 10)
                    // give at = 10 × 256 + 64 = 2624 for y = 0.
                    int at = (r.Y - region.Y + y) * region.Width + (r.X - region.X);
                    for (int x = 0; x < r.Width; x++)
                    {
                        // The last channel of each work-format pixel is alpha, read from the
                        // intersection-sized buffer.
                        float v = rgba[(y * r.Width + x) * channels + (channels - 1)];
                        if (cov2 != null)
                        {
                            v *= cov2[at + x] / 255f;
                        }

                        dest[at + x] = v;
                    }
                }
            }
            finally
            {
                Pools<byte>.Pool.Return(raw);
                Pools<float>.Pool.Return(rgba);
                if (cov2 != null)
                {
                    Pools<byte>.Pool.Return(cov2);
                }
            }
        }
    }
}
