/*
 * Gives the descriptor text for SrcOverArithmetic: Shift becomes "shift-256" and every other value
 * "rounded", while IsDefined accepts only those two.
 */
namespace OneImage;

/// <summary>
/// Tekstualni zapis <see cref="SrcOverArithmetic"/> u identitetu.
/// </summary>
internal static class SrcOverArithmeticNames
{
    public static string Name(SrcOverArithmetic a) =>
        a == SrcOverArithmetic.Shift ? "shift-256" : "rounded";

    public static bool IsDefined(SrcOverArithmetic a) =>
        a is SrcOverArithmetic.Rounded or SrcOverArithmetic.Shift;
}
