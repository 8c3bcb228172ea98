namespace OneImage;

/// <summary>Per-encoder options. Each format defines its own derived type with its own members.</summary>
public abstract class ImageEncoderOptions
{
    /// <summary>Initializes a new instance of the <see cref="ImageEncoderOptions"/> class.</summary>
    protected ImageEncoderOptions() { }
}
