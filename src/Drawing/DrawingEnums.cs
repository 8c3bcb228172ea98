/*
 * Option enums of the drawing API: the fill rule, boolean operations on paths, stroke joins and
 * caps, how gradients extend past their ends, preset hatch patterns and image brush sampling.
 */
namespace OneImage.Drawing;

/// <summary>Decides which points are inside a path whose figures overlap or cross.</summary>
public enum IntersectionRule
{
    /// <summary>Inside where the winding number is not zero.</summary>
    NonZero,
    /// <summary>Inside where a ray crosses the outline an odd number of times.</summary>
    EvenOdd,
}

/// <summary>Operation combining two paths into one.</summary>
public enum BooleanOperation
{
    Union,
    Intersection,
    Difference,
    Xor,
}

/// <summary>Shape drawn where two stroked segments meet.</summary>
public enum StrokeJoin
{
    Miter,
    Round,
    Square,
}

/// <summary>Shape drawn at the open ends of a stroked figure.</summary>
public enum StrokeCap
{
    Butt,
    Round,
    Square,
}

/// <summary>How a gradient paints beyond its first and last stops.</summary>
public enum GradientRepetition
{
    /// <summary>The end colors extend outward.</summary>
    None,
    /// <summary>The gradient starts over.</summary>
    Repeat,
    /// <summary>The gradient runs back and forth.</summary>
    Reflect,
    /// <summary>Nothing is painted outside the gradient.</summary>
    DontFill,
}

/// <summary>Preset 4x4 hatch patterns.</summary>
public enum HatchStyle
{
    Horizontal,
    Vertical,
    ForwardDiagonal,
    BackwardDiagonal,
    Percent10,
    Percent20,
}

/// <summary>How an image brush reads its source image.</summary>
public enum ImageSampling
{
    Nearest,
    Bilinear,
}
