/*
 * Builds an immutable, lazy image pipeline. Every public operation validates its arguments, wraps
 * each frame's node in a new node (usually through Map, which carries delays, loop count, metadata
 * and source format over) and returns a new Image. Most pixels are rendered only when a save, a
 * pixel read or a scan such as Trim or EntropyCrop asks for them. Loading probes the header and
 * checks the limits once, then gives every frame a decode-source node that shares one decode
 * session; crops and resizes try to push their work into that source. Color-sensitive operations
 * round-trip through a linear-light profile with ToLinearLight and FromLinearLight. Blurs choose a
 * direct kernel, a shrink-blur-grow plan or a folded kernel by radius and image size, and saving
 * fits each frame to a format the encoder accepts, rewrites EXIF and releases render buffers.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using OneImage.Drawing;
using OneImage.Engine;
using OneImage.Ops.Convert;
using OneImage.Ops.Crop;
using OneImage.Ops.Quantize;
using OneImage.Ops.Resample;
using OneImage.Ops.Transform;
using OneImage.Ops.Tone;
using OneImage.Ops.Composite;
using OneImage.Ops.Filters;

namespace OneImage;

/// <summary>An immutable recipe for a raster image; nothing is computed until it is saved or sampled.</summary>
public sealed class Image
{
    /// <summary>
    /// Bound on composite and mask offsets: x and y must lie within ±2^28. They are widened to long
    /// before Math.Abs, so int.MinValue cannot overflow the check itself.
    /// </summary>
    private const int MaxCompositeOffset = 1 << 28;

    /// <summary>
    /// One entry per frame. Width, Height and Format all read frame 0, so any check that goes
    /// through those properties judges the first frame only; per-frame checks walk this array
    /// instead.
    /// </summary>
    private readonly ImageFrame[] _frames;

    /// <summary>Largest kernel radius computed by direct convolution. Gaussian sigmas above 16 and box radii
    /// above 48 are handled by a shrink-filter-grow rule instead.</summary>
    internal const int ExactRadiusLimit = 48;

    /// <summary>Largest radius any kernel may have.</summary>
    internal const int MaxRadius = 127;

    /// <summary>Axes up to this length are folded into a single kernel (see <see cref="FoldKernel"/>).</summary>
    private const int FoldedAxisLimit = MaxRadius;

    /// <summary>The largest Gaussian radius that is folded into a kernel.</summary>
    private const long FoldedRadiusLimit = 4L * 1024 * 1024;

    /// <summary>
    /// Upper bound on the work of an exact one-axis Gaussian in the small-image path, counted as
    /// taps times pixels. AxisKernel accepts the plain weights only when (2·radius+1)·width·height
    /// is at most 2^28. For example, radius 60 (121 taps) on a 2,000,000-pixel image is 242 million
    /// and passes.
    /// </summary>
    private const double ExactWorkLimit = 1L << 28;

    /// <summary>The profile the data is in: the embedded ICC profile when there is one, otherwise the default
    /// profile of the image's color model.</summary>
    public ColorProfile ColorProfile
    {
        get
        {
            var embedded = Metadata.EmbeddedColorProfile;
            // The embedded profile is used only when its model matches the pixels. An RGB profile
            // embedded in a gray image, for instance, is ignored, and the gray default is reported
            // instead.
            return embedded is not null && embedded.Model == Format.Model
                ? embedded
                : OneImage.ColorProfile.DefaultFor(Format.Model);
        }
    }

    /// <summary>Converts the image into another color profile.</summary>
    /// <param name="profile">The profile to convert to.</param>
    /// <param name="intent">The rendering intent.</param>
    /// <param name="blackPointCompensation">Whether black point compensation is applied.</param>
    public Image ConvertColor(ColorProfile profile, RenderingIntent intent = RenderingIntent.RelativeColorimetric,
        bool blackPointCompensation = true) => ConvertColorCore(profile, intent, blackPointCompensation, null);

    /// <summary>
    /// Shared body of every color conversion: ConvertColor, ToLinearLight, FromLinearLight and the
    /// model-changing branch of ConvertTo all land here. outputSample overrides the sample type of
    /// the result. Null keeps each frame's own sample type, except that Lab output is always forced
    /// to F32.
    /// </summary>
    private Image ConvertColorCore(ColorProfile profile, RenderingIntent intent, bool blackPointCompensation,
        SampleType? outputSample)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var source = ColorProfile;
        foreach (var frame in _frames)
        {
            // The source profile is taken from frame 0's model, so a frame of another model would
            // be converted with the wrong profile. Such images are refused before any node is
            // built.
            if (frame.Format.Model != source.Model)
                throw new ImageOperationException("All frames must share the color model of the source profile.");
            // Lab data is handled only as float here, so an integer Lab frame is rejected instead
            // of converted.
            if (frame.Format.Model == ColorModel.Lab && frame.Format.Sample != SampleType.F32)
                throw new ImageOperationException("Lab pixels must be 32-bit float.");
        }
        // The transform is obtained once and shared by every frame's node, so its setup cost is
        // not paid per frame.
        var transform = ColorTransform.Get(source, profile, intent, blackPointCompensation);
        // The descriptor records the target through ProfileId. Two profiles with the same
        // description but different ICC bytes therefore still produce distinct graph descriptions.
        var op = new OpDescriptor("convert_color", new OpParameter("profile", ProfileId(profile)),
            new OpParameter("intent", intent.ToString().ToLowerInvariant()),
            new OpParameter("bpc", blackPointCompensation));
        // Each frame keeps its alpha mode and takes its model from the target profile. The sample
        // type is F32 for Lab, otherwise outputSample when given, otherwise the frame's own. The
        // target's ICC bytes are then written into the metadata, so the result is labeled with the
        // profile its pixels are now in.
        return Map(static (n, a) => new ColorConvertNode(n,
            a.transform, new PixelFormat(a.profile.Model,
                a.profile.Model == ColorModel.Lab ? SampleType.F32 : a.outputSample ?? n.Format.Sample, n.Format.Alpha),
            a.op),
            (profile, transform, op, outputSample))
            .WithMetadata(Metadata.WithIccProfile(profile.IccBytes));
    }

    /// <summary>Replaces the embedded ICC profile without changing the pixel values; use when the data is known
    /// to be in a different profile than it is labeled with.</summary>
    public Image AssignProfile(ColorProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Only the label changes, so the profile must have the same color model as the pixels; a
        // CMYK profile on RGB data is refused here.
        if (profile.Model != Format.Model)
            throw new ImageOperationException("The profile's color model does not match the pixels.");
        return WithMetadata(Metadata.WithIccProfile(profile.IccBytes));
    }

    /// <summary>Removes the image's metadata, keeping the pixels.</summary>
    public Image StripMetadata(bool keepIcc = false) => WithMetadata(Metadata.Stripped(keepIcc));

    /// <summary>
    /// Rebuilds the image around the same frame nodes and delays with different metadata. No node
    /// is copied or re-created, so the new image shares its whole pipeline with this one.
    /// </summary>
    internal Image WithMetadata(ImageMetadata metadata)
    {
        var nodes = new Node[_frames.Length];
        var delays = new TimeSpan[_frames.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            nodes[i] = _frames[i].Node;
            delays[i] = _frames[i].Delay;
        }
        return new Image(nodes, delays, LoopCount, metadata, SourceFormat);
    }

    /// <summary>Converts to the linear-light RGB/gray profile; the caller uses <paramref name="original"/> to
    /// convert back. Linear conversion never quantizes, so F32 is the precision.</summary>
    internal Image ToLinearLight(out ColorProfile original)
    {
        // The current profile is captured before converting, so FromLinearLight can return to
        // exactly it, including an embedded profile.
        original = ColorProfile;
        // A profile with no linear variant falls back by model: gray goes to linear gray,
        // everything else to linear sRGB.
        var linear = original.LinearVariant
            ?? (Format.Model == ColorModel.Gray ? OneImage.ColorProfile.LinearGray : OneImage.ColorProfile.LinearSrgb);
        // Black point compensation is off here and in FromLinearLight, so neither half of the
        // round trip remaps black.
        return ConvertColorCore(linear, RenderingIntent.RelativeColorimetric, false, SampleType.F32);
    }

    /// <summary>Converts linear light back to <paramref name="original"/> and fits the result to
    /// <paramref name="format"/>.</summary>
    internal Image FromLinearLight(ColorProfile original, PixelFormat format) =>
        ConvertColorCore(original, RenderingIntent.RelativeColorimetric, false, format.Sample).ConvertTo(format);

    /// <summary>
    /// Builds a readable, stable id for a profile. The description is lower-cased and every run of
    /// non-alphanumeric characters becomes one underscore; then '#' and the 32-bit FNV-1a hash of
    /// the ICC bytes follow as eight hex digits. For the description 'Wide Gamut (v4)' the text
    /// part is 'wide_gamut_v4'.
    /// </summary>
    private static string ProfileId(ColorProfile p)
    {
        uint hash = 2166136261u;
        foreach (var b in p.IccBytes.Span) hash = (hash ^ b) * 16777619u;
        var sb = new System.Text.StringBuilder();
        foreach (var c in p.Description)
        {
            // A separator is written only after some text and never twice in a row, so leading
            // punctuation is skipped and ' (' becomes a single underscore. A trailing underscore
            // is trimmed when the string is finished.
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        return sb.ToString().TrimEnd('_') + "#" + hash.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>Applies <paramref name="operations"/> to this image and masks the result to
    /// <paramref name="path"/>'s interior; outside it this image shows through unchanged. The path is laid out
    /// in this image's pixel coordinates.</summary>
    /// <param name="operations">Every frame of the result must keep this image's frame count and size.</param>
    public Image Clip(OneImage.Drawing.Path path, Func<Image, Image> operations, bool antialias = true,
        IntersectionRule rule = IntersectionRule.NonZero, Matrix3x2? transform = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(operations);
        // Only the two fill rules the raster source understands are accepted. An enum value cast
        // from an arbitrary integer is refused here rather than inside the node.
        if (rule is not (IntersectionRule.NonZero or IntersectionRule.EvenOdd)) throw new ArgumentOutOfRangeException(nameof(rule));
        var m = transform ?? Matrix3x2.Identity;
        // Summing the six elements is a single finiteness test: any NaN or infinity makes the sum
        // non-finite.
        if (!float.IsFinite(m.M11 + m.M12 + m.M21 + m.M22 + m.M31 + m.M32))
            throw new ArgumentOutOfRangeException(nameof(transform), "The transform must be finite.");
        if (Format.Model is not (ColorModel.Gray or ColorModel.Rgb))
            throw new ImageOperationException("Clip works on RGB and gray images; convert CMYK and Lab first.");
        // The operations run now, while the graph is built, on this image. A null result is an
        // error rather than "no change".
        var r = operations(this) ?? throw new ImageOperationException("The clip operations returned no image.");
        // The clip mixes two frames pixel for pixel, so the processed result must line up exactly.
        // Frame count and frame 0's size are checked here, and every other frame's size is checked
        // in the loop below.
        if (r._frames.Length != _frames.Length || r.Width != Width || r.Height != Height)
            throw new ImageOperationException("The operations inside a clip must keep the image size and frame count.");
        // A result in another pixel format, for example after an operation that added alpha, is
        // brought back to this image's format. The clip node then mixes two frames of the same
        // layout.
        if (r.Format != Format) r = r.ConvertTo(Format);
        var nodes = new Node[_frames.Length];
        var delays = new TimeSpan[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            var back = _frames[i].Node;
            delays[i] = _frames[i].Delay;
            if (r._frames[i].Width != back.Width || r._frames[i].Height != back.Height)
                throw new ImageOperationException("The operations inside a clip must keep the size of every frame.");
            // The path is rasterized at each frame's own size with a fixed flattening tolerance of
            // 0.1.
            var clip = new RasterSource(path, m, back.Width, back.Height, 0.1f);
            // The clip node receives the untouched frame, the processed frame and the path
            // coverage. Its descriptor records path, transform, antialiasing and rule for
            // DescribeGraph.
            nodes[i] = new ClipNode(back, r._frames[i].Node, clip, antialias, rule,
                ClipNode.Describe(path, m, antialias, rule));
        }
        return new Image(nodes, delays, LoopCount, Metadata, SourceFormat);
    }

    /// <summary>Multiplies the colors by a 5x5 matrix.</summary>
    public Image ApplyColorMatrix(ColorMatrix matrix) => ApplyTone(new ColorMatrixStep(matrix));

    /// <summary>Gives every pixel the warm tone of an old darkroom print.</summary>
    public Image Sepia(float amount = 1) => ApplyColorMatrix(ColorMatrix.Sepia(amount));

    /// <summary>Converts every color to its gray value while keeping the alpha channel.</summary>
    public Image BlackWhite() => ApplyColorMatrix(ColorMatrix.BlackWhite);

    /// <summary>Gives colors the vivid reds and blues of postcard film.</summary>
    public Image Kodachrome() => ApplyColorMatrix(ColorMatrix.Kodachrome);
    /// <summary>Applies the lomograph color matrix and darkens the corners toward a dark green.</summary>
    public Image Lomograph() => ApplyColorMatrix(ColorMatrix.Lomograph)
        .Vignette(new Rgba32(0, 10, 0), radiusX: 0, radiusY: 0);
    /// <summary>Applies the instant-film color matrix with a warm vignette and glow.</summary>
    public Image Polaroid() => ApplyColorMatrix(ColorMatrix.Polaroid)
        .Vignette(new Rgba32(102, 34, 0), radiusX: 0, radiusY: 0)
        .Glow(new Rgba32(255, 153, 102, 128), radius: Width / 4.0);

    /// <summary>Shows the image as seen through a few kinds of color-vision deficiency — a depiction of the
    /// appearance, not a reliable accessibility test.</summary>
    public Image ColorBlindness(ColorBlindnessMode mode) => ApplyColorMatrix(ColorMatrix.ColorBlindness(mode));

    /// <summary>Scales the alpha channel by <paramref name="amount"/>.</summary>
    public Image Opacity(float amount) => ApplyColorMatrix(ColorMatrix.Opacity(amount));

    /// <summary>Draws an image or a gray/alpha mask over this one at a fixed place.</summary>
    /// <param name="overlay">RGB, gray, RGBA or gray-alpha, as large as needed; converted to this image's model.</param>
    /// <param name="linear">Blends working in linear light; costs a round trip through linear light.</param>
    public Image Composite(Image overlay, int x, int y, float opacity, bool linear) =>
        Composite(overlay, x, y, opacity, linear, BlendMode.Normal, AlphaComposition.SrcOver);

    /// <summary>Draws an image or a gray/alpha mask over this one, with Photoshop-style blend modes and alpha
    /// compositing. <paramref name="overlay"/> is RGB, gray, RGBA or gray-alpha.</summary>
    /// <remarks>
    /// <para>
    /// <paramref name="x"/> and <paramref name="y"/> place the overlay's top-left corner in this image's
    /// coordinates and may be negative; the part of the overlay that falls outside the image is ignored.
    /// </para>
    /// <para>
    /// <paramref name="opacity"/> scales the overlay's own coverage before anything else.
    /// </para>
    /// <para>
    /// <paramref name="linear"/> blends in linear light; this costs a round trip through linear light, so it is
    /// off by default.
    /// </para>
    /// </remarks>
    public Image Composite(Image overlay, int x = 0, int y = 0, float opacity = 1f, bool linear = false,
        BlendMode blend = BlendMode.Normal, AlphaComposition alpha = AlphaComposition.SrcOver) =>
        Composite(overlay, SrcOverArithmetic.Rounded, x, y, opacity, linear, blend, alpha);

    /// <summary>Draws <paramref name="overlay"/> over this image; see the main overload. A linear composite
    /// always uses <see cref="SrcOverArithmetic.Rounded"/>.</summary>
    public Image Composite(Image overlay, SrcOverArithmetic arithmetic, int x = 0, int y = 0, float opacity = 1f,
        bool linear = false, BlendMode blend = BlendMode.Normal, AlphaComposition alpha = AlphaComposition.SrcOver)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        // Each enum argument is checked against its defined names, so a value cast from an
        // out-of-range integer fails here instead of inside the node.
        if (!SrcOverArithmeticNames.IsDefined(arithmetic)) throw new ArgumentOutOfRangeException(nameof(arithmetic));
        // Written as a negated range test, so a NaN opacity, which compares false with both
        // bounds, is refused too.
        if (!(opacity >= 0 && opacity <= 1)) throw new ArgumentOutOfRangeException(nameof(opacity), "Opacity must be between 0 and 1.");
        // Widening to long keeps Math.Abs from overflowing on int.MinValue.
        if (Math.Abs((long)x) > MaxCompositeOffset) throw new ArgumentOutOfRangeException(nameof(x));
        if (Math.Abs((long)y) > MaxCompositeOffset) throw new ArgumentOutOfRangeException(nameof(y));
        if (!BlendNames.IsDefined(blend)) throw new ArgumentOutOfRangeException(nameof(blend));
        if (!BlendNames.IsDefined(alpha)) throw new ArgumentOutOfRangeException(nameof(alpha));
        // The base must be RGB or gray. The overlay may be any model except Lab; a CMYK overlay is
        // brought into the base's profile by the conversion below.
        if (Format.Model is not (ColorModel.Gray or ColorModel.Rgb) || overlay.Format.Model == ColorModel.Lab)
            throw new ImageOperationException("Composite works on RGB and gray images; convert CMYK and Lab first.");
        // Without an alpha channel the backdrop cannot become transparent. Only compositions that
        // keep an opaque backdrop opaque, such as SrcOver, are allowed; the others need an alpha
        // channel added first.
        if (!Format.HasAlpha && !BlendNames.KeepsOpaqueBackdropOpaque(alpha))
            throw new ImageOperationException($"Composition {alpha} would make an image without alpha transparent; add an alpha channel first.");
        // An overlay already in this image's profile, by identity or identical ICC bytes, is used
        // as it is. Any other overlay is converted into this image's profile, so both are blended
        // in the same encoding.
        var working = SameProfile(overlay.ColorProfile, ColorProfile)
            ? overlay : overlay.ConvertColor(ColorProfile);
        // Blending colors of two models is not defined.
        if (working.Format.Model != Format.Model)
            throw new ImageOperationException("The overlay could not be brought into the base's color model.");
        // back starts as this image. In linear mode, both back and the overlay are replaced by
        // their linear-light conversions before the nodes are built.
        var back = this;
        if (linear) { back = back.ToLinearLight(out var profile); working = working.ToLinearLight(out _); }
        // Only the overlay's first frame is used. The same node is composited onto every frame of
        // the base, so an animated overlay contributes its first frame throughout.
        var over = working._frames[0].Node;
        var nodes = new Node[back._frames.Length];
        var delays = new TimeSpan[nodes.Length];
        // A linear round trip is always rounded, whatever arithmetic was asked for.
        for (int i = 0; i < nodes.Length; i++)
        {
            // Each base frame gets its own composite node over its own node, and all of them point
            // at the one shared overlay node and the same offset.
            nodes[i] = new CompositeNode(back._frames[i].Node, over, x, y, opacity, blend, alpha,
                linear ? SrcOverArithmetic.Rounded : arithmetic);
            delays[i] = back._frames[i].Delay;
        }
        // The intermediate image carries back's metadata, which in linear mode names the linear
        // profile.
        var result = new Image(nodes, delays, LoopCount, back.Metadata, SourceFormat);
        // Converting back out of linear light rewrites the ICC data to the original profile.
        // WithMetadata then restores this image's full metadata, so EXIF, XMP and the rest come
        // through unchanged.
        return linear ? result.FromLinearLight(ColorProfile, Format).WithMetadata(Metadata) : result;
    }

    /// <summary>Whether two profiles are the same object or share the color model and the ICC bytes.</summary>
    private static bool SameProfile(ColorProfile a, ColorProfile b) =>
        ReferenceEquals(a, b) || (a.Model == b.Model && a.IccBytes.Span.SequenceEqual(b.IccBytes.Span));

    /// <summary>
    /// Pairs each node with its delay and its index. delays is indexed by the node count, so it
    /// must be at least as long as nodes. Only the contents of the arrays are used; the arrays
    /// themselves are not kept.
    /// </summary>
    internal Image(Node[] nodes, TimeSpan[] delays, int loopCount, ImageMetadata metadata, IImageFormat? sourceFormat)
    {
        _frames = new ImageFrame[nodes.Length];
        for (int i = 0; i < nodes.Length; i++) _frames[i] = new ImageFrame(nodes[i], delays[i], i);
        LoopCount = loopCount;
        Metadata = metadata;
        SourceFormat = sourceFormat;
    }

    /// <summary>
    /// These describe frame 0. Other frames may differ in size, which is why Crop, Clip and the
    /// scans check each frame on its own.
    /// </summary>
    public int Width => _frames[0].Width;
    public int Height => _frames[0].Height;
    public PixelFormat Format => _frames[0].Format;
    public int FrameCount => _frames.Length;
    public IReadOnlyList<ImageFrame> Frames => _frames;
    public int LoopCount { get; }
    public ImageMetadata Metadata { get; }
    public IImageFormat? SourceFormat { get; }

    public Image Crop(int x, int y, int width, int height) => Crop(new ImageRect(x, y, width, height));

    public Image Crop(ImageRect rect)
    {
        // An empty rectangle would give a zero-sized frame, so it is refused.
        if (rect.IsEmpty) throw new ArgumentOutOfRangeException(nameof(rect), "Crop rectangle is empty.");
        // The rectangle is checked against every frame, not only the first, because it is applied
        // to each frame unchanged.
        foreach (var f in _frames)
            if (!rect.IsInside(f.Width, f.Height)) throw new ArgumentOutOfRangeException(nameof(rect), "Crop rectangle lies outside the image.");
        // CropNodeFor may push the window into a decode source or beneath an orientation node, so
        // cropping a freshly loaded image can decode fewer pixels.
        return Map(static (n, r) => CropNodeFor(n, r), rect);
    }

    public Image ConvertTo(PixelFormat format)
    {
        // The kind of conversion is decided from frame 0's format.
        var from = _frames[0].Format;
        // Any model change other than between gray and RGB goes through a color conversion. RGB to
        // CMYK, for example, converts to the default CMYK profile with black point compensation at
        // the requested sample type. It then calls ConvertTo again, which now sees equal models
        // and only adjusts the layout, such as the alpha channel.
        if (from.Model != format.Model &&
            !((from.Model is ColorModel.Gray or ColorModel.Rgb) && format.Model is ColorModel.Gray or ColorModel.Rgb))
        {
            // A model change is a color conversion: it goes through the source profile and the target's default.
            return ConvertColorCore(OneImage.ColorProfile.DefaultFor(format.Model),
                RenderingIntent.RelativeColorimetric, true, format.Sample).ConvertTo(format);
        }
        // Lab is a float space and cannot be cast to integers.
        foreach (var f in _frames)
        {
            var src = f.Format;
            // Lab must be F32 on both sides: casting Lab floats to integer samples, or integers
            // into Lab, is refused for every frame.
            if ((src.Model == ColorModel.Lab && src.Sample != SampleType.F32) ||
                (format.Model == ColorModel.Lab && format.Sample != SampleType.F32))
                throw new ImageOperationException($"Cannot convert {src} to {format}.");
        }
        // A gray or RGB tone chain takes the conversion as one more step of the chain.
        return Map(static (n, f) => n.Format == f ? n
            : n is ToneNode && n.Format.Model is ColorModel.Gray or ColorModel.Rgb &&
              f.Model is ColorModel.Gray or ColorModel.Rgb
                ? ToneNode.Build(n, new ConvertStep(f))
                : new ConvertNode(n, f), format);
    }

    /// <summary>
    /// The canvas is built from frame 0 only; the other frames are not carried over.
    /// </summary>
    public Canvas ToCanvas() => new Canvas(_frames[0].Node);

    /// <summary>Drops every decoded-source buffer so lazy <see cref="Image"/> pipelines release source memory.</summary>
    public void ReleaseDecodedPixels()
    {
        foreach (var f in _frames) f.ReleaseDecodedPixels();
    }

    /// <summary>Renders a rectangle of the first frame into a caller-owned buffer.</summary>
    public void CopyPixelsTo<T>(Span<T> destination, ImageRect rect, int maxDegree = 0,
        CancellationToken cancellationToken = default) where T : unmanaged, IPixel<T> =>
        _frames[0].CopyPixelsTo(destination, rect, maxDegree, cancellationToken);

    /// <summary>As the compact overload; with <paramref name="useRegionCache"/> off every render rebuilds its
    /// working buffers.</summary>
    public void CopyPixelsTo<T>(Span<T> destination, ImageRect rect, bool useRegionCache, int maxDegree = 0,
        CancellationToken cancellationToken = default) where T : unmanaged, IPixel<T> =>
        _frames[0].CopyPixelsTo(destination, rect, useRegionCache, maxDegree, cancellationToken);

    /// <summary>
    /// Renders frame 0 only, at full size, into a new array of T.
    /// </summary>
    public T[] ToArray<T>(int maxDegree = 0, CancellationToken cancellationToken = default) where T : unmanaged, IPixel<T> =>
        _frames[0].ToArray<T>(maxDegree, cancellationToken);

    /// <summary>
    /// Writes frame 0's graph depth first, one line per node: two spaces of indent per level, then
    /// the node's descriptor, size and format. Inputs are pushed in reverse order so the first
    /// input is printed first. No visited set is kept, so a node reached through two paths is
    /// printed under each of them.
    /// </summary>
    public string DescribeGraph()
    {
        var sb = new System.Text.StringBuilder();
        var stack = new Stack<(Node node, int depth)>();
        stack.Push((_frames[0].Node, 0));
        while (stack.Count > 0)
        {
            var (node, depth) = stack.Pop();
            // A line reads like '  descriptor -> 640x480 format', with the indent showing how many
            // nodes lie between this one and the root.
            sb.Append(' ', depth * 2).Append(node.Descriptor).Append(" -> ")
              .Append(node.Width).Append('x').Append(node.Height).Append(' ').Append(node.Format).Append('\n');
            for (int i = node.Inputs.Length - 1; i >= 0; i--) stack.Push((node.Inputs[i], depth + 1));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Wraps a single node as a one-frame image with loop count 0, empty metadata and no source
    /// format.
    /// </summary>
    internal static Image FromNode(Node node, TimeSpan delay = default) =>
        new(new[] { node }, new[] { delay }, 0, ImageMetadata.Empty, null);

    /// <summary>A one-frame image of <paramref name="pixels"/>, rows of <paramref name="width"/> packed one after another.</summary>
    internal static Image FromPixels<T>(ReadOnlySpan<T> pixels, int width, int height) where T : unmanaged, IPixel<T>
    {
        var canvas = new Canvas(width, height, T.Format);
        canvas.CopyFrom(pixels, new ImageRect(0, 0, width, height));
        return canvas.Snapshot();
    }

    /// <summary>Builds the lazy node behind a crop. Cropping a decode source narrows it, and cropping the
    /// rotation that orients it moves the window back onto the source.</summary>
    private static Node CropNodeFor(Node n, ImageRect r) => n switch
    {
        DecodeSourceNode s when s.TryPushRegion(r) is { } narrowed => narrowed,
        OrientNode o => o.WithInput(CropNodeFor(o.Inputs[0], o.RequiredInput(0, r))),
        _ => new CropNode(n, r),
    };

    /// <summary>
    /// Central builder for per-frame operations. op is applied to every frame's node with the same
    /// arg, and delays, loop count, metadata and source format are carried over unchanged. Callers
    /// pass static lambdas and bundle their values into arg, so the lambdas capture nothing.
    /// </summary>
    private Image Map<TArg>(Func<Node, TArg, Node> op, TArg arg)
    {
        var nodes = new Node[_frames.Length];
        var delays = new TimeSpan[_frames.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            nodes[i] = op(_frames[i].Node, arg);
            delays[i] = _frames[i].Delay;
        }
        return new Image(nodes, delays, LoopCount, Metadata, SourceFormat);
    }

    /// <summary>Reduces the image to a fixed palette and dithers the rounding error away. Unlike
    /// <see cref="Quantize"/>, the palette is given exactly.</summary>
    /// <param name="palette">Colors to use; 1 to 65,536 entries.</param>
    /// <param name="scale">How much rounding error is passed on.</param>
    /// <param name="fastMatch">Uses the faster color match.</param>
    public Image Dither(IReadOnlyList<Rgba32> palette, Dither dither = OneImage.Dither.FloydSteinberg,
        float scale = 1f, bool fastMatch = true, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(palette);
        // The palette holds 1 to 65,536 colors inclusive; an empty palette would leave nothing to
        // map to.
        if (palette.Count == 0 || palette.Count > 65536)
            throw new ArgumentException("A palette needs 1 to 65,536 entries.", nameof(palette));
        if (!Enum.IsDefined(dither)) throw new ArgumentOutOfRangeException(nameof(dither));
        // A scale of 0 is allowed, so no rounding error is passed on. NaN, infinity and negative
        // values are refused.
        if (!float.IsFinite(scale) || scale < 0) throw new ArgumentOutOfRangeException(nameof(scale));
        // Every frame is checked before anything is built.
        CheckQuantizable("Dither");
        // The palette is flattened to R, G, B, A bytes, four per entry in palette order, so two
        // colors become eight bytes. The node receives this new array, so later changes to the
        // caller's list do not reach it.
        var flat = new byte[palette.Count * 4];
        for (int i = 0; i < palette.Count; i++)
        {
            var c = palette[i];
            flat[i * 4] = c.R; flat[i * 4 + 1] = c.G; flat[i * 4 + 2] = c.B; flat[i * 4 + 3] = c.A;
        }
        return Map(static (n, p) => new OneImage.Ops.Quantize.DitherNode(n, p.flat, p.dither, p.scale, p.fastMatch),
            (flat, dither, scale, fastMatch));
    }

    /// <summary>Two-color dithering, by default with an ordered 8×8 Bayer pattern, white and black.</summary>
    public Image BinaryDither(Dither dither = OneImage.Dither.Bayer8x8,
        Rgba32? upper = null, Rgba32? lower = null, float scale = 1f, bool fastMatch = true) =>
        Dither(new[] { upper ?? new Rgba32(255, 255, 255), lower ?? new Rgba32(0, 0, 0) }, dither, scale, fastMatch);

    // Quantization is defined for gray and RGB pixels only.
    private void CheckQuantizable(string op)
    {
        // Every frame is checked, since a later frame could carry a different model than frame 0.
        foreach (var frame in _frames)
        {
            var model = frame.Format.Model;
            if (model is not (ColorModel.Gray or ColorModel.Rgb))
                throw new ImageOperationException($"{op} is not defined for {frame.Format}.");
        }
    }

    /// <summary>Fills an arbitrary <see cref="OneImage.Drawing.Path"/> with <paramref name="brush"/>.
    /// <paramref name="linear"/> blends in linear light.</summary>
    public Image Fill(OneImage.Drawing.Brush brush, OneImage.Drawing.Path path, bool antialias = true,
        IntersectionRule rule = IntersectionRule.NonZero, float opacity = 1, BlendMode blend = BlendMode.Normal,
        AlphaComposition composition = AlphaComposition.SrcOver, bool linear = false,
        Matrix3x2? transform = null, OneImage.Drawing.Path clip = null, IntersectionRule clipRule = IntersectionRule.NonZero)
    {
        // FillSettings.Check validates every option against this image's format once; FillCore
        // then builds the per-frame nodes.
        ArgumentNullException.ThrowIfNull(brush); ArgumentNullException.ThrowIfNull(path);
        var s = FillSettings.Check(antialias, rule, opacity, blend, composition, linear, transform, Format, clip, clipRule);
        return FillCore(brush, path, s);
    }

    /// <summary>As the overload above with the coverage arithmetic chosen.</summary>
    public Image Fill(OneImage.Drawing.Brush brush, OneImage.Drawing.Path path, SrcOverArithmetic arithmetic,
        bool antialias = true, IntersectionRule rule = IntersectionRule.NonZero, float opacity = 1,
        BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver, bool linear = false,
        Matrix3x2? transform = null, OneImage.Drawing.Path clip = null, IntersectionRule clipRule = IntersectionRule.NonZero)
    {
        ArgumentNullException.ThrowIfNull(brush); ArgumentNullException.ThrowIfNull(path);
        // Identical to the overload above except that the chosen arithmetic is passed on to
        // FillSettings.Check.
        var s = FillSettings.Check(antialias, rule, opacity, blend, composition, linear, transform, Format, clip, clipRule, arithmetic);
        return FillCore(brush, path, s);
    }

    public Image Fill(Rgba32 color, OneImage.Drawing.Path path, SrcOverArithmetic arithmetic, bool antialias = true,
        IntersectionRule rule = IntersectionRule.NonZero, float opacity = 1, BlendMode blend = BlendMode.Normal,
        AlphaComposition composition = AlphaComposition.SrcOver, bool linear = false,
        Matrix3x2? transform = null, OneImage.Drawing.Path clip = null, IntersectionRule clipRule = IntersectionRule.NonZero) =>
        Fill(OneImage.Drawing.Brush.Solid(color), path, arithmetic, antialias, rule, opacity, blend, composition, linear, transform, clip, clipRule);

    /// <summary>
    /// The color becomes a solid brush, which FillCore later recognizes through TryGetSolid and
    /// treats specially on the linear paths.
    /// </summary>
    public Image Fill(Rgba32 color, OneImage.Drawing.Path path, bool antialias = true,
        IntersectionRule rule = IntersectionRule.NonZero, float opacity = 1, BlendMode blend = BlendMode.Normal,
        AlphaComposition composition = AlphaComposition.SrcOver, bool linear = false,
        Matrix3x2? transform = null, OneImage.Drawing.Path clip = null, IntersectionRule clipRule = IntersectionRule.NonZero) =>
        Fill(OneImage.Drawing.Brush.Solid(color), path, antialias, rule, opacity, blend, composition, linear, transform, clip, clipRule);

    /// <summary>Fills the whole image with one color.</summary>
    public Image Fill(Rgba32 color, float opacity = 1, BlendMode blend = BlendMode.Normal,
        AlphaComposition composition = AlphaComposition.SrcOver, bool linear = false) =>
        Fill(OneImage.Drawing.Brush.Solid(color), EverythingPath, antialias: false, opacity: opacity,
            blend: blend, composition: composition, linear: linear);

    /// <summary>Replaces the image's colors with <paramref name="color"/>, including its alpha in formats that
    /// have an alpha channel; in formats without one the color is drawn over the image.</summary>
    public Image Clear(Rgba32 color) =>
        Fill(OneImage.Drawing.Brush.Solid(color), EverythingPath, antialias: false,
            composition: Format.HasAlpha ? AlphaComposition.Src : AlphaComposition.SrcOver);

    // A box longer than every axis this image could have, so a translated path stays covered.
    private static readonly OneImage.Drawing.Path EverythingPath =
        OneImage.Drawing.Path.Rectangle(-1, -1, 16777218f, 16777218f);

    /// <summary>
    /// Frame 0's node.
    /// </summary>
    internal Node Root => _frames[0].Node;

    /// <summary>
    /// Builds the fill nodes along one of three paths. The first is a plain fill on the encoded
    /// values, the second an 8-bit linear-light blend done inside the fill plan, and the third a
    /// full round trip through the linear-light profile. The plan is created once and shared by
    /// every frame; only the path raster and the clip coverage are built per frame, at each frame's
    /// own size.
    /// </summary>
    internal Image FillCore(OneImage.Drawing.Brush brush, OneImage.Drawing.Path path, in FillSettings s,
        FillLabel label = null)
    {
        var nodes = new Node[_frames.Length];
        var delays = new TimeSpan[nodes.Length];
        // Delays are copied up front because all three paths reuse them.
        for (int i = 0; i < nodes.Length; i++) delays[i] = _frames[i].Delay;
        if (!s.Linear)
        {
            // A non-linear fill blends directly on the encoded values of the image's own format.
            var plan = FillPlan.Create(Format, brush, s);
            for (int i = 0; i < nodes.Length; i++)
            {
                var frame = _frames[i].Node;
                // Each frame gets its own raster of the path, using the settings' transform and
                // flattening tolerance, plus the optional clip coverage.
                nodes[i] = new FillNode(frame, new RasterSource(path, s.Transform, frame.Width, frame.Height, s.Tolerance),
                    plan, FillNode.Describe("fill", brush, path, s, label), ClipSource(s, frame));
            }
            return new Image(nodes, delays, LoopCount, Metadata, SourceFormat);
        }
        // Linear fills: the brush is evaluated in linear light, a solid color converted once up front.
        if (UsesLinear8)
        {
            // The pixels are blended in 8-bit linear light directly; the brush is linearized with the format's
            // default color map.
            float[] stops = brush.TryGetSolid(out var singleColor) ? FillPlan.LinearSolid8(singleColor, Format) : null;
            // A solid brush keeps its color because the precomputed stops already hold its linear
            // value. Any other brush is linearized through the default color map of the format's
            // model.
            var linear = stops is not null ? brush : brush.Linearized(ColorMap.Default(Format.Model));
            var plan = FillPlan.CreateLinear8(Format, linear, s, stops);
            for (int i = 0; i < nodes.Length; i++)
            {
                var frame = _frames[i].Node;
                nodes[i] = new FillNode(frame, new RasterSource(path, s.Transform, frame.Width, frame.Height, s.Tolerance),
                    plan, FillNode.Describe("fill", brush, path, s, label), ClipSource(s, frame));
            }
            return new Image(nodes, delays, LoopCount, Metadata, SourceFormat);
        }
        // Full round trip: the frames are converted to linear light, the fill runs there, and the
        // result is converted back afterwards.
        var linearImage = ToLinearLight(out var profile);
        // A solid color is converted once, through the image's own profile, into linear
        // premultiplied floats instead of being converted per pixel.
        var solid = brush.TryGetSolid(out var color) ? LinearSolid(color, profile, linearImage.Format) : null;
        // Other brushes are linearized with a color map built from this image.
        var linearBrush = solid is not null ? brush : brush.Linearized(ColorMap.Create(this));
        var linearPlan = FillPlan.Create(linearImage.Format, linearBrush, s, solid);
        // The path masks are kept so the select step below can reuse the same coverage for each
        // frame.
        var masks = new RasterSource[nodes.Length];
        var fills = new Node[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            var frame = linearImage._frames[i].Node;
            masks[i] = new RasterSource(path, s.Transform, frame.Width, frame.Height, s.Tolerance);
            fills[i] = new FillNode(frame, masks[i], linearPlan, FillNode.Describe("fill", brush, path, s, label), ClipSource(s, frame));
        }
        // The filled linear frames are converted back into this image's original profile and
        // format.
        var filled = new Image(fills, delays, LoopCount, linearImage.Metadata, SourceFormat)
            .FromLinearLight(profile, Format);
        // Each output frame is a select node over the untouched original frame, the round-tripped
        // fill and the same path mask, so it has both sets of pixels and the coverage that
        // separates them.
        for (int i = 0; i < nodes.Length; i++) nodes[i] = new FillSelectNode(_frames[i].Node, filled._frames[i].Node, masks[i],
            FillNode.Describe("fill-linear", brush, path, s, label));
        return new Image(nodes, delays, LoopCount, Metadata, SourceFormat);
    }

    /// <summary>Whether a linear fill can blend in 8-bit linear light directly: the format supports it and the
    /// pixels carry no embedded profile of their own color model.</summary>
    private bool UsesLinear8
    {
        get
        {
            if (!FillPlan.CanBlendLinear8(Format)) return false;
            var profile = Metadata.EmbeddedColorProfile;
            // An embedded profile of the pixels' own model means the default color map would not
            // describe the data, so such images take the full round trip. An embedded profile of
            // another model is ignored here, just as the ColorProfile property ignores it.
            return profile is null || profile.Model != Format.Model;
        }
    }

    /// <summary>The coverage of the fill's clip path for a frame, or null when the fill has no clip.</summary>
    private static RasterSource ClipSource(in FillSettings s, Node n) => s.Clip is not null
        ? new RasterSource(s.Clip, Matrix3x2.Identity, n.Width, n.Height, s.Tolerance) : null;

    /// <summary>
    /// Converts one color into the linear-light, premultiplied F32 values a fill plan expects. It
    /// renders a 1×1 image through the same ToLinearLight conversion the frames take. The result
    /// holds ChannelCount floats for the linear format's model with alpha: four for RGB, two for
    /// gray.
    /// </summary>
    private static float[] LinearSolid(Rgba32 color, ColorProfile original, PixelFormat linearFormat)
    {
        // The canvas is disposed when the method returns, after the single pixel has been rendered
        // from it.
        using var one = new Canvas(1, 1, PixelFormat.Rgba8);
        one.CopyFrom<Rgba32>(new[] { color }, new ImageRect(0, 0, 1, 1));
        var image = one.View();
        // The fill profile is Gray or Rgb, and the linear variants cover both; keeping the alpha channel makes
        // one GrayAlpha brush serve opaque gray and alpha images.
        if (original.Model == ColorModel.Gray) image = image.ConvertTo(PixelFormat.GrayAlpha8);
        // Assigning the original profile first makes the linear conversion start from the image's
        // own encoding rather than from the canvas default.
        var linear = image.AssignProfile(original).ToLinearLight(out _);
        var format = new PixelFormat(linearFormat.Model, SampleType.F32, AlphaMode.Premultiplied);
        var values = new float[format.ChannelCount];
        // The render writes straight into the float array viewed as bytes, with one worker and no
        // cancellation.
        Render.ReadRegion(linear._frames[0].Node, new ImageRect(0, 0, 1, 1), OneImage.Kernels.SpanCast.AsBytes(values.AsSpan()), 0, format,
            RenderContext.Create(1, CancellationToken.None));
        // The buffers used by the render are returned.
        Node.ReleaseAfterSave([linear._frames[0].Node]);
        return values;
    }

    /// <summary>Pixelates the image with <c>PixelateNode</c>.</summary>
    public Image Pixelate(int size = 4)
    {
        // A size of 1 would map every pixel to itself, so the image is returned as it is and no
        // node is built.
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);
        return size == 1 ? this : Map(static (n, s) => new PixelateNode(n, s), size);
    }

    /// <summary>Oil-paint effect.</summary>
    public Image OilPaint(int levels = 10, int brushSize = 15)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(levels, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(levels, 1024);
        ArgumentOutOfRangeException.ThrowIfLessThan(brushSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(brushSize, byte.MaxValue);
        // The last two node arguments derive from brushSize as brushSize/2 and (brushSize−1)/2.
        // They differ by one for even sizes: 15 gives 7 and 7, while 16 gives 8 and 7.
        return Map(static (n, a) => new OilPaintNode(n, a.levels, a.brushSize, a.brushSize / 2,
            (a.brushSize - 1) / 2), (levels, brushSize));
    }

    /// <summary>Reproduces ImageSharp's oil-paint edges for output compared against that implementation; a
    /// deliberately different off-by-one, not better.</summary>
    internal Image OilPaintAsImageSharp(int levels, int brushSize) =>
        Map(static (n, a) => new OilPaintNode(n, a.levels, a.brushSize, a.brushSize >> 1, 0), (levels, brushSize));

    /// <summary>Darkens the corners toward <paramref name="color"/> (black by default).</summary>
    /// <param name="area">Restricts the effect and the bounding ellipse to this rectangle instead of the whole
    /// image, in the image's own coordinates.</param>
    public Image Vignette(Rgba32? color = null, double radiusX = 0, double radiusY = 0, ImageRect? area = null)
    {
        // Radii of 0 are allowed; CheckRadius refuses only negative and non-finite values.
        CheckRadius(radiusX, nameof(radiusX));
        CheckRadius(radiusY, nameof(radiusY));
        // The area is checked against frame 0's size.
        CheckArea(area);
        // A missing color becomes opaque black.
        return Map(static (n, a) => new RadialOverlayNode(n, RadialKind.Vignette, a.color,
            a.radiusX, a.radiusY, a.area), (color: color ?? new Rgba32(0, 0, 0, 255), radiusX, radiusY, area));
    }

    /// <summary>Adds a glow toward <paramref name="color"/> (black by default) of width
    /// <paramref name="radius"/>.</summary>
    /// <param name="area">As for <see cref="Vignette"/>.</param>
    public Image Glow(Rgba32? color = null, double radius = 0, ImageRect? area = null)
    {
        CheckRadius(radius, nameof(radius));
        CheckArea(area);
        // Glow uses only the first radius slot of the node; the second is passed as 0.
        return Map(static (n, a) => new RadialOverlayNode(n, RadialKind.Glow, a.color, a.radius, 0, a.area),
            (color: color ?? new Rgba32(0, 0, 0, 255), radius, area));
    }

    /// <summary>Blurs like a camera with a wide lens — a soft glow around every bright point.</summary>
    public Image BokehBlur(int radius = 32, int components = 2, double gamma = 3,
        EdgeMode edge = EdgeMode.Clamp)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(radius, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(radius, 255);
        ArgumentOutOfRangeException.ThrowIfLessThan(components, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(components, 6);
        // Written as negated comparisons, so a NaN gamma fails as well; the accepted range is
        // above 0 up to 8.
        if (!(gamma > 0) || !(gamma <= 8)) throw new ArgumentOutOfRangeException(nameof(gamma), "Gamma must be greater than 0 and at most 8.");
        FilterEdge.Validate(edge);
        return Map(static (n, a) => new BokehNode(n, a.radius, a.components, a.gamma, a.edge),
            (radius, components, gamma, edge));
    }

    /// <summary>Sharpens with a Gaussian high-pass instead of an unsharp mask: the image minus its own blur.</summary>
    public Image GaussianSharpen(double sigma = 3, bool linear = false, EdgeMode edge = EdgeMode.Clamp)
    {
        CheckSigma(sigma, nameof(sigma));
        // The sharpen kernel is always convolved directly, with no shrink fallback, so sigma is
        // capped where GaussianRadius passes MaxRadius. Sigma 42 gives radius ceil(126) = 126 and
        // is accepted, while 42.4 gives ceil(127.2) = 128 and is refused.
        if (GaussianRadius(sigma) > MaxRadius)
            throw new ArgumentOutOfRangeException(nameof(sigma), $"Sigma is limited to 42 (kernel radius {MaxRadius}).");
        FilterEdge.Validate(edge);
        // Sigma 0 would be an identity kernel, so the image is returned as it is.
        return sigma == 0 ? this : Map(static (n, a) => BuildGaussianSharpen(n, a.sigma, a.linear, a.edge),
            (sigma, linear, edge));
    }

    /// <summary>Outlines edges; the gray result is the default.</summary>
    public Image DetectEdges(EdgeDetector detector = EdgeDetector.Sobel, bool grayscale = true,
        EdgeMode edge = EdgeMode.Clamp)
    {
        if (!Enum.IsDefined(detector)) throw new ArgumentOutOfRangeException(nameof(detector));
        FilterEdge.Validate(edge);
        return Map(static (n, a) => new EdgeDetectNode(n, a.detector, a.grayscale, a.edge),
            (detector, grayscale, edge));
    }

    /// <summary>Crops away the border regions whose entropy — the information in the brightness distribution —
    /// is at or below <paramref name="threshold"/> times the largest entropy any block has.</summary>
    /// <param name="threshold">0 crops nothing, 1 crops everything below the most complex block.</param>
    public Image EntropyCrop(float threshold = 0.5f, CancellationToken cancellationToken = default)
    {
        // The negated range test also refuses a NaN threshold.
        if (!(threshold >= 0 && threshold <= 1)) throw new ArgumentOutOfRangeException(nameof(threshold), "Threshold must be between 0 and 1.");
        // The box is the union over the frames, limited to the smallest frame.
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        // The start values make the first non-empty box win every min and max, and right stays −1
        // until some frame finds a box.
        int frameWidth = int.MaxValue, frameHeight = int.MaxValue;
        // One render context, with its cancellation token, is shared by the scans of all frames.
        // Each frame is rendered and scanned now, not lazily.
        var context = RenderContext.Create(0, cancellationToken);
        foreach (var frame in _frames)
        {
            var box = EntropyScan.Find(frame.Node, threshold, context);
            if (!box.IsEmpty)
            {
                left = Math.Min(left, box.X);
                top = Math.Min(top, box.Y);
                right = Math.Max(right, box.Right);
                bottom = Math.Max(bottom, box.Bottom);
            }
            // The smallest frame size is tracked so the union can be clipped to an area that every
            // frame contains.
            frameWidth = Math.Min(frameWidth, frame.Width);
            frameHeight = Math.Min(frameHeight, frame.Height);
        }
        // No frame produced a box, so there is nothing to crop.
        if (right < 0) return this;
        right = Math.Min(right, frameWidth);
        bottom = Math.Min(bottom, frameHeight);
        // A crop is built only if the clipped box is non-empty and differs from the full smallest
        // frame. Take frames of 100×80 and 90×80 with boxes (10,5)–(95,70) and (0,0)–(60,60). They
        // unite to (0,0)–(95,70), which is clipped to (0,0)–(90,70), giving a 90×70 crop.
        return right > left && bottom > top && (left != 0 || top != 0 || right != frameWidth || bottom != frameHeight)
            ? Crop(left, top, right - left, bottom - top) : this;
    }

    private static void CheckRadius(double radius, string name)
    {
        // The negated test rejects NaN along with negative values, and zero is allowed.
        if (!(radius >= 0) || !double.IsFinite(radius))
            throw new ArgumentOutOfRangeException(name, "Radius must be finite and not negative.");
    }

    private void CheckArea(ImageRect? area)
    {
        // A null area means the whole image; a given area is checked against frame 0's size.
        if (area is { } a && (a.IsEmpty || !a.IsInside(Width, Height)))
            throw new ArgumentOutOfRangeException(nameof(area), "The area must be a non-empty rectangle inside the image.");
    }

    /// <summary>
    /// Turns the normalized Gaussian G into the one-axis kernel 2δ − G and applies it on both axes:
    /// every weight is negated and 2 is added at the center. For sigma 1 (radius 3), the center
    /// weight 0.399 becomes 1.601 and the nearest neighbors become about −0.242. The kernel still
    /// sums to 1, so flat areas pass unchanged, and the spec asks for clamping between the
    /// horizontal and vertical pass.
    /// </summary>
    private static ConvolveNode BuildGaussianSharpen(Node n, double sigma, bool linear, EdgeMode edge)
    {
        int radius = GaussianRadius(sigma);
        var weights = GaussianWeights(sigma);
        var high = new float[weights.Length];
        for (int i = 0; i < high.Length; i++) high[i] = -weights[i];
        high[radius] += 2;
        var spec = new ConvolveSpec
        {
            RadiusX = radius,
            RadiusY = radius,
            Horizontal = high,
            Vertical = high,
            ClampBetweenPasses = true,
        };
        return new ConvolveNode(n, spec, linear, edge, new OpDescriptor("gaussian_sharpen",
            new OpParameter("sigma", sigma), new OpParameter("linear", linear),
            new OpParameter("edge", edge.ToString().ToLowerInvariant())));
    }

    /// <summary>Evens out the brightness distribution: <see cref="HistogramEqualizationMethod.Global"/> pools
    /// the whole image, the adaptive methods pool each pixel's neighborhood.</summary>
    public Image HistogramEqualization(HistogramEqualizationMethod method = HistogramEqualizationMethod.Global,
        int luminanceLevels = 256, bool clipHistogram = false, int clipLimit = 350, int tiles = 8)
    {
        if (!Enum.IsDefined(method)) throw new ArgumentOutOfRangeException(nameof(method));
        ArgumentOutOfRangeException.ThrowIfLessThan(luminanceLevels, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(luminanceLevels, 65536);
        ArgumentOutOfRangeException.ThrowIfLessThan(clipLimit, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(tiles, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(tiles, 1024);
        // Only the tiled method has this joint bound: tiles² × luminanceLevels must stay at or
        // below 2^24. Eight tiles of 256 levels give 16,384, 64 tiles of 4,096 levels reach the
        // limit exactly, and 1,024 tiles of 256 levels are refused.
        if (method == HistogramEqualizationMethod.AdaptiveTileInterpolation && (long)tiles * tiles * luminanceLevels > 1L << 24)
            throw new ArgumentOutOfRangeException(nameof(tiles), "tiles² × luminanceLevels is too large.");
        return Map(static (n, a) => new EqualizeNode(n, a.method, a.luminanceLevels, a.clipHistogram,
            a.clipLimit, a.tiles), (method, luminanceLevels, clipHistogram, clipLimit, tiles));
    }

    public Image GaussianBlur(double sigma, double? sigmaY = null, bool linear = true, EdgeMode edge = EdgeMode.Clamp)
    {
        // A missing sigmaY copies sigma, giving a round blur. Either axis may be zero, and when
        // both are zero BuildGaussian returns the frame unchanged.
        double sy = sigmaY ?? sigma;
        CheckSigma(sigma, nameof(sigma));
        CheckSigma(sy, nameof(sigmaY));
        FilterEdge.Validate(edge);
        return Map(static (n, a) => BuildGaussian(n, a.sigma, a.sy, a.linear, a.edge), (sigma, sy, linear, edge));
    }

    public Image BoxBlur(int radius, bool linear = true, EdgeMode edge = EdgeMode.Clamp)
    {
        // The radius runs from 1 to 4,096; radii above 48 take the shrink-blur-grow or small-image
        // path in BuildBox.
        ArgumentOutOfRangeException.ThrowIfLessThan(radius, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(radius, 4096);
        FilterEdge.Validate(edge);
        return Map(static (n, a) => BuildBox(n, a.radius, a.linear, a.edge), (radius, linear, edge));
    }

    /// <summary>Sharpens with the classic unsharp mask; <paramref name="amount"/> of 0 returns the image unchanged.</summary>
    public Image Sharpen(double amount = 1, double radius = 1, double threshold = 0, bool linear = true,
        EdgeMode edge = EdgeMode.Clamp)
    {
        // The amount may be negative; only non-finite values are refused here.
        if (!double.IsFinite(amount)) throw new ArgumentOutOfRangeException(nameof(amount));
        CheckSigma(radius, nameof(radius));
        if (!(threshold >= 0 && threshold <= 1)) throw new ArgumentOutOfRangeException(nameof(threshold), "Threshold must be between 0 and 1.");
        FilterEdge.Validate(edge);
        return Map(static (n, a) => BuildSharpen(n, a.amount, a.radius, a.threshold, a.linear, a.edge),
            (amount, radius, threshold, linear, edge));
    }

    /// <summary>Convolves with an explicit kernel; passing no divisor uses the kernel's sum, or 1 when it
    /// sums to zero (an edge detector), which is the classic convention.</summary>
    public Image Convolve(ReadOnlySpan<float> kernel, int kernelWidth, int kernelHeight,
        double divisor = 0, double offset = 0, bool linear = true, EdgeMode edge = EdgeMode.Clamp) =>
        ConvolveCore(kernel, kernelWidth, kernelHeight, divisor, offset, linear, edge, allowSeparable: true);

    /// <inheritdoc cref="Convolve(ReadOnlySpan{float},int,int,double,double,bool,EdgeMode)"/>
    public Image Convolve(float[,] kernel, double divisor = 0, double offset = 0, bool linear = true,
        EdgeMode edge = EdgeMode.Clamp)
    {
        ArgumentNullException.ThrowIfNull(kernel);
        // The first array dimension is the row (height) and the second the column. The kernel is
        // flattened row-major, so kernel[y, x] lands at y·width + x.
        int height = kernel.GetLength(0), width = kernel.GetLength(1);
        var flat = new float[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                flat[y * width + x] = kernel[y, x];
        return ConvolveCore(flat, width, height, divisor, offset, linear, edge, allowSeparable: true);
    }

    /// <param name="radius">The window is the (2·radius+1)² square.</param>
    public Image Median(int radius, EdgeMode edge = EdgeMode.Clamp)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(radius, 1);
        // The radius runs from 1 to 127, so the window runs from 3×3 to 255×255.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(radius, 127);
        FilterEdge.Validate(edge);
        return Map(static (n, a) => new MedianNode(n, a.radius, a.edge), (radius, edge));
    }

    /// <param name="scale">Multiplies the magnitude.</param>
    public Image Sobel(double scale = 1, EdgeMode edge = EdgeMode.Clamp)
    {
        // The scale must be positive and finite; the negated test also refuses NaN.
        if (!(scale > 0) || !double.IsFinite(scale))
            throw new ArgumentOutOfRangeException(nameof(scale));
        FilterEdge.Validate(edge);
        return Map(static (n, a) => new SobelNode(n, a.scale, a.edge), (scale, edge));
    }

    /// <summary>
    /// Validates a user kernel and resolves its divisor. It then builds either a separable spec,
    /// when the kernel is an outer product, or a full 2-D spec with pre-divided weights, and keeps
    /// the raw weights as text in the descriptor.
    /// </summary>
    internal Image ConvolveCore(ReadOnlySpan<float> kernel, int kernelWidth, int kernelHeight,
        double divisor, double offset, bool linear, EdgeMode edge, bool allowSeparable)
    {
        // A kernel is defined around a center pixel: even dimensions would need half-pixel anchors.
        if (kernelWidth < 1 || kernelHeight < 1 || kernelWidth % 2 == 0 || kernelHeight % 2 == 0)
            throw new ArgumentException("Kernel width and height must be odd and positive.");
        // Compared in long, so a large width times height cannot overflow before the check.
        if (kernel.Length != (long)kernelWidth * kernelHeight)
            throw new ArgumentException("The kernel length does not match its width and height.", nameof(kernel));
        // The radius is half the size rounded down, so a 255-wide kernel has radius 127, the
        // largest allowed.
        if (kernelWidth / 2 > MaxRadius || kernelHeight / 2 > MaxRadius)
            throw new ArgumentOutOfRangeException(nameof(kernel), $"Kernel radius is limited to {MaxRadius}.");
        if (!double.IsFinite(divisor) || !double.IsFinite(offset))
            throw new ArgumentOutOfRangeException(nameof(divisor), "Divisor and offset must be finite.");
        // sum feeds the default divisor. max, the largest absolute weight, scales the separability
        // tolerance.
        double sum = 0, max = 0;
        foreach (var w in kernel)
        {
            if (!float.IsFinite(w))
                throw new ArgumentException("Kernel weights must be finite.", nameof(kernel));
            sum += w;
            max = Math.Max(max, Math.Abs(w));
        }
        FilterEdge.Validate(edge);
        // Divisor resolution: a non-zero explicit divisor wins; otherwise the sum is used, unless
        // it lies within 1e-12 of zero, in which case the divisor is 1. A 3×3 box of ones gets 9,
        // and a Laplacian summing to 0 gets 1.
        double div = divisor != 0 ? divisor : Math.Abs(sum) > 1e-12 ? sum : 1;
        int rx = kernelWidth / 2, ry = kernelHeight / 2;
        // An all-zero kernel (max 0) is never tried for separation and goes straight to the full
        // spec.
        var spec = max != 0 && allowSeparable != false && TrySeparate(kernel, kernelWidth, kernelHeight, max, div, rx, ry, offset, out var separable)
            ? separable
            : new ConvolveSpec { RadiusX = rx, RadiusY = ry, Full = Scale(kernel, div), Offset = (float)offset };
        // Weights are written in the round-trip 'R' format with the invariant culture, so the
        // descriptor text is exact and independent of the current locale.
        var text = new System.Text.StringBuilder();
        foreach (var w in kernel)
        {
            if (text.Length > 0) text.Append(',');
            text.Append(w.ToString("R", CultureInfo.InvariantCulture));
        }
        var kernelText = text.ToString();
        // Everything the node and the descriptor need travels in the tuple, so the static lambda
        // captures nothing.
        return Map(static (n, a) => new ConvolveNode(n, a.spec, a.linear, a.edge,
            new OpDescriptor("convolve",
                new OpParameter("width", (long)a.kernelWidth),
                new OpParameter("height", (long)a.kernelHeight),
                new OpParameter("kernel", a.kernelText),
                new OpParameter("divisor", a.div),
                new OpParameter("offset", a.offset),
                new OpParameter("linear", a.linear),
                new OpParameter("edge", a.edge.ToString().ToLowerInvariant()))),
            (spec, linear, edge, kernelWidth, kernelHeight, kernelText, div, offset));
    }

    /// <summary>Weights divided by the divisor once, rather than a divide per tap per pixel.</summary>
    private static float[] Scale(ReadOnlySpan<float> kernel, double div)
    {
        var weights = new float[kernel.Length];
        // Each weight is divided in double and then narrowed, so a weight of 1 with a divisor of 9
        // becomes 0.11111111f.
        for (int i = 0; i < weights.Length; i++) weights[i] = (float)(kernel[i] / div);
        return weights;
    }

    /// <summary>Splits the kernel into a vertical and a horizontal vector when it is their outer product,
    /// within a tolerance relative to the largest weight.</summary>
    private static bool TrySeparate(ReadOnlySpan<float> k, int w, int h, double max, double div,
        int rx, int ry, double offset, out ConvolveSpec spec)
    {
        // Takes the weight of largest magnitude as the pivot. Its column divided by the pivot
        // value becomes the vertical factor v, and its row becomes the horizontal factor. v is
        // exactly 1 at the pivot's row, so the outer product reproduces that row unchanged.
        int pivot = 0;
        for (int i = 1; i < k.Length; i++) if (Math.Abs(k[i]) > Math.Abs(k[pivot])) pivot = i;
        int pivotRow = pivot / w, pivotColumn = pivot % w;
        double top = k[pivot];
        var v = new double[h];
        for (int y = 0; y < h; y++) v[y] = k[y * w + pivotColumn] / top;
        // Every weight must equal v[y] times the pivot row to within 1e-6 of the largest weight. A
        // single mismatch abandons separation, and the caller builds a full spec instead.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (Math.Abs(k[y * w + x] - v[y] * k[pivotRow * w + x]) > 1e-6 * max)
                {
                    spec = null;
                    return false;
                }
        // The horizontal vector stays undivided and the divisor goes into the vertical vector
        // only, so their product is divided exactly once. For [1,2,1; 2,4,2; 1,2,1] the pivot is
        // the center 4, v = [0.5, 1, 0.5] and the horizontal vector is [2, 4, 2]. With the default
        // divisor of 16, the vertical vector is [0.03125, 0.0625, 0.03125].
        var hv = new float[w];
        for (int x = 0; x < w; x++) hv[x] = k[pivotRow * w + x];
        var vv = new float[h];
        for (int y = 0; y < h; y++) vv[y] = (float)(v[y] / div);
        spec = new ConvolveSpec { RadiusX = rx, RadiusY = ry, Horizontal = hv, Vertical = vv, Offset = (float)offset };
        return true;
    }

    private static void CheckSigma(double sigma, string name)
    {
        // The negated test rejects NaN along with negative values, and zero is allowed.
        if (!(sigma >= 0) || !double.IsFinite(sigma))
            throw new ArgumentOutOfRangeException(name, "Sigma must be finite and not negative.");
    }

    /// <summary>Three sigmas on each side captures 99.7% of the weight; weights are renormalized afterwards so
    /// the truncation neither dims nor brightens a flat area.</summary>
    internal static int GaussianRadius(double sigma) => sigma <= 0 ? 0 : Math.Max(1, (int)Math.Ceiling(3 * sigma));

    /// <summary>Weights for a window of <see cref="GaussianRadius"/> on each side, normalized to sum to one.</summary>
    internal static float[] GaussianWeights(double sigma)
    {
        // Computes half of the bell, e^(−i²/2σ²) for i = 0..radius. The center is summed once and
        // every side tap twice, and the normalized half is mirrored into 2·radius+1 weights. Sigma
        // 1 gives radius 3 and raw values 1, 0.607, 0.135 and 0.011, whose mirrored sum is 2.506,
        // so the center weight is 0.399.
        int radius = GaussianRadius(sigma);
        // A sigma of 0 or less is the identity kernel: a single tap of 1.
        if (radius == 0) return new[] { 1f };
        var w = new double[radius + 1];
        double sum = 0;
        for (int i = 0; i <= radius; i++)
        {
            w[i] = Math.Exp(-(double)i * i / (2 * sigma * sigma));
            sum += i == 0 ? w[i] : 2 * w[i];
        }
        var weights = new float[2 * radius + 1];
        for (int i = 0; i <= radius; i++)
        {
            weights[radius + i] = (float)(w[i] / sum);
            weights[radius - i] = weights[radius + i];
        }
        return weights;
    }

    // Radii up to the exact limit are convolved directly; wider ones blur a reduced copy and scale it back up,
    // or, when reducing no longer shrinks the image, take the small-image path.
    private static Node BuildGaussian(Node n, double sx, double sy, bool linear, EdgeMode edge)
    {
        // Both sigmas zero means no blur, so the node is returned unchanged.
        if (sx == 0 && sy == 0) return n;
        // Direct path while both radii are at most 48, which means sigmas up to 16. Each axis gets
        // its own radius and weights, so an elliptical blur is still one separable convolution.
        if (Math.Max(GaussianRadius(sx), GaussianRadius(sy)) <= ExactRadiusLimit)
        {
            var spec = new ConvolveSpec
            {
                RadiusX = GaussianRadius(sx),
                RadiusY = GaussianRadius(sy),
                Horizontal = GaussianWeights(sx),
                Vertical = GaussianWeights(sy),
            };
            return new ConvolveNode(n, spec, linear, edge,
                new OpDescriptor("gaussian_blur",
                    new OpParameter("sigma_x", sx), new OpParameter("sigma_y", sy),
                    new OpParameter("radius_x", (long)spec.RadiusX), new OpParameter("radius_y", (long)spec.RadiusY),
                    new OpParameter("linear", linear), new OpParameter("edge", edge.ToString().ToLowerInvariant())));
        }
        // When repeated shrinking can never bring the radius down, as for a 2×1 image with sigma
        // 20, the small-image float path takes over.
        if (!GaussianReductionFinishes(n.Width, n.Height, sx, sy))
            return BuildTinyGaussian(n, sx, sy, linear, edge, keepFloat: false);
        // Shrinks by max(sigma)/4 rounded up (at least 2), then recurses with each sigma divided
        // by the real per-axis factor. Sigma 20 on 1000×800 uses factor 5, giving a 200×160 copy,
        // which gets sigma 4 (radius 12), is convolved directly and is scaled back up.
        return BuildWide(n, Math.Max(sx, sy) / 4, linear, false, (small, fx, fy) =>
            BuildGaussian(small, sx / fx, sy / fy, linear, edge));
    }

    private static Node BuildBox(Node n, int radius, bool linear, EdgeMode edge)
    {
        // Up to radius 48, the box is a normalized separable kernel of 2r+1 taps, each 1/(2r+1).
        if (radius <= ExactRadiusLimit)
        {
            var kernel = new float[2 * radius + 1];
            Array.Fill(kernel, 1f / kernel.Length);
            var spec = new ConvolveSpec { RadiusX = radius, RadiusY = radius, Horizontal = kernel, Vertical = kernel };
            return new ConvolveNode(n, spec, linear, edge,
                new OpDescriptor("box_blur", new OpParameter("radius", (long)radius),
                    new OpParameter("linear", linear), new OpParameter("edge", edge.ToString().ToLowerInvariant())));
        }
        // As for the Gaussian, a box that shrinking can never bring within the limit takes the
        // small-image float path.
        if (!BoxReductionFinishes(n.Width, n.Height, radius))
            return BuildTinyBox(n, radius, linear, edge);
        // Wide boxes shrink by radius/16 rounded up, and the larger of the two real axis factors
        // rescales the radius. Radius 100 on 1000×1000 uses factor 7, giving a 143×143 copy and a
        // box radius of round(100 / 6.99) = 14 there.
        return BuildWide(n, radius / 16.0, linear, false,
            (small, fx, fy) => BuildBox(small, Math.Max(1, (int)Math.Round(radius / Math.Max(fx, fy))), linear, edge));
    }

    /// <summary>Unsharp mask: the image minus its blurred copy, faded out where that difference is below the
    /// threshold so flat areas are not boosted into noise.</summary>
    private static Node BuildSharpen(Node n, double amount, double sigma, double threshold, bool linear, EdgeMode edge)
    {
        // An amount of 0 or a sigma of 0 leaves nothing to add, so no node is built.
        if (amount == 0 || sigma == 0) return n;
        var descriptor = new OpDescriptor("unsharp_mask",
            new OpParameter("amount", amount), new OpParameter("radius", sigma),
            new OpParameter("threshold", threshold), new OpParameter("linear", linear),
            new OpParameter("edge", edge.ToString().ToLowerInvariant()));
        // Direct path: one convolve spec carries the blur weights, the unsharp flag, and the
        // amount and threshold narrowed to float.
        if (GaussianRadius(sigma) <= ExactRadiusLimit)
        {
            int radius = GaussianRadius(sigma);
            var weights = GaussianWeights(sigma);
            var full = new ConvolveSpec
            {
                RadiusX = radius,
                RadiusY = radius,
                Horizontal = weights,
                Vertical = weights,
                Unsharp = true,
                Amount = (float)amount,
                Threshold = (float)threshold,
            };
            return new ConvolveNode(n, full, linear, edge, descriptor);
        }
        // Too wide for a direct kernel: when shrinking cannot finish, the small-image blur is combined;
        // otherwise a reduced copy is blurred and scaled back up.
        if (!GaussianReductionFinishes(n.Width, n.Height, sigma, sigma))
            return new UnsharpCombineNode(n, BuildTinyGaussian(n, sigma, sigma, linear, edge, keepFloat: true),
                amount, threshold, linear, descriptor);
        // keepFloat leaves the wide blur in F32, so the combine node receives it without a
        // conversion back to the frame's sample type.
        var wide = BuildWide(n, sigma / 4, linear, true,
            (small, fx, fy) => BuildGaussian(small, sigma / fx, sigma / fy, linear, edge));
        return new UnsharpCombineNode(n, wide, amount, threshold, linear, descriptor);
    }

    // True when repeated shrinking brings both radii within the exact limit; false when a shrink step would no
    // longer make the image smaller.
    private static bool GaussianReductionFinishes(int width, int height, double sx, double sy)
    {
        // Repeats BuildWide's arithmetic without building nodes. Each round shrinks by max(σ)/4
        // rounded up (at least 2), divides each sigma by its own axis's real factor, and returns
        // true once both radii are within 48. If a round leaves the size unchanged, shrinking can
        // never finish and the answer is false. For 2×1 with sigma 20, the first round gives 1×1
        // with sx 10 and sy still 20, because the height was already 1; the next round cannot
        // shrink, so the result is false.
        while (Math.Max(GaussianRadius(sx), GaussianRadius(sy)) > ExactRadiusLimit)
        {
            double fit = Math.Max(2, Math.Ceiling(Math.Max(sx, sy) / 4));
            // Math.Round rounds midpoints to even by default, so 2.5 becomes 2; each side stays at
            // least 1.
            int w = Math.Max(1, (int)Math.Round(width / fit)), h = Math.Max(1, (int)Math.Round(height / fit));
            if (w == width && h == height) return false;
            sx /= (double)width / w;
            sy /= (double)height / h;
            (width, height) = (w, h);
        }
        return true;
    }

    private static bool BoxReductionFinishes(int width, int height, int radius)
    {
        // The same simulation for a box: the factor is radius/16 rounded up, and the radius is
        // rescaled by the larger axis factor, rounded and at least 1, exactly as BuildBox does.
        while (radius > ExactRadiusLimit)
        {
            double fit = Math.Max(2, Math.Ceiling(radius / 16.0));
            int w = Math.Max(1, (int)Math.Round(width / fit)), h = Math.Max(1, (int)Math.Round(height / fit));
            if (w == width && h == height) return false;
            radius = Math.Max(1, (int)Math.Round(radius / Math.Max((double)width / w, (double)height / h)));
            (width, height) = (w, h);
        }
        return true;
    }

    /// <summary>A Gaussian blur for an image too small for the shrink rule, computed in float: short axes are
    /// folded into one kernel, the others run as an exact blur or as a wide single-axis blur.</summary>
    private static Node BuildTinyGaussian(Node n, double sx, double sy, bool linear, EdgeMode edge, bool keepFloat)
    {
        // An axis is deferred when shrinking along that axis alone cannot finish. For a 2×1 image
        // with sigma 20, the y axis (height already 1) is deferred, while the x axis can finish.
        bool deferX = sx > 0 && !GaussianReductionFinishes(n.Width, n.Height, sx, 0);
        bool deferY = sy > 0 && !GaussianReductionFinishes(n.Width, n.Height, 0, sy);
        // When neither axis is stuck on its own, every axis with a non-zero sigma is treated as
        // deferred instead.
        if (!deferX && !deferY) { deferX = sx > 0; deferY = sy > 0; }
        // The pixel count bounds the exact-kernel work that AxisKernel will accept.
        long pixels = (long)n.Width * n.Height;
        // Each axis gets a folded kernel if it is short, an exact kernel if that is affordable and
        // the axis is not deferred, and null otherwise.
        float[] horizontal = sx > 0 ? AxisKernel(sx, n.Width, pixels, deferX, edge) : null;
        float[] vertical = sy > 0 ? AxisKernel(sy, n.Height, pixels, deferY, edge) : null;
        // A null kernel goes one of two ways: a deferred axis is blurred last by a wide
        // single-axis node, and a non-deferred axis goes through BuildGaussian's shrink rule.
        bool deferFoldX = sx > 0 && horizontal is null && deferX;
        bool deferFoldY = sy > 0 && vertical is null && deferY;
        // All work is done in F32 from here on.
        var source = ToFloat(n);
        double bx = sx > 0 && horizontal is null && !deferX ? sx : 0;
        double by = sy > 0 && vertical is null && !deferY ? sy : 0;
        // The shrink-rule blur runs first, on only the axes that need it. The other sigma is
        // passed as 0, so that axis is left alone.
        if (bx > 0 || by > 0) source = BuildGaussian(source, bx, by, linear, edge);
        // The folded or exact kernels then run as one separable convolution, and an axis without a
        // kernel gets the identity tap.
        if (horizontal is not null || vertical is not null)
            source = BuildFolded(source, horizontal, vertical, linear, edge,
                new OpDescriptor("gaussian_blur",
                    new OpParameter("sigma_x", sx), new OpParameter("sigma_y", sy), new OpParameter("linear", linear),
                    new OpParameter("edge", edge.ToString().ToLowerInvariant())));
        // Deferred axes run last, each on its own, as wide one-axis Gaussians.
        if (deferFoldX) source = WideAxisBlurNode.Gaussian(source, true, sx, linear, edge);
        if (deferFoldY) source = WideAxisBlurNode.Gaussian(source, false, sy, linear, edge);
        // Converted back to the frame's sample type unless the caller keeps float or the input
        // already was F32.
        return !keepFloat && n.Format.Sample != SampleType.F32 ? new ConvertNode(source, n.Format) : source;
    }

    /// <summary>The kernel for one axis: the folded kernel for a short axis, else the exact 1-D Gaussian when
    /// the axis is not deferred and the work stays within bounds, else null.</summary>
    private static float[] AxisKernel(double sigma, int length, long pixels, bool deferred, EdgeMode edge)
    {
        // A short axis of 127 pixels or fewer folds any Gaussian whose radius stays within the
        // fold limit, so even a huge sigma becomes a kernel no wider than 2·length+1.
        if (length <= FoldedAxisLimit && FoldKernel(sigma, box: false, length, edge) is { } folded) return folded;
        // Otherwise the plain 2r+1-tap kernel is used only for a non-deferred axis whose tap count
        // times pixel count is at most 2^28. Null sends the axis to another path.
        return !deferred && (2.0 * GaussianRadius(sigma) + 1) * pixels <= ExactWorkLimit ? GaussianWeights(sigma) : null;
    }

    private static Node BuildTinyBox(Node n, int radius, bool linear, EdgeMode edge)
    {
        var source = ToFloat(n);
        // An axis of up to 127 pixels folds the whole box into one kernel. A box fold has no
        // radius limit, so this always yields a kernel for such an axis.
        var horizontal = n.Width <= FoldedAxisLimit ? FoldKernel(radius, box: true, n.Width, edge) : null;
        var vertical = n.Height <= FoldedAxisLimit ? FoldKernel(radius, box: true, n.Height, edge) : null;
        if (horizontal is not null || vertical is not null)
            source = BuildFolded(source, horizontal, vertical, linear, edge,
                new OpDescriptor("box_blur", new OpParameter("radius", (long)radius),
                    new OpParameter("linear", linear), new OpParameter("edge", edge.ToString().ToLowerInvariant())));
        // A longer axis is blurred after the folded pass by its own wide single-axis box node.
        if (horizontal is null) source = WideAxisBlurNode.Box(source, true, radius, linear, edge);
        if (vertical is null) source = WideAxisBlurNode.Box(source, false, radius, linear, edge);
        // The result returns to the frame's sample type unless the input was already F32.
        return n.Format.Sample == SampleType.F32 ? source : new ConvertNode(source, n.Format);
    }

    /// <summary>
    /// Keeps the model and alpha mode and changes only the sample type to F32; an F32 node is
    /// returned as it is.
    /// </summary>
    private static Node ToFloat(Node n) => n.Format.Sample == SampleType.F32
        ? n : new ConvertNode(n, new PixelFormat(n.Format.Model, SampleType.F32, n.Format.Alpha));

    /// <summary>A separable convolution with the given axis kernels; a missing axis is left unblurred.</summary>
    private static ConvolveNode BuildFolded(Node n, float[] horizontal, float[] vertical, bool linear,
        EdgeMode edge, OpDescriptor descriptor)
    {
        // The radius is half the kernel length, so a folded kernel of 2·length+1 taps has radius
        // length. A missing axis gets the single tap 1 with radius 0.
        var spec = new ConvolveSpec
        {
            RadiusX = horizontal is null ? 0 : horizontal.Length / 2,
            RadiusY = vertical is null ? 0 : vertical.Length / 2,
            Horizontal = horizontal ?? new[] { 1f },
            Vertical = vertical ?? new[] { 1f },
        };
        return new ConvolveNode(n, spec, linear, edge, descriptor);
    }

    /// <summary>Folds a Gaussian (truncated at its own radius) or a box of any width onto an axis of
    /// <paramref name="length"/>: each tap's weight is added to the offset the edge mode maps it to, and the
    /// result is normalized. Null for a Gaussian radius above <see cref="FoldedRadiusLimit"/>.</summary>
    private static float[] FoldKernel(double sigmaOrRadius, bool box, int length, EdgeMode edge)
    {
        // For a box, the radius is the integer part of the argument. For a Gaussian it is 3σ
        // rounded up in double, and a Gaussian radius beyond 4·1024·1024 returns null.
        long radius = box ? (long)sigmaOrRadius : (long)GaussianRadiusLong(sigmaOrRadius);
        if (!box && (radius > FoldedRadiusLimit || radius < 0)) return null;
        double sigma = sigmaOrRadius;
        // The slots cover offsets −length..length from the center pixel, at index offset + length.
        var folded = new double[2 * length + 1];
        double sum = 0;
        // Every tap of the full kernel is visited once, and its weight is added to the slot the
        // edge mode sends it to.
        for (long i = -radius; i <= radius; i++)
        {
            double weight = box ? 1 : Math.Exp(-(double)i * i / (2 * sigma * sigma));
            sum += weight;
            // Clamp piles out-of-range taps onto ±(length−1): for a 2-pixel axis, sigma 20's taps
            // −60..60 all land on −1, 0 and 1. Constant drops those taps, marking them with
            // long.MinValue, but their weight still counts in sum. Any other mode reduces the
            // offset with period 2·length into −length..length−1: for length 3, offset 4 goes to
            // −2 and offset 3 to −3.
            long column = edge switch
            {
                EdgeMode.Clamp => Math.Clamp(i, -(length - 1), length - 1),
                EdgeMode.Constant => i < -(length - 1) || i > length - 1 ? long.MinValue : i,
                _ => ((i + length) % (2 * length) + 2 * length) % (2 * length) - length,
            };
            if (column != long.MinValue) folded[column + length] += weight;
        }
        var kernel = new float[folded.Length];
        // Everything is divided by the sum over all taps, dropped ones included.
        for (int i = 0; i < kernel.Length; i++) kernel[i] = (float)(folded[i] / sum);
        return kernel;
    }

    /// <summary>The Gaussian radius counted in doubles, so a very large sigma does not overflow an int.</summary>
    private static double GaussianRadiusLong(double sigma) => sigma <= 0 ? 0 : Math.Max(1, Math.Ceiling(3.0 * sigma));

    /// <summary>Blurs a reduced copy and scales the result back up. The reduction factor is at least 2.</summary>
    private static Node BuildWide(Node n, double reduceBy, bool linear, bool keepFloat,
        Func<Node, double, double, Node> blur)
    {
        // The factor is reduceBy rounded up, at least 2, and each target side is rounded and at
        // least 1. The real per-axis factors fx and fy (for example 1000/143 ≈ 6.99) are handed to
        // the blur so it can rescale its radius.
        double fit = Math.Max(2, Math.Ceiling(reduceBy));
        int w = Math.Max(1, (int)Math.Round(n.Width / fit));
        int h = Math.Max(1, (int)Math.Round(n.Height / fit));
        double fx = (double)n.Width / w, fy = (double)n.Height / h;
        var format = new PixelFormat(n.Format.Model, SampleType.F32, n.Format.Alpha);
        // A streaming reduced copy is materialized before the blur walks it.
        var small = ResampleNode.Create(n, w, h, ResamplingFilter.Box, linear);
        if (small.Streaming) small = new MaterializeNode(small);
        // The blur runs in F32, so a reduced copy in another sample type is converted first.
        var smallFloat = small.Format.Sample == SampleType.F32
            ? small : new ConvertNode(small, format);
        var blurred = blur(smallFloat, fx, fy);
        var large = ResampleNode.Create(blurred, n.Width, n.Height, ResamplingFilter.CatmullRom, linear);
        // Returns to the frame's sample type unless keepFloat is set or the input already was F32.
        return !keepFloat && n.Format.Sample != SampleType.F32 ? new ConvertNode(large, n.Format) : large;
    }

    /// <summary>Mirrors left-right or top-bottom; lazy and free until pixels are rendered.</summary>
    public Image Flip(FlipAxis axis)
    {
        if (!Enum.IsDefined(axis)) throw new ArgumentOutOfRangeException(nameof(axis));
        // Flips are passed to OrientNode.Create as EXIF orientation codes: 2 mirrors left-right
        // and 4 mirrors top-bottom.
        return Map(static (n, o) => OrientNode.Create(n, o), axis == FlipAxis.Horizontal ? 2 : 4);
    }

    /// <summary>Rotates clockwise. Angles that are multiples of 90 degrees are exact transposes; other angles
    /// resample with the given filter and clipping edge.</summary>
    /// <param name="linear">Gamma-correct the resample, which matters on high-contrast edges.</param>
    public Image Rotate(double degrees, bool expand = true, Rgba32 background = default,
        ResamplingFilter filter = ResamplingFilter.Auto, EdgeMode edge = EdgeMode.Constant, bool linear = true)
    {
        if (!double.IsFinite(degrees)) throw new ArgumentOutOfRangeException(nameof(degrees), "Angle must be finite.");
        CheckSampling(filter, edge);
        // 360° is the identity.
        double angle = degrees % 360;
        // % keeps the dividend's sign, so −90 arrives as −90 and becomes 270 here, while 450
        // becomes 90.
        if (angle < 0) angle += 360;
        // A full turn costs nothing: the image is returned as it is.
        if (angle == 0) return this;
        // Exact quarter turns become orientation codes and are transposed without resampling: 90 →
        // 6, 180 → 3, 270 → 8. The comparison is exact, so an angle such as 90.0000001 is
        // resampled.
        if (angle is 90 or 180 or 270)
        {
            return Map(static (n, o) => OrientNode.Create(n, o), angle == 90 ? 6 : angle == 180 ? 3 : 8);
        }
        double radians = angle * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return Map(static (n, a) =>
        {
            // The center is taken per frame, from that frame's own size.
            double cx = n.Width / 2.0, cy = n.Height / 2.0;
            // The rotation keeps the center in place.
            double txInverse = cx - (a.cos * cx - a.sin * cy);
            // With txInverse, these offsets make the forward map x' = cos·x − sin·y + tx and y' =
            // sin·x + cos·y + ty send the center (cx, cy) back onto itself.
            double tyInverse = cy - (a.sin * cx + a.cos * cy);
            return BuildAffine(n, a.cos, -a.sin, a.sin, a.cos, txInverse, tyInverse, a.expand, a.filter, a.edge, a.background, a.linear);
        }, (cos, sin, expand, filter, edge, background, linear));
    }

    /// <summary>Applies an affine transform. <paramref name="a"/>/<paramref name="b"/>/<paramref name="c"/>/<paramref name="d"/>
    /// form the forward linear part of the map from source to destination coordinates.</summary>
    public Image Affine(double a, double b, double c, double d, double tx = 0, double ty = 0,
        bool expand = true, Rgba32 background = default, ResamplingFilter filter = ResamplingFilter.Auto,
        EdgeMode edge = EdgeMode.Constant, bool linear = true)
    {
        double[] m = { a, b, c, d, tx, ty };
        // All six values are checked, and any non-finite one is reported under the name a.
        foreach (double v in m) if (!double.IsFinite(v)) throw new ArgumentOutOfRangeException(nameof(a), "Matrix values must be finite.");
        CheckSampling(filter, edge);
        return Map(static (n, p) => BuildAffine(n, p.a, p.b, p.c, p.d, p.tx, p.ty, p.expand, p.filter, p.edge, p.background, p.linear),
            (a, b, c, d, tx, ty, expand, filter, edge, background, linear));
    }

    /// <summary>Enlarges the image by <paramref name="left"/>/<paramref name="top"/>/<paramref name="right"/>/
    /// <paramref name="bottom"/> pixels, filling the border per <paramref name="mode"/>.</summary>
    public Image Pad(int left = 0, int top = 0, int right = 0, int bottom = 0, EdgeMode mode = EdgeMode.Constant,
        Rgba32 background = default)
    {
        // Each side is checked on its own; zero on every side is allowed and later adds no node.
        if (left < 0 || top < 0 || right < 0 || bottom < 0)
            throw new ArgumentOutOfRangeException(nameof(left), "Border sizes cannot be negative.");
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        return Map(static (n, p) =>
        {
            // The sizes are summed in long, so large borders cannot wrap around; a result above
            // int.MaxValue on either axis throws ImageLimitException.
            long width = (long)n.Width + p.left + p.right, height = (long)n.Height + p.top + p.bottom;
            if (width > int.MaxValue || height > int.MaxValue) throw new ImageLimitException("Padded size is too large.");
            // All-zero borders return the frame node itself, so no extend node is added.
            return width != n.Width || height != n.Height
                ? new ExtendNode(n, p.left, p.top, (int)width, (int)height, p.mode, p.background) : n;
        }, (left, top, right, bottom, mode, background));
    }

    /// <summary>Applies a raw EXIF/TIFF orientation value (1–8) as a flip/transpose.</summary>
    public Image Orient(int orientation)
    {
        // Values outside 1..8 are refused; 1 is accepted and passed to OrientNode.Create like the
        // others.
        if (orientation is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(orientation), "Orientation must be 1 to 8.");
        return Map(static (n, o) => OrientNode.Create(n, o), orientation);
    }

    /// <summary>Applies the stored EXIF orientation and clears it, so the visible layout becomes upright.</summary>
    public Image AutoOrient()
    {
        int o = Metadata.Orientation;
        if (o is < 2 or > 8) return this;  // 1, missing or invalid: already upright
        var nodes = new Node[_frames.Length];
        var delays = new TimeSpan[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            // Every frame gets the same orientation, since it comes from the shared metadata.
            nodes[i] = OrientNode.Create(_frames[i].Node, o);
            delays[i] = _frames[i].Delay;
        }
        // The stored value is reset to 1, so a reader of the saved file does not rotate the image
        // again.
        var metadata = Metadata.WithOrientation(1);
        return new Image(nodes, delays, LoopCount, metadata, SourceFormat);
    }

    /// <summary>Crops the image to the bounding box of where it differs from a background color.</summary>
    /// <param name="background">The color to trim away; taken from the image when omitted.</param>
    /// <param name="threshold">Difference, 0–255, below which a pixel counts as background.</param>
    public Image Trim(int threshold = 10, Rgba32? background = null, CancellationToken cancellationToken = default)
    {
        // The threshold is a per-pixel difference from 0 to 255; values outside that range are
        // refused.
        if (threshold is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(threshold), "Threshold must be 0 to 255.");
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        int width = int.MaxValue, height = int.MaxValue;
        var context = RenderContext.Create(0, cancellationToken);
        foreach (var frame in _frames)
        {
            // Each frame is scanned now. A null background is passed through so the scan takes the
            // background from the frame itself.
            var box = TrimScan.Find(frame.Node, background, threshold, context);
            if (!box.IsEmpty)
            {
                left = Math.Min(left, box.X);
                top = Math.Min(top, box.Y);
                right = Math.Max(right, box.Right);
                bottom = Math.Max(bottom, box.Bottom);
            }
            width = Math.Min(width, frame.Width);
            height = Math.Min(height, frame.Height);
        }
        // When no frame differs from the background, the result is the top-left pixel as a 1×1
        // crop rather than an empty image. Otherwise the union box is clipped to the smallest
        // frame as in EntropyCrop, but here a crop node is built even when the box covers the
        // whole frame.
        return right < 0 ? Crop(0, 0, 1, 1)
            : Crop(left, top, Math.Min(right, width) - left, Math.Min(bottom, height) - top);
    }

    private static void CheckSampling(ResamplingFilter filter, EdgeMode edge)
    {
        // Both enums must hold defined values.
        if (!Enum.IsDefined(filter)) throw new ArgumentOutOfRangeException(nameof(filter));
        if (!Enum.IsDefined(edge)) throw new ArgumentOutOfRangeException(nameof(edge));
    }

    /// <summary>Builds the affine node; when expanding, the output covers the transformed corners with its
    /// origin at their unrounded minimum.</summary>
    private static AffineNode BuildAffine(Node n, double a, double b, double c, double d,
        double tx, double ty, bool expand, ResamplingFilter filter, EdgeMode edge, Rgba32 background, bool linear)
    {
        // Auto resolves to Catmull-Rom.
        var filter0 = filter == ResamplingFilter.Auto ? ResamplingFilter.CatmullRom : filter;
        double minX = 0, minY = 0;
        int width = n.Width, height = n.Height;
        if (expand)
        {
            double minXf = double.MaxValue, maxXf = double.MinValue, minYf = double.MaxValue, maxYf = double.MinValue;
            // The four source corners are mapped forward with x' = a·x + b·y + tx and y' = c·x +
            // d·y + ty to find the extent of the output.
            foreach (var (sx, sy) in new[] { (0.0, 0.0), (n.Width, 0.0), (0.0, n.Height), (n.Width, n.Height) })
            {
                double x = a * sx + b * sy + tx, y = c * sx + d * sy + ty;
                minXf = Math.Min(minXf, x); maxXf = Math.Max(maxXf, x);
                minYf = Math.Min(minYf, y); maxYf = Math.Max(maxYf, y);
            }
            // The origin keeps the fractional minimum. Turning 100×100 by 45° about its center
            // gives minX = 50 − 70.71 = −20.71 and a span of 141.42, so the output is 142 pixels
            // wide.
            minX = minXf;
            minY = minYf;
            // The span less a small tolerance is rounded up, so floating-point noise adds no extra pixel.
            double w = Math.Max(1, Math.Ceiling(maxXf - minXf - 1e-6));
            // A degenerate map still gives at least a 1×1 output.
            double h = Math.Max(1, Math.Ceiling(maxYf - minYf - 1e-6));
            // Checked in double before the int cast, so a huge scale reports a limit error instead
            // of overflowing.
            if (w > int.MaxValue || h > int.MaxValue)
                throw new ImageLimitException("Transformed size is too large.");
            width = (int)w;
            height = (int)h;
        }
        // Without expand, the output keeps the source size and origin (0, 0), and parts mapped
        // outside that area are cut off.
        return new AffineNode(n, a, b, c, d, tx, ty, minX, minY, width, height, filter0, edge, background, linear);
    }

    /// <summary>Normalizes per-channel levels; <paramref name="syncChannels"/> keeps the image's hue by
    /// applying one range to all channels.</summary>
    public Image AutoLevel(bool syncChannels = true)
    {
        CheckQuantizable("AutoLevel");
        // The quantizable check comes first, so CMYK and Lab fail with a clear message. The node
        // then works on 8-bit RGB or RGBA, chosen by whether frame 0 has alpha, so gray input is
        // widened to RGB.
        return Eight().Map(static (n, s) => new AutoLevelNode(n, s), syncChannels);
    }

    /// <summary>Binarizes each pixel against the mean of its local window.</summary>
    /// <param name="upper">Color for pixels above the threshold; white by default.</param>
    /// <param name="lower">Color for the other pixels; black by default.</param>
    /// <param name="thresholdLimit">Threshold limit between 0 and 1.</param>
    public Image AdaptiveThreshold(Rgba32? upper = null, Rgba32? lower = null, float thresholdLimit = 0.85f)
    {
        // The negated test also refuses a NaN limit.
        if (!(thresholdLimit >= 0 && thresholdLimit <= 1)) throw new ArgumentOutOfRangeException(nameof(thresholdLimit));
        CheckQuantizable("AdaptiveThreshold");
        var image = this;
        // Missing colors default to opaque white and black, and both are packed into one uint each
        // for the node.
        uint up = Pack(upper ?? new Rgba32(255, 255, 255)), dn = Pack(lower ?? new Rgba32(0, 0, 0));
        return image.Map(static (n, a) => new AdaptiveThresholdNode(n, a.up, a.dn, a.thresholdLimit),
            (up, dn, thresholdLimit));
    }

    /// <summary>
    /// Packs R into bits 0–7, G into 8–15, B into 16–23 and A into 24–31, so opaque red (255, 0, 0,
    /// 255) becomes 0xFF0000FF.
    /// </summary>
    private static uint Pack(Rgba32 c) => c.R | ((uint)c.G << 8) | ((uint)c.B << 16) | ((uint)c.A << 24);

    /// <summary>
    /// Chooses Rgba8 or Rgb8 from frame 0's alpha and converts every frame to it.
    /// </summary>
    private Image Eight()
    {
        var alpha = _frames[0].Format.HasAlpha;
        return ConvertTo(alpha ? PixelFormat.Rgba8 : PixelFormat.Rgb8);
    }

    /// <summary>Decodes an image file; the format is detected from the content, not the name.</summary>
    public static Image Load(string path, LoadOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Only the header and the image info are read here; the pixels are decoded when they are
        // rendered.
        return LoadFrom(new FileImageSource(path), options, cancellationToken);
    }

    /// <summary>Decodes an image read from a seekable or forward-only stream.</summary>
    public static Image Load(Stream stream, LoadOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The whole stream is copied into pooled memory first, so a forward-only stream works and
        // the caller may dispose it after Load returns. The pooled copy is handed to the source
        // together with its memory.
        PooledBytes data = PooledBytes.CopyFrom(stream);
        return LoadFrom(new MemoryImageSource(data.Memory, data), options, cancellationToken);
    }

    /// <summary>Decodes an image held in memory. The image keeps a reference to the buffer.</summary>
    /// <remarks>The caller must keep the bytes intact and unmodified for the lifetime of the image and all of
    /// its derived lazy pipelines: decoding happens at render time, not at load time. To snapshot mutable
    /// data, copy it before loading (e.g. <c>MemoryStream.ToArray</c>).</remarks>
    public static Image Load(ReadOnlyMemory<byte> data, LoadOptions? options = null,
        CancellationToken cancellationToken = default) =>
        LoadFrom(new MemoryImageSource(data), options, cancellationToken);

    /// <summary>Decodes an image file; format and limit failures collapse to <see langword="false"/>.</summary>
    public static bool TryLoad(string path, [NotNullWhen(true)] out Image? image,
        LoadOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Only format and limit failures become false; I/O errors, cancellation and other
        // exceptions still propagate.
        try { image = Load(path, options, cancellationToken); return true; }
        catch (Exception ex) when (ex is ImageFormatException or ImageLimitException) { image = null; return false; }
    }

    public static bool TryLoad(ReadOnlyMemory<byte> data, [NotNullWhen(true)] out Image? image,
        LoadOptions? options = null, CancellationToken cancellationToken = default)
    {
        try { image = Load(data, options, cancellationToken); return true; }
        catch (Exception ex) when (ex is ImageFormatException or ImageLimitException) { image = null; return false; }
    }

    /// <remarks>The file is probed on a worker thread.</remarks>
    public static Task<Image> LoadAsync(string path, LoadOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The token is passed to Task.Run, which skips the work if the token is already cancelled,
        // and also to Load itself.
        return Task.Run(() => Load(path, options, cancellationToken), cancellationToken);
    }

    /// <remarks><paramref name="stream"/> is copied completely before decoding.</remarks>
    public static async Task<Image> LoadAsync(Stream stream, LoadOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The copy is asynchronous; probing then runs synchronously on the continuation.
        PooledBytes data = await PooledBytes.CopyFromAsync(stream, cancellationToken).ConfigureAwait(false);
        return LoadFrom(new MemoryImageSource(data.Memory, data), options, cancellationToken);
    }

    public static ImageInfo Identify(string path, LoadOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The stream is disposed when probing ends, and only the header and the info are read.
        using var stream = new FileImageSource(path).Open();
        return Probe(stream, options).Info;
    }

    public static ImageInfo Identify(Stream stream, LoadOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A seekable stream at position 0 is probed in place, and its position is set back to 0 in
        // finally, even if probing throws. Any other stream is copied, because probing rewinds the
        // stream to 0 after reading the header.
        if (stream.CanSeek && stream.Position == 0)
        {
            // No copy: probe where the stream stands and give the position back afterwards.
            try { return Probe(stream, options).Info; }
            finally { stream.Position = 0; }
        }
        var data = PooledBytes.CopyFrom(stream);
        using var view = new ReadOnlyMemoryStream(data.Memory);
        var info = Probe(view, options).Info;
        // Keeps the pooled copy reachable until the probe through the view has finished.
        GC.KeepAlive(data);
        return info;
    }

    public static ImageInfo Identify(ReadOnlyMemory<byte> data, LoadOptions? options = null)
    {
        using var stream = new ReadOnlyMemoryStream(data);
        return Probe(stream, options).Info;
    }

    public static bool TryIdentify(ReadOnlyMemory<byte> data, [NotNullWhen(true)] out ImageInfo? info, LoadOptions? options = null)
    {
        // Only format and limit failures become false; other exceptions propagate.
        try { info = Identify(data, options); return true; }
        catch (Exception ex) when (ex is ImageFormatException or ImageLimitException) { info = null; return false; }
    }

    public static bool TryIdentify(string path, [NotNullWhen(true)] out ImageInfo? info, LoadOptions? options = null)
    {
        try { info = Identify(path, options); return true; }
        catch (Exception ex) when (ex is ImageFormatException or ImageLimitException) { info = null; return false; }
    }

    /// <remarks>Copies <paramref name="stream"/> fully before probing. For a file, use <see cref="IdentifyAsync(string,LoadOptions?,CancellationToken)"/>.</remarks>
    public static async Task<ImageInfo> IdentifyAsync(Stream stream, LoadOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var data = await PooledBytes.CopyFromAsync(stream, cancellationToken).ConfigureAwait(false);
        // Probing reads the pooled copy through its memory, and the KeepAlive below holds the copy
        // until the probe has finished.
        var info = Identify(data.Memory, options);
        GC.KeepAlive(data);
        return info;
    }

    public static Task<ImageInfo> IdentifyAsync(string path, LoadOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The token only keeps a not-yet-started task from running; Identify itself takes no
        // token.
        return Task.Run(() => Identify(path, options), cancellationToken);
    }

    /// <summary>Encodes to a file whose format is inferred from the extension.</summary>
    /// <remarks>If encoding fails partway, the file at <paramref name="path"/> is removed, so a bad input cannot
    /// leave a corrupt image behind.</remarks>
    public void Save(string path, SaveOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The format is resolved before the file is created, so a name with an unknown extension
        // leaves no empty file behind.
        var format = ResolveFormat(path, options);
        bool complete = false;
        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps other readers
            // and writers out while encoding runs.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                SaveCore(stream, format, options, cancellationToken);
            }
            // complete is set only after the using block has disposed the stream, so a failure
            // while flushing on close also deletes the file.
            complete = true;
        }
        finally
        {
            // Runs for any exception, including cancellation, and removes the partly written file.
            if (!complete) DeleteQuietly(path);
        }
    }

    public void Save(Stream stream, IImageFormat format, SaveOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(format);
        SaveCore(stream, format, options, cancellationToken);
    }

    public void Save(IBufferWriter<byte> writer, IImageFormat format, SaveOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(format);
        // Encoding writes through a Stream adapter over the writer, and the adapter is disposed
        // when the method ends.
        using var stream = new BufferWriterStream(writer);
        SaveCore(stream, format, options, cancellationToken);
    }

    /// <remarks>The image is encoded into memory on a worker thread, then written to the file.</remarks>
    public async Task SaveAsync(string path, SaveOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        var format = ResolveFormat(path, options);
        // Encoding finishes in memory before the file is opened, so an encoder failure or
        // cancellation never creates or truncates the target file.
        using var ms = new MemoryStream();
        await Task.Run(() => SaveCore(ms, format, options, cancellationToken), cancellationToken).ConfigureAwait(false);
        // Rewound so the copy starts at the first encoded byte.
        ms.Position = 0;
        bool complete = false;
        try
        {
            // Opened for asynchronous I/O; a failure while copying or closing deletes the partial
            // file, as in Save.
            var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.Asynchronous);
            await using (file.ConfigureAwait(false))
            {
                await ms.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }
            complete = true;
        }
        finally
        {
            if (!complete) DeleteQuietly(path);
        }
    }

    public async Task SaveAsync(Stream stream, IImageFormat format, SaveOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(format);
        using var ms = new MemoryStream();
        await Task.Run(() => SaveCore(ms, format, options, cancellationToken), cancellationToken).ConfigureAwait(false);
        ms.Position = 0;
        // The destination receives bytes only after the whole image has been encoded, so a failed
        // encode writes nothing to it.
        await ms.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    private static Image LoadFrom(ImageSource source, LoadOptions? options, CancellationToken cancellationToken)
    {
        // A token that is already cancelled fails here, before the source is opened.
        cancellationToken.ThrowIfCancellationRequested();
        IImageDecoder decoder;
        ImageInfo info;
        ImageLimits limits;
        // The probe stream is closed as soon as the decoder, the info and the limits are known.
        using (var stream = source.Open())
        {
            (decoder, info, limits) = Probe(stream, options);
        }
        // One session, holding the source, decoder, probed info and limits, is shared by every
        // frame node.
        var session = new DecodeSession(source, decoder, info, limits);
        int count = info.Frames.Count;
        var nodes = new Node[count];
        var delays = new TimeSpan[count];
        for (int i = 0; i < count; i++)
        {
            nodes[i] = new DecodeSourceNode(session, i);
            delays[i] = info.Frames[i].Delay;
        }
        // With Validate set, each frame node is validated during Load with the caller's token.
        if (options?.Validate == true) foreach (DecodeSourceNode node in nodes) node.Validate(cancellationToken);
        var metadata = info.Metadata;
        // Auto-orientation is on unless the options turn it off; null options count as on.
        if (options?.AutoOrient ?? true)
        {
            int orientation = StoredOrientation(metadata);
            if (orientation > 1)
            {
                // Every frame gets the same orientation node over its own decode source.
                for (int i = 0; i < count; i++) nodes[i] = OrientNode.Create(nodes[i], orientation);
                // The orientation is applied, so the stored value is cleared; otherwise a re-saved image would be
                // rotated a second time by the next reader.
                metadata = metadata.WithOrientation(1);
            }
        }
        return new Image(nodes, delays, info.LoopCount, metadata, info.Format);
    }

    /// <summary>The orientation a decoded image carries: 1 when there is no EXIF or the field does not say.</summary>
    private static int StoredOrientation(ImageMetadata metadata)
    {
        // A stored value of 2 to 8 wins; 1, 0 or anything out of range falls through to the EXIF
        // block.
        if (metadata.Orientation is > 1 and <= 8) return metadata.Orientation;
        // An orientation read from EXIF is returned as it is; without EXIF, or without the field,
        // the result is 1.
        return metadata.TryReadExif(out var exif) && exif?.Orientation is int rewritten ? rewritten : 1;
    }

    /// <summary>Detects the format from the header, reads the image info and checks it against the limits.</summary>
    private static (IImageDecoder Decoder, ImageInfo Info, ImageLimits Limits) Probe(Stream stream, LoadOptions? options)
    {
        // Explicit options win over the default configuration, and explicit limits over the
        // configuration's limits.
        var configuration = options?.Configuration ?? ImageConfiguration.Default;
        var limits = options?.Limits ?? configuration.Limits;
        var header = new byte[configuration.HeaderLength];
        int read = 0;
        // Read may return fewer bytes than asked for, so it loops until the header buffer is full
        // or the stream ends. Data shorter than the header is detected from what was read.
        while (read < header.Length)
        {
            int r = stream.Read(header, read, header.Length - read);
            if (r == 0) break;
            read += r;
        }
        var format = configuration.Detect(header.AsSpan(0, read))
            ?? throw new ImageFormatException("The data is not in a recognized image format.");
        var decoder = format.Decoder ?? throw new ImageOperationException($"Format '{format.Name}' has no decoder.");
        // Rewinding needs a seekable stream; the decoder reads the info from the start, header
        // included.
        stream.Position = 0;
        var info = decoder.ReadInfo(stream, limits);
        // The limits are checked against the declared info before any pixel is decoded.
        limits.Check(info);
        // A frame whose format reports zero or negative bytes per pixel is treated as malformed
        // input.
        for (int i = 0; i < info.Frames.Count; i++)
            if (info.Frames[i].Format.BytesPerPixel <= 0)
                throw new ImageFormatException("Frame has an invalid pixel format.");
        return (decoder, info, limits);
    }

    private static IImageFormat ResolveFormat(string path, SaveOptions? options)
    {
        // An explicit SaveOptions.Format always wins over the file extension.
        var configured = options?.Format;
        if (configured is not null) return configured;
        var configuration = options?.Configuration ?? ImageConfiguration.Default;
        return configuration.FindByExtension(path)
            ?? throw new ImageOperationException(
                $"Cannot infer an image format from '{System.IO.Path.GetFileName(path)}'; set SaveOptions.Format.");
    }

    /// <summary>The metadata that goes out with the pixels. EXIF is re-encoded against the output pixel size and
    /// the orientation value instead of copied verbatim; an EXIF block that cannot be rewritten is dropped.
    /// XMP and IPTC are copied through unchanged.</summary>
    private ImageMetadata MetadataForOutput()
    {
        // Without EXIF there is nothing to rewrite, so the metadata goes out as it is.
        if (Metadata.Exif.IsEmpty) return Metadata;
        ReadOnlyMemory<byte> exif;
        // The orientation is clamped to 1..8 for the rewrite, so 0 is written as 1 and 9 as 8, and
        // the pixel size is frame 0's.
        try { exif = Metadata.ExifForOutput(Width, Height, Math.Clamp(Metadata.Orientation, 1, 8)); }
        catch (ImageFormatException) { exif = ReadOnlyMemory<byte>.Empty; }
        // The new metadata carries exactly five things: the ICC profile, the rewritten EXIF, XMP,
        // IPTC and the orientation.
        return new ImageMetadata
        {
            IccProfile = Metadata.IccProfile,
            Exif = exif,
            Xmp = Metadata.Xmp,
            Iptc = Metadata.Iptc,
            Orientation = Metadata.Orientation,
        };
    }

    private void SaveCore(Stream destination, IImageFormat format, SaveOptions? options, CancellationToken cancellationToken)
    {
        var encoder = format.Encoder ?? throw new ImageOperationException($"Format '{format.Name}' has no encoder.");
        var configuration = options?.Configuration ?? ImageConfiguration.Default;
        var limits = options?.Limits ?? configuration.Limits;
        // An encoder must declare at least one pixel format, because ChooseFormat falls back to
        // the first one.
        if (encoder.SupportedFormats.Count == 0)
            throw new ImageOperationException($"Encoder for '{format.Name}' declares no pixel formats.");
        // One context, with the token and the requested parallelism, is shared by every frame
        // reader.
        var context = RenderContext.Create(options?.MaxDegree ?? 0, cancellationToken);
        // A single-frame encoder gets only frame 0.
        int frames = encoder.SupportsMultipleFrames ? _frames.Length : 1;
        var readers = new ImageFrameReader[frames];
        for (int i = 0; i < frames; i++)
            readers[i] = ImageFrameReader.Create(_frames[i], ChooseFormat(_frames[i].Format, encoder.SupportedFormats), context);
        try
        {
            encoder.Encode(new ImageEncodeRequest(readers, LoopCount, MetadataForOutput(),
                options?.EncoderOptions, limits), destination, cancellationToken);
        }
        finally
        {
            // Reader buffers are released, and every frame's nodes are told to return what this
            // save materialized, whether encoding succeeded or threw.
            foreach (var reader in readers) reader.ReleaseBuffers();
            // The buffers this save materialized are returned now.
            Node.ReleaseAfterSave(Array.ConvertAll(_frames, static f => f.Node));
        }
    }

    private static PixelFormat ChooseFormat(PixelFormat frame, IReadOnlyList<PixelFormat> supported)
    {
        // Preference order: the same format, then the same model and sample, then the same model,
        // then the encoder's first format. A Gray16 frame offered Rgb8 and Gray8 gets Gray8 at the
        // third step.
        foreach (var f in supported)
            if (f == frame) return f;
        foreach (var f in supported)
            if (f.Model == frame.Model && f.Sample == frame.Sample) return f;
        foreach (var f in supported)
            if (f.Model == frame.Model) return f;
        return supported[0];
    }

    private static void DeleteQuietly(string path)
    {
        // Only I/O and access errors are swallowed, so the cleanup never replaces the exception
        // that caused it.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Applies a mask to this image's alpha channel.</summary>
    /// <param name="mask">An RGB or gray image; it is converted to 8-bit RGBA.</param>
    /// <param name="channel">Whether the mask's alpha or its luminance is used.</param>
    /// <param name="x">Where mask and image line up, in image coordinates.</param>
    /// <param name="linear">Luminance is measured on linear values; only applies to a luminance mask.</param>
    public Image ApplyMask(Image mask, MaskChannel channel = MaskChannel.Alpha, int x = 0, int y = 0,
        bool linear = false)
    {
        ArgumentNullException.ThrowIfNull(mask);
        // The channel must hold a defined value.
        if (!Enum.IsDefined(channel)) throw new ArgumentOutOfRangeException(nameof(channel));
        if (Math.Abs((long)x) > MaxCompositeOffset) throw new ArgumentOutOfRangeException(nameof(x));
        if (Math.Abs((long)y) > MaxCompositeOffset) throw new ArgumentOutOfRangeException(nameof(y));
        // The target needs an alpha channel, because the mask writes into it.
        if (Format.Model is not (ColorModel.Gray or ColorModel.Rgb) || !Format.HasAlpha)
            throw new ImageOperationException("ApplyMask needs an RGB or gray image with an alpha channel.");
        if (mask.Format.Model is not (ColorModel.Gray or ColorModel.Rgb))
            throw new ImageOperationException("The mask must be an RGB or gray image; convert CMYK and Lab first.");
        // The mask is converted to 8-bit RGBA, and only its first frame is used, for every frame
        // of this image.
        var source = mask.ConvertTo(PixelFormat.Rgba8)._frames[0].Node;
        var nodes = new Node[_frames.Length];
        var delays = new TimeSpan[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            // The gamma decode only means anything to a luminance reading.
            nodes[i] = new MaskNode(_frames[i].Node, source, x, y, channel,
                linear && channel == MaskChannel.Luminance);
            delays[i] = _frames[i].Delay;
        }
        return new Image(nodes, delays, LoopCount, Metadata, SourceFormat);
    }

    /// <summary>Applies a perspective (projective) transform described by a 3×3 homography.</summary>
    /// <param name="matrix">The projective matrix (<see cref="ProjectiveMatrix.FromRectangle"/> builds the
    /// usual ones).</param>
    /// <remarks><paramref name="expand"/> grows the result over the transformed quad. A transform whose w
    /// changes sign over the image is refused rather than drawn as garbage.</remarks>
    public Image Perspective(ProjectiveMatrix matrix, bool expand = true, Rgba32 background = default,
        ResamplingFilter filter = ResamplingFilter.Auto, EdgeMode edge = EdgeMode.Constant, bool linear = true)
    {
        // Every matrix entry must be finite before any frame is built.
        CheckMatrix(matrix);
        CheckSampling(filter, edge);
        return Map(static (n, p) => BuildPerspective(n, p.matrix, p.expand, p.filter, p.edge, p.background, p.linear),
            (matrix, expand, filter, edge, background, linear));
    }

    /// <summary>Applies the perspective built by <paramref name="builder"/>, evaluated against every frame's
    /// own size. Same defaults as the matrix overload.</summary>
    public Image Perspective(ProjectiveTransformBuilder builder, bool expand = true, Rgba32 background = default,
        ResamplingFilter filter = ResamplingFilter.Auto, EdgeMode edge = EdgeMode.Constant, bool linear = true)
    {
        ArgumentNullException.ThrowIfNull(builder);
        CheckSampling(filter, edge);
        // The builder is frozen once, so later changes to it do not reach this image. The frozen
        // form is evaluated per frame with each frame's width and height.
        var frozen = builder.Freeze();
        return Map(static (n, p) => BuildPerspective(n, p.frozen.Invoke(n.Width, n.Height), p.expand, p.filter, p.edge, p.background, p.linear),
            (frozen, expand, filter, edge, background, linear));
    }

    /// <summary>Applies the perspective that maps the source rectangle's corners onto
    /// <paramref name="corners"/>.</summary>
    /// <param name="corners">Top-left, top-right, bottom-right, bottom-left: source (0,0), (w,0), (w,h), (0,h)
    /// each mapped to these points.</param>
    public Image Perspective(ReadOnlySpan<(double X, double Y)> corners, bool expand = true,
        Rgba32 background = default, ResamplingFilter filter = ResamplingFilter.Auto,
        EdgeMode edge = EdgeMode.Constant, bool linear = true)
    {
        // The corners are copied into an array, so the span need not outlive this call.
        var dest = corners.ToArray();
        ProjectiveMatrix.FromRectangle(1, 1, dest);  // validated up front, not per frame later
        CheckSampling(filter, edge);
        // The matrix is rebuilt for each frame's own width and height.
        return Map(static (n, p) => BuildPerspective(n, ProjectiveMatrix.FromRectangle(n.Width, n.Height, p.dest),
            p.expand, p.filter, p.edge, p.background, p.linear),
            (dest, expand, filter, edge, background, linear));
    }

    private static void CheckMatrix(ProjectiveMatrix m)
    {
        // All nine entries are checked, and any non-finite one fails.
        var v = new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33 };
        foreach (var t in v) if (!double.IsFinite(t)) throw new ArgumentOutOfRangeException(nameof(m), "Matrix values must be finite.");
    }

    /// <summary>Builds the projective node; when expanding, the output covers the transformed quad, else it
    /// keeps the node's own size. Every corner's w must be of one sign — anything mixed is refused with
    /// <see cref="ImageOperationException"/>.</summary>
    private static ProjectiveNode BuildPerspective(Node n, ProjectiveMatrix m, bool expand,
        ResamplingFilter filter, EdgeMode edge, Rgba32 background, bool linear)
    {
        // Auto resolves to Catmull-Rom, as in BuildAffine.
        var filter0 = filter == ResamplingFilter.Auto ? ResamplingFilter.CatmullRom : filter;
        double cw = n.Width, chh = n.Height;
        var corners = new[] { (0d, 0d), (cw, 0d), (0d, chh), (cw, chh) };
        // Counts the sign of w = M31·x + M32·y + M33 at the four corners; a w of exactly zero
        // counts as neither sign.
        int pos = 0, neg = 0;
        foreach (var (cx, cy) in corners)
        {
            double w = m.M31 * cx + m.M32 * cy + m.M33;
            if (w > 0) pos++;
            else if (w < 0) neg++;
        }
        // All four corners must be positive, or all four negative, so a single zero or mixed signs
        // is refused.
        if (pos != 4 && neg != 4)
            throw new ImageOperationException("The perspective transform sends part of the image through the " +
                "horizon (w is zero or changes sign over the image).");
        // A matrix with w negative at every corner is negated, which maps the same points with w > 0.
        if (neg == 4)
            m = new ProjectiveMatrix(-m.M11, -m.M12, -m.M13, -m.M21, -m.M22, -m.M23, -m.M31, -m.M32, -m.M33);
        double minX = 0, minY = 0;
        int width = n.Width, height = n.Height;
        if (expand)
        {
            double minXf = double.MaxValue, maxXf = double.MinValue, minYf = double.MaxValue, maxYf = double.MinValue;
            foreach (var (cx, cy) in corners)
            {
                // Corners are mapped through the matrix, negated if all four w values were
                // negative.
                var (x, y) = m.Transform(cx, cy);
                minXf = Math.Min(minXf, x); maxXf = Math.Max(maxXf, x);
                minYf = Math.Min(minYf, y); maxYf = Math.Max(maxYf, y);
            }
            // The low edge stays unrounded, as in BuildAffine.
            minX = minXf; minY = minYf;
            // Same rounding as BuildAffine: the span less 1e-6 rounded up, at least 1.
            double w = Math.Max(1, Math.Ceiling(maxXf - minXf - 1e-6));
            double h = Math.Max(1, Math.Ceiling(maxYf - minYf - 1e-6));
            if (w > int.MaxValue || h > int.MaxValue)
                throw new ImageLimitException("Transformed size is too large.");
            width = (int)w;
            height = (int)h;
        }
        return new ProjectiveNode(n, m, minX, minY, width, height, filter0, edge, background, linear);
    }

    /// <summary>Reduces the image to at most <paramref name="colors"/> colors.</summary>
    /// <param name="alpha">How alpha takes part in building the palette.</param>
    /// <param name="quantizer">Which color-selection algorithm runs.</param>
    public Image Quantize(int colors = 256, Dither dither = OneImage.Dither.None,
        QuantizeAlpha alpha = QuantizeAlpha.Full, Quantizer quantizer = Quantizer.Wu)
    {
        // Between 2 and 256 colors.
        ArgumentOutOfRangeException.ThrowIfLessThan(colors, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(colors, 256);
        if (!Enum.IsDefined(dither)) throw new ArgumentOutOfRangeException(nameof(dither));
        if (!Enum.IsDefined(alpha)) throw new ArgumentOutOfRangeException(nameof(alpha));
        if (!Enum.IsDefined(quantizer)) throw new ArgumentOutOfRangeException(nameof(quantizer));
        CheckQuantizable(nameof(Quantize));
        return Map(static (n, p) => new OneImage.Ops.Quantize.QuantizeNode(n, p.colors, p.dither, p.alpha, p.quantizer),
            (colors, dither, alpha, quantizer));
    }

    /// <summary>Resizes the image with one of the engine resamplers.</summary>
    /// <param name="linear">Resample in a linearized space (gamma-correct) instead of directly on the encoded
    /// values, which is right for photographs and wrong for data like masks and normal maps.</param>
    /// <param name="background">The color of any padding.</param>
    public Image Resize(int? width = null, int? height = null, Fit fit = Fit.Contain, Anchor anchor = Anchor.Center,
        bool upscale = true, ResamplingFilter filter = ResamplingFilter.Auto, bool linear = true, Rgba32 background = default)
    {
        if (!Enum.IsDefined(filter)) throw new ArgumentOutOfRangeException(nameof(filter));
        if (!Enum.IsDefined(anchor)) throw new ArgumentOutOfRangeException(nameof(anchor));
        // The result is discarded. The call lets ResizePlan judge the request against frame 0's
        // size now, and each frame's plan is recomputed in BuildResize.
        ResizePlan.Compute(Width, Height, width, height, fit, upscale);
        return Map(static (n, a) => BuildResize(n, a),
            (width, height, fit, anchor, upscale, filter, linear, background));
    }

    /// <summary>Resamples the image into a <paramref name="canvasWidth"/>×<paramref name="canvasHeight"/> canvas:
    /// <paramref name="target"/> where it overlaps the canvas, and <paramref name="background"/> anywhere else.</summary>
    /// <param name="target">A rectangle in canvas coordinates; edges may lie past the canvas, and portions
    /// outside it are clipped away.</param>
    public Image ResizeInto(int canvasWidth, int canvasHeight, ImageRect target,
        ResamplingFilter filter = ResamplingFilter.Auto, bool linear = true, Rgba32 background = default)
    {
        if (canvasWidth <= 0) throw new ArgumentOutOfRangeException(nameof(canvasWidth), "Canvas width must be positive.");
        if (canvasHeight <= 0) throw new ArgumentOutOfRangeException(nameof(canvasHeight), "Canvas height must be positive.");
        if (target.Width <= 0 || target.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(target), "The target rectangle must have a positive size.");
        if (!Enum.IsDefined(filter)) throw new ArgumentOutOfRangeException(nameof(filter));
        // The target is clipped to the canvas once, in long so X + Width cannot overflow, only to
        // refuse a target that misses the canvas entirely.
        long left = Math.Max(0L, target.X), top = Math.Max(0L, target.Y);
        long right = Math.Min((long)canvasWidth, (long)target.X + target.Width);
        long bottom = Math.Min((long)canvasHeight, (long)target.Y + target.Height);
        if (left >= right || top >= bottom)
            throw new ArgumentOutOfRangeException(nameof(target), "The target rectangle does not overlap the canvas.");
        return Map(static (n, a) =>
        {
            // The frame is first scaled to the full target size, including any part that will be
            // clipped away.
            var scaled = ResampleTo(n, a.target.Width, a.target.Height, a.filter, a.linear);
            int left = Math.Max(0, a.target.X), top = Math.Max(0, a.target.Y);
            // keepLeft and keepTop measure how far the canvas edge cuts into the scaled frame.
            // With a 100×100 canvas and target (−20, 10, 150, 50), left is 0 and top is 10. The
            // part (20, 0, 100, 50) of the 150×50 frame is kept and then placed at (0, 10) on the
            // canvas.
            int keepLeft = left - a.target.X, keepTop = top - a.target.Y;
            int keepWidth = (int)(Math.Min((long)a.canvasWidth, (long)a.target.X + a.target.Width) - left);
            int keepHeight = (int)(Math.Min((long)a.canvasHeight, (long)a.target.Y + a.target.Height) - top);
            // No crop node is added when nothing is cut off.
            if (keepWidth != scaled.Width || keepHeight != scaled.Height)
                scaled = new CropNode(scaled, new ImageRect(keepLeft, keepTop, keepWidth, keepHeight));
            // An extend node fills the rest of the canvas with background, unless the kept part
            // already covers the canvas exactly.
            return left != 0 || top != 0 || keepWidth != a.canvasWidth || keepHeight != a.canvasHeight
                ? new ExtendNode(scaled, left, top, a.canvasWidth, a.canvasHeight, EdgeMode.Constant, a.background)
                : scaled;
        }, (canvasWidth, canvasHeight, target, filter, linear, background));
    }

    /// <summary>Resamples to the given size. A decode source is first asked to decode at that size, then —
    /// except for nearest-neighbor — at a 1/8, 1/4 or 1/2 scale that is still at least as large.</summary>
    private static Node ResampleTo(Node cur, int width, int height, ResamplingFilter filter, bool linear)
    {
        // The same size needs no work, whatever the filter.
        if (width == cur.Width && height == cur.Height) return cur;
        if (cur is DecodeSourceNode s)
        {
            // First choice: the decode source produces exactly this size itself.
            var pushed = s.TryPushRenderSize(width, height);
            if (pushed is not null) return pushed;
        }
        // A decode source, either directly or under an orientation node, may still decode at a
        // reduced scale.
        var source = cur is DecodeSourceNode ds ? ds
            : cur is OrientNode o ? o.Inputs[0] as DecodeSourceNode
            : null;
        // Nearest-neighbor skips the reduced decode.
        if (source is not null && filter != ResamplingFilter.Nearest)
        {
            foreach (int scale in new[] { 8, 4, 2 })
            {
                // The largest scale whose rounded-up reduced size still covers the target is tried
                // first. 4000×3000 down to 400×300 fits 1/8 (500×375), and the resampler takes it
                // the rest of the way. A scale the source refuses falls through to the next
                // smaller one.
                if ((cur.Width + scale - 1) / scale >= width
                    && (cur.Height + scale - 1) / scale >= height)
                {
                    var scaled = source.TryPushScale(scale);
                    if (scaled is not null)
                    {
                        // A reduced source under an orientation node is wrapped again with the
                        // same orientation.
                        cur = cur is OrientNode o2 ? o2.WithInput(scaled) : scaled;
                        break;
                    }
                }
            }
        }
        // The final resample starts from whatever the node is now, possibly a reduced decode.
        return ResampleNode.Create(cur, width, height, filter, linear);
    }

    private static Node BuildResize(Node node, (int? width, int? height, Fit fit, Anchor anchor,
        bool upscale, ResamplingFilter filter, bool linear, Rgba32 background) a)
    {
        // The plan is computed from this frame's own size, so frames of different sizes each get
        // their own resample, crop and pad.
        var plan = ResizePlan.Compute(node.Width, node.Height, a.width, a.height, a.fit, a.upscale);
        var cur = ResampleTo(node, plan.ResampleWidth, plan.ResampleHeight, a.filter, a.linear);
        if (plan.NeedsCrop)
        {
            // The smart anchor picks the crop window from the content; the others place it.
            if (a.anchor == Anchor.Smart)
                cur = new SmartCropNode(cur, plan.CropWidth, plan.CropHeight);
            else
            {
                // The other anchors place the crop window through ResizePlan.Place, and
                // CropNodeFor may push it into the decode source.
                var (left, top) = ResizePlan.Place(a.anchor, cur.Width, cur.Height, plan.CropWidth, plan.CropHeight);
                cur = CropNodeFor(cur, new ImageRect(left, top, plan.CropWidth, plan.CropHeight));
            }
        }
        if (plan.NeedsPad)
        {
            // The resized frame is placed inside the pad size at the anchor, and the rest is
            // filled with background.
            var (left, top) = ResizePlan.Place(a.anchor, plan.PadWidth, plan.PadHeight, cur.Width, cur.Height);
            cur = new ExtendNode(cur, left, top, plan.PadWidth, plan.PadHeight, EdgeMode.Constant, a.background);
        }
        return cur;
    }

    /// <summary>Strokes a <see cref="OneImage.Drawing.Path"/> through its outline: <c>PathStrokeExtensions
    /// .GenerateOutlineFor</c> becomes the fill path, reusing the fill machinery. Same
    /// <paramref name="linear"/> rule as <see cref="Fill(OneImage.Drawing.Brush, OneImage.Drawing.Path, bool, IntersectionRule, float, BlendMode, AlphaComposition, bool, Matrix3x2?, OneImage.Drawing.Path, IntersectionRule)"/>.</summary>
    public Image Draw(OneImage.Drawing.Pen pen, OneImage.Drawing.Path path, bool antialias = true, float opacity = 1,
        BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver,
        bool linear = false, Matrix3x2? transform = null, OneImage.Drawing.Path clip = null,
        IntersectionRule clipRule = IntersectionRule.NonZero)
    {
        ArgumentNullException.ThrowIfNull(pen); ArgumentNullException.ThrowIfNull(path);
        // Strokes always use the nonzero rule for their outline, whatever rule a fill would take.
        var s = OneImage.Drawing.FillSettings.Check(antialias, IntersectionRule.NonZero, opacity, blend, composition, linear, transform, Format, clip, clipRule);
        // The outline is generated against frame 0's size.
        var outline = OneImage.Drawing.PathStrokeExtensions.GenerateOutlineFor(path, pen, transform, Width, Height);
        // The label marks this fill as a stroke and records the original path and pen for the
        // graph description.
        return FillCore(pen.Brush, outline, s, new OneImage.Drawing.FillLabel("stroke", path, pen.Describe()));
    }

    /// <summary>Strokes <paramref name="path"/> in a solid <paramref name="color"/>
    /// at <paramref name="width"/>.</summary>
    public Image Draw(Rgba32 color, float width, OneImage.Drawing.Path path, bool antialias = true,
        float opacity = 1, BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver,
        bool linear = false, Matrix3x2? transform = null, OneImage.Drawing.Path clip = null,
        IntersectionRule clipRule = IntersectionRule.NonZero) =>
        Draw(OneImage.Drawing.Pen.Solid(color, width), path, antialias, opacity, blend, composition, linear,
            transform, clip, clipRule);

    /// <summary>Strokes a straight line from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public Image DrawLine(OneImage.Drawing.Pen pen, Vector2 from, Vector2 to, bool antialias = true, float opacity = 1,
        BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver,
        bool linear = false, Matrix3x2? transform = null) =>
        Draw(pen, OneImage.Drawing.Path.Polyline([from, to]), antialias, opacity, blend, composition, linear, transform);

    /// <summary>Strokes connected segments; no automatic close.</summary>
    public Image DrawPolyline(OneImage.Drawing.Pen pen, ReadOnlySpan<Vector2> points, bool antialias = true,
        float opacity = 1, BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver,
        bool linear = false, Matrix3x2? transform = null) =>
        Draw(pen, OneImage.Drawing.Path.Polyline(points), antialias, opacity, blend, composition, linear, transform);

    /// <summary>Strokes a closed polygon: <paramref name="points"/> joined in order, with an implicit closing segment.</summary>
    public Image DrawPolygon(OneImage.Drawing.Pen pen, ReadOnlySpan<Vector2> points, bool antialias = true,
        float opacity = 1, BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver,
        bool linear = false, Matrix3x2? transform = null) =>
        Draw(pen, OneImage.Drawing.Path.Polygon(points), antialias, opacity, blend, composition, linear, transform);

    /// <summary>Strokes cubic Bézier curves.</summary>
    public Image DrawBeziers(OneImage.Drawing.Pen pen, ReadOnlySpan<Vector2> points, bool antialias = true,
        float opacity = 1, BlendMode blend = BlendMode.Normal, AlphaComposition composition = AlphaComposition.SrcOver,
        bool linear = false, Matrix3x2? transform = null) =>
        Draw(pen, OneImage.Drawing.StrokeShapes.Beziers(points), antialias, opacity, blend, composition, linear, transform);

    public Image DrawRectangle(OneImage.Drawing.Pen pen, float x, float y, float width, float height,
        bool antialias = true, float opacity = 1, BlendMode blend = BlendMode.Normal,
        AlphaComposition composition = AlphaComposition.SrcOver, bool linear = false, Matrix3x2? transform = null) =>
        Draw(pen, OneImage.Drawing.Path.Rectangle(x, y, width, height), antialias, opacity, blend, composition, linear, transform);

    public Image DrawEllipse(OneImage.Drawing.Pen pen, float cx, float cy, float rx, float ry,
        bool antialias = true, float opacity = 1, BlendMode blend = BlendMode.Normal,
        AlphaComposition composition = AlphaComposition.SrcOver, bool linear = false, Matrix3x2? transform = null)
        => Draw(pen, OneImage.Drawing.Path.Ellipse(cx, cy, rx, ry), antialias, opacity, blend, composition, linear, transform);

    /// <summary>Loads an image and fits it inside the given bounds; a null height keeps the aspect ratio.</summary>
    public static Image Thumbnail(string path, int? width, int? height = null, Fit fit = Fit.Contain,
        Anchor anchor = Anchor.Center, bool upscale = false, ResamplingFilter filter = ResamplingFilter.Auto,
        bool keepMetadata = false, LoadOptions? loadOptions = null, CancellationToken cancellationToken = default) =>
        Thumbnail(Load(path, loadOptions, cancellationToken), width, height, fit, anchor, upscale, filter,
            keepMetadata);

    public static Image Thumbnail(Stream stream, int? width, int? height = null, Fit fit = Fit.Contain,
        Anchor anchor = Anchor.Center, bool upscale = false, ResamplingFilter filter = ResamplingFilter.Auto,
        bool keepMetadata = false, LoadOptions? loadOptions = null, CancellationToken cancellationToken = default) =>
        Thumbnail(Load(stream, loadOptions, cancellationToken), width, height, fit, anchor, upscale, filter, keepMetadata);

    public static Image Thumbnail(ReadOnlyMemory<byte> data, int? width, int? height = null,
        Fit fit = Fit.Contain, Anchor anchor = Anchor.Center, bool upscale = false,
        ResamplingFilter filter = ResamplingFilter.Auto, bool keepMetadata = false, LoadOptions? loadOptions = null,
        CancellationToken cancellationToken = default) =>
        Thumbnail(Load(data, loadOptions, cancellationToken), width, height, fit, anchor, upscale, filter, keepMetadata);

    /// <summary>Applies EXIF orientation, resamples in linear light, converts color images to the compact sRGB
    /// profile and gray ones to the gray profile, and strips metadata other than the ICC profile unless
    /// <paramref name="keepMetadata"/> is set.</summary>
    public static Image Thumbnail(Image source, int? width, int? height = null, Fit fit = Fit.Contain,
        Anchor anchor = Anchor.Center, bool upscale = false, ResamplingFilter filter = ResamplingFilter.Auto,
        bool keepMetadata = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Orientation is applied before resizing, so width and height refer to the upright image,
        // and the resample always runs in linear light.
        Image output = source.AutoOrient().Resize(width, height, fit, anchor, upscale, filter, linear: true);
        switch (output.Format.Model)
        {
            case ColorModel.Rgb or ColorModel.Cmyk or ColorModel.Lab:
                // An RGB image already in the compact profile only gets the profile assigned; others are converted.
                var compact = OneImage.ColorProfile.SrgbCompact;
                // AssignProfile here only writes the compact profile's ICC bytes into the
                // metadata; the pixels stay as they are.
                output = output.Format.Model == ColorModel.Rgb && SameProfile(output.ColorProfile, compact)
                    ? output.AssignProfile(compact)
                    : output.ConvertColor(compact, RenderingIntent.RelativeColorimetric);
                break;
            // Gray output is converted to the gray profile unless it is already in it; models not
            // named in this switch are left as they are.
            case ColorModel.Gray: if (!SameProfile(output.ColorProfile, OneImage.ColorProfile.Gray)) output = output.ConvertColor(OneImage.ColorProfile.Gray, RenderingIntent.RelativeColorimetric); break;
        }
        // With keepMetadata off, everything but the ICC profile is stripped.
        return keepMetadata ? output : output.WithMetadata(output.Metadata.Stripped(keepIcc: true));
    }
    /// <summary>Converts to grayscale; the result stays in a color model unless <paramref name="toGrayFormat"/>
    /// asks for the single-channel one.</summary>
    public Image Grayscale(bool linear = true, bool toGrayFormat = false) =>
        ApplyTone(new GrayscaleStep(linear, toGrayFormat));
    /// <summary>Applies brightness and contrast: positive <paramref name="brightness"/> lifts the image and a
    /// positive <paramref name="contrast"/> pushes it away from middle gray.</summary>
    public Image BrightnessContrast(double brightness = 0, double contrast = 0, bool linear = false)
    {
        // CheckRange's negated test rejects NaN as well as values outside −1..1.
        CheckRange(brightness, -1, 1, nameof(brightness));
        CheckRange(contrast, -1, 1, nameof(contrast));
        return ApplyTone(new BrightnessContrastStep(brightness, contrast, linear));
    }
    /// <inheritdoc cref="BrightnessContrast(double, double, bool)"/>
    /// <param name="mode">The formula that maps the values.</param>
    public Image BrightnessContrast(double brightness, double contrast, bool linear, BrightnessContrastMode mode)
    {
        CheckRange(brightness, -1, 1, nameof(brightness));
        CheckRange(contrast, -1, 1, nameof(contrast));
        // The mode selects the step class, and the two Photoshop modes differ only in the smooth
        // flag passed to the same step.
        return mode switch
        {
            BrightnessContrastMode.Linear => ApplyTone(new BrightnessContrastStep(brightness, contrast, linear)),
            BrightnessContrastMode.PhotoshopLegacy => ApplyTone(new PhotoshopBrightnessContrastStep(brightness, contrast, false, linear)),
            BrightnessContrastMode.PhotoshopSmooth => ApplyTone(new PhotoshopBrightnessContrastStep(brightness, contrast, true, linear)),
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
    }
    /// <summary>Multiplies by 2^<paramref name="stops"/> (camera-style exposure).</summary>
    /// <param name="linear">Decode to linear light before multiplying and re-encode after.</param>
    public Image Exposure(double stops, bool linear = true)
    {
        // ±16 stops is a factor between 2^−16 and 2^16.
        CheckRange(stops, -16, 16, nameof(stops));
        return ApplyTone(new ExposureStep(stops, linear));
    }
    /// <summary>Applies a gamma curve; <paramref name="gamma"/> is in (0, 100].</summary>
    public Image Gamma(double gamma, bool linear = false)
    {
        // The negated test also refuses a NaN gamma.
        if (!(gamma > 0 && gamma <= 100)) throw new ArgumentOutOfRangeException(nameof(gamma), "Gamma must be in (0, 100].");
        return ApplyTone(new GammaStep(gamma, linear));
    }
    /// <summary>Maps an input range onto an output range with a gamma curve in between (Photoshop Levels).</summary>
    public Image Levels(double inBlack = 0, double inWhite = 1, double gamma = 1,
        double outBlack = 0, double outWhite = 1, ColorChannel channel = ColorChannel.All, bool linear = false)
    {
        CheckRange(inBlack, 0, 1, nameof(inBlack)); CheckRange(inWhite, 0, 1, nameof(inWhite));
        CheckRange(outBlack, 0, 1, nameof(outBlack)); CheckRange(outWhite, 0, 1, nameof(outWhite));
        // inBlack must be strictly below inWhite, while no order is required between outBlack and
        // outWhite.
        if (!(inBlack < inWhite)) throw new ArgumentOutOfRangeException(nameof(inWhite), "The input white point must be above the black point.");
        if (!(gamma > 0 && gamma <= 100)) throw new ArgumentOutOfRangeException(nameof(gamma), "Gamma must be in (0, 100].");
        CheckChannel(channel);
        return ApplyTone(new LevelsStep(inBlack, inWhite, gamma, outBlack, outWhite, channel, linear));
    }
    /// <summary>Maps the values through a tone curve (Photoshop Curves); the curve is monotone cubic through
    /// the points.</summary>
    public Image Curves(ReadOnlySpan<CurvePoint> points, ColorChannel channel = ColorChannel.All, bool linear = false)
    {
        CheckChannel(channel);
        // The step is built here, while the caller's span is still alive.
        return ApplyTone(new CurvesStep(points, channel, linear, CurveInterpolation.Monotone));
    }
    /// <param name="interpolation">How the curve runs between the points.</param>
    public Image Curves(ReadOnlySpan<CurvePoint> points, ColorChannel channel, bool linear,
        CurveInterpolation interpolation)
    {
        // The interpolation must hold a defined value.
        if (!Enum.IsDefined(interpolation)) throw new ArgumentOutOfRangeException(nameof(interpolation));
        CheckChannel(channel);
        return ApplyTone(new CurvesStep(points, channel, linear, interpolation));
    }
    /// <summary>The classic HSL-hue shift plus saturation and lightness; <paramref name="hue"/> is in degrees
    /// and wraps around, the other two are shifts of -1..1.</summary>
    public Image HueSaturationLightness(double hue = 0, double saturation = 0, double lightness = 0, bool linear = false)
    {
        // The hue only has to be finite; any number of degrees is accepted.
        if (!double.IsFinite(hue)) throw new ArgumentOutOfRangeException(nameof(hue));
        CheckRange(saturation, -1, 1, nameof(saturation));
        CheckRange(lightness, -1, 1, nameof(lightness));
        return ApplyTone(new HslStep(hue, saturation, lightness, linear));
    }
    /// <summary>Inverts colors; the alpha channel is left alone.</summary>
    public Image Invert(bool linear = false) => ApplyTone(new InvertStep(linear));
    /// <summary>Makes the image pure black and white at <paramref name="level"/> (luminance unless
    /// <paramref name="perChannel"/>).</summary>
    public Image Threshold(double level = 0.5, bool perChannel = false, bool linear = false)
    {
        // The level must lie between 0 and 1.
        CheckRange(level, 0, 1, nameof(level));
        return ApplyTone(new ThresholdStep(level, perChannel, linear));
    }

    /// <summary>Reduces each channel to <paramref name="levels"/> steps, rounding to the nearest level.</summary>
    /// <param name="linear">Steps in linear light rather than on the encoded values.</param>
    public Image Posterize(int levels, bool linear = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(levels, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(levels, 65536);
        // This overload always passes true for the step's last flag.
        return ApplyTone(new PosterizeStep(levels, linear, PosterizeMode.Nearest, true));
    }

    /// <param name="mode">How each value picks its level.</param>
    public Image Posterize(int levels, bool linear, PosterizeMode mode)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(levels, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(levels, 65536);
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // The last flag is true only when frame 0 has 8-bit samples.
        bool absolute = _frames[0].Format.Sample == SampleType.U8;
        return ApplyTone(new PosterizeStep(levels, linear, mode, absolute));
    }

    /// <summary>Mixes the channels with a matrix.</summary>
    public Image ChannelMixer(ReadOnlySpan<double> matrix, bool linear = false) => ApplyTone(new ChannelMixerStep(matrix, linear));

    /// <summary>Splits a multi-channel image into one gray image per channel, in the order the format names
    /// them; alpha is its own channel.</summary>
    public Image[] SplitChannels()
    {
        // One gray image per channel of frame 0's format, alpha included, each made by a step that
        // extracts channel c; RGBA gives four images.
        var images = new Image[Format.ChannelCount];
        for (int c = 0; c < images.Length; c++) images[c] = ApplyTone(new ExtractChannelStep(c));
        return images;
    }
    /// <summary>Builds one image from one to four gray channels of the same size, frame count and sample
    /// type.</summary>
    public static Image CombineChannels(IReadOnlyList<Image> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        int count = channels.Count;
        // One to four inputs are accepted.
        if (count < 1 || count > 4) throw new ArgumentException("Combine one to four channels.", nameof(channels));
        var first = channels[0];
        foreach (var c in channels)
        {
            ArgumentNullException.ThrowIfNull(c);
            // Inputs must be plain single-channel gray images; gray with alpha is refused.
            if (c.Format.Model != ColorModel.Gray || c.Format.HasAlpha)
                throw new ImageOperationException("Channels must be gray images without alpha.");
            // All inputs must match the first one in frame count and sample type.
            if (c.FrameCount != first.FrameCount || c.Format.Sample != first.Format.Sample)
                throw new ArgumentException("Channels must have the same frame count and sample type.", nameof(channels));
            // Each frame size is compared with the first image's frame of the same index.
            for (int i = 0; i < c.FrameCount; i++)
                if (c._frames[i].Width != first._frames[i].Width || c._frames[i].Height != first._frames[i].Height)
                    throw new ArgumentException("Channels must have the same size.", nameof(channels));
        }
        if (channels.Count == 1) return first;  // one channel is already a composite of itself
        var nodes = new Node[first._frames.Length];
        var delays = new TimeSpan[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            var inputs = new Node[channels.Count];
            // Frame i of the result combines frame i of every input, in list order.
            for (int c = 0; c < inputs.Length; c++) inputs[c] = channels[c]._frames[i].Node;
            nodes[i] = new CombineChannelsNode(inputs);
            delays[i] = first._frames[i].Delay;
        }
        // Loop count, metadata and source format come from the first channel.
        return new Image(nodes, delays, first.LoopCount, first.Metadata, first.SourceFormat);
    }
    /// <summary>Adds an alpha channel, or scales existing alpha, by <paramref name="alpha"/>.</summary>
    public Image AddAlpha(double alpha = 1)
    {
        // The alpha value must lie between 0 and 1.
        CheckRange(alpha, 0, 1, nameof(alpha));
        return ApplyTone(new AddAlphaStep(alpha));
    }
    /// <summary>Drops the alpha channel.</summary>
    public Image RemoveAlpha() => ApplyTone(new RemoveAlphaStep());
    /// <summary>Composites over an opaque <paramref name="background"/> and drops the alpha channel.</summary>
    public Image Flatten(Rgba32 background, bool linear = false) => ApplyTone(new FlattenStep(background, linear));
    private Image ApplyTone(ToneStep step)
    {
        // The step validates every frame's format before any node is built.
        foreach (var f in _frames) step.Validate(f.Format);
        // ToneNode.Build receives each frame node and the step; ConvertTo uses the same builder to
        // append a conversion to an existing tone chain.
        return Map(static (n, s) => ToneNode.Build(n, s), step);
    }
    private static void CheckRange(double v, double min, double max, string name)
    {
        // Written as a negated range test, so NaN fails too.
        if (!(v >= min && v <= max)) throw new ArgumentOutOfRangeException(name, $"Must be between {min} and {max}.");
    }

    // Gray has no G/B/A planes to read and nowhere to write one; saying so here beats a throw at save time.
    private void CheckChannel(ColorChannel channel)
    {
        if (!Enum.IsDefined(channel)) throw new ArgumentOutOfRangeException(nameof(channel));
        // Any channel other than All is refused for gray images.
        if (Format.Model == ColorModel.Gray && channel != ColorChannel.All)
            throw new ImageOperationException("Gray images have only the All channel.");
    }

    /// <summary>Counts the first frame; see <see cref="Canvas.Histogram"/> for the details and
    /// <paramref name="skipTransparent"/>.</summary>
    public ImageHistogram Histogram(int bins = 256, bool skipTransparent = false, int maxDegree = 0,
        CancellationToken cancellationToken = default) =>
        _frames[0].Histogram(bins, skipTransparent, maxDegree, cancellationToken);

    /// <summary>Per-channel statistics of the first frame; see <see cref="Canvas.Statistics"/> for the details
    /// and <paramref name="skipTransparent"/>.</summary>
    public ImageStatistics Statistics(bool skipTransparent = false, int maxDegree = 0,
        CancellationToken cancellationToken = default) =>
        _frames[0].Statistics(skipTransparent, maxDegree, cancellationToken);
}
