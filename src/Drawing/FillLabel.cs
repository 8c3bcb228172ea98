namespace OneImage.Drawing;

/// <summary>
/// Names a fill step in its descriptor and supplies the path and extra parameters described for it.
/// </summary>
internal sealed record FillLabel(string Name, Path Path, OpParameter[] Extra);
