/*
 * Compresses into an IBufferWriter as a zlib or raw DEFLATE stream, handing the coding itself to
 * System.IO.Compression. The compressing stream is opened on the first Write or Finish, so the
 * level and FilteredStrategy set before then decide how it codes. Finish ends the stream and leaves
 * the sink open; Reset points a finished object at a new sink for reuse.
 */
using System.Buffers;
using System.IO.Compression;

namespace OneImage.Compression;

/// <summary>Streaming deflate (zlib-wrapped by default) into a buffer writer.</summary>
internal sealed class Deflater : IDisposable
{
    private IBufferWriter<byte> _sink;
    private int _level;
    private bool _zlib;
    private Stream? _stream;

    public Deflater(IBufferWriter<byte> sink, int level = 6, bool zlib = true)
    {
        _sink = sink;
        _level = level;
        _zlib = zlib;
    }

    /// <summary>Favors data that PNG-style row filters have made small; takes effect only before the first Write.</summary>
    public bool FilteredStrategy { get; set; }

    public void Reset(IBufferWriter<byte> sink, int level, bool zlib)
    {
        _stream?.Dispose();
        _stream = null;
        _sink = sink;
        _level = level;
        _zlib = zlib;
        FilteredStrategy = false;
    }

    public void Write(ReadOnlySpan<byte> data) => Open().Write(data);

    /// <summary>Writes the end of the stream (and the Adler-32 trailer for zlib) to the sink.</summary>
    public void Finish()
    {
        Open().Dispose();
        _stream = null;
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
    }

    /// <summary>One-shot zlib compression at the default level.</summary>
    public static byte[] Compress(ReadOnlySpan<byte> data)
    {
        ArrayBufferWriter<byte> buf = new(data.Length / 2 + 64);
        using Deflater d = new(buf);
        d.Write(data);
        d.Finish();
        return buf.WrittenSpan.ToArray();
    }

    private Stream Open()
    {
        if (_stream != null) return _stream;
        ZLibCompressionOptions o = new()
        {
            CompressionLevel = _level,
            CompressionStrategy = FilteredStrategy ? ZLibCompressionStrategy.Filtered : ZLibCompressionStrategy.Default,
        };
        BufferWriterStream target = new(_sink);
        _stream = _zlib ? new ZLibStream(target, o, leaveOpen: true) : new DeflateStream(target, o, leaveOpen: true);
        return _stream;
    }
}
