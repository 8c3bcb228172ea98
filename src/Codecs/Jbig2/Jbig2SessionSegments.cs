/*
 * Dispatches each segment by its type and keeps the page-level state in step. Handle enforces the
 * segment and reference limits, picks the target page, skips segments for other pages, stores
 * dictionary, table and intermediate results for later references, and sends region segments
 * through Region. The readers U8, U16 and U32 read big-endian fields and throw when a field would
 * run past the segment's end. PageInformation creates the page, and EnsureHeight and EndOfStripe
 * grow a page declared with unknown height as stripes and regions arrive.
 */
using OneImage.Codecs.Jbig2;

namespace OneImage.Codecs.Jbig2;

internal sealed partial class Jbig2Session
{

    /// <returns>False once a complete page has been decoded or the file ends, and the rest can be skipped.</returns>
    bool Handle(Jbig2SegmentHeader h, byte[] buf, int start, int end)
    {
        // Checked once per segment, so a long file stops promptly when cancelled.
        _work.Cancellation.ThrowIfCancellationRequested();
        if (++_segmentCount > _work.Jbig2.MaxSegments)
        {
            throw new ImageLimitException("The JBIG2 data has more segments than the limit allows.");
        }

        if (h.Referred.Length > _work.Jbig2.MaxReferredSegments)
        {
            throw new ImageLimitException("A JBIG2 segment refers to more segments than the limit allows.");
        }

        if (h.Type == (int)Jbig2SegmentType.PageInformation)
        {
            if (_targetPage == 0)
            {
                // With no page chosen, the first page information segment chooses it; page numbers
                // above int.MaxValue are clamped so the comparisons below stay in range.
                _targetPage = (int)Math.Min(h.Page, int.MaxValue);
            }

            // Only the first page information segment for the target page creates the page; any
            // later one is ignored.
            if (h.Page == _targetPage && _page == null)
            {
                PageInformation(buf, start, end);
            }

            return true;
        }

        // Until a target page is known, segments of every page are processed.
        if (h.Page != 0 && _targetPage != 0 && h.Page != _targetPage)
        {
            // Another page in the same file. Segments with page 0 are shared, so they
            // are still kept, but segments for the other page are not.
            return true;
        }

        switch (h.Type)
        {
            case (int)Jbig2SegmentType.SymbolDictionary:
                // A later segment with the same number replaces the stored result.
                _segments[h.Number] = SymbolDictionary(h, buf, start, end);
                return true;
            case (int)Jbig2SegmentType.IntermediateTextRegion:
            case (int)Jbig2SegmentType.ImmediateTextRegion:
            case (int)Jbig2SegmentType.ImmediateLosslessTextRegion:
                return Region(h, buf, start, end, TextRegion);
            case (int)Jbig2SegmentType.PatternDictionary:
                _segments[h.Number] = PatternDictionary(buf, start, end);
                return true;
            case (int)Jbig2SegmentType.IntermediateHalftoneRegion:
            case (int)Jbig2SegmentType.ImmediateHalftoneRegion:
            case (int)Jbig2SegmentType.ImmediateLosslessHalftoneRegion:
                return Region(h, buf, start, end, HalftoneRegion);
            case (int)Jbig2SegmentType.IntermediateGenericRegion:
            case (int)Jbig2SegmentType.ImmediateGenericRegion:
            case (int)Jbig2SegmentType.ImmediateLosslessGenericRegion:
                return Region(h, buf, start, end, GenericRegion);
            case (int)Jbig2SegmentType.IntermediateRefinementRegion:
            case (int)Jbig2SegmentType.ImmediateRefinementRegion:
            case (int)Jbig2SegmentType.ImmediateLosslessRefinementRegion:
                return Region(h, buf, start, end, RefinementRegion);
            case (int)Jbig2SegmentType.EndOfPage:
                // An end of page stops decoding only once a page exists; one seen earlier is
                // passed over.
                if (_page != null)
                {
                    _pageDone = true;
                    return false;
                }

                return true;
            case (int)Jbig2SegmentType.EndOfStripe:
                EndOfStripe(buf, start, end);
                return true;
            case (int)Jbig2SegmentType.EndOfFile:
                // End of file makes both process loops stop.
                return false;
            case (int)Jbig2SegmentType.Tables:
                _segments[h.Number] = Jbig2HuffmanTable.Parse(buf, start, end, _work.Jbig2.MaxHuffmanTableLines);
                return true;
            default:
                // Other segment types are ignored.
                return true;
        }
    }

    // Per-segment big-endian reads, shared with the region decoders in the sibling partials.
    static uint U32(byte[] b, ref int pos, int end)
    {
        // Bounds are checked against the segment end rather than the buffer, so a field can never
        // be read from the next segment.
        if (pos + 4 > end)
        {
            throw new ImageFormatException("A JBIG2 segment is shorter than its header fields.");
        }

        uint v = ReadU32(b, pos);
        pos += 4;
        return v;
    }

    static int U8(byte[] b, ref int pos, int end)
    {
        if (pos + 1 > end)
        {
            throw new ImageFormatException("A JBIG2 segment is shorter than its header fields.");
        }

        return b[pos++];
    }

    static int U16(byte[] b, ref int pos, int end)
    {
        if (pos + 2 > end)
        {
            throw new ImageFormatException("A JBIG2 segment is shorter than its header fields.");
        }

        int v = b[pos] << 8 | b[pos + 1];
        pos += 2;
        return v;
    }

    /// <summary>
    /// Converts a size field to an int, rejecting values larger than <see cref="int.MaxValue"/>.
    /// </summary>
    static int ToInt(uint v)
    {
        if (v > int.MaxValue)
        {
            throw new ImageLimitException("A JBIG2 size field is larger than 2^31.");
        }

        return (int)v;
    }

    void PageInformation(byte[] buf, int start, int end)
    {
        // Fields in order: width, height, x and y resolution, a flags byte and a 16-bit striping
        // word, 19 bytes in all.
        int p = start;
        uint width = U32(buf, ref p, end);
        uint height = U32(buf, ref p, end);
        _xRes = U32(buf, ref p, end);
        _yRes = U32(buf, ref p, end);
        int flags = U8(buf, ref p, end);
        int striping = U16(buf, ref p, end);
        // Bit 2 of the flags is the default pixel value.
        _pageDefault = (flags >> 2) & 1;
        _heightUnknown = height == 0xFFFFFFFF;
        int width32 = ToInt(width);
        _pageWidth = width32;
        if (_heightUnknown)
        {
            // For an unknown height, the frame check uses the maximum stripe height from the low
            // 15 bits, at least 1, and the page starts with zero rows.
            _work.Limits.CheckFrame(width32, Math.Max(striping & 0x7FFF, 1));
            _page = new Jbig2Bitmap(width32, 0);
            return;
        }

        int height32 = ToInt(height);
        _work.Limits.CheckFrame(width32, height32);
        _work.ChargePixels(width32, height32);
        _page = new Jbig2Bitmap(width32, height32);
        if (_pageDefault != 0)
        {
            // Only a default of 1 needs filling here; an unknown-height page gets the default
            // through Resized as it grows.
            _page.Fill(1);
        }
    }

    // Grows a page whose height is declared unknown to at least the given number of rows.
    void EnsureHeight(long rows)
    {
        // Does nothing for a known-height page, before the page exists, or when the page is
        // already tall enough, so it never shrinks the page.
        if (!_heightUnknown || _page == null || rows <= _page.Height)
        {
            return;
        }

        // Limits are checked and charged with the new total height.
        _work.Limits.CheckFrame(_pageWidth, rows);
        _work.ChargePixels(_pageWidth, rows);
        _page = _page.Resized((int)rows, _pageDefault);
        _knownHeight = Math.Max(_knownHeight, rows);
    }

    void EndOfStripe(byte[] buf, int start, int end)
    {
        // An end-of-stripe before any page information segment is ignored rather than rejected.
        if (_page == null)
        {
            return;
        }

        int p = start;
        uint lastLine = U32(buf, ref p, end);
        if (_heightUnknown)
        {
            // The stripe covers rows up to and including lastLine.
            long rows = lastLine + 1L;
            EnsureHeight(rows);
            // The latest stripe end replaces the known height that Finish uses as the final page
            // height.
            _knownHeight = rows;
        }
    }

    /// <summary>
    /// Shared signature of the region decoders: each receives the region's size and position and
    /// continues reading at pos, just past the 17-byte region header.
    /// </summary>
    delegate Jbig2Bitmap RegionDecoder(Jbig2SegmentHeader h, byte[] buf, int start, int end,
        int width, int height, long x, long y, ref int pos);
}
