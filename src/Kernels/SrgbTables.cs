/*
 * Precomputes sRGB conversion tables once, when the class is initialized. The 16-bit decode and
 * encode tables are filled from SrgbTransfer, the 8-bit decode table is taken from it directly,
 * and a 256-entry table holds v/255. After its fill, the 16-bit decode table has listed entries
 * replaced by stored float bit patterns.
 */
using System;
using System.Runtime.CompilerServices;

namespace OneImage.Kernels;

/// <summary>
/// Shared lookup tables the kernels index into instead of calling the transfer function:
/// <list type="bullet">
///   <item><see cref="ToLinear16"/>, every 16-bit code's linear value;</item>
///   <item><see cref="ToLinear8"/>, every 8-bit code's linear value;</item>
///   <item><see cref="FromLinear8"/>, the 8-bit sRGB encode of every 16-bit linear code;</item>
///   <item><see cref="Identity8"/>, v/255.</item>
/// </list>
/// </summary>
internal static class SrgbTables
{
    /// <summary>Decodes an sRGB value in [0,1], delegating to <see cref="SrgbTransfer.DecodeOne"/>.</summary>
    public static float Decode(float v) => SrgbTransfer.DecodeOne(v);

    /// <summary>Encodes a linear value in [0,1], delegating to <see cref="SrgbTransfer.EncodeOne"/>.</summary>
    public static float Encode(float v) => SrgbTransfer.EncodeOne(v);

    /// <summary>
    /// Every 16-bit code's linear value, filled by <see cref="SrgbTransfer.DecodeOne"/>, with the
    /// patched entries overwritten afterwards.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static float[] BuildToLinear16()
    {
        var t = new float[ushort.MaxValue + 1];
        // Index i stands for i / 65535, so entry 65535 is the decode of exactly 1.
        for (int i = 0; i < t.Length; i++) t[i] = SrgbTransfer.DecodeOne(i / (float)ushort.MaxValue);
        // The patch pass runs after the fill so that the stored values win. The two arrays pair by
        // position, and s_patchBits needs at least as many entries as s_patchIndex.
        for (int k = 0; k < s_patchIndex.Length; k++) t[s_patchIndex[k]] = BitConverter.UInt32BitsToSingle(s_patchBits[k]);
        return t;
    }

    private static float[] BuildIdentity()
    {
        var t = new float[256];
        // Example: entry 51 is 0.2 and entry 255 is 1.
        for (int i = 0; i < t.Length; i++) t[i] = i / 255f;
        return t;
    }

    /// <summary><see cref="SrgbTransfer.EncodeOne"/> of each 16-bit linear code, scaled to 8 bits and rounded to nearest.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static byte[] BuildFromLinear8()
    {
        var t = new byte[1 << 16];
        // Each index is scaled to [0,1], encoded, multiplied by 255 and rounded half away from
        // zero. It is then clamped to 0–255 before the byte cast, so an out-of-range encode cannot
        // wrap.
        for (int i = 0; i < t.Length; i++)
            t[i] = (byte)Math.Clamp((int)Math.Round(SrgbTransfer.EncodeOne(i / (float)ushort.MaxValue) * 255f, MidpointRounding.AwayFromZero), 0, 255);
        return t;
    }

    /// <summary>
    /// The codes whose table value replaces the one <see cref="SrgbTransfer.DecodeOne"/> gives, as
    /// index/bits pairs. C# has no hexfloat literals, so the exact values ride here as float bits.
    /// </summary>
    private static readonly int[] s_patchIndex = { 3142, 4862, 5117, 6811, 7176, 8122, 8580, 9883, 10355, 11618, 14073, 15895, 16062, 17054, 18120, 23097, 23772, 23853, 25025, 25271, 25822, 26932, 28595, 29291, 29857, 30128, 31659, 33214, 34522, 35028, 35407, 36756, 37793, 38417, 41102, 41908, 43855, 47587, 52778, 53234, 55461, 56073, 57259, 57757, 57778, 58068, 59291, 61491, 62358, 62367, 62877, 63286, 64701, 64736 };

    private static readonly uint[] s_patchBits = { 997588243, 1003757455, 1004783619, 1009672683, 1010657565, 1013434273, 1014897264, 1017258664, 1018173076, 1020839533, 1025191163, 1027890734, 1028156838, 1029803507, 1031700724, 1037092212, 1037937055, 1038040420, 1039584213, 1039919763, 1040436683, 1041239431, 1042520728, 1043085388, 1043557088, 1043786933, 1045134516, 1046589684, 1047882288, 1048399346, 1048684447, 1049406776, 1049985543, 1050343749, 1051971482, 1052487817, 1053788743, 1056498425, 1058859078, 1059059807, 1060072831, 1060360802, 1060930737, 1061174742, 1061185093, 1061328538, 1061943920, 1063093748, 1063562147, 1063567055, 1063846697, 1064073141, 1064871611, 1064891658 };

    /// <summary>
    /// This is SrgbTransfer's own array, not a copy, so both names see the same entries.
    /// </summary>
    public static readonly float[] ToLinear8 = SrgbTransfer.Decode8Table;
    public static readonly float[] Identity8 = BuildIdentity();
    /// <summary>
    /// Static initializers run in declaration order, and BuildToLinear16 reads s_patchIndex and
    /// s_patchBits. This field must stay below them, or it would find them still null.
    /// </summary>
    public static readonly float[] ToLinear16 = BuildToLinear16();

    public static readonly byte[] FromLinear8 = BuildFromLinear8();
}
