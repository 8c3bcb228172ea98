/*
 * Walks a JBIG2 byte stream segment by segment and builds the decoded page. TryParseHeader reads
 * one segment header. ProcessSequential handles files where each header is followed by its data,
 * while ProcessRandomAccess first collects every header up to the end-of-file segment and then
 * walks the data parts in the same order. Both pass each segment to Handle, which updates the
 * page, the page settings and the segment table held in the fields here. Segments of unknown
 * length get their end from FindOpenEnd, and Finish must be called last to settle the height and
 * clear padding bits before the page is returned.
 */
namespace OneImage.Codecs.Jbig2;

internal sealed partial class Jbig2Session(Jbig2Work work, int targetPage)
{
    readonly Jbig2Work _work = work;
    /// <summary>
    /// Page number to decode; 0 means the first page information segment seen picks it.
    /// </summary>
    int _targetPage = targetPage;
    /// <summary>
    /// Counts the segments passed to Handle, checked there against MaxSegments.
    /// </summary>
    int _segmentCount;
    /// <summary>
    /// Null until the target page's page information segment arrives; a region before that throws.
    /// </summary>
    Jbig2Bitmap? _page;
    int _pageWidth;
    bool _heightUnknown;
    /// <summary>
    /// Default pixel value, 0 or 1, used to fill the page at creation and the new rows when it
    /// grows.
    /// </summary>
    int _pageDefault;
    uint _xRes;
    uint _yRes;
    bool _pageDone;
    /// <summary>
    /// Retained segment results keyed by segment number: symbol dictionaries, pattern dictionaries,
    /// Huffman tables and intermediate regions, which later segments look up through their referred
    /// lists.
    /// </summary>
    readonly Dictionary<uint, object> _segments = [];
    /// <summary>
    /// Rows covered so far on a page of unknown height; it stays -1 until an end-of-stripe or a
    /// region extends the page, and Finish treats -1 as 0 rows.
    /// </summary>
    long _knownHeight = -1;

    /// <summary>
    /// Parses one segment header. Returns false when the bytes run out first or the
    /// referred-segment count field is invalid.
    /// </summary>
    public static bool TryParseHeader(ReadOnlySpan<byte> buf, int pos, out Jbig2SegmentHeader header)
    {
        header = default;
        // Long arithmetic keeps a position near int.MaxValue from overflowing; 6 bytes is the
        // shortest prefix, covering the number, the flags and the referred-count byte.
        long available = buf.Length - (long)pos;
        if (available < 6)
        {
            return false;
        }

        uint number = ReadU32(buf, pos);
        byte flags = buf[pos + 4];
        // The low six flag bits give the segment type, and bit 6 selects a four-byte page field
        // instead of a single byte.
        int type = flags & 0x3F;
        bool pageLong = (flags & 0x40) != 0;
        // The top three bits of byte 5 hold the count: 0 to 4 is the referred count itself, 7
        // marks the long form, and 5 or 6 is rejected.
        int refByte = buf[pos + 5] >> 5;

        long p;
        uint referredCount;
        if (refByte <= 4)
        {
            referredCount = (uint)refByte;
            // In the short form the retention bits share byte 5, so the referred numbers start
            // right after it.
            p = pos + 6L;
        }
        else if (refByte == 7)
        {
            if (available < 9)
            {
                return false;
            }

            referredCount = ReadU32(buf, pos + 5) & 0x1FFFFFFF;
            // The long form has a 29-bit count followed by count plus one retention bits, rounded
            // up to whole bytes; for 10 referred segments that is (10 + 8) / 8 = 2 bytes, so the
            // numbers start at pos + 11.
            p = pos + 9L + (referredCount + 8L) / 8;
        }
        else
        {
            return false;
        }

        // Referred numbers are 1, 2 or 4 bytes wide depending on this segment's own number, so
        // segment 300 uses 2-byte references.
        int referenceSize = number <= 256 ? 1 : number <= 65536 ? 2 : 4;
        // Bytes still needed are the referred numbers, the page field and the four-byte data
        // length; checking them all here lets the reads below skip their own bounds checks.
        long tail = referredCount * referenceSize + (pageLong ? 4 : 1) + 4;
        if (p + tail > buf.Length)
        {
            return false;
        }

        uint[] referred = new uint[referredCount];
        for (int i = 0; i < referredCount; i++)
        {
            int at = (int)p + i * referenceSize;
            referred[i] = referenceSize switch
            {
                2 => (uint)(buf[at] << 8 | buf[at + 1]),
                1 => buf[at],
                _ => ReadU32(buf, at),
            };
        }

        p += referredCount * referenceSize;
        uint page;
        if (pageLong)
        {
            page = ReadU32(buf, (int)p);
            p += 4;
        }
        else
        {
            page = buf[(int)p];
            p++;
        }

        uint length = ReadU32(buf, (int)p);
        p += 4;
        header = new Jbig2SegmentHeader(number, type, page, referred, (int)p,
            length == 0xFFFFFFFF ? -1 : length);
        return true;
    }

    static uint ReadU32(ReadOnlySpan<byte> b, int pos)
        => (uint)b[pos] << 24 | (uint)b[pos + 1] << 16 | (uint)b[pos + 2] << 8 | b[pos + 3];

    /// <summary>
    /// Reads header, then data, then the next header, from pos until the buffer ends, a page is
    /// finished or Handle asks to stop; a malformed or overlong segment throws.
    /// </summary>
    public void ProcessSequential(byte[] buf, int pos)
    {
        while (pos < buf.Length && !_pageDone)
        {
            if (!TryParseHeader(buf, pos, out Jbig2SegmentHeader h))
            {
                throw new ImageFormatException("A JBIG2 segment header is malformed or truncated.");
            }

            long length = h.DataLength;
            if (length < 0)
            {
                length = FindOpenEnd(buf, h);
            }

            long end = h.DataStart + length;
            if (end > buf.Length)
            {
                throw new ImageFormatException("A JBIG2 segment extends past the end of the data.");
            }

            if (!Handle(h, buf, h.DataStart, (int)end))
            {
                return;
            }

            pos = (int)end;
        }
    }

    public void ProcessRandomAccess(byte[] buf, int pos)
    {
        // Headers are grouped at the front, one per segment until end-of-file.
        List<Jbig2SegmentHeader> headers = [];
        do
        {
            if (!TryParseHeader(buf, pos, out Jbig2SegmentHeader h))
            {
                throw new ImageFormatException("A JBIG2 segment header is malformed or truncated.");
            }

            // The limit is enforced while collecting headers, because this loop otherwise runs
            // until it meets an end-of-file segment.
            if (headers.Count >= _work.Jbig2.MaxSegments)
            {
                throw new ImageLimitException("The JBIG2 file has more segments than the limit allows.");
            }

            headers.Add(h);
            // Headers sit back to back, so the next one starts where this one ends; after the loop
            // pos is the start of the first data part.
            pos = h.DataStart;
        }
        while (headers[^1].Type != (int)Jbig2SegmentType.EndOfFile);

        foreach (Jbig2SegmentHeader h in headers)
        {
            long length = h.DataLength;
            if (length < 0)
            {
                // Here DataStart is only the end of the header, so the real data position is
                // passed in.
                length = FindOpenEnd(buf, pos, h);
            }

            long end = pos + length;
            if (end > buf.Length)
            {
                throw new ImageFormatException("A JBIG2 segment extends past the end of the data.");
            }

            if (_pageDone || !Handle(h, buf, pos, (int)end))
            {
                return;
            }

            pos = (int)end;
        }
    }

    static long FindOpenEnd(byte[] buf, Jbig2SegmentHeader h)
        => FindOpenEnd(buf, h.DataStart, h);

    /// <summary>
    /// Finds the end of a segment whose length is unknown, which only an immediate generic
    /// region can have. The coded data ends with a two-byte marker (0xFF 0xAC, or 0x00 0x00
    /// for MMR) followed by the four-byte row count.
    /// </summary>
    static long FindOpenEnd(byte[] buf, int dataStart, Jbig2SegmentHeader h)
    {
        bool Generic(int t) => t == (int)Jbig2SegmentType.ImmediateGenericRegion
                            || t == (int)Jbig2SegmentType.ImmediateLosslessGenericRegion;
        // The 17-byte region header and the flags byte at offset 17 must both lie inside the
        // buffer.
        if (!Generic(h.Type) || dataStart + 18 > buf.Length)
        {
            throw new ImageFormatException("A JBIG2 segment of unknown length is not an immediate generic region.");
        }

        // The region header is 17 bytes, then the flags byte carries the MMR bit.
        bool mmr = (buf[dataStart + 17] & 1) != 0;
        byte lead1 = mmr ? (byte)0x00 : (byte)0xFF;
        byte lead2 = mmr ? (byte)0x00 : (byte)0xAC;

        // The search starts after the flags byte, and the first marker with room for the row count
        // after it wins.
        for (int at = dataStart + 18; at + 1 < buf.Length; at++)
        {
            if (buf[at] != lead1 || buf[at + 1] != lead2)
            {
                continue;
            }

            // The two marker bytes, then the four-byte row count.
            if (at + 6 > buf.Length)
            {
                break;
            }

            // The length counts from dataStart through the marker and the row count, so a marker
            // at dataStart + 40 gives 46.
            return at + 6 - dataStart;
        }

        throw new ImageFormatException("The end of a JBIG2 generic region of unknown length was not found.");
    }

    public Jbig2Page Finish()
    {
        if (_page == null)
        {
            throw new ImageFormatException("The JBIG2 data contains no page.");
        }

        Jbig2Bitmap page = _page;
        if (_heightUnknown)
        {
            // A page of unknown height ends at the rows that stripes and regions reached, or is
            // empty when nothing did.
            long height = Math.Max(_knownHeight, 0);
            if (height != page.Height)
            {
                page = page.Resized((int)height, _pageDefault);
            }
        }

        // A page may be wider than its data, with the rest defaulted. Those padding bits
        // are not pixels, and a consumer that packs the data bit for bit would otherwise
        // read them as real ones.
        if (page.Width > 0 && page.Stride > 0)
        {
            int spare = page.Stride * 8 - page.Width;
            if (spare > 0)
            {
                // Width 10 with a 2-byte stride leaves 6 spare bits; 0xFF << 6 truncated to a byte
                // is 0xC0, which keeps the two real pixels of the last byte.
                byte keep = (byte)(0xFF << spare);
                for (int y = 0; y < page.Height; y++)
                {
                    page.Data[y * page.Stride + page.Stride - 1] &= keep;
                }
            }
        }

        return new Jbig2Page(page.Width, page.Height, page.Data, _xRes, _yRes);
    }
}
