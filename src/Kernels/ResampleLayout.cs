/*
 * Gathers the per-format facts the resampler needs into one immutable value, computed once from a
 * PixelFormat and a linear-light request.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>Resize layout derived once per resample from the pixel format; an immutable value read by
/// the resampling code.</summary>
internal readonly struct ResampleLayout
{
	public ResampleLayout(PixelFormat format, bool linear)
	{
		Sample = format.Sample;
		Colors = format.ColorChannels;
		HasAlpha = format.HasAlpha;
		PremultipliedStorage = format.Alpha == AlphaMode.Premultiplied;
		Channels = format.ChannelCount;
		// Linear-light processing is kept only for RGB and grayscale models; for any other model
		// the request is ignored.
		Linear = linear && (format.Model == ColorModel.Rgb || format.Model == ColorModel.Gray);
		// Three- and four-channel formats both use a stride of 4.
		Stride = Channels == 1 ? 1 : Channels == 2 ? 2 : 4;
		BytesPerPixel = format.BytesPerPixel;
		// Formats with more than four channels are rejected, after the other properties have been
		// assigned.
		if (Channels > 4)
		{
			throw new ImageOperationException($"Resampling {format} is not supported.");
		}
	}

	public SampleType Sample { get; }
	public int Colors { get; }
	public bool HasAlpha { get; }
	public bool PremultipliedStorage { get; }
	public int Channels { get; }
	public bool Linear { get; }
	public int Stride { get; }
	public int BytesPerPixel { get; }
}
