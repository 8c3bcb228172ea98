/*
 * Converts one row of raw TIFF samples into the target pixel layout, with channels interleaved per
 * pixel. The constructor decides once per frame how this is done. If the stored layout already
 * matches the target, the row is copied or byte-swapped in bulk. A palette is looked up into RGB
 * bytes. Otherwise each sample is unpacked and mapped through scaling or inverting lookup tables,
 * with floats kept as 32-bit values. For separate planes, ConvertRow is called once per plane and
 * fills only that channel's slots.
 */
using OneImage.Kernels;

namespace OneImage.Codecs.Tiff;

/// <summary>設定済みタイルの生バイトから、ストライプのスキャンライン（目標フォーマット）を取る。パレットは展開。</summary>
internal sealed class TiffPixelConverter
{
    private readonly bool _bigEndian;
    private readonly int _bits;
    private readonly int _sx;
    private readonly bool _planar;
    private readonly int _channels;
    private readonly int _sampleBytes;
    private readonly bool _float;
    private readonly bool _direct; // 格納順 = 目標（ネイティブ順）なら一括コピー
    private readonly bool _invert16; // 16bit の白黒反転
    private readonly bool _hasAlpha;
    private readonly byte[]? _palette;
    private readonly byte[]? _lutC8;
    private readonly byte[]? _lutA8;
    private readonly ushort[]? _lutC16;
    private readonly ushort[]? _lutA16;

    private TiffPixelConverter(TiffFrame f, bool bigEndian, PixelFormat format, byte[]? palette, bool hasAlpha)
    {
        _bigEndian = bigEndian;
        _bits = f.Bits;
        _planar = f.Planar;
        _sx = f.SamplesPerBlockPixel;
        _channels = format.ChannelCount;
        _sampleBytes = format.BytesPerSample;
        _float = f.FloatSamples;
        _palette = palette;
        _hasAlpha = hasAlpha;
        // Inversion applies only to integer gray output when the frame's Photometric0 flag is set;
        // it then maps 0 to the brightest value.
        bool invert = f.Photometric0 && format.Model == ColorModel.Gray && !_float;
        int max = (1 << _bits) - 1;
        if (palette == null && !_float)
        {
            // Tables are built only when values must be rescaled or inverted; for example, 4-bit
            // samples with 1-byte output need rescaling. Full 16-bit samples need at most
            // inversion, which is done arithmetically through _invert16. Alpha gets its own table
            // that rescales but never inverts.
            if (_sampleBytes == 1 && (_bits < 8 || invert))
            {
                _lutC8 = BuildLut8(max, invert);
                _lutA8 = hasAlpha ? BuildLut8(max, false) : null;
            }
            else if (_sampleBytes == 2 && _bits < 16)
            {
                _lutC16 = BuildLut16(max, invert);
                _lutA16 = hasAlpha ? BuildLut16(max, false) : null;
            }
            else if (_sampleBytes == 2 && invert)
            {
                _invert16 = true;
            }
        }
        // Bulk copying needs identical layouts: chunky storage and one stored sample per target
        // channel. There must be no table or inversion, and the stored width must equal the target
        // width, or the samples must be 32-bit floats.
        _direct = palette == null && !_planar && _sx == _channels
            && _lutC8 == null && _lutC16 == null && !_invert16
            && (_float ? _bits == 32 : _bits == _sampleBytes * 8);
    }

    public static TiffPixelConverter Create(
        TiffFrame f, bool bigEndian, PixelFormat format, byte[]? palette, bool hasAlpha, bool isJpeg)
    {
        return new TiffPixelConverter(f, bigEndian, format, palette, hasAlpha);
    }

    /// <summary>
    /// Maps 0..max onto 0..255, rounding to nearest. With 4 bits, max is 15: 7 gives (7 × 255 + 7)
    /// / 15 = 119, and 15 gives 255. With invert the input is mirrored first, so 0 gives 255.
    /// </summary>
    private static byte[] BuildLut8(int max, bool invert)
    {
        var lut = new byte[max + 1];
        for (int v = 0; v <= max; v++)
        {
            int s = invert ? max - v : v;
            lut[v] = (byte)((s * 255 + max / 2) / max);
        }
        return lut;
    }

    /// <summary>
    /// Uses the same rounding onto 0..65535; with 12 bits, 4095 gives 65535 and 2048 gives 32776.
    /// </summary>
    private static ushort[] BuildLut16(int max, bool invert)
    {
        var lut = new ushort[max + 1];
        for (int v = 0; v <= max; v++)
        {
            long s = invert ? max - v : v;
            lut[v] = (ushort)((s * 65535 + max / 2) / max);
        }
        return lut;
    }

    /// <summary>plane は、チャンネルごとの切れ切れ（Separate）ストライプでの平面番号。</summary>
    public void ConvertRow(ReadOnlySpan<byte> raw, int plane, int x0, int count, Span<byte> dst)
    {
        // Copies unchanged when samples are single bytes or the file's byte order matches the
        // host's; otherwise swaps each sample's bytes.
        if (_direct)
        {
            int bytes = _channels * _sampleBytes;
            ReadOnlySpan<byte> row = raw.Slice(x0 * bytes, count * bytes);
            if (_sampleBytes == 1 || _bigEndian == !BitConverter.IsLittleEndian)
            {
                row.CopyTo(dst);
            }
            else
            {
                TiffKernels.SwapBytes(row, dst, _sampleBytes);
            }
            return;
        }
        if (_palette != null)
        {
            ConvertPalette(raw, x0, count, dst);
            return;
        }
        // Planes beyond the target's channel count have no output channel.
        if (_planar && plane >= _channels)
        {
            return; // 目標にない余分な平面は捨てる
        }
        int from = _planar ? plane : 0;
        int to = _planar ? plane + 1 : _channels;
        // Channels from index color upward are alpha; with RGBA, color is 3, so only channel 3
        // uses the alpha tables.
        int color = _channels - (_hasAlpha ? 1 : 0);
        for (int col = 0; col < count; col++)
        {
            int px = x0 + col;
            for (int c = from; c < to; c++)
            {
                // In planar mode the row holds a single channel, so the channel adds no offset. In
                // chunky mode a pixel spans _sx samples and extra samples are skipped: gray plus
                // one extra sample gives _sx 2 and reads indices 0, 2, 4.
                int idx = px * _sx + (_planar ? 0 : c);
                bool isAlpha = c >= color;
                if (_float)
                {
                    // 浮動小数（整数化しない。HDR を保つ）
                    ReadOnlySpan<byte> s = raw.Slice(idx * 4, 4);
                    Span<byte> d = dst.Slice((col * _channels + c) * 4, 4);
                    if (_bigEndian == !BitConverter.IsLittleEndian)
                    {
                        s.CopyTo(d);
                    }
                    else
                    {
                        d[0] = s[3]; d[1] = s[2]; d[2] = s[1]; d[3] = s[0];
                    }
                    continue;
                }
                int v = ReadSample(raw, idx);
                if (_sampleBytes == 1)
                {
                    byte[]? lut = isAlpha ? _lutA8 : _lutC8;
                    dst[col * _channels + c] = lut != null ? lut[v] : (byte)v;
                }
                else
                {
                    ushort[]? lut = isAlpha ? _lutA16 : _lutC16;
                    // Non-float 16-bit output is written little-endian.
                    int w = lut != null ? lut[v]
                        : _invert16 && !isAlpha ? 65535 - v : v;
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
                        dst.Slice((col * _channels + c) * 2, 2), (ushort)w);
                }
            }
        }
    }

    private int ReadSample(ReadOnlySpan<byte> raw, int idx)
    {
        if (_bits == 8)
        {
            return raw[idx];
        }
        if (_bits == 16)
        {
            ReadOnlySpan<byte> s = raw.Slice(idx * 2, 2);
            return _bigEndian
                ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s)
                : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s);
        }
        // MSB ファースト詰め。
        long bitPos = (long)idx * _bits;
        // For 4 bits at index 3, bit 12 gives byte 1 at offset 4, and a shift of 24 - 4 - 4 = 16
        // picks the low nibble of byte 1. The 3-byte window covers any sample of up to 17 bits at
        // any offset. Bytes past the end of raw read as zero.
        int byteIdx = (int)(bitPos >> 3);
        int bitOff = (int)(bitPos & 7);
        int window = 0;
        for (int i = 0; i < 3; i++)
        {
            window <<= 8;
            if (byteIdx + i < raw.Length)
            {
                window |= raw[byteIdx + i];
            }
        }
        int shift = 24 - bitOff - _bits;
        return (window >> shift) & ((1 << _bits) - 1);
    }

    /// <summary>
    /// Each index is read like a colour sample and looked up in byte RGB triples. An index past the
    /// last entry is clamped to it, so with an 8-entry palette, index 15 shows entry 7.
    /// </summary>
    private void ConvertPalette(ReadOnlySpan<byte> raw, int x0, int count, Span<byte> dst)
    {
        byte[] pal = _palette!;
        int entries = pal.Length / 3;
        for (int col = 0; col < count; col++)
        {
            int v = ReadSample(raw, (x0 + col) * _sx);
            if (v >= entries)
            {
                v = entries - 1;
            }
            dst[col * 3] = pal[v * 3];
            dst[col * 3 + 1] = pal[v * 3 + 1];
            dst[col * 3 + 2] = pal[v * 3 + 2];
        }
    }
}
