/*
 * ICC rendering intents, in the order of their ICC header numbers (0 to 3).
 */
namespace OneImage;

/// <summary>
/// How colours outside the destination gamut are mapped.
/// </summary>
public enum RenderingIntent
{
    /// <summary>Compresses the whole gamut to keep relations between colours.</summary>
    Perceptual,
    /// <summary>Keeps in-gamut colours, relative to the media white point.</summary>
    RelativeColorimetric,
    /// <summary>Favours saturated colours.</summary>
    Saturation,
    /// <summary>Keeps in-gamut colours, without white-point adaptation.</summary>
    AbsoluteColorimetric,
}
