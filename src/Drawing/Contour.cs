using System.Numerics;

namespace OneImage.Drawing;

// Flattened polyline, open or closed.
public sealed record Contour(Vector2[] Points, bool IsClosed);
