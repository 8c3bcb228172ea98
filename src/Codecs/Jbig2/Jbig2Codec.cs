/*
 * Turns JBIG2 bytes into a Jbig2Page. Decode passes an optional globals stream and then the image
 * stream through one Jbig2Session. DecodeFile checks the file header and picks the sequential or
 * random-access segment layout for the requested page. Both then call Finish on the session to get
 * the page. TryReadPageSize walks segment headers only and stops at the first page-information
 * segment, so it never decodes any pixels.
 */
namespace OneImage.Codecs.Jbig2;

/// <summary>A fully decoded JBIG2 page image.</summary>
internal sealed class Jbig2Page
{
    internal Jbig2Page(
	    int width,
	    int height,
	    byte[] data,
	    uint xResolution,
	    uint yResolution)
    {
        Width = width;
        Height = height;
        // Rows are padded to whole bytes: a width of 10 gives (10 + 7) >> 3 = 2 bytes per row, and
        // a width of 8 gives 1.
        Stride = (width + 7) >> 3;
        Data = data;
        XResolution = xResolution;
        YResolution = yResolution;
    }

    /// <summary>Gets the width in pixels.</summary>
    public int Width { get; }

    /// <summary>Gets the height in pixels.</summary>
    public int Height { get; }

    /// <summary>Gets the number of bytes per row of the bit mask.</summary>
    public int Stride { get; }

    /// <summary>Gets the packed 1-bit-per-pixel mask. Bit 1 is black.</summary>
    public byte[] Data { get; }

    /// <summary>Gets the horizontal resolution in pixels per metre.</summary>
    public uint XResolution { get; }

    /// <summary>Gets the vertical resolution in pixels per metre.</summary>
    public uint YResolution { get; }
}

/// <summary>Decodes JBIG2 streams as used by the JBIG2Decode PDF filter.</summary>
/// <remarks>
/// A PDF stream contains the embedded sequential segment form of JBIG2; the optional globals
/// stream defines segments shared by many images. One page is decoded.
/// </remarks>
internal static class Jbig2Codec
{
    /// <summary>
    /// Compared against the first eight bytes of a standalone file; the byte after them holds the
    /// header flags.
    /// </summary>
    private static readonly byte[] s_fileId =
    [
        0x97, 0x4A, 0x42, 0x32, 0x0D, 0x0A, 0x1A, 0x0A
    ];

    /// <summary>Decodes one image embedded in a PDF with the JBIG2Decode filter.</summary>
    public static Jbig2Page Decode(
        ReadOnlyMemory<byte> data,
        ReadOnlyMemory<byte> globals,
        ImageLimits? limits = null,
        Jbig2Limits? jbig2Limits = null,
        CancellationToken cancellationToken = default)
    {
        // Both the globals and the image stream go through this one session, so segments the
        // globals define are still present when the image stream refers to them. The page number
        // passed is 0, not a caller-chosen page.
        Jbig2Session session = new(
            new Jbig2Work(limits ?? ImageLimits.Default,
                jbig2Limits ?? Jbig2Limits.Default, cancellationToken), 0);
        if (!globals.IsEmpty)
        {
            // The globals must be processed before the image data, because the image's segments
            // may refer to segments the globals define.
            session.ProcessSequential(globals.ToArray(), 0);
        }

        session.ProcessSequential(data.ToArray(), 0);
        // Finish is called only after every stream has been processed.
        return session.Finish();
    }

    /// <summary>Decodes a standalone JBIG2 file with its file header.</summary>
    public static Jbig2Page DecodeFile(
        ReadOnlyMemory<byte> file,
        int pageNumber = 1,
        ImageLimits? limits = null,
        Jbig2Limits? jbig2Limits = null,
        CancellationToken cancellationToken = default)
    {
        byte[] data = file.ToArray();
        // Page numbers start at 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(pageNumber, 1);
        // Nine bytes are the minimum: the eight-byte identifier plus the flags byte.
        if (data.Length < 9 || !data.AsSpan(0, 8).SequenceEqual(s_fileId))
        {
            throw new ImageFormatException("The data does not start with the JBIG2 file header.");
        }

        byte flags = data[8];
        int offset = 9;
        // When flag bit 0x02 is clear, a four-byte page count follows the flags and is skipped.
        if ((flags & 0x02) == 0)
        {
            offset += 4; // The number of pages, which is not needed to decode one page.
        }

        // For example, a 12-byte input with bit 0x02 clear gives an offset of 13, so it is
        // rejected before any segment is read.
        if (offset > data.Length)
        {
            throw new ImageFormatException("The JBIG2 file header is truncated.");
        }

        Jbig2Session session = new(
            new Jbig2Work(limits ?? ImageLimits.Default,
                jbig2Limits ?? Jbig2Limits.Default, cancellationToken), pageNumber);
        // Flag bit 0x01 selects the sequential layout, where each segment header is directly
        // followed by its data. Otherwise the random-access layout is used, where all headers come
        // before all data.
        if ((flags & 0x01) != 0)
        {
            session.ProcessSequential(data, offset);
        }
        else
        {
            session.ProcessRandomAccess(data, offset);
        }

        return session.Finish();
    }

    /// <summary>
    /// Reads the page size from the page-information segment of a JBIG2 stream without decoding
    /// it, or reports that the stream does not contain one.
    /// </summary>
    public static bool TryReadPageSize(
        ReadOnlySpan<byte> data,
        out int width,
        out int height)
    {
        width = 0;
        height = 0;
        int offset = 0;
        // The guard caps the scan at 4096 segment headers.
        for (int guard = 0; guard < 4096 && offset < data.Length; guard++)
        {
            // A negative data length gives no way to find the next header, so the scan gives up.
            if (!Jbig2Session.TryParseHeader(data, offset, out Jbig2SegmentHeader header)
                || header.DataLength < 0)
            {
                return false;
            }

            long end = header.DataStart + header.DataLength;
            // The page-information segment's data starts with the width and then the
            // height, each four bytes big-endian.
            if (header.Type == (int)Jbig2SegmentType.PageInformation)
            {
                if (end > data.Length || header.DataLength < 8)
                {
                    return false;
                }

                uint pageWidth =
                    ((uint)data[header.DataStart] << 24)
                    | ((uint)data[header.DataStart + 1] << 16)
                    | ((uint)data[header.DataStart + 2] << 8)
                    | data[header.DataStart + 3];
                uint pageHeight =
                    ((uint)data[header.DataStart + 4] << 24)
                    | ((uint)data[header.DataStart + 5] << 16)
                    | ((uint)data[header.DataStart + 6] << 8)
                    | data[header.DataStart + 7];
                if (pageWidth > 0x7FFFFFFF)
                {
                    return false;
                }

                width = (int)pageWidth;
                // A height above the int range is reported as 0 instead of failing, so the width
                // is still returned. T.88 uses an all-ones height for a page whose height is not
                // yet known.
                height = pageHeight > 0x7FFFFFFF ? 0 : (int)pageHeight;
                return true;
            }

            // Every skipped segment must lie wholly inside the input, or the scan stops with
            // false.
            if (end > data.Length)
            {
                return false;
            }

            // The next header is read right after this segment's data, which assumes the
            // sequential layout.
            offset = (int)end;
        }

        return false;
    }
}
