namespace OneImage.Drawing;

/// <summary>Receives the pieces a <see cref="DashSplitter"/> cuts from a polyline.</summary>
internal interface IDashSink
{
    /// <summary>
    /// One dash: <paramref name="count"/> points as x,y pairs in <paramref name="xy"/> (a buffer the
    /// splitter reuses), closed when it runs all the way round a closed figure, and the direction of
    /// travel (<paramref name="dirX"/>, <paramref name="dirY"/>) for a dash that shrinks to a point.
    /// </summary>
    void Dash(double[] xy, int count, bool closed, double dirX, double dirY);
}
