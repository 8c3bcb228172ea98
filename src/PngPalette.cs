/*
 * Maps RGBA words to palette indices with a fixed 1024-slot open-addressed hash table and linear
 * probing; Lookup returns index 0 for colors it does not hold.
 */
namespace OneImage;

internal sealed class PngPalette {
    private readonly ulong[] _table = new ulong[1024];

    public PngPalette(uint[] colors, byte[] indices) {
        Colors = colors;
        Indices = indices;
        for (int i = 0; i < colors.Length; i++) Insert(colors[i], i);
    }

    public uint[] Colors { get; }

    public byte[] Indices { get; }

    public int Lookup(uint color) {
        uint h = (color * 0x9E3779B1u) >> 22;
        while (true) {
            ulong e = _table[h];
            if (e == 0) return 0;
            if ((uint)e == color) return (int)((e >> 32) & 0xFF);
            h = (h + 1) & 1023;
        }
    }

    private void Insert(uint color, int index) {
        uint h = (color * 0x9E3779B1u) >> 22;
        while (_table[h] != 0) h = (h + 1) & 1023;
        // Bit 40 marks the slot as used, so color 0 stored at index 0 is not mistaken for an empty
        // slot.
        _table[h] = (1UL << 40) | ((ulong)index << 32) | color;
    }
}
