/*
 * Writes a finished GIF plan: the GIF89a header and logical screen with the shared palette as the
 * global table, a NETSCAPE2.0 loop block for animations that repeat, an XMP application block
 * when the request carries XMP, then for each frame a graphic control extension, the image
 * descriptor, any local table and the LZW data in sub-blocks of at most 255 bytes.
 */
using System.Buffers;
using System.Buffers.Binary;
using OneImage.Compression;

namespace OneImage.Codecs.Gif;

internal sealed partial class GifEncoder
{
	static void Write(Plan plan, ImageEncodeRequest request, Stream destination, int sw, int sh,
		GifEncoderOptions options, CancellationToken ct)
	{
		// The global table holds the largest shared count any frame used.
		int sharedCount = 0;
		foreach(var pf in plan.Frames)
			if(pf.LocalRgb is null)
				sharedCount = Math.Max(sharedCount, pf.SharedCount);

		var s = destination;
		Span<byte> b = stackalloc byte[16];
		s.Write("GIF89a"u8);
		BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)sw);
		BinaryPrimitives.WriteUInt16LittleEndian(b[2..], (ushort)sh);
		int globalBits = sharedCount > 0 ? TableBits(sharedCount) : 0;
		// Bit 7 flags the global table, bits 4-6 give 8-bit color resolution, the low bits its size.
		b[4] = (byte)(sharedCount > 0 ? 0x80 | 0x70 | (globalBits - 1) : 0x70);
		b[5] = 0;
		b[6] = 0;
		s.Write(b[..7]);
		if(sharedCount > 0)
			WriteTable(s, SharedRgb(plan, sharedCount), globalBits);

		// The decoder reads a stored count n as n + 1 plays, and 0 as forever; one play needs no block.
		if(plan.Frames.Count > 1 && request.LoopCount != 1)
		{
			s.WriteByte(GifConstants.Extension);
			s.WriteByte(GifConstants.ApplicationLabel);
			s.WriteByte(11);
			s.Write("NETSCAPE2.0"u8);
			s.WriteByte(3);
			s.WriteByte(1);
			BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)Math.Clamp(request.LoopCount - 1, 0, ushort.MaxValue));
			s.Write(b[..2]);
			s.WriteByte(0);
		}

		var xmp = request.Metadata.Xmp.Span;
		if(xmp.Length > 0)
		{
			s.WriteByte(GifConstants.Extension);
			s.WriteByte(GifConstants.ApplicationLabel);
			s.WriteByte(11);
			s.Write("XMP DataXMP"u8);
			// XMP is stored raw and followed by the 258-byte magic trailer that lets readers walk it
			// as sub-blocks: 0x01, 0xFF down to 0x00, then the block terminator.
			s.Write(xmp);
			s.WriteByte(1);
			for(int v = 0xFF; v >= 0; v--)
				s.WriteByte((byte)v);
			s.WriteByte(0);
		}

		var data = new ArrayBufferWriter<byte>();
		foreach(var pf in plan.Frames)
		{
			ct.ThrowIfCancellationRequested();
			s.WriteByte(GifConstants.Extension);
			s.WriteByte(GifConstants.ControlLabel);
			s.WriteByte(4);
			b[0] = (byte)((pf.Disposal << 2) | (pf.Transparent >= 0 ? 1 : 0));
			BinaryPrimitives.WriteUInt16LittleEndian(b[1..], (ushort)pf.DelayCs);
			b[3] = (byte)(pf.Transparent >= 0 ? pf.Transparent : 0);
			b[4] = 0;
			s.Write(b[..5]);

			int count = pf.LocalRgb is not null ? pf.LocalCount : sharedCount;
			int bits = TableBits(count);
			s.WriteByte(GifConstants.ImageSeparator);
			BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)pf.X);
			BinaryPrimitives.WriteUInt16LittleEndian(b[2..], (ushort)pf.Y);
			BinaryPrimitives.WriteUInt16LittleEndian(b[4..], (ushort)pf.W);
			BinaryPrimitives.WriteUInt16LittleEndian(b[6..], (ushort)pf.H);
			b[8] = (byte)(pf.LocalRgb is not null ? 0x80 | (bits - 1) : 0);
			s.Write(b[..9]);
			if(pf.LocalRgb is not null)
				WriteTable(s, pf.LocalRgb.AsSpan(0, pf.LocalCount * 3), bits);

			// GIF allows no minimum code size below 2, so one-bit tables still code with 2.
			int minCode = Math.Max(2, bits);
			data.ResetWrittenCount();
			var lzw = new LzwEncoder(data, LzwVariant.Gif, minCode);
			lzw.Write(pf.Indices.AsSpan(0, pf.IndexCount));
			lzw.Finish();
			s.WriteByte((byte)minCode);
			var written = data.WrittenSpan;
			for(int i = 0; i < written.Length; i += 255)
			{
				int n = Math.Min(255, written.Length - i);
				s.WriteByte((byte)n);
				s.Write(written.Slice(i, n));
			}
			s.WriteByte(0);
		}
		s.WriteByte(GifConstants.Trailer);
	}
}
