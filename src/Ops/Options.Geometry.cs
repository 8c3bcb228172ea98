/*
 * Option types taken by the geometry operations of Image: resize fitting, anchoring, flipping and
 * tapering.
 */
namespace OneImage;

/// <summary>How an image is fitted into a target size.</summary>
public enum Fit
{
    /// <summary>Scales to fit inside the target, keeping the aspect ratio.</summary>
    Contain,
    /// <summary>Scales to cover the target, keeping the aspect ratio, and crops the rest.</summary>
    Cover,
    /// <summary>Ignores the aspect ratio.</summary>
    Stretch,
    /// <summary>Like Contain, then pads to the target size.</summary>
    Pad,
    /// <summary>Pad inside an implicit box: like Pad, but never upscales.</summary>
    BoxPad,
    /// <summary>Fills the target like Cover and crops the rest.</summary>
    Crop,
    /// <summary>Keeps the size when the target exceeds the source on either axis; otherwise covers it.</summary>
    Min
}

/// <summary>Which part of the image is kept or placed when cropping or padding.</summary>
public enum Anchor
{
    Center,
    Top,
    Bottom,
    Left,
    Right,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    /// <summary>Chooses the most interesting area.</summary>
    Smart
}

/// <summary>The axis an image is mirrored along.</summary>
public enum FlipAxis
{
    /// <summary>Mirrors left-right.</summary>
    Horizontal,
    /// <summary>Mirrors top-bottom.</summary>
    Vertical
}

/// <summary>The edge a taper shrinks.</summary>
public enum TaperSide
{
    Left,
    Top,
    Right,
    Bottom
}

/// <summary>Which end of the tapered edge moves inward.</summary>
public enum TaperCorner
{
    /// <summary>Only the top or left end.</summary>
    LeftOrTop,
    /// <summary>Only the bottom or right end.</summary>
    RightOrBottom,
    /// <summary>Both ends, by half each.</summary>
    Both
}
