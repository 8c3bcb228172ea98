/*
 * Whether a pixel layout carries alpha and how colour relates to it. PixelFormat accepts 0 to 2.
 */
namespace OneImage;

/// <summary>
/// Presence and meaning of the alpha channel.
/// </summary>
public enum AlphaMode : byte
{
    /// <summary>No alpha channel.</summary>
    None,
    /// <summary>Alpha channel; colour is not multiplied by it.</summary>
    Straight,
    /// <summary>Alpha channel; colour is already multiplied by it.</summary>
    Premultiplied,
}
