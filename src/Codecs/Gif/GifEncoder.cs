/*
 * Turns a list of RGBA frames into a GIF plan and then writes it. Encode sizes the logical screen
 * to the largest frame and calls Build, which reads each frame, trims it to a changed or visible
 * window, and indexes it against one growing shared palette until that overflows, then against
 * per-frame local tables. Differenced animations reserve palette slot 0 for transparency; if a
 * transparent frame appears after the first, Build returns null and Encode plans again with every
 * frame self-contained. Pooled index arrays stay in the plan's PendingFrame objects until
 * Plan.Release. For mid-sized uniform animations, the next frame is read on a worker task while
 * the current one is indexed.
 */
using System.Buffers.Binary;
using OneImage.Kernels;
using OneImage.Ops.Quantize;

namespace OneImage.Codecs.Gif;

/// <summary>Writes GIF images and animations, with a shared palette while it fits and local tables after that.</summary>
internal sealed partial class GifEncoder : IImageEncoder
{
	/// <summary>
	/// Alpha below 128 counts as transparent in every test here: the quantizer keys,
	/// HasTransparency and VisibleBounds.
	/// </summary>
	const int AlphaThreshold = 128;

	// Medium frames keep enough source rows for one ReadRows call on the next frame to
	// overlap with this frame's indexing. The bounds keep the buffers cache/pool-sized.
	const int PrefetchMinBytes = 1 << 20, PrefetchMaxBytes = 16 << 20;

	// A frame may reuse the previous local table when its mean per-channel error stays
	// within these factors of the table that was fitted exactly to it.
	const double ReuseErrorFactor = 2.0, ReuseErrorFloor = 24.0;

	public static GifEncoder Instance { get; } = new();

	public IReadOnlyList<PixelFormat> SupportedFormats { get; } = [PixelFormat.Rgba8];

	public bool SupportsMultipleFrames => true;

	public void Encode(ImageEncodeRequest request, Stream destination, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentNullException.ThrowIfNull(destination);
		// A missing options object, or one of another type, falls back to default GIF options.
		var options = request.Options as GifEncoderOptions ?? new GifEncoderOptions();
		var frames = request.Frames;
		if(frames.Count == 0)
			throw new ImageOperationException("There is no frame to write.");
		int screenWidth = 0, screenHeight = 0;
		bool uniform = true;
		for(int i = 0; i < frames.Count; i++)
		{
			if(frames[i].Width > ushort.MaxValue || frames[i].Height > ushort.MaxValue)
				throw new ImageOperationException("GIF frames can be at most 65535 pixels wide or high.");
			screenWidth = Math.Max(screenWidth, frames[i].Width);
			screenHeight = Math.Max(screenHeight, frames[i].Height);
			// Stays true only if every frame matches the first frame's size; differencing and
			// prefetching depend on it.
			uniform &= frames[i].Width == frames[0].Width && frames[i].Height == frames[0].Height;
		}

		// The first plan differences frames where it can; when a later frame turns out to be
		// transparent that plan is dropped and every frame is planned self-contained.
		var plan = Build(frames, options, screenWidth, screenHeight, uniform, false, cancellationToken)
			?? Build(frames, options, screenWidth, screenHeight, uniform, true, cancellationToken)!;
		// The plan owns rented index arrays, so it is released even when writing throws.
		try
		{
			Write(plan, request, destination, screenWidth, screenHeight, options, cancellationToken);
		}
		finally
		{
			plan.Release();
		}
	}

	/// <summary>Plans the palettes and index planes; null when frame differencing cannot be kept.</summary>
	static Plan? Build(IReadOnlyList<ImageFrameReader> frames, GifEncoderOptions options, int sw, int sh,
		bool uniform, bool forceSelfContained, CancellationToken ct)
	{
		bool animated = frames.Count > 1;
		// Frames of differing size, or with differencing turned off, are each written
		// whole and disposed to the background.
		bool selfContained = animated && (forceSelfContained || !uniform || !options.FrameDifferencing);

		// ReserveT holds only for differenced animations, where shared index 0 is kept for
		// transparent pixels.
		var plan = new Plan { ReserveT = animated && !selfContained };
		// The reserved slot costs one shared color, so a MaxColors of 256 leaves 255.
		int shareCap = options.MaxColors - (plan.ReserveT ? 1 : 0);

		byte[]? prev = null, frame = null;
		int frameLen = 0, prevLen = 0;
		Anchor? anchor = null;
		bool built = false;

		// The next frame's read is issued the moment this frame's buffer is full, so it
		// runs in parallel with this loop's indexing.
		bool pipelined = animated && uniform && frames[0].Degree > 1 && !frames[0].IsPlainDecode
			&& frames[0].Width * (long)frames[0].Height * 4 is >= PrefetchMinBytes and <= PrefetchMaxBytes;
		byte[]? pending = null;
		Task? prefetch = null;

		try
		{
			for(int i = 0; i < frames.Count; i++)
			{
				ct.ThrowIfCancellationRequested();
				var raw = frames[i];
				int w = raw.Width, h = raw.Height;
				long sourceBytes = (long)w * h * 4;
				// Buffers are rented with an int length, so a frame of more than Array.MaxLength
				// bytes is refused.
				if(sourceBytes > Array.MaxLength)
					throw new ImageLimitException("The frame is too large to encode as GIF in one piece.");
				// The buffer is rented again only when the frame size changes, so uniform frames
				// reuse it.
				if(frame is null || frameLen != sourceBytes)
				{
					if(frame is not null) Pools<byte>.Pool.Return(frame);
					frame = Pools<byte>.Pool.Rent((int)sourceBytes);
					frameLen = (int)sourceBytes;
				}

				if(prefetch is not null)
				{
					var pre = prefetch;
					prefetch = null;
					// The prefetched bytes were written into the buffer that the last rotation
					// made current; GetResult rethrows any read failure here.
					pre.GetAwaiter().GetResult();
				}
				else
					raw.ReadRows(0, h, frame.AsSpan(0, frameLen));

				// Prefetch frame i+1 while this frame is diffed and indexed.
				if(pipelined && i + 1 < frames.Count)
				{
					// Rented once and then passed around by the rotation at the end of each pass.
					pending ??= Pools<byte>.Pool.Rent(frameLen);
					byte[] target = pending;
					int bytes = frameLen;
					var next = frames[i + 1];
					// The target and length are copied into locals so the task does not see later
					// changes to pending.
					prefetch = Task.Run(() => next.ReadRows(0, next.Height, target.AsSpan(0, bytes)));
				}

				bool alpha = HasTransparency(frame.AsSpan(0, frameLen));
				if(i == 0 && animated && uniform && alpha && !selfContained)
				{
					// A transparent first frame cannot be differenced: every frame is planned self-contained.
					selfContained = true;
					// No slot is reserved any more, so the shared palette gets the full MaxColors.
					plan.ReserveT = false;
					shareCap = options.MaxColors;
				}
				else if(alpha && plan.ReserveT)
					return null; // a later transparent frame breaks differencing

				int x = 0, y = 0, rw = w, rh = h;
				// Only differenced frames after the first are compared with the previous frame;
				// the first frame and self-contained frames are copied whole.
				bool changed = plan.ReserveT && i > 0 && prev is not null;
				if(changed)
				{
					// Only the region that differs from the previous frame is written;
					// an identical frame keeps a minimal 1x1 rectangle.
					if(!ChangedBounds(prev!, frame, w, h, out x, out y, out rw, out rh))
					{ x = y = 0; rw = rh = 1; }
				}
				else if(selfContained && animated && !VisibleBounds(frame, w, h, out x, out y, out rw, out rh))
				{
					// VisibleBounds leaves negative sizes when it finds nothing, so they are
					// replaced before the window is rented.
					x = y = 0; rw = rh = 1; // fully transparent frame: a minimal 1x1 rectangle
				}

				// The pool may hand back a longer array; only the first workBytes bytes are
				// indexed.
				int workBytes = rw * rh * 4;
				byte[] work = Pools<byte>.Pool.Rent(workBytes);
				var free = work.AsSpan(0, workBytes);
				for(int row = 0; row < rh; row++)
				{
					var srcRow = frame.AsSpan(((y + row) * w + x) * 4, rw * 4);
					var dstRow = free.Slice(row * rw * 4, rw * 4);
					if(!changed) { srcRow.CopyTo(dstRow); continue; }

					// Pixels that are unchanged, or whose quantized color stays the same, become
					// transparent so the previous frame shows through.
					var prevRow = prev!.AsSpan(((y + row) * w + x) * 4, rw * 4);
					for(int col = 0; col < rw; col++)
					{
						uint cur = BinaryPrimitives.ReadUInt32LittleEndian(srcRow[(col * 4)..]);
						uint was = BinaryPrimitives.ReadUInt32LittleEndian(prevRow[(col * 4)..]);
						// A pixel is kept only when both its raw value and its binary-alpha
						// quantizer key change; otherwise it is zeroed.
						if(cur != was && ColorQuantizer.Key(cur, QuantizeAlpha.Binary, AlphaThreshold)
							!= ColorQuantizer.Key(was, QuantizeAlpha.Binary, AlphaThreshold))
							BinaryPrimitives.WriteUInt32LittleEndian(dstRow[(col * 4)..], cur);
						else
							BinaryPrimitives.WriteUInt32LittleEndian(dstRow[(col * 4)..], 0);
					}
				}

				// DelayCs converts milliseconds to hundredths of a second with banker's rounding,
				// so 125 ms gives 12 and 33 ms gives 3. Disposal is 0 for a still image, 1 for a
				// differenced frame and 2 for a self-contained frame.
				var pf = new PendingFrame
				{
					X = x, Y = y, W = rw, H = rh,
					Disposal = !animated ? 0 : (selfContained ? 2 : 1),
					DelayCs = (int)Math.Clamp(Math.Round(raw.Delay.TotalMilliseconds / 10), 0, ushort.MaxValue),
				};
				plan.Frames.Add(pf);

				try
				{
					// Once the shared palette overflows it stays off, so this frame and all later
					// frames are indexed locally while earlier frames keep their shared indices.
					if(plan.SharedAlive && !TryIndexShared(plan, free, rw, rh, shareCap, pf))
						plan.SharedAlive = false;
					if(!plan.SharedAlive)
						IndexLocal(free, rw, rh, options, pf, animated, ref anchor);
				}
				finally { Pools<byte>.Pool.Return(work); }

				// buffers: the prefetch target becomes the next frame's current buffer
				if(prefetch is not null)
				{
					(pending, frame, prev) = (prev, pending, frame);
					// Only uniform frames are prefetched, so both buffers have the same length.
					prevLen = frameLen = (int)sourceBytes;
				}
				else
				{
					(frame, prev) = (prev, frame);
					(frameLen, prevLen) = (prevLen, frameLen);
				}
			}
			built = true;
			return plan;
		}
		finally
		{
			// Waits for any read still running before its buffer goes back to the pool; the empty
			// continuation keeps a read failure from replacing the exception already leaving.
			if(prefetch is not null)
				prefetch.ContinueWith(_ => { }, TaskScheduler.Default).GetAwaiter().GetResult();
			if(pending is not null) Pools<byte>.Pool.Return(pending);
			if(frame is not null) Pools<byte>.Pool.Return(frame);
			if(prev is not null) Pools<byte>.Pool.Return(prev);
			// A plan that is abandoned or fails returns its index arrays here; Encode releases a
			// completed plan.
			if(!built) plan.Release();
		}
	}

	static bool HasTransparency(ReadOnlySpan<byte> rgba)
	{
		return QuantizeKernels.HasAlphaBelow(rgba, AlphaThreshold);
	}

	/// <summary>Region covering every changed pixel; false when the frames are identical.</summary>
	static bool ChangedBounds(byte[] prev, byte[] cur, int w, int h, out int x0, out int y0, out int rw, out int rh)
	{
		int minX = w, maxX = -1, minY = h, maxY = -1;
		int rowBytes = w * 4;
		for(int y = 0; y < h; y++)
		{
			var a = prev.AsSpan(y * rowBytes, rowBytes);
			var b = cur.AsSpan(y * rowBytes, rowBytes);
			// The common prefix, divided by 4, gives the first pixel that differs; a row of 100
			// pixels with 12 equal leading bytes gives pixel 3.
			int first = a.CommonPrefixLength(b) / 4;
			if(first >= w)
				continue; // byte-identical row

			// The last unequal pixel, found by skipping equal 64-byte groups from the row end
			// before testing pixels one at a time; last never falls below first.
			int i = rowBytes;
			while(i >= 64 && a.Slice(i - 64, 64).SequenceEqual(b.Slice(i - 64, 64))) i -= 64;
			// i ends just past the last unequal 64-byte group or inside the leftover head of the
			// row, so last starts at that group's final pixel.
			int last = i / 4 - 1;
			while(last > first && a.Slice(last * 4, 4).SequenceEqual(b.Slice(last * 4, 4))) last--;

			minX = Math.Min(minX, first);
			maxX = Math.Max(maxX, last);
			minY = Math.Min(minY, y);
			// Rows are visited in ascending order, so the latest changed row is the bottom edge.
			maxY = y;
		}
		x0 = minX;
		y0 = minY;
		rw = maxX - minX + 1;
		rh = maxY - minY + 1;
		// When nothing changed the sizes come out zero or negative, and the caller replaces them.
		return maxX >= 0;
	}

	/// <summary>Tight bound over non-transparent pixels; false when the frame has none.</summary>
	static bool VisibleBounds(byte[] cur, int w, int h, out int x0, out int y0, out int rw, out int rh)
	{
		int minX = w, maxX = -1, minY = h, maxY = -1;
		for(int y = 0; y < h; y++)
		{
			var row = cur.AsSpan(y * w * 4, w * 4);
			for(int x = 0; x < w; x++)
			{
				if(row[x * 4 + 3] < AlphaThreshold)
					continue;
				if(x < minX) minX = x;
				maxX = Math.Max(maxX, x);
				minY = Math.Min(minY, y);
				maxY = y;
			}
		}
		x0 = minX;
		y0 = minY;
		rw = maxX - minX + 1;
		rh = maxY - minY + 1;
		// A frame with no pixel at alpha 128 or above returns false, and the caller uses a 1x1
		// window.
		return maxX >= 0;
	}

	/// <summary>Maps the window into the shared palette; false when the distinct colors exceed it.</summary>
	static bool TryIndexShared(Plan plan, ReadOnlySpan<byte> work, int rw, int rh, int cap, PendingFrame pf)
	{
		int transBase = plan.ReserveT ? 1 : 0;
		int pixels = rw * rh;
		var indices = Pools<byte>.Pool.Rent(pixels);
		bool wroteZero = false;
		// The last key and index are cached so runs of one color skip the palette lookup.
		uint lastKey = 0;
		int lastIndex = -1;
		bool haveLast = false;
		var colors = plan.Shared;

		for(int i = 0; i < pixels; i++)
		{
			uint key = ColorQuantizer.Key(BinaryPrimitives.ReadUInt32LittleEndian(work[(i * 4)..]), QuantizeAlpha.Binary, AlphaThreshold);
			if(!haveLast || key != lastKey)
			{
				int value;
				// With a reserved slot, key 0 maps straight to index 0 and never enters the shared
				// set.
				if(key == 0 && plan.ReserveT)
				{
					value = 0;
					wroteZero = true;
				}
				else
				{
					int existing = colors.Find(key);
					if(existing < 0)
					{
						if(colors.Count >= cap)
						{
							// Colors added before the overflow stay in the set, but once this
							// returns false the set is no longer used.
							Pools<byte>.Pool.Return(indices);
							return false;
						}
						existing = colors.Add(key);
					}
					value = existing + transBase;
				}
				lastIndex = value;
				lastKey = key;
				haveLast = true;
			}
			indices[i] = (byte)lastIndex;
		}

		pf.Indices = indices;
		pf.IndexCount = pixels;
		// The shared set keeps growing across frames, so each frame records how many entries
		// existed after it was indexed.
		pf.SharedCount = colors.Count + transBase;

		// With a reserved slot, index 0 is the transparent one; otherwise the transparent
		// color's shared index is marked when this frame uses it.
		if(wroteZero)
			pf.Transparent = 0;
		else if(!plan.ReserveT)
		{
			// Without a reserved slot the indices equal the set positions, so the position found
			// for key 0 can be searched for directly.
			int key = colors.Find(0);
			if(key >= 0 && indices.AsSpan(0, pixels).Contains((byte)key))
				pf.Transparent = key;
		}
		return true;
	}

	/// <summary>Quantizes the window alone, reusing the previous local table when it still fits.</summary>
	static void IndexLocal(ReadOnlySpan<byte> work, int rw, int rh, GifEncoderOptions options,
		PendingFrame pf, bool multi, ref Anchor? anchor)
	{
		QuantizedPalette palette;
		byte[] rgb;
		// A table is reused only when the last newly built one still maps this window within the
		// error bound.
		if(anchor is not null && HasUsableAnchor(anchor, work))
		{
			palette = anchor.Palette;
			rgb = anchor.Rgb;
		}
		else
		{
			var builder = new PaletteBuilder(options.Quantizer, options.MaxColors,
				QuantizeAlpha.Binary, AlphaThreshold, multi);
			builder.AddRows(work);
			palette = builder.Build();
			rgb = new byte[palette.Count * 3];
			for(int i = 0; i < palette.Count; i++)
			{
				rgb[i * 3] = palette.Rgba[i * 4];
				rgb[i * 3 + 1] = palette.Rgba[i * 4 + 1];
				rgb[i * 3 + 2] = palette.Rgba[i * 4 + 2];
			}
			// Only animations keep an anchor; a reused palette keeps the anchor and mean error of
			// the frame it was built for.
			if(multi)
			{
				long error = palette.ColorError(work, out var counted);
				anchor = new(palette, rgb, counted == 0 ? 0 : (double)error / counted);
			}
		}

		int pixels = rw * rh;
		var mapper = new PaletteMapper(palette, rw, options.Dither);
		byte[] indices = Pools<byte>.Pool.Rent(pixels);
		for(int y = 0; y < rh; y++)
			mapper.MapRow(y, work.Slice(y * rw * 4, rw * 4), indices.AsSpan(y * rw, rw));

		pf.Indices = indices;
		pf.IndexCount = pixels;
		pf.LocalRgb = rgb;
		pf.LocalCount = palette.Count;
		// A negative TransparentIndex means the palette has no transparent entry.
		pf.Transparent = palette.TransparentIndex;
	}

	static bool HasUsableAnchor(Anchor anchor, ReadOnlySpan<byte> work)
	{
		// A palette without a transparent entry cannot map a window with transparent pixels.
		if(anchor.Palette.TransparentIndex < 0 && QuantizeKernels.HasAlphaBelow(work, AlphaThreshold))
			return false;
		long error = anchor.Palette.ColorError(work, out var pixels);
		// The bound is the larger of twice the anchor's mean error and 24: a mean of 5 allows 24,
		// and a mean of 20 allows 40. A window with no counted pixels always passes.
		return pixels == 0 || (double)error / pixels <= Math.Max(anchor.MeanError * ReuseErrorFactor, ReuseErrorFloor);
	}

	/// <summary>Smallest table size exponent (at least 1) that holds count entries.</summary>
	static int TableBits(int count)
	{
		// Count 1 gives 1 (two entries), count 5 gives 3, and count 256 gives 8.
		int bits = 1;
		while((1 << bits) < count)
			bits++;
		return bits;
	}

	/// <summary>Shared palette as RGB triplets with any transparent slot at its fixed index.</summary>
	static byte[] SharedRgb(Plan plan, int count)
	{
		int transBase = plan.ReserveT ? 1 : 0;
		var rgb = new byte[count * 3];
		// Keys hold red in the low byte, then green and blue; with a reserved slot every color
		// moves up one place and slot 0 stays zero.
		for(int i = 0; i < count - transBase; i++)
		{
			uint key = plan.Shared[i];
			rgb[(i + transBase) * 3] = (byte)key;
			rgb[(i + transBase) * 3 + 1] = (byte)(key >> 8);
			rgb[(i + transBase) * 3 + 2] = (byte)(key >> 16);
		}
		return rgb;
	}

	static void WriteTable(Stream s, ReadOnlySpan<byte> rgb, int bits)
	{
		// GIF tables hold a power of two entries, so 5 colors at 3 bits become 8 entries and the
		// rest stay zero.
		var padded = new byte[(1 << bits) * 3]; // zero-padded to the full table size
		rgb.CopyTo(padded);
		s.Write(padded);
	}

	sealed class Plan
	{
		/// <summary>
		/// Frames are kept in encoding order, one per source frame.
		/// </summary>
		public readonly List<PendingFrame> Frames = [];
		public ColorSet Shared = new();
		public bool SharedAlive = true;
		/// <summary>
		/// Set from the first plan and cleared when the first frame is transparent.
		/// </summary>
		public bool ReserveT;
		public void Release()
		{
			foreach(var frame in Frames)
				frame.ReleaseIndices();
		}
	}

	sealed class PendingFrame
	{
		public int X, Y, W, H;
		public byte[] Indices = [];
		public int IndexCount;
		public int Disposal;
		public int DelayCs;
		/// <summary>
		/// -1 means the frame has no transparent index.
		/// </summary>
		public int Transparent = -1;
		public byte[]? LocalRgb;
		public int LocalCount;
		/// <summary>
		/// SharedCount is used only with shared indices; LocalRgb and LocalCount are set only by
		/// IndexLocal.
		/// </summary>
		public int SharedCount;

		/// <summary>
		/// The array is swapped for an empty one first, so a second call returns nothing to the
		/// pool.
		/// </summary>
		public void ReleaseIndices()
		{
			byte[] indices = Indices;
			Indices = [];
			IndexCount = 0;
			if(indices.Length != 0)
				Pools<byte>.Pool.Return(indices);
		}
	}

	/// <summary>
	/// The last local palette built, with its RGB bytes and the mean error it had on its own frame;
	/// HasUsableAnchor compares later frames with it.
	/// </summary>
	sealed class Anchor(QuantizedPalette palette, byte[] rgb, double meanError)
	{
		public readonly QuantizedPalette Palette = palette;
		public readonly byte[] Rgb = rgb;
		public readonly double MeanError = meanError;
	}
}
