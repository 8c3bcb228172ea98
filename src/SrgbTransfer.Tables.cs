/*
 * The tables of SrgbTransfer, computed once in double precision and rounded to float: the decode
 * of every 8-bit code, and the encode of the linear values 0, 1/16384, ..., 1 that Encode
 * interpolates between.
 */
namespace OneImage;

internal static partial class SrgbTransfer
{
    private static readonly float[] s_decode8 = Table(256, 255.0, static c => c <= 0.04045
        ? c / 12.92
        : DeterministicMath.Pow((c + 0.055) / 1.055, 2.4));

    private static readonly float[] s_encode = Table(16385, 16384.0, static l => l <= 0.0031308
        ? l * 12.92
        : 1.055 * DeterministicMath.Pow(l, 1 / 2.4) - 0.055);

    private static float[] Table(int count, double scale, System.Func<double, double> f)
    {
        var table = new float[count];
        for (int i = 0; i < count; i++)
        {
            table[i] = (float)f(i / scale);
        }
        return table;
    }
}
