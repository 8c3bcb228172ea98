/*
 * Fills rows with colours sampled from a rectangular region of another image's root node. The
 * nested Pixels class renders the region once, lazily and under a lock, into an RGBA8 byte buffer;
 * Release drops that buffer, and the next Get renders it again. FillRow maps each destination
 * pixel centre through the inverse of the transform followed by the offset translation into region
 * texel coordinates. It then samples with nearest or bilinear filtering, wrapping with Mod when
 * tiling and giving transparent black outside the region otherwise. Describe reports the settings,
 * using the identity matrix when no transform was given.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using static System.MathF;

namespace OneImage.Drawing;

/// <summary>A brush that samples an image node, used as the pattern of a shape.</summary>
internal sealed class ImageBrush : Brush
{
  /// <summary>
  /// Caps the region at 2^26 pixels, so the buffer of width * height * 4 bytes and every texel
  /// index stay within int range.
  /// </summary>
  private const long MaxPixels = 1L << 26;

  private readonly Image _source;
  private readonly Node _node;
  private readonly ImageRect _region;
  private readonly int _ox;
  private readonly int _oy;
  private readonly bool _tile;
  private readonly ImageSampling _sampling;
  private readonly Matrix3x2? _transform;
  private readonly Matrix3x2 _inverse;
  private readonly Pixels _pixels;

  /// <summary>Holds the rendered brush pixels, rendering them on demand.</summary>
  /// <param name="pooled">Whether the buffer is rented from the array pool.</param>
  private sealed class Pixels(Node node, ImageRect region, bool pooled)
  {
    private byte[]? _data;

    /// <summary>Drops the rendered pixels, returning them to the pool when pooled.</summary>
    public void Release() {
      byte[]? data;
      lock (this) {
        data = _data;
        _data = null;
      }
      if (pooled && data is not null) Pools<byte>.Pool.Return(data, clearArray: false);
    }

    /// <summary>Gets the pixels, rendering them on the first use.</summary>
    public byte[] Get() {
      // Double-checked locking: the volatile read returns an already rendered buffer without
      // taking the lock, and the second null check inside the lock keeps concurrent first callers
      // from rendering twice.
      var data = Volatile.Read(in _data);
      if (data is not null) return data;
      lock (this) {
        if (_data is null) {
          int length = region.Width * region.Height * 4;
          // A rented array may be longer than length; only the first length bytes are written and
          // indexed.
          var pixels = pooled ? Pools<byte>.Pool.Rent(length) : new byte[length];
          Render.ReadRegion(node, region, pixels, 0, PixelFormat.Rgba8, RenderContext.Create(1, System.Threading.CancellationToken.None));
          // The volatile write publishes the buffer only after rendering has filled it, so the
          // lock-free read above sees a complete array.
          Volatile.Write(ref _data, pixels);
        }
        return _data!;
      }
    }
  }

  /// <summary>Creates a new instance.</summary>
  public ImageBrush(Image source, ImageRect? region, int offsetX, int offsetY, Matrix3x2? transform, bool tile, ImageSampling sampling = ImageSampling.Nearest, bool pooled = false) {
    ArgumentNullException.ThrowIfNull(source);
    if (sampling is not (ImageSampling.Nearest or ImageSampling.Bilinear)) throw new ArgumentOutOfRangeException(nameof(sampling));
    _sampling = sampling;
    _source = source;
    _node = source.Root;
    ImageRect textureRegion = region ?? new ImageRect(0, 0, _node.Width, _node.Height);
    if (textureRegion.IsEmpty || !textureRegion.IsInside(_node.Width, _node.Height)) throw new ArgumentOutOfRangeException(nameof(region), "The region must be non-empty and inside the source image.");
    if ((long)textureRegion.Width * textureRegion.Height > MaxPixels) throw new ImageLimitException("The brush source is larger than 2^26 pixels; use a smaller region.");
    _region = textureRegion;
    _ox = offsetX;
    _oy = offsetY;
    _tile = tile;
    _transform = transform;
    // With System.Numerics row vectors, this product applies the transform first and the offset
    // translation second; its inverse carries destination points back to texel coordinates.
    Matrix3x2 matrix = (transform ?? Matrix3x2.Identity) * Matrix3x2.CreateTranslation(offsetX, offsetY);
    // The sum is not finite whenever any element is NaN or infinite, so one test covers all six; a
    // singular matrix fails Invert.
    if (!float.IsFinite(matrix.M11 + matrix.M12 + matrix.M21 + matrix.M22 + matrix.M31 + matrix.M32) || !Matrix3x2.Invert(matrix, out _inverse))
      throw new ArgumentException("The transform must be finite and invertible.", nameof(transform));
    _pixels = new Pixels(_node, textureRegion, pooled);
  }

  /// <summary>Releases the rendered source back to the pool.</summary>
  internal void Release() => _pixels.Release();

  /// <summary>The source node the brush samples.</summary>
  internal override Node[] Sources => [_node];

  /// <summary>Fills a row of colors from the sampled image.</summary>
  public override void FillRow(int x, int y, Span<float> rgba) {
    var data = _pixels.Get();
    int width = _region.Width, height = _region.Height;
    int count = rgba.Length / 4;
    if (_sampling == ImageSampling.Bilinear) {
      FillBilinear(data, x, y, rgba);
      return;
    }
    // Without a transform the inverse is a pure translation, so the texel is (x - ox, y - oy)
    // wrapped into the region, and x0 advances and wraps per pixel instead of calling Mod.
    // Example: width 4, ox 1 and x -2 give Mod(-3, 4) = 1.
    if (_transform is null && _tile) {
      int rowBase = (int)Mod((long)y - _oy, height) * width;
      int x0 = (int)Mod((long)x - _ox, width);
      for (int i = 0; i < count; i++) {
        int src = (rowBase + x0) * 4;
        int o = i * 4;
        rgba[o + 0] = data[src + 0] * (1f / 255f);
        rgba[o + 1] = data[src + 1] * (1f / 255f);
        rgba[o + 2] = data[src + 2] * (1f / 255f);
        rgba[o + 3] = data[src + 3] * (1f / 255f);
        if (++x0 == width) x0 = 0;
      }
      return;
    }
    {
      var inverse = _inverse;
      double y0 = y + 0.5;
      for (int i = 0; i < count; i++) {
        double px = x + i + 0.5;
        double u = px * inverse.M11 + y0 * inverse.M21 + inverse.M31;
        double v = px * inverse.M12 + y0 * inverse.M22 + inverse.M32;
        int o = i * 4;
        // The negated comparison also catches NaN, and the 1e15 bound keeps the conversion to long
        // in range.
        if (!(Math.Abs(u) < 1e15) || !(Math.Abs(v) < 1e15)) {
          rgba.Slice(o, 4).Clear();
          continue;
        }
        long ix = (long)Math.Floor(u), iy = (long)Math.Floor(v);
        if (_tile) {
          ix = Mod(ix, width);
          iy = Mod(iy, height);
        }
        else if ((ulong)ix >= (ulong)width || (ulong)iy >= (ulong)height) {
          rgba.Slice(o, 4).Clear();
          continue;
        }
        int src = ((int)(iy * width + ix)) * 4;
        rgba[o + 0] = data[src + 0] * (1f / 255f);
        rgba[o + 1] = data[src + 1] * (1f / 255f);
        rgba[o + 2] = data[src + 2] * (1f / 255f);
        rgba[o + 3] = data[src + 3] * (1f / 255f);
      }
    }
  }

  /// <summary>Bilinear interpolation in premultiplied space, to avoid dark outlines in transparent regions.</summary>
  private void FillBilinear(byte[] data, int x, int y, Span<float> rgba) {
    int width = _region.Width, height = _region.Height;
    int count = rgba.Length / 4;
    var inverse = _inverse;
    double y0 = y + 0.5;
    for (int i = 0; i < count; i++) {
      double px = x + i + 0.5;
      // Texel centers sit at integer + 0.5.
      double u = px * inverse.M11 + y0 * inverse.M21 + inverse.M31 - 0.5;
      double v = px * inverse.M12 + y0 * inverse.M22 + inverse.M32 - 0.5;
      int o = i * 4;
      if (!(Math.Abs(u) < 1e15) || !(Math.Abs(v) < 1e15)) {
        rgba.Slice(o, 4).Clear();
        continue;
      }
      // fx and fy are the weights toward the next texel. Bit 0 of k picks the right neighbour and
      // bit 1 the lower one, and neighbours with zero weight are skipped.
      double flooredX = Math.Floor(u), flooredY = Math.Floor(v);
      float fx = (float)(u - flooredX), fy = (float)(v - flooredY);
      long ix = (long)flooredX, iy = (long)flooredY;
      float pr = 0, pg = 0, pb = 0, pa = 0;
      for (int k = 0; k < 4; k++) {
        long sx = ix + (k & 1), sy = iy + (k >> 1);
        float w = ((k & 1) == 0 ? 1 - fx : fx) * ((k >> 1) == 0 ? 1 - fy : fy);
        if (w == 0) continue;
        if (_tile) {
          sx = Mod(sx, width);
          sy = Mod(sy, height);
        }
        else if ((ulong)sx >= (ulong)width || (ulong)sy >= (ulong)height) continue;
        int src = ((int)(sy * width + sx)) * 4;
        // Each neighbour's colour is weighted by its alpha times its bilinear weight, and
        // neighbours outside a region that is not tiled add nothing, so edges fade in alpha.
        float sa = data[src + 3] * w;
        pa += sa;
        pr += data[src + 0] * sa;
        pg += data[src + 1] * sa;
        pb += data[src + 2] * sa;
      }
      // Dividing by the summed alpha gives straight colour. Example: fx 0.25, fy 0, opaque red on
      // the left and alpha 0 on the right give pa 191.25, red 1 and alpha 0.75, with no tint from
      // the transparent texel; Min clamps rounding overshoot.
      if (pa > 0) {
        float inv = 1 / (pa * 255f);
        rgba[o + 0] = MathF.Min(pr * inv, 1f);
        rgba[o + 1] = MathF.Min(pg * inv, 1f);
        rgba[o + 2] = MathF.Min(pb * inv, 1f);
        rgba[o + 3] = MathF.Min(pa * (1f / 255f), 1f);
      }
      else rgba.Slice(o, 4).Clear();
    }
  }

  /// <summary>
  /// C#'s % keeps the sign of the dividend, so a negative remainder is shifted up by m to land in
  /// [0, m).
  /// </summary>
  private static long Mod(long a, int m) {
    long r = a % m;
    return r < 0 ? r + m : r;
  }

  /// <summary>Describes the operation for explanation.</summary>
  public override IReadOnlyList<OpParameter> Describe() {
    var m = _transform ?? Matrix3x2.Identity;
    IReadOnlyList<OpParameter> values = [
      new("brush", "image"),
      new("source", _node.Id),
      new("rx", (long)_region.X),
      new("ry", (long)_region.Y),
      new("rw", (long)_region.Width),
      new("rh", (long)_region.Height),
      new("ox", (long)_ox),
      new("oy", (long)_oy),
      new("tile", _tile),
      new("m11", (double)m.M11),
      new("m12", (double)m.M12),
      new("m21", (double)m.M21),
      new("m22", (double)m.M22),
      new("m31", (double)m.M31),
      new("m32", (double)m.M32),
    ];
    // The sampling entry is added only for bilinear sampling, so brushes with nearest sampling
    // describe themselves without it.
    return _sampling == ImageSampling.Bilinear ? [.. values, new OpParameter("sampling", "bilinear")] : values;
  }
}
