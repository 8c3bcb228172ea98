/*
 * Supplies ICC color profiles. Built-in profiles are generated on first request: a small tag table
 * is written from fixed chromaticities and curves, parsed back through the same path as file
 * input, and cached once per key. File profiles are parsed and checked for a usable
 * relative-colorimetric transform before a profile object exists. Each profile lazily computes a
 * SHA-256 content key and a linear-light variant. For built-ins that variant is another cached
 * built-in; for other profiles it is derived from the parsed colorants, which come from
 * chromaticity math that adapts each gamut's white to D50.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace OneImage;

/// <summary>
/// ICC color profile. Defines how color values are interpreted.
/// Built-in profiles are generated from fixed parameters; profiles read from
/// files keep their bytes untouched.
/// </summary>
public sealed class ColorProfile
{
    /// <summary>
    /// Resolved only on first read of LinearVariant, so built-ins can name each other (sRGB names
    /// Linear sRGB, Linear sRGB names itself) without recursing while they are being constructed.
    /// </summary>
    private readonly Lazy<ColorProfile> _linear;
    private readonly Lazy<string> _contentKey;

    private ColorProfile(byte[] icc, IccData data, Func<ColorProfile>? linear)
    {
        IccBytes = icc;
        Data = data;
        // With no factory, as for profiles read from bytes, the variant is derived from this
        // profile's own parsed data.
        _linear = new Lazy<ColorProfile>(linear ?? (() => LinearOf(this)));
        // The hash covers the exact ICC bytes, so distinct instances with identical bytes share
        // one key.
        _contentKey = new Lazy<string>(() => Convert.ToHexString(SHA256.HashData(IccBytes.Span)));
    }

    /// <summary>sRGB (IEC 61966-2-1).</summary>
    public static ColorProfile Srgb =>
        Get("srgb", () => Matrix("sRGB", Chromaticities.Srgb, SrgbCurve(), compact: true), () => LinearSrgb);

    /// <summary>sRGB with a minimal tag table. Pixel data and transform results are unaffected.</summary>
    public static ColorProfile SrgbCompact => Srgb;

    /// <summary>Display P3 (wide display-gamut RGB, sRGB transfer curve).</summary>
    public static ColorProfile DisplayP3 =>
        Get("p3", () => Matrix(Name("Display P3"), Chromaticities.DisplayP3, SrgbCurve()), () => LinearDisplayP3);

    /// <summary>Wide Gamut RGB (gamma 2.2).</summary>
    public static ColorProfile WideGamutRgb =>
        Get("wide", () => Matrix(Name("Wide Gamut RGB"), Chromaticities.Wide, IccWriter.GammaCurve(2.19921875)),
            () => LinearWideGamutRgb);

    /// <summary>ROMM/ProPhoto RGB (extremely wide gamut, D50).</summary>
    public static ColorProfile ProPhoto =>
        Get("pro", () => Matrix(Name("ProPhoto RGB"), Chromaticities.ProPhoto, IccWriter.GammaCurve(1.8)),
            () => LinearProPhoto);

    /// <summary>Rec.2020 (UHDTV).</summary>
    public static ColorProfile Rec2020 =>
        Get("2020", () => Matrix(Name("Rec2020"), Chromaticities.Rec2020,
            IccWriter.ParametricCurve(3, 2.2222222222222223, 0.9096724156862733, 0.09032758431372662,
                0.2222222222222222, 0.081242858298635)), () => LinearRec2020);

    /// <summary>Linear-light sRGB.</summary>
    public static ColorProfile LinearSrgb =>
        Get("lsrgb", () => Matrix(Name("Linear sRGB"), Chromaticities.Srgb, IccWriter.IdentityCurve()), () => LinearSrgb);

    /// <summary>Linear-light Display P3.</summary>
    public static ColorProfile LinearDisplayP3 =>
        Get("lp3", () => Matrix(Name("Linear Display P3"), Chromaticities.DisplayP3, IccWriter.IdentityCurve()),
            () => LinearDisplayP3);

    /// <summary>Linear-light Wide Gamut RGB.</summary>
    public static ColorProfile LinearWideGamutRgb =>
        Get("lwide", () => Matrix(Name("Linear Wide Gamut RGB"), Chromaticities.Wide, IccWriter.IdentityCurve()),
            () => LinearWideGamutRgb);

    /// <summary>Linear-light ProPhoto RGB.</summary>
    public static ColorProfile LinearProPhoto =>
        Get("lpro", () => Matrix(Name("Linear ProPhoto RGB"), Chromaticities.ProPhoto, IccWriter.IdentityCurve()),
            () => LinearProPhoto);

    /// <summary>Linear-light Rec.2020.</summary>
    public static ColorProfile LinearRec2020 =>
        Get("l2020", () => Matrix(Name("Linear Rec2020"), Chromaticities.Rec2020, IccWriter.IdentityCurve()),
            () => LinearRec2020);

    /// <summary>Grayscale with the sRGB transfer curve, D50 white point.</summary>
    public static ColorProfile Gray =>
        Get("gray", () => GrayProfile(Name("Gray (sRGB curve)"), SrgbCurve()), () => LinearGray);

    /// <summary>Linear grayscale.</summary>
    public static ColorProfile LinearGray =>
        Get("lgray", () => GrayProfile(Name("Linear Gray"), IccWriter.IdentityCurve()), () => LinearGray);

    /// <summary>CIE L*a*b* (D50).</summary>
    public static ColorProfile LabD50 => Get("lab", MakeLab, () => null!);

    /// <summary>Generic CMYK.</summary>
    public static ColorProfile GenericCmyk => Get("cmyk", GenericCmykBuilder.Build, () => null!);

    /// <summary>Color model of the profile.</summary>
    public ColorModel Model => Data.Model;

    /// <summary>ICC desc tag, or "".</summary>
    public string Description => Data.Description;

    /// <summary>ICC major version (2 or 4).</summary>
    public int IccMajorVersion => Data.VersionMajor;

    /// <summary>True when the profile is a matrix-shaper with linear curves.</summary>
    public bool IsLinear => Data.IsLinearMatrixShaper;

    /// <summary>The profile file bytes.</summary>
    public ReadOnlyMemory<byte> IccBytes { get; }

    /// <summary>The linear-light counterpart of this profile, or null when there is none.</summary>
    public ColorProfile LinearVariant => _linear.Value;

    /// <summary>Content hash of the ICC bytes.</summary>
    internal string ContentKey => _contentKey.Value;

    /// <summary>Parsed profile data.</summary>
    internal IccData Data { get; }

    /// <summary>Reads an ICC profile. Profiles that cannot be parsed or transformed throw
    /// <see cref="ImageException"/>.</summary>
    public static ColorProfile FromIcc(ReadOnlySpan<byte> icc) => FromBytes(icc.ToArray());

    /// <summary>Non-throwing form of <see cref="FromIcc"/>.</summary>
    public static bool TryFromIcc(ReadOnlySpan<byte> icc, out ColorProfile? profile)
    {
        // Only ImageException becomes false; any other exception thrown while reading still
        // propagates.
        try
        {
            profile = FromIcc(icc);
            return true;
        }
        catch (ImageException)
        {
            profile = null;
            return false;
        }
    }

    /// <summary>The default profile for an untagged image of the given color model.</summary>
    public static ColorProfile DefaultFor(ColorModel model) => model switch
    {
        ColorModel.Gray => Gray,
        ColorModel.Rgb => Srgb,
        ColorModel.Cmyk => GenericCmyk,
        _ => LabD50,
    };

    /// <inheritdoc />
    public override string ToString() =>
        Description.Length > 0 ? Description : $"ICC {Model} profile";

    internal static ColorProfile FromBytes(byte[] icc)
    {
        IccData data = IccData.Parse(icc);
        // The built transform is discarded; only whether building it succeeds matters.
        data.BuildToPcs(RenderingIntent.RelativeColorimetric); // validate transformability up front
        return new ColorProfile(icc, data, null);
    }

    /// <summary>
    /// Among the profiles built here, only sRGB's description skips this prefix.
    /// </summary>
    internal static string Name(string suffix) => Library.Name + " " + suffix;

    /// <summary>
    /// One profile per built-in key, shared by every caller and thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ColorProfile> s_builtIn = new();

    /// <summary>
    /// Under a race make may run more than once, but GetOrAdd keeps the first stored instance and
    /// every caller gets that one. The built profile is rewrapped with a copy of its bytes and the
    /// same parsed data, so its linear variant comes from the given factory instead of being
    /// derived; for Lab and CMYK that factory yields null.
    /// </summary>
    private static ColorProfile Get(string key, Func<ColorProfile> make, Func<ColorProfile> linear)
    {
        if (s_builtIn.TryGetValue(key, out ColorProfile? existing))
        {
            return existing;
        }
        ColorProfile made = make();
        return s_builtIn.GetOrAdd(key, new ColorProfile(made.IccBytes.ToArray(), made.Data, linear));
    }

    /// <summary>
    /// 0.9478672985781991 is 1/1.055, 0.05213270142180095 is 0.055/1.055 and 0.07739938080495357 is
    /// 1/12.92; these are the sRGB curve constants, with exponent 2.4 and threshold 0.04045.
    /// </summary>
    private static byte[] SrgbCurve() => IccWriter.ParametricCurve(3, 2.4, 0.9478672985781991,
        0.05213270142180095, 0.07739938080495357, 0.04045);

    /// <summary>
    /// Builds a display-class RGB matrix-shaper with XYZ connection space and a D50 white point. c
    /// is row-major, so column j (c[j], c[3+j], c[6+j]) is the XYZ of primary j. One curve array
    /// fills all three channel tags, and FromBytes validates the result like file input.
    /// </summary>
    private static ColorProfile Matrix(string description, double[] xy, byte[] curve, bool compact = false)
    {
        double[] c = Chromaticities.AdaptedColorants(xy);
        IccWriter writer = new(IccData.Sig("mntr"), "RGB ", "XYZ ", 4, 3);
        writer.Add("desc", writer.Text(description, description: true));
        writer.Add("wtpt", IccWriter.Xyz(0.9642, 1.0, 0.8249));
        writer.Add("rXYZ", IccWriter.Xyz(c[0], c[3], c[6]));
        writer.Add("gXYZ", IccWriter.Xyz(c[1], c[4], c[7]));
        writer.Add("bXYZ", IccWriter.Xyz(c[2], c[5], c[8]));
        writer.Add("rTRC", curve);
        writer.Add("gTRC", curve);
        writer.Add("bTRC", curve);
        writer.Add("cprt", writer.Text(compact ? "CC0" : "Generated by " + Library.Name + "; no copyright, free to use",
            description: false));
        return FromBytes(writer.Build());
    }

    /// <summary>
    /// Same layout as Matrix, with a single gray curve and no colorants.
    /// </summary>
    private static ColorProfile GrayProfile(string description, byte[] curve)
    {
        IccWriter writer = new(IccData.Sig("mntr"), "GRAY", "XYZ ", 4, 3);
        writer.Add("desc", writer.Text(description, description: true));
        writer.Add("wtpt", IccWriter.Xyz(0.9642, 1.0, 0.8249));
        writer.Add("kTRC", curve);
        writer.Add("cprt", writer.Text("Generated by " + Library.Name + "; no copyright, free to use", description: false));
        return FromBytes(writer.Build());
    }

    private static ColorProfile MakeLab()
    {
        IccWriter writer = new(IccData.Sig("spac"), "Lab ", "Lab ", 4, 3);
        writer.Add("desc", writer.Text(Name("Lab D50"), description: true));
        writer.Add("wtpt", IccWriter.Xyz(0.9642, 1.0, 0.8249));
        writer.Add("cprt", writer.Text("Generated by " + Library.Name + "; no copyright, free to use", description: false));
        return FromBytes(writer.Build());
    }

    /// <summary>
    /// An already linear matrix-shaper is its own variant. An RGB matrix-shaper keeps its colorants
    /// in the row-major layout AdaptedColorants produces, and gets identity curves, a D50 white and
    /// a description of "Linear " plus its own (or "Linear RGB"). A gray matrix-shaper maps to the
    /// shared LinearGray whatever its own curve. Any other profile gets null, which LinearVariant
    /// passes to callers.
    /// </summary>
    private static ColorProfile LinearOf(ColorProfile p)
    {
        if (p.Data.IsLinearMatrixShaper)
        {
            return p;
        }
        if (p.Data.Model == ColorModel.Rgb && p.Data.IsMatrixShaper(RenderingIntent.RelativeColorimetric, false))
        {
            double[] c = p.Data.ReadColorants();
            IccWriter writer = new(IccData.Sig("mntr"), "RGB ", "XYZ ", 4, 3);
            writer.Add("desc", writer.Text("Linear " + (p.Description.Length > 0 ? p.Description : "RGB"), description: true));
            writer.Add("wtpt", IccWriter.Xyz(0.9642, 1.0, 0.8249));
            writer.Add("rXYZ", IccWriter.Xyz(c[0], c[3], c[6]));
            writer.Add("gXYZ", IccWriter.Xyz(c[1], c[4], c[7]));
            writer.Add("bXYZ", IccWriter.Xyz(c[2], c[5], c[8]));
            byte[] id = IccWriter.IdentityCurve();
            writer.Add("rTRC", id);
            writer.Add("gTRC", id);
            writer.Add("bTRC", id);
            writer.Add("cprt", writer.Text("Derived by " + Library.Name, description: false));
            return FromBytes(writer.Build());
        }
        if (p.Data.Model == ColorModel.Gray && p.Data.IsMatrixShaper(RenderingIntent.RelativeColorimetric, false))
        {
            return LinearGray;
        }
        return null!; // no linear variant for other profiles
    }
}

/// <summary>CIE chromaticities and the D50 adaptation math used to build profile matrices.</summary>
internal static class Chromaticities
{
    /// <summary>x y pairs for R G B W.</summary>
    public static readonly double[] Srgb = [0.64, 0.33, 0.30, 0.60, 0.15, 0.06, 0.3127, 0.329];
    public static readonly double[] DisplayP3 = [0.68, 0.32, 0.265, 0.69, 0.15, 0.06, 0.3127, 0.329];
    public static readonly double[] Wide = [0.64, 0.33, 0.21, 0.71, 0.15, 0.06, 0.3127, 0.329];
    /// <summary>
    /// ProPhoto's white (0.3457, 0.3585) gives X about 0.9643 and Z about 0.8251, close to D50, so
    /// its adaptation scale factors come out near 1; the other tables share 0.3127, 0.329.
    /// </summary>
    public static readonly double[] ProPhoto = [0.7347, 0.2653, 0.1596, 0.8404, 0.0366, 0.0001, 0.3457, 0.3585];
    public static readonly double[] Rec2020 = [0.708, 0.292, 0.170, 0.797, 0.131, 0.046, 0.3127, 0.329];

    /// <summary>
    /// Bradford cone-response matrix, row-major, applied together with its inverse below.
    /// </summary>
    private static readonly double[] s_bradford = [0.8951, 0.2664, -0.1614, -0.7502, 1.7135, 0.0367, 0.0389, -0.0685, 1.0296];

    /// <summary>
    /// Matrix mapping linear device RGB to XYZ with a D50 white reference, adapted from the primaries' white
    /// with the Bradford transform (standard matrix-shaper colorant generation).
    /// </summary>
    public static double[] AdaptedColorants(double[] xy)
    {
        // XYZ from x, y with Y = 1: X = x/y and Z = (1-x-y)/y. For sRGB, 0.3127/0.329 gives X
        // about 0.9505 and 0.3583/0.329 gives Z about 1.0891. Every y in the table must be
        // non-zero.
        double[] white = [xy[6] / xy[7], 1.0, (1 - xy[6] - xy[7]) / xy[7]];
        // The columns hold each primary's XYZ at Y = 1; sRGB red gives 0.64/0.33 = 1.939 and
        // 0.03/0.33 = 0.0909.
        double[] p = [xy[0] / xy[1], xy[2] / xy[3], xy[4] / xy[5], 1, 1, 1,
            (1 - xy[0] - xy[1]) / xy[1], (1 - xy[2] - xy[3]) / xy[3], (1 - xy[4] - xy[5]) / xy[5]];
        double[] s = Mul3Vec(IccData.Invert3(p), white);   // S = P^-1 * W
        double[] line = new double[9];                      // each primary gains its scale
        // Scaling column c by s[c] makes the columns sum to the source white, so RGB (1, 1, 1)
        // maps onto it.
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++)
            {
                line[r * 3 + c] = p[r * 3 + c] * s[c];
            }
        }
        // chromatic adaptation from the primaries' white to the D50 PCS white
        double[] d50White = [0.9642, 1.0, 0.8249];
        // Von Kries adaptation: both whites go into cone space, each cone is scaled by target over
        // source, and the result is converted back. The final matrix therefore sends RGB (1, 1, 1)
        // to the D50 white held in d50White, up to rounding.
        double[] srcCone = Mul3Vec(s_bradford, white);
        double[] dstCone = Mul3Vec(s_bradford, d50White);
        double[] scale3 = [dstCone[0] / srcCone[0], 0, 0, 0, dstCone[1] / srcCone[1], 0, 0, 0, dstCone[2] / srcCone[2]];
        return Mul3(Mul3(IccData.Invert3(s_bradford), Mul3(scale3, s_bradford)), line);
    }

    private static double[] Mul3Vec(double[] a, double[] v) =>
        [a[0] * v[0] + a[1] * v[1] + a[2] * v[2], a[3] * v[0] + a[4] * v[1] + a[5] * v[2], a[6] * v[0] + a[7] * v[1] + a[8] * v[2]];

    /// <summary>
    /// Row-major product a*b; applied to a vector, b acts first, then a.
    /// </summary>
    private static double[] Mul3(double[] a, double[] b)
    {
        double[] r = new double[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            }
        }
        return r;
    }
}
