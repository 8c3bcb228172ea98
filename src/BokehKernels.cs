/*
 * Builds one-dimensional weights for a lens blur made of 1 to 6 complex components, each a
 * Gaussian envelope times a rotating phase, sampled over 2·radius+1 taps. All components are
 * normalized together. Each is then stored as a center tap plus a half for offsets 1..radius, both
 * as raw real and imaginary parts and as A and B combinations built from the component parameters.
 */
namespace OneImage;

internal sealed class BokehKernels
{
    public BokehKernels(int radius, int components)
    {
        Radius = radius;
        Components = components;
        // components must be 1 to 6 because it indexes six-row tables. radius must be positive
        // because the distances divide by it.
        var parameters = s_params[components - 1];
        float scale = s_scales[components - 1];
        int side = 2 * radius + 1;
        var re = new double[components][];
        var im = new double[components][];
        for (int k = 0; k < components; k++)
        {
            re[k] = new double[side];
            im[k] = new double[side];
            for (int i = 0; i < side; i++)
            {
                // The distance is scaled so that the outermost tap lands on the table scale.
                // Example: radius 2 with one component gives taps with d² of 1.96, 0.49, 0, 0.49
                // and 1.96, and with a zero phase rate every imaginary part is 0.
                double d = (i - radius) * (double)scale / radius;
                d *= d;
                double e = Math.Exp(-parameters[k][0] * d);
                re[k][i] = e * Math.Cos(parameters[k][1] * d);
                im[k][i] = e * Math.Sin(parameters[k][1] * d);
            }
        }
        double energy = 0.0;
        for (int k = 0; k < components; k++)
        {
            double s0 = 0, s1 = 0;
            for (int i = 0; i < side; i++)
            {
                s0 += re[k][i];
                s1 += im[k][i];
            }
            // Each component adds A·Re(S²) + B·Im(S²) for its summed weights S. After every weight
            // is scaled by 1/√energy, this total comes out as 1. In the one-component example S is
            // about 2.68, so the normalized taps sum to 1.
            energy += parameters[k][2] * (s0 * s0 - s1 * s1) + parameters[k][3] * 2 * s0 * s1;
        }
        double factor = 1 / Math.Sqrt(energy);
        HalfRe = new float[components][];
        HalfIm = new float[components][];
        HalfA = new float[components][];
        HalfB = new float[components][];
        CenterRe = new float[components];
        CenterIm = new float[components];
        CenterA = new float[components];
        CenterB = new float[components];
        for (int k = 0; k < components; k++)
        {
            double pa = parameters[k][2], pb = parameters[k][3];
            HalfRe[k] = new float[radius];
            HalfIm[k] = new float[radius];
            HalfA[k] = new float[radius];
            HalfB[k] = new float[radius];
            // The kernel is symmetric, so only the center and the positive side are kept; the Half
            // arrays hold offset i at index i-1.
            for (int i = 0; i <= radius; i++)
            {
                double wr = re[k][radius + i] * factor, wi = im[k][radius + i] * factor;
                float a = (float)(pa * wr + pb * wi), b = (float)(pb * wr - pa * wi);
                if (i == 0)
                {
                    CenterRe[k] = (float)wr;
                    CenterIm[k] = (float)wi;
                    CenterA[k] = a;
                    CenterB[k] = b;
                }
                else
                {
                    HalfRe[k][i - 1] = (float)wr;
                    HalfIm[k][i - 1] = (float)wi;
                    HalfA[k][i - 1] = a;
                    HalfB[k][i - 1] = b;
                }
            }
        }
    }

    public int Radius { get; }
    public int Components { get; }
    public float[][] HalfRe { get; }
    public float[][] HalfIm { get; }
    public float[][] HalfA { get; }
    public float[][] HalfB { get; }
    public float[] CenterRe { get; }
    public float[] CenterIm { get; }
    public float[] CenterA { get; }
    public float[] CenterB { get; }

    private static readonly float[] s_scales = [1.4f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f];

    /// <summary>
    /// There is one row per component count. Each entry is read as an exponent rate, a phase rate,
    /// and the A and B weights.
    /// </summary>
    private static readonly float[][][] s_params =
    [
        [ [0.862325f, 0f, 1f, 0f] ],
        [ [0.886528f, 5.268909f, 0.411259f, -0.548794f], [1.960518f, 1.558213f, 0.513282f, 4.561110f] ],
        [ [2.17649f, 5.043495f, 1.621035f, -2.105439f], [1.019306f, 9.027613f, -0.28086f, -0.162882f],
          [2.81511f, 1.597273f, -0.366471f, 10.300301f] ],
        [ [4.338459f, 1.553635f, -5.767909f, 46.1644f], [3.839993f, 4.693183f, 9.795391f, -15.227561f],
          [2.79188f, 8.178137f, -3.048324f, 0.302959f], [1.34219f, 12.328289f, 0.010001f, 0.24465f] ],
        [ [4.892608f, 1.685979f, -22.356787f, 85.91246f], [4.71187f, 4.998496f, 35.918938f, -28.875618f],
          [4.052795f, 8.244168f, -13.212253f, -1.578428f], [2.929212f, 11.900859f, 0.507991f, 1.816328f],
          [1.512961f, 16.116383f, 0.138051f, -0.01f] ],
        [ [5.143778f, 2.079813f, -82.3266f, 111.231026f], [5.612426f, 6.153387f, 113.87866f, 58.00488f],
          [5.982921f, 9.802895f, 39.479084f, -162.02888f], [6.505167f, 11.059237f, -71.286026f, 95.02707f],
          [3.869579f, 14.81052f, 1.405746f, -3.704914f], [2.201904f, 19.03291f, -0.152784f, -0.107988f] ]
    ];
}
