/*
 * What a decoder can do beyond decoding whole frames in order; DecodeSourceNode tests these flags.
 */
namespace OneImage;

/// <summary>
/// Optional abilities of an image decoder.
/// </summary>
[Flags]
public enum DecoderCapabilities
{
    /// <summary>Whole frames only.</summary>
    None = 0,
    /// <summary>Decodes a rectangle of a frame.</summary>
    Region = 1,
    /// <summary>Decodes at a reduced scale.</summary>
    Scale = 2,
    /// <summary>Reads frames and tiles in any order.</summary>
    RandomAccess = 4,
    /// <summary>Renders a frame at a requested size.</summary>
    RenderAtSize = 8,
}
