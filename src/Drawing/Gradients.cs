/*
 * Three gradient brushes turn pixel coordinates into gradient positions: distance along a line,
 * distance from a centre measured in radii, or distance in a rotated and scaled ellipse frame.
 * Each constructor validates its geometry and precomputes reciprocals, so Positions only
 * multiplies and adds while filling one row of t values starting at (x, y), sampled at pixel
 * centres. Stops, repetition and premultiplication go to the GradientBrush base. WithColors builds
 * a copy through the private constructor, which keeps the geometry and passes the new stop colours
 * to the base. Describe lists the stop parameters followed by the geometry as it was given.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using static System.MathF;

namespace OneImage.Drawing;

/// <summary>A gradient evaluated along a line; positions are points in the local coordinate system.</summary>
internal sealed class LinearGradientBrush : GradientBrush
{
  private readonly Vector2 _start;
  private readonly Vector2 _end;
  /// <summary>
  /// _ax and _ay are the direction (end - start) divided by its squared length, so a dot product
  /// with (p - start) gives 0 at start and 1 at end.
  /// </summary>
  private readonly float _ax;
  private readonly float _ay;

  /// <summary>Creates a new instance.</summary>
  public LinearGradientBrush(Vector2 start, Vector2 end, ReadOnlySpan<ColorStop> stops, GradientRepetition repetition, bool premultiplied)
    : base(stops, repetition, premultiplied) {
    CheckFinite(nameof(start), [start.X, start.Y, end.X, end.Y]);
    // Computed in double so the squared length and its reciprocal keep precision before the cast
    // to float; a near-zero length would make the factors infinite, hence the check below.
    double deltaX = end.X - start.X;
    double deltaY = end.Y - start.Y;
    double length2 = deltaX * deltaX + deltaY * deltaY;
    if (length2 < 1e-12) throw new ArgumentException("The start and end of a linear gradient must differ.", nameof(end));
    _start = start;
    _end = end;
    _ax = (float)(deltaX / length2);
    _ay = (float)(deltaY / length2);
  }

  /// <summary>Creates a new instance for the given stop colors.</summary>
  private LinearGradientBrush(LinearGradientBrush source, Vector4[] colors)
    : base((GradientBrush)source, colors) {
    _start = source._start;
    _end = source._end;
    _ax = source._ax;
    _ay = source._ay;
  }

  /// <summary>Creates a brush with the stop colors replaced.</summary>
  protected override GradientBrush WithColors(Vector4[] colors) => new LinearGradientBrush(this, colors);

  /// <summary>Computes the gradient positions for a row of local positions.</summary>
  protected override void Positions(int x, int y, Span<float> t) {
    // The y term is the same for every pixel in the row, so it is computed once. Example: start
    // (0,0) and end (10,0) give _ax 0.1 and _ay 0, so pixel x 4 has centre 4.5 and t 0.45.
    float row = ((float)y + 0.5f - _start.Y) * _ay;
    float sx = _start.X;
    float ax = _ax;
    float px = x + 0.5f;
    for (int i = 0; i < t.Length; i++) t[i] = (px + i - sx) * ax + row;
  }

  /// <summary>Describes the operation for explanation.</summary>
  public override IReadOnlyList<OpParameter> Describe() {
    return [
      .. StopParameters("linear-gradient"),
      P("x1", _start.X),
      P("y1", _start.Y),
      P("x2", _end.X),
      P("y2", _end.Y),
    ];
  }
}

/// <summary>A radially symmetric gradient evaluated around a center and radius.</summary>
internal sealed class RadialGradientBrush : GradientBrush
{
  private readonly Vector2 _center;
  private readonly float _radius;
  private readonly float _invRadius;

  /// <summary>Creates a new instance.</summary>
  public RadialGradientBrush(Vector2 center, float radius, ReadOnlySpan<ColorStop> stops, GradientRepetition repetition, bool premultiplied)
    : base(stops, repetition, premultiplied) {
    CheckFinite(nameof(center), stackalloc float[] { center.X, center.Y });
    // The negated comparison also rejects NaN, since every comparison with NaN is false.
    if (!(radius > 0f) || !float.IsFinite(radius)) throw new ArgumentOutOfRangeException(nameof(radius), "The radius must be positive and finite.");
    _center = center;
    _radius = radius;
    _invRadius = 1f / radius;
  }

  /// <summary>Creates a new instance for the given stop colors.</summary>
  private RadialGradientBrush(RadialGradientBrush source, Vector4[] colors)
    : base((GradientBrush)source, colors) {
    _center = source._center;
    _radius = source._radius;
    _invRadius = source._invRadius;
  }

  /// <summary>Creates a brush with the stop colors replaced.</summary>
  protected override GradientBrush WithColors(Vector4[] colors) => new RadialGradientBrush(this, colors);

  /// <summary>Computes the gradient positions for a row of local positions.</summary>
  protected override void Positions(int x, int y, Span<float> t) {
    float dy = (float)y + 0.5f - _center.Y;
    float dy2 = dy * dy;
    float dx0 = (float)x + 0.5f - _center.X;
    float invRadius = _invRadius;
    for (int i = 0; i < t.Length; i++) {
      float dx = dx0 + i;
      // t is 1 on the circle of the given radius. Example: centre (0,0) and radius 10, pixel (2,3)
      // has centre offset (2.5,3.5) and t = sqrt(18.5)/10, about 0.43.
      t[i] = Sqrt(dx * dx + dy2) * invRadius;
    }
  }

  /// <summary>Describes the operation for explanation.</summary>
  public override IReadOnlyList<OpParameter> Describe() {
    return [
      .. StopParameters("radial-gradient"),
      P("cx", _center.X),
      P("cy", _center.Y),
      P("radius", _radius),
    ];
  }
}

/// <summary>An elliptically symmetric gradient around a center with its major axis toward a chosen point.</summary>
internal sealed class EllipticGradientBrush : GradientBrush
{
  private readonly Vector2 _center;
  private readonly Vector2 _axisEnd;
  private readonly float _ratio;
  private readonly bool _squared;
  /// <summary>
  /// _cos and _sin are the unit direction of the major axis, and _invA and _invB scale the
  /// along-axis and across-axis distances, so the ellipse through axisEnd with a minor axis of
  /// major times ratio has t 1.
  /// </summary>
  private readonly float _cos;
  private readonly float _sin;
  private readonly float _invA;
  private readonly float _invB;

  /// <summary>Creates a new instance.</summary>
  public EllipticGradientBrush(Vector2 center, Vector2 axisEnd, float axisRatio, ReadOnlySpan<ColorStop> stops, GradientRepetition repetition, bool premultiplied, bool squared)
    : base(stops, repetition, premultiplied) {
    CheckFinite(nameof(center), stackalloc float[] { center.X, center.Y, axisEnd.X, axisEnd.Y });
    if (!(axisRatio > 0f) || !float.IsFinite(axisRatio)) throw new ArgumentOutOfRangeException(nameof(axisRatio), "The axis ratio must be positive and finite.");
    Vector2 d = axisEnd - center;
    float major = Sqrt(d.X * d.X + d.Y * d.Y);
    // Both the major length and the minor length major * axisRatio are checked, because a tiny
    // ratio can make the minor axis vanish and a huge one can overflow, either of which would make
    // _invB unusable.
    if (!float.IsFinite(major) || major < 1e-6f || !float.IsFinite(major * axisRatio) || major * axisRatio < 1e-6f)
      throw new ArgumentException("The axis of an elliptic gradient must have a length.", nameof(axisEnd));
    _center = center;
    _axisEnd = axisEnd;
    _ratio = axisRatio;
    _squared = squared;
    _cos = d.X / major;
    _sin = d.Y / major;
    // Divisions are precomputed as multiplications.
    _invA = 1f / major;
    _invB = 1f / (major * axisRatio);
  }

  /// <summary>Creates a new instance for the given stop colors.</summary>
  private EllipticGradientBrush(EllipticGradientBrush source, Vector4[] colors)
    : base((GradientBrush)source, colors) {
    _center = source._center;
    _axisEnd = source._axisEnd;
    _ratio = source._ratio;
    _squared = source._squared;
    _cos = source._cos;
    _sin = source._sin;
    _invA = source._invA;
    _invB = source._invB;
  }

  /// <summary>Creates a brush with the stop colors replaced.</summary>
  protected override GradientBrush WithColors(Vector4[] colors) => new EllipticGradientBrush(this, colors);

  /// <summary>Computes the gradient positions for a row of local positions.</summary>
  protected override void Positions(int x, int y, Span<float> t) {
    float dy = (float)y + 0.5f - _center.Y;
    float dx0 = (float)x + 0.5f - _center.X;
    float cos = _cos, sin = _sin, invA = _invA, invB = _invB;
    bool squared = _squared;
    for (int i = 0; i < t.Length; i++) {
      float dx = dx0 + i;
      // u projects the offset onto the axis and v onto its perpendicular. Example: centre (0,0),
      // axisEnd (10,0) and ratio 0.5 give invA 0.1 and invB 0.2; pixel (2,1) has offset (2.5,1.5),
      // u 0.25, v 0.3 and r2 0.1525, so t is about 0.39, or 0.1525 when squared.
      float u = (dx * cos + dy * sin) * invA;
      float v = (dy * cos - dx * sin) * invB;
      float r2 = u * u + v * v;
      // The squared form skips the square root and grows quadratically with the elliptic distance.
      t[i] = squared ? r2 : Sqrt(r2);
    }
  }

  /// <summary>Describes the operation for explanation.</summary>
  public override IReadOnlyList<OpParameter> Describe() {
    return [
      .. StopParameters("elliptic-gradient"),
      P("cx", _center.X),
      P("cy", _center.Y),
      P("ax", _axisEnd.X),
      P("ay", _axisEnd.Y),
      P("ratio", _ratio),
      new OpParameter("squared", _squared),
    ];
  }
}
