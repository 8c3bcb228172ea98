/*
 * Init-only option sets for load and save calls; every property is optional, and only AutoOrient
 * starts at a non-default value, true.
 */
namespace OneImage;

/// <summary>Options for loading an image.</summary>
public sealed class LoadOptions
{
    public ImageConfiguration? Configuration { get; init; }
    public ImageLimits? Limits { get; init; }
    public bool Validate { get; init; }
    public int MaxDegree { get; init; }
    public bool AutoOrient { get; init; } = true;
}

/// <summary>Options for saving an image.</summary>
public sealed class SaveOptions
{
    public IImageFormat? Format { get; init; }
    public ImageConfiguration? Configuration { get; init; }
    public ImageLimits? Limits { get; init; }
    public ImageEncoderOptions? EncoderOptions { get; init; }
    public int MaxDegree { get; init; }
}
