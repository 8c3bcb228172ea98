/*
 * Black point detection for black point compensation. A version 4 profile under the perceptual or
 * saturation intent has the fixed perceptual reference black. Otherwise the profile's darkest
 * colorant is taken to the PCS: device zero for gray and RGB, and for CMYK the device value its
 * PCS-to-device table gives for Lab black (the ink limit), or full ink without such a table. The
 * result keeps only its lightness, at most L* 50, on the neutral axis.
 */
namespace OneImage;

internal sealed partial class ColorTransform
{
    /// <summary>PCS XYZ of the perceptual reference black of version 4 profiles.</summary>
    private static readonly double[] PerceptualBlack = { 0.00336, 0.0034731, 0.00287 };

    /// <summary>The profile's black point as PCS XYZ, D50 white at (0.9642, 1, 0.8249).</summary>
    private static double[] BlackPoint(IccData data, RenderingIntent intent)
    {
        if (data.VersionMajor >= 4 && intent is RenderingIntent.Perceptual or RenderingIntent.Saturation)
            return (double[])PerceptualBlack.Clone();
        int channels = ChannelsOf(data.Model);
        var device = new float[channels];
        if (data.Model == ColorModel.Cmyk)
        {
            if (data.HasLut(intent, true)) new StagePipeline(data.BuildFromPcs(intent), 3).Run(new float[3], device, 1);
            else device.AsSpan().Fill(1f);
        }
        var xyz = new float[3];
        new StagePipeline(data.BuildToPcs(intent), channels).Run(device, xyz, 1);
        var lab = new float[3];
        new XyzToLabStage().Apply(xyz, lab, 1);
        // Only the lightness counts, and a black lighter than L* 50 is taken as 50.
        lab[0] = Math.Clamp(lab[0], 0f, 50f);
        lab[1] = lab[2] = 0f;
        new LabToXyzStage().Apply(lab, xyz, 1);
        return new double[] { xyz[0], xyz[1], xyz[2] };
    }
}
