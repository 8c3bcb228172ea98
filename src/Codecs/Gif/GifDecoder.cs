/*
 * Decodes GIF files in two stages. ReadInfo scans the whole stream once, parsing the header,
 * palettes, extensions and image descriptors into frame records, and stores them in a GifState.
 * DecodeFrame later uses that state to composite frames onto one canvas held in the state, under
 * its Gate lock. Advance draws forward from the last composited frame, applying the previous
 * frame's disposal first. It restarts from frame 0 when asked for an earlier frame. DrawFrame
 * streams each frame's LZW data back from the offset recorded during the scan.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using OneImage.Compression;

namespace OneImage.Codecs.Gif;

internal sealed class GifDecoder : IImageDecoder, ICheapTileDecoder
{
  /// <summary>
  /// Rows handed to the sink per WriteRows call, and the row count of every scratch buffer.
  /// </summary>
  private const int TileRows = 64;
  /// <summary>
  /// Must stay a power of two, because DrawFrame tests it with a bit mask.
  /// </summary>
  private const int CancelInterval = 32;

  /// <summary>
  /// A single cached LZW decoder shared by all threads; DrawFrame takes it atomically and puts it
  /// back only if the slot is still empty.
  /// </summary>
  private static LzwDecoder? s_lzw;

  public static GifDecoder Instance { get; } = new();

  public DecoderCapabilities Capabilities => DecoderCapabilities.RandomAccess;

  public ImageInfo ReadInfo(Stream source, ImageLimits limits)
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(limits);
    using var r = new GifByteReader(source);
    Span<byte> hdr = stackalloc byte[13];
    // The first 13 bytes are the 6-byte signature, width, height, packed flags and two more bytes
    // that are read but unused.
    if (r.Read(hdr) < 13 ||
      (!hdr[..5].SequenceEqual("GIF87"u8) && !hdr[..5].SequenceEqual("GIF89"u8)) || hdr[5] != (byte)'a')
      throw new ImageFormatException("Not a GIF file or the header is truncated.");
    int w = BinaryPrimitives.ReadUInt16LittleEndian(hdr[6..]);
    int h = BinaryPrimitives.ReadUInt16LittleEndian(hdr[8..]);
    int packed = hdr[10];
    // A zero dimension is allowed here; the size is then derived from the frame extents after the
    // scan.
    if (w > 0 && h > 0) limits.CheckFrame(w, h);
    var state = new GifState { ScreenWidth = w, ScreenHeight = h };
    // Bit 7 flags a global table and the low three bits give its size as 2 << n entries, so 0
    // gives 2 and 7 gives 256.
    if ((packed & 0x80) != 0)
      state.GlobalPalette = ReadPalette(r, 2 << (packed & 7))
        ?? throw new ImageFormatException("The global color table is truncated.");

    var frames = new List<GifFrameRecord>();
    int loop = 1;
    ReadOnlyMemory<byte> xmp = default;
    // Graphic control values are held here until the next image descriptor picks them up.
    int disposal = 0, transparent = -1, delayCs = 0;
    Span<byte> ext = stackalloc byte[16];
    while (true)
    {
      int code = r.ReadByte();
      // A negative read means end of stream; any truncation below also just ends the scan and
      // keeps the frames found so far.
      if (code < 0 || code == GifConstants.Trailer) break;
      if (code == GifConstants.Extension)
      {
        int label = r.ReadByte();
        if (label < 0) break;
        if (label == GifConstants.ControlLabel)
        {
          int len = r.ReadByte();
          if (len < 0) break;
          if (len >= 4)
          {
            if (r.Read(ext[..4]) < 4) break;
            // Disposal is bits 2–4 of the flags; the transparent index is byte 3, used only when
            // bit 0 is set.
            disposal = (ext[0] >> 2) & 7;
            delayCs = BinaryPrimitives.ReadUInt16LittleEndian(ext[1..]);
            transparent = (ext[0] & 1) != 0 ? ext[3] : -1;
            if (!r.Skip(len - 4)) break;
          }
          else if (!r.Skip(len)) break;
          if (!r.SkipSubBlocks()) break;
        }
        else if (label == GifConstants.ApplicationLabel)
        {
          if (!ReadApplicationExtension(r, limits, ref loop, ref xmp)) break;
        }
        else if (!r.SkipSubBlocks()) break;
      }
      else if (code == GifConstants.ImageSeparator)
      {
        Span<byte> desc = ext[..9];
        if (r.Read(desc) < 9) break;
        int packedF = desc[8];
        var rec = new GifFrameRecord
        {
          X = BinaryPrimitives.ReadUInt16LittleEndian(desc),
          Y = BinaryPrimitives.ReadUInt16LittleEndian(desc[2..]),
          Width = BinaryPrimitives.ReadUInt16LittleEndian(desc[4..]),
          Height = BinaryPrimitives.ReadUInt16LittleEndian(desc[6..]),
          Interlaced = (packedF & 0x40) != 0,
          Disposal = disposal,
          TransparentIndex = transparent,
          DelayCentiseconds = delayCs,
        };
        // Resetting makes each control extension apply to exactly one following frame.
        disposal = 0; transparent = -1; delayCs = 0;
        if ((packedF & 0x80) != 0)
        {
          rec.LocalPalette = ReadPalette(r, 2 << (packedF & 7));
          if (rec.LocalPalette is null) break;
        }
        int minCode = r.ReadByte();
        if (minCode < 0) break;
        rec.MinCodeSize = minCode;
        // The position just after the minimum code size byte, so DrawFrame can seek straight to
        // the data sub-blocks.
        rec.DataOffset = r.Position;
        // Checked before adding, so a file with exactly MaxFrames frames is accepted.
        if (frames.Count >= limits.MaxFrames)
          throw new ImageLimitException($"Frame count exceeds the limit of {limits.MaxFrames}.");
        frames.Add(rec);
        if (!r.SkipSubBlocks()) break;
      }
      else break;
    }
    if (frames.Count == 0) throw new ImageFormatException("The GIF contains no image data.");

    if (w == 0 || h == 0)
    {
      foreach (var f in frames)
      {
        // For example, frames 10×10 at (0,0) and 30×4 at (5,20) give a 35×24 screen.
        w = Math.Max(w, f.X + f.Width);
        h = Math.Max(h, f.Y + f.Height);
      }
      limits.CheckFrame(w, h);
      state.ScreenWidth = w;
      state.ScreenHeight = h;
    }
    state.Frames = frames.ToArray();
    state.ComputeBox();

    var infos = new FrameInfo[frames.Count];
    for (int i = 0; i < infos.Length; i++)
      infos[i] = new FrameInfo(w, h, PixelFormat.Rgba8,
        TimeSpan.FromMilliseconds(frames[i].DelayCentiseconds * 10d));
    var metadata = xmp.Length > 0 ? new ImageMetadata { Xmp = xmp } : ImageMetadata.Empty;
    return new ImageInfo(GifFormat.Instance, infos, loop, metadata, state);
  }

  // Returns false when the stream ended early.
  private static bool ReadApplicationExtension(GifByteReader r, ImageLimits limits, ref int loop, ref ReadOnlyMemory<byte> xmp)
  {
    int len = r.ReadByte();
    if (len < 0) return false;
    Span<byte> id = stackalloc byte[11];
    // Only 11-byte identifier blocks are recognised; others are skipped along with their
    // sub-blocks.
    if (len != 11) return r.Skip(len) && r.SkipSubBlocks();
    if (r.Read(id) < 11) return false;

    if (id.SequenceEqual("NETSCAPE2.0"u8) || id.SequenceEqual("ANIMEXTS1.0"u8))
    {
      int subLen = r.ReadByte();
      if (subLen < 0) return false;
      if (subLen >= 3)
      {
        Span<byte> sub = stackalloc byte[3];
        if (r.Read(sub) < 3) return false;
        if (sub[0] == 1)
        {
          // A stored count of 2, for example, yields loop 3; zero stays 0.
          int count = BinaryPrimitives.ReadUInt16LittleEndian(sub[1..]);
          loop = count == 0 ? 0 : count + 1;  // stored as play count = NETSCAPE count + 1
        }
        if (!r.Skip(subLen - 3)) return false;
      }
      else if (!r.Skip(subLen)) return false;
      return r.SkipSubBlocks();
    }

    if (id.SequenceEqual("XMP DataXMP"u8))
    {
      // XMP bytes are kept raw, sub-block length bytes included, so the end is found by skipping
      // and the bytes are reread by seeking back.
      long start = r.Position;
      if (!r.SkipSubBlocks()) return false;
      // The span from the identifier to the end of the sub-blocks, less the last 258 bytes.
      long blockLen = r.Position - start - 258;
      // Only the first XMP extension is kept; later ones are skipped.
      if (blockLen > 0 && xmp.Length == 0)
      {
        if (blockLen > limits.MaxMetadataBytes)
          throw new ImageLimitException($"Metadata of {blockLen} bytes exceeds the limit of {limits.MaxMetadataBytes}.");
        long after = r.Position;
        r.SeekTo(start);
        var buf = new byte[blockLen];
        int n = r.Read(buf);
        r.SeekTo(after);
        // On a short read xmp stays empty, and the stream is still positioned after the extension.
        if (n == blockLen) xmp = buf;
      }
      return true;
    }
    return r.SkipSubBlocks();
  }

  /// <summary>Reads <paramref name="count"/> RGB triplets and expands them to fully opaque RGBA entries.</summary>
  private static uint[]? ReadPalette(GifByteReader r, int count)
  {
    var raw = Pools<byte>.Pool.Rent(count * 3);
    try
    {
      // Rent can return a larger array, so every access is bounded by count * 3.
      if (r.Read(raw.AsSpan(0, count * 3)) < count * 3) return null;
      // Always 256 entries, so any decoded byte index is in range; entries past count stay opaque
      // black.
      var pal = new uint[256];
      Array.Fill(pal, 0xFF000000u);
      for (int i = 0; i < count; i++)
        pal[i] = 0xFF000000u | raw[i * 3] | (uint)raw[i * 3 + 1] << 8 | (uint)raw[i * 3 + 2] << 16;
      return pal;
    }
    finally { Pools<byte>.Pool.Return(raw); }
  }

  public void DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
    IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(info);
    ArgumentNullException.ThrowIfNull(sink);
    ArgumentNullException.ThrowIfNull(limits);
    var state = info.DecoderState as GifState
      ?? throw new ImageOperationException("The image info was not produced by the GIF decoder.");
    // The uint cast also rejects negative indices.
    if ((uint)frameIndex >= (uint)state.Frames.Length)
      throw new ArgumentOutOfRangeException(nameof(frameIndex));

    int sw = state.ScreenWidth, sh = state.ScreenHeight;
    var region = request.Region;
    // Only unscaled regions inside the screen whose size matches the sink are served.
    if (request.ScaleDenominator != 1 || !region.IsInside(sw, sh) ||
      sink.Width != region.Width || sink.Height != region.Height)
      throw new ImageOperationException("The requested region does not match the GIF frame.");

    // Advance and the copies below read and mutate the shared canvas, LastDrawn and Saved, so
    // calls on one ImageInfo are serialized.
    lock (state.Gate)
    {
      Advance(source, state, frameIndex, limits, cancellationToken);
      byte[] canvas = state.Canvas!;
      int canvasStride = state.BoxW * 4;
      // Fast path when the composited box spans the full screen width: rows above the box are
      // blank, rows inside are copied directly, and rows below are blank.
      if (region.Width == sw && state.BoxW == sw && state.BoxX == 0)
      {
        // For example, region Y=0 and height 100 with BoxY=20 and BoxH=50 give top=20 and mid=50,
        // so output rows 20–69 come from canvas rows 0–49, followed by 30 blank rows.
        int top = Math.Clamp(state.BoxY - region.Y, 0, region.Height);
        int mid = Math.Clamp(Math.Min(region.Bottom, state.BoxY + state.BoxH)
          - Math.Max(region.Y, state.BoxY), 0, region.Height - top);
        WriteBlank(sink, 0, top, sw * 4);
        for (int row = top; row < top + mid;)
        {
          int n = Math.Min(TileRows, top + mid - row);
          sink.WriteRows(row, canvas.AsSpan((region.Y + row - state.BoxY) * canvasStride, n * canvasStride), n);
          row += n;
        }
        WriteBlank(sink, top + mid, region.Height - top - mid, sw * 4);
        return;
      }
      int outStride = region.Width * 4;
      var buf = Pools<byte>.Pool.Rent(outStride * Math.Min(region.Height, TileRows));
      try
      {
        // x0..x1 is the column overlap of the region and the box; outside it, and for rows outside
        // the box, output stays zero (transparent).
        int x0 = Math.Max(region.X, state.BoxX), x1 = Math.Min(region.Right, state.BoxX + state.BoxW);
        for (int row = 0; row < region.Height;)
        {
          int n = Math.Min(TileRows, region.Height - row);
          buf.AsSpan(0, n * outStride).Clear();
          for (int t = 0; t < n; t++)
          {
            int cy = region.Y + row + t - state.BoxY;
            if (cy < 0 || cy >= state.BoxH || x1 <= x0) continue;
            canvas.AsSpan((cy * state.BoxW + (x0 - state.BoxX)) * 4, (x1 - x0) * 4)
              .CopyTo(buf.AsSpan(t * outStride + (x0 - region.X) * 4));
          }
          sink.WriteRows(row, buf.AsSpan(0, n * outStride), n);
          row += n;
        }
      }
      finally { Pools<byte>.Pool.Return(buf); }
    }
  }

  private static void WriteBlank(IRowSink sink, int y, int rows, int rowBytes)
  {
    if (rows <= 0) return;
    // One zeroed buffer of at most 64 rows is reused, so 150 rows are written as 64, 64 and 22.
    int chunk = Math.Min(rows, TileRows);
    var blank = Pools<byte>.Pool.Rent(chunk * rowBytes);
    try
    {
      blank.AsSpan(0, chunk * rowBytes).Clear();
      for (int i = 0; i < rows; i += chunk)
      {
        int n = Math.Min(chunk, rows - i);
        sink.WriteRows(y + i, blank.AsSpan(0, n * rowBytes), n);
      }
    }
    finally { Pools<byte>.Pool.Return(blank); }
  }

  /// <summary>Ensures the canvas holds frame <paramref name="target"/>'s pixels, composing forward from the current state.</summary>
  private static void Advance(Stream source, GifState state, int target, ImageLimits limits, CancellationToken ct)
  {
    if (state.Canvas is not null && state.LastDrawn == target) return;
    // Disposal steps cannot be undone, so going backwards restarts from a cleared canvas at frame
    // 0.
    if (state.Canvas is null || state.LastDrawn > target)
    {
      // Computed in long because 65535×65535×4 overflows int and exceeds Array.MaxLength.
      long need = (long)state.BoxW * state.BoxH * 4;
      if (need > Array.MaxLength)
        throw new ImageLimitException("The frames cover too large an area to composite.");
      if (state.Canvas is null) state.Canvas = state.AcquireCanvas((int)need);
      else state.Canvas.AsSpan(0, (int)need).Clear();
      state.LastDrawn = -1;
      state.Saved = null;
    }
    bool ok = false;
    try
    {
      using var r = new GifByteReader(source);
      var canvas = state.Canvas!;
      for (int i = state.LastDrawn + 1; i <= target; i++)
      {
        ct.ThrowIfCancellationRequested();
        // Disposal 2 clears the previous frame's rectangle to transparent zero; disposal 3
        // restores the snapshot taken before that frame was drawn.
        if (state.LastDrawn >= 0) // apply the previous frame's disposal before drawing this one
        {
          var prev = state.Frames[state.LastDrawn];
          if (prev.Disposal == 2) ClearRect(canvas, state, prev);
          else if (state.Saved is not null) RestoreRect(canvas, state, prev, state.Saved);
        }
        var f = state.Frames[i];
        // The snapshot is taken before drawing, so it holds what disposal 3 must bring back.
        state.Saved = f.Disposal == 3 ? SaveRect(canvas, state, f) : null;
        DrawFrame(r, state, f, canvas, limits, ct);
        state.LastDrawn = i;
      }
      ok = true;
    }
    finally { if (!ok) state.ReleaseCanvas(); }
  }

  /// <summary>The frame's rectangle clipped to the logical screen.</summary>
  private static (int X0, int X1, int Y0, int Y1) Clip(GifState s, GifFrameRecord f) =>
      (f.X, Math.Min(f.X + f.Width, s.ScreenWidth), f.Y, Math.Min(f.Y + f.Height, s.ScreenHeight));

  private static byte[]? SaveRect(byte[] canvas, GifState s, GifFrameRecord f)
  {
    var (x0, x1, y0, y1) = Clip(s, f);
    // An empty rectangle stores null, so the later disposal-3 step restores nothing.
    if (x1 <= x0 || y1 <= y0) return null;
    var buf = new byte[(x1 - x0) * (y1 - y0) * 4];
    for (int y = y0; y < y1; y++)
      canvas.AsSpan(((y - s.BoxY) * s.BoxW + (x0 - s.BoxX)) * 4, (x1 - x0) * 4)
        .CopyTo(buf.AsSpan((y - y0) * (x1 - x0) * 4));
    return buf;
  }

  private static void RestoreRect(byte[] canvas, GifState s, GifFrameRecord f, byte[] saved)
  {
    var (x0, x1, y0, y1) = Clip(s, f);
    for (int y = y0; y < y1; y++)
      saved.AsSpan((y - y0) * (x1 - x0) * 4, (x1 - x0) * 4)
        .CopyTo(canvas.AsSpan(((y - s.BoxY) * s.BoxW + (x0 - s.BoxX)) * 4));
  }

  private static void ClearRect(byte[] canvas, GifState s, GifFrameRecord f)
  {
    var (x0, x1, y0, y1) = Clip(s, f);
    if (x1 <= x0) return;
    for (int y = y0; y < y1; y++)
      canvas.AsSpan(((y - s.BoxY) * s.BoxW + (x0 - s.BoxX)) * 4, (x1 - x0) * 4).Clear();
  }

  /// <summary>
  /// Shared and never written, so every frame without a table reads the same array.
  /// </summary>
  private static readonly uint[] NoTablePalette = CreateNoTablePalette();

  /// <summary>A palette rendered as opaque black, used when neither table exists (non-conformant file).</summary>
  private static uint[] CreateNoTablePalette()
  {
    var p = new uint[256];
    Array.Fill(p, 0xFF000000u);
    return p;
  }

  private static void DrawFrame(GifByteReader reader, GifState s, GifFrameRecord f, byte[] canvas,
    ImageLimits limits, CancellationToken ct)
  {
    if (f.Width == 0 || f.Height == 0) return;
    uint[] palette = f.LocalPalette ?? s.GlobalPalette ?? NoTablePalette;
    int minCode = f.MinCodeSize is >= 2 and <= 8
      ? f.MinCodeSize
      : throw new ImageFormatException($"Invalid LZW minimum code size {f.MinCodeSize}.");
    reader.SeekTo(f.DataOffset);
    // If another thread holds the cached decoder, a new one is built; either way it is reset for
    // this frame.
    var lzw = Interlocked.Exchange(ref s_lzw, null)
      ?? new LzwDecoder(LzwVariant.Gif, 8, long.MaxValue, 0);
    lzw.Reset(f.MinCodeSize, (long)f.Width * f.Height, 0);
    // Holds exactly one frame row of palette indices; a row is written out once Width indices have
    // accumulated.
    var indices = Pools<byte>.Pool.Rent(f.Width);
    var inbuf = Pools<byte>.Pool.Rent(4096);
    try
    {
      int ipos = 0, ilen = 0;
      bool eof = false;
      int outPos = 0, row = 0, used = 0;
      int screenW = s.ScreenWidth, right = Math.Min(f.X + f.Width, screenW);
      int transparent = f.TransparentIndex;
      while (row < f.Height)
      {
        var st = lzw.Decode(inbuf.AsSpan(ipos, ilen - ipos), indices.AsSpan(used, f.Width - used),
          out int cin, out int cout);
        ipos += cin;
        used += cout;
        if (used == f.Width)
        {
          // Decoded row order maps through InterlacedRow for interlaced frames; rows outside the
          // box are decoded but not stored.
          int y = f.Y + (f.Interlaced ? InterlacedRow(row, f.Height) : row);
          if (y >= s.BoxY && y < s.BoxY + s.BoxH)
          {
            var line = canvas.AsSpan((y - s.BoxY) * s.BoxW * 4, s.BoxW * 4);
            for (int x = f.X; x < right; x++)
            {
              int idx = indices[x - f.X];
              // Transparent pixels are skipped, so whatever the disposal left on the canvas shows
              // through.
              if (idx != transparent)
                BinaryPrimitives.WriteUInt32LittleEndian(line[((x - s.BoxX) * 4)..], palette[idx]);
            }
          }
          row++;
          used = 0;
          if ((row & (CancelInterval - 1)) == 0) ct.ThrowIfCancellationRequested();
          continue;
        }
        // An early end code leaves the rest of the frame as the canvas already had it, without
        // raising an error.
        if (st == InflateStatus.FinalBlock) return; // image data ended before the frame was filled
        if (st == InflateStatus.NeedInput || ipos >= ilen)
        {
          // Input that is exhausted after the terminator stops decoding quietly.
          if (eof) break;
          if (!Refill(reader, inbuf, ref ipos, ref ilen, ref eof)) return;
          continue;
        }
        // A call that consumes and produces nothing would loop forever, so decoding stops.
        if (cin == 0 && cout == 0) return;
      }
    }
    finally
    {
      Interlocked.CompareExchange(ref s_lzw, lzw, null);
      Pools<byte>.Pool.Return(indices);
      Pools<byte>.Pool.Return(inbuf);
    }
  }

  /// <summary>Refills <paramref name="buf"/> with unstuffed LZW data; false if no data was left.</summary>
  private static bool Refill(GifByteReader reader, byte[] buf, ref int pos, ref int len, ref bool eof)
  {
    pos = 0;
    len = 0;
    // Concatenates data sub-blocks (a length byte and then up to 255 bytes) while a full 255-byte
    // block still fits; a 4096-byte buffer takes 16 blocks.
    while (len + 255 <= buf.Length)
    {
      int n = reader.ReadByte();
      // A zero length byte is the block terminator.
      if (n <= 0) { eof = true; break; }
      int got = reader.Read(buf.AsSpan(len, n));
      len += got;
      if (got < n) { eof = true; break; }
    }
    return len > 0;
  }

  /// <summary>
  /// Maps the n-th stored row to its screen row across four passes: every 8th row from 0, every 8th
  /// from 4, every 4th from 2, then every 2nd from 1. For a height of 10, rows arrive as
  /// 0,8,4,2,6,1,3,5,7,9, so n=3 returns 2.
  /// </summary>
  internal static int InterlacedRow(int n, int height)
  {
    const int Step0 = 8, Step1 = 8, Step2 = 4, Step3 = 2;
    int pass = (height + Step0 - 1) / Step0;
    if (n < pass) return n * Step0;
    n -= pass;
    // Pass 2 holds ceil((height − 4) / 8) rows, which is (height + 3) / 8.
    pass = (height + 3) / Step1;
    if (n < pass) return n * Step1 + Step2;
    n -= pass;
    pass = (height + 1) / Step2;
    if (n < pass) return n * Step2 + Step3;
    n -= pass;
    return n * Step3 + 1;
  }
}
