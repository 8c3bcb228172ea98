namespace OneImage;

/// <summary>Where a photograph was taken, from EXIF's signed-decimal GPS values.</summary>
/// <param name="Latitude">Degrees north of the equator; negative for the south.</param>
/// <param name="Longitude">Degrees east of Greenwich; negative for the west.</param>
/// <param name="Altitude">Metres above sea level; negative below it, and absent when the source says nothing.</param>
public sealed record GpsPosition(double Latitude, double Longitude, double? Altitude);
