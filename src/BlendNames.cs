/*
 * Translates blend modes and alpha-composition operators into the names written into operation
 * descriptors, reports whether a value is defined, and supplies four coefficients for each
 * operator. It also decides which operators leave the backdrop unchanged when the overlay adds
 * nothing. The composite step and the tile compositor use that answer to skip reading the overlay
 * at zero opacity.
 */
namespace OneImage;

internal static class BlendNames
{
    /// <summary>
    /// The lookup is a linear search. BlendMode.Add is written as "linear-dodge". A mode missing
    /// from this table makes Name return null and IsDefined return false.
    /// </summary>
    private static readonly (BlendMode Mode, string Name)[] Modes =
    [
        (BlendMode.Normal, "normal"),
        (BlendMode.Multiply, "multiply"),
        (BlendMode.Screen, "screen"),
        (BlendMode.Overlay, "overlay"),
        (BlendMode.Darken, "darken"),
        (BlendMode.Lighten, "lighten"),
        (BlendMode.ColorDodge, "color-dodge"),
        (BlendMode.ColorBurn, "color-burn"),
        (BlendMode.HardLight, "hard-light"),
        (BlendMode.SoftLight, "soft-light"),
        (BlendMode.Difference, "difference"),
        (BlendMode.Exclusion, "exclusion"),
        (BlendMode.Add, "linear-dodge"),
        (BlendMode.Subtract, "subtract"),
        (BlendMode.LinearBurn, "linear-burn"),
        (BlendMode.VividLight, "vivid-light"),
        (BlendMode.LinearLight, "linear-light"),
        (BlendMode.PinLight, "pin-light"),
        (BlendMode.HardMix, "hard-mix"),
        (BlendMode.Divide, "divide"),
        (BlendMode.Hue, "hue"),
        (BlendMode.Saturation, "saturation"),
        (BlendMode.Color, "color"),
        (BlendMode.Luminosity, "luminosity")
    ];

    /// <summary>
    /// Name indexes this array by the AlphaComposition numeric value, so the order of these 13
    /// names must follow the enum's order.
    /// </summary>
    private static readonly string[] Compositions =
    [
        "src-over", "clear", "src", "dest", "dest-over", "src-in", "dest-in",
        "src-out", "dest-out", "src-atop", "dest-atop", "xor", "plus"
    ];

    public static bool IsDefined(BlendMode mode) => Name(mode) is not null;

    /// <summary>
    /// The unsigned cast turns negative values into huge ones, so one comparison rejects both ends;
    /// for example, -1 becomes 4294967295, which is not below 13.
    /// </summary>
    public static bool IsDefined(AlphaComposition alpha) => (uint)alpha < (uint)Compositions.Length;

    public static string? Name(BlendMode mode)
    {
        foreach (var (candidate, name) in Modes)
            if (candidate == mode)
                return name;
        return null;
    }

    /// <summary>
    /// This does no range check, so values outside the array throw; callers test IsDefined first.
    /// </summary>
    public static string? Name(AlphaComposition alpha) => Compositions[(int)alpha];

    /// <summary>
    /// Each arm gives four coefficients for one operator. Any value not listed here takes the last
    /// arm.
    /// </summary>
    public static (float Back, float Over, float AlphaBack, float AlphaOver) Factors(AlphaComposition alpha) =>
        alpha switch
        {
            AlphaComposition.SrcOver => (1, 0, 1, -1),
            AlphaComposition.Clear => (0, 0, 0, 0),
            AlphaComposition.Src => (1, 0, 0, 0),
            AlphaComposition.Dest => (0, 0, 1, 0),
            AlphaComposition.DestOver => (1, -1, 1, 0),
            AlphaComposition.SrcIn => (0, 1, 0, 0),
            AlphaComposition.DestIn => (0, 0, 0, 1),
            AlphaComposition.SrcOut => (1, -1, 0, 0),
            AlphaComposition.DestOut => (0, 0, 1, -1),
            AlphaComposition.SrcAtop => (0, 1, 1, -1),
            AlphaComposition.DestAtop => (1, -1, 0, 1),
            AlphaComposition.Plus => (1, 0, 1, 0),
            _ => (1, -1, 1, -1)
        };

    public static bool KeepsOpaqueBackdropOpaque(AlphaComposition alpha) =>
        alpha is AlphaComposition.SrcOver or AlphaComposition.Dest or AlphaComposition.DestOver
            or AlphaComposition.SrcAtop or AlphaComposition.Plus;

    /// <summary>
    /// Uses the same operator set as KeepsOpaqueBackdropOpaque. Callers treat a true result,
    /// together with opacity at or below zero, as a reason to skip the overlay.
    /// </summary>
    public static bool EmptyOverlayKeepsBackdrop(AlphaComposition alpha) =>
        KeepsOpaqueBackdropOpaque(alpha);
}
