/*
 * Records transform steps as functions of image width and height and composes them into one
 * projective matrix once a size is known. Append methods add a step at the end of the list and
 * Prepend methods insert it at the front. BuildMatrix and the factory returned by Freeze both
 * start from identity and fold the list with Then in list order. Centre-based rotations and skews,
 * tapers and quads read the size when the matrix is built, so one builder gives different matrices
 * for different sizes. Tapers and quads are checked when they are added.
 */
namespace OneImage;

/// <summary>
/// Composes a mixed sequence of transform models into a single exact projective warp.
/// Steps apply in the order they are added: appending a matrix postmultiplies, which keeps
/// every model's matrix applying about its own coordinate origin.
/// </summary>
public sealed class ProjectiveTransformBuilder
{
    /// <summary>
    /// Each entry maps (width, height) to the matrix of one step. The list order is the composition
    /// order.
    /// </summary>
    private readonly List<Func<int, int, ProjectiveMatrix>> _steps = [];

    /// <summary>Appends the matrix to the transformation.</summary>
    public ProjectiveTransformBuilder AppendMatrix(ProjectiveMatrix matrix)
        => Add(append: true, (_, _) => matrix);

    /// <summary>Prepends the matrix to the transformation.</summary>
    public ProjectiveTransformBuilder PrependMatrix(ProjectiveMatrix matrix)
        => Add(append: false, (_, _) => matrix);

    /// <summary>Appends a taper into the operation.</summary>
    public ProjectiveTransformBuilder AppendTaper(TaperSide side, TaperCorner corner, double fraction)
    {
        CheckTaper(side, corner, fraction);
        return Add(append: true, (w, h) => ProjectiveMatrix.Taper(w, h, side, corner, fraction));
    }

    /// <summary>Prepends a taper into the operation.</summary>
    public ProjectiveTransformBuilder PrependTaper(TaperSide side, TaperCorner corner, double fraction)
    {
        CheckTaper(side, corner, fraction);
        return Add(append: false, (w, h) => ProjectiveMatrix.Taper(w, h, side, corner, fraction));
    }

    /// <summary>Appends a quad into the operation.</summary>
    public ProjectiveTransformBuilder AppendQuad(ReadOnlySpan<(double X, double Y)> corners)
    {
        // The span is copied because a ReadOnlySpan cannot be captured by the lambda. The copy
        // also keeps the step independent of later changes to the caller's memory.
        var copy = corners.ToArray();
        _ = ProjectiveMatrix.FromRectangle(1, 1, copy); // validate the corners eagerly
        return Add(append: true, (w, h) => ProjectiveMatrix.FromRectangle(w, h, copy));
    }

    /// <summary>Appends a rotation in degrees about the image centre into the operation.</summary>
    public ProjectiveTransformBuilder AppendRotationDegrees(double degrees)
        => Add(append: true, (w, h) => ProjectiveMatrix.Rotation(degrees, w / 2d, h / 2d));

    /// <summary>Appends a rotation in degrees about the specified origin into the operation.</summary>
    public ProjectiveTransformBuilder AppendRotationDegrees(double degrees, double originX, double originY)
        => Add(append: true, (_, _) => ProjectiveMatrix.Rotation(degrees, originX, originY));

    /// <summary>Prepends a rotation in degrees about the image centre into the operation.</summary>
    public ProjectiveTransformBuilder PrependRotationDegrees(double degrees)
        => Add(append: false, (w, h) => ProjectiveMatrix.Rotation(degrees, w / 2d, h / 2d));

    /// <summary>Appends a scale into the operation.</summary>
    public ProjectiveTransformBuilder AppendScale(double sx, double sy)
        => Add(append: true, (_, _) => ProjectiveMatrix.Scale(sx, sy));

    /// <summary>Appends a scale into the operation.</summary>
    public ProjectiveTransformBuilder AppendScale(double factor) => AppendScale(factor, factor);

    /// <summary>Prepends a scale into the operation.</summary>
    public ProjectiveTransformBuilder PrependScale(double sx, double sy)
        => Add(append: false, (_, _) => ProjectiveMatrix.Scale(sx, sy));

    /// <summary>Appends a skew in degrees about the image centre into the operation.</summary>
    public ProjectiveTransformBuilder AppendSkewDegrees(double degreesX, double degreesY)
        => Add(append: true, (w, h) => ProjectiveMatrix.Skew(degreesX, degreesY, w / 2d, h / 2d));

    /// <summary>Appends a skew in degrees about the specified origin into the operation.</summary>
    public ProjectiveTransformBuilder AppendSkewDegrees(double degreesX, double degreesY, double originX, double originY)
        => Add(append: true, (_, _) => ProjectiveMatrix.Skew(degreesX, degreesY, originX, originY));

    /// <summary>Prepends a skew in degrees about the image centre into the operation.</summary>
    public ProjectiveTransformBuilder PrependSkewDegrees(double degreesX, double degreesY)
        => Add(append: false, (w, h) => ProjectiveMatrix.Skew(degreesX, degreesY, w / 2d, h / 2d));

    /// <summary>Appends a translation into the operation.</summary>
    public ProjectiveTransformBuilder AppendTranslation(double dx, double dy)
        => Add(append: true, (_, _) => ProjectiveMatrix.Translation(dx, dy));

    /// <summary>Prepends a translation into the operation.</summary>
    public ProjectiveTransformBuilder PrependTranslation(double dx, double dy)
        => Add(append: false, (_, _) => ProjectiveMatrix.Translation(dx, dy));

    /// <summary>Builds the matrix.</summary>
    public ProjectiveMatrix BuildMatrix(int width, int height)
    {
        // Both sizes must be positive before any step sees them.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // With no steps the result is the identity.
        var result = ProjectiveMatrix.Identity;
        foreach (var step in _steps)
        {
            result = result.Then(step(width, height));
        }

        return result;
    }

    /// <summary>Freezes the transform steps into a delayed matrix factory.</summary>
    internal Func<int, int, ProjectiveMatrix> Freeze()
    {
        // The snapshot means steps added after Freeze do not change the returned factory. Each
        // stored step is still evaluated again for every size requested.
        var steps = _steps.ToArray();
        return (w, h) =>
        {
            var result = ProjectiveMatrix.Identity;
            foreach (var step in steps)
            {
                result = result.Then(step(w, h));
            }

            return result;
        };
    }

    private static void CheckTaper(TaperSide side, TaperCorner corner, double fraction)
    {
        // Evaluate the matrix factory once here so a misuse surfaces at the call site rather
        // than at execution.
        _ = ProjectiveMatrix.Taper(1, 1, side, corner, fraction);
    }

    private ProjectiveTransformBuilder Add(bool append, Func<int, int, ProjectiveMatrix> step)
    {
        if (append)
        {
            _steps.Add(step);
        }
        else
        {
            // Inserting at index 0 puts the step ahead of all others. Repeated prepends therefore
            // run in reverse call order: PrependScale then PrependTranslation leaves the
            // translation first.
            _steps.Insert(0, step);
        }

        // Returning the builder allows calls to be chained.
        return this;
    }
}
