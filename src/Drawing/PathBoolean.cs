/*
 * Combines filled paths with union, intersection, difference and exclusive-or, and grows or
 * shrinks a filled area. Every entry point validates its arguments and then passes spans of paths
 * to `BooleanEngine.Run`, along with the operation, one fill rule per side and a flattening
 * tolerance. The four named operations are thin wrappers over `Boolean`. `Resolve` runs a union
 * whose clip side is empty, which rewrites a path under its own fill rule. `UnionAll` resolves
 * each input on its own and then merges the results. `Offset` resolves first, builds the outline
 * band with `BooleanOffset.Pieces`, and either unions that band with the area or subtracts it.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>Polygon boolean operations on filled paths.</summary>
public static class PathBoolean
{
    /// <summary>
    /// Visible area of <paramref name="subject"/> combined with <paramref name="clip"/>
    /// using <paramref name="operation"/>.
    /// </summary>
    public static Path Boolean(this Path subject, BooleanOperation operation, Path clip,
        IntersectionRule subjectRule = IntersectionRule.NonZero,
        IntersectionRule clipRule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(clip);
        // Rejects the bad arguments before the engine does any work: an operation outside 0..3, a
        // rule that is not 0 or 1, or a tolerance that is zero, negative, NaN or infinite.
        Check(operation, subjectRule, clipRule, tolerance);
        // The `in` span constructor wraps each single path as a one-element span that refers to
        // the argument, so no array is allocated.
        return BooleanEngine.Run(new ReadOnlySpan<Path>(in subject), new ReadOnlySpan<Path>(in clip),
            operation, subjectRule, clipRule, tolerance);
    }

    /// <summary>Union of the visible areas of <paramref name="subject"/> and <paramref name="other"/>.</summary>
    public static Path Union(this Path subject, Path other,
        IntersectionRule subjectRule = IntersectionRule.NonZero,
        IntersectionRule otherRule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
        => Boolean(subject, BooleanOperation.Union, other, subjectRule, otherRule, tolerance);

    /// <summary>Intersection of the visible areas of the two paths.</summary>
    public static Path Intersect(this Path subject, Path other,
        IntersectionRule subjectRule = IntersectionRule.NonZero,
        IntersectionRule otherRule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
        => Boolean(subject, BooleanOperation.Intersection, other, subjectRule, otherRule, tolerance);

    /// <summary>Visible area of <paramref name="subject"/> with <paramref name="other"/> removed.</summary>
    public static Path Subtract(this Path subject, Path other,
        IntersectionRule subjectRule = IntersectionRule.NonZero,
        IntersectionRule otherRule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
        => Boolean(subject, BooleanOperation.Difference, other, subjectRule, otherRule, tolerance);

    /// <summary>Exactly one of the two visible areas.</summary>
    public static Path Xor(this Path subject, Path other,
        IntersectionRule subjectRule = IntersectionRule.NonZero,
        IntersectionRule otherRule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
        => Boolean(subject, BooleanOperation.Xor, other, subjectRule, otherRule, tolerance);

    /// <summary>
    /// The region visible under <paramref name="rule"/>, expressed with non-overlapping,
    /// consistently-oriented subpaths. Self-union with
    /// <see cref="BooleanOperation.Union"/>.
    /// </summary>
    public static Path Resolve(this Path path,
        IntersectionRule rule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
    {
        ArgumentNullException.ThrowIfNull(path);
        Check(BooleanOperation.Union, rule, rule, tolerance);
        // The `default` span is an empty clip side, so the union covers only the subject's visible
        // area under `rule`.
        return BooleanEngine.Run(new ReadOnlySpan<Path>(in path), default,
            BooleanOperation.Union, rule, IntersectionRule.NonZero, tolerance);
    }

    /// <summary>
    /// Union of many paths: each input is resolved under <paramref name="rule"/>, then all are
    /// merged in one pass. Empty input yields <see cref="Path.Empty"/>.
    /// </summary>
    public static Path UnionAll(ReadOnlySpan<Path> paths,
        IntersectionRule rule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
    {
        // Validation runs before the empty check, so an undefined rule or a bad tolerance throws
        // even when `paths` is empty.
        Check(BooleanOperation.Union, rule, rule, tolerance);
        if (paths.Length == 0)
            return Path.Empty;
        // Each input is resolved under the caller's rule first. The merge then uses NonZero, so an
        // area covered by two different inputs stays filled. Under EvenOdd, two overlapping inputs
        // would cancel where they overlap.
        var resolved = new Path[paths.Length];
        for (int i = 0; i < paths.Length; i++)
        {
            // A null entry throws after the earlier entries have already been resolved, and no
            // partial result is returned.
            ArgumentNullException.ThrowIfNull(paths[i], "paths[i]");
            resolved[i] = BooleanEngine.Run(new ReadOnlySpan<Path>(in paths[i]), default,
                BooleanOperation.Union, rule, IntersectionRule.NonZero, tolerance);
        }
        return BooleanEngine.Run(resolved, default, BooleanOperation.Union,
            IntersectionRule.NonZero, IntersectionRule.NonZero, tolerance);
    }

    /// <summary>
    /// Grow (positive distance) or shrink (negative) the filled area by <paramref name="distance"/>.
    /// Built as the boolean of the resolved path and the band swept around its outline.
    /// </summary>
    public static Path Offset(this Path path, float distance,
        StrokeJoin join = StrokeJoin.Round, float miterLimit = 4f,
        IntersectionRule rule = IntersectionRule.NonZero,
        float tolerance = 0.1f)
    {
        ArgumentNullException.ThrowIfNull(path);
        // NaN and infinities are rejected here, before `Resolve` checks the rule and the
        // tolerance.
        if (!float.IsFinite(distance))
            throw new ArgumentOutOfRangeException(nameof(distance));
        var resolved = path.Resolve(rule, tolerance);
        // A zero distance returns the resolved path, not the original input.
        if (distance == 0f || resolved.IsEmpty)
            return resolved;
        // The band gets the magnitude and the sign picks the operation. For example, at -2 a band
        // reaching 2 units on each side of the outline is subtracted. Only its inner half removes
        // anything, so the area shrinks by 2.
        var pieces = BooleanOffset.Pieces(resolved, Math.Abs(distance), join, miterLimit, tolerance);
        return resolved.Boolean(distance > 0f ? BooleanOperation.Union : BooleanOperation.Difference,
            pieces, IntersectionRule.NonZero, IntersectionRule.NonZero, tolerance);
    }

    /// <summary>
    /// Takes the enums by their numeric value, so any out-of-range cast is refused. When a rule is
    /// undefined, the exception names `a` whichever rule was wrong.
    /// </summary>
    private static void Check(BooleanOperation op, IntersectionRule a, IntersectionRule b, float tolerance)
    {
        if ((int)op is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(op));
        if ((int)a is not (0 or 1) || (int)b is not (0 or 1))
            throw new ArgumentOutOfRangeException(nameof(a), "Undefined intersection rule.");
        // `!(tolerance > 0f)` also catches NaN; `IsFinite` then rules out positive infinity.
        if (!(tolerance > 0f) || !float.IsFinite(tolerance))
            throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be positive.");
    }
}
