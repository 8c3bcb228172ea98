/*
 * Chooses how decoded JPEG components are read as colour and which buffer format the conversion
 * writes, based on the component count, the JFIF and Adobe flags and the component ids.
 */
using System.Runtime.CompilerServices;
using OneImage;
namespace OneImage.Codecs.Jpeg;
/// <summary>Colour handling selected from the marker evidence.</summary>
internal readonly record struct JpegColorPlan(JpegColorKind Kind, bool Invert) {
	/// <summary>
	/// For three components, JFIF wins over the Adobe flag, which wins over the ids R, G and B. A
	/// negative AdobeTransform counts as no Adobe segment.
	/// </summary>
	public static JpegColorPlan Decide(JpegFrame f, JpegHeaders h) {
		switch (f.Components.Length) {
			case 1:
				return new JpegColorPlan(JpegColorKind.Gray, false);
			case 3:
				if (h.Jfif) { return new JpegColorPlan(JpegColorKind.YCbCr, false); }
				if (h.AdobeTransform >= 0) { return new JpegColorPlan(h.AdobeTransform == 0 ? JpegColorKind.Rgb : JpegColorKind.YCbCr, false); }
				return new JpegColorPlan(f.Components[0].Id is (byte)'R' && f.Components[1].Id is (byte)'G' && f.Components[2].Id is (byte)'B'
					? JpegColorKind.Rgb : JpegColorKind.YCbCr, false);
			default:
				// APP14 transform 2 is YCCK; the colours are always stored inverted.
				return h.AdobeTransform >= 0
					? new JpegColorPlan(h.AdobeTransform == 0 ? JpegColorKind.Cmyk : JpegColorKind.Ycck, true)
					: new JpegColorPlan(JpegColorKind.Cmyk, false);
		}
	}
	/// <summary>The buffer format the colour conversion writes.</summary>
	public PixelFormat Format(int precision) {
		// Any precision other than 8, which the frame header limits to 12, uses 16-bit samples.
		// YCCK shares the CMYK output format.
		SampleType type = precision == 8 ? SampleType.U8 : SampleType.U16;
		return Kind switch {
			JpegColorKind.Gray => new PixelFormat(ColorModel.Gray, type, AlphaMode.None),
			JpegColorKind.Cmyk or JpegColorKind.Ycck => new PixelFormat(ColorModel.Cmyk, type, AlphaMode.None),
			_ => new PixelFormat(ColorModel.Rgb, type, AlphaMode.None),
		};
	}
}
