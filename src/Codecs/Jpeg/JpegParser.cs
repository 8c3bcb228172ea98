/*
 * Walks the JPEG marker segments from SOI up to SOS. It fills a JpegHeaders with the frame and the
 * JFIF and Adobe flags, and a shared JpegTables with Huffman, quantization and
 * arithmetic-conditioning tables and the restart interval. ReadHeaders drives the loop and passes
 * each segment that has a length to ParseSegment, which dispatches on the marker code. ReadHeaders
 * stops in front of the scan header, and ParseSos reads it later using the parsed frame. APP1,
 * APP2 and APP13 payloads go to an optional MetadataCollector, which charges bytes against a limit
 * and copies Exif, XMP, IPTC and a rebuilt ICC profile into the headers at SOS.
 */
using System.Buffers.Binary;
namespace OneImage.Codecs.Jpeg;
/// <summary>Parsing of the JPEG marker segments that precede the scan.</summary>
internal static class JpegParser {
	/// <summary>
	/// Read all headers, stopping at the start-of-scan marker. The caller decodes the scan that
	/// follows and must then verify the trailing end-of-image marker.
	/// </summary>
	public static JpegHeaders ReadHeaders(JpegReader reader, ImageLimits limits, JpegTables tables, bool collectMetadata) {
		// The || short-circuits, so a wrong first byte fails without reading the second.
		if (reader.TryReadByte() != 0xFF || reader.TryReadByte() != MarkerClass.Soi) { throw new ImageFormatException("Not a JPEG file: missing SOI marker."); }
		JpegHeaders headers = new();
		// Null when metadata is not wanted, so ParseApp skips APP1, APP2 and APP13 whole and
		// Finish is not called.
		MetadataCollector? meta = collectMetadata ? new MetadataCollector(limits.MaxMetadataBytes) : null;
		for (; ; ) {
			// A negative result means the data ended before another marker was found.
			int marker = reader.NextMarker();
			if (marker < 0) { throw new ImageFormatException("JPEG ended before the image data."); }
			// SOS returns without reading its length, which leaves the reader at the scan header's
			// length field for ParseSos.
			if (marker == MarkerClass.Sos) {
				if (headers.Frame is null) { throw new ImageFormatException("JPEG scan before frame header."); }
				// Metadata reaches the headers only here, after every pre-scan segment has been
				// seen, so ICC chunks can be checked for completeness.
				meta?.Finish(headers);
				return headers;
			}
			if (marker == MarkerClass.Eoi) { throw new ImageFormatException("JPEG has no image data."); }
			// TEM, SOI and RST0 to RST7 have no length field, so they are passed over rather than
			// handed to ParseSegment, which would read a length.
			if (marker is MarkerClass.Tem or MarkerClass.Soi || marker is >= MarkerClass.Rst0 and <= MarkerClass.Rst7) { continue; }
			ParseSegment(reader, marker, headers, tables, limits, meta);
		}
	}
	/// <summary>
	/// Each branch that does not throw consumes exactly len bytes, so the next NextMarker call
	/// starts right after the segment. The DRI check against 2 shows that len counts only the
	/// payload after the two length bytes.
	/// </summary>
	public static void ParseSegment(JpegReader reader, int marker, JpegHeaders h, JpegTables tables, ImageLimits limits, MetadataCollector? meta) {
		int len = reader.ReadSegmentLength();
		switch (marker) {
			case >= MarkerClass.App0 and <= MarkerClass.App15:
				ParseApp(reader, marker, len, h, meta);
				break;
			// SOF2 and SOF10 are progressive, and SOF9 and SOF10 are arithmetic-coded. A second
			// frame header of any accepted kind is rejected.
			case MarkerClass.Sof0 or MarkerClass.Sof1 or MarkerClass.Sof2 or MarkerClass.Sof9 or MarkerClass.Sof10:
				if (h.Frame is not null) { throw new ImageFormatException("Multiple JPEG frame headers."); }
				h.Frame = ParseSof(reader, marker, len, limits);
				break;
			case MarkerClass.Sof3 or MarkerClass.Sof5 or MarkerClass.Sof6 or MarkerClass.Sof7 or MarkerClass.Jpg
				or MarkerClass.Sof11 or MarkerClass.Sof13 or MarkerClass.Sof14 or MarkerClass.Sof15:
				throw new ImageFormatException("Unsupported JPEG process (lossless, hierarchical or differential).");
			case MarkerClass.Dht:
				ParseDht(reader, len, tables);
				break;
			case MarkerClass.Dqt:
				ParseDqt(reader, len, tables);
				break;
			case MarkerClass.Dri:
				if (len != 2) { throw new ImageFormatException("Invalid JPEG restart interval segment."); }
				// The value is stored on the shared tables, so a later DRI replaces an earlier
				// one.
				tables.RestartInterval = reader.ReadUInt16();
				break;
			case MarkerClass.Dac:
				ParseDac(reader, len, tables);
				break;
			// Any other marker that has a length, such as a comment segment, is skipped whole.
			default:
				reader.Skip(len);
				break;
		}
	}
	/// <summary>
	/// Validates the frame header and its component entries, then derives the MCU grid and each
	/// component's block counts from the sampling factors.
	/// </summary>
	private static JpegFrame ParseSof(JpegReader r, int marker, int len, ImageLimits limits) {
		if (len < 6) { throw new ImageFormatException("Invalid JPEG frame header."); }
		JpegFrame f = new() { Marker = marker, Progressive = marker is MarkerClass.Sof2 or MarkerClass.Sof10, Arithmetic = marker is MarkerClass.Sof9 or MarkerClass.Sof10 };
		f.Precision = r.ReadByte();
		f.Height = r.ReadUInt16();
		f.Width = r.ReadUInt16();
		int comps = r.ReadByte();
		// The header is 6 fixed bytes plus 3 per component, and the length is checked before any
		// component entry is read.
		if (len != 6 + 3 * comps) { throw new ImageFormatException("Invalid JPEG frame header length."); }
		if (f.Precision is not (8 or 12)) { throw new ImageFormatException($"Unsupported JPEG sample precision {f.Precision}."); }
		if (f.Height == 0) { throw new ImageFormatException("JPEG frames with a deferred height (DNL) are not supported."); }
		if (f.Width == 0) { throw new ImageFormatException("Invalid JPEG width."); }
		if (comps is not (1 or 3 or 4)) { throw new ImageFormatException($"Unsupported JPEG component count {comps}."); }
		// Size limits are enforced before any per-component array is allocated.
		limits.CheckFrame(f.Width, f.Height);
		f.Components = new JpegComponent[comps];
		for (int i = 0; i < comps; i++) {
			int id = r.ReadByte(), hv = r.ReadByte(), tq = r.ReadByte();
			// The high nibble is the horizontal factor and the low nibble the vertical one.
			int h = hv >> 4, v = hv & 15;
			if (h is < 1 or > 4 || v is < 1 or > 4 || tq > 3) { throw new ImageFormatException("Invalid JPEG component description."); }
			// Ids must be unique because ParseSos finds frame components by id.
			for (int j = 0; j < i; j++) { if (f.Components[j].Id == id) { throw new ImageFormatException("Duplicate JPEG component id."); } }
			// A single component is not interleaved, so its factors are forced to 1 and each MCU
			// is one 8x8 block, whatever the header declares.
			f.Components[i] = new JpegComponent { Index = i, Id = id, H = comps == 1 ? 1 : h, V = comps == 1 ? 1 : v, Tq = tq };
		}
		foreach (JpegComponent c in f.Components) { f.Hmax = Math.Max(f.Hmax, c.H); f.Vmax = Math.Max(f.Vmax, c.V); }
		foreach (JpegComponent c in f.Components) {
			// Each factor must divide the maximum. For example, factors 3 and 2 with a maximum of
			// 3 fail.
			if (f.Hmax % c.H != 0 || f.Vmax % c.V != 0) { throw new ImageFormatException("Unsupported JPEG sampling factors."); }
		}
		// MCU counts round up: width 100 with Hmax 2 gives 16-pixel MCUs and (100 + 15) / 16 = 7
		// columns.
		f.McusX = (f.Width + 8 * f.Hmax - 1) / (8 * f.Hmax);
		f.McusY = (f.Height + 8 * f.Vmax - 1) / (8 * f.Vmax);
		foreach (JpegComponent c in f.Components) {
			// BlocksPerLine covers the padded MCU grid, while WidthInBlocks covers only the
			// component's own samples. With width 100 and Hmax 2, a component with H 2 gets 14 and
			// 13, and one with H 1 gets 7 and 7.
			c.BlocksPerLine = f.McusX * c.H;
			c.BlockRows = f.McusY * c.V;
			// The long type keeps width times factor from overflowing, and adding Hmax - 1 before
			// the division makes it ceil(Width * H / Hmax).
			long compW = (long)f.Width * c.H + f.Hmax - 1;
			long compH = (long)f.Height * c.V + f.Vmax - 1;
			c.WidthInBlocks = (int)((compW / f.Hmax + 7) / 8);
			c.HeightInBlocks = (int)((compH / f.Vmax + 7) / 8);
		}
		return f;
	}
	/// <summary>
	/// A single DQT segment may hold several tables, each a precision and id byte followed by 64
	/// one-byte or 128 two-byte entries.
	/// </summary>
	private static void ParseDqt(JpegReader r, int len, JpegTables tables) {
		while (len > 0) {
			int pqTq = r.ReadByte(); len--;
			int pq = pqTq >> 4, tq = pqTq & 15;
			if (pq > 1 || tq > 3) { throw new ImageFormatException("Invalid JPEG quantization table header."); }
			int need = pq == 0 ? 64 : 128;
			if (len < need) { throw new ImageFormatException("Truncated JPEG quantization table."); }
			int[] q = new int[64];
			// Entry i is stored at index JpegConstants.Zigzag[i], so the array order follows that
			// table rather than the file order.
			for (int i = 0; i < 64; i++) { q[JpegConstants.Zigzag[i]] = pq == 0 ? r.ReadByte() : r.ReadUInt16(); }
			// A later table with the same id replaces the earlier one.
			tables.Quant[tq] = q;
			len -= need;
		}
	}
	/// <summary>
	/// Each call parses one table and returns the bytes left, so several tables in one segment are
	/// read in turn.
	/// </summary>
	private static void ParseDht(JpegReader r, int len, JpegTables tables) {
		while (len > 0) {
			len = ParseOneDht(r, len, tables);
		}
	}
	private static int ParseOneDht(JpegReader r, int len, JpegTables tables) {
		Span<byte> bits = stackalloc byte[16];
		Span<byte> huffval = stackalloc byte[256];
		// The 17 bytes are the class and id byte plus the 16 code-length counts.
		if (len < 17) { throw new ImageFormatException("Truncated JPEG Huffman table."); }
		int tcTh = r.ReadByte();
		r.ReadExactly(bits);
		len -= 17;
		int total = 0;
		foreach (byte b in bits) { total += b; }
		// The counts sum to the number of symbol values, which is checked against 256 and the
		// bytes left before anything is read.
		if (total > 256 || total > len) { throw new ImageFormatException("Invalid JPEG Huffman table size."); }
		// Clearing zeroes every entry past total, so the table constructor receives a fully
		// defined 256-byte buffer.
		huffval.Clear();
		r.ReadExactly(huffval[..total]);
		len -= total;
		int tc = tcTh >> 4, th = tcTh & 15;
		if (tc > 1 || th > 3) { throw new ImageFormatException("Invalid JPEG Huffman table id."); }
		JpegHuffmanTable table = new(bits, huffval);
		if (tc == 0) { tables.Dc[th] = table; } else { tables.Ac[th] = table; }
		return len;
	}
	private static void ParseDac(JpegReader r, int len, JpegTables tables) {
		// Each conditioning entry is two bytes, so an odd length cannot be consumed exactly.
		if ((len & 1) != 0) { throw new ImageFormatException("Invalid JPEG arithmetic conditioning segment."); }
		while (len > 0) {
			int tcTb = r.ReadByte();
			int vv = r.ReadByte();
			int tb = tcTb & 15, tc = tcTb >> 4;
			if (tb > 3 || tc > 1) { throw new ImageFormatException("Invalid JPEG arithmetic conditioning table."); }
			if (tc == 0) {
				// For DC tables the low nibble is L and the high nibble is U, with L not above U.
				// For AC tables the whole byte is Kx, in the range 1 to 63.
				int l = vv & 15, u = vv >> 4;
				if (l > u) { throw new ImageFormatException("Invalid JPEG arithmetic DC conditioning."); }
				tables.DcL[tb] = (byte)l;
				tables.DcU[tb] = (byte)u;
			} else {
				if (vv is < 1 or > 63) { throw new ImageFormatException("Invalid JPEG arithmetic AC conditioning."); }
				tables.AcKx[tb] = (byte)vv;
			}
			len -= 2;
		}
	}
	private static void ParseApp(JpegReader r, int marker, int len, JpegHeaders h, MetadataCollector? meta) {
		// APP0 and APP14 are only needed for the JFIF detection and the Adobe transform flag,
		// so only their prefixes are read and the rest of the segment is skipped.
		bool interesting = marker is MarkerClass.App0 or MarkerClass.App14
			|| meta is not null && marker is >= MarkerClass.App1 and <= MarkerClass.App2 or MarkerClass.App13;
		// Neither signature fits in fewer than 5 bytes. APP1, APP2 and APP13 count as
		// uninteresting when there is no collector.
		if (!interesting || len < 5) { r.Skip(len); return; }
		if (marker is MarkerClass.App0 or MarkerClass.App14) {
			// The Adobe check needs 12 bytes because the transform byte sits at offset 11.
			Span<byte> head = stackalloc byte[Math.Min(len, 14)];
			r.ReadExactly(head);
			r.Skip(len - head.Length);
			if (marker == MarkerClass.App0 && head.Length >= 5 && head[..5].SequenceEqual("JFIF\0"u8)) {
				h.Jfif = true;
			} else if (marker == MarkerClass.App14 && head.Length >= 12 && head[..5].SequenceEqual("Adobe"u8)) {
				h.AdobeTransform = head[11];
			}
		} else {
			byte[] body = new byte[len];
			// The budget is charged before the body is read, so an oversize segment fails without
			// reading it.
			meta!.Charge(len);
			r.ReadExactly(body);
			meta.Add(marker, body);
		}
	}
	/// <summary>
	/// Each scan component id is resolved to the frame's own component object, and the scan's DC
	/// and AC table selectors are stored on that shared object.
	/// </summary>
	public static JpegScan ParseSos(JpegReader r, JpegFrame f) {
		int len = r.ReadSegmentLength();
		int n = r.ReadByte();
		// The header is the count byte, 2 bytes per component and 3 trailing bytes, so len must be
		// 4 + 2n.
		if (n is < 1 or > 4 || len != 4 + 2 * n) { throw new ImageFormatException("Invalid JPEG scan header."); }
		JpegScan s = new() { Components = new JpegComponent[n] };
		int blocksPerMcu = 0;
		for (int i = 0; i < n; i++) {
			int cs = r.ReadByte(), td = r.ReadByte();
			JpegComponent? found = null;
			foreach (JpegComponent c in f.Components) { if (c.Id == cs) { found = c; } }
			if (found is null) { throw new ImageFormatException("JPEG scan refers to an unknown component."); }
			// An identity comparison works because found is the frame's own component object.
			for (int j = 0; j < i; j++) { if (ReferenceEquals(s.Components[j], found)) { throw new ImageFormatException("JPEG scan repeats a component."); } }
			if (td >> 4 > 3 || (td & 15) > 3) { throw new ImageFormatException("Invalid JPEG table selector."); }
			found.DcTable = td >> 4;
			found.AcTable = td & 15;
			s.Components[i] = found;
			blocksPerMcu += found.H * found.V;
		}
		s.Ss = r.ReadByte();
		s.Se = r.ReadByte();
		int ahAl = r.ReadByte();
		s.Ah = ahAl >> 4;
		s.Al = ahAl & 15;
		// Interleaved scans are capped at 10 blocks per MCU. For example, factors 2x2, 1x1 and 1x1
		// give 6.
		if (n > 1 && blocksPerMcu > 10) { throw new ImageFormatException("JPEG scan has too many blocks per MCU."); }
		if (f.Progressive) {
			bool dc = s.Ss == 0;
			// DC scans need Se 0. AC scans need exactly one component and Ss not above Se not
			// above 63. A refinement scan with a nonzero Ah must have Ah equal to Al + 1.
			if (dc && s.Se != 0 || !dc && (n != 1 || s.Se < s.Ss || s.Se > 63) || s.Al > 13 || (s.Ah != 0 && s.Ah != s.Al + 1)) {
				throw new ImageFormatException("Invalid progressive JPEG scan parameters.");
			}
		} else {
			// Sequential scans always cover the full spectrum at full precision, whatever the
			// header bytes say.
			s.Ss = 0; s.Se = 63; s.Ah = 0; s.Al = 0;
		}
		return s;
	}
	/// <summary>
	/// Named marker codes that the header parser dispatches on.
	/// </summary>
	internal static class MarkerClass {
		public const int Tem = 0x01;
		public const int Sof0 = 0xC0, Sof1 = 0xC1, Sof2 = 0xC2, Sof3 = 0xC3, Dht = 0xC4;
		public const int Sof5 = 0xC5, Sof6 = 0xC6, Sof7 = 0xC7, Jpg = 0xC8, Sof9 = 0xC9, Sof10 = 0xCA;
		public const int Sof11 = 0xCB, Sof13 = 0xCD, Sof14 = 0xCE, Sof15 = 0xCF;
		public const int Dac = 0xCC;
		public const int Rst0 = 0xD0, Rst7 = 0xD7;
		public const int Soi = 0xD8, Eoi = 0xD9, Sos = 0xDA;
		public const int Dqt = 0xDB, Dri = 0xDD;
		public const int App0 = 0xE0, App1 = 0xE1, App2 = 0xE2;
		public const int App13 = 0xED, App14 = 0xEE, App15 = 0xEF;
	}
	/// <summary>
	/// The first Exif, XMP and IPTC bodies found are kept, and ICC chunks are keyed by their
	/// sequence number.
	/// </summary>
	internal sealed class MetadataCollector {
		private readonly long _limit;
		private long _total;
		private byte[]? _exif, _xmp, _iptc;
		private readonly SortedDictionary<int, byte[]> _icc = [];
		private int _iccCount;
		public MetadataCollector(long limit) => _limit = limit;
		/// <summary>
		/// The limit applies to the sum across all segments, so many small segments also fail once
		/// the total passes it.
		/// </summary>
		public void Charge(int bytes) {
			_total += bytes;
			if (_total > _limit) { throw new ImageLimitException($"JPEG metadata exceeds the limit of {_limit} bytes."); }
		}
		public void Add(int marker, byte[] body) {
			ReadOnlySpan<byte> s = body;
			if (marker == MarkerClass.App1) {
				// The identifiers are stripped. The 29 bytes cover the XMP namespace string and
				// its terminator.
				if (_exif is null && s.Length > 6 && s[..6].SequenceEqual("Exif\0\0"u8)) { _exif = s[6..].ToArray(); }
				else if (_xmp is null && s.StartsWith("http://ns.adobe.com/xap/1.0/\0"u8)) { _xmp = s[29..].ToArray(); }
			} else if (marker == MarkerClass.App2) {
				if (s.Length > 14 && s[..12].SequenceEqual("ICC_PROFILE\0"u8)) {
					int seq = s[12], count = s[13];
					// A chunk is kept only if its sequence and count are at least 1, its count
					// matches the earlier chunks and its sequence is new. For a duplicate
					// sequence, the first chunk is kept.
					if (seq >= 1 && count >= 1 && (_iccCount == 0 || _iccCount == count) && !_icc.ContainsKey(seq)) {
						_iccCount = count;
						_icc[seq] = s[14..].ToArray();
					}
				}
			} else if (marker == MarkerClass.App13 && _iptc is null && s.StartsWith("Photoshop 3.0\0"u8)) {
				_iptc = FindIptc(s["Photoshop 3.0\0"u8.Length..]);
			}
		}
		public void Finish(JpegHeaders h) {
			if (_exif is not null) { h.Exif = _exif; }
			if (_xmp is not null) { h.Xmp = _xmp; }
			if (_iptc is not null) { h.Iptc = _iptc; }
			// The profile is built only if the chunk count equals the declared count and the keys
			// run 1 to count. With count 3 and chunks 1, 2 and 4, it is dropped.
			if (_iccCount > 0 && _icc.Count == _iccCount) {
				bool complete = true;
				int total = 0, expected = 1;
				foreach (KeyValuePair<int, byte[]> p in _icc) { complete &= p.Key == expected++; total += p.Value.Length; }
				if (complete) {
					byte[] profile = new byte[total];
					int pos = 0;
					// SortedDictionary enumerates in key order, so the chunks are joined in
					// sequence order.
					foreach (byte[] part in _icc.Values) { part.CopyTo(profile, pos); pos += part.Length; }
					h.Icc = profile;
				}
			}
		}
		/// <summary>
		/// Walks resource blocks made of 8BIM, a 2-byte id, a padded name, a 4-byte size and padded
		/// data. It returns the data of resource 0x0404, or null when that resource is absent or a
		/// block is malformed.
		/// </summary>
		private static byte[]? FindIptc(ReadOnlySpan<byte> s) {
			while (s.Length >= 12 && s[..4].SequenceEqual("8BIM"u8)) {
				int resource = BinaryPrimitives.ReadUInt16BigEndian(s[4..]);
				int nameLen = s[6];
				// The name is a length byte plus its text, padded to an even total: length 0 gives
				// 2 and length 3 gives 4.
				int pad = (1 + nameLen + 1) & ~1;
				if (s.Length < 6 + pad + 4) { return null; }
				uint size = BinaryPrimitives.ReadUInt32BigEndian(s[(6 + pad)..]);
				s = s[(6 + pad + 4)..];
				if (size > s.Length) { return null; }
				if (resource == 0x0404) { return s[..(int)size].ToArray(); }
				// Data is padded to an even length, and the step is capped at the remaining bytes
				// so an odd final block cannot slice past the end.
				int advance = (int)Math.Min((long)s.Length, (size + 1) & ~1u);
				s = s[advance..];
			}
			return null;
		}
	}
}
