/*
 * Reads one strip or tile's compressed bytes from the file and checks their offset, length and
 * plausible expansion. It then decompresses them with the block's codec into a pooled buffer and
 * undoes the horizontal or floating-point predictor. Data passes from a staging buffer, through
 * optional bit reversal, into Decompress and then Undo. The staging buffer goes back to the pool
 * on every path, while the decoded buffer passes to the caller, who owns it. Stream codecs that
 * decode in pieces are driven by Pump, which turns an early end of input into a format error.
 */
using CodecCache = OneImage.Compression.CodecCache;
using OneImage.Kernels;

namespace OneImage.Codecs.Tiff;

/// <summary>
/// Decodes one strip or tile into its full block buffer - padded width, the rows the block
/// actually holds, every sample, already predictor-undone - so planar reading and planar
/// writing are identical loops over the same bytes.
/// </summary>
internal static class TiffBlockDecoder
{
    private const int InputChunk = 1 << 16;

    /// <summary>
    /// Returns a pooled buffer that may be longer than the block; only its first rows *
    /// BlockRowBytes bytes are the block, and the caller is responsible for returning it to the
    /// pool.
    /// </summary>
    public static byte[] DecodePooled(TiffFile file, TiffFrame f, int index, ImageLimits limits, CancellationToken cancellationToken)
        => DecodeCore(file, f, index, limits, pooled: true, cancellationToken);

    // pooled decodes draw the raw buffer from the pool instead of allocating, so full-image
    // reads recycle one working set instead of paying a zero-filled allocation per block.
    // Codecs whose bitstream decides every byte of the buffer skip the zero fill; the rest
    // still clear it.
    private static byte[] DecodeCore(TiffFile file, TiffFrame f, int index, ImageLimits limits, bool pooled, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Comparing as unsigned turns a negative index into a huge value, so one test rejects both
        // ends.
        if ((uint)index >= (uint)f.Offsets.Length || (uint)index >= (uint)f.Counts.Length)
            throw new ImageFormatException("A TIFF strip or tile index is out of range.");
        long offset = f.Offsets[index], count = f.Counts[index];
        // Testing count > file.Length - offset instead of offset + count > file.Length means a
        // large count cannot overflow the sum.
        if (offset < 0 || count < 0 || offset > file.Length || count > file.Length - offset)
            throw new ImageFormatException("A TIFF strip or tile lies outside the file.");
        if (count == 0) throw new ImageFormatException("A TIFF strip or tile is empty.");

        // Indices run across planes, so the modulo gives the block's position within its plane:
        // with 10 blocks per plane, index 23 is block 3 of the third plane.
        int rows = f.RowsInBlock(index % f.BlocksPerPlane);
        int rowBytes = (int)f.BlockRowBytes;
        int expected = checked(rows * rowBytes);
        CheckSizes(f, count, rows, expected, limits);

        // Rent may return a larger array; input is sliced to count so the codec sees only this
        // block's bytes.
        byte[] staging = Pools<byte>.Pool.Rent((int)Math.Min(count, (1 << 30) - 1));
        try
        {
            var input = staging.AsSpan(0, (int)count);
            file.ReadAt(offset, input);
            // Reversed bit order is undone in place before decoding, except for old-style JPEG.
            if (f.FillOrderReversed && f.Codec != TiffCodec.OldJpeg)
                TiffKernels.ReverseBits(input);
            byte[] raw;
            if (pooled)
            {
                raw = Pools<byte>.Pool.Rent(expected);
                // LZW, Deflate and JPEG write every byte of the block or fail, so they skip
                // the zero fill; PackBits, CCITT and stored data keep it.
                if (f.Codec is not (TiffCodec.Deflate or TiffCodec.Lzw or TiffCodec.Jpeg or TiffCodec.OldJpeg))
                    raw.AsSpan(0, expected).Clear();
            }
            else raw = new byte[expected];
            try
            {
                Decompress(f, input, raw.AsSpan(0, expected), rows, rowBytes, limits, cancellationToken);
                Undo(f, raw.AsSpan(0, expected), rowBytes, file.BigEndian);
            }
            catch
            {
                // On failure the output buffer goes back to the pool, since no caller will receive
                // it.
                if (pooled) Pools<byte>.Pool.Return(raw);
                throw;
            }
            return raw;
        }
        finally
        {
            Pools<byte>.Pool.Return(staging);
        }
    }

    /// <summary>
    /// Rejects blocks whose compressed size cannot produce the expected bytes, before any buffer is
    /// rented.
    /// </summary>
    private static void CheckSizes(TiffFrame f, long count, int rows, int expected, ImageLimits limits)
    {
        switch (f.Codec)
        {
            case TiffCodec.None:
                if (count < expected) throw new ImageFormatException("A TIFF strip or tile holds less data than its size requires.");
                break;
            case TiffCodec.CcittRle or TiffCodec.CcittG3 or TiffCodec.CcittG4:
                // Each row needs at least one bit: 100 rows in 12 bytes (96 bits) are rejected.
                if (rows > count * 8L) throw new ImageFormatException("A CCITT strip holds fewer codes than it has rows.");
                break;
            case TiffCodec.PackBits:
                // A run of 128 bytes costs two input bytes, so a stream expands at most 64 times, plus a final run.
                if (expected > count * 64L + 128) throw new ImageFormatException("A PackBits strip is too short for its size.");
                break;
            default:
                // This check is skipped when the ratio is infinite or NaN. Otherwise it allows 64
                // KiB of slack: a ratio of 100 with count 1000 allows up to 165536 bytes.
                if (double.IsFinite(limits.MaxExpansionRatio) && expected > limits.MaxExpansionRatio * count + (1 << 16))
                    throw new ImageLimitException("A compressed TIFF strip or tile would expand beyond the allowed ratio.");
                break;
        }
    }

    /// <summary>
    /// Fills raw, which is exactly one block, from input using the frame's codec. Codecs that can
    /// stop short compare what they produced against the block size and throw a format error when
    /// it falls short.
    /// </summary>
    private static void Decompress(TiffFrame f, ReadOnlySpan<byte> input, Span<byte> raw, int rows, int rowBytes, ImageLimits limits, CancellationToken ct)
    {
        switch (f.Codec)
        {
            case TiffCodec.None:
                if (input.Length < raw.Length) throw new ImageFormatException("A TIFF strip or tile holds less data than its size requires.");
                input.Slice(0, raw.Length).CopyTo(raw);
                break;
            case TiffCodec.Lzw:
                {
                    // Old-style streams pack their leading clear code least-significant bit first.
                    var variant = input.Length >= 2 && input[0] == 0 && (input[1] & 1) == 1
                        ? OneImage.Compression.LzwVariant.OldTiff : OneImage.Compression.LzwVariant.Tiff;
                    // Output is capped at the block size plus 8192 bytes and at the expansion
                    // ratio from limits.
                    var decoder = CodecCache.RentLzwDecoder(variant, 8, raw.Length + 8192L, limits.MaxExpansionRatio);
                    if (variant == OneImage.Compression.LzwVariant.Tiff)
                    {
                        // The one-pass block entry writes straight into the raw buffer.
                        int produced = decoder.DecodeBlock(input, raw);
                        if (produced < raw.Length)
                            throw new ImageFormatException("A compressed TIFF strip or tile ended before all of its data was decoded.");
                    }
                    else
                    {
                        // Old-style streams go through the resumable Decode, driven by Pump.
                        Pump(input, raw, decoder.Decode);
                    }
                    CodecCache.Return(decoder, variant);
                }
                break;
            case TiffCodec.Deflate:
                {
                    var inf = CodecCache.RentInflater(zlibWrapped: true, raw.Length + 8192L, limits.MaxExpansionRatio);
                    int used = Pump(input, raw, inf.Inflate);
                    // Once the block is full, the rest of the stream is drained; reaching the
                    // expansion cap while draining is ignored.
                    if (!inf.IsDone)
                    {
                        // Drain receives only the input that Pump left unconsumed.
                        try { inf.Drain(input.Slice(used), out _); }
                        catch (ImageLimitException) { }
                    }
                    CodecCache.Return(inf);
                }
                break;
            case TiffCodec.PackBits:
                if (TiffKernels.PackBitsDecode(input, raw) < raw.Length)
                    throw new ImageFormatException("A PackBits strip ended early.");
                break;
            case TiffCodec.CcittRle or TiffCodec.CcittG3 or TiffCodec.CcittG4:
                TiffCcitt.Decode(input, f.BlockWidth, rows, f.Codec, f.T4Options, raw, ct);
                break;
            case TiffCodec.Jpeg or TiffCodec.OldJpeg:
                // Shared tables are passed only for new-style JPEG; old-style blocks decode
                // without them.
                TiffJpegSeam.DecodeBlock(
                    f.Codec == TiffCodec.Jpeg ? f.JpegTables : null,
                    input, f.BlockWidth, rows, f.SamplesPerPixel, f.YCbCr, raw);
                break;
            default:
                throw new ImageFormatException("Unsupported TIFF compression.");
        }
    }

    // Drives a resumable stream codec from contiguous input, surfacing truncation instead of
    // spinning forever once input runs out mid-block.
    private static int Pump(ReadOnlySpan<byte> input, Span<byte> raw, Step step)
    {
        int used = 0, written = 0;
        while (written < raw.Length)
        {
            var status = step(input.Slice(used), raw.Slice(written), out int c, out int w);
            used += c; written += w;
            // A full block returns even if step reported Done or NeedInput on the same call.
            if (written >= raw.Length) break;
            if (status == OneImage.Compression.InflateStatus.Done || (status == OneImage.Compression.InflateStatus.NeedInput && used >= input.Length) || (c == 0 && w == 0))
                throw new ImageFormatException("A compressed TIFF strip or tile ended before all of its data was decoded.");
        }
        return used;
    }

    /// <summary>
    /// Predictor 2 is reversed using the frame's samples per pixel, bit depth and byte order.
    /// Predictor 3 uses a rented one-row scratch buffer. Any other value leaves the bytes
    /// unchanged.
    /// </summary>
    private static void Undo(TiffFrame f, Span<byte> raw, int rowBytes, bool bigEndian)
    {
        if (f.Predictor == 2)
            TiffKernels.UndoHorizontal(raw, rowBytes, f.SamplesPerBlockPixel, f.Bits, bigEndian);
        else if (f.Predictor == 3)
        {
            byte[] row = Pools<byte>.Pool.Rent(rowBytes);
            try { TiffKernels.UndoFloat(raw, rowBytes, f.SamplesPerBlockPixel, row); }
            finally { Pools<byte>.Pool.Return(row); }
        }
    }

    /// <summary>
    /// The signature shared by the LZW Decode and Inflate methods that are handed to Pump.
    /// </summary>
    private delegate OneImage.Compression.InflateStatus Step(ReadOnlySpan<byte> input, Span<byte> output, out int consumed, out int written);
}
